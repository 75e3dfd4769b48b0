/*
 * Tests of the wake capability job as the service calls it at start, on a machine with no
 * powercfg: the failures are logged and gathered, never thrown.
 */
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using RemoteViewerService;
using Xunit;

namespace ClientService.Tests
{
    public class WakeCapabilityTests
    {
        [Fact]
        public void EnsureConfiguredAndRefreshWithoutPowercfgLogsFailuresAndArmsNothing()
        {
            long logLength = File.Exists(RemoteViewerLog.LogFilePath) ? new FileInfo(RemoteViewerLog.LogFilePath).Length : 0;

            WindowsWakeCapabilitySnapshot snapshot = WindowsWakeCapabilityManager.EnsureConfiguredAndRefresh(true, true);

            Assert.NotNull(snapshot);
            Assert.False(snapshot.AnyConfigurationChanges);
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                WindowsWakeAdapterCapability capability = snapshot.Find(adapter);
                Assert.True(capability == null || !capability.WakeCapable);
            }

            string log;
            using (FileStream file = new FileStream(RemoteViewerLog.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.Seek(logLength, SeekOrigin.Begin);
                log = new StreamReader(file).ReadToEnd();
            }

            Assert.Contains("| ERROR | WindowsWakeCapabilityManager | powercfg device query failed | query=wake_programmable", log);
        }
    }
}
