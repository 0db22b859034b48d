/*
 * Loads an adoption package's entry assembly and starts its runtime by reflection, holding the
 * assembly resolver and the runtime until disposal. The constructor creates the resolver first,
 * then loads the entry assembly by name. Next it creates the bootstrap type and calls its
 * CreateAdoptionRuntime method with the host client and product identity. Any failure during
 * construction releases whatever was created and rethrows.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Melnotro.Adoption.DxpIntegration;
using Melnotro.Adoption.Update;
using Melnotro.Infrastructure.AppDomains;
using DXP;

namespace Melnotro.Adoption
{
    internal class AdoptionRuntimeWrapper : IDisposable
    {
        private AssemblyResolver assemblyResolver;
        private IDisposable adoptionRuntime;

        public AdoptionRuntimeWrapper(AdoptionDxpModule module, AdoptionPackageDesc adoptionPackageDesc)
        {
            try
            {
                var pluginPath = Assembly.GetExecutingAssembly().Location;
                var pluginFolder = Path.GetDirectoryName(pluginPath);
                // The package folder comes before the plugin's own folder in the search order.
                var searchFolders = new string[] { adoptionPackageDesc.PackagePath, pluginFolder };
                this.assemblyResolver = new AssemblyResolver(searchFolders);

                // If the type is missing, GetType returns null and CreateInstance throws, which
                // lands in the catch below.
                Type bootstrapType = Assembly.Load(adoptionPackageDesc.EntryAssembly)
                                             .GetType("Melnotro.Adoption.AdoptionBootstrap");
                object bootstrap = Activator.CreateInstance(bootstrapType);

                MethodInfo createRuntimeMethod = bootstrapType.GetMethod("CreateAdoptionRuntime");
                // Passes the host client as a raw COM IUnknown pointer, then product name, product
                // version, instance id and the package version string. The result must be
                // IDisposable or the cast throws.
                this.adoptionRuntime = (IDisposable)createRuntimeMethod.Invoke(
                    bootstrap,
                    new object[]
                    {
                        Marshal.GetIUnknownForObject(IServerModuleHelper.GetClient(module)),
                        module.ProductName,
                        module.ProductVersion,
                        module.ProductInstanceId,
                        adoptionPackageDesc.Version.ToString()
                    });
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The runtime is disposed before the resolver, and nulling the fields makes a second call
        /// do nothing.
        /// </summary>
        public void Dispose()
        {
            this.adoptionRuntime?.Dispose();
            this.adoptionRuntime = null;
            this.assemblyResolver?.Dispose();
            this.assemblyResolver = null;
        }
    }
}
