/*
 * Keeps the device connected to the broker and provides the cryptographic pieces for technician
 * sessions. A retry loop opens a TLS control channel, registers, and waits for the registration
 * reply. It then opens and registers a TLS data channel and runs both receivers plus a watchdog
 * until any of the three ends, after which it cleans up and retries. Stop and Dispose tear this
 * down under a lock, and they also clear E2EE sessions, which a reconnect keeps. The nested types
 * hold upload and E2EE session state and message envelopes, and WindowsAesGcm does AES-256-GCM
 * through Windows CNG, returning ciphertext followed by a 16-byte tag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public sealed partial class ClientSockets : IDisposable
    {
        /// <summary>
        /// These are static, so every ClientSockets instance shares the same limits. The 20-second
        /// silence limit is ten times the 2-second watchdog interval.
        /// </summary>
        static readonly TimeSpan BrokerSilenceTimeout = TimeSpan.FromSeconds(20);
        static readonly TimeSpan BrokerWatchdogInterval = TimeSpan.FromSeconds(2);
        static readonly TimeSpan CmdExecutionTimeout = TimeSpan.FromSeconds(120);

        /// <summary>
        /// Single lock object for the static device list and its timestamp below, so readers and
        /// writers on different instances or threads see the two together.
        /// </summary>
        private static readonly object _brokerDeviceListSync = new object();
        private static List<BrokerDeviceRow> _brokerDeviceList = new List<BrokerDeviceRow>();
        /// <summary>
        /// DateTime.MinValue is the starting value, older than any real UTC time, so it marks that
        /// no list has been stored yet.
        /// </summary>
        private static DateTime _brokerDeviceListUtc = DateTime.MinValue;
        private static readonly TimeSpan CompanyDevicePresenceSubscriptionRenewInterval = TimeSpan.FromSeconds(30);
        private static readonly object _brokerWakeOnLanSync = new object();
        /// <summary>
        /// Keys use ordinal case-insensitive comparison, so two keys that differ only in letter
        /// case address the same entry.
        /// </summary>
        private static Dictionary<string, BrokerWakeOnLanRow> _brokerWakeOnLanStatus = new Dictionary<string, BrokerWakeOnLanRow>(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan CompanyWakeOnLanStatusRequestInterval = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Runs until the token is cancelled and never returns between attempts. Every pass of the
        /// loop ends either by breaking out on shutdown or by throwing into a catch block that
        /// cleans up and waits before the next attempt.
        /// </summary>
        private async Task StartSocketsAndConnect(CancellationToken ct)
        {
            // The counter is used only in log text. It is incremented before each try, so the
            // first attempt logs as 1, and it is never reset after a successful connection.
            int attempt = 0;
            AppendBrokerRegistrationLog(
                "ClientSockets.StartSocketsAndConnect",
                "loop starting");
            while (!ct.IsCancellationRequested)
            {
                attempt++;
                try
                {
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "attempt begin"
                        + " | attempt=" + attempt.ToString()
                        + " | server=" + Server
                        + " | commsPort=" + CommsPort.ToString()
                        + " | dataPort=" + DataPort.ToString());
                    // Each attempt starts by releasing whatever the previous attempt left behind,
                    // so fresh TcpClient objects never coexist with stale ones. E2EE sessions are
                    // deliberately not cleared here; only Stop clears them.
                    CloseSockets();
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "closed old sockets; E2EE technician sessions preserved across broker reconnect"
                        + " | attempt=" + attempt.ToString()
                        + " | e2eeSessionsPreserved=true");
                    _client = new TcpClient();
                    ConfigureBrokerTcpClient(_client);
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "connecting control socket"
                        + " | attempt=" + attempt.ToString()
                        + " | endpoint=" + Server + ":" + CommsPort.ToString());
                    await ConnectBrokerTcpClientAsync(_client, Server, CommsPort, ct).ConfigureAwait(false);
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "control TCP connected"
                        + " | attempt=" + attempt.ToString()
                        + " | connected=" + _client.Connected.ToString());
                    _stream = await AuthenticateBrokerTlsAsync(_client, ct).ConfigureAwait(false);
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "control TLS ready"
                        + " | attempt=" + attempt.ToString()
                        + " | " + DescribeSocketState(false));
                    // Resets the last-receive time to now before the receiver starts, so silence
                    // is measured from this connection rather than from the previous one.
                    // Interlocked makes the 64-bit write atomic for other tasks reading the field.
                    Interlocked.Exchange(ref _lastControlReceiveTimestamp, Stopwatch.GetTimestamp());
                    // RunContinuationsAsynchronously keeps the receiver, when it completes this
                    // source, from running this loop's continuation inline on the receiver's own
                    // thread.
                    var controlRegistrationCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Copied to a local so the receiver lambda keeps this attempt's stream even if
                    // Stop or a later attempt replaces the _stream field.
                    var controlStream = _stream;
                    // The receiver must be running before the register message goes out, otherwise
                    // the broker's reply would not be read. The false argument marks the control
                    // channel, and the completion source lets the receiver report the registration
                    // reply.
                    _controlReceiver = Task.Run(() => ReceiveMessagesAsync(controlStream, false, ct, controlRegistrationCompletion), ct);
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "control receiver started"
                        + " | attempt=" + attempt.ToString());
                    await SendControlRegisterAsync(ct).ConfigureAwait(false);
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "SendControlRegisterAsync returned"
                        + " | attempt=" + attempt.ToString()
                        + " | clientIdPresent=" + (!string.IsNullOrWhiteSpace(ClientId)).ToString()
                        + " | clientId=" + SafeLogText(ClientId, 160)
                        + " | clientPassPresent=" + (!string.IsNullOrWhiteSpace(ClientPass)).ToString());
                    // The data socket is opened only after this returns. A failed or unanswered
                    // control registration therefore throws into the retry path before any data
                    // connection exists.
                    await WaitForControlRegistrationAsync(_controlReceiver, controlRegistrationCompletion.Task, ct).ConfigureAwait(false);
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "current control registration response received"
                        + " | attempt=" + attempt.ToString()
                        + " | clientId=" + SafeLogText(ClientId, 160));

                    _dataClient = new TcpClient();
                    ConfigureBrokerTcpClient(_dataClient);
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "connecting data socket"
                        + " | attempt=" + attempt.ToString()
                        + " | endpoint=" + Server + ":" + DataPort.ToString());
                    await ConnectBrokerTcpClientAsync(_dataClient, Server, DataPort, ct).ConfigureAwait(false);
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "data TCP connected"
                        + " | attempt=" + attempt.ToString()
                        + " | connected=" + _dataClient.Connected.ToString());
                    _dataStream = await AuthenticateBrokerTlsAsync(_dataClient, ct).ConfigureAwait(false);
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "data TLS ready"
                        + " | attempt=" + attempt.ToString()
                        + " | " + DescribeSocketState(true));
                    var dataStream = _dataStream;
                    // No completion source is passed for the data channel, so no reply to the data
                    // registration is awaited. The loop proceeds right after
                    // SendDataRegisterAsync.
                    _dataReceiver = Task.Run(() => ReceiveMessagesAsync(dataStream, true, ct, null), ct);
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "data receiver started"
                        + " | attempt=" + attempt.ToString());
                    await SendDataRegisterAsync(ct).ConfigureAwait(false);
                    RemoteViewerLog.Info("ClientSockets.Connect", "broker control and data channels connected | attempt=" + attempt.ToString());
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "SendDataRegisterAsync returned"
                        + " | attempt=" + attempt.ToString());

                    // Captures the clients of this attempt so the watchdog monitors exactly these
                    // connections, not whatever the fields hold later.
                    var connectedControlClient = _client;
                    var connectedDataClient = _dataClient;
                    var brokerWatchdog = Task.Run(
                        () => MonitorBrokerConnectionAsync(connectedControlClient, connectedDataClient, ct),
                        ct);
                    // Returns as soon as any one of the three tasks finishes. The others are not
                    // awaited here and keep running until CloseSockets on the next pass, or Stop,
                    // closes their sockets.
                    var completed = await Task.WhenAny(_controlReceiver, _dataReceiver, brokerWatchdog).ConfigureAwait(false);
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "connection task completed"
                        + " | attempt=" + attempt.ToString()
                        + " | completedIsControl=" + (completed == _controlReceiver).ToString()
                        + " | completedIsData=" + (completed == _dataReceiver).ToString()
                        + " | completedIsWatchdog=" + (completed == brokerWatchdog).ToString()
                        + " | completedStatus=" + completed.Status.ToString());
                    // Awaiting the finished task rethrows its exception, or
                    // OperationCanceledException if it was cancelled, so the catch blocks below
                    // see the real cause.
                    await completed.ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    // A task that ended without error still counts as a lost connection. The
                    // IOException sends it through the normal failure path with its cleanup and
                    // delay.
                    throw new IOException("One of the Windows broker connection tasks stopped.");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is treated as shutdown only when the service token is set. An
                    // OperationCanceledException from any other source is retried like a normal
                    // failure.
                    if (ct.IsCancellationRequested)
                    {
                        AppendBrokerRegistrationLog(
                            "ClientSockets.StartSocketsAndConnect",
                            "cancelled because the Windows Service is stopping"
                            + " | attempt=" + attempt.ToString());
                        break;
                    }

                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "connection attempt was cancelled without service shutdown; retrying"
                        + " | attempt=" + attempt.ToString());
                    CloseSockets();
                    AbortActiveUpload(true);
                    // This is a fixed 5-second pause, with no server backoff. If the service stops
                    // during the wait, Task.Delay throws and the method leaves from this catch
                    // block, with the sockets already closed above.
                    await Task.Delay(5000, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ct.IsCancellationRequested)
                {
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "connection task ended while the Windows Service was stopping"
                        + " | attempt=" + attempt.ToString()
                        + " | error=" + DescribeException(ex));
                    break;
                }
                catch (Exception ex)
                {
                    RemoteViewerLog.Error("ClientSockets.Connect", "broker connection attempt failed | attempt=" + attempt.ToString(), ex);
                    int serverRequestedRetrySeconds;
                    // A parsed server request is turned into milliseconds; otherwise 0 means there
                    // is no request. For example, 30 seconds becomes 30000.
                    int retryDelayMs = TryParseServerRequestedRetrySeconds(ex, out serverRequestedRetrySeconds) ? serverRequestedRetrySeconds * 1000 : 0;
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "attempt failed"
                        + " | attempt=" + attempt.ToString()
                        + " | serverRequestedRetryMs=" + retryDelayMs.ToString(CultureInfo.InvariantCulture)
                        + " | error=" + DescribeException(ex));
                    CloseSockets();
                    AbortActiveUpload(true);
                    // A 5-second floor applies, and a longer server request is honoured up to 5
                    // minutes. A request of 3 seconds (3000) gives 5000, 30 seconds gives 30000,
                    // 600 seconds gives 300000, and no request gives 5000.
                    int delayMs = 5000;
                    if (retryDelayMs > delayMs)
                    {
                        delayMs = Math.Min(retryDelayMs, 300000);
                    }
                    AppendBrokerRegistrationLog(
                        "ClientSockets.StartSocketsAndConnect",
                        "cleanup completed after failure"
                        + " | attempt=" + attempt.ToString()
                        + " | retryDelayMs=" + delayMs.ToString(CultureInfo.InvariantCulture)
                        + " | serverRequestedRetryMs=" + retryDelayMs.ToString(CultureInfo.InvariantCulture)
                        + " | honouringServerBackoff=" + (retryDelayMs > 5000).ToString()
                        + " | e2eeSessionsPreserved=true"
                        + " | proofBoundary=client-connect-server-requested-backoff");
                    // The wait takes the service token, so shutdown interrupts a long backoff
                    // instead of blocking for up to 5 minutes.
                    await Task.Delay(delayMs, ct).ConfigureAwait(false);
                }
            }
            // This line is reached only through the break statements, so final cleanup runs after
            // every graceful exit from the loop.
            CloseSockets();
            AppendBrokerRegistrationLog(
                "ClientSockets.StartSocketsAndConnect",
                "loop stopped");
        }

        /// <summary>
        /// Can be called more than once or alongside the connect loop. Only the call that takes the
        /// fields out of the lock does the real teardown; a later call finds nulls and just repeats
        /// the session and upload cleanup.
        /// </summary>
        public void Stop()
        {
            RemoteViewerLog.Info("ClientSockets.Stop", "broker connection worker stopping");
            CancellationTokenSource cts;
            TcpClient client;
            Stream stream;
            TcpClient dataClient;
            Stream dataStream;
            Task connectionLoopTask;
            Task controlReceiver;
            Task dataReceiver;
            // All fields are read and cleared in one critical section. No other code holding the
            // same lock can observe a half-cleared set, and each task and socket is closed by
            // exactly one Stop call.
            lock (_lifecycleLock)
            {
                cts = _cts;
                client = _client;
                stream = _stream;
                dataClient = _dataClient;
                dataStream = _dataStream;
                connectionLoopTask = _connectionLoopTask;
                controlReceiver = _controlReceiver;
                dataReceiver = _dataReceiver;
                _cts = null;
                _client = null;
                _stream = null;
                _dataClient = null;
                _dataStream = null;
                _connectionLoopTask = null;
                _controlReceiver = null;
                _dataReceiver = null;
            }

            // Cancelling first means failures caused by the sockets closing below are seen by the
            // loop while the token is already set. The loop then exits instead of reconnecting.
            try { cts?.Cancel(); } catch { }
            // Unlike a reconnect, shutdown discards all E2EE technician sessions.
            ClearE2EESessions();
            AbortActiveUpload(true);
            // Each close sits in its own try so one failure does not skip the rest. Streams are
            // closed before their TcpClient, control channel before data channel.
            try { if (stream != null) stream.Close(); } catch { }
            try { client?.Close(); } catch { }
            try { if (dataStream != null) dataStream.Close(); } catch { }
            try { dataClient?.Close(); } catch { }
            // Each wait is limited to 2 seconds, so Stop can block for about 6 seconds in total. A
            // task still running after its wait is left behind. Exceptions from faulted tasks
            // surface as AggregateException and are swallowed.
            try { controlReceiver?.Wait(2000); } catch { }
            try { dataReceiver?.Wait(2000); } catch { }
            try { connectionLoopTask?.Wait(2000); } catch { }
            RemoteViewerLog.Info("ClientSockets.Stop", "broker connection worker stopped");
        }

        /// <summary>
        /// State of one file being received in chunks: the final and temporary paths, the expected
        /// and received byte counts, the next expected chunk index, and the open write stream.
        /// </summary>
        private sealed class IncomingUpload : IDisposable
        {
            public string FilePath { get; set; }
            public string TempPath { get; set; }
            public long ExpectedSize { get; set; }
            public long ReceivedSize { get; set; }
            public int NextChunkIndex { get; set; }
            public FileStream Stream { get; set; }

            /// <summary>
            /// Releases only the stream; files on disk are left as they are. Setting Stream to null
            /// makes a second Dispose a no-op.
            /// </summary>
            public void Dispose()
            {
                try { Stream?.Dispose(); } catch { }
                Stream = null;
            }
        }

        /// <summary>
        /// Per-technician-session state. It holds separate send and receive keys, separate
        /// confirmation keys, both nonces, both sides' ephemeral and identity public keys, the
        /// transcript with its hash and signature, and send and receive sequence counters.
        /// </summary>
        private sealed class E2EESession : IDisposable
        {
            public string TechSessionId;
            public string KeyId;
            public string RemoteKeyId;
            public byte[] SendKey;
            public byte[] ReceiveKey;
            public byte[] SendConfirmationKey;
            public byte[] ReceiveConfirmationKey;
            public byte[] LocalNonce;
            public byte[] RemoteNonce;
            public string LocalEphemeralPublicKey;
            public string RemoteEphemeralPublicKey;
            public string TechnicianIdentityPublicKey;
            public string TechnicianIdentityFingerprint;
            public string TechnicianIdentityVersion;
            public string TechnicianSubject;
            public string DeviceIdentityPublicKey;
            public string DeviceIdentityFingerprint;
            public string DeviceIdentityVersion;
            public string DeviceSubject;
            public string DeviceTranscriptSignature;
            public string Transcript;
            public string TranscriptHash;
            public bool KeyConfirmed;
            public long SendSequence;
            public long HighestReceivedSequence;
            /// <summary>
            /// Set of sequence numbers received so far, kept alongside HighestReceivedSequence. It
            /// is emptied on Dispose.
            /// </summary>
            public readonly HashSet<long> ReceivedSequences = new HashSet<long>();
            public DateTime CreatedUtc;
            public DateTime LastUsedUtc;
            public ECDiffieHellmanCng LocalEcdh;

            /// <summary>
            /// Disposes the ECDH key, then zeroes every secret byte array before dropping the
            /// reference. Array.Clear works in place, so any other holder of the same array also
            /// sees zeros. String fields cannot be wiped and are left as they are.
            /// </summary>
            public void Dispose()
            {
                try { LocalEcdh?.Dispose(); } catch { }
                if (SendKey != null) { Array.Clear(SendKey, 0, SendKey.Length); SendKey = null; }
                if (ReceiveKey != null) { Array.Clear(ReceiveKey, 0, ReceiveKey.Length); ReceiveKey = null; }
                if (SendConfirmationKey != null) { Array.Clear(SendConfirmationKey, 0, SendConfirmationKey.Length); SendConfirmationKey = null; }
                if (ReceiveConfirmationKey != null) { Array.Clear(ReceiveConfirmationKey, 0, ReceiveConfirmationKey.Length); ReceiveConfirmationKey = null; }
                if (LocalNonce != null) { Array.Clear(LocalNonce, 0, LocalNonce.Length); LocalNonce = null; }
                if (RemoteNonce != null) { Array.Clear(RemoteNonce, 0, RemoteNonce.Length); RemoteNonce = null; }
                ReceivedSequences.Clear();
            }
        }

        /// <summary>
        /// Property names are lowercase so that JavaScriptSerializer, which uses names as written,
        /// reads and writes exactly these JSON keys. Renaming a property changes the wire format.
        /// </summary>
        private sealed class E2EEEnvelope
        {
            public int v { get; set; }
            public string sid { get; set; }
            public string from { get; set; }
            public string to { get; set; }
            public string kid { get; set; }
            public long seq { get; set; }
            public string nonce { get; set; }
            public string aad { get; set; }
            public string ct { get; set; }
        }

        /// <summary>
        /// Plaintext that is serialized, encrypted and carried in an envelope's ct field. It holds
        /// a command name, its payload and a creation time kept as a string.
        /// </summary>
        private sealed class E2EEInnerMessage
        {
            public string cmd { get; set; }
            public string payload { get; set; }
            public string createdUtc { get; set; }
        }

        /// <summary>
        /// AES-GCM through Windows CNG via P/Invoke, since .NET Framework 4.8 has no managed
        /// AES-GCM class. Every call opens the provider, sets GCM mode, builds a key, does one
        /// operation and releases everything, so no native handle outlives a call.
        /// </summary>
        private static class WindowsAesGcm
        {
            private const string BCRYPT_AES_ALGORITHM = "AES";
            private const string BCRYPT_CHAINING_MODE = "ChainingMode";
            private const string BCRYPT_CHAIN_MODE_GCM = "ChainingModeGCM";
            private const string BCRYPT_OBJECT_LENGTH = "ObjectLength";
            private const int BCRYPT_AUTH_MODE_CHAIN_CALLS_FLAG = 0x00000001;
            private const int BCRYPT_AUTH_MODE_IN_PROGRESS_FLAG = 0x00000002;

            [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
            private static extern int BCryptOpenAlgorithmProvider(out IntPtr phAlgorithm, string pszAlgId, string pszImplementation, int dwFlags);

            [DllImport("bcrypt.dll")]
            private static extern int BCryptCloseAlgorithmProvider(IntPtr hAlgorithm, int dwFlags);

            [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
            private static extern int BCryptSetProperty(IntPtr hObject, string pszProperty, byte[] pbInput, int cbInput, int dwFlags);

            [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
            private static extern int BCryptGetProperty(IntPtr hObject, string pszProperty, byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

            [DllImport("bcrypt.dll")]
            private static extern int BCryptGenerateSymmetricKey(IntPtr hAlgorithm, out IntPtr phKey, byte[] pbKeyObject, int cbKeyObject, byte[] pbSecret, int cbSecret, int dwFlags);

            [DllImport("bcrypt.dll")]
            private static extern int BCryptDestroyKey(IntPtr hKey);

            [DllImport("bcrypt.dll")]
            private static extern int BCryptEncrypt(IntPtr hKey, byte[] pbInput, int cbInput, ref BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO pPaddingInfo, byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

            [DllImport("bcrypt.dll")]
            private static extern int BCryptDecrypt(IntPtr hKey, byte[] pbInput, int cbInput, ref BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO pPaddingInfo, byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

            /// <summary>
            /// Managed mirror of the native authenticated-cipher info struct. Sequential layout,
            /// field order and field widths must match the native definition, including the 64-bit
            /// cbData. The MAC-context, cbAAD and cbData fields are for chained calls and stay zero
            /// in these single-call uses.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
            {
                public int cbSize;
                public int dwInfoVersion;
                public IntPtr pbNonce;
                public int cbNonce;
                public IntPtr pbAuthData;
                public int cbAuthData;
                public IntPtr pbTag;
                public int cbTag;
                public IntPtr pbMacContext;
                public int cbMacContext;
                public int cbAAD;
                public long cbData;
                public int dwFlags;
            }

            /// <summary>
            /// Requires a 32-byte key (AES-256) and a 12-byte nonce, and treats null plaintext or
            /// AAD as empty. The caller supplies the nonce and must never reuse one with the same
            /// key. The result is the ciphertext followed by the 16-byte tag, so 10 bytes of
            /// plaintext give 26 bytes.
            /// </summary>
            public static byte[] Encrypt(byte[] key, byte[] nonce, byte[] plaintext, byte[] aad)
            {
                if (key == null || key.Length != 32) throw new CryptographicException("AES-GCM key must be 32 bytes.");
                if (nonce == null || nonce.Length != 12) throw new CryptographicException("AES-GCM nonce must be 12 bytes.");
                plaintext = plaintext ?? new byte[0];
                aad = aad ?? new byte[0];

                IntPtr alg = IntPtr.Zero;
                IntPtr keyHandle = IntPtr.Zero;
                byte[] keyObject = null;
                GCHandle nonceHandle = default(GCHandle);
                GCHandle aadHandle = default(GCHandle);
                GCHandle tagHandle = default(GCHandle);
                try
                {
                    ThrowIfFailed(BCryptOpenAlgorithmProvider(out alg, BCRYPT_AES_ALGORITHM, null, 0), "BCryptOpenAlgorithmProvider");
                    // CNG expects this property as a UTF-16 string that includes its terminating
                    // null, hence Encoding.Unicode and the appended "\0".
                    byte[] mode = Encoding.Unicode.GetBytes(BCRYPT_CHAIN_MODE_GCM + "\0");
                    ThrowIfFailed(BCryptSetProperty(alg, BCRYPT_CHAINING_MODE, mode, mode.Length, 0), "BCryptSetProperty");

                    // The size of the key-object buffer is not fixed. It is asked from the
                    // provider and then allocated to exactly that length.
                    int objectLength = GetIntProperty(alg, BCRYPT_OBJECT_LENGTH);
                    keyObject = new byte[objectLength];
                    ThrowIfFailed(BCryptGenerateSymmetricKey(alg, out keyHandle, keyObject, keyObject.Length, key, key.Length, 0), "BCryptGenerateSymmetricKey");

                    // GCM adds no padding, so the ciphertext is exactly as long as the plaintext.
                    byte[] ciphertext = new byte[plaintext.Length];
                    byte[] tag = new byte[16];
                    // The struct below carries raw addresses that native code reads during the
                    // call, so these arrays are pinned to stop the garbage collector from moving
                    // them.
                    nonceHandle = GCHandle.Alloc(nonce, GCHandleType.Pinned);
                    aadHandle = GCHandle.Alloc(aad, GCHandleType.Pinned);
                    tagHandle = GCHandle.Alloc(tag, GCHandleType.Pinned);

                    BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO info = new BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
                    {
                        cbSize = Marshal.SizeOf(typeof(BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO)),
                        dwInfoVersion = 1,
                        pbNonce = nonceHandle.AddrOfPinnedObject(),
                        cbNonce = nonce.Length,
                        pbAuthData = aad.Length == 0 ? IntPtr.Zero : aadHandle.AddrOfPinnedObject(),
                        cbAuthData = aad.Length,
                        pbTag = tagHandle.AddrOfPinnedObject(),
                        cbTag = tag.Length,
                        pbMacContext = IntPtr.Zero,
                        cbMacContext = 0,
                        cbAAD = 0,
                        cbData = 0,
                        dwFlags = 0
                    };
                    int result;
                    // No IV buffer is given because the nonce travels in the info struct. The
                    // native call writes the 16-byte tag into the pinned tag array.
                    ThrowIfFailed(BCryptEncrypt(keyHandle, plaintext, plaintext.Length, ref info, null, 0, ciphertext, ciphertext.Length, out result, 0), "BCryptEncrypt");
                    byte[] output = new byte[ciphertext.Length + tag.Length];
                    Buffer.BlockCopy(ciphertext, 0, output, 0, ciphertext.Length);
                    Buffer.BlockCopy(tag, 0, output, ciphertext.Length, tag.Length);
                    return output;
                }
                finally
                {
                    if (nonceHandle.IsAllocated) nonceHandle.Free();
                    if (aadHandle.IsAllocated) aadHandle.Free();
                    if (tagHandle.IsAllocated) tagHandle.Free();
                    if (keyHandle != IntPtr.Zero) BCryptDestroyKey(keyHandle);
                    if (alg != IntPtr.Zero) BCryptCloseAlgorithmProvider(alg, 0);
                    if (keyObject != null) Array.Clear(keyObject, 0, keyObject.Length);
                }
            }

            /// <summary>
            /// Expects the layout Encrypt produces: ciphertext followed by a 16-byte tag. A 26-byte
            /// input splits into 10 bytes of ciphertext and the tag. Exactly 16 bytes yields an
            /// empty plaintext, and fewer than 16 throws.
            /// </summary>
            public static byte[] Decrypt(byte[] key, byte[] nonce, byte[] ciphertextAndTag, byte[] aad)
            {
                if (key == null || key.Length != 32) throw new CryptographicException("AES-GCM key must be 32 bytes.");
                if (nonce == null || nonce.Length != 12) throw new CryptographicException("AES-GCM nonce must be 12 bytes.");
                if (ciphertextAndTag == null || ciphertextAndTag.Length < 16) throw new CryptographicException("AES-GCM ciphertext is missing authentication tag.");
                aad = aad ?? new byte[0];
                int cipherLen = ciphertextAndTag.Length - 16;
                byte[] ciphertext = new byte[cipherLen];
                byte[] tag = new byte[16];
                Buffer.BlockCopy(ciphertextAndTag, 0, ciphertext, 0, cipherLen);
                Buffer.BlockCopy(ciphertextAndTag, cipherLen, tag, 0, tag.Length);

                IntPtr alg = IntPtr.Zero;
                IntPtr keyHandle = IntPtr.Zero;
                byte[] keyObject = null;
                GCHandle nonceHandle = default(GCHandle);
                GCHandle aadHandle = default(GCHandle);
                GCHandle tagHandle = default(GCHandle);
                try
                {
                    ThrowIfFailed(BCryptOpenAlgorithmProvider(out alg, BCRYPT_AES_ALGORITHM, null, 0), "BCryptOpenAlgorithmProvider");
                    byte[] mode = Encoding.Unicode.GetBytes(BCRYPT_CHAIN_MODE_GCM + "\0");
                    ThrowIfFailed(BCryptSetProperty(alg, BCRYPT_CHAINING_MODE, mode, mode.Length, 0), "BCryptSetProperty");

                    int objectLength = GetIntProperty(alg, BCRYPT_OBJECT_LENGTH);
                    keyObject = new byte[objectLength];
                    ThrowIfFailed(BCryptGenerateSymmetricKey(alg, out keyHandle, keyObject, keyObject.Length, key, key.Length, 0), "BCryptGenerateSymmetricKey");

                    byte[] plaintext = new byte[ciphertext.Length];
                    nonceHandle = GCHandle.Alloc(nonce, GCHandleType.Pinned);
                    aadHandle = GCHandle.Alloc(aad, GCHandleType.Pinned);
                    tagHandle = GCHandle.Alloc(tag, GCHandleType.Pinned);

                    BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO info = new BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
                    {
                        cbSize = Marshal.SizeOf(typeof(BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO)),
                        dwInfoVersion = 1,
                        pbNonce = nonceHandle.AddrOfPinnedObject(),
                        cbNonce = nonce.Length,
                        pbAuthData = aad.Length == 0 ? IntPtr.Zero : aadHandle.AddrOfPinnedObject(),
                        cbAuthData = aad.Length,
                        pbTag = tagHandle.AddrOfPinnedObject(),
                        cbTag = tag.Length,
                        pbMacContext = IntPtr.Zero,
                        cbMacContext = 0,
                        cbAAD = 0,
                        cbData = 0,
                        dwFlags = 0
                    };
                    int result;
                    // A wrong key, nonce, AAD or tag makes BCryptDecrypt return a failure status.
                    // ThrowIfFailed then throws, and no plaintext is returned.
                    ThrowIfFailed(BCryptDecrypt(keyHandle, ciphertext, ciphertext.Length, ref info, null, 0, plaintext, plaintext.Length, out result, 0), "BCryptDecrypt");
                    return plaintext;
                }
                finally
                {
                    if (nonceHandle.IsAllocated) nonceHandle.Free();
                    if (aadHandle.IsAllocated) aadHandle.Free();
                    if (tagHandle.IsAllocated) tagHandle.Free();
                    if (keyHandle != IntPtr.Zero) BCryptDestroyKey(keyHandle);
                    if (alg != IntPtr.Zero) BCryptCloseAlgorithmProvider(alg, 0);
                    if (keyObject != null) Array.Clear(keyObject, 0, keyObject.Length);
                }
            }

            /// <summary>
            /// Reads a 4-byte property. BitConverter uses the machine's byte order, which is the
            /// order native code wrote it in.
            /// </summary>
            private static int GetIntProperty(IntPtr handle, string propertyName)
            {
                byte[] buffer = new byte[4];
                int result;
                ThrowIfFailed(BCryptGetProperty(handle, propertyName, buffer, buffer.Length, out result, 0), "BCryptGetProperty");
                return BitConverter.ToInt32(buffer, 0);
            }

            /// <summary>
            /// NTSTATUS values with the high bit set are negative as int and mean failure. Success
            /// and informational codes are zero or positive and pass. The code is shown as 8 hex
            /// digits of its two's-complement bits.
            /// </summary>
            private static void ThrowIfFailed(int status, string operation)
            {
                if (status < 0)
                {
                    throw new CryptographicException(operation + " failed with NTSTATUS 0x" + status.ToString("X8"));
                }
            }
        }

        /// <summary>
        /// Disposes the managers first, then tears down the connection through Stop, and only after
        /// that the device identities. Each step is guarded so one failure does not skip the rest.
        /// Identity fields are nulled, so a repeat Dispose finds nothing left to release.
        /// </summary>
        public void Dispose()
        {
            try { _automationManager?.Dispose(); } catch { }
            try { _monitoringManager?.Dispose(); } catch { }
            try { _patchManager?.Dispose(); } catch { }
            Stop();
            try { _pendingRotationIdentity?.Dispose(); } catch { }
            _pendingRotationIdentity = null;
            try { _deviceIdentity?.Dispose(); } catch { }
            _deviceIdentity = null;
        }

        private sealed partial class WakeOnLanInterfaceDto
        {
            /// <summary>
            /// Description of one network interface, with addresses kept as strings and the subnet
            /// given as a prefix length in bits.
            /// </summary>
            public string InterfaceId { get; set; }
            public string Name { get; set; }
            public string InterfaceType { get; set; }
            public string MacAddress { get; set; }
            public string IPv4 { get; set; }
            public int PrefixLength { get; set; }
            public string NetworkAddress { get; set; }
            public string BroadcastAddress { get; set; }
        }
    }
}
