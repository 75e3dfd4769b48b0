/*
 * Finds wired and wireless adapters with a real six-byte MAC and matches them against powercfg
 * device lists and the StandardCimv2 NetAdapter power-management rows. It writes any missing power
 * settings through an encoded PowerShell script, arms wake with powercfg, and then stores one
 * capability record per adapter in a cached snapshot. EnsureConfiguredAndRefresh is the entry
 * point. Under a lock it either returns a snapshot younger than fifteen minutes or runs
 * BuildSnapshotAndConfigure, which makes a configure pass and then a re-query pass, so the stored
 * flags show the state after the changes. RunProcess never throws, and failures are gathered in
 * the snapshot's Errors rather than raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;

namespace ClientService
{
    /// <summary>
    /// All refreshes go through Sync, so a caller can wait for a full rebuild that starts several
    /// external processes, each with a 15 or 20 second timeout.
    /// </summary>
    internal static class WindowsWakeCapabilityManager
    {
        /// <summary>
        /// These are the numeric setting values read from the power-management provider. 0 is also
        /// what SafeManagementUInt32 returns for a missing or unreadable property, so an absent
        /// value reads as unsupported.
        /// </summary>
        private const uint SettingUnsupported = 0;
        private const uint SettingDisabled = 1;
        private const uint SettingEnabled = 2;

        private static readonly object Sync = new object();
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Starts as Empty, whose CollectedUtc of DateTime.MinValue makes the first call always
        /// rebuild.
        /// </summary>
        private static WindowsWakeCapabilitySnapshot _snapshot = WindowsWakeCapabilitySnapshot.Empty;

        /// <summary>
        /// allowAdapterRestart only matters when a rebuild happens, and then only for adapters
        /// where EnsureNetAdapterPowerSettings returned true.
        /// </summary>
        internal static WindowsWakeCapabilitySnapshot EnsureConfiguredAndRefresh(bool force, bool allowAdapterRestart = false)
        {
            lock (Sync)
            {
                // A snapshot collected 14 minutes ago is reused, and one collected 15 minutes ago
                // is rebuilt. A rebuild that failed is cached the same way, together with its
                // Errors, so it is not retried within that window unless force is true.
                if (!force &&
                    _snapshot != null &&
                    _snapshot.CollectedUtc != DateTime.MinValue &&
                    DateTime.UtcNow - _snapshot.CollectedUtc < CacheLifetime)
                {
                    return _snapshot;
                }

                // The lock stays held while the rebuild runs, so concurrent callers block and then
                // all receive the same fresh snapshot instead of each starting their own.
                _snapshot = BuildSnapshotAndConfigure(allowAdapterRestart);
                return _snapshot;
            }
        }

        /// <summary>
        /// A null argument returns null without touching the cache. Otherwise this may trigger a
        /// refresh, but it never forces one and never restarts adapters.
        /// </summary>
        internal static WindowsWakeAdapterCapability GetCapability(NetworkInterface networkInterface)
        {
            if (networkInterface == null) return null;
            return EnsureConfiguredAndRefresh(false).Find(networkInterface);
        }

        /// <summary>
        /// Makes two passes over the same adapter list. The first writes settings and arms wake.
        /// The second re-reads wake_armed and the provider rows and builds the capability records
        /// from that post-change state. wake_programmable and wake_from_any are queried only once
        /// and are reused in both passes.
        /// </summary>
        private static WindowsWakeCapabilitySnapshot BuildSnapshotAndConfigure(bool allowAdapterRestart)
        {
            var snapshot = new WindowsWakeCapabilitySnapshot { CollectedUtc = DateTime.UtcNow };

            // An exception stops the remaining adapters, but the partly filled snapshot is still
            // returned, with the exception text in Errors.
            try
            {
                var adapters = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(IsWakeCandidateNetworkInterface)
                    .ToList();

                // Each set holds powercfg /devicequery output, one device name per line, compared
                // without regard to case. A failed query gives an empty set, which makes every
                // adapter look non-programmable on this refresh.
                var programmable = QueryPowerCfgDeviceSet("wake_programmable");
                var wakeAny = QueryPowerCfgDeviceSet("wake_from_any");
                var armed = QueryPowerCfgDeviceSet("wake_armed");
                var powerRows = QueryPowerManagementRows();
                bool changedAdapter = false;

                foreach (NetworkInterface adapter in adapters)
                {
                    // The name returned is spelled the way powercfg printed it, so the later
                    // Contains checks and /deviceenableawake use the exact device name.
                    string powerCfgName = ResolvePowerCfgDeviceName(adapter, programmable);
                    bool wakeProgrammable = !String.IsNullOrWhiteSpace(powerCfgName);
                    bool wakeFromAnySupported = wakeProgrammable && wakeAny.Contains(powerCfgName);
                    PowerManagementRow row = FindPowerManagementRow(adapter, powerRows);

                    // Adapters missing from either powercfg list are left alone here and are only
                    // reported in the second pass.
                    if (wakeProgrammable && wakeFromAnySupported)
                    {
                        bool wireless = adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                        // Settings are written before wake is armed. The row from the first query
                        // decides whether the PowerShell script runs at all.
                        if (EnsureNetAdapterPowerSettings(adapter.Name, wireless, row))
                        {
                            changedAdapter = true;
                            if (allowAdapterRestart)
                            {
                                RestartNetworkAdapter(adapter.Name);
                            }
                        }

                        // Only adapters that are not yet armed get armed. A successful arm counts
                        // as a configuration change even when no power setting was written.
                        if (!armed.Contains(powerCfgName))
                        {
                            // The device name is passed as one double-quoted argument because
                            // device names can contain spaces.
                            ProcessResult armResult = RunPowerCfg("/deviceenableawake " + QuoteCommandLineArgument(powerCfgName), 15000);
                            if (armResult.Success)
                            {
                                changedAdapter = true;
                                RemoteViewerLog.Info("WindowsWakeCapabilityManager",
                                    "armed wake-capable adapter | adapter=" + Safe(adapter.Name)
                                    + " | description=" + Safe(adapter.Description)
                                    + " | powerCfgDevice=" + Safe(powerCfgName));
                            }
                            else
                            {
                                snapshot.Errors.Add("Failed to arm " + adapter.Name + ": " + armResult.ErrorText);
                                RemoteViewerLog.Error("WindowsWakeCapabilityManager",
                                    "failed to arm wake-capable adapter | adapter=" + Safe(adapter.Name)
                                    + " | description=" + Safe(adapter.Description)
                                    + " | powerCfgDevice=" + Safe(powerCfgName)
                                    + " | exitCode=" + armResult.ExitCode.ToString(CultureInfo.InvariantCulture)
                                    + " | error=" + Safe(armResult.ErrorText));
                            }
                        }
                    }
                }

                // These are queried again after the changes so that WakeArmed and the setting
                // values show what the first pass achieved.
                var armedAfter = QueryPowerCfgDeviceSet("wake_armed");
                var powerRowsAfter = QueryPowerManagementRows();

                foreach (NetworkInterface adapter in adapters)
                {
                    string powerCfgName = ResolvePowerCfgDeviceName(adapter, programmable);
                    bool wakeProgrammable = !String.IsNullOrWhiteSpace(powerCfgName);
                    bool wakeFromAnySupported = wakeProgrammable && wakeAny.Contains(powerCfgName);
                    bool wakeArmed = wakeProgrammable && armedAfter.Contains(powerCfgName);
                    PowerManagementRow row = FindPowerManagementRow(adapter, powerRowsAfter);
                    bool pmDataFound = row != null;
                    // A missing provider row counts as magic-packet ready and enabled, so such
                    // adapters are judged by powercfg alone. Example: an adapter that is
                    // programmable, in wake_from_any and armed, with no row, gets WakeCapable and
                    // WakeConfigured true. With a row whose WakeOnMagicPacket is 1 (Disabled),
                    // WakeCapable stays true but WakeConfigured is false. With 0, both are false.
                    bool rowMagicReady = row == null || row.WakeOnMagicPacket != SettingUnsupported;
                    bool rowMagicEnabled = row == null || row.WakeOnMagicPacket == SettingEnabled;
                    bool wakeCapable = wakeProgrammable && wakeFromAnySupported && rowMagicReady;
                    bool wakeConfigured = wakeCapable && wakeArmed && rowMagicEnabled;

                    // Missing row values are stored as SettingUnsupported, so
                    // PowerManagementDataFound is the only way to tell "no data" apart from a real
                    // unsupported value.
                    WindowsWakeAdapterCapability capability = new WindowsWakeAdapterCapability
                    {
                        InterfaceId = adapter.Id ?? String.Empty,
                        Name = adapter.Name ?? String.Empty,
                        Description = adapter.Description ?? String.Empty,
                        InterfaceType = adapter.NetworkInterfaceType,
                        PowerCfgDeviceName = powerCfgName ?? String.Empty,
                        WakeProgrammable = wakeProgrammable,
                        WakeFromAnySupported = wakeFromAnySupported,
                        WakeArmed = wakeArmed,
                        PowerManagementDataFound = pmDataFound,
                        AllowComputerToTurnOffDevice = row != null ? row.AllowComputerToTurnOffDevice : SettingUnsupported,
                        WakeOnMagicPacket = row != null ? row.WakeOnMagicPacket : SettingUnsupported,
                        ArpOffload = row != null ? row.ArpOffload : SettingUnsupported,
                        NSOffload = row != null ? row.NSOffload : SettingUnsupported,
                        RsnRekeyOffload = row != null ? row.RsnRekeyOffload : SettingUnsupported,
                        WakeCapable = wakeCapable,
                        WakeConfigured = wakeConfigured
                    };

                    snapshot.Add(capability);
                    RemoteViewerLog.Info("WindowsWakeCapabilityManager",
                        "wake capability | adapter=" + Safe(capability.Name)
                        + " | description=" + Safe(capability.Description)
                        + " | type=" + capability.InterfaceType.ToString()
                        + " | powerCfgDevice=" + Safe(capability.PowerCfgDeviceName)
                        + " | programmable=" + capability.WakeProgrammable.ToString()
                        + " | wakeFromAny=" + capability.WakeFromAnySupported.ToString()
                        + " | armed=" + capability.WakeArmed.ToString()
                        + " | pmData=" + capability.PowerManagementDataFound.ToString()
                        + " | allowTurnOff=" + SettingText(capability.AllowComputerToTurnOffDevice)
                        + " | magicPacket=" + SettingText(capability.WakeOnMagicPacket)
                        + " | arpOffload=" + SettingText(capability.ArpOffload)
                        + " | nsOffload=" + SettingText(capability.NSOffload)
                        + " | rsnRekey=" + SettingText(capability.RsnRekeyOffload)
                        + " | wakeCapable=" + capability.WakeCapable.ToString()
                        + " | wakeConfigured=" + capability.WakeConfigured.ToString());
                }

                // Set only when both passes finish. After an exception it keeps its default of
                // false.
                snapshot.AnyConfigurationChanges = changedAdapter;
            }
            catch (Exception ex)
            {
                snapshot.Errors.Add(ex.GetType().FullName + ": " + ex.Message);
                RemoteViewerLog.Error("WindowsWakeCapabilityManager", "wake capability refresh failed", ex);
            }

            // Stamped again at completion, so the cache window counts from when the slow queries
            // finished rather than from when they started.
            snapshot.CollectedUtc = DateTime.UtcNow;
            return snapshot;
        }

        /// <summary>
        /// Keeps only Ethernet-family and 802.11 interfaces whose physical address is exactly six
        /// bytes and not all zero. Any exception while reading the address excludes the adapter.
        /// </summary>
        private static bool IsWakeCandidateNetworkInterface(NetworkInterface adapter)
        {
            if (adapter == null) return false;

            var type = adapter.NetworkInterfaceType;
            if (type != NetworkInterfaceType.Ethernet &&
                type != NetworkInterfaceType.GigabitEthernet &&
                type != NetworkInterfaceType.FastEthernetFx &&
                type != NetworkInterfaceType.FastEthernetT &&
                type != NetworkInterfaceType.Wireless80211)
            {
                return false;
            }

            try
            {
                byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
                return mac != null && mac.Length == 6 && !mac.All(value => value == 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false without starting PowerShell when the row already shows every relevant
        /// setting enabled, and false when the script fails. Otherwise the result is taken from the
        /// script's output marker.
        /// </summary>
        private static bool EnsureNetAdapterPowerSettings(string adapterName, bool isWireless, PowerManagementRow current)
        {
            if (String.IsNullOrWhiteSpace(adapterName)) return false;

            // A null row always forces a run. Settings at SettingUnsupported are skipped, except
            // AllowComputerToTurnOffDevice, which forces a run whenever it is not SettingEnabled.
            // RsnRekeyOffload counts only for wireless adapters. Example: Allow=2, Magic=1, Arp=0,
            // NS=2 needs a write because magic packet is disabled, while the unsupported ARP
            // offload is ignored.
            bool needsWrite =
                current == null ||
                current.AllowComputerToTurnOffDevice != SettingEnabled ||
                (current.WakeOnMagicPacket != SettingUnsupported && current.WakeOnMagicPacket != SettingEnabled) ||
                (current.ArpOffload != SettingUnsupported && current.ArpOffload != SettingEnabled) ||
                (current.NSOffload != SettingUnsupported && current.NSOffload != SettingEnabled) ||
                (isWireless && current.RsnRekeyOffload != SettingUnsupported && current.RsnRekeyOffload != SettingEnabled);

            if (!needsWrite) return false;

            // The adapter name is placed inside single-quoted PowerShell literals, so its quote
            // characters are doubled rather than passed through raw.
            string name = EscapePowerShellSingleQuoted(adapterName);
            StringBuilder script = new StringBuilder();
            // With ErrorActionPreference set to Stop, any cmdlet failure ends the script with a
            // non-zero exit, which RunProcess reports as a failure.
            script.Append("$ErrorActionPreference='Stop';");
            script.Append("Import-Module NetAdapter -ErrorAction Stop;");
            script.Append("$pm=Get-NetAdapterPowerManagement -Name '"); script.Append(name); script.Append("' -ErrorAction Stop;");
            script.Append("$changed=$false;");

            // AllowComputerToTurnOffDevice is applied and re-read first, before the wake and
            // offload features are set.
            script.Append("$allowChanged=$false;");
            script.Append("if ($pm.AllowComputerToTurnOffDevice -ne 'Unsupported' -and $pm.AllowComputerToTurnOffDevice -ne 'Enabled') {$pm.AllowComputerToTurnOffDevice='Enabled';$allowChanged=$true;$changed=$true;};");
            script.Append("if ($allowChanged) {$pm | Set-NetAdapterPowerManagement -NoRestart -Confirm:$false -ErrorAction Stop | Out-Null;$pm=Get-NetAdapterPowerManagement -Name '"); script.Append(name); script.Append("' -ErrorAction Stop;};");

            // Feature changes are collected on the single $pm object and written with one Set
            // call, which is skipped entirely when nothing differs.
            script.Append("$featureChanged=$false;");
            script.Append("if ($pm.WakeOnMagicPacket -ne 'Unsupported' -and $pm.WakeOnMagicPacket -ne 'Enabled') {$pm.WakeOnMagicPacket='Enabled';$featureChanged=$true;$changed=$true;};");
            script.Append("if ($pm.ArpOffload -ne 'Unsupported' -and $pm.ArpOffload -ne 'Enabled') {$pm.ArpOffload='Enabled';$featureChanged=$true;$changed=$true;};");
            script.Append("if ($pm.NSOffload -ne 'Unsupported' -and $pm.NSOffload -ne 'Enabled') {$pm.NSOffload='Enabled';$featureChanged=$true;$changed=$true;};");
            // RsnRekeyOffload is touched only for wireless adapters, matching the needsWrite
            // check.
            if (isWireless)
            {
                script.Append("if ($pm.RsnRekeyOffload -ne 'Unsupported' -and $pm.RsnRekeyOffload -ne 'Enabled') {$pm.RsnRekeyOffload='Enabled';$featureChanged=$true;$changed=$true;};");
            }
            script.Append("if ($featureChanged) {$pm | Set-NetAdapterPowerManagement -NoRestart -Confirm:$false -ErrorAction Stop | Out-Null;};");
            // Settings are written with -NoRestart.  The caller may optionally restart the
            // adapter; normal capability refreshes do not.
            script.Append("if ($changed) {'CHANGED'} else {'UNCHANGED'};");

            // The script goes through -EncodedCommand, so its quotes and semicolons need no
            // command-line escaping.
            ProcessResult result = RunPowerShellEncoded(script.ToString(), 20000);
            if (!result.Success)
            {
                RemoteViewerLog.Error("WindowsWakeCapabilityManager",
                    "failed to configure network adapter wake settings | adapter=" + Safe(adapterName)
                    + " | exitCode=" + result.ExitCode.ToString(CultureInfo.InvariantCulture)
                    + " | error=" + Safe(result.ErrorText));
                return false;
            }

            bool changedSettings = String.Equals((result.StandardOutput ?? String.Empty).Trim(), "CHANGED", StringComparison.OrdinalIgnoreCase);
            if (changedSettings)
            {
                RemoteViewerLog.Info("WindowsWakeCapabilityManager",
                    "updated network adapter wake settings | adapter=" + Safe(adapterName)
                    + " | wireless=" + isWireless.ToString()
                    + " | noRestart=true");
            }
            return changedSettings;
        }

        /// <summary>
        /// Restart-NetAdapter disables and re-enables the adapter, which interrupts its
        /// connectivity. It is called only from the configure pass when allowAdapterRestart is
        /// true. A failure is logged and otherwise ignored.
        /// </summary>
        private static void RestartNetworkAdapter(string adapterName)
        {
            if (String.IsNullOrWhiteSpace(adapterName)) return;

            string name = EscapePowerShellSingleQuoted(adapterName);
            ProcessResult result = RunPowerShellEncoded(
                "$ErrorActionPreference='Stop';Import-Module NetAdapter -ErrorAction Stop;Restart-NetAdapter -Name '" + name + "' -Confirm:$false -ErrorAction Stop;",
                20000);
            if (result.Success)
            {
                RemoteViewerLog.Info("WindowsWakeCapabilityManager",
                    "restarted adapter after wake-setting change | adapter=" + Safe(adapterName));
            }
            else
            {
                RemoteViewerLog.Error("WindowsWakeCapabilityManager",
                    "adapter restart after wake-setting change failed | adapter=" + Safe(adapterName)
                    + " | exitCode=" + result.ExitCode.ToString(CultureInfo.InvariantCulture)
                    + " | error=" + Safe(result.ErrorText));
            }
        }

        private static HashSet<string> QueryPowerCfgDeviceSet(string queryFlag)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // On failure, the empty set is returned after logging, so callers cannot tell "no
            // devices" apart from "query failed" except through the log.
            ProcessResult queryResult = RunPowerCfg("/devicequery " + queryFlag, 15000);
            if (!queryResult.Success)
            {
                RemoteViewerLog.Error("WindowsWakeCapabilityManager",
                    "powercfg device query failed | query=" + Safe(queryFlag)
                    + " | exitCode=" + queryResult.ExitCode.ToString(CultureInfo.InvariantCulture)
                    + " | error=" + Safe(queryResult.ErrorText));
                return result;
            }

            // Line endings are normalized to \n, then the output is split, each line is trimmed
            // and blank lines are dropped. Duplicate names collapse in the set.
            string[] lines = (queryResult.StandardOutput ?? String.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string value = (line ?? String.Empty).Trim();
                if (value.Length > 0) result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Description is tried before Name. Contains ignores case, so First is used to fetch the
        /// stored spelling. For example, a description "gigabit adapter" matches a stored "Gigabit
        /// Adapter", and the stored form is returned.
        /// </summary>
        private static string ResolvePowerCfgDeviceName(NetworkInterface adapter, HashSet<string> wakeProgrammable)
        {
            if (adapter == null || wakeProgrammable == null) return String.Empty;

            string description = (adapter.Description ?? String.Empty).Trim();
            if (description.Length > 0 && wakeProgrammable.Contains(description))
            {
                return wakeProgrammable.First(value => String.Equals(value, description, StringComparison.OrdinalIgnoreCase));
            }

            string name = (adapter.Name ?? String.Empty).Trim();
            if (name.Length > 0 && wakeProgrammable.Contains(name))
            {
                return wakeProgrammable.First(value => String.Equals(value, name, StringComparison.OrdinalIgnoreCase));
            }

            return String.Empty;
        }

        /// <summary>
        /// Holds one provider row, with the five setting values kept as unsigned numbers and
        /// compared against the Setting constants.
        /// </summary>
        private sealed class PowerManagementRow
        {
            public string Name = String.Empty;
            public string InterfaceDescription = String.Empty;
            public uint AllowComputerToTurnOffDevice;
            public uint WakeOnMagicPacket;
            public uint ArpOffload;
            public uint NSOffload;
            public uint RsnRekeyOffload;
        }

        /// <summary>
        /// Each row is stored under "name:" plus Name and under "desc:" plus InterfaceDescription.
        /// The prefixes stop a name and a description with the same text from overwriting each
        /// other. A later row with the same key replaces the earlier one. A connection or query
        /// failure is logged, and whatever rows were read so far are returned, possibly none.
        /// </summary>
        private static Dictionary<string, PowerManagementRow> QueryPowerManagementRows()
        {
            var result = new Dictionary<string, PowerManagementRow>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // This is the local namespace that hosts
                // MSFT_NetAdapterPowerManagementSettingData.
                ManagementScope scope = new ManagementScope(@"\\.\root\StandardCimv2");
                scope.Connect();

                ObjectQuery query = new ObjectQuery(
                    "SELECT Name, InterfaceDescription, AllowComputerToTurnOffDevice, WakeOnMagicPacket, ArpOffload, NSOffload, RsnRekeyOffload FROM MSFT_NetAdapterPowerManagementSettingData");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection rows = searcher.Get())
                {
                    foreach (ManagementObject row in rows)
                    {
                        PowerManagementRow value = new PowerManagementRow
                        {
                            Name = SafeManagementString(row, "Name"),
                            InterfaceDescription = SafeManagementString(row, "InterfaceDescription"),
                            AllowComputerToTurnOffDevice = SafeManagementUInt32(row, "AllowComputerToTurnOffDevice"),
                            WakeOnMagicPacket = SafeManagementUInt32(row, "WakeOnMagicPacket"),
                            ArpOffload = SafeManagementUInt32(row, "ArpOffload"),
                            NSOffload = SafeManagementUInt32(row, "NSOffload"),
                            RsnRekeyOffload = SafeManagementUInt32(row, "RsnRekeyOffload")
                        };

                        if (!String.IsNullOrWhiteSpace(value.Name))
                        {
                            result["name:" + value.Name] = value;
                        }
                        if (!String.IsNullOrWhiteSpace(value.InterfaceDescription))
                        {
                            result["desc:" + value.InterfaceDescription] = value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsWakeCapabilityManager", "failed to query NetAdapter power-management provider", ex);
            }
            return result;
        }

        /// <summary>
        /// Tries the adapter Name first and then its Description, both trimmed. No match returns
        /// null, which callers treat as no provider data.
        /// </summary>
        private static PowerManagementRow FindPowerManagementRow(NetworkInterface adapter, Dictionary<string, PowerManagementRow> rows)
        {
            if (adapter == null || rows == null) return null;

            string name = (adapter.Name ?? String.Empty).Trim();
            PowerManagementRow value;
            if (name.Length > 0 && rows.TryGetValue("name:" + name, out value)) return value;

            string description = (adapter.Description ?? String.Empty).Trim();
            if (description.Length > 0 && rows.TryGetValue("desc:" + description, out value)) return value;

            return null;
        }

        /// <summary>
        /// Any failure to read or convert returns an empty string, so one bad property never drops
        /// the whole row.
        /// </summary>
        private static string SafeManagementString(ManagementObject managementObject, string propertyName)
        {
            try
            {
                object raw = managementObject[propertyName];
                return raw == null ? String.Empty : Convert.ToString(raw, CultureInfo.InvariantCulture) ?? String.Empty;
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Missing, unreadable or non-numeric values become 0, which equals SettingUnsupported.
        /// </summary>
        private static uint SafeManagementUInt32(ManagementObject managementObject, string propertyName)
        {
            try
            {
                object raw = managementObject[propertyName];
                if (raw == null) return 0;
                return Convert.ToUInt32(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        private static ProcessResult RunPowerCfg(string arguments, int timeoutMilliseconds)
        {
            return RunProcess(ResolveSystemExecutable("powercfg.exe"), arguments, timeoutMilliseconds);
        }

        /// <summary>
        /// -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        /// produces.
        /// </summary>
        private static ProcessResult RunPowerShellEncoded(string script, int timeoutMilliseconds)
        {
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script ?? String.Empty));
            return RunProcess(
                ResolvePowerShellPath(),
                "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                timeoutMilliseconds);
        }

        /// <summary>
        /// Never throws. Every outcome, including a start failure and a timeout, comes back as a
        /// ProcessResult whose ExitCode stays -1 unless the process exited in time.
        /// </summary>
        private static ProcessResult RunProcess(string fileName, string arguments, int timeoutMilliseconds)
        {
            ProcessResult result = new ProcessResult { ExitCode = -1 };
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = fileName;
                startInfo.Arguments = arguments ?? String.Empty;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        result.ErrorText = "Process.Start returned null.";
                        return result;
                    }

                    // Both streams are read while the process runs, so output larger than the
                    // pipe buffer cannot block it before it exits.
                    Task<string> stdoutRead = process.StandardOutput.ReadToEndAsync();
                    Task<string> stderrRead = process.StandardError.ReadToEndAsync();

                    // On timeout the process is killed and given two seconds to exit, and any
                    // buffered output is read on a best-effort basis. Success stays false.
                    if (!process.WaitForExit(timeoutMilliseconds))
                    {
                        try { process.Kill(); } catch { }
                        try { process.WaitForExit(2000); } catch { }
                        result.ErrorText = "Timed out after " + timeoutMilliseconds.ToString(CultureInfo.InvariantCulture) + "ms.";
                        try { result.StandardOutput = stdoutRead.Result; } catch { }
                        try { result.StandardError = stderrRead.Result; } catch { }
                        return result;
                    }

                    string stdout = stdoutRead.Result;
                    string stderr = stderrRead.Result;
                    result.ExitCode = process.ExitCode;
                    result.StandardOutput = stdout;
                    result.StandardError = stderr;
                    // Only exit code 0 counts as success. ErrorText uses trimmed stderr, or stdout
                    // when stderr is blank.
                    result.Success = process.ExitCode == 0;
                    if (!result.Success)
                    {
                        result.ErrorText = !String.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : stdout.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                result.ErrorText = ex.GetType().FullName + ": " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// A 32-bit process on 64-bit Windows is redirected from System32 to the 32-bit folder, so
        /// Sysnative is used to reach the 64-bit copy. SystemRoot, and then a fixed default path,
        /// cover an empty Windows folder path.
        /// </summary>
        private static string ResolvePowerShellPath()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (String.IsNullOrWhiteSpace(windows)) windows = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
            string systemFolder = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
            return Path.Combine(windows, systemFolder, "WindowsPowerShell", "v1.0", "powershell.exe");
        }

        /// <summary>
        /// Uses the same Sysnative rule as ResolvePowerShellPath, so powercfg is the native copy
        /// for the OS.
        /// </summary>
        private static string ResolveSystemExecutable(string executable)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (String.IsNullOrWhiteSpace(windows)) windows = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
            string systemFolder = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
            return Path.Combine(windows, systemFolder, executable);
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes any embedded double quotes with a
        /// backslash. A null value becomes an empty quoted argument.
        /// </summary>
        private static string QuoteCommandLineArgument(string value)
        {
            value = value ?? String.Empty;
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// PowerShell also treats the typographic single quotes as string delimiters, so each one
        /// is doubled just like the ASCII quote.
        /// </summary>
        private static string EscapePowerShellSingleQuoted(string value)
        {
            return (value ?? String.Empty)
                .Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B");
        }

        /// <summary>
        /// Used only for logging. 0, and any value other than 1 or 2, prints as
        /// UnsupportedOrUnknown.
        /// </summary>
        private static string SettingText(uint value)
        {
            switch (value)
            {
                case SettingDisabled: return "Disabled";
                case SettingEnabled: return "Enabled";
                default: return "UnsupportedOrUnknown";
            }
        }

        /// <summary>
        /// Log fields are separated by " | ", so line breaks become spaces and pipes become
        /// slashes. The result is capped at 300 characters.
        /// </summary>
        private static string Safe(string value)
        {
            string result = value ?? String.Empty;
            result = result.Replace("\r", " ").Replace("\n", " ").Replace("|", "/");
            if (result.Length > 300) return result.Substring(0, 300);
            return result;
        }

        /// <summary>
        /// ExitCode keeps its initial value of -1 when the process never started or timed out.
        /// ErrorText is filled only on failure.
        /// </summary>
        private sealed class ProcessResult
        {
            public bool Success;
            public int ExitCode;
            public string StandardOutput = String.Empty;
            public string StandardError = String.Empty;
            public string ErrorText = String.Empty;
        }
    }

    /// <summary>
    /// BuildSnapshotAndConfigure fills this, and callers then read it. The three indexes hold the
    /// same capability objects, keyed without regard to case.
    /// </summary>
    internal sealed class WindowsWakeCapabilitySnapshot
    {
        internal DateTime CollectedUtc;
        private readonly Dictionary<string, WindowsWakeAdapterCapability> _byInterfaceId = new Dictionary<string, WindowsWakeAdapterCapability>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WindowsWakeAdapterCapability> _byName = new Dictionary<string, WindowsWakeAdapterCapability>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, WindowsWakeAdapterCapability> _byDescription = new Dictionary<string, WindowsWakeAdapterCapability>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> Errors = new List<string>();
        internal bool AnyConfigurationChanges;

        internal static readonly WindowsWakeCapabilitySnapshot Empty = new WindowsWakeCapabilitySnapshot { CollectedUtc = DateTime.MinValue };

        /// <summary>
        /// An index is skipped when its key is blank. A duplicate key is overwritten, so the last
        /// adapter added wins.
        /// </summary>
        internal void Add(WindowsWakeAdapterCapability capability)
        {
            if (capability == null) return;
            if (!String.IsNullOrWhiteSpace(capability.InterfaceId)) _byInterfaceId[capability.InterfaceId] = capability;
            if (!String.IsNullOrWhiteSpace(capability.Name)) _byName[capability.Name] = capability;
            if (!String.IsNullOrWhiteSpace(capability.Description)) _byDescription[capability.Description] = capability;
        }

        /// <summary>
        /// Looks up by Id, then Name, then Description. Unlike FindPowerManagementRow, these values
        /// are not trimmed.
        /// </summary>
        internal WindowsWakeAdapterCapability Find(NetworkInterface networkInterface)
        {
            if (networkInterface == null) return null;

            WindowsWakeAdapterCapability value;
            string id = networkInterface.Id ?? String.Empty;
            if (id.Length > 0 && _byInterfaceId.TryGetValue(id, out value)) return value;

            string name = networkInterface.Name ?? String.Empty;
            if (name.Length > 0 && _byName.TryGetValue(name, out value)) return value;

            string description = networkInterface.Description ?? String.Empty;
            if (description.Length > 0 && _byDescription.TryGetValue(description, out value)) return value;

            return null;
        }
    }

    /// <summary>
    /// The uint setting fields carry provider values 0, 1 or 2, with 0 also used when no row was
    /// found. WakeCapable and WakeConfigured are the derived results.
    /// </summary>
    internal sealed class WindowsWakeAdapterCapability
    {
        internal NetworkInterfaceType InterfaceType;
        internal bool WakeProgrammable;
        internal bool WakeFromAnySupported;
        internal bool WakeArmed;
        internal bool PowerManagementDataFound;
        internal uint AllowComputerToTurnOffDevice;
        internal uint WakeOnMagicPacket;
        internal uint ArpOffload;
        internal uint NSOffload;
        internal uint RsnRekeyOffload;
        internal bool WakeCapable;
        internal bool WakeConfigured;
        internal string InterfaceId = String.Empty;
        internal string Name = String.Empty;
        internal string Description = String.Empty;
        internal string PowerCfgDeviceName = String.Empty;
    }
}
