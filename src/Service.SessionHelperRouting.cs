/*
 * Routes a remote technician's screen viewing and input between a per-session helper process and
 * the app host, and picks which Windows session that work should target. Ordered helper commands
 * all pass through one send lock with a bounded wait and per-attempt retries. Each send records
 * success or failure in state shared with the helper lifecycle code. MouseMove is diverted to a
 * latest-wins path, while click, key and text input try a dedicated realtime input pipe first.
 * Session choice falls back step by step from interactive shell processes, through WTS session
 * state, to the console session. Per-technician viewer entries (host, screen index, last start)
 * and the last ReceiverCapabilities payload live in dictionaries guarded by _stateSync, so every
 * read and write of them takes that lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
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
        /// Thread-safe wrapper for helper pipe commands.
        /// The real send path is centralized in SendSessionHelperCommandSerializedAsync, so
        /// every caller follows the same lock/timeout/failure-streak contract.
        /// </summary>
        public async Task SendPipeCommandToSessionHelperWithRetryAsync(
            string command,
            CancellationToken ct,
            int attempts = 20,
            int delayMs = 250)
        {
            // MouseMove is a high-rate cursor stream. Coalesce MouseMove into the newest
            // command, while MouseDown/Up/Wheel/Key/Text remain fully ordered and reliable.
            if (IsSessionHelperMouseMoveCommand(command))
            {
                // Returns right after the latest-wins send, so a MouseMove coming through this
                // wrapper never takes the ordered send lock and ignores the attempts and delay
                // passed in.
                await SendLatestSessionHelperMouseMoveAsync(command, ct).ConfigureAwait(false);
                return;
            }

            // Attempts and delay are floored at 1, so attempts = 0 still makes one send and
            // delayMs = 0 still pauses between retries; the connect timeout is fixed at 3000 ms
            // and success traces stay on.
            await SendSessionHelperCommandSerializedAsync(
                command,
                ct,
                Math.Max(1, attempts),
                Math.Max(1, delayMs),
                3000,
                false).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared path for ordered helper commands. Callers must not call SendRawNamedPipeCommandAsync
        /// directly, otherwise multiple Helper pipe connections can stack up again.
        /// </summary>
        private async Task SendSessionHelperCommandSerializedAsync(
            string command,
            CancellationToken ct,
            int attempts,
            int delayMs,
            int connectTimeoutMs,
            bool suppressSuccessTrace)
        {
            // MouseMove may still arrive here from other callers; it is sent the same way but
            // skips every trace and never marks the helper unhealthy, so a cursor stream cannot
            // flood the logs or the failure streak.
            bool isMouseMoveCommand = IsSessionHelperMouseMoveCommand(command);
            var lockWaitStopwatch = Stopwatch.StartNew();
            // Bounded wait: if another send holds the lock past
            // SessionHelperPipeSendLockTimeoutMs, this command is dropped instead of queuing
            // behind it.
            bool lockTaken = await _sessionHelperPipeSendLock
                .WaitAsync(SessionHelperPipeSendLockTimeoutMs, ct)
                .ConfigureAwait(false);
            lockWaitStopwatch.Stop();

            // The lock was not granted, so the method returns before the try block; the finally
            // that releases the lock therefore only runs for a caller that actually owns it.
            if (!lockTaken)
            {
                // Do not throw here. Releasing the caller and recording the bounded timeout
                // keeps the lifecycle valid.
                if (!isMouseMoveCommand)
                {
                    string lockTrace =
                        "helper pipe send abandoned; send lock was not released within timeout | lockWaitMs=" +
                        lockWaitStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) +
                        " | lockTimeoutMs=" + SessionHelperPipeSendLockTimeoutMs.ToString(CultureInfo.InvariantCulture) +
                        " | command=" + SanitizeTraceCommand(command);

                    TraceScreenRoute("SendSessionHelperCommandSerializedAsync", lockTrace);
                    TraceSessionHelperLifecycle("SendSessionHelperCommandSerializedAsync", lockTrace);
                    // A lock held too long is reported to the lifecycle code as an unhealthy
                    // helper, together with the measured wait and the sanitized command.
                    MarkSessionHelperUnhealthy(
                        "helper-pipe-send-lock-timeout lockWaitMs=" +
                        lockWaitStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) +
                        " command=" + SanitizeTraceCommand(command),
                        null);
                }
                return;
            }

            // A wait of 250 ms or more that still got the lock is only traced as slow; the send
            // goes ahead normally.
            if (!isMouseMoveCommand && lockWaitStopwatch.ElapsedMilliseconds >= SlowSessionHelperPipeStageTraceMs)
            {
                TraceSessionHelperLifecycle(
                    "SendSessionHelperCommandSerializedAsync",
                    "helper pipe send lock wait was slow | lockWaitMs=" +
                    lockWaitStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) +
                    " | command=" + SanitizeTraceCommand(command) +
                    " | proofBoundary=service-helper-pipe-send-lock-wait-observed");
            }
            try
            {
                Exception lastError = null;
                // Worked example with the wrapper defaults: 20 attempts and a 250 ms delay give up
                // to 20 connect tries of up to 3000 ms each plus 19 pauses, about 4.75 s of pause
                // in total.
                int normalizedAttempts = Math.Max(1, attempts);

                // The loop also stops before the next attempt if the token was cancelled in the
                // meantime, without sending again.
                for (int attempt = 0; attempt < normalizedAttempts && !ct.IsCancellationRequested; attempt++)
                {
                    DateTime attemptStartedUtc = DateTime.UtcNow;
                    try
                    {
                        var ensureStopwatch = Stopwatch.StartNew();
                        // Runs on every attempt while the send lock is held, so a helper restarted
                        // after a failure is found by the next try, but a slow start also delays
                        // every command waiting on the lock.
                        EnsureSessionHelperRunning();
                        ensureStopwatch.Stop();

                        if (!isMouseMoveCommand && ensureStopwatch.ElapsedMilliseconds >= SlowSessionHelperPipeStageTraceMs)
                        {
                            TraceSessionHelperLifecycle(
                                "SendSessionHelperCommandSerializedAsync",
                                "EnsureSessionHelperRunning was slow while holding the helper pipe send lock | ensureHelperMs=" +
                                ensureStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) +
                                " | command=" + SanitizeTraceCommand(command) +
                                " | proofBoundary=service-helper-pipe-ensure-helper-stage-observed");
                        }

                        // The per-attempt trace carries the lock wait and ensure timings, so a
                        // slow stage can be read next to the try it delayed.
                        if (!isMouseMoveCommand)
                        {
                            TraceSessionHelperLifecycle(
                                "SendSessionHelperCommandSerializedAsync",
                                "helper pipe send attempt | attempt=" + (attempt + 1).ToString() +
                                " | attempts=" + normalizedAttempts.ToString() +
                                " | connectTimeoutMs=" + connectTimeoutMs.ToString() +
                                " | writeTimeoutMs=" + DefaultNamedPipeWriteTimeoutMs.ToString(CultureInfo.InvariantCulture) +
                                " | lockWaitMs=" + lockWaitStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) +
                                " | ensureHelperMs=" + ensureStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) +
                                " | command=" + SanitizeTraceCommand(command));
                        }

                        // Each attempt opens a fresh connection to the RemoteViewer.Helper pipe;
                        // holding the lock here keeps this path to one such connection at a time.
                        await SendRawNamedPipeCommandAsync(
                            SessionHelperPipeName,
                            command,
                            ct,
                            connectTimeoutMs).ConfigureAwait(false);

                        // Success clears the failure streak and stamps the last success time under
                        // the lifecycle lock shared with the helper health tracking.
                        lock (_sessionHelperLifecycleSync)
                        {
                            _lastSessionHelperPipeSuccessUtc = DateTime.UtcNow;
                            _sessionHelperPipeFailureStreak = 0;
                        }

                        // suppressSuccessTrace lets busy callers skip the two success traces;
                        // failure and cancellation traces are written regardless of it.
                        if (!suppressSuccessTrace && !isMouseMoveCommand)
                        {
                            TraceScreenRoute(
                                "SendSessionHelperCommandSerializedAsync",
                                "helper pipe send success | attempt=" + (attempt + 1).ToString() +
                                " | attempts=" + normalizedAttempts.ToString() +
                                " | elapsedMs=" + (DateTime.UtcNow - attemptStartedUtc).TotalMilliseconds.ToString("0") +
                                " | connectTimeoutMs=" + connectTimeoutMs.ToString() +
                                " | command=" + SanitizeTraceCommand(command));

                            TraceSessionHelperLifecycle(
                                "SendSessionHelperCommandSerializedAsync",
                                "helper pipe send success | attempt=" + (attempt + 1).ToString() +
                                " | attempts=" + normalizedAttempts.ToString() +
                                " | elapsedMs=" + (DateTime.UtcNow - attemptStartedUtc).TotalMilliseconds.ToString("0") +
                                " | connectTimeoutMs=" + connectTimeoutMs.ToString() +
                                " | command=" + SanitizeTraceCommand(command));
                        }

                        // The first success ends the method, so later attempts never run.
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation during an attempt is neither retried nor counted as a
                        // failure; the method returns quietly after tracing it.
                        if (!isMouseMoveCommand)
                        {
                            TraceScreenRoute(
                                "SendSessionHelperCommandSerializedAsync",
                                "helper pipe send cancelled | attempt=" + (attempt + 1).ToString() +
                                " | attempts=" + normalizedAttempts.ToString() +
                                " | elapsedMs=" + (DateTime.UtcNow - attemptStartedUtc).TotalMilliseconds.ToString("0") +
                                " | command=" + SanitizeTraceCommand(command));

                            TraceSessionHelperLifecycle(
                                "SendSessionHelperCommandSerializedAsync",
                                "helper pipe send cancelled | attempt=" + (attempt + 1).ToString() +
                                " | attempts=" + normalizedAttempts.ToString() +
                                " | elapsedMs=" + (DateTime.UtcNow - attemptStartedUtc).TotalMilliseconds.ToString("0") +
                                " | command=" + SanitizeTraceCommand(command));
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other error is kept for the final summary and, for ordered commands,
                        // marks the helper unhealthy once per failed attempt, so 3 failures make 3
                        // reports.
                        lastError = ex;
                        if (!isMouseMoveCommand)
                        {
                            TraceSessionHelperLifecycle(
                                "SendSessionHelperCommandSerializedAsync",
                                "helper pipe send failed | attempt=" + (attempt + 1).ToString() +
                                " | attempts=" + normalizedAttempts.ToString() +
                                " | elapsedMs=" + (DateTime.UtcNow - attemptStartedUtc).TotalMilliseconds.ToString("0") +
                                " | connectTimeoutMs=" + connectTimeoutMs.ToString() +
                                " | command=" + SanitizeTraceCommand(command) +
                                " | error=" + ex.GetType().FullName + ": " + ex.Message);

                            MarkSessionHelperUnhealthy(
                                "helper-pipe-send-failed attempt=" + (attempt + 1).ToString() +
                                " attempts=" + normalizedAttempts.ToString() +
                                " elapsedMs=" + (DateTime.UtcNow - attemptStartedUtc).TotalMilliseconds.ToString("0") +
                                " connectTimeoutMs=" + connectTimeoutMs.ToString() +
                                " command=" + SanitizeTraceCommand(command),
                                ex);
                        }

                        // No pause follows the last attempt; the loop ends right away and goes to
                        // the summary.
                        if (attempt >= normalizedAttempts - 1)
                            break;

                        try
                        {
                            // Cancellation during the pause also returns quietly, without the
                            // after-retries summary trace.
                            await Task.Delay(Math.Max(1, delayMs), ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                    }
                }

                // The summary fires when all attempts failed, and also when cancellation stopped
                // the loop between attempts after at least one failure.
                if (lastError != null && !isMouseMoveCommand)
                {
                    TraceScreenRoute(
                        "SendSessionHelperCommandSerializedAsync",
                        "helper pipe send failed after retries | attempts=" + normalizedAttempts.ToString() +
                        " | connectTimeoutMs=" + connectTimeoutMs.ToString() +
                        " | error=" + lastError.GetType().FullName + ": " + lastError.Message +
                        " | command=" + SanitizeTraceCommand(command));

                    TraceSessionHelperLifecycle(
                        "SendSessionHelperCommandSerializedAsync",
                        "helper pipe send failed after retries | attempts=" + normalizedAttempts.ToString() +
                        " | connectTimeoutMs=" + connectTimeoutMs.ToString() +
                        " | error=" + lastError.GetType().FullName + ": " + lastError.Message +
                        " | command=" + SanitizeTraceCommand(command));
                }
            }
            finally
            {
                // Only reached by a caller that won the wait, so each Release matches exactly one
                // granted wait.
                _sessionHelperPipeSendLock.Release();
            }
        }


        /// <summary>
        /// A session counts as logged in when GetSessionUser returns any non-blank name for it.
        /// </summary>
        private bool HasLoggedInUserSession(int sessionId)
        {
            return !String.IsNullOrWhiteSpace(GetSessionUser(sessionId));
        }

        /// <summary>
        /// Returns UInt32.MaxValue when none of the named processes run anywhere; otherwise the
        /// preferred session if one of them runs there, else the first id
        /// EnumerateSessionIdsForProcesses returned.
        /// </summary>
        private uint GetPreferredSessionIdFromProcesses(uint preferredSessionId, params string[] processNames)
        {
            List<uint> sessionIds = EnumerateSessionIdsForProcesses(processNames);
            if (sessionIds.Count == 0)
                return UInt32.MaxValue;

            foreach (uint sessionId in sessionIds)
            {
                // Example: ids [2, 3] with preferred 3 give 3; preferred 5, 0 or UInt32.MaxValue
                // give 2, because 0 and MaxValue are never honoured as a preference.
                if (preferredSessionId > 0 && preferredSessionId != UInt32.MaxValue && sessionId == preferredSessionId)
                    return sessionId;
            }

            return sessionIds[0];
        }

        /// <summary>
        /// True when any one of the three shell processes runs in the given session.
        /// </summary>
        private bool HasInteractiveShellInSession(int sessionId)
        {
            return IsProcessRunningInSession("explorer", sessionId) ||
                   IsProcessRunningInSession("ShellExperienceHost", sessionId) ||
                   IsProcessRunningInSession("StartMenuExperienceHost", sessionId);
        }

        /// <summary>
        /// Returns UInt32.MaxValue when nothing qualifies. Order: a shell process session, an
        /// active session with a user (the console one returns at once), any active session, a
        /// LogonUI/LockApp session, a connected session with a user, any connected session, then
        /// the console id itself.
        /// </summary>
        private uint GetPreferredInteractiveSessionId()
        {
            // The physical console session only acts as a tie-break preference and as the last
            // fallback.
            uint activeConsoleSessionId = WTSGetActiveConsoleSessionId();

            // If a normal signed-in desktop is running, it must win over LogonUI/UAC
            // and other lingering process noise. Winlogon/LogonUI processes can still
            // be visible while explorer.exe moved to a newer RDP session, so interactive
            // shell processes are the strongest source of truth for a real signed-in
            // desktop worker.
            uint interactiveShellSessionId = GetPreferredSessionIdFromProcesses(
                activeConsoleSessionId,
                "explorer",
                "ShellExperienceHost",
                "StartMenuExperienceHost");
            // A shell process anywhere wins outright, even over a console session that has none.
            if (interactiveShellSessionId != UInt32.MaxValue)
                return interactiveShellSessionId;

            // Looked up before enumeration but used only after both active-session candidates, so
            // a logon or lock screen loses to any active session.
            uint winlogonSessionId = GetPreferredSessionIdFromProcesses(
                activeConsoleSessionId,
                "LogonUI",
                "LockApp");

            uint firstLoggedInSessionId = UInt32.MaxValue;
            uint firstActiveSessionId = UInt32.MaxValue;
            uint firstLoggedInConnectedSessionId = UInt32.MaxValue;
            uint firstConnectedSessionId = UInt32.MaxValue;
            IntPtr sessionInfoPtr = IntPtr.Zero;
            int count = 0;

            try
            {
                // IntPtr.Zero selects the local server and the WTS API requires reserved 0 and
                // version 1; the result is an unmanaged array of count WTS_SESSION_INFO entries.
                if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessionInfoPtr, out count) && sessionInfoPtr != IntPtr.Zero && count > 0)
                {
                    int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                    // The base address is kept as a 64-bit integer so the offsets i * dataSize
                    // work in both 32- and 64-bit processes.
                    long current = sessionInfoPtr.ToInt64();

                    for (int i = 0; i < count; i++)
                    {
                        WTS_SESSION_INFO sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure(
                            new IntPtr(current + ((long)i * dataSize)),
                            typeof(WTS_SESSION_INFO));

                        uint candidateSessionId = (uint)sessionInfo.SessionID;
                        // Session 0 is the services session and never hosts a user desktop, so it
                        // is skipped along with the invalid id.
                        if (candidateSessionId == 0 || candidateSessionId == uint.MaxValue)
                            continue;

                        bool hasLoggedInUser = HasLoggedInUserSession(sessionInfo.SessionID);

                        if (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            // Holds the first active session seen, with or without a user, and is
                            // replaced by the console session if that appears later. Example:
                            // active sessions 3 then 1 with console 1 end at 1.
                            if (firstActiveSessionId == UInt32.MaxValue || candidateSessionId == activeConsoleSessionId)
                                firstActiveSessionId = candidateSessionId;

                            if (hasLoggedInUser)
                            {
                                // The console session with a user is the best enumerated match, so
                                // it ends the scan immediately.
                                if (candidateSessionId == activeConsoleSessionId)
                                    return candidateSessionId;

                                if (firstLoggedInSessionId == UInt32.MaxValue)
                                    firstLoggedInSessionId = candidateSessionId;
                            }
                        }
                        else if (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSConnected)
                        {
                            // Connected sessions are attached but not active, so they rank below
                            // all active-session and logon-screen candidates.
                            if (firstConnectedSessionId == UInt32.MaxValue)
                                firstConnectedSessionId = candidateSessionId;

                            if (hasLoggedInUser && firstLoggedInConnectedSessionId == UInt32.MaxValue)
                                firstLoggedInConnectedSessionId = candidateSessionId;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The unmanaged buffer is freed even on an early return from the loop; an
                // enumeration error is swallowed and whatever candidates were already collected
                // are still used below.
                if (sessionInfoPtr != IntPtr.Zero)
                    WTSFreeMemory(sessionInfoPtr);
            }

            // Without an interactive shell process yet, prefer active sessions with a
            // logged-in user, then any active session, then Winlogon/LogonUI, then
            // connected sessions, and finally the active console session.
            if (firstLoggedInSessionId != UInt32.MaxValue)
                return firstLoggedInSessionId;

            if (firstActiveSessionId != UInt32.MaxValue)
                return firstActiveSessionId;

            if (winlogonSessionId != UInt32.MaxValue)
                return winlogonSessionId;

            if (firstLoggedInConnectedSessionId != UInt32.MaxValue)
                return firstLoggedInConnectedSessionId;

            if (firstConnectedSessionId != UInt32.MaxValue)
                return firstConnectedSessionId;

            // The console id is only used when it is a real user session: not 0, and not the
            // 0xFFFFFFFF that WTSGetActiveConsoleSessionId returns when no session is attached.
            if (activeConsoleSessionId != 0 && activeConsoleSessionId != uint.MaxValue)
                return activeConsoleSessionId;

            return UInt32.MaxValue;
        }

        /// <summary>
        /// Only LoggedIn and Locked get their own label; Booting, Unknown, LoginWindow and any
        /// other value all publish as Logged Out.
        /// </summary>
        private string GetPublishedWindowsStateLabel(WindowsSessionState state, uint sessionId, string sessionUser, string desktop)
        {
            switch (state)
            {
                case WindowsSessionState.LoggedIn:
                    return "Logged In";
                case WindowsSessionState.Locked:
                    return "Locked";
                case WindowsSessionState.Booting:
                case WindowsSessionState.Unknown:
                case WindowsSessionState.LoginWindow:
                default:
                    return "Logged Out";
            }
        }

        /// <summary>
        /// Locked counts as logged in, matching the Locked label above rather than Logged Out.
        /// </summary>
        private static bool IsLoggedInWindowsState(WindowsSessionState state)
        {
            return state == WindowsSessionState.LoggedIn ||
                   state == WindowsSessionState.Locked;
        }

        /// <summary>
        /// Only Booting, Unknown, LoginWindow and Locked map to the helper; LoggedIn and any other
        /// value map to the app host.
        /// </summary>
        private bool IsStateUsingSessionHelper(WindowsSessionState state)
        {
            switch (state)
            {
                case WindowsSessionState.Booting:
                case WindowsSessionState.Unknown:
                case WindowsSessionState.LoginWindow:
                case WindowsSessionState.Locked:
                    return true;
                case WindowsSessionState.LoggedIn:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads state and desktop under _stateSync so the decision sees a consistent pair; the
        /// time is taken before the lock.
        /// </summary>
        public bool ShouldUseSessionHelperForScreens()
        {
            DateTime now = DateTime.UtcNow;
            lock (_stateSync)
            {
                return ShouldUseSessionHelperForScreensCore(_currentWindowsState, _currentDesktop, now);
            }
        }

        // Screen/session ownership mapping.
        // Each technician screen viewer is tracked by TechID.
        private void RegisterActiveScreenViewer(string techId, bool useHelper)
        {
            // Blank ids are ignored, so no viewer entry is ever keyed by an empty or whitespace
            // id.
            if (String.IsNullOrWhiteSpace(techId))
                return;

            bool existed;
            bool previousUseHelper;
            int preservedScreenIndex;

            lock (_stateSync)
            {
                ActiveScreenViewer viewer;
                existed = _activeScreenViewers.TryGetValue(techId, out viewer);

                // A new viewer starts on screen 0; an existing one keeps its screen index and
                // last-start record and only has its host switched.
                if (!existed)
                {
                    viewer = new ActiveScreenViewer
                    {
                        ScreenIndex = 0,
                        UseHelper = useHelper
                    };
                    _activeScreenViewers[techId] = viewer;
                    // For a new entry the previous host is reported as App purely for the trace.
                    previousUseHelper = false;
                    preservedScreenIndex = 0;
                }
                else
                {
                    previousUseHelper = viewer.UseHelper;
                    preservedScreenIndex = Math.Max(0, viewer.ScreenIndex);
                    viewer.UseHelper = useHelper;
                }
            }

            // Traced after the lock is released, using values copied while it was held.
            TraceScreenRoute(
                "RegisterActiveScreenViewer",
                "techId=" + techId +
                " | existed=" + existed.ToString() +
                " | previousHost=" + (previousUseHelper ? "Helper" : "App") +
                " | newHost=" + (useHelper ? "Helper" : "App") +
                " | screenIndex=" + preservedScreenIndex.ToString() +
                " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot());
        }

        /// <summary>
        /// Removes the viewer and, by default, its cached ReceiverCapabilities; passing false keeps
        /// the cache for a later replay. Unknown ids only report false in the trace.
        /// </summary>
        private void UnregisterActiveScreenViewer(string techId, bool removeCachedReceiverCapabilities = true)
        {
            if (String.IsNullOrWhiteSpace(techId))
                return;

            bool removedViewer;
            bool removedCachedReceiverCapabilities = false;
            lock (_stateSync)
            {
                removedViewer = _activeScreenViewers.Remove(techId);

                // Callers may keep the cached ReceiverCapabilities so the exact last
                // receive catalogue stays available for the next RegisterActiveScreenViewer()
                // + helper/direct host replay.
                if (removeCachedReceiverCapabilities)
                    removedCachedReceiverCapabilities = _lastWebRtcReceiverCapabilitiesByTechId.Remove(techId);
            }

            // The trace shows both the requested and the actual cache removal, for example True
            // and False when nothing was cached for this id.
            TraceScreenRoute(
                "UnregisterActiveScreenViewer",
                "techId=" + techId +
                " | removedViewer=" + removedViewer.ToString() +
                " | removeCachedReceiverCapabilities=" + removeCachedReceiverCapabilities.ToString() +
                " | removedCachedReceiverCapabilities=" + removedCachedReceiverCapabilities.ToString() +
                " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId));
        }

        private void SetActiveScreenViewerScreenIndex(string techId, int screenIndex)
        {
            if (String.IsNullOrWhiteSpace(techId))
                return;

            // Negative indices clamp to 0, so -1 is stored as 0.
            int normalizedScreenIndex = Math.Max(0, screenIndex);
            lock (_stateSync)
            {
                ActiveScreenViewer viewer;
                if (!_activeScreenViewers.TryGetValue(techId, out viewer))
                {
                    // Unlike RegisterActiveScreenViewer's caller path, an unknown id is created
                    // here with its host taken from the current session state.
                    // ShouldUseSessionHelperForScreens locks _stateSync again, which works because
                    // C# lock is re-entrant on the same thread.
                    viewer = new ActiveScreenViewer
                    {
                        ScreenIndex = normalizedScreenIndex,
                        UseHelper = ShouldUseSessionHelperForScreens()
                    };
                    _activeScreenViewers[techId] = viewer;
                }
                else
                {
                    viewer.ScreenIndex = normalizedScreenIndex;
                }
            }

            TraceScreenRoute(
                "SetActiveScreenViewerScreenIndex",
                "techId=" + techId +
                " | screenIndex=" + normalizedScreenIndex.ToString());
        }

        /// <summary>
        /// Copies each entry under the lock, so callers can walk the array without holding
        /// _stateSync and later changes to live entries do not show in it; the index is clamped and
        /// a null desktop becomes empty.
        /// </summary>
        private ActiveScreenViewerSnapshot[] GetActiveScreenViewerSnapshot()
        {
            lock (_stateSync)
            {
                return _activeScreenViewers
                    .Select(pair => new ActiveScreenViewerSnapshot
                    {
                        TechId = pair.Key,
                        ScreenIndex = Math.Max(0, pair.Value.ScreenIndex),
                        UseHelper = pair.Value.UseHelper,
                        LastStartedUseHelper = pair.Value.LastStartedUseHelper,
                        LastStartedDesktop = pair.Value.LastStartedDesktop ?? String.Empty,
                        LastStartedUtc = pair.Value.LastStartedUtc
                    })
                    .ToArray();
            }
        }

        /// <summary>
        /// Returns false with useHelper false for blank or unregistered ids, leaving callers to
        /// fall back to the state-based choice.
        /// </summary>
        private bool TryGetActiveScreenViewerHost(string techId, out bool useHelper)
        {
            useHelper = false;

            if (String.IsNullOrWhiteSpace(techId))
                return false;

            lock (_stateSync)
            {
                ActiveScreenViewer viewer;
                if (_activeScreenViewers.TryGetValue(techId, out viewer))
                {
                    useHelper = viewer.UseHelper;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Records which host and desktop the viewer was last started on; an unregistered id is
        /// left unregistered, not created.
        /// </summary>
        private void MarkActiveScreenViewerStarted(string techId, bool useHelper, string desktop, DateTime utcNow)
        {
            if (String.IsNullOrWhiteSpace(techId))
                return;

            lock (_stateSync)
            {
                ActiveScreenViewer viewer;
                if (!_activeScreenViewers.TryGetValue(techId, out viewer))
                    return;

                viewer.LastStartedUseHelper = useHelper;
                viewer.LastStartedDesktop = desktop ?? String.Empty;
                viewer.LastStartedUtc = utcNow;
            }
        }

        /// <summary>
        /// True only when this technician was already started on the same host and the same
        /// desktop; both outs are filled whenever an entry exists, even when the answer is false.
        /// </summary>
        private bool IsActiveScreenViewerAlreadyStartedForHostAndDesktop(
            string techId,
            bool useHelper,
            string desktop,
            out DateTime lastStartedUtc,
            out string lastStartedDesktop)
        {
            lastStartedUtc = DateTime.MinValue;
            lastStartedDesktop = String.Empty;

            if (String.IsNullOrWhiteSpace(techId))
                return false;

            // The requested desktop is trimmed and compared case-insensitively with the stored
            // one. Example: stored Default against requested " default " matches; stored Winlogon
            // against Default does not.
            string normalizedDesktop = (desktop ?? String.Empty).Trim();

            lock (_stateSync)
            {
                ActiveScreenViewer viewer;
                if (!_activeScreenViewers.TryGetValue(techId, out viewer) || viewer == null)
                    return false;

                lastStartedUtc = viewer.LastStartedUtc;
                lastStartedDesktop = viewer.LastStartedDesktop ?? String.Empty;

                // DateTime.MinValue means the viewer was never started, so nothing counts as
                // already started.
                if (viewer.LastStartedUtc == DateTime.MinValue)
                    return false;

                // A host recovery must not treat a start accepted on the other host as
                // already recovered. Require the same host, same technician and same desktop.
                if (viewer.LastStartedUseHelper != useHelper)
                    return false;

                // Do not throttle a recovered startup broadcast. The Technician Electron
                // receiver can accept a repeated start command while still decoding the
                // old app/capture host, so treating a quick reconnect/helper recovery as
                // already started can leave the browser waiting on silent app frames.

                return String.Equals(
                    lastStartedDesktop ?? String.Empty,
                    normalizedDesktop,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Seven sub-commands count as screen input; subCommand must be non-null, since Equals is
        /// called on it.
        /// </summary>
        private static bool IsRemoteScreenInputCommand(string subCommand)
        {
            return
                subCommand.Equals("MouseMove", StringComparison.OrdinalIgnoreCase) ||
                subCommand.Equals("MouseDown", StringComparison.OrdinalIgnoreCase) ||
                subCommand.Equals("MouseUp", StringComparison.OrdinalIgnoreCase) ||
                subCommand.Equals("MouseWheel", StringComparison.OrdinalIgnoreCase) ||
                subCommand.Equals("KeyPress", StringComparison.OrdinalIgnoreCase) ||
                subCommand.Equals("TextInput", StringComparison.OrdinalIgnoreCase) ||
                subCommand.Equals("InputReset", StringComparison.OrdinalIgnoreCase);
        }

        private async Task RouteRemoteScreenInputThroughSessionHelperAsync(
            string techId,
            string subCommand,
            string command,
            CancellationToken ct)
        {
            bool isMouseMove = subCommand.Equals("MouseMove", StringComparison.OrdinalIgnoreCase);
            bool isMouseDown = subCommand.Equals("MouseDown", StringComparison.OrdinalIgnoreCase);
            bool isMouseUp = subCommand.Equals("MouseUp", StringComparison.OrdinalIgnoreCase);
            bool isMouseWheel = subCommand.Equals("MouseWheel", StringComparison.OrdinalIgnoreCase);
            bool isKeyPress = subCommand.Equals("KeyPress", StringComparison.OrdinalIgnoreCase);
            bool isTextInput = subCommand.Equals("TextInput", StringComparison.OrdinalIgnoreCase);
            // Click, wheel, key and text input must arrive, so they take the realtime input pipe
            // with a fallback; InputReset and any other sub-command use the plain helper route at
            // the end.
            bool isDeliveryCritical = isMouseDown || isMouseUp || isMouseWheel || isKeyPress || isTextInput;

            // Only MouseMove is sent without retry, and only in the empty-techId fallback; past
            // that point MouseMove has returned, so withRetry is always true below it.
            bool withRetry = !isMouseMove;

            // Without a technician id there is no viewer entry to route by, so the command goes to
            // whichever host is active, MouseMove included.
            if (String.IsNullOrWhiteSpace(techId))
            {
                TraceScreenRoute(
                    "RouteRemoteScreenInputThroughSessionHelperAsync",
                    "INPUT route fallback because techId empty | subCommand=" + subCommand +
                    " | withRetry=" + withRetry.ToString() +
                    " | commandChars=" + (command ?? String.Empty).Length.ToString() +
                    " | commandBytes=" + Encoding.UTF8.GetByteCount(command ?? String.Empty).ToString() +
                    " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot());
                await SendPipeCommandToActiveScreenHostAsync(command, ct, withRetry).ConfigureAwait(false);
                return;
            }

            if (isMouseMove)
            {
                // A Technician MouseMove is a continuous cursor stream, not a one-shot
                // control packet. Cursor streams must not ride the shared, ordered
                // screen-control pipe; the latest-wins path is used instead.
                await SendLatestSessionHelperMouseMoveAsync(command, ct).ConfigureAwait(false);
                return;
            }

            if (isDeliveryCritical)
            {
                TraceScreenRoute(
                    "RouteRemoteScreenInputThroughSessionHelperAsync",
                    "INPUT SEND to persistent Helper realtime input pipe | techId=" + techId +
                    " | subCommand=" + subCommand +
                    " | inputPipe=RemoteViewer.Helper.Input" +
                    " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot());

                // A false result means the realtime pipe did not take the command, and it is then
                // resent on the ordered helper route.
                bool realtimeSent = await SendSessionHelperRealtimeInputCommandAsync(command, ct).ConfigureAwait(false);
                if (realtimeSent)
                {
                    TraceScreenRoute(
                        "RouteRemoteScreenInputThroughSessionHelperAsync",
                        "INPUT SENT to persistent Helper realtime input pipe | techId=" + techId +
                        " | subCommand=" + subCommand +
                        " | inputPipe=RemoteViewer.Helper.Input");
                    return;
                }

                TraceScreenRoute(
                    "RouteRemoteScreenInputThroughSessionHelperAsync",
                    "persistent Helper realtime input pipe failed; falling back to normal Helper pipe | techId=" + techId +
                    " | subCommand=" + subCommand +
                    " | withRetry=" + withRetry.ToString());
                // The fallback uses retries, so a failed realtime send still reaches the helper,
                // only later and in order with other commands.
                await SendPipeCommandToScreenHostAsync(command, true, ct, withRetry).ConfigureAwait(false);
                return;
            }

            // Other input is sent directly to the current desktop worker pipe without a
            // per-input ScreenNum mirror round trip.
            TraceScreenRoute(
                "RouteRemoteScreenInputThroughSessionHelperAsync",
                "INPUT preparing Helper route without per-input ScreenNum mirror | techId=" + techId +
                " | subCommand=" + subCommand +
                " | withRetry=" + withRetry.ToString() +
                " | commandChars=" + (command ?? String.Empty).Length.ToString() +
                " | commandBytes=" + Encoding.UTF8.GetByteCount(command ?? String.Empty).ToString() +
                " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot());

            // Started here before the send so sub-commands that skip the realtime pipe still find
            // a helper process.
            EnsureSessionHelperRunning();

            TraceScreenRoute(
                "RouteRemoteScreenInputThroughSessionHelperAsync",
                "INPUT SEND to Helper | techId=" + techId +
                " | subCommand=" + subCommand +
                " | withRetry=" + withRetry.ToString() +
                " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot());
            await SendPipeCommandToScreenHostAsync(command, true, ct, withRetry).ConfigureAwait(false);
            TraceScreenRoute(
                "RouteRemoteScreenInputThroughSessionHelperAsync",
                "INPUT SENT to Helper | techId=" + techId +
                " | subCommand=" + subCommand +
                " | withRetry=" + withRetry.ToString());
        }

        /// <summary>
        /// Entry point for Technician screen input.
        /// InputReset is broadcast to every screen host; all other input is routed
        /// through the Session Helper. Failures are traced and never thrown.
        /// </summary>
        private async Task RouteRemoteScreenInputFastAsync(
            string techId,
            string subCommand,
            string command,
            CancellationToken ct)
        {
            bool isMouseMove = subCommand.Equals("MouseMove", StringComparison.OrdinalIgnoreCase);
            bool isInputReset = subCommand.Equals("InputReset", StringComparison.OrdinalIgnoreCase);
            // withRetry here only feeds the traces; the routing below decides retries on its own.
            bool withRetry = !isMouseMove;

            try
            {
                // InputReset never takes the helper-only route below; it is broadcast to every
                // screen host.
                if (isInputReset)
                {
                    TraceScreenRoute(
                        "RouteRemoteScreenInputFastAsync",
                        "INPUT RESET broadcast to App+Helper | techId=" + techId +
                        " | subCommand=" + subCommand + " | withRetry=True");
                    await SendInputResetToAllScreenHostsAsync(command, ct).ConfigureAwait(false);
                }
                else
                {
                    // MouseMove skips this trace because it arrives at cursor rate.
                    if (!isMouseMove)
                    {
                        TraceScreenRoute(
                            "RouteRemoteScreenInputFastAsync",
                            "INPUT route to dedicated Helper input host | techId=" + techId +
                            " | subCommand=" + subCommand +
                            " | screenHost=" + GetActiveScreenHostTraceText(techId) +
                            " | inputHost=Helper | withRetry=" + withRetry.ToString());
                    }

                    await RouteRemoteScreenInputThroughSessionHelperAsync(techId, subCommand, command, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Errors are swallowed so input failures never reach the caller; cancellation is
                // dropped silently and MouseMove failures are not traced at all.
                if (!isMouseMove)
                {
                    TraceScreenRoute(
                        "RouteRemoteScreenInputFastAsync",
                        "failed | techId=" + techId +
                        " | subCommand=" + subCommand +
                        " | isMouseMove=" + isMouseMove.ToString() +
                        " | isInputReset=" + isInputReset.ToString() +
                        " | withRetry=" + withRetry.ToString() +
                        " | error=" + ex.GetType().FullName + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Trace-only text: the viewer's recorded host if registered, else the host the current
        /// session state would pick, and Unknown if either lookup throws.
        /// </summary>
        private string GetActiveScreenHostTraceText(string techId)
        {
            try
            {
                bool useHelper;
                if (!String.IsNullOrWhiteSpace(techId) && TryGetActiveScreenViewerHost(techId, out useHelper))
                    return useHelper ? "Helper" : "App";

                return ShouldUseSessionHelperForScreens() ? "Helper" : "App";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Same update as RegisterActiveScreenViewer: creates the entry on screen 0 if missing,
        /// otherwise only switches its host and keeps screen index and last-start data; its trace
        /// adds the cache state.
        /// </summary>
        private void SetActiveScreenViewerHost(string techId, bool useHelper)
        {
            if (String.IsNullOrWhiteSpace(techId))
                return;

            bool existed;
            bool previousUseHelper;
            int preservedScreenIndex;

            lock (_stateSync)
            {
                ActiveScreenViewer viewer;
                existed = _activeScreenViewers.TryGetValue(techId, out viewer);

                if (!existed)
                {
                    viewer = new ActiveScreenViewer
                    {
                        ScreenIndex = 0,
                        UseHelper = useHelper
                    };
                    _activeScreenViewers[techId] = viewer;
                    previousUseHelper = false;
                    preservedScreenIndex = 0;
                }
                else
                {
                    previousUseHelper = viewer.UseHelper;
                    preservedScreenIndex = Math.Max(0, viewer.ScreenIndex);
                    viewer.UseHelper = useHelper;
                }
            }

            TraceScreenRoute(
                "SetActiveScreenViewerHost",
                "techId=" + techId +
                " | existed=" + existed.ToString() +
                " | previousHost=" + (previousUseHelper ? "Helper" : "App") +
                " | newHost=" + (useHelper ? "Helper" : "App") +
                " | screenIndex=" + preservedScreenIndex.ToString() +
                " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId));
        }

        /// <summary>
        /// Keeps, per technician, only the latest non-empty ReceiverCapabilities payload,
        /// overwriting any earlier one; other sub-commands return without a trace, while blank ids
        /// or payloads are traced and ignored.
        /// </summary>
        private void RememberWebRtcReceiverCapabilities(string techId, string subCommand, string payload)
        {
            if (String.IsNullOrWhiteSpace(techId))
            {
                TraceScreenRoute("RememberWebRtcReceiverCapabilities", "ignored empty techId");
                return;
            }

            if (String.IsNullOrWhiteSpace(subCommand))
            {
                TraceScreenRoute("RememberWebRtcReceiverCapabilities", "ignored empty subCommand | techId=" + techId);
                return;
            }

            // This is deliberately narrow: only cache the receiver catalogue that
            // starts an encoded screen session. Offer/Answer/ICE remain session
            // signalling and are not globally replayed.
            if (!subCommand.Equals("ReceiverCapabilities", StringComparison.OrdinalIgnoreCase))
                return;

            if (String.IsNullOrWhiteSpace(payload))
            {
                TraceScreenRoute(
                    "RememberWebRtcReceiverCapabilities",
                    "ignored empty ReceiverCapabilities payload | techId=" + techId);
                return;
            }

            lock (_stateSync)
            {
                // Command keeps the sub-command's casing as received, which may differ from
                // ReceiverCapabilities because the match above ignores case.
                _lastWebRtcReceiverCapabilitiesByTechId[techId] = new CachedWebRtcReceiverCapabilities
                {
                    Command = subCommand,
                    Payload = payload,
                    UpdatedUtc = DateTime.UtcNow
                };
            }

            TraceScreenRoute(
                "RememberWebRtcReceiverCapabilities",
                "CACHED ReceiverCapabilities | techId=" + techId +
                " | payloadChars=" + payload.Length.ToString() +
                " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() +
                " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot());
        }

        /// <summary>
        /// Succeeds only when a cached entry has both a non-blank command and payload; otherwise
        /// both outs stay empty.
        /// </summary>
        private bool TryGetLastWebRtcReceiverCapabilities(string techId, out string command, out string payload)
        {
            command = String.Empty;
            payload = String.Empty;

            if (String.IsNullOrWhiteSpace(techId))
                return false;

            lock (_stateSync)
            {
                CachedWebRtcReceiverCapabilities capabilities;
                if (!_lastWebRtcReceiverCapabilitiesByTechId.TryGetValue(techId, out capabilities))
                    return false;

                if (String.IsNullOrWhiteSpace(capabilities.Command) || String.IsNullOrWhiteSpace(capabilities.Payload))
                    return false;

                command = capabilities.Command;
                payload = capabilities.Payload;
                return true;
            }
        }

        /// <summary>
        /// Only traces that a refresh was suppressed and returns an already completed task; no
        /// command is sent to either host.
        /// </summary>
        private Task SendTechnicianScreenHostRefreshAsync(string techId, bool useHelper, CancellationToken ct)
        {
            if (String.IsNullOrWhiteSpace(techId))
                return Task.CompletedTask;

            string host = useHelper ? "Helper" : "App";
            TraceScreenRoute(
                "SendTechnicianScreenHostRefreshAsync",
                "suppressed non-destructive refresh | techId=" + techId +
                " | targetScreenHost=" + host +
                " | reason=Service already starts requested host and replays cached ReceiverCapabilities; do not restart Technician receiver");
            return Task.CompletedTask;
        }
    }
}
