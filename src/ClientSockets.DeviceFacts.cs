/*
 * Collects the device facts that DeviceHello carries: the Windows version, the architecture and
 * the IPv4 interfaces that can be woken or can relay a wake-on-LAN packet. The subnet prefix is
 * derived from the IPv4 mask, and network and broadcast addresses are kept as IPAddress text,
 * the form the wake relay compares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ClientService
{
    public sealed partial class ClientSockets : IDisposable
    {
        /// <summary>
        /// The version as the cmd banner shows it, major.minor.build.revision, for example
        /// "10.0.19045.3803", read from the registry because Environment.OSVersion is capped by the
        /// application manifest. Falls back to Environment.OSVersion.
        /// </summary>
        private static string GetWindowsOsVersion()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                {
                    if (key != null)
                    {
                        object major = key.GetValue("CurrentMajorVersionNumber");
                        object minor = key.GetValue("CurrentMinorVersionNumber");
                        string build = key.GetValue("CurrentBuildNumber") as string;
                        object revision = key.GetValue("UBR");
                        if (major is int && minor is int && !string.IsNullOrWhiteSpace(build))
                        {
                            return ((int)major).ToString(CultureInfo.InvariantCulture) + "." +
                                   ((int)minor).ToString(CultureInfo.InvariantCulture) + "." +
                                   build.Trim() + "." +
                                   (revision is int ? ((int)revision).ToString(CultureInfo.InvariantCulture) : "0");
                        }
                    }
                }
            }
            catch
            {
            }

            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// The operating system's architecture in lower case: x64, x86, arm64 or arm.
        /// </summary>
        private static string GetWindowsArch()
        {
            try
            {
                return RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            }
            catch
            {
                return Environment.Is64BitOperatingSystem ? "x64" : "x86";
            }
        }

        /// <summary>
        /// The interface rows as JSON, "[]" when they cannot be read.
        /// </summary>
        private static string GetWakeOnLanInterfacesJson()
        {
            try
            {
                return JsonSerialize(new List<WakeOnLanInterfaceDto>(GetWakeOnLanInterfaces()));
            }
            catch (Exception ex)
            {
                AppendBrokerRegistrationLog("ClientSockets.GetWakeOnLanInterfacesJson", "failed to read WOL interfaces | error=" + DescribeException(ex));
                return "[]";
            }
        }

        /// <summary>
        /// One row per IPv4 address of each interface that is up and is neither loopback nor a
        /// tunnel, skipping link-local addresses, as GetInternalIpAddress filters them. A row can
        /// relay when its prefix is 1 to 30 and its MAC is a real, non-virtual one; it can be woken
        /// when, in addition, the wake capability manager reports the adapter wake-capable.
        /// </summary>
        private static IEnumerable<WakeOnLanInterfaceDto> GetWakeOnLanInterfaces()
        {
            List<WakeOnLanInterfaceDto> rows = new List<WakeOnLanInterfaceDto>();
            foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface == null ||
                    iface.OperationalStatus != OperationalStatus.Up ||
                    iface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    iface.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                IPInterfaceProperties props;
                try
                {
                    props = iface.GetIPProperties();
                }
                catch
                {
                    continue;
                }

                string mac = string.Empty;
                try
                {
                    mac = NormalizeWakeMac(iface.GetPhysicalAddress().ToString());
                }
                catch
                {
                }

                IPAddress gateway = null;
                try
                {
                    foreach (GatewayIPAddressInformation gatewayInfo in props.GatewayAddresses)
                    {
                        if (gatewayInfo != null && gatewayInfo.Address != null &&
                            gatewayInfo.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !IPAddress.Any.Equals(gatewayInfo.Address))
                        {
                            gateway = gatewayInfo.Address;
                            break;
                        }
                    }
                }
                catch
                {
                }

                bool wakeCapable = false;
                try
                {
                    WindowsWakeAdapterCapability capability = WindowsWakeCapabilityManager.GetCapability(iface);
                    wakeCapable = capability != null && capability.WakeCapable;
                }
                catch
                {
                }

                string gatewayMac = null;
                foreach (UnicastIPAddressInformation unicast in props.UnicastAddresses)
                {
                    if (unicast == null || unicast.Address == null ||
                        unicast.Address.AddressFamily != AddressFamily.InterNetwork ||
                        IPAddress.IsLoopback(unicast.Address) ||
                        unicast.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    byte[] address = unicast.Address.GetAddressBytes();
                    byte[] mask = unicast.IPv4Mask != null ? unicast.IPv4Mask.GetAddressBytes() : new byte[4];
                    if (mask.Length != 4)
                    {
                        mask = new byte[4];
                    }

                    int prefixLength = 0;
                    byte[] network = new byte[4];
                    byte[] broadcast = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        for (int bit = 7; bit >= 0; bit--)
                        {
                            if ((mask[i] & (1 << bit)) != 0) prefixLength++;
                        }

                        network[i] = (byte)(address[i] & mask[i]);
                        broadcast[i] = (byte)(address[i] | ~mask[i]);
                    }

                    if (gatewayMac == null)
                    {
                        gatewayMac = gateway != null ? TryGetGatewayMacAddress(gateway) : string.Empty;
                    }

                    bool realMac = mac.Length == 12 && !IsKnownVirtualWakeMac(mac);
                    bool relayEligible = realMac && prefixLength >= 1 && prefixLength <= 30;
                    rows.Add(new WakeOnLanInterfaceDto
                    {
                        InterfaceId = iface.Id ?? string.Empty,
                        Name = iface.Name ?? string.Empty,
                        InterfaceType = iface.NetworkInterfaceType.ToString(),
                        MacAddress = mac,
                        IPv4 = unicast.Address.ToString(),
                        PrefixLength = prefixLength,
                        NetworkAddress = new IPAddress(network).ToString(),
                        BroadcastAddress = new IPAddress(broadcast).ToString(),
                        GatewayIPv4 = gateway != null ? gateway.ToString() : string.Empty,
                        GatewayMac = gatewayMac ?? string.Empty,
                        WakeEligible = relayEligible && wakeCapable,
                        RelayEligible = relayEligible
                    });
                }
            }

            return rows;
        }
    }
}
