/*
 * Keeps the broker connection state for two TCP channels, control and data, along with the
 * connection timeouts and framing limits, and supplies the helpers that the rest of the partial
 * class builds on. A verbose-only diagnostic writer appends registration traces to a ProgramData
 * log that rotates at 5 MB. A second group provides randomness, SHA-256, HKDF, HMAC, Base64 and
 * JSON helpers, the newline-joined canonical strings that get signed or hashed, and the
 * case-insensitive command classifiers. Negotiated end-to-end sessions live in two maps guarded by
 * _e2eeLock: one is keyed by technician session plus remote key id, and the other holds the latest
 * session per technician. Storing or clearing sessions takes that lock and then disposes any
 * evicted sessions after releasing it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClientService
{
    public sealed partial class ClientSockets : IDisposable
    {
        private Service _service;
        /// <summary>
        /// The feature managers are readonly, so each can be assigned only in a field initializer
        /// or a constructor and never swapped while the connection is live.
        /// </summary>
        private readonly WindowsPatchManager _patchManager;
        private readonly WindowsAssetDiscoveryManager _assetDiscoveryManager;
        private readonly WindowsMonitoringManager _monitoringManager;
        private readonly WindowsAutomationManager _automationManager;
        private readonly WindowsNetworkMonitoringManager _networkMonitoringManager;

        /// <summary>
        /// Broker host and the two TCP ports it listens on, fixed at compile time.
        /// </summary>
        private const string Server = "central-01.broker.example";
        private const int CommsPort = 9231;
        private const int DataPort = 9241;

        /// <summary>
        /// Volatile so that a flag written on one thread is seen by the receive and send loops on
        /// other threads without taking a lock.
        /// </summary>
        public volatile bool _appIsRunning = false;
        private volatile bool _isRegistering = false;
        private TcpClient _client;
        private Stream _stream;
        private TcpClient _dataClient;
        private Stream _dataStream;
        /// <summary>
        /// The cancellation source and the three task handles are kept as fields so that shutdown
        /// can signal and await the socket loop and both receivers.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _connectionLoopTask;
        private Task _controlReceiver;
        private Task _dataReceiver;
        /// <summary>
        /// The connect and TLS timeouts are in milliseconds, so 15000 allows 15 seconds for each
        /// phase.
        /// </summary>
        private const int BrokerConnectTimeoutMs = 15000;
        private const int BrokerTlsTimeoutMs = 15000;
        /// <summary>
        /// Seeded with the tick count when the instance is constructed. The int from
        /// Environment.TickCount is widened to long on storage.
        /// </summary>
        private long _lastControlReceiveTimestamp = Environment.TickCount;

        /// <summary>
        /// Resolves the log folder in this order: the CommonApplicationData path, then a
        /// ProgramData folder under the system drive root, then a ProgramData folder under the C
        /// drive root. It then appends RemoteViewer\Logs and ensures the folder exists.
        /// CreateDirectory does nothing when the folder already exists but can still throw, for
        /// example when access is denied. The only caller, AppendBrokerRegistrationLog, wraps this in its own try block.
        /// </summary>
        private static string GetRemoteViewerProgramDataLogRoot()
        {
            string commonAppData = string.Empty;

            try
            {
                commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            }
            catch
            {
                commonAppData = string.Empty;
            }

            // A failed lookup and an empty result are treated the same way and both trigger the
            // fallback.
            if (string.IsNullOrWhiteSpace(commonAppData))
            {
                string systemDriveRoot = string.Empty;

                try
                {
                    systemDriveRoot = Path.GetPathRoot(Environment.SystemDirectory);
                }
                catch
                {
                    systemDriveRoot = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(systemDriveRoot))
                    systemDriveRoot = "C:\\";

                commonAppData = Path.Combine(systemDriveRoot, "ProgramData");
            }

            string logRoot = Path.Combine(commonAppData, "RemoteViewer", "Logs");
            Directory.CreateDirectory(logRoot);

            return logRoot;
        }

        /// <summary>
        /// Appends one pipe-separated trace line containing a round-trip UTC timestamp, the process
        /// id, the managed thread id, the source and the message. It then mirrors the same text to
        /// RemoteViewerLog.Verbose. Every failure is swallowed, so calling this from the connection
        /// paths can never throw into them.
        /// </summary>
        private static void AppendBrokerRegistrationLog(string source, string message)
        {
            // The check runs before any formatting or file I/O, so when verbose logging is off the
            // call costs almost nothing.
            if (!RemoteViewerLog.IsEnabled(RemoteViewerLogLevel.Verbose))
                return;

            try
            {
                string line =
                    DateTime.UtcNow.ToString("O") +
                    " | servicePid=" + Process.GetCurrentProcess().Id +
                    " | tid=" + Thread.CurrentThread.ManagedThreadId +
                    " | " + (source ?? string.Empty) +
                    " | " + (message ?? string.Empty) +
                    Environment.NewLine;

                string root = GetRemoteViewerProgramDataLogRoot();
                string filePath = Path.Combine(root, "broker-registration.log");

                // A process-wide lock on the type object serializes rotation and append across
                // every ClientSockets instance and thread. Without it, two writers could
                // interleave or move the file out from under each other.
                lock (typeof(ClientSockets))
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(filePath);

                        // Rotation starts once the file is larger than 5 * 1024 * 1024 = 5,242,880
                        // bytes. The previous backup is deleted and the current file is renamed to
                        // replace it, so at most two generations are ever kept.
                        if (fileInfo.Exists && fileInfo.Length > 5 * 1024 * 1024)
                        {
                            string previousPath = Path.Combine(root, "broker-registration.previous.log");

                            try
                            {
                                if (File.Exists(previousPath))
                                    File.Delete(previousPath);

                                // If the move fails, the inner catch swallows the error and
                                // logging continues into the oversized file rather than dropping
                                // the line.
                                File.Move(filePath, previousPath);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }

                    // AppendAllText creates the file if it is missing, which also happens right
                    // after a successful rotation.
                    File.AppendAllText(filePath, line, Encoding.UTF8);
                }

                try
                {
                    RemoteViewerLog.Verbose(source, message);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes text single-line for the pipe-delimited log. CR and LF become the literal escapes
        /// \r and \n, and the unit, record and group separator control characters become '|'. A
        /// null value returns an empty string. A maxLength of zero or less disables truncation.
        /// Otherwise, for example, "abcdef" with a maxLength of 4 returns "abcd...".
        /// </summary>
        private static string SafeLogText(string value, int maxLength)
        {
            if (value == null)
                return string.Empty;

            string sanitized = value
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\u001F", "|")
                .Replace("\u001E", "|")
                .Replace("\u001D", "|");

            if (maxLength > 0 && sanitized.Length > maxLength)
                return sanitized.Substring(0, maxLength) + "...";

            return sanitized;
        }

        /// <summary>
        /// Produces the exception's full type name and message only, with no stack trace, which
        /// keeps each log entry on one line. For example: "System.IO.IOException: msg".
        /// </summary>
        private static string DescribeException(Exception ex)
        {
            if (ex == null)
                return string.Empty;

            return ex.GetType().FullName + ": " + ex.Message;
        }

        /// <summary>
        /// Selects which commands get registration tracing: device authentication, session token
        /// refresh, key rotation, support codes, ping and pong, and the E2EE handshake. The
        /// comparison ignores case, and null or blank input returns false.
        /// </summary>
        private static bool IsBrokerRegistrationTraceCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return false;

            return
                command.Equals("DeviceHello", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("DeviceChallenge", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("DeviceProof", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("DeviceAuthenticated", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("DeviceDataRegister", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("DeviceSessionRefresh", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("DeviceSessionToken", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("DeviceRotateBegin", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("DeviceRotateChallenge", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("DeviceRotateProof", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("DeviceRotateComplete", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("SupportCodeRequest", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("SupportCode", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("SupportCodeConsumed", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("Ping", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("Pong", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("E2EEHello", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("E2EEHelloAck", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("E2EEKeyConfirm", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("E2EEReady", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("E2EEReject", StringComparison.OrdinalIgnoreCase) ||
                command.Equals("E2EEEnvelope", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a one-line snapshot of the chosen channel's TCP client and stream, for example
        /// "channel=control | tcpNull=False | tcpConnected=True | streamNull=False |
        /// streamCanRead=True | streamCanWrite=True". Any exception is returned as text instead of
        /// being thrown, so this can be called safely from error paths.
        /// </summary>
        private string DescribeSocketState(bool useDataChannel)
        {
            try
            {
                TcpClient tcp = useDataChannel ? _dataClient : _client;
                Stream stream = useDataChannel ? _dataStream : _stream;

                return
                    "channel=" + (useDataChannel ? "data" : "control") +
                    " | tcpNull=" + (tcp == null) +
                    " | tcpConnected=" + (tcp != null && tcp.Connected) +
                    " | streamNull=" + (stream == null) +
                    " | streamCanRead=" + (stream != null && stream.CanRead) +
                    " | streamCanWrite=" + (stream != null && stream.CanWrite);
            }
            catch (Exception ex)
            {
                return "socket-state-failed | error=" + DescribeException(ex);
            }
        }

     


        // Header + framing limits
        private const int HeaderSize = 4; // length prefix (bytes)
        /// <summary>
        /// 128 * 1024 * 1024 = 134,217,728 bytes is the largest length prefix the framing limit
        /// allows.
        /// </summary>
        private const int MaxPacketSize = 128 * 1024 * 1024; // 128 MB safety cap (sanity)

        // Outbound write chunk size
        private const int SendChunk = 64 * 1024;

        public int TechniciansConnected;

        #region Device identity & E2EE

        private DeviceIdentity _deviceIdentity;
        private DeviceIdentity _pendingRotationIdentity;

        private IncomingUpload _activeUpload;
        private bool _companyDevicePresenceSubscriptionDesired;

        /// <summary>
        /// P/Invoke into the Win32 SendARP function. It resolves an IPv4 address to a MAC address,
        /// writes the result into macAddress, and sets physicalAddressLength to the number of bytes
        /// written. The return value is a Win32 error code, where 0 means success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddress, ref int physicalAddressLength);

        /// <summary>
        /// Fills a new array from a cryptographic RNG that is created and disposed on each call. A
        /// length of 0 returns an empty array, and a negative length throws OverflowException when
        /// the array is allocated.
        /// </summary>
        private static byte[] RandomBytes(int length)
        {
            byte[] bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// A null input is hashed as an empty array, so the result is always a 32-byte digest.
        /// </summary>
        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data ?? new byte[0]);
            }
        }

        /// <summary>
        /// HKDF with HMAC-SHA256. The extract step computes PRK = HMAC(salt, secret). The expand
        /// step chains T(i) = HMAC(PRK, T(i-1) || info || i), with a one-byte counter starting at
        /// 1, and concatenates blocks until length bytes are filled. Null secret and info become
        /// empty arrays, and a null salt becomes a zero-filled 32-byte array. For example, a length
        /// of 42 takes two rounds: counter 1 supplies bytes 0 to 31, and counter 2 supplies bytes
        /// 32 to 41 from the first 10 bytes of that block.
        /// </summary>
        private static byte[] HkdfSha256(byte[] secret, byte[] salt, byte[] info, int length)
        {
            if (length <= 0) throw new ArgumentOutOfRangeException("length");
            secret = secret ?? new byte[0];
            salt = salt ?? new byte[32];
            info = info ?? new byte[0];

            byte[] prk;
            using (var extract = new HMACSHA256(salt))
            {
                prk = extract.ComputeHash(secret);
            }

            byte[] output = new byte[length];
            byte[] previous = new byte[0];
            int offset = 0;
            byte counter = 1;

            while (offset < length)
            {
                byte[] block = new byte[previous.Length + info.Length + 1];
                Buffer.BlockCopy(previous, 0, block, 0, previous.Length);
                Buffer.BlockCopy(info, 0, block, previous.Length, info.Length);
                block[block.Length - 1] = counter;

                using (var expand = new HMACSHA256(prk))
                {
                    previous = expand.ComputeHash(block);
                }

                // Only the bytes still needed are copied from the last block, so the output is
                // exactly length bytes long.
                int copy = Math.Min(previous.Length, length - offset);
                Buffer.BlockCopy(previous, 0, output, offset, copy);
                offset += copy;
                counter++;
            }

            // The PRK and the last expansion block are wiped before returning, so only the
            // caller's output still holds derived key material.
            Array.Clear(prk, 0, prk.Length);
            Array.Clear(previous, 0, previous.Length);
            return output;
        }

        /// <summary>
        /// Null maps to an empty string on encode and an empty array on decode. Malformed Base64
        /// throws FormatException, which callers must handle.
        /// </summary>
        private static string ToBase64(byte[] data)
        {
            return Convert.ToBase64String(data ?? new byte[0]);
        }

        private static byte[] FromBase64(string value)
        {
            return Convert.FromBase64String(value ?? string.Empty);
        }

        /// <summary>
        /// Builds the newline-joined text that is signed to prove the device key. It contains a
        /// fixed version tag, the challenge id, the nonce and the public key. Nulls become empty
        /// lines so every field keeps its position. Reordering fields or changing the tag changes
        /// the signed bytes.
        /// </summary>
        private static string BuildDeviceAuthPayload(string challengeId, string nonce, string publicKey)
        {
            return string.Join("\n", new[]
            {
                "RemoteViewer-DeviceAuth-v1",
                challengeId ?? string.Empty,
                nonce ?? string.Empty,
                publicKey ?? string.Empty
            });
        }

        /// <summary>
        /// Same scheme for key rotation, with the client id and the current key fingerprint placed
        /// between the nonce and the new public key. This binds the new key to the identity being
        /// replaced.
        /// </summary>
        private static string BuildDeviceRotationPayload(string challengeId, string nonce, string clientId, string currentFingerprint, string newPublicKey)
        {
            return string.Join("\n", new[]
            {
                "RemoteViewer-DeviceRotate-v1",
                challengeId ?? string.Empty,
                nonce ?? string.Empty,
                clientId ?? string.Empty,
                currentFingerprint ?? string.Empty,
                newPublicKey ?? string.Empty
            });
        }

        /// <summary>
        /// The fingerprint is the lowercase hex SHA-256 of the decoded public key bytes, always 64
        /// characters. A null key hashes empty input, and malformed Base64 throws before the try
        /// block. Both the key bytes and the digest are cleared in finally blocks, even when
        /// building the string fails.
        /// </summary>
        private static string ComputeDeviceKeyFingerprint(string publicKey)
        {
            var keyBytes = Convert.FromBase64String(publicKey ?? string.Empty);
            try
            {
                using (var sha = SHA256.Create())
                {
                    var digest = sha.ComputeHash(keyBytes);
                    try
                    {
                        var builder = new StringBuilder(digest.Length * 2);
                        for (int i = 0; i < digest.Length; i++)
                        {
                            builder.Append(digest[i].ToString("x2"));
                        }
                        return builder.ToString();
                    }
                    finally
                    {
                        Array.Clear(digest, 0, digest.Length);
                    }
                }
            }
            finally
            {
                Array.Clear(keyBytes, 0, keyBytes.Length);
            }
        }

        /// <summary>
        /// A new JavaScriptSerializer is created on each call, so no serializer instance is shared
        /// between threads.
        /// </summary>
        private static string JsonSerialize(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        private static T JsonDeserialize<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }

        /// <summary>
        /// Case-insensitive set of commands that carry user-visible content: screens, chat, command
        /// line, files, clipboard and WebRTC. Null or blank input returns false.
        /// </summary>
        private static bool IsSensitiveCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return false;

            return command.Equals("Screens", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("Chat", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("CMDLine", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("CWD", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("GetWelcomeMessage", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("Files", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("WebRTC", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("Clipboard", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive allow-list of broker-level commands. It covers identity and session
        /// tokens, support codes, company device lists and presence, Wake-on-LAN, patch,
        /// automation, asset, network-monitoring and monitoring traffic, and the E2EE handshake and
        /// envelope messages. Null or blank input returns false.
        /// </summary>
        private static bool IsPlainBrokerCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return false;

            return command.Equals("DeviceHello", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("DeviceChallenge", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("DeviceProof", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("DeviceAuthenticated", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("DeviceDataRegister", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("DeviceSessionRefresh", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("DeviceSessionToken", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("DeviceRotateBegin", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("DeviceRotateChallenge", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("DeviceRotateProof", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("DeviceRotateComplete", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("SupportCodeRequest", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("CompanyDeviceListRequest", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("CompanyDeviceList", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("CompanyDevicePresenceSubscribe", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("CompanyDevicePresenceUnsubscribe", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("CompanyDevicePresence", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("CompanyWakeOnLanStatusRequest", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("CompanyWakeOnLanStatus", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("WakeOnLanRelay", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("WakeOnLanRelayResult", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("SupportCode", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("SupportCodeConsumed", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("RegisterError", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("RegistrationCompleted", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("TechnicianDisconnected", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("Ping", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("Pong", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("SessionState", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("PatchPolicy", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("PatchJob", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("PatchInventory", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("PatchJobStatus", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("AutomationJob", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("AutomationJobStatus", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("AssetInventoryRequest", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("AssetInventory", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("AssetDiscoveryJob", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("AssetDiscoveryResult", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("AssetDiscoveryJobStatus", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("NetworkMonitorJob", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("NetworkMonitorResult", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("NetworkMonitorJobStatus", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("MonitoringPolicy", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("MonitoringReport", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("E2EEHello", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("E2EEHelloAck", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("E2EEKeyConfirm", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("E2EEReady", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("E2EEEnvelope", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("E2EERekey", StringComparison.OrdinalIgnoreCase)
                   || command.Equals("E2EEReject", StringComparison.OrdinalIgnoreCase);
        }

        private static string ExtractTechSessionId(string command, string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
                return string.Empty;

            var parts = payload.Split(new[] { '\u001F' });
            if (parts.Length == 0)
                return string.Empty;

            return parts[0] ?? string.Empty;
        }

        private static string BuildE2EESessionMapKey(string techSessionId, string remoteKeyId)
        {
            return (techSessionId ?? string.Empty).Trim() + "\u001F" + (remoteKeyId ?? string.Empty).Trim();
        }

        /// <summary>
        /// Authenticated data for an envelope: a version tag, then the session id, sender,
        /// recipient, key id and sequence number, joined by unit separators and UTF-8 encoded. The
        /// sequence is formatted with the invariant culture so that 42 is always "42" whatever the
        /// machine's culture. Changing any field makes decryption fail authentication.
        /// </summary>
        private byte[] BuildEnvelopeAad(string sid, string from, string to, string kid, long seq)
        {
            var aad = "rv-e2ee-v3\u001F" + (sid ?? string.Empty) + "\u001F" + (from ?? string.Empty) + "\u001F" + (to ?? string.Empty) + "\u001F" + (kid ?? string.Empty) + "\u001F" + seq.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return Encoding.UTF8.GetBytes(aad);
        }

        /// <summary>
        /// Looks up the session by technician id alone. The latest-session map is checked first. If
        /// that misses, the method scans all keyed sessions for a case-insensitive id match and
        /// picks the one with the newest LastUsedUtc. It returns null for a blank id or when
        /// nothing matches.
        /// </summary>
        private E2EESession GetE2EESessionOrNull(string techSessionId)
        {
            if (string.IsNullOrWhiteSpace(techSessionId))
                return null;

            lock (_e2eeLock)
            {
                E2EESession latest;
                if (_e2eeLatestSessions.TryGetValue(techSessionId, out latest))
                    return latest;

                var session = _e2eeSessions.Values
                    .Where(s => string.Equals(s.TechSessionId, techSessionId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(s => s.LastUsedUtc)
                    .FirstOrDefault();
                if (session != null)
                {
                    return session;
                }
            }

            return null;
        }

        /// <summary>
        /// A blank remoteKeyId falls back to the technician-only lookup. Otherwise only the exact
        /// composite key is tried, with no scan.
        /// </summary>
        private E2EESession GetE2EESessionOrNull(string techSessionId, string remoteKeyId)
        {
            if (string.IsNullOrWhiteSpace(techSessionId))
                return null;

            if (string.IsNullOrWhiteSpace(remoteKeyId))
                return GetE2EESessionOrNull(techSessionId);

            lock (_e2eeLock)
            {
                E2EESession session;
                if (_e2eeSessions.TryGetValue(BuildE2EESessionMapKey(techSessionId, remoteKeyId), out session))
                    return session;
            }

            return null;
        }

        /// <summary>
        /// Canonical hello text: a version tag, a literal "3", then the client, session, identity,
        /// subject and ephemeral-key fields, and the nonce, one per line. Nulls become empty lines
        /// so the field order stays fixed.
        /// </summary>
        private static string BuildHelloCanonical(string clientId, string techSessionId, string identityPublicKey, string identityFingerprint, string identityVersion, string subject, string ephemeralKeyId, string ephemeralPublicKey, string nonce)
        {
            return string.Join("\n", new[]
            {
            "RemoteViewer-E2EE-Hello-v3",
            "3",
            clientId ?? string.Empty,
            techSessionId ?? string.Empty,
            identityPublicKey ?? string.Empty,
            identityFingerprint ?? string.Empty,
            identityVersion ?? string.Empty,
            subject ?? string.Empty,
            ephemeralKeyId ?? string.Empty,
            ephemeralPublicKey ?? string.Empty,
            nonce ?? string.Empty
        });
        }

        /// <summary>
        /// Canonical transcript covering both sides: the technician identity fields, then the
        /// device identity fields, then the remote ephemeral key and nonce, then the local
        /// ephemeral key and nonce. Nonces are Base64-encoded, and a null nonce becomes an empty
        /// string. session must not be null because its properties are read directly.
        /// </summary>
        private static string BuildTranscriptCanonical(E2EESession session, string clientId)
        {
            return string.Join("\n", new[]
            {
            "RemoteViewer-E2EE-Transcript-v3",
            "3",
            clientId ?? string.Empty,
            session.TechSessionId ?? string.Empty,
            session.TechnicianIdentityPublicKey ?? string.Empty,
            session.TechnicianIdentityFingerprint ?? string.Empty,
            session.TechnicianIdentityVersion ?? string.Empty,
            session.TechnicianSubject ?? string.Empty,
            session.DeviceIdentityPublicKey ?? string.Empty,
            session.DeviceIdentityFingerprint ?? string.Empty,
            session.DeviceIdentityVersion ?? string.Empty,
            session.DeviceSubject ?? string.Empty,
            session.RemoteKeyId ?? string.Empty,
            session.RemoteEphemeralPublicKey ?? string.Empty,
            ToBase64(session.RemoteNonce),
            session.KeyId ?? string.Empty,
            session.LocalEphemeralPublicKey ?? string.Empty,
            ToBase64(session.LocalNonce)
        });
        }

        /// <summary>
        /// Key-confirmation input binds the session id and the transcript hash to the sender's role
        /// and to both key ids, so a confirmation computed for one direction cannot be reused for
        /// the other.
        /// </summary>
        private static string BuildConfirmationInput(string techSessionId, string transcriptHash, string sender, string senderKeyId, string receiverKeyId)
        {
            return string.Join("\n", new[]
            {
            "RemoteViewer-E2EE-KeyConfirmation-v3",
            techSessionId ?? string.Empty,
            transcriptHash ?? string.Empty,
            sender ?? string.Empty,
            senderKeyId ?? string.Empty,
            receiverKeyId ?? string.Empty
        });
        }

        /// <summary>
        /// HMAC-SHA256 over the UTF-8 bytes of value, where a null value is treated as an empty
        /// string. A null key makes the HMACSHA256 constructor throw.
        /// </summary>
        private static byte[] ComputeHmac(byte[] key, string value)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
            }
        }

        /// <summary>
        /// Ignores a null session or one with a blank technician id or remote key id. Otherwise it
        /// trims both ids on the session object itself, then stores it under the composite key and
        /// as the latest session for that technician.
        /// </summary>
        private void StoreE2EESession(E2EESession session)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.TechSessionId) || string.IsNullOrWhiteSpace(session.RemoteKeyId))
                return;

            session.TechSessionId = session.TechSessionId.Trim();
            session.RemoteKeyId = session.RemoteKeyId.Trim();

            var key = BuildE2EESessionMapKey(session.TechSessionId, session.RemoteKeyId);
            var sessionsToDispose = new List<E2EESession>();
            lock (_e2eeLock)
            {
                E2EESession existingSession;
                // A different session already stored under the same key is replaced and queued for
                // disposal. Re-storing the same instance does not dispose it.
                if (_e2eeSessions.TryGetValue(key, out existingSession) && !ReferenceEquals(existingSession, session))
                {
                    sessionsToDispose.Add(existingSession);
                }

                _e2eeSessions[key] = session;
                _e2eeLatestSessions[session.TechSessionId] = session;

                // Keeps the seven most recently used sessions for this technician and removes the
                // rest. For example, with nine matching entries, the two with the oldest
                // LastUsedUtc are removed and disposed.
                var staleSessions = _e2eeSessions
                    .Where(kvp => string.Equals(kvp.Value.TechSessionId, session.TechSessionId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(kvp => kvp.Value.LastUsedUtc)
                    .Skip(7)
                    .ToList();
                foreach (var entry in staleSessions)
                {
                    _e2eeSessions.Remove(entry.Key);
                    if (!sessionsToDispose.Contains(entry.Value))
                    {
                        sessionsToDispose.Add(entry.Value);
                    }
                }
            }

            // Disposal happens after the lock is released, so a slow or throwing Dispose never
            // holds _e2eeLock. Errors from Dispose are swallowed.
            foreach (var stale in sessionsToDispose.Distinct())
            {
                try { stale.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Snapshots the stored sessions, clears both maps under the lock, then disposes each
        /// snapshotted session outside the lock. After this, every lookup returns null until new
        /// sessions are stored.
        /// </summary>
        private void ClearE2EESessions()
        {
            List<E2EESession> sessions;
            lock (_e2eeLock)
            {
                sessions = _e2eeSessions.Values.Distinct().ToList();
                _e2eeSessions.Clear();
                _e2eeLatestSessions.Clear();
            }

            foreach (var session in sessions)
            {
                try { session.Dispose(); } catch { }
            }
        }
        #endregion
    }
}
