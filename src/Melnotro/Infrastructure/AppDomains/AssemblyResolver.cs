/*
 * While the resolver is alive, it answers failed assembly loads in the current AppDomain. It
 * probes each search folder in order for the simple name plus .dll and loads the first match;
 * disposing unhooks the handler.
 */
using System;
using System.IO;
using System.Reflection;

namespace Melnotro.Infrastructure.AppDomains
{
    internal class AssemblyResolver : IDisposable
    {
        private readonly string[] searchFolders;

        public AssemblyResolver(string[] searchFolders)
        {
            this.searchFolders = searchFolders;
            AppDomain.CurrentDomain.AssemblyResolve += this.OnAssemblyResolve;
        }

        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= this.OnAssemblyResolve;
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var fileName = new AssemblyName(args.Name).Name + ".dll";
            foreach (var folder in this.searchFolders)
            {
                var filePath = Path.Combine(folder, fileName);
                if (File.Exists(filePath))
                    return Assembly.LoadFrom(filePath);
            }
            // Null lets the runtime report the load failure.
            return null;
        }
    }
}
