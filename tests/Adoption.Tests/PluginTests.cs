/*
 * Drives the plug-in through the stub host and real local package servers inside a Sandbox. The
 * sandbox's captured console holds both the servers' request log lines and the stub runtime's
 * start and stop lines. The tests cover the factory's module properties and lasting instance id,
 * and UpdateClient's signed requests and downloads. They also cover the runtime manager's start,
 * keep, swap and stop decisions, and a runtime load triggered by a host notification.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using DxpHost;
using Melnotro.Adoption;
using Melnotro.Adoption.DxpIntegration;
using Melnotro.Adoption.Dto;
using Melnotro.Adoption.Update;
using Xunit;

namespace Adoption.Tests
{
    public class PluginTests
    {
        [Fact]
        public void FactoryReturnsModuleWithHostProductAndLastingInstanceId()
        {
            using (var sandbox = new Sandbox())
            {
                var module = sandbox.CreateModule();
                Assert.Equal("DxpHost", module.ProductName);
                Assert.Equal("1.0.0", module.ProductVersion);
                Assert.True(Guid.TryParse(module.ProductInstanceId, out _));

                // A new HostClient over the same options file stands for a host restart; the
                // instance id must come back unchanged, so the module has to keep it in the host's
                // options.
                var restarted = new HostClient(System.IO.Path.Combine(sandbox.Folder, "options.txt"));
                var again = (AdoptionDxpModule)new CSharpPlugin.PluginFactory().InvokePluginFactory(restarted);
                Assert.Equal(module.ProductInstanceId, again.ProductInstanceId);
            }
        }

        [Fact]
        public async Task UpdateClientGetsPackageInfoAndDownloadsIt()
        {
            using (var sandbox = new Sandbox())
            using (sandbox.StartServer("s1", "1.2.3", out var serverUrl))
            {
                var request = new GetAdoptionPackageInfoRequestDto { Product = "DxpHost", Version = "1.0.0" };
                var client = new UpdateClient(new ConnectionInfo(serverUrl, "s1"));
                // Succeeds only if UpdateClient sends "AFSSessionID s1" as Authorization and a
                // Signature equal to the hex HMAC of the exact body it posts; otherwise
                // PackageServer answers 401 or 403.
                var info = await client.GetAdoptionPackageInfo(request, CancellationToken.None);
                Assert.Equal("1.2.3", info.Version);
                Assert.Equal("AdoptionRuntime", info.EntryAssembly);

                var file = System.IO.Path.Combine(sandbox.Folder, "package.zip");
                await client.DownloadPackage(info.DownloadUrl, file, CancellationToken.None);
                // The published hash covers the zip bytes, so equality shows the file was saved
                // byte for byte.
                Assert.Equal(info.Hash, PackageProviderTests.Sha256(file));

                var stranger = new UpdateClient(new ConnectionInfo(serverUrl, "s2"));
                // The server answers 401 with the body "Unknown session"; UpdateClient is expected
                // to throw a plain Exception carrying that body as its message.
                var error = await Assert.ThrowsAsync<Exception>(() => stranger.GetAdoptionPackageInfo(request, CancellationToken.None));
                Assert.Equal("Unknown session", error.Message);
            }
        }

        [Fact]
        public async Task RefreshRuntimeStartsKeepsSwapsAndStopsRuntime()
        {
            using (var sandbox = new Sandbox())
            using (sandbox.StartServer("s1", "1.0.0", out var firstUrl))
            using (sandbox.StartServer("s2", "2.0.0", out var secondUrl))
            {
                var module = sandbox.CreateModule();
                var manager = new AdoptionRuntimeManager(module);

                await manager.RefreshRuntime(new ConnectionInfo(firstUrl, "s1"), CancellationToken.None);
                Assert.Contains($"adoption runtime 1.0.0 started in DxpHost for DxpHost 1.0.0, instance {module.ProductInstanceId}", sandbox.Output);
                // Refreshing with the same connection must not query the server again: only one
                // package-info POST may appear in the log.
                await manager.RefreshRuntime(new ConnectionInfo(firstUrl, "s1"), CancellationToken.None);
                Assert.Single(Regex.Matches(sandbox.Output, "POST /Update/GetPackageInfo").Cast<Match>());

                // Only the trailing slash differs, which ConnectionInfo.Equals treats as a
                // different connection, yet the running runtime must not be stopped.
                await manager.RefreshRuntime(new ConnectionInfo(firstUrl.TrimEnd('/'), "s1"), CancellationToken.None);
                Assert.DoesNotContain("stopped", sandbox.Output);

                // A different server and session must stop 1.0.0 and start the 2.0.0 package that
                // the second server offers.
                await manager.RefreshRuntime(new ConnectionInfo(secondUrl, "s2"), CancellationToken.None);
                Assert.Contains("adoption runtime 1.0.0 stopped", sandbox.Output);
                Assert.Contains("adoption runtime 2.0.0 started", sandbox.Output);

                // Empty is not valid, so the manager is expected to stop the running runtime.
                await manager.RefreshRuntime(ConnectionInfo.Empty, CancellationToken.None);
                Assert.Contains("adoption runtime 2.0.0 stopped", sandbox.Output);
            }
        }

        [Fact]
        public void SystemNotificationLoadsRuntimeOnDispatcher()
        {
            using (var sandbox = new Sandbox())
            using (sandbox.StartServer("s1", "1.0.0", out var serverUrl))
            {
                sandbox.Client.Write("Portal", "Connection", "ServerUrl", serverUrl);
                sandbox.Client.Write("Portal", "Connection", "SessionId", "s1");
                var module = sandbox.CreateModule();
                // With the portal connection already stored, the system notification with code 24
                // is expected to make the module load the runtime by itself.
                module.ReceiveNotification(new Notification("melnotro.dxp.system", 24));

                // PushFrame pumps this thread's dispatcher until frame.Continue turns false, so
                // work posted to it can run while the test waits. A pool thread polls up to 30 s
                // for the start line, then ends the frame through module.Dispatcher, even when the
                // wait timed out.
                var frame = new DispatcherFrame();
                var started = false;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    started = sandbox.WaitFor("adoption runtime 1.0.0 started");
                    module.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false));
                });
                Dispatcher.PushFrame(frame);
                Assert.True(started);
            }
        }
    }
}
