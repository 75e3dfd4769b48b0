/*
 * Keeps the device's TLS links to the broker, a control channel and a data channel, and sends
 * framed packets over them. Every outgoing packet goes through SendPacketAsync. It waits for a
 * writable stream, wraps sensitive commands in an encrypted envelope, refuses commands that are
 * neither sensitive nor on the plain list, and writes a length-prefixed frame under a per-channel
 * lock. File downloads stream through that path as chunks. Each one registers a cancellation
 * source that AbortActiveDownload can trip. Connection helpers bound the connect and the TLS
 * handshake with timeouts, and a watchdog throws when the control channel goes quiet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public sealed partial class ClientSockets : IDisposable
    {
        /// <summary>
        /// Streams a file to one technician as a FileBegin packet, base64 FileChunk packets and a
        /// FileEnd packet, all forced onto the data channel, with fields split by U+001F. A viewer
        /// abort ends the stream quietly. Any other failure is reported back to the technician as a
        /// file error.
        /// </summary>
        private async Task SendFileToTechnicianAsync(string sendingTechId, string filePath, CancellationToken ct)
        {
            // The GUID transfer id is registered in the active-transfer table before any packet
            // goes out, so an abort can find the stream as soon as the viewer knows the id from
            // FileBegin.
            string transferId = Guid.NewGuid().ToString();
            // Linked to the caller's token, so either service shutdown or a viewer abort cancels
            // transferCt. Only this source is cancelled by AbortActiveDownload.
            CancellationTokenSource abortCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            lock (_activeDownloadTransfersLock)
                _activeDownloadTransfers[transferId] = abortCts;
            try
            {
                CancellationToken transferCt = abortCts.Token;
                // Validation errors are sent with the outer token, not transferCt, and nothing is
                // registered beyond the table entry that the finally block removes.
                if (string.IsNullOrWhiteSpace(filePath)) { await SendFileErrorToTechnicianAsync(sendingTechId, "Download path is missing.", ct).ConfigureAwait(false); return; }
                if (!File.Exists(filePath)) { await SendFileErrorToTechnicianAsync(sendingTechId, "File not found.", ct).ConfigureAwait(false); return; }

                FileInfo info = new FileInfo(filePath);
                // FileBegin carries the file name without its directory and the length read from
                // FileInfo at this moment, so the receiver learns the size before any chunk
                // arrives.
                await SendDataToTechnicianAsync("Files", $"{sendingTechId}\u001FFileBegin\u001F{transferId}\u001F{info.Name}\u001F{info.Length}", transferCt, forceDataChannel: true).ConfigureAwait(false);
                byte[] buffer = new byte[SendChunk];
                long offset = 0;
                int chunkCount = 0;
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, SendChunk, useAsync: true))
                {
                    int bytesRead;
                    // A zero-byte read ends the loop, so an empty file produces FileBegin and
                    // FileEnd with no chunks between them.
                    while ((bytesRead = await fs.ReadAsync(buffer, 0, buffer.Length, transferCt).ConfigureAwait(false)) > 0)
                    {
                        // If the abort lands between reads, the loop stops without sending the
                        // chunk just read.
                        if (transferCt.IsCancellationRequested) break;
                        // The chunk is copied to an array of exactly bytesRead bytes so a short
                        // final read encodes only real data. For a 10,000-byte file and a
                        // 4,096-byte buffer, chunks go at offsets 0, 4096 and 8192 with 4096, 4096
                        // and 1808 bytes.
                        byte[] chunk = new byte[bytesRead];
                        Buffer.BlockCopy(buffer, 0, chunk, 0, bytesRead);
                        // Base64 grows the chunk by about a third, and SendPacketAsync
                        // base64-encodes the parameter string again. The final frame must still
                        // fit MaxPacketSize, or the send throws and the technician gets an error.
                        string b64 = Convert.ToBase64String(chunk);
                        await SendDataToTechnicianAsync("Files", $"{sendingTechId}\u001FFileChunk\u001F{transferId}\u001F{offset}\u001F{b64}", transferCt, forceDataChannel: true).ConfigureAwait(false);
                        chunkCount++;
                        // The offset sent with each chunk is the running byte position before that
                        // chunk, which lets the receiver place the data without counting packets.
                        offset += bytesRead;
                    }
                }

                await SendDataToTechnicianAsync("Files", sendingTechId + "\u001F" + "FileEnd" + "\u001F" + transferId, transferCt, forceDataChannel: true).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (abortCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Viewer asked to stop the transfer; no FileEnd is sent.
                AppendBrokerRegistrationLog(
                    "ClientSockets.SendFileToTechnicianAsync",
                    "download-abort-honored: stopped streaming after DownloadAbort from viewer | transferId=" + transferId +
                    " | proofBoundary=windows-service-download-abort-honored");
            }
            catch (Exception ex) { await SendFileErrorToTechnicianAsync(sendingTechId, ex.Message, ct).ConfigureAwait(false); }
            finally
            {
                // The entry is removed before the source is disposed. An abort that looked up the
                // source just before removal can still hit a disposed source, which
                // AbortActiveDownload catches.
                lock (_activeDownloadTransfersLock)
                    _activeDownloadTransfers.Remove(transferId);
                abortCts.Dispose();
            }
        }

        /// <summary>
        /// Cancels the in-flight download with this transfer id, matched case-sensitively, and logs
        /// whether a live transfer was found. An empty id returns at once and is not logged.
        /// </summary>
        private void AbortActiveDownload(string transferId)
        {
            if (string.IsNullOrEmpty(transferId)) return;
            CancellationTokenSource? cts = null;
            // Only the lookup runs under the lock. Cancel runs outside it, so cancellation
            // callbacks never execute while the table is locked.
            lock (_activeDownloadTransfersLock)
                _activeDownloadTransfers.TryGetValue(transferId, out cts);
            bool aborted = false;
            if (cts != null)
            {
                // aborted stays false for an unknown id or a source already disposed by a finished
                // transfer, and the log records it as matchedActiveTransfer=false.
                try { cts.Cancel(); aborted = true; }
                catch (ObjectDisposedException) { }
            }

            AppendBrokerRegistrationLog(
                "ClientSockets.AbortActiveDownload",
                "download-abort-request: applied viewer DownloadAbort to in-flight host download" +
                " | transferId=" + transferId +
                " | matchedActiveTransfer=" + aborted +
                " | proofBoundary=windows-service-download-abort-request");
        }


        /// <summary>
        /// Each lock object below guards the collection or timestamp declared beside it. The E2EE
        /// session maps and the technician session set compare keys ignoring case.
        /// </summary>
        private readonly object _e2eeLock = new();
        private readonly Dictionary<string, E2EESession> _e2eeSessions = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, E2EESession> _e2eeLatestSessions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Separate write locks let a control packet and a data packet be written at once, while
        /// two packets on the same channel can never interleave their bytes.
        /// </summary>
        private readonly object _sendLock = new();
        private readonly object _dataSendLock = new();
        private readonly object _lifecycleLock = new();

        /// <summary>
        /// ClientId is written into every outgoing frame, and RequestSupportCodeAsync and
        /// DataRegister refuse to run while it is blank.
        /// </summary>
        public string ClientId = string.Empty;
        public string ClientPass = string.Empty;
        public DateTime SupportCodeExpiresUtc = DateTime.MinValue;
        public string SendingTechID = string.Empty;
        /// <summary>
        /// ReRegisterAsync sends DataRegister only when this token is non-blank, in addition to a
        /// connected data channel and a ClientId.
        /// </summary>
        private string _deviceSessionToken = string.Empty;
        private DateTime _deviceSessionTokenExpiresUtc = DateTime.MinValue;
        private readonly object _technicianConnectionStateLock = new();
        private readonly HashSet<string> _connectedTechnicianSessionIds = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _cmdSessionLock = new();
        private readonly Dictionary<string, string> _cmdWorkingDirectories = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _cmdExecutionLock = new();
        private readonly Dictionary<string, Task> _cmdExecutionChains = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _uploadStateLock = new();
        // Ordinal (case-sensitive) transferId -> per-transfer cancellation source.
        // Cancelled by the viewer-driven DownloadAbort path so the matching active
        // SendFileToTechnicianAsync loop stops emitting chunks.
        private readonly object _activeDownloadTransfersLock = new();
        private readonly Dictionary<string, CancellationTokenSource> _activeDownloadTransfers = new(StringComparer.Ordinal);
        private readonly object _companyDevicePresenceSubscriptionSync = new();
        private DateTime _lastCompanyDevicePresenceSubscriptionSentUtc = DateTime.MinValue;
        private readonly object _companyWakeOnLanStatusRequestSync = new();
        private DateTime _lastCompanyWakeOnLanStatusRequestUtc = DateTime.MinValue;

        /// <summary>
        /// Builds the device identity and the feature managers. Each manager gets a send delegate
        /// that calls SendPacketAsync on the control channel, so its packets pass the same
        /// sensitive/plain gate and encryption as everything else.
        /// </summary>
        public ClientSockets(Service service)
        {
            _service = service;
            _deviceIdentity = DeviceIdentityStore.LoadOrCreate();
            _patchManager = new WindowsPatchManager(
                (command, payload, token) => SendPacketAsync(false, command, payload, token),
                () => TechniciansConnected > 0);
            // The patch manager is built first because the automation manager's action delegate
            // calls into it.
            _assetDiscoveryManager = new WindowsAssetDiscoveryManager(
                (command, payload, token) => SendPacketAsync(false, command, payload, token));
            _monitoringManager = new WindowsMonitoringManager(
                (command, payload, token) => SendPacketAsync(false, command, payload, token));
            _automationManager = new WindowsAutomationManager(
                (command, payload, token) => SendPacketAsync(false, command, payload, token),
                (action, token) => _patchManager.RunAutomationAsync(action, token));
            _networkMonitoringManager = new WindowsNetworkMonitoringManager(
                (command, payload, token) => SendPacketAsync(false, command, payload, token));
        }

        /// <summary>
        /// Returns the requested channel's stream only when its TcpClient exists, is connected and
        /// the stream is writable, otherwise null. SendPacketAsync polls this until a stream
        /// appears.
        /// </summary>
        private Stream? GetWritableStreamOrNull(bool useDataChannel)
        {
            if (useDataChannel)
            {
                if (_dataClient is null || !_dataClient.Connected) return null;
                if (_dataStream?.CanWrite != true) return null;
                return _dataStream;
            }

            if (_client is null || !_client.Connected) return null;
            if (_stream?.CanWrite != true) return null;
            return _stream;
        }


        /// <summary>
        /// Fills the first length bytes of buffer, looping because one ReadAsync may return fewer
        /// bytes than asked. For a 4-byte header read as 1 then 3 bytes, it takes two passes. A
        /// zero-byte read means the peer closed the stream and raises IOException.
        /// </summary>
        private async Task ReadExactAsync(Stream stream, byte[] buffer, int length, CancellationToken ct)
        {
            int read = 0;
            while (read < length)
            {
                int n = await stream.ReadAsync(buffer, read, length - read, ct).ConfigureAwait(false);
                if (n == 0) throw new IOException("Disconnected");
                read += n;
            }
        }

        /// <summary>
        /// Frames and writes one packet: a 4-byte length from BitConverter in machine byte order,
        /// little-endian on x86/x64 Windows, then UTF-8 "command|ClientId|base64(params)". Verbose
        /// trace logging runs only for commands that IsBrokerRegistrationTraceCommand selects.
        /// </summary>
        private async Task SendPacketAsync(bool useDataChannel, string command, string parameters, CancellationToken ct)
        {
            string originalCommand = command ?? string.Empty;
            bool traceCommand = IsBrokerRegistrationTraceCommand(originalCommand);
            if (traceCommand)
            {
                AppendBrokerRegistrationLog("ClientSockets.SendPacketAsync", "waiting for writable stream | originalCommand=" + SafeLogText(originalCommand, 120) + " | useDataChannel=" + useDataChannel + " | paramsChars=" + (parameters ?? string.Empty).Length + " | paramsBytes=" + Encoding.UTF8.GetByteCount(parameters ?? string.Empty) + " | " + DescribeSocketState(useDataChannel));
            }

            Stream? stream;
            // Waits with no limit, polling every 200 ms, until the channel is writable. A cancel
            // during the delay throws OperationCanceledException from Task.Delay.
            while ((stream = GetWritableStreamOrNull(useDataChannel)) is null && !ct.IsCancellationRequested)
                await Task.Delay(200, ct).ConfigureAwait(false);

            // A cancel seen only at this check returns without writing or throwing, so callers
            // cannot tell that the packet was dropped.
            if (ct.IsCancellationRequested)
            {
                if (traceCommand)
                {
                    AppendBrokerRegistrationLog("ClientSockets.SendPacketAsync", "cancelled before writable stream | originalCommand=" + SafeLogText(originalCommand, 120) + " | useDataChannel=" + useDataChannel);
                }
                return;
            }

            string outboundCommand = command ?? string.Empty;
            string outboundParams = parameters ?? string.Empty;

            try
            {
                // Sensitive commands are encrypted together with their original name, and the
                // broker sees only the E2EEEnvelope command. Any command that is neither sensitive
                // nor on the plain list is refused with an exception before anything is written.
                if (IsSensitiveCommand(outboundCommand))
                {
                    if (traceCommand)
                    {
                        AppendBrokerRegistrationLog("ClientSockets.SendPacketAsync", "command is sensitive and will be wrapped in E2EEEnvelope | originalCommand=" + SafeLogText(originalCommand, 120));
                    }
                    outboundParams = BuildEncryptedEnvelopePayload(outboundCommand, outboundParams);
                    outboundCommand = "E2EEEnvelope";
                }
                else if (!IsPlainBrokerCommand(outboundCommand))
                {
                    AppendBrokerRegistrationLog("ClientSockets.SendPacketAsync", "blocked non-E2EE broker command | originalCommand=" + SafeLogText(originalCommand, 120));
                    throw new InvalidOperationException("Blocked non-E2EE broker command: " + outboundCommand);
                }

                // Base64 keeps the parameters free of '|' characters, so the two separators in the
                // frame stay unambiguous. For a plain command X, ClientId ab and params hi, the
                // payload is "X|ab|aGk=", 9 bytes, with the prefix 09 00 00 00.
                string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(outboundParams));
                byte[] payload = Encoding.UTF8.GetBytes(outboundCommand + "|" + ClientId + "|" + base64);


                if (traceCommand || IsBrokerRegistrationTraceCommand(outboundCommand))
                {
                    AppendBrokerRegistrationLog(
                        "ClientSockets.SendPacketAsync",
                        "prepared packet | originalCommand=" + SafeLogText(originalCommand, 120) +
                        " | outboundCommand=" + SafeLogText(outboundCommand, 120) +
                        " | useDataChannel=" + useDataChannel +
                        " | clientIdField=" + SafeLogText(ClientId, 160) +
                        " | clientIdPresent=" + (!string.IsNullOrWhiteSpace(ClientId)) +
                        " | rawParamsChars=" + (parameters ?? string.Empty).Length +
                        " | outboundParamsChars=" + outboundParams.Length +
                        " | base64Chars=" + base64.Length +
                        " | payloadBytes=" + payload.Length);
                }

                // The size limit covers the command, ClientId and base64 text but not the 4-byte
                // prefix, and it is checked before the lock is taken.
                if (payload.Length > MaxPacketSize)
                {
                    AppendBrokerRegistrationLog("ClientSockets.SendPacketAsync", "packet too large | originalCommand=" + SafeLogText(originalCommand, 120) + " | outboundCommand=" + SafeLogText(outboundCommand, 120) + " | payloadBytes=" + payload.Length);
                    throw new InvalidOperationException($"Packet too large ({payload.Length} bytes).");
                }

                byte[] lenBytes = BitConverter.GetBytes(payload.Length);
                object writeLock = useDataChannel ? _dataSendLock : _sendLock;
                // The prefix and all slices of the body are written inside one lock so a
                // concurrent sender on the same channel cannot split the frame. The writes are
                // synchronous, because an await cannot run inside a lock.
                lock (writeLock)
                {
                    stream.Write(lenBytes, 0, HeaderSize);
                    int offset = 0;
                    while (offset < payload.Length)
                    {
                        int n = Math.Min(SendChunk, payload.Length - offset);
                        stream.Write(payload, offset, n);
                        offset += n;
                    }
                    stream.Flush();
                }


                if (traceCommand || IsBrokerRegistrationTraceCommand(outboundCommand))
                {
                    AppendBrokerRegistrationLog(
                        "ClientSockets.SendPacketAsync",
                        "packet written | originalCommand=" + SafeLogText(originalCommand, 120) +
                        " | outboundCommand=" + SafeLogText(outboundCommand, 120) +
                        " | useDataChannel=" + useDataChannel +
                        " | payloadBytes=" + payload.Length +
                        " | " + DescribeSocketState(useDataChannel));
                }
            }
            catch (OperationCanceledException)
            {
                AppendBrokerRegistrationLog("ClientSockets.SendPacketAsync", "cancelled | originalCommand=" + SafeLogText(originalCommand, 120) + " | useDataChannel=" + useDataChannel);
                throw;
            }
            catch (Exception ex)
            {
                AppendBrokerRegistrationLog("ClientSockets.SendPacketAsync", "failed | originalCommand=" + SafeLogText(originalCommand, 120) + " | useDataChannel=" + useDataChannel + " | error=" + DescribeException(ex) + " | " + DescribeSocketState(useDataChannel));
                RemoteViewerLog.Error("ClientSockets.SendPacketAsync", "broker packet send failed | command=" + SafeLogText(originalCommand, 120) + " | channel=" + (useDataChannel ? "data" : "control"), ex);
                throw;
            }
        }


        /// <summary>
        /// Copies the set under its lock so callers can enumerate the ids while connections change.
        /// </summary>
        public string[] GetConnectedTechnicianSessionIdsSnapshot()
        {
            lock (_technicianConnectionStateLock)
            {
                return _connectedTechnicianSessionIds.ToArray();
            }
        }

        /// <summary>
        /// When forceDataChannel is null, IsDataChannelPayload picks the channel from the command
        /// and parameters, and true or false overrides that choice.
        /// </summary>
        public async Task SendDataToTechnicianAsync(string command, string parameters, CancellationToken ct, bool? forceDataChannel = null)
        {
            bool useDataChannel = forceDataChannel ?? IsDataChannelPayload(command, parameters);
            await SendPacketAsync(useDataChannel, command, parameters, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Requires a connected control channel and a ClientId. It throws InvalidOperationException
        /// rather than waiting the way SendPacketAsync would, then sends an empty-parameter
        /// SupportCodeRequest on the control channel.
        /// </summary>
        public async Task RequestSupportCodeAsync(CancellationToken ct)
        {
            if (_stream is null || _client is null || !_client.Connected || string.IsNullOrWhiteSpace(ClientId))
            {
                throw new InvalidOperationException("The device must be connected before a support code can be generated.");
            }

            await SendPacketAsync(false, "SupportCodeRequest", string.Empty, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the control Register and then the data DataRegister, each only if its channel is
        /// connected. DataRegister also needs a ClientId and a device session token. Cancellation
        /// is rethrown, and any other error is logged and swallowed, so callers get no failure
        /// signal.
        /// </summary>
        public async Task ReRegisterAsync(CancellationToken ct)
        {
            try
            {
                AppendBrokerRegistrationLog("ClientSockets.ReRegisterAsync", "begin | controlStreamNull=" + (_stream is null) + " | controlClientNull=" + (_client is null) + " | controlConnected=" + (_client != null && _client.Connected) + " | dataStreamNull=" + (_dataStream is null) + " | dataClientNull=" + (_dataClient is null) + " | dataConnected=" + (_dataClient != null && _dataClient.Connected) + " | clientIdPresent=" + (!string.IsNullOrWhiteSpace(ClientId)) + " | clientId=" + SafeLogText(ClientId, 160) + " | clientPassPresent=" + (!string.IsNullOrWhiteSpace(ClientPass)));

                if (_stream != null && _client != null && _client.Connected)
                {
                    AppendBrokerRegistrationLog("ClientSockets.ReRegisterAsync", "sending control Register");
                    await SendControlRegisterAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    AppendBrokerRegistrationLog("ClientSockets.ReRegisterAsync", "skipping control Register because control socket is not connected");
                }

                if (_dataStream != null && _dataClient != null && _dataClient.Connected && !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(_deviceSessionToken))
                {
                    AppendBrokerRegistrationLog("ClientSockets.ReRegisterAsync", "sending data DataRegister");
                    await SendDataRegisterAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    AppendBrokerRegistrationLog("ClientSockets.ReRegisterAsync", "skipping data DataRegister | dataConnected=" + (_dataClient != null && _dataClient.Connected) + " | clientIdPresent=" + (!string.IsNullOrWhiteSpace(ClientId)) + " | deviceSessionTokenPresent=" + (!string.IsNullOrWhiteSpace(_deviceSessionToken)));
                }

                AppendBrokerRegistrationLog("ClientSockets.ReRegisterAsync", "completed");
            }
            catch (OperationCanceledException)
            {
                AppendBrokerRegistrationLog("ClientSockets.ReRegisterAsync", "cancelled");
                throw;
            }
            catch (Exception ex)
            {
                AppendBrokerRegistrationLog("ClientSockets.ReRegisterAsync", "failed | error=" + DescribeException(ex));
                RemoteViewerLog.Error("ClientSockets.ReRegisterAsync", "Broker re-registration failed", ex);
            }
        }

        /// <summary>
        /// Disables Nagle so small frames go out at once and turns on TCP keepalive. The Windows
        /// tcp_keepalive struct holds on=1, a first probe after 5000 ms idle and then a probe every
        /// 2000 ms. Failures are ignored, leaving the socket's default keepalive settings.
        /// </summary>
        private static void ConfigureBrokerTcpClient(TcpClient client)
        {
            if (client == null) return;

            client.NoDelay = true;

            try
            {
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

                byte[] keepAliveValues = new byte[12];
                Buffer.BlockCopy(BitConverter.GetBytes((uint)1), 0, keepAliveValues, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)5000), 0, keepAliveValues, 4, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)2000), 0, keepAliveValues, 8, 4);
                client.Client.IOControl(IOControlCode.KeepAliveValues, keepAliveValues, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Races the connect against a 15-second delay tied to ct. If the delay wins, by timeout or
        /// by cancellation, the client is closed and the method throws OperationCanceledException
        /// when ct is set, else TimeoutException.
        /// </summary>
        private static async Task ConnectBrokerTcpClientAsync(TcpClient client, string host, int port, CancellationToken ct)
        {
            Task connectTask = client.ConnectAsync(host, port);
            Task timeoutTask = Task.Delay(BrokerConnectTimeoutMs, ct);

            Task completed = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);
            if (completed != connectTask)
            {
                try { client.Close(); } catch { }

                // This continuation runs only if the abandoned connect faults. Reading its
                // Exception marks the fault as observed, so it is not raised later as an
                // unobserved task exception.
                _ = connectTask.ContinueWith(t => { var ignored = t.Exception; }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException("Timed out connecting to broker " + host + ":" + port + ".");
            }

            await connectTask.ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Wakes every BrokerWatchdogInterval and throws IOException once the control channel has
        /// received nothing for BrokerSilenceTimeout. It returns quietly as soon as either client
        /// is swapped, so it watches only the connection it was started for.
        /// </summary>
        private async Task MonitorBrokerConnectionAsync(TcpClient? expectedControlClient, TcpClient? expectedDataClient, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(BrokerWatchdogInterval, ct).ConfigureAwait(false);

                if (!ReferenceEquals(_client, expectedControlClient) || !ReferenceEquals(_dataClient, expectedDataClient))
                {
                    return;
                }

                long lastReceive = Interlocked.Read(ref _lastControlReceiveTimestamp);
                // A timestamp of zero or less means nothing has been received yet, so silence is
                // not measured before the first packet.
                if (lastReceive <= 0) continue;

                // Converts Stopwatch ticks to seconds. A tick gap of 30 × Stopwatch.Frequency
                // gives 30.0, which triggers the exception when the timeout is 30 seconds or less.
                double silentSeconds = (double)(Stopwatch.GetTimestamp() - lastReceive) / Stopwatch.Frequency;
                if (silentSeconds >= BrokerSilenceTimeout.TotalSeconds)
                {
                    AppendBrokerRegistrationLog("ClientSockets.MonitorBrokerConnectionAsync", "broker control channel heartbeat timed out; forcing reconnect | silentSeconds=" + silentSeconds.ToString("F1", CultureInfo.InvariantCulture) + " | timeoutSeconds=" + BrokerSilenceTimeout.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture) + " | proofBoundary=windows-service-broker-silence-reconnect");
                    throw new IOException("Broker control channel was silent for " + silentSeconds.ToString("F1", CultureInfo.InvariantCulture) + " seconds.");
                }
            }
        }

        /// <summary>
        /// Starts the broker worker at most once at a time. The lock and the IsCompleted check make
        /// a second call a no-op while the worker runs, and a finished worker is replaced with a
        /// new cancellation source.
        /// </summary>
        public void Start()
        {
            RemoteViewerLog.Info("ClientSockets.Start", "broker connection worker starting");
            lock (_lifecycleLock)
            {
                AppendBrokerRegistrationLog("ClientSockets.Start", "called | socketsNull=" + (_connectionLoopTask == null) + " | socketsCompleted=" + (_connectionLoopTask != null && _connectionLoopTask.IsCompleted));
                if (_connectionLoopTask != null && !_connectionLoopTask.IsCompleted)
                {
                    AppendBrokerRegistrationLog("ClientSockets.Start", "ignored because sockets task is already running");
                    return;
                }

                _cts = new CancellationTokenSource();
                AppendBrokerRegistrationLog("ClientSockets.Start", "starting StartSocketsAndConnect task");
                _connectionLoopTask = Task.Run(() => StartSocketsAndConnect(_cts.Token));
            }
        }

        /// <summary>
        /// Wraps the TCP stream in TLS to the Server host name over TLS 1.2 or 1.3, with revocation
        /// checking and no client certificate. The certificate is accepted only when there are no
        /// policy errors, and the handshake has the same 15-second race as the connect.
        /// </summary>
        private static async Task<Stream> AuthenticateBrokerTlsAsync(TcpClient client, CancellationToken ct)
        {
            AppendBrokerRegistrationLog("ClientSockets.AuthenticateBrokerTlsAsync", "begin TLS authenticate");
            // leaveInnerStreamOpen is false, so disposing the SslStream on failure also closes the
            // underlying network stream.
            SslStream ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) =>
            {
                AppendBrokerRegistrationLog("ClientSockets.AuthenticateBrokerTlsAsync", "certificate validation callback | errors=" + errors + " | certificateNull=" + (certificate == null));
                return errors == SslPolicyErrors.None;
            });

            try
            {
                Task authenticateTask = ssl.AuthenticateAsClientAsync(
                    Server,
                    null,
                    System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
                    true);
                Task timeoutTask = Task.Delay(BrokerTlsTimeoutMs, ct);

                Task completed = await Task.WhenAny(authenticateTask, timeoutTask).ConfigureAwait(false);
                if (completed != authenticateTask)
                {
                    // Closing the client aborts the pending handshake, and the continuation on the
                    // next line observes its eventual fault.
                    try { client.Close(); } catch { }

                    _ = authenticateTask.ContinueWith(t => { var ignored = t.Exception; }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    ct.ThrowIfCancellationRequested();
                    throw new TimeoutException("Timed out authenticating the broker TLS connection.");
                }

                await authenticateTask.ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                AppendBrokerRegistrationLog("ClientSockets.AuthenticateBrokerTlsAsync", "TLS authenticate completed | isAuthenticated=" + ssl.IsAuthenticated + " | isEncrypted=" + ssl.IsEncrypted + " | protocol=" + ssl.SslProtocol);
                return ssl;
            }
            catch (Exception ex)
            {
                AppendBrokerRegistrationLog("ClientSockets.AuthenticateBrokerTlsAsync", "TLS authenticate failed | error=" + DescribeException(ex));
                try { ssl.Dispose(); } catch { }
                throw;
            }
        }
    }
}
