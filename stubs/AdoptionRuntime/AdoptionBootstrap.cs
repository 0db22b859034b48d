// Stand-in for the adoption runtime package that the update server delivers: it only reports that it runs.
using System;
using System.Runtime.InteropServices;
using DXP;

namespace Melnotro.Adoption
{
    public class AdoptionBootstrap
    {
        public IDisposable CreateAdoptionRuntime(IntPtr client, string productName, string productVersion, string instanceId, string packageVersion)
        {
            var hostClient = (IClient)Marshal.GetObjectForIUnknown(client);
            Console.WriteLine($"adoption runtime {packageVersion} started in {hostClient.GetProductName()} for {productName} {productVersion}, instance {instanceId}");
            return new AdoptionRuntime(packageVersion);
        }

        private class AdoptionRuntime : IDisposable
        {
            private readonly string packageVersion;

            public AdoptionRuntime(string packageVersion)
            {
                this.packageVersion = packageVersion;
            }

            public void Dispose() => Console.WriteLine($"adoption runtime {this.packageVersion} stopped");
        }
    }
}
