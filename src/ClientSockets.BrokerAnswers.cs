/*
 * Handles the broker's answers that the App's jobs wait for: the support code, the company
 * device list and its presence updates, the company wake-on-LAN status, and a wake-on-LAN relay
 * request. It also sends the device's SessionState. The device list is swapped for a new list
 * under its lock, never changed in place, because GetCachedBrokerDeviceList hands out the live
 * list. List and status updates are pushed to the App through SendDeviceListToAppAsync without
 * asking the broker again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public sealed partial class ClientSockets : IDisposable
    {
        /// <summary>
        /// SupportCode payload: code␟expiresUtc (ISO 8601). Sets ClientPass and
        /// SupportCodeExpiresUtc and tells the App Register␟clientId␟code␟version, the form
        /// GetClientCredentials answers.
        /// </summary>
        private void HandleSupportCode(string payload, CancellationToken ct)
        {
            string[] fields = (payload ?? string.Empty).Split('\u001F');
            string code = fields.Length > 0 ? fields[0].Trim() : string.Empty;
            DateTime expiresUtc = fields.Length > 1 ? ParseBrokerUtc(fields[1]) : DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(code) || expiresUtc <= DateTime.UtcNow)
            {
                throw new InvalidDataException("SupportCode is missing the code or a future expiry.");
            }

            SupportCodeExpiresUtc = expiresUtc;
            ClientPass = code;
            AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "support code received | expiresUtc=" + expiresUtc.ToString("O", CultureInfo.InvariantCulture));
            ForwardToApp("Register" + "\u001F" + (ClientId ?? string.Empty).Trim() + "\u001F" + code + "\u001F" + Service.GetServiceDisplayVersion());
        }

        /// <summary>
        /// SupportCodeConsumed (payload not read): the code is cleared and the App told so with an
        /// empty password.
        /// </summary>
        private void HandleSupportCodeConsumed(CancellationToken ct)
        {
            ClientPass = string.Empty;
            SupportCodeExpiresUtc = DateTime.MinValue;
            AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "support code consumed");
            ForwardToApp("Register" + "\u001F" + (ClientId ?? string.Empty).Trim() + "\u001F" + string.Empty + "\u001F" + Service.GetServiceDisplayVersion());
        }

        /// <summary>
        /// CompanyDeviceList payload: a JSON array of BrokerDeviceRow objects.
        /// </summary>
        private void HandleCompanyDeviceList(string payload, CancellationToken ct)
        {
            List<BrokerDeviceRow> rows = string.IsNullOrWhiteSpace(payload)
                ? new List<BrokerDeviceRow>()
                : (JsonDeserialize<List<BrokerDeviceRow>>(payload) ?? new List<BrokerDeviceRow>());
            rows.RemoveAll(row => row == null || string.IsNullOrWhiteSpace(row.ClientId));

            lock (_brokerDeviceListSync)
            {
                _brokerDeviceList = rows;
                _brokerDeviceListUtc = DateTime.UtcNow;
            }

            AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "company device list received | deviceCount=" + rows.Count.ToString(CultureInfo.InvariantCulture));
            PushDeviceListToApp(ct);
        }

        /// <summary>
        /// CompanyDevicePresence payload: Online␟row or Offline␟row, row the JSON of one
        /// BrokerDeviceRow. Online replaces or adds the row with its ClientId, Offline removes it,
        /// both in a copy of the list.
        /// </summary>
        private void HandleCompanyDevicePresence(string payload, CancellationToken ct)
        {
            string text = payload ?? string.Empty;
            int separator = text.IndexOf('\u001F');
            if (separator < 0)
            {
                throw new InvalidDataException("CompanyDevicePresence is missing its state or row.");
            }

            string state = text.Substring(0, separator).Trim();
            BrokerDeviceRow row = JsonDeserialize<BrokerDeviceRow>(text.Substring(separator + 1));
            if (row == null || string.IsNullOrWhiteSpace(row.ClientId))
            {
                throw new InvalidDataException("CompanyDevicePresence row has no ClientId.");
            }

            bool online = IsCommand(state, "Online");
            lock (_brokerDeviceListSync)
            {
                List<BrokerDeviceRow> copy = new List<BrokerDeviceRow>(_brokerDeviceList ?? new List<BrokerDeviceRow>());
                copy.RemoveAll(existing => existing == null || string.Equals(existing.ClientId, row.ClientId, StringComparison.OrdinalIgnoreCase));
                if (online)
                {
                    copy.Add(row);
                }

                _brokerDeviceList = copy;
                _brokerDeviceListUtc = DateTime.UtcNow;
            }

            PushDeviceListToApp(ct);
        }

        /// <summary>
        /// CompanyWakeOnLanStatus payload: a JSON array of BrokerWakeOnLanRow objects; UpdatedUtc
        /// is set on arrival.
        /// </summary>
        private void HandleCompanyWakeOnLanStatus(string payload, CancellationToken ct)
        {
            List<BrokerWakeOnLanRow> rows = string.IsNullOrWhiteSpace(payload)
                ? new List<BrokerWakeOnLanRow>()
                : (JsonDeserialize<List<BrokerWakeOnLanRow>>(payload) ?? new List<BrokerWakeOnLanRow>());
            DateTime nowUtc = DateTime.UtcNow;
            int stored = 0;
            lock (_brokerWakeOnLanSync)
            {
                foreach (BrokerWakeOnLanRow row in rows)
                {
                    string clientId = row != null ? (row.ClientId ?? string.Empty).Trim() : string.Empty;
                    if (string.IsNullOrWhiteSpace(clientId))
                    {
                        continue;
                    }

                    _brokerWakeOnLanStatus[clientId] = new BrokerWakeOnLanRow
                    {
                        ClientId = clientId,
                        Supported = row.Supported,
                        Status = row.Status ?? string.Empty,
                        Reason = row.Reason ?? string.Empty,
                        Available = row.Available,
                        UpdatedUtc = nowUtc
                    };
                    stored++;
                }
            }

            AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "WOL status received | rowCount=" + stored.ToString(CultureInfo.InvariantCulture) + " | proofBoundary=client-broker-wol-status-received");
            PushDeviceListToApp(ct);
        }

        private void PushDeviceListToApp(CancellationToken ct)
        {
            if (_service != null)
            {
                ObserveBackgroundTask(_service.SendDeviceListToAppAsync(ct, false), "ClientSockets.PushDeviceListToApp");
            }
        }

        /// <summary>
        /// WakeOnLanRelay payload:
        /// requestId␟mac␟broadcastAddress␟networkAddress␟prefixLength␟gatewayIpv4␟gatewayMac.
        /// The answer is WakeOnLanRelayResult requestId␟True|False␟message. Never throws.
        /// </summary>
        private async Task HandleWakeOnLanRelayAsync(string payload, CancellationToken ct)
        {
            string[] fields = (payload ?? string.Empty).Split('\u001F');
            string requestId = fields.Length > 0 ? fields[0].Trim() : string.Empty;
            try
            {
                Tuple<bool, string> result;
                int prefixLength;
                if (fields.Length < 7 || !int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out prefixLength))
                {
                    result = Tuple.Create(false, "The wake-on-LAN relay request is incomplete.");
                }
                else
                {
                    result = await TrySendWakeOnLanPacketAsync(fields[1], fields[2], fields[3], prefixLength, fields[5], fields[6]).ConfigureAwait(false);
                }

                AppendBrokerRegistrationLog("ClientSockets.HandleWakeOnLanRelayAsync", "WOL relay handled | requestId=" + SafeLogText(requestId, 160) + " | success=" + result.Item1 + " | message=" + SafeLogText(result.Item2, 240));
                await SendPacketAsync(false, "WakeOnLanRelayResult", requestId + "\u001F" + result.Item1.ToString() + "\u001F" + (result.Item2 ?? string.Empty), ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppendBrokerRegistrationLog("ClientSockets.HandleWakeOnLanRelayAsync", "WOL relay failed | requestId=" + SafeLogText(requestId, 160) + " | error=" + DescribeException(ex));
            }
        }

        /// <summary>
        /// Sends SessionState state␟sessionUser␟desktopName␟consoleSessionId on the control
        /// channel. Skipped while the channel is not connected (the service resends its state
        /// later); never throws.
        /// </summary>
        public async Task SendSessionStateAsync(string state, string sessionUser, string desktopName, uint consoleSessionId, CancellationToken ct)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ClientId) || GetWritableStreamOrNull(false) == null)
                {
                    AppendBrokerRegistrationLog("ClientSockets.SendSessionStateAsync", "skipped because the control channel is not connected | state=" + SafeLogText(state, 80));
                    return;
                }

                string payload =
                    (state ?? string.Empty) + "\u001F" +
                    (sessionUser ?? string.Empty) + "\u001F" +
                    (desktopName ?? string.Empty) + "\u001F" +
                    consoleSessionId.ToString(CultureInfo.InvariantCulture);
                await SendPacketAsync(false, "SessionState", payload, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppendBrokerRegistrationLog("ClientSockets.SendSessionStateAsync", "SessionState send failed | error=" + DescribeException(ex));
            }
        }
    }
}
