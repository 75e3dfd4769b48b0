/*
 * Tests of the automatic update manager as the service builds it, with callbacks that record
 * their calls, against the portal stand-in on loopback (the registry value PortalUrl points the
 * portal client at it). The offered installer is not an executable, so nothing is installed.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ClientService;
using Microsoft.Win32;
using PortalStub;
using Xunit;

namespace ClientService.Tests
{
    // Tests that set PortalUrl share this collection so that they never run at the same time.
    [Collection("PortalUrl")]
    public class AutomaticUpdateTests : IDisposable
    {
        private readonly PortalStubServer _portal = new PortalStubServer();

        public AutomaticUpdateTests()
        {
            _portal.Start();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\RemoteViewer"))
                key.SetValue("PortalUrl", _portal.BaseUrl);
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\RemoteViewer"))
                key.DeleteValue("PortalUrl", false);
            _portal.Dispose();
        }

        [Fact]
        public void NewerAgentWaitsForLiveSessionToEndThenSuspendsAndResumesWhenInstallerCannotStart()
        {
            _portal.LatestAgentVersion = "99.0.0.0";
            _portal.InstallerBytes = Encoding.ASCII.GetBytes("not an installer");
            ConcurrentQueue<string> calls = new ConcurrentQueue<string>();
            ManualResetEventSlim resumed = new ManualResetEventSlim();
            int liveAnswers = 3;
            WindowsAutomaticUpdateManager manager = new WindowsAutomaticUpdateManager(
                () => { bool live = Interlocked.Decrement(ref liveAnswers) >= 0; calls.Enqueue("live=" + live); return live; },
                () => calls.Enqueue("suspend"),
                () => { calls.Enqueue("resume"); resumed.Set(); });
            manager.FirstCheckDelay = TimeSpan.Zero;
            manager.LiveSessionPollInterval = TimeSpan.FromMilliseconds(20);

            manager.Start(CancellationToken.None);
            bool done = resumed.Wait(10000);
            manager.Dispose();

            Assert.True(done);
            Assert.Equal(new[] { "live=True", "live=True", "live=True", "live=False", "suspend", "resume" }, calls.ToArray());
        }

        [Fact]
        public async Task SameVersionOfferedChangesNothing()
        {
            _portal.LatestAgentVersion = ClientSockets.GetAgentVersion();
            int calls = 0;
            WindowsAutomaticUpdateManager manager = new WindowsAutomaticUpdateManager(
                () => { Interlocked.Increment(ref calls); return false; },
                () => Interlocked.Increment(ref calls),
                () => Interlocked.Increment(ref calls));

            Assert.False(await manager.CheckAndInstallAsync(CancellationToken.None));
            Assert.Equal(0, calls);
        }
    }
}
