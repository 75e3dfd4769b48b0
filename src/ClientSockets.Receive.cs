/*
 * Reads the broker's frames on both channels and hands each packet to its handler, and holds the
 * device registration that follows DeviceHello: the signed challenge, the device session token
 * and its refresh, the device key rotation and the Ping answer. The feature managers' job packets
 * are passed to their handlers without being awaited, so a long job never holds up the reader.
 * One bad packet is logged and skipped; only a failed read or a closed stream ends a receiver.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public sealed partial class ClientSockets : IDisposable
    {
        static readonly TimeSpan ControlRegistrationTimeout = TimeSpan.FromSeconds(30);
        static readonly TimeSpan DeviceSessionRefreshLead = TimeSpan.FromMinutes(5);
        static readonly TimeSpan DeviceSessionRefreshRetryInterval = TimeSpan.FromSeconds(30);
        static readonly TimeSpan DeviceKeyRotationAge = TimeSpan.FromDays(90);
        static readonly TimeSpan DeviceKeyRotationRetryInterval = TimeSpan.FromMinutes(10);

        private readonly object _deviceIdentitySync = new object();
        private DateTime _lastDeviceSessionRefreshRequestUtc = DateTime.MinValue;
        private DateTime _lastDeviceRotateBeginUtc = DateTime.MinValue;

        /// <summary>
        /// Reads frames as SendPacketAsync writes them until the stream ends, a read fails or ct
        /// is cancelled. Each control frame stamps the last-receive time in Stopwatch ticks for the
        /// watchdog. On the way out the registration source, when given and still open, is
        /// faulted with an IOException, so a waiting registration learns the channel is gone.
        /// </summary>
        private async Task ReceiveMessagesAsync(Stream stream, bool isDataChannel, CancellationToken ct, TaskCompletionSource<bool> registrationCompletion)
        {
            string channel = isDataChannel ? "data" : "control";
            AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "receiver starting | channel=" + channel);
            Exception endCause = null;
            try
            {
                byte[] header = new byte[HeaderSize];
                while (!ct.IsCancellationRequested)
                {
                    await ReadExactAsync(stream, header, HeaderSize, ct).ConfigureAwait(false);
                    int length = BitConverter.ToInt32(header, 0);
                    // A bad length means the framing is lost, so the connection cannot be read on.
                    if (length <= 0 || length > MaxPacketSize)
                    {
                        throw new InvalidDataException("Invalid broker frame length " + length.ToString(CultureInfo.InvariantCulture) + " on the " + channel + " channel.");
                    }

                    byte[] body = new byte[length];
                    await ReadExactAsync(stream, body, length, ct).ConfigureAwait(false);
                    if (!isDataChannel)
                    {
                        Interlocked.Exchange(ref _lastControlReceiveTimestamp, Stopwatch.GetTimestamp());
                    }

                    await DispatchBrokerFrameAsync(body, isDataChannel, registrationCompletion, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                endCause = ex;
                AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "receiver ended by error | channel=" + channel + " | error=" + DescribeException(ex));
                throw;
            }
            finally
            {
                if (registrationCompletion != null)
                {
                    registrationCompletion.TrySetException(new IOException("The broker " + channel + " channel closed before the device registration completed.", endCause));
                }

                AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "receiver stopped | channel=" + channel);
            }
        }

        /// <summary>
        /// Decodes one frame body, "command|clientId|base64(UTF-8 params)", and runs its handler.
        /// The middle field is not read. Any failure other than shutdown is logged and the
        /// packet dropped.
        /// </summary>
        private async Task DispatchBrokerFrameAsync(byte[] body, bool isDataChannel, TaskCompletionSource<bool> registrationCompletion, CancellationToken ct)
        {
            string command = string.Empty;
            try
            {
                string text = Encoding.UTF8.GetString(body);
                string[] parts = text.Split(new[] { '|' }, 3);
                if (parts.Length < 3)
                {
                    throw new InvalidDataException("Broker frame has " + parts.Length.ToString(CultureInfo.InvariantCulture) + " fields instead of 3.");
                }

                command = (parts[0] ?? string.Empty).Trim();
                string payload = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));

                if (IsBrokerRegistrationTraceCommand(command))
                {
                    AppendBrokerRegistrationLog(
                        "ClientSockets.ReceiveMessagesAsync",
                        "received packet | command=" + SafeLogText(command, 120) +
                        " | channel=" + (isDataChannel ? "data" : "control") +
                        " | paramsChars=" + payload.Length.ToString(CultureInfo.InvariantCulture));
                }

                await HandleBrokerCommandAsync(command, payload, isDataChannel, registrationCompletion, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "packet handling failed | command=" + SafeLogText(command, 120) + " | error=" + DescribeException(ex));
                RemoteViewerLog.Error("ClientSockets.ReceiveMessagesAsync", "broker packet handling failed | command=" + SafeLogText(command, 120) + " | channel=" + (isDataChannel ? "data" : "control"), ex);
            }
        }

        /// <summary>
        /// Chooses the handler for one plain packet. Sensitive commands are accepted only inside
        /// an E2EEEnvelope; in plain text they are refused.
        /// </summary>
        private async Task HandleBrokerCommandAsync(string command, string payload, bool isDataChannel, TaskCompletionSource<bool> registrationCompletion, CancellationToken ct)
        {
            if (IsSensitiveCommand(command))
            {
                AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "refused plaintext sensitive command | command=" + SafeLogText(command, 120));
                RemoteViewerLog.Info("ClientSockets.ReceiveMessagesAsync", "refused plaintext sensitive command | command=" + SafeLogText(command, 120));
                return;
            }

            if (IsCommand(command, "Ping"))
            {
                await SendPacketAsync(false, "Pong", payload, ct).ConfigureAwait(false);
                await MaintainDeviceSessionAsync(ct).ConfigureAwait(false);
            }
            else if (IsCommand(command, "Pong"))
            {
            }
            else if (IsCommand(command, "DeviceChallenge"))
            {
                await HandleDeviceChallengeAsync(payload, ct).ConfigureAwait(false);
            }
            else if (IsCommand(command, "DeviceAuthenticated"))
            {
                HandleDeviceAuthenticated(payload, registrationCompletion);
            }
            else if (IsCommand(command, "RegisterError"))
            {
                HandleRegisterError(payload, registrationCompletion);
            }
            else if (IsCommand(command, "RegistrationCompleted"))
            {
                AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "RegistrationCompleted received | clientId=" + SafeLogText(ClientId, 160) + " | deviceSessionTokenPresent=" + (!string.IsNullOrWhiteSpace(_deviceSessionToken)));
            }
            else if (IsCommand(command, "DeviceSessionToken"))
            {
                HandleDeviceSessionToken(payload);
            }
            else if (IsCommand(command, "DeviceRotateChallenge"))
            {
                await HandleDeviceRotateChallengeAsync(payload, ct).ConfigureAwait(false);
            }
            else if (IsCommand(command, "DeviceRotateComplete"))
            {
                HandleDeviceRotateComplete(payload);
            }
            else if (IsCommand(command, "PatchPolicy"))
            {
                _ = _patchManager.HandlePatchPolicyAsync(payload, ct);
            }
            else if (IsCommand(command, "PatchJob"))
            {
                _ = _patchManager.HandlePatchJobAsync(payload, ct);
            }
            else if (IsCommand(command, "AutomationJob"))
            {
                _ = _automationManager.HandleAutomationJobAsync(payload, ct);
            }
            else if (IsCommand(command, "AssetInventoryRequest"))
            {
                _ = _assetDiscoveryManager.HandleAssetInventoryRequestAsync(payload, ct);
            }
            else if (IsCommand(command, "AssetDiscoveryJob"))
            {
                _ = _assetDiscoveryManager.HandleAssetDiscoveryJobAsync(payload, ct);
            }
            else if (IsCommand(command, "MonitoringPolicy"))
            {
                _ = _monitoringManager.HandleMonitoringPolicyAsync(payload, ct);
            }
            else if (IsCommand(command, "NetworkMonitorJob"))
            {
                _ = _networkMonitoringManager.HandleNetworkMonitorJobAsync(payload, ct);
            }
            else if (IsCommand(command, "E2EEHello") || IsCommand(command, "E2EERekey"))
            {
                await HandleE2EEHelloAsync(command, payload, ct).ConfigureAwait(false);
            }
            else if (IsCommand(command, "E2EEKeyConfirm"))
            {
                await HandleE2EEKeyConfirmAsync(payload, ct).ConfigureAwait(false);
            }
            else if (IsCommand(command, "E2EEReject"))
            {
                HandleE2EERejectFromTechnician(payload);
            }
            else if (IsCommand(command, "E2EEEnvelope"))
            {
                await HandleE2EEEnvelopeAsync(payload, ct).ConfigureAwait(false);
            }
            else if (IsCommand(command, "TechnicianDisconnected"))
            {
                HandleTechnicianDisconnected(payload, ct);
            }
            else if (IsCommand(command, "SupportCode"))
            {
                HandleSupportCode(payload, ct);
            }
            else if (IsCommand(command, "SupportCodeConsumed"))
            {
                HandleSupportCodeConsumed(ct);
            }
            else if (IsCommand(command, "CompanyDeviceList"))
            {
                HandleCompanyDeviceList(payload, ct);
            }
            else if (IsCommand(command, "CompanyDevicePresence"))
            {
                HandleCompanyDevicePresence(payload, ct);
            }
            else if (IsCommand(command, "CompanyWakeOnLanStatus"))
            {
                HandleCompanyWakeOnLanStatus(payload, ct);
            }
            else if (IsCommand(command, "WakeOnLanRelay"))
            {
                // On its own thread: the interface query behind the relay can take seconds.
                _ = Task.Run(() => HandleWakeOnLanRelayAsync(payload, ct));
            }
            else
            {
                AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "ignored unhandled broker command | command=" + SafeLogText(command, 120) + " | channel=" + (isDataChannel ? "data" : "control"));
            }
        }

        private static bool IsCommand(string command, string name)
        {
            return string.Equals(command, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns when the registration source reports success. A refusal or a fault is rethrown
        /// with the broker's text; the receiver ending first gives IOException, the wait's own
        /// limit TimeoutException, and ct OperationCanceledException.
        /// </summary>
        private async Task WaitForControlRegistrationAsync(Task receiver, Task<bool> registration, CancellationToken ct)
        {
            using (CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                Task timeout = Task.Delay(ControlRegistrationTimeout, timeoutCts.Token);
                Task completed = await Task.WhenAny(registration, receiver, timeout).ConfigureAwait(false);
                timeoutCts.Cancel();

                if (completed == registration)
                {
                    bool accepted = await registration.ConfigureAwait(false);
                    if (!accepted)
                    {
                        throw new InvalidOperationException("The broker did not accept the device registration.");
                    }

                    return;
                }

                ct.ThrowIfCancellationRequested();
                if (completed == receiver)
                {
                    _ = receiver.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    throw new IOException("The broker control channel closed before the device registration completed.");
                }

                AppendBrokerRegistrationLog("ClientSockets.WaitForControlRegistrationAsync", "registration timed out | timeoutSeconds=" + ControlRegistrationTimeout.TotalSeconds.ToString("F0", CultureInfo.InvariantCulture));
                throw new TimeoutException("Timed out waiting for the broker to complete the device registration.");
            }
        }

        /// <summary>
        /// DeviceChallenge payload: challengeId␟nonce. The answer is DeviceProof with
        /// challengeId␟signature, the device key signing BuildDeviceAuthPayload.
        /// </summary>
        private async Task HandleDeviceChallengeAsync(string payload, CancellationToken ct)
        {
            string[] fields = (payload ?? string.Empty).Split('\u001F');
            string challengeId = fields.Length > 0 ? fields[0] : string.Empty;
            string nonce = fields.Length > 1 ? fields[1] : string.Empty;
            if (string.IsNullOrWhiteSpace(challengeId) || string.IsNullOrWhiteSpace(nonce))
            {
                throw new InvalidDataException("DeviceChallenge is missing its challenge id or nonce.");
            }

            DeviceIdentity identity;
            lock (_deviceIdentitySync)
            {
                identity = _deviceIdentity;
            }

            string signature = identity.Sign(BuildDeviceAuthPayload(challengeId, nonce, identity.PublicKey));
            await SendPacketAsync(false, "DeviceProof", challengeId + "\u001F" + signature, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// DeviceAuthenticated payload: clientId␟sessionToken␟expiresUtc (ISO 8601, round-trip).
        /// ClientId and the token are set before the registration source completes, since the
        /// data channel registration reads them next.
        /// </summary>
        private void HandleDeviceAuthenticated(string payload, TaskCompletionSource<bool> registrationCompletion)
        {
            string[] fields = (payload ?? string.Empty).Split('\u001F');
            string clientId = fields.Length > 0 ? fields[0].Trim() : string.Empty;
            string token = fields.Length > 1 ? fields[1].Trim() : string.Empty;
            DateTime expiresUtc = fields.Length > 2 ? ParseBrokerUtc(fields[2]) : DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(token) || expiresUtc <= DateTime.UtcNow)
            {
                throw new InvalidDataException("DeviceAuthenticated is missing the client id, the session token or a future expiry.");
            }

            ClientId = clientId;
            _deviceSessionToken = token;
            _deviceSessionTokenExpiresUtc = expiresUtc;
            AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "device authenticated | clientId=" + SafeLogText(clientId, 160) + " | tokenExpiresUtc=" + expiresUtc.ToString("O", CultureInfo.InvariantCulture));
            RemoteViewerLog.Info("ClientSockets.Registration", "device authenticated by broker | clientId=" + clientId);
            if (registrationCompletion != null)
            {
                registrationCompletion.TrySetResult(true);
            }
        }

        /// <summary>
        /// RegisterError payload: the broker's message, kept whole in the exception so that
        /// TryParseServerRequestedRetrySeconds can find a requested delay in it.
        /// </summary>
        private void HandleRegisterError(string payload, TaskCompletionSource<bool> registrationCompletion)
        {
            string message = string.IsNullOrWhiteSpace(payload) ? "The broker refused the device registration." : payload.Trim();
            AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "RegisterError received | message=" + SafeLogText(message, 400));
            RemoteViewerLog.Info("ClientSockets.Registration", "broker refused the device registration | message=" + SafeLogText(message, 400));
            if (registrationCompletion != null)
            {
                registrationCompletion.TrySetException(new InvalidOperationException("Broker registration failed: " + message));
            }
        }

        /// <summary>
        /// DeviceSessionToken payload: sessionToken␟expiresUtc, the answer to DeviceSessionRefresh.
        /// </summary>
        private void HandleDeviceSessionToken(string payload)
        {
            string[] fields = (payload ?? string.Empty).Split('\u001F');
            string token = fields.Length > 0 ? fields[0].Trim() : string.Empty;
            DateTime expiresUtc = fields.Length > 1 ? ParseBrokerUtc(fields[1]) : DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(token) || expiresUtc <= DateTime.UtcNow)
            {
                throw new InvalidDataException("DeviceSessionToken is missing the token or a future expiry.");
            }

            _deviceSessionToken = token;
            _deviceSessionTokenExpiresUtc = expiresUtc;
            AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "device session token refreshed | tokenExpiresUtc=" + expiresUtc.ToString("O", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Runs after each Pong. Asks for a new session token (DeviceSessionRefresh, payload the
        /// current token) once the token is within DeviceSessionRefreshLead of expiry, and starts a
        /// key rotation (DeviceRotateBegin, empty payload) once the device key is older than
        /// DeviceKeyRotationAge. Each request is repeated at most once per its retry interval.
        /// </summary>
        private async Task MaintainDeviceSessionAsync(CancellationToken ct)
        {
            DateTime nowUtc = DateTime.UtcNow;
            string token = _deviceSessionToken;
            if (string.IsNullOrWhiteSpace(token) || _deviceSessionTokenExpiresUtc <= nowUtc)
            {
                return;
            }

            if (_deviceSessionTokenExpiresUtc - nowUtc <= DeviceSessionRefreshLead &&
                nowUtc - _lastDeviceSessionRefreshRequestUtc >= DeviceSessionRefreshRetryInterval)
            {
                _lastDeviceSessionRefreshRequestUtc = nowUtc;
                await SendPacketAsync(false, "DeviceSessionRefresh", token, ct).ConfigureAwait(false);
            }

            bool rotate;
            lock (_deviceIdentitySync)
            {
                rotate = _deviceIdentity != null &&
                         nowUtc - _deviceIdentity.CreatedUtc >= DeviceKeyRotationAge &&
                         nowUtc - _lastDeviceRotateBeginUtc >= DeviceKeyRotationRetryInterval;
                if (rotate)
                {
                    _lastDeviceRotateBeginUtc = nowUtc;
                }
            }

            if (rotate)
            {
                AppendBrokerRegistrationLog("ClientSockets.MaintainDeviceSessionAsync", "device key rotation starting");
                await SendPacketAsync(false, "DeviceRotateBegin", string.Empty, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// DeviceRotateChallenge payload: challengeId␟nonce. A new pending key is created and the
        /// current key signs BuildDeviceRotationPayload; the answer is DeviceRotateProof with
        /// challengeId␟newPublicKey␟signature.
        /// </summary>
        private async Task HandleDeviceRotateChallengeAsync(string payload, CancellationToken ct)
        {
            string[] fields = (payload ?? string.Empty).Split('\u001F');
            string challengeId = fields.Length > 0 ? fields[0] : string.Empty;
            string nonce = fields.Length > 1 ? fields[1] : string.Empty;
            if (string.IsNullOrWhiteSpace(challengeId) || string.IsNullOrWhiteSpace(nonce))
            {
                throw new InvalidDataException("DeviceRotateChallenge is missing its challenge id or nonce.");
            }

            DeviceIdentity pending = DeviceIdentityStore.CreatePendingIdentity();
            DeviceIdentity previousPending;
            DeviceIdentity current;
            lock (_deviceIdentitySync)
            {
                previousPending = _pendingRotationIdentity;
                _pendingRotationIdentity = pending;
                current = _deviceIdentity;
            }

            if (previousPending != null)
            {
                DeviceIdentityStore.DiscardPendingIdentity(previousPending);
            }

            string signature = current.Sign(BuildDeviceRotationPayload(
                challengeId,
                nonce,
                ClientId,
                ComputeDeviceKeyFingerprint(current.PublicKey),
                pending.PublicKey));
            await SendPacketAsync(false, "DeviceRotateProof", challengeId + "\u001F" + pending.PublicKey + "\u001F" + signature, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// DeviceRotateComplete: the broker has accepted the pending key, which becomes the stored
        /// and used identity; the old key is deleted. The payload is not read.
        /// </summary>
        private void HandleDeviceRotateComplete(string payload)
        {
            DeviceIdentity pending;
            DeviceIdentity old;
            lock (_deviceIdentitySync)
            {
                pending = _pendingRotationIdentity;
                if (pending == null)
                {
                    AppendBrokerRegistrationLog("ClientSockets.ReceiveMessagesAsync", "DeviceRotateComplete ignored because no rotation is pending");
                    return;
                }

                old = _deviceIdentity;
                DeviceIdentityStore.CommitPendingIdentity(pending, old);
                _deviceIdentity = pending;
                _pendingRotationIdentity = null;
            }

            try { old?.Dispose(); } catch { }
            RemoteViewerLog.Info("ClientSockets.Registration", "device key rotated | keyName=" + pending.KeyName);
        }

        private static DateTime ParseBrokerUtc(string value)
        {
            DateTime parsed;
            if (!DateTime.TryParse((value ?? string.Empty).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                return DateTime.MinValue;
            }

            return parsed.Kind == DateTimeKind.Utc ? parsed : DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        /// <summary>
        /// Logs the fault of a task the reader started and did not await.
        /// </summary>
        private static void ObserveBackgroundTask(Task task, string source)
        {
            if (task == null) return;

            _ = task.ContinueWith(
                t => RemoteViewerLog.Error(source, "background task failed", t.Exception != null ? t.Exception.GetBaseException() : null),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
