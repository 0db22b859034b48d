/*
 * Keeps at most one loaded adoption runtime in step with the current server connection. Each
 * refresh compares the new connection info with the last one applied. It then asks an
 * AdoptionPackageProvider, backed by an UpdateClient for that connection, which package to use.
 * Runtimes are swapped only when the package's version or hash differs, and the old runtime is
 * disposed before the new AdoptionRuntimeWrapper is built, so two never run at once.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Melnotro.Adoption.DxpIntegration;
using Melnotro.Adoption.Update;

namespace Melnotro.Adoption
{
    internal class AdoptionRuntimeManager : IAdoptionRuntimeManager
    {
        private readonly AdoptionDxpModule module;
        private readonly string storagePath;

        private AdoptionPackageDesc currentPackageDesc;
        private IDisposable currentRuntime;
        private ConnectionInfo connectionInfo = ConnectionInfo.Empty;

        public AdoptionRuntimeManager(AdoptionDxpModule module)
        {
            this.module = module;
            // Packages live under the user's local application data in Adoption\Packages, and the
            // provider treats each subfolder there as one package.
            this.storagePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Adoption", "Packages");
        }

        public async Task RefreshRuntime(ConnectionInfo newConnectionInfo, CancellationToken cancellationToken)
        {
            if (Equals(this.connectionInfo, newConnectionInfo))
                return;

            AdoptionPackageDesc newPackageDesc = null;
            if (newConnectionInfo.IsValid())
            {
                var updateClient = new UpdateClient(newConnectionInfo);
                var packageProvider = new AdoptionPackageProvider(this.module.ProductName, this.module.ProductVersion,
                                                                  this.storagePath, updateClient);
                newPackageDesc = await packageProvider.GetPackageToUse(cancellationToken);
            }

            // Two nulls also count as equal, so an invalid connection with no runtime loaded
            // returns here. A failed lookup (null) while a runtime is loaded falls through and
            // unloads it.
            if (this.currentPackageDesc?.Version == newPackageDesc?.Version && this.currentPackageDesc?.Hash == newPackageDesc?.Hash)
                return;

            // A newer refresh cancels this token, so a superseded call stops here before touching
            // the running runtime.
            cancellationToken.ThrowIfCancellationRequested();

            this.currentRuntime?.Dispose();
            this.currentRuntime = null;
            // Cleared before construction so that if AdoptionRuntimeWrapper throws, no disposed
            // runtime is kept. The connection info is also not stored, so the same info is retried
            // next time.
            this.currentPackageDesc = null;

            if (newPackageDesc != null)
                this.currentRuntime = new AdoptionRuntimeWrapper(this.module, newPackageDesc);

            this.currentPackageDesc = newPackageDesc;
            this.connectionInfo = newConnectionInfo;
        }
    }
}
