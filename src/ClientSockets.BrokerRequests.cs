namespace ClientService {
    using System;
    
    
    public sealed partial class ClientSockets : System.IDisposable {

        private static string TryGetGatewayMacAddress(System.Net.IPAddress gateway) {
            try {
                byte[] macAddress = new byte[6];
                int length = macAddress.Length;
                uint destIp = System.BitConverter.ToUInt32(gateway.GetAddressBytes(), 0);
                if (ClientSockets.SendARP(destIp, 0u, macAddress, ref length) != 0 || length != 6) {
                    return string.Empty;
                }

                return System.BitConverter.ToString(macAddress, 0, length).Replace("-", string.Empty);
            } catch {
                return string.Empty;
            }
        }

        private static string NormalizeWakeMac(string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return string.Empty;
            }

            string cleaned = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(value, System.Uri.IsHexDigit), char.ToUpperInvariant)));
            if (cleaned.Length != 12) {
                return string.Empty;
            }

            return cleaned;
        }

        private static bool IsKnownVirtualWakeMac(string value) {
            string mac = NormalizeWakeMac(value);
            if (mac.Length != 12) {
                return false;
            }

            System.Collections.Generic.IEnumerable<string> virtualPrefixes = new string[] {
                    "00155D",
                    "000569",
                    "000C29",
                    "001C14",
                    "005056",
                    "080027",
                    "001C42"};
            return System.Linq.Enumerable.Any(virtualPrefixes, (string prefix) => {
                return mac.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase);
            });
        }

        private static async System.Threading.Tasks.Task<System.Tuple<bool, string>> TrySendWakeOnLanPacketAsync(
            string macAddress,
            string broadcastAddress,
            string networkAddress,
            int prefixLength,
            string expectedGatewayIpv4,
            string expectedGatewayMac) {
            string normalizedMac = NormalizeWakeMac(macAddress);
            if (normalizedMac.Length != 12) {
                return System.Tuple.Create(false, "The target MAC address is invalid.");
            }

            System.Net.IPAddress broadcast;
            if (!System.Net.IPAddress.TryParse((broadcastAddress ?? string.Empty).Trim(), out broadcast) ||
                broadcast.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) {
                return System.Tuple.Create(false, "The target broadcast address is invalid.");
            }

            System.Net.IPAddress network;
            if (!System.Net.IPAddress.TryParse((networkAddress ?? string.Empty).Trim(), out network) ||
                network.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) {
                return System.Tuple.Create(false, "The target network address is invalid.");
            }

            if (prefixLength < 1 || prefixLength > 30) {
                return System.Tuple.Create(false, "The target network prefix is invalid.");
            }

            string normalizedGatewayIpv4 = string.Empty;
            System.Net.IPAddress gateway;
            if (System.Net.IPAddress.TryParse((expectedGatewayIpv4 ?? string.Empty).Trim(), out gateway) &&
                gateway.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                normalizedGatewayIpv4 = gateway.ToString();
            }

            string normalizedGatewayMac = NormalizeWakeMac(expectedGatewayMac);

            System.Collections.Generic.List<ClientSockets.WakeOnLanInterfaceDto> candidates = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(ClientSockets.GetWakeOnLanInterfaces(),
                (ClientSockets.WakeOnLanInterfaceDto item) => {
                    return item != null &&
                           item.RelayEligible &&
                           item.PrefixLength == prefixLength &&
                           string.Equals(item.NetworkAddress, network.ToString(), System.StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(item.BroadcastAddress, broadcast.ToString(), System.StringComparison.OrdinalIgnoreCase);
                }));
            if (candidates.Count == 0) {
                return System.Tuple.Create(false, "The relay is no longer on the target network segment.");
            }

            ClientSockets.WakeOnLanInterfaceDto selected = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderByDescending(candidates,
                (ClientSockets.WakeOnLanInterfaceDto item) => {
                    return normalizedGatewayMac.Length == 12 &&
                           string.Equals(NormalizeWakeMac(item.GatewayMac), normalizedGatewayMac, System.StringComparison.OrdinalIgnoreCase);
                }), (ClientSockets.WakeOnLanInterfaceDto item) => {
                    return !string.IsNullOrWhiteSpace(normalizedGatewayIpv4) &&
                           string.Equals((item.GatewayIPv4 ?? string.Empty).Trim(), normalizedGatewayIpv4, System.StringComparison.OrdinalIgnoreCase);
                }));
            if (selected == null) {
                return System.Tuple.Create(false, "The relay network interface is no longer available.");
            }

            byte[] macBytes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 6),
                (int i) => {
                    return System.Convert.ToByte(normalizedMac.Substring(i * 2, 2), 16);
                }));
            byte[] packet = new byte[6 + (16 * 6)];
            for (int i = 0; i < 6; i++) {
                packet[i] = 255;
            }

            for (int offset = 6; offset < packet.Length; offset += 6) {
                System.Buffer.BlockCopy(macBytes, 0, packet, offset, 6);
            }

            System.Net.IPAddress localAddress;
            if (!System.Net.IPAddress.TryParse(selected.IPv4, out localAddress) ||
                localAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) {
                return System.Tuple.Create(false, "The relay network interface is no longer available.");
            }

            try {
                using (System.Net.Sockets.UdpClient udp = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(localAddress, 0))) {
                    udp.EnableBroadcast = true;
                    System.Net.IPEndPoint endpoint = new System.Net.IPEndPoint(broadcast, 9);
                    for (int attempt = 0; attempt < 3; attempt++) {
                        await udp.SendAsync(packet, packet.Length, endpoint).ConfigureAwait(false);
                        if (attempt < 2) {
                            await System.Threading.Tasks.Task.Delay(100).ConfigureAwait(false);
                        }
                    }
                }

                return System.Tuple.Create(true, "Magic packet sent.");
            } catch (System.Exception ex) {
                return System.Tuple.Create(false, "Failed to send the magic packet: " + ex.Message);
            }
        }
        
        private static string GetInternalIpAddress() {
            try {
                string fallback = string.Empty;
                System.Net.NetworkInformation.NetworkInterface[] interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < interfaces.Length; i++) {
                    System.Net.NetworkInformation.NetworkInterface iface = interfaces[i];
                    if (iface == null) {
                        continue;
                    }
                    if (iface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) {
                        continue;
                    }
                    if (iface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) {
                        continue;
                    }
                    if (iface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) {
                        continue;
                    }

                    System.Net.NetworkInformation.IPInterfaceProperties props;
                    try {
                        props = iface.GetIPProperties();
                    } catch {
                        continue;
                    }

                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation unicast in props.UnicastAddresses) {
                        if (unicast == null || unicast.Address == null) {
                            continue;
                        }
                        if (unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) {
                            continue;
                        }

                        string ip = unicast.Address.ToString();
                        if (string.IsNullOrWhiteSpace(ip)) {
                            continue;
                        }
                        if (System.Net.IPAddress.IsLoopback(unicast.Address)) {
                            continue;
                        }
                        if (ip.StartsWith("169.254.", System.StringComparison.Ordinal)) {
                            if (string.IsNullOrWhiteSpace(fallback)) fallback = ip;
                            continue;
                        }

                        if (ip.StartsWith("10.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("192.168.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.16.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.17.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.18.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.19.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.20.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.21.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.22.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.23.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.24.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.25.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.26.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.27.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.28.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.29.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.30.", System.StringComparison.Ordinal) ||
                            ip.StartsWith("172.31.", System.StringComparison.Ordinal)) {
                            return ip;
                        }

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
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                System.Reflection.AssemblyMetadataAttribute versionCodeAttribute = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<System.Reflection.AssemblyMetadataAttribute>(assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)),
                    (System.Reflection.AssemblyMetadataAttribute attribute) => {
                        return string.Equals(attribute.Key, "RemoteViewerVersionCode", System.StringComparison.OrdinalIgnoreCase);
                    });
                System.Reflection.AssemblyInformationalVersionAttribute informationalVersionAttribute = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<System.Reflection.AssemblyInformationalVersionAttribute>(assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)));
                string displayVersion = versionCodeAttribute == null ? string.Empty : (versionCodeAttribute.Value ?? string.Empty).Trim();
                string buildNumber = informationalVersionAttribute == null ? string.Empty : (informationalVersionAttribute.InformationalVersion ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(displayVersion)) {
                    if (string.IsNullOrWhiteSpace(buildNumber)) {
                        return displayVersion + ".0.0.0";
                    }

                    return displayVersion + "." + buildNumber.TrimStart('.');
                }

                try {
                    string assemblyLocation = assembly.Location;
                    if (!string.IsNullOrWhiteSpace(assemblyLocation)) {
                        System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyLocation);
                        if (!string.IsNullOrWhiteSpace(fileVersionInfo.FileVersion)) {
                            return fileVersionInfo.FileVersion.Trim();
                        }
                    }
                } catch {
                }

                System.Version version = assembly.GetName().Version;
                return version == null ? "0.0.0.0" : version.ToString();
            } catch {
                return "0.0.0.0";
            }
        }
        
        private async System.Threading.Tasks.Task SendControlRegisterAsync(System.Threading.CancellationToken ct) {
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
                string companyGuid = ((profile == null) ? null : profile.Company_Guid) ?? string.Empty;
                companyGuid = companyGuid.Trim();
                string userName = this._service != null ? this._service.GetBrokerRegistrationUserName() : "Not Logged In";
                string machineName = System.Environment.MachineName.Trim();
                string publicKey = _deviceIdentity.PublicKey;
                string savedClientId = (savedCredentials.ClientId ?? string.Empty).Trim();
                string savedClientPassword = (savedCredentials.Password ?? string.Empty).Trim();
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
                try {
                    System.Collections.Generic.List<ClientSockets.WakeOnLanInterfaceDto> wakeDiagnostics =
                        ClientSockets.JsonDeserialize<System.Collections.Generic.List<ClientSockets.WakeOnLanInterfaceDto>>(
                            wakeOnLanInterfacesJson)
                        ?? new System.Collections.Generic.List<ClientSockets.WakeOnLanInterfaceDto>();
                    foreach (ClientSockets.WakeOnLanInterfaceDto wakeDiagnostic in wakeDiagnostics) {
                        AppendBrokerRegistrationLog(
                            "ClientSockets.SendControlRegisterAsync",
                            "WOL interface | name=" + SafeLogText(wakeDiagnostic.Name, 160) +
                            " | type=" + SafeLogText(wakeDiagnostic.InterfaceType, 80) +
                            " | mac=" + SafeLogText(wakeDiagnostic.MacAddress, 40) +
                            " | ipv4=" + SafeLogText(wakeDiagnostic.IPv4, 80) +
                            " | prefix=" + wakeDiagnostic.PrefixLength.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " | network=" + SafeLogText(wakeDiagnostic.NetworkAddress, 80) +
                            " | broadcast=" + SafeLogText(wakeDiagnostic.BroadcastAddress, 80) +
                            " | gatewayIpv4=" + SafeLogText(wakeDiagnostic.GatewayIPv4, 80) +
                            " | gatewayMac=" + SafeLogText(wakeDiagnostic.GatewayMac, 40) +
                            " | wakeEligible=" + wakeDiagnostic.WakeEligible.ToString() +
                            " | relayEligible=" + wakeDiagnostic.RelayEligible.ToString());
                    }
                } catch (System.Exception wakeDiagnosticsEx) {
                    AppendBrokerRegistrationLog(
                        "ClientSockets.SendControlRegisterAsync",
                        "failed to log WOL interface details | error=" + SafeLogText(wakeDiagnosticsEx.Message, 240));
                }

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
                    " | wolInterfacesChars=" + wakeOnLanInterfacesJson.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(payloadClientId)) {
                    ClientId = payloadClientId;
                }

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
                    " | payloadBytes=" + System.Text.Encoding.UTF8.GetByteCount(payload).ToString() +
                    " | packetClientIdField=" + SafeLogText(ClientId ?? string.Empty, 160) +
                    " | packetClientIdPresent=" + (!string.IsNullOrWhiteSpace(ClientId)).ToString());
                await SendPacketAsync(false, "DeviceHello", payload, ct).ConfigureAwait(false);
                AppendBrokerRegistrationLog("ClientSockets.SendControlRegisterAsync", "DeviceHello packet send completed");
            } catch (System.OperationCanceledException) {
                AppendBrokerRegistrationLog("ClientSockets.SendControlRegisterAsync", "cancelled");
                throw;
            } catch (System.Exception ex) {
                AppendBrokerRegistrationLog("ClientSockets.SendControlRegisterAsync", "failed | error=" + DescribeException(ex));
                throw;
            } finally {
                _isRegistering = false;
                AppendBrokerRegistrationLog("ClientSockets.SendControlRegisterAsync", "end | _isRegistering reset false");
            }
        }
        
        private async System.Threading.Tasks.Task SendDataRegisterAsync(System.Threading.CancellationToken ct) {
            try {
                AppendBrokerRegistrationLog(
                    "ClientSockets.SendDataRegisterAsync",
                    "begin | clientIdPresent=" + (!string.IsNullOrWhiteSpace(ClientId)).ToString() +
                    " | clientId=" + SafeLogText(ClientId, 160) +
                    " | deviceSessionTokenPresent=" + (!string.IsNullOrWhiteSpace(_deviceSessionToken)).ToString() +
                    " | " + DescribeSocketState(true));
                if (string.IsNullOrWhiteSpace(ClientId) ||
                    string.IsNullOrWhiteSpace(_deviceSessionToken) ||
                    _deviceSessionTokenExpiresUtc <= System.DateTime.UtcNow) {
                    throw new System.InvalidOperationException(
                        "Cannot register the Windows data socket before a valid device session token is available.");
                }

                string payload = _deviceSessionToken;
                await SendPacketAsync(true, "DeviceDataRegister", payload, ct).ConfigureAwait(false);
                AppendBrokerRegistrationLog("ClientSockets.SendDataRegisterAsync", "DeviceDataRegister packet send completed");
            } catch (System.OperationCanceledException) {
                AppendBrokerRegistrationLog("ClientSockets.SendDataRegisterAsync", "cancelled");
                throw;
            } catch (System.Exception ex) {
                AppendBrokerRegistrationLog("ClientSockets.SendDataRegisterAsync", "failed | error=" + DescribeException(ex));
                throw;
            }
        }

        public static System.Collections.Generic.List<ClientSockets.BrokerDeviceRow> GetCachedBrokerDeviceList(out System.DateTime cachedUtc) {
            lock (_brokerDeviceListSync) {
                cachedUtc = _brokerDeviceListUtc;
                return _brokerDeviceList;
            }
        }

        public static bool TryGetCachedBrokerWakeOnLanStatus(string clientId, out ClientSockets.BrokerWakeOnLanRow row) {
            row = null;
            clientId = (clientId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(clientId)) {
                return false;
            }

            lock (_brokerWakeOnLanSync) {
                return _brokerWakeOnLanStatus.TryGetValue(clientId, out row);
            }
        }

        public async System.Threading.Tasks.Task RequestCompanyDeviceListAsync(System.Threading.CancellationToken ct) {
            try {
                await SendPacketAsync(false, "CompanyDeviceListRequest", string.Empty, ct).ConfigureAwait(false);
            } catch (System.Exception ex) {
                AppendBrokerRegistrationLog(
                    "ClientSockets.RequestCompanyDeviceListAsync",
                    "device list request send failed | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }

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

        public async System.Threading.Tasks.Task SetCompanyDevicePresenceSubscriptionAsync(
            bool enabled,
            System.Threading.CancellationToken ct) {
            lock (_companyDevicePresenceSubscriptionSync) {
                _companyDevicePresenceSubscriptionDesired = enabled;
                if (!enabled) {
                    _lastCompanyDevicePresenceSubscriptionSentUtc = System.DateTime.MinValue;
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
                if (enabled) {
                    lock (_companyDevicePresenceSubscriptionSync) {
                        if (_companyDevicePresenceSubscriptionDesired) {
                            _lastCompanyDevicePresenceSubscriptionSentUtc = System.DateTime.UtcNow;
                        }
                    }
                }
            } catch (System.Exception ex) {
                AppendBrokerRegistrationLog(
                    "ClientSockets.SetCompanyDevicePresenceSubscriptionAsync",
                    "presence subscription update failed | enabled=" + enabled.ToString() +
                    " | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        public async System.Threading.Tasks.Task RenewCompanyDevicePresenceSubscriptionAsync(
            System.Threading.CancellationToken ct) {
            System.DateTime nowUtc = System.DateTime.UtcNow;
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

        public async System.Threading.Tasks.Task PauseCompanyDevicePresenceSubscriptionAsync(System.Threading.CancellationToken ct) {
            bool shouldPause;
            lock (_companyDevicePresenceSubscriptionSync) {
                shouldPause = _companyDevicePresenceSubscriptionDesired;
                _lastCompanyDevicePresenceSubscriptionSentUtc = System.DateTime.MinValue;
            }

            if (!shouldPause || !CanSendCompanyPresenceSubscriptionNow()) {
                return;
            }

            try {
                await SendPacketAsync(false, "CompanyDevicePresenceUnsubscribe", string.Empty, ct).ConfigureAwait(false);
            } catch {
            }
        }

        public async System.Threading.Tasks.Task RequestCompanyWakeOnLanStatusAsync(System.Threading.CancellationToken ct) {
            System.DateTime nowUtc = System.DateTime.UtcNow;
            lock (_companyWakeOnLanStatusRequestSync) {
                if (_lastCompanyWakeOnLanStatusRequestUtc != System.DateTime.MinValue &&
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
            } catch (System.Exception ex) {
                lock (_companyWakeOnLanStatusRequestSync) {
                    _lastCompanyWakeOnLanStatusRequestUtc = System.DateTime.MinValue;
                }

                AppendBrokerRegistrationLog(
                    "ClientSockets.RequestCompanyWakeOnLanStatusAsync",
                    "WOL status request send failed | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        private static bool TryParseServerRequestedRetrySeconds(System.Exception ex, out int seconds) {
            seconds = 0;
            for (System.Exception current = ex; current != null; current = current.InnerException) {
                string message = current.Message;
                if (string.IsNullOrEmpty(message)) {
                    continue;
                }

                System.Text.RegularExpressions.Match match =
                    System.Text.RegularExpressions.Regex.Match(
                        message,
                        "try\\s+again\\s+in\\s+(\\d{1,5})\\s*second",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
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
            _deviceSessionTokenExpiresUtc = System.DateTime.MinValue;
            ClientPass = string.Empty;
            SupportCodeExpiresUtc = System.DateTime.MinValue;
            System.Threading.Interlocked.Exchange(ref _lastControlReceiveTimestamp, 0L);
        }

        private void AbortActiveUpload(bool deleteTempFile) {
            ClientSockets.IncomingUpload upload = null;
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
                    if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath);
                } catch { }
            }
        }

        private void BeginUpload(string targetPath, long expectedSize) {
            AbortActiveUpload(true);

            if (string.IsNullOrWhiteSpace(targetPath)) throw new System.ArgumentException("Upload path is missing.", "targetPath");

            string directory = System.IO.Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(directory) && !System.IO.Directory.Exists(directory)) {
                System.IO.Directory.CreateDirectory(directory);
            }

            string tempPath = GetUploadTempPath(targetPath);
            if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath);

            ClientSockets.IncomingUpload upload = new ClientSockets.IncomingUpload {
                FilePath = targetPath,
                TempPath = tempPath,
                ExpectedSize = expectedSize,
                ReceivedSize = 0,
                NextChunkIndex = 0,
                Stream = new System.IO.FileStream(
                    tempPath,
                    System.IO.FileMode.Create,
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.None,
                    SendChunk,
                    true)
            };

            lock (_uploadStateLock) { _activeUpload = upload; }
        }

        private async System.Threading.Tasks.Task AppendUploadChunkAsync(int chunkIndex, string chunkBase64, System.Threading.CancellationToken ct) {
            ClientSockets.IncomingUpload upload;
            lock (_uploadStateLock) { upload = _activeUpload; }
            if (upload == null) throw new System.InvalidOperationException("UploadChunk received without an active upload.");
            if (chunkIndex != upload.NextChunkIndex) {
                throw new System.InvalidOperationException(string.Format("Unexpected upload chunk index {0}. Expected {1}.", chunkIndex, upload.NextChunkIndex));
            }

            byte[] data = System.Convert.FromBase64String(chunkBase64);
            await upload.Stream.WriteAsync(data, 0, data.Length, ct).ConfigureAwait(false);
            upload.ReceivedSize += data.Length;
            upload.NextChunkIndex++;
        }

        private async System.Threading.Tasks.Task<string> CompleteUploadAsync(System.Threading.CancellationToken ct) {
            ClientSockets.IncomingUpload upload;
            lock (_uploadStateLock) {
                upload = _activeUpload;
                _activeUpload = null;
            }
            if (upload == null) throw new System.InvalidOperationException("UploadComplete received without an active upload.");

            try {
                if (upload.ExpectedSize >= 0 && upload.ReceivedSize != upload.ExpectedSize) {
                    throw new System.IO.InvalidDataException(string.Format(
                        "Upload size mismatch. Expected {0} bytes but received {1} bytes.",
                        upload.ExpectedSize,
                        upload.ReceivedSize));
                }

                await upload.Stream.FlushAsync(ct).ConfigureAwait(false);
                upload.Dispose();

                if (System.IO.File.Exists(upload.FilePath)) System.IO.File.Delete(upload.FilePath);
                System.IO.File.Move(upload.TempPath, upload.FilePath);
                return upload.FilePath;
            } catch {
                try { upload.Dispose(); } catch { }
                try {
                    if (!string.IsNullOrWhiteSpace(upload.TempPath) && System.IO.File.Exists(upload.TempPath)) {
                        System.IO.File.Delete(upload.TempPath);
                    }
                } catch { }
                throw;
            }
        }
    }
}
