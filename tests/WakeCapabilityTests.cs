/*
 * Tests of the wake capability job as the service calls it at start: on a machine with no
 * powercfg the failures are logged and gathered, never thrown; a powercfg (a script found through
 * SystemRoot) whose device list is larger than the pipe buffer is read in full.
 */
using System;
using System.Diagnostics;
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
            // The log length is taken before the call so that only lines written by this call are
            // searched; a missing log counts as length 0.
            long logLength = File.Exists(RemoteViewerLog.LogFilePath) ? new FileInfo(RemoteViewerLog.LogFilePath).Length : 0;

            WindowsWakeCapabilitySnapshot snapshot = WindowsWakeCapabilityManager.EnsureConfiguredAndRefresh(true, true);

            Assert.NotNull(snapshot);
            Assert.False(snapshot.AnyConfigurationChanges);
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                WindowsWakeAdapterCapability capability = snapshot.Find(adapter);
                // Find may return null for an adapter the snapshot does not hold; the test accepts
                // that or an entry that is not wake capable.
                Assert.True(capability == null || !capability.WakeCapable);
            }

            // The match depends on the exact log format, separators included.
            Assert.Contains("| ERROR | WindowsWakeCapabilityManager | powercfg device query failed | query=wake_programmable", ReadLogFrom(logLength));
        }

        [Fact]
        public void DeviceQueryLargerThanThePipeBufferIsReadInFull()
        {
            // The GUID in "N" format gives each run its own directory.
            string root = Path.Combine(Path.GetTempPath(), "rv-systemroot-" + Guid.NewGuid().ToString("N"));
            string powercfg = Path.Combine(root, "System32", "powercfg.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(powercfg));
            // The script prints "Test device 1" to "Test device 20000", about 349 KB of output,
            // far larger than a typical pipe buffer.
            File.WriteAllText(powercfg, "#!/bin/sh\nexec seq -f 'Test device %g' 1 20000\n");
            // The test needs a Unix-like host with sh, seq and chmod, so the script can be
            // launched as powercfg.exe.
            Process.Start("chmod", "+x " + powercfg).WaitForExit();
            string savedRoot = Environment.GetEnvironmentVariable("SystemRoot");
            // The environment is process-wide, so the saved value is restored in the finally
            // block.
            Environment.SetEnvironmentVariable("SystemRoot", root);
            try
            {
                long logLength = File.Exists(RemoteViewerLog.LogFilePath) ? new FileInfo(RemoteViewerLog.LogFilePath).Length : 0;

                WindowsWakeCapabilityManager.EnsureConfiguredAndRefresh(true, false);

                Assert.DoesNotContain("powercfg device query failed", ReadLogFrom(logLength));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SystemRoot", savedRoot);
                Directory.Delete(root, true);
            }
        }

        private static string ReadLogFrom(long offset)
        {
            // FileShare.ReadWrite lets the log be read while the logger may still hold it open for
            // writing.
            using (FileStream file = new FileStream(RemoteViewerLog.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(file).ReadToEnd();
            }
        }
    }
}
