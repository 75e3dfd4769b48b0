/*
 * The device's requests to the broker and what they need: DeviceHello and DeviceDataRegister,
 * the company device list, presence subscription and wake-on-LAN status requests, the cached
 * answers, and sending a wake-on-LAN packet for a relay request. Also the upload file steps and
 * CloseSockets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService {
    public sealed partial class ClientSockets : IDisposable {

        /// <summary>
        /// Asks Windows for the hardware address behind the gateway through SendARP and returns it
        /// as twelve upper-case hex digits with no separators, or an empty string when the lookup
        /// fails, returns a length other than six, or throws.
        /// </summary>
        private static string TryGetGatewayMacAddress(IPAddress gateway) {
            try {
                byte[] macAddress = new byte[6];
                int length = macAddress.Length;
                // The four address bytes are read into a uint in the order they sit in memory, so
                // their layout in the uint matches the address as SendARP expects it.
                uint destIp = BitConverter.ToUInt32(gateway.GetAddressBytes(), 0);
                if (SendARP(destIp, 0u, macAddress, ref length) != 0 || length != 6) {
                    return string.Empty;
                }

                // BitConverter gives "AA-BB-CC-DD-EE-FF" form; removing the dashes leaves
                // "AABBCCDDEEFF", the same shape NormalizeWakeMac produces.
                return BitConverter.ToString(macAddress, 0, length).Replace("-", string.Empty);
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Keeps only hex digits, upper-cased, and accepts the result only if exactly twelve
        /// remain, so "aa:bb:cc:dd:ee:ff" and "AA-BB-CC-DD-EE-FF" both become "AABBCCDDEEFF".
        /// Anything else, null or blank included, becomes an empty string, which callers test by
        /// its length.
        /// </summary>
        private static string NormalizeWakeMac(string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return string.Empty;
            }

            string cleaned = new string(value.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
            if (cleaned.Length != 12) {
                return string.Empty;
            }

            return cleaned;
        }

        /// <summary>
        /// True only when the normalized address begins with one of the listed six-digit prefixes;
        /// an address that does not normalize to twelve digits is never matched.
        /// </summary>
        private static bool IsKnownVirtualWakeMac(string value) {
            string mac = NormalizeWakeMac(value);
            if (mac.Length != 12) {
                return false;
            }

            IEnumerable<string> virtualPrefixes = new string[] {
                    "00155D",
                    "000569",
                    "000C29",
                    "001C14",
                    "005056",
                    "080027",
                    "001C42"};
            return virtualPrefixes.Any(prefix => {
                return mac.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Checks a relay request against this machine's own interfaces and, if one still sits on
        /// the named IPv4 segment, broadcasts a wake-on-LAN magic packet from it. Every failure
        /// comes back as (false, message) instead of an exception, and that message is what
        /// HandleWakeOnLanRelayAsync returns to the broker.
        /// </summary>
        private static async Task<Tuple<bool, string>> TrySendWakeOnLanPacketAsync(
            string macAddress,
            string broadcastAddress,
            string networkAddress,
            int prefixLength,
            string expectedGatewayIpv4,
            string expectedGatewayMac) {
            string normalizedMac = NormalizeWakeMac(macAddress);
            if (normalizedMac.Length != 12) {
                return Tuple.Create(false, "The target MAC address is invalid.");
            }

            IPAddress broadcast;
            if (!IPAddress.TryParse((broadcastAddress ?? string.Empty).Trim(), out broadcast) ||
                broadcast.AddressFamily != AddressFamily.InterNetwork) {
                return Tuple.Create(false, "The target broadcast address is invalid.");
            }

            IPAddress network;
            if (!IPAddress.TryParse((networkAddress ?? string.Empty).Trim(), out network) ||
                network.AddressFamily != AddressFamily.InterNetwork) {
                return Tuple.Create(false, "The target network address is invalid.");
            }

            // Only prefixes 1 through 30 pass; /31 and /32 are refused along with zero and
            // out-of-range values.
            if (prefixLength < 1 || prefixLength > 30) {
                return Tuple.Create(false, "The target network prefix is invalid.");
            }

            // The expected gateway address and MAC are optional; if unparsable they stay empty and
            // only lose their weight in the ranking below, without failing the request.
            string normalizedGatewayIpv4 = string.Empty;
            IPAddress gateway;
            if (IPAddress.TryParse((expectedGatewayIpv4 ?? string.Empty).Trim(), out gateway) &&
                gateway.AddressFamily == AddressFamily.InterNetwork) {
                normalizedGatewayIpv4 = gateway.ToString();
            }

            string normalizedGatewayMac = NormalizeWakeMac(expectedGatewayMac);

            List<WakeOnLanInterfaceDto> candidates = GetWakeOnLanInterfaces().Where(
                item => {
                    return item != null &&
                           item.RelayEligible &&
                           item.PrefixLength == prefixLength &&
                           string.Equals(item.NetworkAddress, network.ToString(), StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(item.BroadcastAddress, broadcast.ToString(), StringComparison.OrdinalIgnoreCase);
                }).ToList();
            if (candidates.Count == 0) {
                return Tuple.Create(false, "The relay is no longer on the target network segment.");
            }

            // Descending order on booleans puts true first: an interface whose gateway MAC matches
            // wins, then one whose gateway IPv4 matches, and among equals the stable sort keeps
            // enumeration order. With no gateway hints all keys are false and the first candidate
            // is taken.
            WakeOnLanInterfaceDto selected = candidates.OrderByDescending(
                item => {
                    return normalizedGatewayMac.Length == 12 &&
                           string.Equals(NormalizeWakeMac(item.GatewayMac), normalizedGatewayMac, StringComparison.OrdinalIgnoreCase);
                }).ThenByDescending(item => {
                    return !string.IsNullOrWhiteSpace(normalizedGatewayIpv4) &&
                           string.Equals((item.GatewayIPv4 ?? string.Empty).Trim(), normalizedGatewayIpv4, StringComparison.OrdinalIgnoreCase);
                }).FirstOrDefault();
            if (selected == null) {
                return Tuple.Create(false, "The relay network interface is no longer available.");
            }

            // Turns each pair of hex digits into a byte; "AABBCCDDEEFF" gives 0xAA, 0xBB, 0xCC,
            // 0xDD, 0xEE, 0xFF.
            byte[] macBytes = Enumerable.Range(0, 6).Select(
                i => {
                    return Convert.ToByte(normalizedMac.Substring(i * 2, 2), 16);
                }).ToArray();
            // A magic packet is six 0xFF bytes followed by the target MAC sixteen times, 6 + 96 =
            // 102 bytes.
            byte[] packet = new byte[6 + (16 * 6)];
            for (int i = 0; i < 6; i++) {
                packet[i] = 255;
            }

            for (int offset = 6; offset < packet.Length; offset += 6) {
                Buffer.BlockCopy(macBytes, 0, packet, offset, 6);
            }

            // The socket is bound to the chosen interface's own IPv4 address so the broadcast
            // leaves on that segment rather than on whatever route the system would pick.
            IPAddress localAddress;
            if (!IPAddress.TryParse(selected.IPv4, out localAddress) ||
                localAddress.AddressFamily != AddressFamily.InterNetwork) {
                return Tuple.Create(false, "The relay network interface is no longer available.");
            }

            try {
                // Port 0 lets the system choose the local port; EnableBroadcast must be set or
                // sending to a broadcast address is refused.
                using (UdpClient udp = new UdpClient(new IPEndPoint(localAddress, 0))) {
                    udp.EnableBroadcast = true;
                    IPEndPoint endpoint = new IPEndPoint(broadcast, 9);
                    // Sends the same packet three times 100 ms apart, with no wait after the last,
                    // because UDP gives no delivery confirmation.
                    for (int attempt = 0; attempt < 3; attempt++) {
                        await udp.SendAsync(packet, packet.Length, endpoint).ConfigureAwait(false);
                        if (attempt < 2) {
                            await Task.Delay(100).ConfigureAwait(false);
                        }
                    }
                }

                return Tuple.Create(true, "Magic packet sent.");
            } catch (Exception ex) {
                // Socket and send errors are turned into a failure result carrying the exception
                // message, keeping this method free of exceptions for its caller.
                return Tuple.Create(false, "Failed to send the magic packet: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Returns the first private-range IPv4 address on an up, non-loopback, non-tunnel
        /// interface. Otherwise it returns the first other usable address met in enumeration order,
        /// link-local included, or empty. For example, if a 169.254.x.x address is seen before a
        /// public one, the link-local address stays as the fallback.
        /// </summary>
        private static string GetInternalIpAddress() {
            try {
                string fallback = string.Empty;
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < interfaces.Length; i++) {
                    NetworkInterface iface = interfaces[i];
                    if (iface == null) {
                        continue;
                    }
                    if (iface.OperationalStatus != OperationalStatus.Up) {
                        continue;
                    }
                    if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) {
                        continue;
                    }
                    if (iface.NetworkInterfaceType == NetworkInterfaceType.Tunnel) {
                        continue;
                    }

                    IPInterfaceProperties props;
                    // An interface whose properties cannot be read is skipped instead of ending
                    // the whole search.
                    try {
                        props = iface.GetIPProperties();
                    } catch {
                        continue;
                    }

                    foreach (UnicastIPAddressInformation unicast in props.UnicastAddresses) {
                        if (unicast == null || unicast.Address == null) {
                            continue;
                        }
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) {
                            continue;
                        }

                        string ip = unicast.Address.ToString();
                        if (string.IsNullOrWhiteSpace(ip)) {
                            continue;
                        }
                        if (IPAddress.IsLoopback(unicast.Address)) {
                            continue;
                        }
                        // Link-local addresses are never returned directly; they only fill the
                        // fallback when nothing has filled it yet.
                        if (ip.StartsWith("169.254.", StringComparison.Ordinal)) {
                            if (string.IsNullOrWhiteSpace(fallback)) fallback = ip;
                            continue;
                        }

                        if (ip.StartsWith("10.", StringComparison.Ordinal) ||
                            ip.StartsWith("192.168.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.16.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.17.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.18.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.19.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.20.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.21.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.22.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.23.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.24.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.25.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.26.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.27.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.28.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.29.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.30.", StringComparison.Ordinal) ||
                            ip.StartsWith("172.31.", StringComparison.Ordinal)) {
                            return ip;
                        }

                        // Any other IPv4 address, such as a public one, is kept only if no
                        // fallback has been set yet.
                        if (string.IsNullOrWhiteSpace(fallback)) fallback = ip;
                    }
                }
                return fallback;
            } catch {
                return string.Empty;
            }
        }
        
        internal static string GetAgentVersion() {
            try {
                Assembly assembly = Assembly.GetExecutingAssembly();
                AssemblyMetadataAttribute versionCodeAttribute = assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false).OfType<AssemblyMetadataAttribute>().FirstOrDefault(
                    attribute => {
                        return string.Equals(attribute.Key, "RemoteViewerVersionCode", StringComparison.OrdinalIgnoreCase);
                    });
                AssemblyInformationalVersionAttribute informationalVersionAttribute = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault();
                string displayVersion = versionCodeAttribute == null ? string.Empty : (versionCodeAttribute.Value ?? string.Empty).Trim();
                string buildNumber = informationalVersionAttribute == null ? string.Empty : (informationalVersionAttribute.InformationalVersion ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(displayVersion)) {
                    if (string.IsNullOrWhiteSpace(buildNumber)) {
                        return displayVersion + ".0.0.0";
                    }

                    return displayVersion + "." + buildNumber.TrimStart('.');
                }

                // The file version lookup has its own catch so a missing or unreadable location
                // still falls through to the assembly version.
                try {
                    string assemblyLocation = assembly.Location;
                    if (!string.IsNullOrWhiteSpace(assemblyLocation)) {
                        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assemblyLocation);
                        if (!string.IsNullOrWhiteSpace(fileVersionInfo.FileVersion)) {
                            return fileVersionInfo.FileVersion.Trim();
                        }
                    }
                } catch {
                }

                Version version = assembly.GetName().Version;
                return version == null ? "0.0.0.0" : version.ToString();
            } catch {
                return "0.0.0.0";
            }
        }
        
        /// <summary>
        /// Collects device identity, saved credentials and network details and sends them as a
        /// DeviceHello packet on the control channel. _isRegistering makes a second call while one
        /// is still running return at once, and the finally block clears it on every exit. Failures
        /// and cancellation are logged and rethrown to the caller.
        /// </summary>
        private async Task SendControlRegisterAsync(CancellationToken ct) {
            if (_isRegistering) {
                AppendBrokerRegistrationLog("ClientSockets.SendControlRegisterAsync", "skipped because _isRegistering already true");
                return;
            }
            _isRegistering = true;
            try {
                AppendBrokerRegistrationLog(
                    "ClientSockets.SendControlRegisterAsync",
                    "begin | " + DescribeSocketState(false));
                ProfileReg.UserProfile profile = ProfileReg.ReadUserProfile();
                ProfileReg.ClientCredentials savedCredentials = ProfileReg.ReadClientCredentials();
                string companyGuid = (profile?.Company_Guid ?? string.Empty).Trim();
                string userName = _service != null ? _service.GetBrokerRegistrationUserName() : "Not Logged In";
                string machineName = Environment.MachineName.Trim();
                string publicKey = _deviceIdentity.PublicKey;
                string savedClientId = (savedCredentials.ClientId ?? string.Empty).Trim();
                string savedClientPassword = (savedCredentials.Password ?? string.Empty).Trim();
                // Saved credentials are sent only as a pair; if either the ID or the password is
                // blank, both payload fields stay empty.
                bool hasSavedCredentials =
                    !string.IsNullOrWhiteSpace(savedClientId) &&
                    !string.IsNullOrWhiteSpace(savedClientPassword);
                string registerClientId = hasSavedCredentials ? savedClientId : string.Empty;
                string registerClientPassword = hasSavedCredentials ? savedClientPassword : string.Empty;
                string osVersion = GetWindowsOsVersion();
                string arch = GetWindowsArch();
                string internalIp = GetInternalIpAddress();
                string agentVersion = GetAgentVersion();
                string wakeOnLanInterfacesJson = GetWakeOnLanInterfacesJson();
                // This parse only feeds the log; its own catch keeps a logging failure from
                // stopping the DeviceHello send.
                try {
                    List<WakeOnLanInterfaceDto> wakeDiagnostics =
                        JsonDeserialize<List<WakeOnLanInterfaceDto>>(
                            wakeOnLanInterfacesJson)
                        ?? new List<WakeOnLanInterfaceDto>();
                    foreach (WakeOnLanInterfaceDto wakeDiagnostic in wakeDiagnostics) {
                        AppendBrokerRegistrationLog(
                            "ClientSockets.SendControlRegisterAsync",
                            "WOL interface | name=" + SafeLogText(wakeDiagnostic.Name, 160) +
                            " | type=" + SafeLogText(wakeDiagnostic.InterfaceType, 80) +
                            " | mac=" + SafeLogText(wakeDiagnostic.MacAddress, 40) +
                            " | ipv4=" + SafeLogText(wakeDiagnostic.IPv4, 80) +
                            " | prefix=" + wakeDiagnostic.PrefixLength.ToString(CultureInfo.InvariantCulture) +
                            " | network=" + SafeLogText(wakeDiagnostic.NetworkAddress, 80) +
                            " | broadcast=" + SafeLogText(wakeDiagnostic.BroadcastAddress, 80) +
                            " | gatewayIpv4=" + SafeLogText(wakeDiagnostic.GatewayIPv4, 80) +
                            " | gatewayMac=" + SafeLogText(wakeDiagnostic.GatewayMac, 40) +
                            " | wakeEligible=" + wakeDiagnostic.WakeEligible.ToString() +
                            " | relayEligible=" + wakeDiagnostic.RelayEligible.ToString());
                    }
                } catch (Exception wakeDiagnosticsEx) {
                    AppendBrokerRegistrationLog(
                        "ClientSockets.SendControlRegisterAsync",
                        "failed to log WOL interface details | error=" + SafeLogText(wakeDiagnosticsEx.Message, 240));
                }

                // The in-memory ClientId wins; the saved ID is used only when nothing is held in
                // memory yet, and the result is written back to ClientId before sending.
                string payloadClientId = (ClientId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(payloadClientId)) {
                    payloadClientId = savedClientId;
                }

                AppendBrokerRegistrationLog(
                    "ClientSockets.SendControlRegisterAsync",
                    "profile/credential snapshot | companyGuidPresent=" + (!string.IsNullOrWhiteSpace(companyGuid)).ToString() +
                    " | userName=" + SafeLogText(userName, 160) +
                    " | machineName=" + SafeLogText(machineName, 160) +
                    " | devicePublicKeyPresent=" + (!string.IsNullOrWhiteSpace(publicKey)).ToString() +
                    " | legacyClientIdPresent=" + (!string.IsNullOrWhiteSpace(registerClientId)).ToString() +
                    " | legacyClientId=" + SafeLogText(registerClientId, 160) +
                    " | legacyClientPasswordPresent=" + (!string.IsNullOrWhiteSpace(registerClientPassword)).ToString() +
                    " | inMemoryClientIdPresent=" + (!string.IsNullOrWhiteSpace(ClientId)).ToString() +
                    " | inMemoryClientId=" + SafeLogText(ClientId, 160) +
                    " | registerClientIdPresent=" + (!string.IsNullOrWhiteSpace(payloadClientId)).ToString() +
                    " | registerClientId=" + SafeLogText(payloadClientId, 160) +
                    " | osVersion=" + SafeLogText(osVersion, 160) +
                    " | arch=" + SafeLogText(arch, 80) +
                    " | internalIp=" + SafeLogText(internalIp, 80) +
                    " | agentVersion=" + SafeLogText(agentVersion, 80) +
                    " | wolInterfacesChars=" + wakeOnLanInterfacesJson.Length.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(payloadClientId)) {
                    ClientId = payloadClientId;
                }

                // Twelve fields joined by the unit separator U+001F, in the order the broker reads
                // them, with the interface JSON last. A field that itself contains U+001F would
                // shift the fields after it, which the logged field count below would show.
                string payload = string.Concat(new string[] {
                        "Windows",
                        "\u001f",
                        machineName,
                        "\u001f",
                        userName,
                        "\u001f",
                        companyGuid,
                        "\u001f",
                        publicKey,
                        "\u001f",
                        registerClientId,
                        "\u001f",
                        registerClientPassword,
                        "\u001f",
                        osVersion,
                        "\u001f",
                        arch,
                        "\u001f",
                        internalIp,
                        "\u001f",
                        agentVersion,
                        "\u001f",
                        wakeOnLanInterfacesJson});
                string[] payloadFields = payload.Split('\u001f');
                AppendBrokerRegistrationLog(
                    "ClientSockets.SendControlRegisterAsync",
                    "sending DeviceHello packet | payloadFieldCount=" + payloadFields.Length.ToString() +
                    " | payloadChars=" + payload.Length.ToString() +
                    " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() +
                    " | packetClientIdField=" + SafeLogText(ClientId ?? string.Empty, 160) +
                    " | packetClientIdPresent=" + (!string.IsNullOrWhiteSpace(ClientId)).ToString());
                // false selects the control channel; SendDataRegisterAsync passes true for the
                // data channel.
                await SendPacketAsync(false, "DeviceHello", payload, ct).ConfigureAwait(false);
                AppendBrokerRegistrationLog("ClientSockets.SendControlRegisterAsync", "DeviceHello packet send completed");
            } catch (OperationCanceledException) {
                AppendBrokerRegistrationLog("ClientSockets.SendControlRegisterAsync", "cancelled");
                throw;
            } catch (Exception ex) {
                AppendBrokerRegistrationLog("ClientSockets.SendControlRegisterAsync", "failed | error=" + DescribeException(ex));
                throw;
            } finally {
                _isRegistering = false;
                AppendBrokerRegistrationLog("ClientSockets.SendControlRegisterAsync", "end | _isRegistering reset false");
            }
        }
        
        /// <summary>
        /// Registers the data socket by sending the device session token over the data channel. It
        /// throws before sending unless ClientId is set and the token is present and not yet
        /// expired, so the control-channel steps that supply that token must have finished first.
        /// </summary>
        private async Task SendDataRegisterAsync(CancellationToken ct) {
            try {
                AppendBrokerRegistrationLog(
                    "ClientSockets.SendDataRegisterAsync",
                    "begin | clientIdPresent=" + (!string.IsNullOrWhiteSpace(ClientId)).ToString() +
                    " | clientId=" + SafeLogText(ClientId, 160) +
                    " | deviceSessionTokenPresent=" + (!string.IsNullOrWhiteSpace(_deviceSessionToken)).ToString() +
                    " | " + DescribeSocketState(true));
                if (string.IsNullOrWhiteSpace(ClientId) ||
                    string.IsNullOrWhiteSpace(_deviceSessionToken) ||
                    _deviceSessionTokenExpiresUtc <= DateTime.UtcNow) {
                    throw new InvalidOperationException(
                        "Cannot register the Windows data socket before a valid device session token is available.");
                }

                await SendPacketAsync(true, "DeviceDataRegister", _deviceSessionToken, ct).ConfigureAwait(false);
                AppendBrokerRegistrationLog("ClientSockets.SendDataRegisterAsync", "DeviceDataRegister packet send completed");
            } catch (OperationCanceledException) {
                AppendBrokerRegistrationLog("ClientSockets.SendDataRegisterAsync", "cancelled");
                throw;
            } catch (Exception ex) {
                AppendBrokerRegistrationLog("ClientSockets.SendDataRegisterAsync", "failed | error=" + DescribeException(ex));
                throw;
            }
        }

        /// <summary>
        /// Returns the list and its timestamp read together under the lock, so the time always
        /// belongs to the list returned; an empty or never-filled cache is returned as it stands.
        /// </summary>
        public static List<BrokerDeviceRow> GetCachedBrokerDeviceList(out DateTime cachedUtc) {
            lock (_brokerDeviceListSync) {
                cachedUtc = _brokerDeviceListUtc;
                return _brokerDeviceList;
            }
        }

        /// <summary>
        /// Looks the status row up by the trimmed client ID; a blank ID returns false with row null
        /// without taking the lock.
        /// </summary>
        public static bool TryGetCachedBrokerWakeOnLanStatus(string clientId, out BrokerWakeOnLanRow row) {
            row = null;
            clientId = (clientId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(clientId)) {
                return false;
            }

            lock (_brokerWakeOnLanSync) {
                return _brokerWakeOnLanStatus.TryGetValue(clientId, out row);
            }
        }

        /// <summary>
        /// Only asks; the answer arrives later as CompanyDeviceList. Send errors are logged and
        /// swallowed, so callers never see them.
        /// </summary>
        public async Task RequestCompanyDeviceListAsync(CancellationToken ct) {
            try {
                await SendPacketAsync(false, "CompanyDeviceListRequest", string.Empty, ct).ConfigureAwait(false);
            } catch (Exception ex) {
                AppendBrokerRegistrationLog(
                    "ClientSockets.RequestCompanyDeviceListAsync",
                    "device list request send failed | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Requires a ClientId and an open, writable control stream; subscription changes are not
        /// sent otherwise.
        /// </summary>
        private bool CanSendCompanyPresenceSubscriptionNow() {
            return !string.IsNullOrWhiteSpace(ClientId) &&
                   _client != null &&
                   _client.Connected &&
                   _stream != null &&
                   _stream.CanWrite;
        }

        public bool IsCompanyDevicePresenceSubscriptionDesired {
            get {
                lock (_companyDevicePresenceSubscriptionSync) {
                    return _companyDevicePresenceSubscriptionDesired;
                }
            }
        }

        /// <summary>
        /// Records the wanted state before trying to send, so when the channel is down the wish is
        /// kept and RenewCompanyDevicePresenceSubscriptionAsync can send it once connected. Turning
        /// it off resets the last-sent time so a later enable is renewed at once.
        /// </summary>
        public async Task SetCompanyDevicePresenceSubscriptionAsync(
            bool enabled,
            CancellationToken ct) {
            lock (_companyDevicePresenceSubscriptionSync) {
                _companyDevicePresenceSubscriptionDesired = enabled;
                if (!enabled) {
                    _lastCompanyDevicePresenceSubscriptionSentUtc = DateTime.MinValue;
                }
            }

            if (!CanSendCompanyPresenceSubscriptionNow()) {
                return;
            }

            try {
                await SendPacketAsync(
                    false,
                    enabled ? "CompanyDevicePresenceSubscribe" : "CompanyDevicePresenceUnsubscribe",
                    string.Empty,
                    ct).ConfigureAwait(false);
                // The sent time is stored only if the subscription is still wanted after the
                // await; a disable that ran meanwhile must not be overwritten by a renewal time.
                if (enabled) {
                    lock (_companyDevicePresenceSubscriptionSync) {
                        if (_companyDevicePresenceSubscriptionDesired) {
                            _lastCompanyDevicePresenceSubscriptionSentUtc = DateTime.UtcNow;
                        }
                    }
                }
            } catch (Exception ex) {
                AppendBrokerRegistrationLog(
                    "ClientSockets.SetCompanyDevicePresenceSubscriptionAsync",
                    "presence subscription update failed | enabled=" + enabled.ToString() +
                    " | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Resends the subscribe when one is wanted and the renew interval has passed since the
        /// last successful send. A last-sent time of DateTime.MinValue makes the gap huge, so the
        /// renewal is due immediately.
        /// </summary>
        public async Task RenewCompanyDevicePresenceSubscriptionAsync(
            CancellationToken ct) {
            DateTime nowUtc = DateTime.UtcNow;
            lock (_companyDevicePresenceSubscriptionSync) {
                if (!_companyDevicePresenceSubscriptionDesired ||
                    nowUtc - _lastCompanyDevicePresenceSubscriptionSentUtc < CompanyDevicePresenceSubscriptionRenewInterval) {
                    return;
                }
            }

            if (!CanSendCompanyPresenceSubscriptionNow()) {
                return;
            }

            await SetCompanyDevicePresenceSubscriptionAsync(true, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends an unsubscribe without clearing the wish to be subscribed, and resets the
        /// last-sent time so the next renewal subscribes again at once. Send errors are ignored.
        /// </summary>
        public async Task PauseCompanyDevicePresenceSubscriptionAsync(CancellationToken ct) {
            bool shouldPause;
            lock (_companyDevicePresenceSubscriptionSync) {
                shouldPause = _companyDevicePresenceSubscriptionDesired;
                _lastCompanyDevicePresenceSubscriptionSentUtc = DateTime.MinValue;
            }

            if (!shouldPause || !CanSendCompanyPresenceSubscriptionNow()) {
                return;
            }

            try {
                await SendPacketAsync(false, "CompanyDevicePresenceUnsubscribe", string.Empty, ct).ConfigureAwait(false);
            } catch {
            }
        }

        /// <summary>
        /// Sends at most one status request per CompanyWakeOnLanStatusRequestInterval. The time is
        /// stamped under the lock before sending so concurrent callers are held back, and cleared
        /// again on failure so the next call can retry without waiting.
        /// </summary>
        public async Task RequestCompanyWakeOnLanStatusAsync(CancellationToken ct) {
            DateTime nowUtc = DateTime.UtcNow;
            lock (_companyWakeOnLanStatusRequestSync) {
                if (_lastCompanyWakeOnLanStatusRequestUtc != DateTime.MinValue &&
                    nowUtc - _lastCompanyWakeOnLanStatusRequestUtc < CompanyWakeOnLanStatusRequestInterval) {
                    return;
                }

                _lastCompanyWakeOnLanStatusRequestUtc = nowUtc;
            }

            try {
                await SendPacketAsync(false, "CompanyWakeOnLanStatusRequest", string.Empty, ct).ConfigureAwait(false);
                AppendBrokerRegistrationLog(
                    "ClientSockets.RequestCompanyWakeOnLanStatusAsync",
                    "WOL status request sent | proofBoundary=client-broker-wol-status-request-sent");
            } catch (Exception ex) {
                lock (_companyWakeOnLanStatusRequestSync) {
                    _lastCompanyWakeOnLanStatusRequestUtc = DateTime.MinValue;
                }

                AppendBrokerRegistrationLog(
                    "ClientSockets.RequestCompanyWakeOnLanStatusAsync",
                    "WOL status request send failed | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Searches the exception and each inner exception, outermost first, for text like "try
        /// again in 30 seconds" and returns that number (30). Only one to five digits are read and
        /// zero is rejected, so results range from 1 to 99999.
        /// </summary>
        private static bool TryParseServerRequestedRetrySeconds(Exception ex, out int seconds) {
            seconds = 0;
            for (Exception current = ex; current != null; current = current.InnerException) {
                string message = current.Message;
                if (string.IsNullOrEmpty(message)) {
                    continue;
                }

                Match match =
                    Regex.Match(
                        message,
                        "try\\s+again\\s+in\\s+(\\d{1,5})\\s*second",
                        RegexOptions.IgnoreCase);
                int parsed;
                if (match.Success &&
                    int.TryParse(match.Groups[1].Value, out parsed) &&
                    parsed > 0) {
                    seconds = parsed;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Closes and disposes both channels' streams and clients, each in its own try so one
        /// failure does not leave the rest open, then drops the references. The session token,
        /// support code and receive timestamp are cleared with them, so reconnecting starts from a
        /// fresh registration.
        /// </summary>
        private void CloseSockets() {
            try { _stream?.Close(); } catch { }
            try { _stream?.Dispose(); } catch { }
            try { _client?.Close(); } catch { }
            try { _client?.Dispose(); } catch { }
            try { _dataStream?.Close(); } catch { }
            try { _dataStream?.Dispose(); } catch { }
            try { _dataClient?.Close(); } catch { }
            try { _dataClient?.Dispose(); } catch { }

            _stream = null;
            _client = null;
            _dataStream = null;
            _dataClient = null;
            _deviceSessionToken = string.Empty;
            _deviceSessionTokenExpiresUtc = DateTime.MinValue;
            ClientPass = string.Empty;
            SupportCodeExpiresUtc = DateTime.MinValue;
            Interlocked.Exchange(ref _lastControlReceiveTimestamp, 0L);
        }

        /// <summary>
        /// Takes the active upload out under the lock and disposes it outside the lock; the temp
        /// file is deleted only when asked. Calling it with no upload in progress does nothing.
        /// </summary>
        private void AbortActiveUpload(bool deleteTempFile) {
            IncomingUpload upload = null;
            lock (_uploadStateLock) {
                upload = _activeUpload;
                _activeUpload = null;
            }

            if (upload == null) {
                return;
            }

            string tempPath = upload.TempPath;
            try { upload.Dispose(); } catch { }

            if (deleteTempFile && !string.IsNullOrWhiteSpace(tempPath)) {
                try {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                } catch { }
            }
        }

        /// <summary>
        /// Starts a new upload into a temp file beside the target. Any upload already in progress
        /// is aborted and its temp file deleted first, even when the new path then turns out to be
        /// missing.
        /// </summary>
        private void BeginUpload(string targetPath, long expectedSize) {
            AbortActiveUpload(true);

            if (string.IsNullOrWhiteSpace(targetPath)) throw new ArgumentException("Upload path is missing.", "targetPath");

            string directory = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory)) {
                Directory.CreateDirectory(directory);
            }

            string tempPath = GetUploadTempPath(targetPath);
            // A leftover temp file from an earlier attempt is removed so the new upload starts
            // empty.
            if (File.Exists(tempPath)) File.Delete(tempPath);

            IncomingUpload upload = new IncomingUpload {
                FilePath = targetPath,
                TempPath = tempPath,
                ExpectedSize = expectedSize,
                ReceivedSize = 0,
                NextChunkIndex = 0,
                Stream = new FileStream(
                    tempPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    SendChunk,
                    true)
            };

            lock (_uploadStateLock) { _activeUpload = upload; }
        }

        /// <summary>
        /// Chunks must arrive in order starting at zero: after chunks 0 and 1, NextChunkIndex is 2
        /// and any other index throws without writing. The counters advance only after the write
        /// succeeds, and bad base64 throws before anything changes.
        /// </summary>
        private async Task AppendUploadChunkAsync(int chunkIndex, string chunkBase64, CancellationToken ct) {
            IncomingUpload upload;
            lock (_uploadStateLock) { upload = _activeUpload; }
            if (upload == null) throw new InvalidOperationException("UploadChunk received without an active upload.");
            if (chunkIndex != upload.NextChunkIndex) {
                throw new InvalidOperationException(string.Format("Unexpected upload chunk index {0}. Expected {1}.", chunkIndex, upload.NextChunkIndex));
            }

            byte[] data = Convert.FromBase64String(chunkBase64);
            await upload.Stream.WriteAsync(data, 0, data.Length, ct).ConfigureAwait(false);
            upload.ReceivedSize += data.Length;
            upload.NextChunkIndex++;
        }

        /// <summary>
        /// Removes the upload from the active slot first, so a second completion fails instead of
        /// moving the file twice. After checking the size it flushes and disposes the stream to
        /// release the temp file, replaces any existing target, and returns the final path.
        /// </summary>
        private async Task<string> CompleteUploadAsync(CancellationToken ct) {
            IncomingUpload upload;
            lock (_uploadStateLock) {
                upload = _activeUpload;
                _activeUpload = null;
            }
            if (upload == null) throw new InvalidOperationException("UploadComplete received without an active upload.");

            try {
                // A negative expected size skips the check; for example, expecting 1000 bytes but
                // receiving 998 throws here, before the file is moved.
                if (upload.ExpectedSize >= 0 && upload.ReceivedSize != upload.ExpectedSize) {
                    throw new InvalidDataException(string.Format(
                        "Upload size mismatch. Expected {0} bytes but received {1} bytes.",
                        upload.ExpectedSize,
                        upload.ReceivedSize));
                }

                await upload.Stream.FlushAsync(ct).ConfigureAwait(false);
                upload.Dispose();

                if (File.Exists(upload.FilePath)) File.Delete(upload.FilePath);
                File.Move(upload.TempPath, upload.FilePath);
                return upload.FilePath;
            } catch {
                try { upload.Dispose(); } catch { }
                try {
                    if (!string.IsNullOrWhiteSpace(upload.TempPath) && File.Exists(upload.TempPath)) {
                        File.Delete(upload.TempPath);
                    }
                } catch { }
                throw;
            }
        }
    }
}
