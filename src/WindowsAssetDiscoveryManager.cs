/*
 * Answers the broker's AssetInventoryRequest with this machine's inventory (WMI for OS, hardware
 * and disks; the registry's Uninstall keys for installed software), and runs AssetDiscoveryJob
 * scans of the addresses a job names (ping, TCP connect to the listed ports, reverse DNS name).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ClientService
{
    /// <summary>
    /// Payloads, JSON through JavaScriptSerializer:
    /// AssetInventoryRequest   payload not read
    /// AssetInventory          {"CollectedUtc":"2024-01-01T00:00:00Z","OperatingSystem":[{row}],"ComputerSystem":[{row}],
    ///                          "Processors":[{row}],"Disks":[{row}],"Software":[{"DisplayName":..,"DisplayVersion":..,"Publisher":..,"InstallDate":..}],
    ///                          "Errors":["Disks: message"]}; a {row} holds the WMI properties named in GatherInventory,
    ///                          and a part that fails is left empty with its error in Errors
    /// AssetDiscoveryJob       {"JobId":"j1","Addresses":["10.0.0.5"],"Ports":[22,445],"TimeoutMs":1000}
    /// AssetDiscoveryResult    {"JobId":"j1","Address":"10.0.0.5","Reachable":true,"HostName":"pc5","OpenPorts":[445]}, one per address;
    ///                          Reachable when the ping or any port answers, HostName looked up only then ("" when none)
    /// AssetDiscoveryJobStatus {"JobId":"j1","Status":"Completed","Error":null}; Status "Failed" with the reason in Error
    /// </summary>
    internal sealed class WindowsAssetDiscoveryManager
    {
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private readonly Func<string, string, CancellationToken, Task> _send;

        internal WindowsAssetDiscoveryManager(Func<string, string, CancellationToken, Task> send)
        {
            _send = send;
        }

        /// <summary>
        /// Never throws: a failed send is logged.
        /// </summary>
        internal async Task HandleAssetInventoryRequestAsync(string payload, CancellationToken ct)
        {
            try
            {
                string inventory = await Task.Run(() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(GatherInventory()), ct).ConfigureAwait(false);
                await _send("AssetInventory", inventory, ct).ConfigureAwait(false);
                RemoteViewerLog.Info("WindowsAssetDiscoveryManager.HandleAssetInventoryRequestAsync", "asset inventory sent | chars=" + inventory.Length);
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsAssetDiscoveryManager.HandleAssetInventoryRequestAsync", "asset inventory not sent", ex);
            }
        }

        private static Dictionary<string, object> GatherInventory()
        {
            List<string> errors = new List<string>();
            return new Dictionary<string, object>
            {
                ["CollectedUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["OperatingSystem"] = GatherPart("OperatingSystem", errors, () => QueryWmi("Win32_OperatingSystem", "Caption", "Version", "BuildNumber", "OSArchitecture", "CSName", "InstallDate", "LastBootUpTime")),
                ["ComputerSystem"] = GatherPart("ComputerSystem", errors, () => QueryWmi("Win32_ComputerSystem", "Manufacturer", "Model", "Domain", "SystemType", "TotalPhysicalMemory")),
                ["Processors"] = GatherPart("Processors", errors, () => QueryWmi("Win32_Processor", "Name", "Manufacturer", "NumberOfCores", "NumberOfLogicalProcessors", "MaxClockSpeed")),
                ["Disks"] = GatherPart("Disks", errors, () => QueryWmi("Win32_LogicalDisk", "DeviceID", "DriveType", "VolumeName", "FileSystem", "Size", "FreeSpace")),
                ["Software"] = GatherPart("Software", errors, ReadInstalledSoftware),
                ["Errors"] = errors
            };
        }

        /// <summary>
        /// The call runs inside the try, so a part whose assembly or provider fails to load also
        /// leaves only that part empty.
        /// </summary>
        private static List<Dictionary<string, object>> GatherPart(string name, List<string> errors, Func<List<Dictionary<string, object>>> gather)
        {
            try
            {
                return gather();
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsAssetDiscoveryManager.GatherInventory", "inventory part failed | part=" + name, ex);
                errors.Add(name + ": " + ex.Message);
                return new List<Dictionary<string, object>>();
            }
        }

        private static List<Dictionary<string, object>> QueryWmi(string className, params string[] properties)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + string.Join(", ", properties) + " FROM " + className))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject result in results)
                {
                    Dictionary<string, object> row = new Dictionary<string, object>();
                    foreach (string property in properties)
                    {
                        row[property] = result[property];
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Entries with a DisplayName under HKLM's Uninstall key, in the 64-bit and, on a 64-bit
        /// system, the 32-bit registry view.
        /// </summary>
        private static List<Dictionary<string, object>> ReadInstalledSoftware()
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            RegistryView[] views = Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Default };
            foreach (RegistryView view in views)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = baseKey.OpenSubKey(UninstallKeyPath))
                {
                    if (uninstall == null) continue;
                    foreach (string subKeyName in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey entry = uninstall.OpenSubKey(subKeyName))
                        {
                            string displayName = entry?.GetValue("DisplayName") as string;
                            if (string.IsNullOrWhiteSpace(displayName)) continue;
                            rows.Add(new Dictionary<string, object>
                            {
                                ["DisplayName"] = displayName,
                                ["DisplayVersion"] = entry.GetValue("DisplayVersion") as string,
                                ["Publisher"] = entry.GetValue("Publisher") as string,
                                ["InstallDate"] = entry.GetValue("InstallDate") as string
                            });
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Never throws: a bad payload or a failed send ends in a Failed status, and a failure to
        /// send that status is only logged.
        /// </summary>
        internal async Task HandleAssetDiscoveryJobAsync(string payload, CancellationToken ct)
        {
            string jobId = string.Empty;
            try
            {
                AssetDiscoveryJob job = new JavaScriptSerializer().Deserialize<AssetDiscoveryJob>(payload ?? string.Empty);
                if (job == null) throw new ArgumentException("empty job payload");
                jobId = job.JobId ?? string.Empty;
                List<IPAddress> addresses = ParseAddresses(job);
                if (addresses.Count == 0) throw new ArgumentException("job names no addresses");
                List<int> ports = job.Ports ?? new List<int>();
                int timeoutMs = job.TimeoutMs > 0 ? job.TimeoutMs : WindowsNetworkMonitoringManager.DefaultTimeoutMs;

                RemoteViewerLog.Info("WindowsAssetDiscoveryManager.HandleAssetDiscoveryJobAsync", "asset discovery job started | jobId=" + jobId + " | addresses=" + addresses.Count + " | ports=" + ports.Count);
                foreach (IPAddress address in addresses)
                {
                    ct.ThrowIfCancellationRequested();
                    string host = address.ToString();
                    Task<(bool Success, long LatencyMs, string Error)> ping = WindowsNetworkMonitoringManager.CheckPingAsync(host, timeoutMs);
                    Task<(bool Success, long LatencyMs, string Error)>[] connects = ports
                        .Select(port => WindowsNetworkMonitoringManager.CheckTcpAsync(host, port, timeoutMs, ct))
                        .ToArray();
                    await Task.WhenAll(connects).ConfigureAwait(false);
                    List<int> openPorts = ports.Where((port, i) => connects[i].Result.Success).ToList();
                    bool reachable = (await ping.ConfigureAwait(false)).Success || openPorts.Count > 0;

                    string hostName = string.Empty;
                    if (reachable)
                    {
                        try
                        {
                            hostName = (await Dns.GetHostEntryAsync(address).ConfigureAwait(false)).HostName ?? string.Empty;
                        }
                        catch (Exception)
                        {
                            // No reverse entry: the name stays empty.
                        }
                    }

                    string result = new JavaScriptSerializer().Serialize(new
                    {
                        JobId = jobId,
                        Address = host,
                        Reachable = reachable,
                        HostName = hostName,
                        OpenPorts = openPorts
                    });
                    await _send("AssetDiscoveryResult", result, ct).ConfigureAwait(false);
                }

                await SendStatusAsync(jobId, null, ct).ConfigureAwait(false);
                RemoteViewerLog.Info("WindowsAssetDiscoveryManager.HandleAssetDiscoveryJobAsync", "asset discovery job completed | jobId=" + jobId);
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsAssetDiscoveryManager.HandleAssetDiscoveryJobAsync", "asset discovery job failed | jobId=" + jobId, ex);
                try
                {
                    await SendStatusAsync(jobId, ex.Message, ct).ConfigureAwait(false);
                }
                catch (Exception sendEx)
                {
                    RemoteViewerLog.Error("WindowsAssetDiscoveryManager.HandleAssetDiscoveryJobAsync", "failed status not sent | jobId=" + jobId, sendEx);
                }
            }
        }

        private Task SendStatusAsync(string jobId, string error, CancellationToken ct)
        {
            string status = new JavaScriptSerializer().Serialize(new
            {
                JobId = jobId,
                Status = error == null ? "Completed" : "Failed",
                Error = error
            });
            return _send("AssetDiscoveryJobStatus", status, ct);
        }

        /// <summary>
        /// The listed addresses without repeats. An address that does not parse throws
        /// ArgumentException.
        /// </summary>
        private static List<IPAddress> ParseAddresses(AssetDiscoveryJob job)
        {
            List<IPAddress> addresses = new List<IPAddress>();
            foreach (string entry in job.Addresses ?? new List<string>())
            {
                if (!IPAddress.TryParse((entry ?? string.Empty).Trim(), out IPAddress address)) throw new ArgumentException("invalid address: " + entry);
                addresses.Add(address);
            }

            return addresses.Distinct().ToList();
        }

        private sealed class AssetDiscoveryJob
        {
            public string JobId { get; set; }
            public List<string> Addresses { get; set; }
            public List<int> Ports { get; set; }
            public int TimeoutMs { get; set; }
        }
    }
}
