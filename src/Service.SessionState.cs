/*
 * The service methods the other partial files call: trace writers and trace text, the Windows
 * session, desktop and lock probes, RefreshWindowsState with the published SessionState cache,
 * the Helper pipe sends (one-shot, realtime input, latest-wins mouse move), App liveness, and the
 * background refresh of the portal device cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        /// <summary>
        /// Formats one trace line like the broker registration log and hands it to the
        /// Verbose-gated diagnostic sink. Never throws.
        /// </summary>
        private static void AppendServiceTrace(string fileName, string source, string message)
        {
            if (!RemoteViewerLog.IsEnabled(RemoteViewerLogLevel.Verbose))
                return;

            try
            {
                AppendRemoteViewerDiagnosticLog(fileName,
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) +
                    " | servicePid=" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) +
                    " | tid=" + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture) +
                    " | " + (source ?? string.Empty) +
                    " | " + (message ?? string.Empty) +
                    Environment.NewLine);
            }
            catch
            {
            }
        }

        private static void TraceScreenRoute(string source, string message)
        {
            AppendServiceTrace("screen-route.log", source, message);
        }

        private static void TraceSessionHelperLifecycle(string source, string message)
        {
            AppendServiceTrace("session-helper-lifecycle.log", source, message);
        }

        private static void TraceBrokerRegistration(string source, string message)
        {
            AppendServiceTrace("broker-registration.log", source, message);
        }

        private static void TraceDeviceList(string source, string message)
        {
            AppendServiceTrace("device-list.log", source, message);
        }

        /// <summary>
        /// Each viewer as "techId:screen=N:host=Helper|App", joined with commas.
        /// </summary>
        private string BuildActiveScreenViewerTraceSnapshot()
        {
            try
            {
                lock (_stateSync)
                {
                    return string.Join(",", _activeScreenViewers.Select(pair =>
                        pair.Key + ":screen=" + (pair.Value == null ? 0 : pair.Value.ScreenIndex).ToString(CultureInfo.InvariantCulture) +
                        ":host=" + (pair.Value != null && pair.Value.UseHelper ? "Helper" : "App")));
                }
            }
            catch (Exception ex)
            {
                return "snapshot-failed:" + ex.GetType().Name;
            }
        }

        private string BuildReceiverCapabilitiesCacheTrace(string techId)
        {
            try
            {
                lock (_stateSync)
                {
                    CachedWebRtcReceiverCapabilities cached;
                    if (string.IsNullOrWhiteSpace(techId) ||
                        !_lastWebRtcReceiverCapabilitiesByTechId.TryGetValue(techId, out cached) ||
                        cached == null)
                    {
                        return "techId=" + (techId ?? string.Empty) + ":cached=false";
                    }

                    return "techId=" + techId +
                           ":cached=true" +
                           ":command=" + (cached.Command ?? string.Empty) +
                           ":payloadChars=" + (cached.Payload ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture) +
                           ":updatedUtc=" + cached.UpdatedUtc.ToString("O", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                return "cache-trace-failed:" + ex.GetType().Name;
            }
        }

        private static string DescribePipeCommandForScreenRouteTrace(string command)
        {
            return SanitizeTraceCommand(command);
        }

        /// <summary>
        /// Escapes a value for a JSON string without adding the quotes.
        /// </summary>
        private static string EscapeJsonStringForScreenRoute(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var builder = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Screen input lag traces, written to their own Verbose-gated file.
        /// </summary>
        private static class InputLagTrace
        {
            public static bool IsInputPayload(string command)
            {
                if (string.IsNullOrEmpty(command) || !command.StartsWith("Screens\u001F", StringComparison.Ordinal))
                    return false;

                string[] parts = command.Split('\u001F');
                return parts.Length > 2 && IsRemoteScreenInputCommand(parts[2] ?? string.Empty);
            }

            public static void Write(string tag, string command, string detail)
            {
                AppendServiceTrace("input-lag.log", "InputLagTrace", (tag ?? string.Empty) + " | " + SanitizeTraceCommand(command) + " | " + (detail ?? string.Empty));
            }
        }

        /// <summary>
        /// Maps a desktop name, with or without its window station, to the names the host rules
        /// compare: Default, Winlogon, LockApp; anything else comes back trimmed.
        /// </summary>
        private static class DesktopNames
        {
            public static string NormalizeDesktop(string desktop)
            {
                string name = (desktop ?? string.Empty).Trim();
                int slash = name.LastIndexOf('\\');
                if (slash >= 0)
                    name = name.Substring(slash + 1).Trim();

                if (string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
                    return "Default";
                if (string.Equals(name, "Winlogon", StringComparison.OrdinalIgnoreCase))
                    return "Winlogon";
                if (string.Equals(name, "LockApp", StringComparison.OrdinalIgnoreCase))
                    return "LockApp";
                return name;
            }
        }

        private bool IsAppConnected
        {
            get { return _appConnected; }
        }

        private int GetActiveScreenViewerCount()
        {
            lock (_stateSync)
            {
                return _activeScreenViewers.Count;
            }
        }

        /// <summary>
        /// True when the service's own state shows a signed-in, unlocked session, so no
        /// precautionary Helper window is needed.
        /// </summary>
        private bool IsLoggedInAndUnlocked()
        {
            lock (_stateSync)
            {
                return _currentWindowsState == WindowsSessionState.LoggedIn && !_lastExplicitConsoleLockState;
            }
        }

        private string GetLastReportedHelperDesktop()
        {
            lock (_stateSync)
            {
                return _helperDesktop ?? string.Empty;
            }
        }

        private Task SendRecoveryCommandToScreenHostAsync(string command, bool useHelper, CancellationToken ct, bool forceStartRequestedHost)
        {
            return SendPipeCommandToScreenHostAsync(command, useHelper, ct, true, forceStartRequestedHost: forceStartRequestedHost);
        }

        /// <summary>
        /// Phones and tablets report from the broker less often, so they get the longer online
        /// window.
        /// </summary>
        private static bool IsMobileDeviceType(string deviceType)
        {
            string type = (deviceType ?? string.Empty).Trim();
            return type.IndexOf("Android", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("iOS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("iPhone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("iPad", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   type.IndexOf("Mobile", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---- Windows session, desktop and lock probes ----

        private static bool IsProcessRunningInSession(string nameWithoutExe, int sessionId)
        {
            Process[] processes = Process.GetProcessesByName(nameWithoutExe);
            bool found = false;
            foreach (Process process in processes)
            {
                try
                {
                    if (!found && process.SessionId == sessionId)
                        found = true;
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }

            return found;
        }

        /// <summary>
        /// LogonUI or LockApp running in the session, as at LogWindowsStateSnapshot.
        /// </summary>
        private bool HasConsoleLockUi(uint sessionId)
        {
            if (sessionId == 0 || sessionId == uint.MaxValue)
                return false;

            return IsProcessRunningInSession("LogonUI", unchecked((int)sessionId)) ||
                   IsProcessRunningInSession("LockApp", unchecked((int)sessionId));
        }

        /// <summary>
        /// The credential prompt broker or the elevation prompt running in the session.
        /// </summary>
        private bool HasCredentialUiInSession(uint sessionId)
        {
            if (sessionId == 0 || sessionId == uint.MaxValue)
                return false;

            return IsProcessRunningInSession("CredentialUIBroker", unchecked((int)sessionId)) ||
                   IsProcessRunningInSession("consent", unchecked((int)sessionId));
        }

        /// <summary>
        /// "DOMAIN\user" of the session, or "" when nobody is signed in there.
        /// </summary>
        private string GetSessionUser(int sessionId)
        {
            string user = QuerySessionString(sessionId, WTS_INFO_CLASS.WTSUserName);
            if (string.IsNullOrWhiteSpace(user))
                return string.Empty;

            string domain = QuerySessionString(sessionId, WTS_INFO_CLASS.WTSDomainName);
            return string.IsNullOrWhiteSpace(domain) ? user.Trim() : domain.Trim() + "\\" + user.Trim();
        }

        private string GetSessionUserDisplay(int sessionId)
        {
            return GetSessionUser(sessionId);
        }

        private static string QuerySessionString(int sessionId, WTS_INFO_CLASS infoClass)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int bytes;
                if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out buffer, out bytes) || buffer == IntPtr.Zero)
                    return string.Empty;

                return Marshal.PtrToStringUni(buffer) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// The desktop in front of the user: a Helper report at most 10 s old, else Winlogon while
        /// LogonUI runs in the preferred session, else Default when there is a session, else "".
        /// </summary>
        private string GetStableDesktopName()
        {
            lock (_stateSync)
            {
                if (!string.IsNullOrWhiteSpace(_helperDesktop) &&
                    DateTime.UtcNow - _lastHelperStateUtc <= TimeSpan.FromSeconds(10))
                {
                    return DesktopNames.NormalizeDesktop(_helperDesktop);
                }
            }

            uint sessionId = GetPreferredInteractiveSessionId();
            if (sessionId == 0 || sessionId == uint.MaxValue)
                return string.Empty;

            return IsProcessRunningInSession("LogonUI", unchecked((int)sessionId)) ? "Winlogon" : "Default";
        }

        /// <summary>
        /// Proof of an unlocked, signed-in Default desktop: no explicit lock, a session recorded by
        /// a logon/unlock event, and either the post-unlock window still open or a shell without
        /// LogonUI in that session.
        /// </summary>
        private bool HasRecentLoggedInDefaultDesktopProof(DateTime nowUtc)
        {
            uint sessionId;
            lock (_stateSync)
            {
                if (_lastExplicitConsoleLockState || _lastAuthenticatedDesktopSessionId == uint.MaxValue)
                    return false;

                if (nowUtc < _preferAppScreenHostAfterUnlockUntilUtc)
                    return true;

                sessionId = _lastAuthenticatedDesktopSessionId;
            }

            return sessionId != 0 &&
                   HasInteractiveShellInSession(unchecked((int)sessionId)) &&
                   !IsProcessRunningInSession("LogonUI", unchecked((int)sessionId));
        }

        // ---- Windows state and its broker publication ----

        private void InvalidatePublishedBrokerStateCache(string reason)
        {
            lock (_stateSync)
            {
                _lastPublishedSessionStateKey = null;
            }

            TraceBrokerRegistration("InvalidatePublishedBrokerStateCache", "reason=" + (reason ?? string.Empty));
        }

        /// <summary>
        /// Probes the preferred interactive session, stores state, desktop, user and session under
        /// _stateSync, queues a host switch for active viewers when the wanted host changes, and
        /// sends SessionState to the broker when the published values changed. Never throws.
        /// </summary>
        private void RefreshWindowsState(string reason)
        {
            try
            {
                uint sessionId = GetPreferredInteractiveSessionId();
                bool validSession = sessionId != 0 && sessionId != uint.MaxValue;
                string sessionUser = validSession ? GetSessionUser(unchecked((int)sessionId)) : string.Empty;
                string desktop = GetStableDesktopName() ?? string.Empty;
                bool explicitLock = GetExplicitLockStateForSession(sessionId);
                bool logonUi = validSession && IsProcessRunningInSession("LogonUI", unchecked((int)sessionId));

                bool sessionEventsSeen;
                lock (_stateSync)
                {
                    sessionEventsSeen = _lastAuthenticatedDesktopSessionId == sessionId;
                }

                // Once lock/unlock events were seen for the session, the explicit flag decides;
                // before that, LogonUI is the evidence (LockApp may linger after an unlock).
                WindowsSessionState state;
                if (!validSession)
                    state = WindowsSessionState.Unknown;
                else if (string.IsNullOrWhiteSpace(sessionUser))
                    state = logonUi ? WindowsSessionState.LoginWindow : WindowsSessionState.Booting;
                else if (explicitLock || IsSecureInteractiveDesktop(desktop) || (!sessionEventsSeen && logonUi))
                    state = WindowsSessionState.Locked;
                else
                    state = WindowsSessionState.LoggedIn;

                bool wantHelper;
                bool wantHelperChanged;
                bool viewersOnOtherHost;
                lock (_stateSync)
                {
                    _currentWindowsState = state;
                    _currentDesktop = desktop;
                    _currentSessionUser = sessionUser;
                    _currentInteractiveSessionId = sessionId;

                    wantHelper = ShouldUseSessionHelperForScreensCore(state, desktop, DateTime.UtcNow);
                    wantHelperChanged = wantHelper != _lastRefreshWantedHelper;
                    _lastRefreshWantedHelper = wantHelper;
                    viewersOnOtherHost = _activeScreenViewers.Any(pair => pair.Value != null && pair.Value.UseHelper != wantHelper);
                }

                // Only a move to the Helper is queued: a viewer pinned to the Helper stays there
                // until the unlock path moves it.
                if (wantHelper && wantHelperChanged && viewersOnOtherHost)
                {
                    CancellationToken followUpToken = _cts != null ? _cts.Token : CancellationToken.None;
                    TraceScreenRoute("RefreshWindowsState", "wanted screen host changed; queueing host switch | reason=" + (reason ?? string.Empty) + " | targetHost=" + (wantHelper ? "Helper" : "App") + " | state=" + state + " | desktop=" + desktop + " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot());
                    EnqueueOrderedScreenRouteAsync(() => SwitchActiveScreenHostCoreAsync(wantHelper, followUpToken, true));
                }

                PublishSessionStateIfChanged(reason, state, sessionId, sessionUser, desktop);
            }
            catch (Exception ex)
            {
                TraceScreenRoute("RefreshWindowsState", "failed | reason=" + (reason ?? string.Empty) + " | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        private void PublishSessionStateIfChanged(string reason, WindowsSessionState state, uint sessionId, string sessionUser, string desktop)
        {
            string label = GetPublishedWindowsStateLabel(state, sessionId, sessionUser, desktop);
            string publishedUser = ShouldPublishSessionUser(label) ? GetPublishedSessionUser(sessionId, sessionUser) : string.Empty;
            string key = label + "\u001F" + publishedUser + "\u001F" + desktop + "\u001F" + sessionId.ToString(CultureInfo.InvariantCulture);

            lock (_stateSync)
            {
                if (string.Equals(key, _lastPublishedSessionStateKey, StringComparison.Ordinal))
                    return;
                _lastPublishedSessionStateKey = key;
            }

            LogWindowsStateSnapshot("RefreshWindowsState", sessionId, sessionUser, desktop, state, label, publishedUser, "reason=" + (reason ?? string.Empty) + " | publishing=true");

            ClientSockets sockets = _clientSockets;
            if (sockets != null)
            {
                _ = sockets.SendSessionStateAsync(label, publishedUser, desktop, sessionId, _cts != null ? _cts.Token : CancellationToken.None);
            }
        }

        // ---- Helper pipe sends ----

        private static bool IsSessionHelperMouseMoveCommand(string command)
        {
            return OrderedPipeCommandSender.IsScreenMouseMoveCommand(command);
        }

        /// <summary>
        /// One send to RemoteViewer.Helper through its ordered sender: no Helper start, no retry;
        /// failures are reported by the sender, not thrown.
        /// </summary>
        private Task SendPipeCommandToSessionHelperAsync(string command, CancellationToken ct)
        {
            return _helperPipeSender.SendAsync(command, ct, 3000);
        }

        /// <summary>
        /// Latest-wins: the Helper sender keeps only the newest pending move.
        /// </summary>
        private Task SendLatestSessionHelperMouseMoveAsync(string command, CancellationToken ct)
        {
            return _helperPipeSender.SendAsync(command, ct, 3000);
        }

        /// <summary>
        /// One connection per call carrying one UTF-16LE line, as OrderedPipeCommandSender writes
        /// it. Throws on connect or write failure; the write is bounded by
        /// DefaultNamedPipeWriteTimeoutMs.
        /// </summary>
        private async Task SendRawNamedPipeCommandAsync(string pipeName, string command, CancellationToken ct, int connectTimeoutMs)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous))
            {
                await pipe.ConnectAsync(connectTimeoutMs, ct).ConfigureAwait(false);

                using (var writer = new StreamWriter(pipe, Encoding.Unicode))
                {
                    writer.AutoFlush = true;
                    Task write = writer.WriteLineAsync(command ?? string.Empty);
                    Task finished = await Task.WhenAny(write, Task.Delay(DefaultNamedPipeWriteTimeoutMs, ct)).ConfigureAwait(false);
                    if (finished != write)
                    {
                        ct.ThrowIfCancellationRequested();
                        throw new System.TimeoutException("pipe write timed out | pipe=" + pipeName + " | writeTimeoutMs=" + DefaultNamedPipeWriteTimeoutMs.ToString(CultureInfo.InvariantCulture));
                    }

                    await write.ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Writes one UTF-16LE line on the persistent RemoteViewer.Helper.Input connection, opening
        /// it when needed. Returns false, and drops the connection, on any failure.
        /// </summary>
        private async Task<bool> SendSessionHelperRealtimeInputCommandAsync(string command, CancellationToken ct)
        {
            try
            {
                await _sessionHelperRealtimeInputSendLock.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return false;
            }

            try
            {
                if (_sessionHelperRealtimeInputPipe == null || !_sessionHelperRealtimeInputPipe.IsConnected || _sessionHelperRealtimeInputWriter == null)
                {
                    CloseSessionHelperRealtimeInputPipe();
                    var pipe = new NamedPipeClientStream(".", SessionHelperRealtimeInputPipeName, PipeDirection.Out, PipeOptions.Asynchronous);
                    try
                    {
                        await pipe.ConnectAsync(1000, ct).ConfigureAwait(false);
                    }
                    catch
                    {
                        pipe.Dispose();
                        throw;
                    }

                    _sessionHelperRealtimeInputPipe = pipe;
                    _sessionHelperRealtimeInputWriter = new StreamWriter(pipe, Encoding.Unicode) { AutoFlush = true };
                }

                Task write = _sessionHelperRealtimeInputWriter.WriteLineAsync(command ?? string.Empty);
                if (await Task.WhenAny(write, Task.Delay(DefaultNamedPipeWriteTimeoutMs, ct)).ConfigureAwait(false) != write)
                {
                    ct.ThrowIfCancellationRequested();
                    throw new System.TimeoutException("realtime input write timed out | writeTimeoutMs=" + DefaultNamedPipeWriteTimeoutMs.ToString(CultureInfo.InvariantCulture));
                }

                await write.ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                TraceScreenRoute("SendSessionHelperRealtimeInputCommandAsync", "realtime input send failed | pipe=" + SessionHelperRealtimeInputPipeName + " | error=" + ex.GetType().FullName + ": " + ex.Message + " | " + SanitizeTraceCommand(command));
                CloseSessionHelperRealtimeInputPipe();
                return false;
            }
            finally
            {
                try { _sessionHelperRealtimeInputSendLock.Release(); } catch { }
            }
        }

        private void CloseSessionHelperRealtimeInputPipe()
        {
            StreamWriter writer = _sessionHelperRealtimeInputWriter;
            NamedPipeClientStream pipe = _sessionHelperRealtimeInputPipe;
            _sessionHelperRealtimeInputWriter = null;
            _sessionHelperRealtimeInputPipe = null;
            try { writer?.Dispose(); } catch { }
            try { pipe?.Dispose(); } catch { }
        }

        /// <summary>
        /// Raises the failure streak and traces it; the caller holds the Helper send lock.
        /// </summary>
        private void MarkSessionHelperUnhealthy(string reason, Exception error)
        {
            int streak;
            lock (_sessionHelperLifecycleSync)
            {
                _sessionHelperPipeFailureStreak++;
                streak = _sessionHelperPipeFailureStreak;
            }

            TraceSessionHelperLifecycle(
                "MarkSessionHelperUnhealthy",
                "reason=" + (reason ?? string.Empty) +
                " | failureStreak=" + streak.ToString(CultureInfo.InvariantCulture) +
                (error != null ? " | error=" + error.GetType().FullName + ": " + error.Message : string.Empty));
        }

        /// <summary>
        /// The App has no screen-control pipe of its own: false sends the command on the general
        /// App pipe.
        /// </summary>
        private Task<bool> TrySendPipeCommandToAppScreenControlAsync(string command, CancellationToken ct)
        {
            return Task.FromResult(false);
        }

        // ---- Portal device cache ----

        /// <summary>
        /// Fetches the company's devices from the portal and replaces the cache. A failure doubles
        /// the backoff (1 s first, at most PortalMaxBackoff); success clears it. The in-flight flag
        /// is always cleared. Never throws.
        /// </summary>
        private async Task RefreshPortalDeviceCacheInBackgroundAsync(ProfileReg.UserProfile profile)
        {
            try
            {
                if (!HasUsablePortalAuthentication(profile) || _webLogin == null)
                {
                    TraceDeviceList("RefreshPortalDeviceCacheInBackgroundAsync", "portal fetch skipped | reason=no-usable-portal-authentication");
                    return;
                }

                List<WebAPI.PersistentDeviceDto> devices = await _webLogin.GetPersistentDevicesAsync(
                    profile.Email,
                    profile.Password,
                    profile.Company_Guid,
                    GetUsablePortalSessionToken(profile),
                    _cts != null ? _cts.Token : CancellationToken.None).ConfigureAwait(false);

                if (devices == null)
                    throw new InvalidOperationException("portal returned no device list");

                lock (_portalFetchSync)
                {
                    _portalCachedDevices = devices;
                    _portalCachedUtc = DateTime.UtcNow;
                    _portalBackoff = TimeSpan.Zero;
                    _portalBackoffUntilUtc = DateTime.MinValue;
                }

                TraceDeviceList("RefreshPortalDeviceCacheInBackgroundAsync", "portal device cache refreshed | deviceCount=" + devices.Count.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                TimeSpan backoff;
                lock (_portalFetchSync)
                {
                    _portalBackoff = _portalBackoff <= TimeSpan.Zero
                        ? TimeSpan.FromSeconds(1)
                        : TimeSpan.FromTicks(Math.Min(_portalBackoff.Ticks * 2, PortalMaxBackoff.Ticks));
                    _portalBackoffUntilUtc = DateTime.UtcNow + _portalBackoff;
                    backoff = _portalBackoff;
                }

                TraceDeviceList("RefreshPortalDeviceCacheInBackgroundAsync", "portal fetch failed | backoffMs=" + ((long)backoff.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + " | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
            finally
            {
                lock (_portalFetchSync)
                {
                    _portalFetchInFlight = false;
                }
            }
        }
    }
}
