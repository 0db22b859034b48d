/*
 * Sets up and tears down each test's surroundings: a fresh temp folder, a stub HostClient whose
 * options file lives there, console output captured into a string, and package servers on free
 * loopback ports. Test parallelization is off for the assembly because Console.Out and the
 * environment variable set here are shared by the whole process.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CSharpPlugin;
using DxpHost;
using Melnotro.Adoption.DxpIntegration;
using UpdateServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Adoption.Tests
{
    // A temp LocalApplicationData, the host's client and the plug-in's console output for one test.
    internal sealed class Sandbox : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();

        public Sandbox()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(this.Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", this.Folder);
            this.Client = new HostClient(Path.Combine(this.Folder, "options.txt"));
            // Synchronized because server, runtime and test threads write at once; Dispose
            // restores the writer saved in the console field.
            Console.SetOut(TextWriter.Synchronized(this.output));
        }

        public string Folder { get; }
        public HostClient Client { get; }
        public string Output => this.output.ToString();

        public AdoptionDxpModule CreateModule() => (AdoptionDxpModule)new PluginFactory().InvokePluginFactory(this.Client);

        public PackageServer StartServer(string sessionId, string version, out string serverUrl)
        {
            // Port 0 lets the OS pick a free port, which is read and then released so
            // PackageServer's HttpListener can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            serverUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            // Serves the package folder next to the test assembly, announcing AdoptionRuntime as
            // the entry assembly.
            return new PackageServer(serverUrl, sessionId, Path.Combine(Path.GetDirectoryName(typeof(Sandbox).Assembly.Location), "package"), version, "AdoptionRuntime");
        }

        public bool WaitFor(string text)
        {
            // Polls every 100 ms for up to 30 s (300 polls), then checks once more, so text
            // arriving during the last sleep still counts.
            for (var waited = 0; waited < 30000 && !this.Output.Contains(text); waited += 100)
                Thread.Sleep(100);
            return this.Output.Contains(text);
        }

        public void Dispose()
        {
            Console.SetOut(this.console);
            // Recursive, so everything the test wrote under the folder goes too.
            Directory.Delete(this.Folder, true);
        }
    }
}
