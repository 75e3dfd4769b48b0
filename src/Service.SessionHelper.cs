/*
 * Keeps one service-owned Session Helper process running in the interactive Windows session and
 * logs detailed diagnostics about session, lock and desktop state. StateMonitorLoopAsync ticks
 * about once a second: it calls EnsureSessionHelperRunning, clears the published broker state
 * cache at each heartbeat interval, then calls RefreshWindowsState. EnsureSessionHelperRunning
 * keeps a live tracked helper, drops an exited one, kills any untracked helper processes by image
 * name, and launches a fresh one with a duplicate of the service's own token moved into the
 * preferred interactive session, at most once every ten seconds. Shared session state (Windows
 * state, desktop, user, helper reports, active screen viewers) is read under _stateSync, while
 * helper lifecycle fields are guarded by _sessionHelperLifecycleSync, which is always taken first
 * when both are held. On service stop, TerminateAllSessionHelperProcessesForStop kills every
 * helper found by name, tracked or not.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        /// <summary>
        /// Writes one trace line that sets the caller's view of the session (sessionId, raw user,
        /// desktop, computed and published state) beside independently probed evidence (console
        /// session, shell and lock UI processes, explicit lock flag) and the service's cached
        /// state, so disagreements between them show up in a single record.
        /// </summary>
        private void LogWindowsStateSnapshot(string source, uint sessionId, string rawSessionUser, string desktop, WindowsSessionState computedState, string publishedState, string publishedUser, string extra)
        {
            try
            {
                // WTSGetActiveConsoleSessionId returns uint.MaxValue when no session is attached
                // to the physical console, so both 0 and MaxValue are treated as "no usable
                // session" below.
                uint consoleSessionId = WTSGetActiveConsoleSessionId();
                uint inspectSessionId = sessionId;
                // Falls back to the console session when the caller passed no session or session
                // 0, the services session. Example: sessionId=0 and consoleSessionId=2 gives
                // inspectSessionId=2; sessionId=0 and consoleSessionId=uint.MaxValue keeps 0.
                if ((inspectSessionId == uint.MaxValue || inspectSessionId == 0) && consoleSessionId != 0 && consoleSessionId != uint.MaxValue)
                {
                    inspectSessionId = consoleSessionId;
                }

                // These process-derived session ids are logged only, to compare with the console
                // session; they do not feed the probes below.
                uint explorerSessionId = GetPreferredSessionIdFromProcesses(
                    consoleSessionId,
                    new string[] { "explorer", "ShellExperienceHost", "StartMenuExperienceHost" }
                );

                uint lockUiSessionId = GetPreferredSessionIdFromProcesses(
                    consoleSessionId,
                    new string[] { "LogonUI", "LockApp" }
                );

                // The shell and lock UI probes run only for a real user session; for 0 or
                // uint.MaxValue the short-circuit leaves them false without calling the helpers.
                bool hasExplorerShell = inspectSessionId != 0 && inspectSessionId != uint.MaxValue && HasExplorerShellInSession(unchecked((int)inspectSessionId));
                bool hasInteractiveShell = inspectSessionId != 0 && inspectSessionId != uint.MaxValue && HasInteractiveShellInSession(unchecked((int)inspectSessionId));
                bool hasLockUi = inspectSessionId != 0 && inspectSessionId != uint.MaxValue && HasConsoleLockUi(inspectSessionId);
                // Unlike the probes above, the explicit lock flag is looked up even when
                // inspectSessionId is 0 or uint.MaxValue.
                bool explicitLocked = GetExplicitLockStateForSession(inspectSessionId);
                bool appConnectedLocal = IsAppConnected;

                bool helperFresh;
                string helperDesktop;
                WindowsSessionState currentState;
                string currentDesktop;
                string currentSessionUser;
                uint currentSessionId;
                string viewerSummary;

                // Only cheap field copies happen under the lock, so the logged cached values are
                // consistent with each other; the slower process probes above stay outside it.
                lock (_stateSync)
                {
                    // The helper counts as fresh if it reported state within the last 10 seconds;
                    // once the lifecycle code resets _lastHelperStateUtc to DateTime.MinValue this
                    // is false.
                    helperFresh = (DateTime.UtcNow - _lastHelperStateUtc) <= TimeSpan.FromSeconds(10);
                    helperDesktop = _helperDesktop ?? string.Empty;
                    currentState = _currentWindowsState;
                    currentDesktop = _currentDesktop ?? string.Empty;
                    currentSessionUser = _currentSessionUser ?? string.Empty;
                    currentSessionId = _currentInteractiveSessionId;
                    // Each active viewer becomes "key:screen=N:host=Helper|App", joined with
                    // commas; for example "v1:screen=0:host=Helper,v2:screen=1:host=App".
                    viewerSummary = string.Join(",", _activeScreenViewers.Select(pair =>
                        pair.Key + ":screen=" + pair.Value.ScreenIndex.ToString() + ":host=" + (pair.Value.UseHelper ? "Helper" : "App")));
                }

                TraceScreenRoute(source,
                    "sessionId=" + sessionId.ToString() +
                    " | consoleSessionId=" + consoleSessionId.ToString() +
                    " | inspectSessionId=" + inspectSessionId.ToString() +
                    " | rawUser=" + rawSessionUser +
                    " | desktop=" + desktop +
                    " | computedState=" + computedState.ToString() +
                    " | publishedState=" + publishedState +
                    " | publishedUser=" + publishedUser +
                    " | helperFresh=" + helperFresh.ToString() +
                    " | helperDesktop=" + helperDesktop +
                    " | appConnected=" + appConnectedLocal.ToString() +
                    " | shellSessionId=" + explorerSessionId.ToString() +
                    " | lockUiSessionId=" + lockUiSessionId.ToString() +
                    " | hasExplorerShell=" + hasExplorerShell.ToString() +
                    " | hasInteractiveShell=" + hasInteractiveShell.ToString() +
                    " | hasLockUi=" + hasLockUi.ToString() +
                    " | explicitLocked=" + explicitLocked.ToString() +
                    " | currentState=" + currentState.ToString() +
                    " | currentDesktop=" + currentDesktop +
                    " | currentUser=" + currentSessionUser +
                    " | currentSessionId=" + currentSessionId.ToString() +
                    " | viewers=" + viewerSummary +
                    " | " + (extra ?? string.Empty)
                );
            }
            catch (Exception ex)
            {
                // Any failure while collecting or formatting is logged instead of thrown, so
                // callers can log a snapshot at any point without a try block of their own.
                TraceScreenRoute("LogWindowsStateSnapshot", "failed: " + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Summarises a pipe command without logging its contents: fields are split on the 0x1F
        /// unit separator, field 0 is reported as root and field 2 as subCommand, plus field and
        /// character counts. Example: "A\x1FB\x1FC\x1FD" gives "root=A | subCommand=C |
        /// fieldCount=4 | payloadChars=7"; null or empty input gives an empty string.
        /// </summary>
        private static string SanitizeTraceCommand(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return string.Empty;
            }

            try
            {
                string[] parts = command.Split('\u001F');
                string root = parts.Length > 0 ? (parts[0] ?? string.Empty) : string.Empty;
                // Field 1 is never reported; with fewer than three fields subCommand is empty.
                string subCommand = parts.Length > 2 ? (parts[2] ?? string.Empty) : string.Empty;
                return "root=" + root + " | subCommand=" + subCommand + " | fieldCount=" + parts.Length.ToString() + " | payloadChars=" + command.Length.ToString() + " | raw=[REDACTED_PIPE_COMMAND]";
            }
            catch
            {
                return "command-summary-failed";
            }
        }

        /// <summary>
        /// Runs until the token is cancelled; each pass first ensures the helper, then refreshes
        /// Windows state, so a refresh always follows any helper start or cleanup in the same tick.
        /// </summary>
        private async Task StateMonitorLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    EnsureSessionHelperRunning();
                    DateTime heartbeatUtc = DateTime.UtcNow;
                    // DateTime.MinValue marks "never", so the first pass always invalidates;
                    // afterwards invalidation happens at most once per
                    // SessionStateHeartbeatInterval, checked at one-second granularity.
                    if (_lastSessionStateHeartbeatUtc == DateTime.MinValue ||
                        heartbeatUtc - _lastSessionStateHeartbeatUtc >= SessionStateHeartbeatInterval)
                    {
                        _lastSessionStateHeartbeatUtc = heartbeatUtc;
                        // Invalidation is done before RefreshWindowsState in the same pass, so
                        // that refresh runs against the cleared cache.
                        InvalidatePublishedBrokerStateCache("heartbeat");
                    }
                    RefreshWindowsState("poll");
                    // Cancellation during this delay throws OperationCanceledException, which the
                    // first catch turns into a clean loop exit.
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Other errors are swallowed and retried after a second; if cancellation
                    // happens during this delay the OperationCanceledException is not caught
                    // inside this catch block and leaves the method.
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                }
            }
        }

        public string GetBrokerRegistrationUserName()
        {
            lock (_stateSync)
            {
                if (!IsLoggedInWindowsState(_currentWindowsState))
                {
                    return "Not Logged In";
                }

                string userName = _currentSessionUser ?? string.Empty;
                int slash = userName.LastIndexOf('\\');
                if (slash >= 0 && slash < userName.Length - 1)
                {
                    userName = userName.Substring(slash + 1);
                }

                userName = userName.Trim();
                return string.IsNullOrWhiteSpace(userName) ? "Unknown" : userName;
            }
        }

        /// <summary>
        /// sessionId is not used; every session gets the same window station and desktop, which is
        /// used both as lpDesktop for the launch and as the recorded launch desktop.
        /// </summary>
        private string GetDesiredSessionHelperDesktop(uint sessionId)
        {
            // Keep the persistent Session Helper on the normal interactive user
            // desktop.
            return "winsta0\\default";
        }

        /// <summary>
        /// Runs once per monitor tick under _sessionHelperLifecycleSync, so checks and starts never
        /// overlap. Order matters: a tracked, running helper wins; an exited one is cleared;
        /// untracked helpers are then killed; with no usable session or within ten seconds of the
        /// last attempt nothing starts; otherwise a new helper is launched and tracked.
        /// </summary>
        private void EnsureSessionHelperRunning()
        {
            lock (_sessionHelperLifecycleSync)
            {
                DateTime nowUtc = DateTime.UtcNow;
                bool hasActiveScreenViewers;
                // _stateSync is nested inside the lifecycle lock; other code taking both must use
                // the same order to avoid deadlock.
                lock (_stateSync)
                {
                    hasActiveScreenViewers = _activeScreenViewers.Count > 0;
                }

                // uint.MaxValue from GetPreferredInteractiveSessionId means no session to launch
                // into; it is checked only after the tracked helper and the untracked sweep are
                // handled.
                uint desiredSessionId = GetPreferredInteractiveSessionId();

                if (_sessionHelperProcess != null)
                {
                    // Each Process property is read in its own try block, because Id, SessionId
                    // and HasExited can throw for an inaccessible or disposed process; 0 and -1
                    // mark values that could not be read.
                    int trackedPidForLog = 0;
                    int trackedSessionId = -1;
                    bool hasExited = false;
                    bool liveStatusAvailable = false;

                    try
                    {
                        trackedPidForLog = _sessionHelperProcess.Id;
                    }
                    catch
                    {
                        trackedPidForLog = 0;
                    }

                    try
                    {
                        trackedSessionId = _sessionHelperProcess.SessionId;
                    }
                    catch
                    {
                        trackedSessionId = -1;
                    }

                    try
                    {
                        hasExited = _sessionHelperProcess.HasExited;
                        liveStatusAvailable = true;
                    }
                    catch (Exception statusEx)
                    {
                        // When HasExited cannot be read the helper is treated as still running,
                        // which prevents a second helper from being started next to one that may
                        // still be alive.
                        hasExited = false;
                        liveStatusAvailable = false;
                        TraceSessionHelperLifecycle(
                            "EnsureSessionHelperRunning",
                            "failed reading tracked Helper HasExited; keeping existing tracking and NOT starting another Helper | " +
                            "pid=" + trackedPidForLog.ToString() +
                            " | trackedSessionId=" + trackedSessionId.ToString() +
                            " | desiredSessionId=" + desiredSessionId.ToString() +
                            " | launchDesktop=" + (_sessionHelperLaunchDesktop ?? string.Empty) +
                            " | error=" + statusEx.GetType().FullName + ": " + statusEx.Message);
                    }

                    if (!liveStatusAvailable || !hasExited)
                    {
                        // A live tracked Helper is kept even when the interactive
                        // session id has changed.
                        if (desiredSessionId != uint.MaxValue &&
                            trackedSessionId != -1 &&
                            trackedSessionId != unchecked((int)desiredSessionId))
                        {
                            TraceScreenRoute(
                                "EnsureSessionHelperRunning",
                                "keeping existing tracked helper even though session differs | " +
                                "pid=" + trackedPidForLog.ToString() +
                                " | trackedSessionId=" + trackedSessionId.ToString() +
                                " | desiredSessionId=" + desiredSessionId.ToString() +
                                " | launchDesktop=" + (_sessionHelperLaunchDesktop ?? string.Empty) +
                                " | hasActiveScreenViewers=" + hasActiveScreenViewers.ToString() +
                                " | windowsState=" + _currentWindowsState.ToString() +
                                " | desktop=" + _currentDesktop);

                            TraceSessionHelperLifecycle(
                                "EnsureSessionHelperRunning",
                                "keeping existing tracked helper even though session differs; NOT killing and NOT starting another Helper | " +
                                "pid=" + trackedPidForLog.ToString() +
                                " | trackedSessionId=" + trackedSessionId.ToString() +
                                " | desiredSessionId=" + desiredSessionId.ToString() +
                                " | launchDesktop=" + (_sessionHelperLaunchDesktop ?? string.Empty));
                        }
                        // Returning here also skips the untracked-helper sweep, so extra helper
                        // processes are only killed while no helper is tracked.
                        return;
                    }

                    TraceScreenRoute(
                        "EnsureSessionHelperRunning",
                        "tracked helper has exited; clearing tracked process | " +
                        "pid=" + trackedPidForLog.ToString() +
                        " | trackedSessionId=" + trackedSessionId.ToString() +
                        " | lastStartedPid=" + _lastSessionHelperStartedPid.ToString() +
                        " | lastSessionId=" + _lastSessionHelperStartedSessionId.ToString() +
                        " | lastDesktop=" + (_lastSessionHelperStartedDesktop ?? string.Empty));

                    TraceSessionHelperLifecycle(
                        "EnsureSessionHelperRunning",
                        "tracked helper has exited; clearing tracked process | " +
                        "pid=" + trackedPidForLog.ToString() +
                        " | trackedSessionId=" + trackedSessionId.ToString() +
                        " | desiredSessionId=" + desiredSessionId.ToString() +
                        " | lastStartedPid=" + _lastSessionHelperStartedPid.ToString() +
                        " | lastSessionId=" + _lastSessionHelperStartedSessionId.ToString() +
                        " | lastDesktop=" + (_lastSessionHelperStartedDesktop ?? string.Empty));

                    try
                    {
                        // The process has already exited; Dispose only releases the managed
                        // handle, and any error is ignored because the reference is dropped on the
                        // next line anyway.
                        _sessionHelperProcess.Dispose();
                    }
                    catch { }

                    _sessionHelperProcess = null;
                    _sessionHelperLaunchDesktop = string.Empty;

                    // Clearing the helper's reported desktop and timestamp makes helperFresh false
                    // and the helper desktop empty until a new helper reports in.
                    lock (_stateSync)
                    {
                        _helperDesktop = string.Empty;
                        _lastHelperStateUtc = DateTime.MinValue;
                    }
                }

                // Adoption is disabled: untracked Helper candidates are terminated so
                // that a fresh service-owned Helper is started.
                Process adoptedHelper = TryAdoptExistingSessionHelperProcess(desiredSessionId);
                if (adoptedHelper != null)
                {
                    _sessionHelperProcess = adoptedHelper;

                    int adoptedPid = 0;
                    int adoptedSessionId = -1;
                    try { adoptedPid = adoptedHelper.Id; } catch { adoptedPid = 0; }
                    try { adoptedSessionId = adoptedHelper.SessionId; } catch { adoptedSessionId = -1; }

                    _lastSessionHelperStartedPid = adoptedPid;
                    _lastSessionHelperStartedSessionId = adoptedSessionId >= 0 ? unchecked((uint)adoptedSessionId) : uint.MaxValue;
                    _sessionHelperLaunchDesktop = GetDesiredSessionHelperDesktop(desiredSessionId);
                    _lastSessionHelperStartedDesktop = _sessionHelperLaunchDesktop;
                    _lastSessionHelperStartedUtc = DateTime.MinValue;
                    WireSessionHelperProcessExitLogging(adoptedHelper, "adopted-existing-helper");

                    TraceScreenRoute(
                        "EnsureSessionHelperRunning",
                        "adopted existing helper | pid=" + _lastSessionHelperStartedPid.ToString() +
                        " | sessionId=" + _lastSessionHelperStartedSessionId.ToString() +
                        " | desiredSessionId=" + desiredSessionId.ToString() +
                        " | desktop=" + _sessionHelperLaunchDesktop +
                        " | hasActiveScreenViewers=" + hasActiveScreenViewers.ToString());

                    TraceSessionHelperLifecycle(
                        "EnsureSessionHelperRunning",
                        "adopted existing helper | pid=" + _lastSessionHelperStartedPid.ToString() +
                        " | sessionId=" + _lastSessionHelperStartedSessionId.ToString() +
                        " | desiredSessionId=" + desiredSessionId.ToString() +
                        " | desktop=" + _sessionHelperLaunchDesktop +
                        " | hasActiveScreenViewers=" + hasActiveScreenViewers.ToString());

                    return;
                }

                // With no usable session, the sweep has already killed untracked helpers but
                // nothing replaces them until a later tick finds a valid session.
                if (desiredSessionId == uint.MaxValue)
                {
                    TraceScreenRoute(
                        "EnsureSessionHelperRunning",
                        "preferred interactive session invalid and no existing helper to adopt; not starting helper | hasActiveScreenViewers=" + hasActiveScreenViewers.ToString() +
                        " | windowsState=" + _currentWindowsState.ToString() +
                        " | desktop=" + _currentDesktop);

                    TraceSessionHelperLifecycle(
                        "EnsureSessionHelperRunning",
                        "preferred interactive session invalid and no existing helper to adopt; not starting helper | hasActiveScreenViewers=" + hasActiveScreenViewers.ToString() +
                        " | windowsState=" + _currentWindowsState.ToString() +
                        " | desktop=" + _currentDesktop);

                    return;
                }

                // Throttles starts to one attempt per 10 seconds, counting failed attempts too.
                // Example: last attempt at 12:00:00 and now 12:00:04 gives 4000 ms, so this tick
                // returns and the next attempt can happen from 12:00:10.
                if ((nowUtc - _lastSessionHelperStartAttemptUtc).TotalMilliseconds < 10000)
                {
                    TraceScreenRoute(
                        "EnsureSessionHelperRunning",
                        "helper start throttled | desiredSessionId=" + desiredSessionId.ToString() +
                        " | millisecondsSinceLastStart=" + (nowUtc - _lastSessionHelperStartAttemptUtc).TotalMilliseconds.ToString("0") +
                        " | hasActiveScreenViewers=" + hasActiveScreenViewers.ToString());

                    TraceSessionHelperLifecycle(
                        "EnsureSessionHelperRunning",
                        "helper start throttled | desiredSessionId=" + desiredSessionId.ToString() +
                        " | millisecondsSinceLastStart=" + (nowUtc - _lastSessionHelperStartAttemptUtc).TotalMilliseconds.ToString("0") +
                        " | hasActiveScreenViewers=" + hasActiveScreenViewers.ToString());

                    return;
                }

                // The attempt is stamped before any step that can fail, so a missing exe, token
                // failure or CreateProcessAsUser error is retried at most every 10 seconds.
                _lastSessionHelperStartAttemptUtc = nowUtc;

                IntPtr primaryToken = IntPtr.Zero;
                PROCESS_INFORMATION pinfo = default(PROCESS_INFORMATION);

                try
                {
                    // The helper image path is fixed; if the file is missing the method returns
                    // and checks again on a later, throttled tick.
                    const string helperExePath = @"C:\Program Files\RemoteViewer\RemoteViewerHelper.exe";
                    if (!File.Exists(helperExePath))
                    {
                        TraceScreenRoute("EnsureSessionHelperRunning", "helper exe missing | path=" + helperExePath);
                        TraceSessionHelperLifecycle("EnsureSessionHelperRunning", "helper exe missing | path=" + helperExePath);
                        return;
                    }

                    // The new helper runs under the service's own account: its token is duplicated
                    // as a primary token because CreateProcessAsUser needs a primary token, not
                    // the impersonation-style handle of the identity.
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        if (identity == null || identity.Token == IntPtr.Zero)
                        {
                            TraceScreenRoute("EnsureSessionHelperRunning", "current Windows identity/token unavailable");
                            TraceSessionHelperLifecycle("EnsureSessionHelperRunning", "current Windows identity/token unavailable");
                            return;
                        }

                        if (!DuplicateTokenEx(identity.Token, TOKEN_ALL_ACCESS, IntPtr.Zero, (int)SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, (int)TOKEN_TYPE.TokenPrimary, out primaryToken))
                        {
                            TraceScreenRoute("EnsureSessionHelperRunning", "DuplicateTokenEx failed | error=" + Marshal.GetLastWin32Error().ToString());
                            TraceSessionHelperLifecycle("EnsureSessionHelperRunning", "DuplicateTokenEx failed | error=" + Marshal.GetLastWin32Error().ToString());
                            return;
                        }
                    }

                    uint targetSessionId = desiredSessionId;
                    // Retargeting the token's session id moves the child into the user's session;
                    // Windows requires SeTcbPrivilege for this, so it fails for a service that
                    // does not run with that privilege.
                    if (!SetTokenInformation(primaryToken, TOKEN_INFORMATION_CLASS.TokenSessionId, ref targetSessionId, Marshal.SizeOf(typeof(uint))))
                    {
                        TraceScreenRoute("EnsureSessionHelperRunning", "SetTokenInformation TokenSessionId failed | sessionId=" + targetSessionId.ToString() + " | error=" + Marshal.GetLastWin32Error().ToString());
                        TraceSessionHelperLifecycle("EnsureSessionHelperRunning", "SetTokenInformation TokenSessionId failed | sessionId=" + targetSessionId.ToString() + " | error=" + Marshal.GetLastWin32Error().ToString());
                        return;
                    }

                    string desktop = GetDesiredSessionHelperDesktop(desiredSessionId);
                    // cb must hold the structure size for CreateProcessAsUser to accept it, and
                    // lpDesktop places the helper on the named station and desktop in the target
                    // session.
                    STARTUPINFO si = new STARTUPINFO();
                    si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                    si.lpDesktop = desktop;

                    TraceScreenRoute("EnsureSessionHelperRunning", "starting helper | sessionId=" + targetSessionId.ToString() + " | desktop=" + desktop + " | hasActiveScreenViewers=" + hasActiveScreenViewers.ToString() + " | windowsState=" + _currentWindowsState.ToString() + " | currentDesktop=" + _currentDesktop);
                    TraceSessionHelperLifecycle("EnsureSessionHelperRunning", "starting helper via CreateProcessAsUser | sessionId=" + targetSessionId.ToString() + " | desktop=" + desktop + " | hasActiveScreenViewers=" + hasActiveScreenViewers.ToString() + " | windowsState=" + _currentWindowsState.ToString() + " | currentDesktop=" + _currentDesktop + " | path=" + helperExePath);

                    // The quoted exe path is passed as the command line with no application name,
                    // handles are not inherited, a null environment block means the helper
                    // inherits the service's environment, and the working directory is the exe's
                    // folder.
                    if (!CreateProcessAsUser(
                        primaryToken,
                        null,
                        string.Format("\"{0}\"", helperExePath),
                        IntPtr.Zero,
                        IntPtr.Zero,
                        false,
                        CREATE_UNICODE_ENVIRONMENT,
                        IntPtr.Zero,
                        Path.GetDirectoryName(helperExePath),
                        ref si,
                        out pinfo))
                    {
                        TraceScreenRoute("EnsureSessionHelperRunning", "CreateProcessAsUser failed | sessionId=" + targetSessionId.ToString() + " | desktop=" + desktop + " | error=" + Marshal.GetLastWin32Error().ToString());
                        TraceSessionHelperLifecycle("EnsureSessionHelperRunning", "CreateProcessAsUser failed | sessionId=" + targetSessionId.ToString() + " | desktop=" + desktop + " | error=" + Marshal.GetLastWin32Error().ToString());
                        return;
                    }

                    // GetProcessById opens its own handle; if the helper has already exited it
                    // throws, the catch below logs it, nothing is tracked and a later tick starts
                    // again after the throttle.
                    _sessionHelperProcess = Process.GetProcessById((int)pinfo.dwProcessId);
                    _sessionHelperLaunchDesktop = desktop;
                    _lastSessionHelperStartedPid = unchecked((int)pinfo.dwProcessId);
                    _lastSessionHelperStartedSessionId = targetSessionId;
                    _lastSessionHelperStartedDesktop = desktop;
                    _lastSessionHelperStartedUtc = DateTime.UtcNow;
                    // Exit logging is attached to the tracked Process object, which is what the
                    // HasExited checks on later ticks read.
                    WireSessionHelperProcessExitLogging(_sessionHelperProcess, "started-by-service");
                    TraceScreenRoute("EnsureSessionHelperRunning", "started helper | pid=" + pinfo.dwProcessId.ToString() + " | sessionId=" + targetSessionId.ToString() + " | desktop=" + desktop + " | hasActiveScreenViewers=" + hasActiveScreenViewers.ToString() + " | windowsState=" + _currentWindowsState.ToString() + " | currentDesktop=" + _currentDesktop);
                    TraceSessionHelperLifecycle("EnsureSessionHelperRunning", "started helper | pid=" + pinfo.dwProcessId.ToString() + " | sessionId=" + targetSessionId.ToString() + " | desktop=" + desktop + " | hasActiveScreenViewers=" + hasActiveScreenViewers.ToString() + " | windowsState=" + _currentWindowsState.ToString() + " | currentDesktop=" + _currentDesktop);
                }
                catch (Exception ex)
                {
                    TraceScreenRoute("EnsureSessionHelperRunning", "failed | error=" + ex.GetType().FullName + ": " + ex.Message);
                    TraceSessionHelperLifecycle("EnsureSessionHelperRunning", "failed | error=" + ex.GetType().FullName + ": " + ex.Message);
                }
                finally
                {
                    // Runs on every path, including the early returns above, so the token and the
                    // thread and process handles from CreateProcessAsUser are always released;
                    // closing them does not end the helper.
                    if (pinfo.hProcess != IntPtr.Zero)
                    {
                        try { CloseHandle(pinfo.hProcess); } catch { }
                    }

                    if (pinfo.hThread != IntPtr.Zero)
                    {
                        try { CloseHandle(pinfo.hThread); } catch { }
                    }

                    if (primaryToken != IntPtr.Zero)
                    {
                        try { CloseHandle(primaryToken); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Used at service stop: kills every process with the helper's image name in all sessions,
        /// not only the tracked one, and logs found, terminated and failed counts.
        /// </summary>
        private void TerminateAllSessionHelperProcessesForStop()
        {
            Process[] helperProcesses = null;

            try
            {
                helperProcesses = Process.GetProcessesByName("RemoteViewerHelper");
            }
            catch (Exception ex)
            {
                TraceSessionHelperLifecycle(
                    "TerminateAllSessionHelperProcessesForStop",
                    "failed enumerating Helper processes during Service stop | error=" +
                    ex.GetType().FullName + ": " + ex.Message);

                return;
            }

            // An empty result is logged as a separate outcome so the stop log always shows whether
            // any helper existed.
            if (helperProcesses == null || helperProcesses.Length == 0)
            {
                TraceSessionHelperLifecycle(
                    "TerminateAllSessionHelperProcessesForStop",
                    "no Helper processes present at Service stop | proofBoundary=service-onstop-helper-sweep-none");

                return;
            }

            int terminatedCount = 0;
            int failedCount = 0;

            foreach (Process helperProcess in helperProcesses)
            {
                int pid = 0;
                int sessionId = -1;

                try
                {
                    pid = helperProcess.Id;
                }
                catch
                {
                    pid = 0;
                }

                try
                {
                    sessionId = helperProcess.SessionId;
                }
                catch
                {
                    sessionId = -1;
                }

                try
                {
                    // A process that had already exited, or whose Kill call did not throw, counts
                    // as terminated; the WaitForExit result is not checked, so a process still
                    // exiting after 3 seconds is counted too.
                    if (!helperProcess.HasExited)
                    {
                        helperProcess.Kill();
                        helperProcess.WaitForExit(3000);
                    }

                    terminatedCount++;
                }
                catch (Exception ex)
                {
                    failedCount++;

                    TraceSessionHelperLifecycle(
                        "TerminateAllSessionHelperProcessesForStop",
                        "failed terminating Helper during Service stop | pid=" +
                        pid.ToString(CultureInfo.InvariantCulture) +
                        " | sessionId=" +
                        sessionId.ToString(CultureInfo.InvariantCulture) +
                        " | error=" +
                        ex.GetType().FullName + ": " + ex.Message);
                }
                finally
                {
                    try
                    {
                        // Every Process object from the enumeration is disposed, whether or not
                        // killing it succeeded.
                        helperProcess.Dispose();
                    }
                    catch
                    {
                    }
                }
            }

            TraceSessionHelperLifecycle(
                "TerminateAllSessionHelperProcessesForStop",
                "Helper sweep complete at Service stop | found=" +
                helperProcesses.Length.ToString(CultureInfo.InvariantCulture) +
                " | terminated=" +
                terminatedCount.ToString(CultureInfo.InvariantCulture) +
                " | failed=" +
                failedCount.ToString(CultureInfo.InvariantCulture) +
                " | includesUntrackedHelpers=true | proofBoundary=service-onstop-helper-sweep-complete");
        }

        /// <summary>
        /// Called only when no live helper is tracked, under the lifecycle lock, so every process
        /// with the helper's image name in any session is killed here; desiredSessionId is only
        /// written to the log.
        /// </summary>
        private Process TryAdoptExistingSessionHelperProcess(uint desiredSessionId)
        {
            // Adoption is disabled: every untracked Helper candidate is terminated
            // and no process is ever returned.
            try
            {
                Process[] existingHelpers = Process.GetProcessesByName("RemoteViewerHelper");
                TraceSessionHelperLifecycle(
                    "TryAdoptExistingSessionHelperProcess",
                    "Helper adoption disabled; terminating untracked Helper candidates so Service starts a fresh SYSTEM Helper | count=" +
                    (existingHelpers == null ? 0 : existingHelpers.Length).ToString() +
                    " | desiredSessionId=" + desiredSessionId.ToString() +
                    " | proofBoundary=service-helper-adoption-disabled-fresh-system-helper-required");

                if (existingHelpers != null)
                {
                    foreach (Process helperProcess in existingHelpers)
                    {
                        int pid = 0;
                        int sessionId = -1;
                        try { pid = helperProcess.Id; } catch { }
                        try { sessionId = helperProcess.SessionId; } catch { }

                        try
                        {
                            TraceSessionHelperLifecycle(
                                "TryAdoptExistingSessionHelperProcess",
                                "terminating untracked Helper candidate before fresh service-owned Helper start | pid=" + pid.ToString() +
                                " | sessionId=" + sessionId.ToString() +
                                " | desiredSessionId=" + desiredSessionId.ToString() +
                                " | proofBoundary=service-helper-untracked-candidate-terminated");
                            // Kill is not followed by a wait, so the old helper may still be
                            // exiting when the new one is launched in the same call.
                            helperProcess.Kill();
                            // Resetting the attempt time to DateTime.MinValue lifts the 10-second
                            // throttle, so the replacement helper can start in this same call
                            // rather than up to 10 seconds later.
                            _lastSessionHelperStartAttemptUtc = DateTime.MinValue;
                        }
                        catch (Exception killEx)
                        {
                            TraceSessionHelperLifecycle(
                                "TryAdoptExistingSessionHelperProcess",
                                "failed terminating untracked Helper candidate | pid=" + pid.ToString() +
                                " | sessionId=" + sessionId.ToString() +
                                " | error=" + killEx.GetType().FullName + ": " + killEx.Message);
                        }
                        finally
                        {
                            try { helperProcess.Dispose(); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If enumeration fails, no helper is killed and the caller goes on to its normal
                // start path.
                TraceSessionHelperLifecycle(
                    "TryAdoptExistingSessionHelperProcess",
                    "failed enumerating Helper candidates; adoption remains disabled | desiredSessionId=" + desiredSessionId.ToString() +
                    " | error=" + ex.GetType().FullName + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Only an exact, case-insensitive "Logged In" publishes the user: "logged in" passes,
        /// while "Logged In (Locked)" or an empty string does not.
        /// </summary>
        private bool ShouldPublishSessionUser(string publishedState)
        {
            return string.Equals(publishedState, "Logged In", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null and whitespace become an empty name, which matches neither secure desktop name, so
        /// the result is false.
        /// </summary>
        private static bool IsSecureInteractiveDesktop(string desktop)
        {
            string actual = (desktop ?? string.Empty).Trim();
            return string.Equals(actual, "Winlogon", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(actual, "LockApp", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDefaultInteractiveDesktop(string desktop)
        {
            string actual = (desktop ?? string.Empty).Trim();
            return string.Equals(actual, "Default", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks run in priority order: an active force window, then a secure desktop, then any
        /// other named non-Default desktop, and only for "Default" or an empty desktop does the
        /// Windows session state decide. Example: desktop "Default" with no force window returns
        /// IsStateUsingSessionHelper(state).
        /// </summary>
        private bool ShouldUseSessionHelperForScreensCore(WindowsSessionState state, string desktop, DateTime utcNow)
        {
            // DateTime.MinValue means no force window is set; otherwise the helper is used until
            // that UTC time passes, whatever the desktop or state.
            if (_forceSessionHelperUntilUtc != DateTime.MinValue && utcNow < _forceSessionHelperUntilUtc)
            {
                return true;
            }

            // The desktop name decides the capture target: on Winlogon or LockApp
            // the Session Helper is used.
            string actualDesktop = (desktop ?? string.Empty).Trim();

            if (IsSecureInteractiveDesktop(actualDesktop))
            {
                return true;
            }

            // Any other non-Default interactive desktop also uses the Session Helper.
            if (!string.IsNullOrWhiteSpace(actualDesktop) && !IsDefaultInteractiveDesktop(actualDesktop))
            {
                return true;
            }

            return IsStateUsingSessionHelper(state);
        }

    }
}
