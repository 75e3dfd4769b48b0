/*
 * Handles Windows session-change events for screen routing: each lock, unlock, logon, logoff or
 * connect event first updates lock and session bookkeeping under _stateSync, then hands work to
 * EnqueueOrderedScreenRouteAsync that picks the App or the Helper as screen host and calls
 * SwitchActiveScreenHostCoreAsync. Lock events wait for secure-desktop evidence before switching
 * to the Helper, while unlock and logon keep any Helper-pinned viewer and otherwise prefer a
 * connected App. Alongside this, the class reads length-prefixed frames from the screen command
 * pipe and sends technicians a Close message before a host switch. It also stops and restarts the
 * broker sockets around updates through one interlocked flag, forces two policy registry values
 * and re-checks wake configuration every six hours.
 */
using System;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{

    public partial class Service : ServiceBase
    {
        /// <summary>
        /// Source of the token given to queued follow-up work; when it is null, that work gets
        /// CancellationToken.None and cannot be cancelled through it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Broker socket wrapper; it may be null, so every use below checks for null or uses a
        /// null-conditional call.
        /// </summary>
        private ClientSockets _clientSockets;
        /// <summary>
        /// Suspension flag: 0 means remote access runs, 1 means it is stopped for an update; it is
        /// only changed through Interlocked.Exchange.
        /// </summary>
        private int _remoteAccessSuspendedForUpdate;

        /// <summary>
        /// Runs in two passes: the first switch updates shared lock/session fields at once under
        /// _stateSync, and the second refreshes state and queues the host decision, so queued work
        /// always sees the bookkeeping from this event.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);

            // Captured once so every lambda queued below for this event shares the same
            // cancellation source.
            var followUpToken = _cts != null ? _cts.Token : CancellationToken.None;
            TraceScreenRoute("OnSessionChange", "reason=" + changeDescription.Reason + " | sessionId=" + changeDescription.SessionId);

            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLock:
                    lock (_stateSync)
                    {
                        _lastExplicitConsoleLockState = true;
                        _lastExplicitConsoleLockSessionId = (uint)changeDescription.SessionId;
                        _lastAuthenticatedDesktopSessionId = (uint)changeDescription.SessionId;
                        // A lock clears the prefer-App window, so an earlier unlock's preference
                        // cannot steer the locked session away from the Helper.
                        _preferAppScreenHostAfterUnlockUntilUtc = DateTime.MinValue;
                    }

                    // Only Helper can capture the Winlogon/WinSta0\Winlogon image.
                    ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                    break;

                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionUnlock:
                    lock (_stateSync)
                    {
                        _lastExplicitConsoleLockState = false;
                        _lastExplicitConsoleLockSessionId = (uint)changeDescription.SessionId;
                        _lastAuthenticatedDesktopSessionId = (uint)changeDescription.SessionId;
                        // Unlock or logon ends any forced-Helper window and opens a 12-second
                        // prefer-App window: an unlock at time T prefers the App until T+12s.
                        _forceSessionHelperUntilUtc = DateTime.MinValue;
                        _preferAppScreenHostAfterUnlockUntilUtc = DateTime.UtcNow.AddSeconds(12);
                    }
                    break;

                case SessionChangeReason.SessionLogoff:
                    lock (_stateSync)
                    {
                        _lastExplicitConsoleLockState = false;
                        _lastExplicitConsoleLockSessionId = (uint)changeDescription.SessionId;
                        _forceSessionHelperUntilUtc = DateTime.MinValue;
                        _preferAppScreenHostAfterUnlockUntilUtc = DateTime.MinValue;
                        // The authenticated session id is cleared only if it is already cleared or
                        // belongs to the session logging off; with id 3 stored and session 5
                        // logging off, 3 is kept.
                        if (_lastAuthenticatedDesktopSessionId == uint.MaxValue || _lastAuthenticatedDesktopSessionId == (uint)changeDescription.SessionId)
                            _lastAuthenticatedDesktopSessionId = uint.MaxValue;
                    }
                    break;
            }

            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLock:
                    // The lock handling runs as queued work whose returned value is not awaited
                    // here, so OnSessionChange does not block on the secure-desktop wait.
                    EnqueueOrderedScreenRouteAsync(async () =>
                    {
                        // Called again once the queued work starts, with a fresh 90-second
                        // argument, since queueing may have delayed this point after the first
                        // call.
                        ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                        RefreshWindowsState(changeDescription.Reason.ToString() + "-before-secure-desktop-wait");
                        EnsureSessionHelperRunning();

                        var activeSnapshotAfterLockRefresh = GetActiveScreenViewerSnapshot();
                        // If any active viewer already uses the Helper, the wait and the host
                        // switch are both skipped, because the Helper is already the sender.
                        bool activeViewersAlreadyPinnedToHelperBeforeLockWait = activeSnapshotAfterLockRefresh.Any(viewer => viewer != null && viewer.UseHelper);
                        if (activeViewersAlreadyPinnedToHelperBeforeLockWait)
                        {
                            TraceScreenRoute("OnSessionChange.SessionLock", "active viewer is already pinned to Helper; skipping secure desktop wait and skipping host switch | sessionId=" + changeDescription.SessionId + " | activeViewerCount=" + activeSnapshotAfterLockRefresh.Length.ToString(CultureInfo.InvariantCulture) + " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() + " | waitForSecureDesktopSuppressed=true | SwitchActiveScreenHostSuppressed=true | proofBoundary=service-sessionlock-active-helper-viewer-skip-secure-wait");
                            return;
                        }

                        TraceScreenRoute("OnSessionChange.SessionLock", "waiting for secure desktop evidence before Helper screen start | sessionId=" + changeDescription.SessionId + " | timeoutMs=" + ((long)SessionLockSecureDesktopWaitTimeout.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + " | cancellableByArrivingScreenStart=true | proofBoundary=service-sessionlock-before-secure-desktop-wait");
                        // The wait gets its own token from BeginSessionLockSecureDesktopWait; End
                        // runs in finally, so it is released on success, timeout, cancellation or
                        // any exception.
                        var lockSecureDesktopWait = BeginSessionLockSecureDesktopWait(followUpToken);
                        try
                        {
                            await WaitForSecureDesktopOrCredentialUiAsync("session-lock-before-helper-screen-start", SessionLockSecureDesktopWaitTimeout, lockSecureDesktopWait.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!followUpToken.IsCancellationRequested)
                        {
                            TraceScreenRoute("OnSessionChange.SessionLock", "secure desktop wait cut short by an arriving technician screen start; continuing to the Helper switch | sessionId=" + changeDescription.SessionId + " | helperSwitchStillPerformed=true | proofBoundary=service-sessionlock-secure-desktop-wait-cut-short-continue");
                        }
                        finally
                        {
                            EndSessionLockSecureDesktopWait(lockSecureDesktopWait);
                        }

                        // Re-issued after the wait, which can last up to
                        // SessionLockSecureDesktopWaitTimeout, again with a 90-second argument.
                        ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                        string preservedDesktopForHelperSwitch = string.Empty;
                        string helperDesktopSnapshot = string.Empty;
                        bool preservedEffectiveDesktopIsSecure = false;
                        bool preservedHelperDesktopIsSecure = false;
                        bool helperFresh = false;
                        lock (_stateSync)
                        {
                            preservedDesktopForHelperSwitch = _currentDesktop ?? string.Empty;
                            helperDesktopSnapshot = _helperDesktop ?? string.Empty;
                            // The Helper's reported desktop is trusted only if its last state is
                            // at most 10 seconds old: 4 seconds old counts as fresh, 15 seconds
                            // old does not.
                            helperFresh = DateTime.UtcNow - _lastHelperStateUtc <= TimeSpan.FromSeconds(10);
                            // A desktop counts as secure if IsSecureInteractiveDesktop accepts it,
                            // or if it is a non-blank name that IsDefaultInteractiveDesktop
                            // rejects; a blank name counts only through the first test.
                            preservedEffectiveDesktopIsSecure = IsSecureInteractiveDesktop(preservedDesktopForHelperSwitch) || (!string.IsNullOrWhiteSpace(preservedDesktopForHelperSwitch) && !IsDefaultInteractiveDesktop(preservedDesktopForHelperSwitch));
                            preservedHelperDesktopIsSecure = helperFresh && (IsSecureInteractiveDesktop(helperDesktopSnapshot) || (!string.IsNullOrWhiteSpace(helperDesktopSnapshot) && !IsDefaultInteractiveDesktop(helperDesktopSnapshot)));

                            // When the service's own view still shows a default desktop but a
                            // fresh Helper report shows a secure one, the Helper's desktop is
                            // adopted and the state is set to Locked before switching.
                            if (!preservedEffectiveDesktopIsSecure && preservedHelperDesktopIsSecure)
                            {
                                _currentDesktop = helperDesktopSnapshot;
                                _currentWindowsState = WindowsSessionState.Locked;
                                preservedDesktopForHelperSwitch = _currentDesktop;
                                preservedEffectiveDesktopIsSecure = true;
                            }
                            else if (preservedEffectiveDesktopIsSecure)
                            {
                                _currentWindowsState = WindowsSessionState.Locked;
                            }
                        }

                        // The state is not refreshed again after the wait; the values kept above
                        // are what the switch sees, as the trace that follows records.
                        EnsureSessionHelperRunning();
                        TraceScreenRoute("OnSessionChange.SessionLock", "switching to Helper after secure desktop wait without post-wait refresh | sessionId=" + changeDescription.SessionId + " | preservedDesktopForHelperSwitch=" + preservedDesktopForHelperSwitch + " | helperDesktopSnapshot=" + helperDesktopSnapshot + " | helperFresh=" + helperFresh + " | preservedEffectiveDesktopIsSecure=" + preservedEffectiveDesktopIsSecure + " | preservedHelperDesktopIsSecure=" + preservedHelperDesktopIsSecure + " | postWaitRefreshSkipped=true | proofBoundary=service-sessionlock-after-secure-desktop-wait-preserved-before-helper-switch");

                        // The first argument is true here, the same place where the other calls
                        // pass their chosen use-Helper value.
                        await SwitchActiveScreenHostCoreAsync(true, followUpToken, true).ConfigureAwait(false);

                        TraceScreenRoute("OnSessionChange.SessionLock", "completed Helper switch after secure desktop wait | sessionId=" + changeDescription.SessionId + " | postWaitRefreshSkipped=true | proofBoundary=service-sessionlock-after-secure-desktop-wait-after-helper-switch");
                    });
                    break;

                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionUnlock:
                    // The refresh runs at once rather than queued, so the checks that follow read
                    // state that is current for this unlock or logon.
                    RefreshWindowsState(changeDescription.Reason.ToString());
                    EnsureSessionHelperRunning();

                    bool appConnectedAfterImmediateRefresh = IsAppConnected;
                    bool desiredUseHelperAfterImmediateRefresh = ShouldUseSessionHelperForScreens();
                    int activeScreenViewerCountAfterImmediateRefresh = 0;
                    bool hasActiveHelperPinnedViewerAfterImmediateRefresh = false;
                    bool hasActiveAppPinnedViewerAfterImmediateRefresh = false;
                    // Viewer counts and pinning are read in one lock so that the three values
                    // describe the same snapshot.
                    lock (_stateSync)
                    {
                        activeScreenViewerCountAfterImmediateRefresh = _activeScreenViewers.Count;
                        hasActiveHelperPinnedViewerAfterImmediateRefresh = _activeScreenViewers.Any(pair => pair.Value != null && pair.Value.UseHelper);
                        hasActiveAppPinnedViewerAfterImmediateRefresh = _activeScreenViewers.Any(pair => pair.Value != null && !pair.Value.UseHelper);
                    }

                    // A viewer already pinned to the Helper stays there; break leaves the whole
                    // switch, so no wait or switch is queued.
                    if (hasActiveHelperPinnedViewerAfterImmediateRefresh)
                    {
                        TraceScreenRoute("OnSessionChange", "preserving active Helper viewer after unlock/logon; suppressing Helper->App switch to keep lock/PIN/desktop on one WebRTC sender | reason=" + changeDescription.Reason + " | sessionId=" + changeDescription.SessionId + " | appConnectedAfterImmediateRefresh=" + appConnectedAfterImmediateRefresh + " | desiredUseHelperAfterImmediateRefresh=" + desiredUseHelperAfterImmediateRefresh + " | activeViewerCount=" + activeScreenViewerCountAfterImmediateRefresh.ToString(CultureInfo.InvariantCulture) + " | hasHelperPinnedViewer=true | hasAppPinnedViewer=" + hasActiveAppPinnedViewerAfterImmediateRefresh + " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() + " | helperToAppSwitchSuppressed=true | waitForDefaultDesktopOrAppSuppressed=true | proofBoundary=service-sessionunlock-preserve-active-helper-viewer-no-app-switch");
                        break;
                    }

                    // When the App is connected and the Helper is not wanted, nothing is queued,
                    // because the refresh above already chose the App.
                    if (appConnectedAfterImmediateRefresh && !desiredUseHelperAfterImmediateRefresh)
                    {
                        TraceScreenRoute("OnSessionChange", "skipping redundant post-unlock wait/switch because immediate RefreshWindowsState already selected App and queued any required active-viewer host switch | reason=" + changeDescription.Reason + " | sessionId=" + changeDescription.SessionId + " | appConnectedAfterImmediateRefresh=" + appConnectedAfterImmediateRefresh + " | desiredUseHelperAfterImmediateRefresh=" + desiredUseHelperAfterImmediateRefresh + " | activeViewerCount=" + activeScreenViewerCountAfterImmediateRefresh.ToString(CultureInfo.InvariantCulture) + " | hasHelperPinnedViewer=" + hasActiveHelperPinnedViewerAfterImmediateRefresh + " | hasAppPinnedViewer=" + hasActiveAppPinnedViewerAfterImmediateRefresh + " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() + " | routeQueueMustRemainOpenForAnswerAndIce=true | proofBoundary=service-sessionunlock-skip-redundant-wait-after-refresh-selected-app");
                        break;
                    }

                    EnqueueOrderedScreenRouteAsync(async () =>
                    {
                        TraceScreenRoute("OnSessionChange", "waiting briefly for Default desktop/App after unlock/logon before deciding screen host | reason=" + changeDescription.Reason + " | sessionId=" + changeDescription.SessionId + " | preferAppAfterUnlock=true | proofBoundary=service-sessionunlock-before-default-desktop-app-wait");

                        // Waits up to 6 seconds for the default desktop or the App before the host
                        // is chosen; the values below are read again afterwards.
                        await WaitForDefaultDesktopOrAppAfterUnlockAsync("session-unlock-before-app-switch", TimeSpan.FromSeconds(6), followUpToken).ConfigureAwait(false);
                        bool appConnected = IsAppConnected;
                        bool requestedUseHelper = ShouldUseSessionHelperForScreens();
                        bool hadActiveHelperPinnedViewerBeforeAppSwitch;
                        lock (_stateSync)
                        {
                            hadActiveHelperPinnedViewerBeforeAppSwitch = _activeScreenViewers.Any(pair => pair.Value != null && pair.Value.UseHelper);
                        }
                        // The Helper is chosen if a viewer is pinned to it, if it is requested, or
                        // if the App is not connected. For example, App connected, not requested
                        // and no Helper viewer gives App; App disconnected gives Helper whatever
                        // else holds.
                        bool targetUseHelper = hadActiveHelperPinnedViewerBeforeAppSwitch || requestedUseHelper || !appConnected;
                        TraceScreenRoute("OnSessionChange", "switching after unlock/logon | reason=" + changeDescription.Reason + " | sessionId=" + changeDescription.SessionId + " | targetHost=" + (targetUseHelper ? "Helper" : "App") + " | appConnectedAtSwitch=" + appConnected + " | requestedUseHelperAtSwitch=" + requestedUseHelper + " | preserveActiveHelperViewerAtSwitch=" + hadActiveHelperPinnedViewerBeforeAppSwitch + " | forceAppWhenPipeConnected=false | preferAppAfterUnlock=true | proofBoundary=service-sessionunlock-after-default-desktop-app-wait-before-switch");
                        await SwitchActiveScreenHostCoreAsync(targetUseHelper, followUpToken, true).ConfigureAwait(false);
                    });

                    break;

                case SessionChangeReason.ConsoleConnect:
                case SessionChangeReason.ConsoleDisconnect:
                case SessionChangeReason.RemoteConnect:
                case SessionChangeReason.RemoteDisconnect:
                // Logoff also reaches this branch after the first switch has cleared its lock and
                // session fields.
                case SessionChangeReason.SessionLogoff:
                    RefreshWindowsState(changeDescription.Reason.ToString());
                    EnsureSessionHelperRunning();
                    EnqueueOrderedScreenRouteAsync(() =>
                    {
                        bool requestedUseHelperAfterSessionEvent = ShouldUseSessionHelperForScreens();
                        bool appConnectedAtSwitch = IsAppConnected;
                        // The Helper is the fallback whenever the App pipe is not connected, so a
                        // request for the App never waits on an absent App.
                        bool targetUseHelper = requestedUseHelperAfterSessionEvent || !appConnectedAtSwitch;

                        if (!requestedUseHelperAfterSessionEvent && !appConnectedAtSwitch)
                        {
                            TraceScreenRoute("OnSessionChange", "App screen host requested after session event but App pipe is disconnected; keeping/routing to Helper instead of blocking on App | reason=" + changeDescription.Reason + " | sessionId=" + changeDescription.SessionId + " | requestedHost=App | targetHost=Helper | appConnectedAtSwitch=false | helperFallbackForDisconnectedApp=true | proofBoundary=service-sessionchange-app-disconnected-helper-fallback");
                        }

                        TraceScreenRoute("OnSessionChange", "switching after session event | reason=" + changeDescription.Reason + " | sessionId=" + changeDescription.SessionId + " | requestedHost=" + (requestedUseHelperAfterSessionEvent ? "Helper" : "App") + " | targetHost=" + (targetUseHelper ? "Helper" : "App") + " | appConnectedAtSwitch=" + appConnectedAtSwitch + " | helperFallbackForDisconnectedApp=" + (!requestedUseHelperAfterSessionEvent && !appConnectedAtSwitch) + " | proofBoundary=service-sessionchange-nonlock-before-switch");
                        // The task is returned rather than awaited, so the queue receives the
                        // switch task directly.
                        return SwitchActiveScreenHostCoreAsync(targetUseHelper, followUpToken, true);
                    });
                    break;
            }
        }

        /// <summary>
        /// Sets the DisableCAD policy value to 1 under HKLM; CreateSubKey opens the key or creates
        /// it, and any exception is swallowed, so a failure leaves the value as it was without any
        /// report.
        /// </summary>
        private void EnsureDisableCadEnabled()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", true))
                {
                    if (key == null) return;
                    var raw = key.GetValue("DisableCAD", 0);
                    int current = 0;
                    // The value may be stored as a DWORD or as text; text is parsed, and
                    // unparseable text leaves current at 0, so it gets rewritten. A string "1"
                    // parses to 1 and causes no write.
                    if (raw is int i) current = i;
                    else if (raw != null) int.TryParse(raw.ToString(), out current);

                    if (current != 1)
                        key.SetValue("DisableCAD", 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same pattern as EnsureDisableCadEnabled, but for SoftwareSASGeneration with target 3;
        /// exceptions are swallowed too.
        /// </summary>
        private void EnsureSoftwareSasGenerationEnabled()
        {
            try
            {
                // SoftwareSASGeneration=3 allows user-mode software to generate SAS events.
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", true))
                {
                    if (key == null) return;
                    var raw = key.GetValue("SoftwareSASGeneration", null);
                    // -1 marks a missing value, which differs from 3 and forces a write;
                    // unparseable text sets current to 0 through TryParse, which also forces a
                    // write.
                    int current = -1;
                    if (raw is int i) current = i;
                    else if (raw != null) int.TryParse(raw.ToString(), out current);

                    if (current != 3)
                        key.SetValue("SoftwareSASGeneration", 3, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads until count bytes have arrived or the stream reports end of data, and returns how
        /// many bytes were actually read. With count 4, reads of 3 and then 0 return 3, so callers
        /// must compare the result with count. Cancellation from ReadAsync propagates.
        /// </summary>
        private static async Task<int> ReadExactAsync(System.IO.Stream stream, byte[] buffer, int offset, int count, CancellationToken ct)
        {
            int totalRead = 0;

            while (totalRead < count)
            {
                int read = await stream.ReadAsync(buffer, offset + totalRead, count - totalRead, ct).ConfigureAwait(false);
                if (read <= 0)
                    break;

                totalRead += read;
            }

            return totalRead;
        }

        /// <summary>
        /// Sends one WebRTC Close message to a technician ahead of a screen host switch; every
        /// failure is logged and swallowed so the caller's switch always goes on.
        /// </summary>
        private async Task SendTechnicianNativeReceiverCloseForScreenHostSwitchAsync(string techId, string oldScreenHost, string newScreenHost, string reason, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(techId))
                return;

            if (_clientSockets == null)
            {
                TraceScreenRoute("SendTechnicianNativeReceiverCloseForScreenHostSwitchAsync", "skipped because client sockets are null | techId=" + techId + " | oldScreenHost=" + (oldScreenHost ?? string.Empty) + " | newScreenHost=" + (newScreenHost ?? string.Empty) + " | reason=" + (reason ?? string.Empty) + " | proofBoundary=service-technician-close-before-host-switch-skipped-no-client-sockets");
                return;
            }

            // The JSON is built by hand, so each caller-supplied value is escaped before it is
            // placed inside quotes.
            string escapedOld = EscapeJsonStringForScreenRoute(oldScreenHost ?? string.Empty);
            string escapedNew = EscapeJsonStringForScreenRoute(newScreenHost ?? string.Empty);
            string escapedReason = EscapeJsonStringForScreenRoute(reason ?? string.Empty);

            string closeJson =
                "{"
                + "\"schema\":\"remoteviewer.webrtc.close.v1\","
                + "\"reason\":\"screen-host-switch\","
                + "\"source\":\"windows-service-screen-host-router\","
                + "\"oldScreenHost\":\"" + escapedOld + "\","
                + "\"newScreenHost\":\"" + escapedNew + "\","
                + "\"routeReason\":\"" + escapedReason + "\","
                + "\"nativeReceiver\":true,"
                + "\"nativeScreenTransportV1\":true,"
                + "\"resetNativeReceiverNegotiation\":true,"
                + "\"closeBeforeNewHostOffer\":true,"
                + "\"utc\":\"" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\""
                + "}";

            // The payload is the technician id, the U+001F separator, the word Close, the same
            // separator, then the JSON.
            string payload = techId + "\u001FClose\u001F" + closeJson;
            TraceScreenRoute("SendTechnicianNativeReceiverCloseForScreenHostSwitchAsync", "BEFORE sending WebRTC Close to Technician before screen host switch | techId=" + techId + " | oldScreenHost=" + (oldScreenHost ?? string.Empty) + " | newScreenHost=" + (newScreenHost ?? string.Empty) + " | reason=" + (reason ?? string.Empty) + " | closePayloadChars=" + closeJson.Length.ToString(CultureInfo.InvariantCulture) + " | resetNativeReceiverNegotiation=true | jsonBuiltWithoutSystemTextJson=true | proofBoundary=service-technician-close-before-host-switch-before-send");
            try
            {
                // The send is limited to 1000 ms by a linked source, and it also stops if ct is
                // cancelled.
                using (CancellationTokenSource closeCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    closeCts.CancelAfter(TimeSpan.FromMilliseconds(1000));
                    await _clientSockets.SendDataToTechnicianAsync(
                        "WebRTC",
                        payload,
                        closeCts.Token,
                        false).ConfigureAwait(false);
                }
                TraceScreenRoute("SendTechnicianNativeReceiverCloseForScreenHostSwitchAsync", "AFTER sending WebRTC Close to Technician before screen host switch | techId=" + techId + " | oldScreenHost=" + (oldScreenHost ?? string.Empty) + " | newScreenHost=" + (newScreenHost ?? string.Empty) + " | reason=" + (reason ?? string.Empty) + " | resetNativeReceiverNegotiation=true | jsonBuiltWithoutSystemTextJson=true | proofBoundary=service-technician-close-before-host-switch-after-send");
            }
            catch (OperationCanceledException)
            {
                TraceScreenRoute("SendTechnicianNativeReceiverCloseForScreenHostSwitchAsync", "timeout/cancel sending WebRTC Close to Technician before screen host switch; continuing host switch | techId=" + techId + " | oldScreenHost=" + (oldScreenHost ?? string.Empty) + " | newScreenHost=" + (newScreenHost ?? string.Empty) + " | reason=" + (reason ?? string.Empty) + " | timeoutMs=1000 | resetNativeReceiverNegotiation=true | jsonBuiltWithoutSystemTextJson=true | proofBoundary=service-technician-close-before-host-switch-timeout");
            }
            catch (Exception ex)
            {
                TraceScreenRoute("SendTechnicianNativeReceiverCloseForScreenHostSwitchAsync", "failed sending WebRTC Close to Technician before screen host switch; continuing host switch | techId=" + techId + " | oldScreenHost=" + (oldScreenHost ?? string.Empty) + " | newScreenHost=" + (newScreenHost ?? string.Empty) + " | reason=" + (reason ?? string.Empty) + " | error=" + ex.GetType().FullName + ": " + ex.Message + " | resetNativeReceiverNegotiation=true | jsonBuiltWithoutSystemTextJson=true | proofBoundary=service-technician-close-before-host-switch-failed");
            }
        }

        /// <summary>
        /// Serves one screen pipe client: rejects an untrusted client, then reads frames made of a
        /// 4-byte length and a payload until cancellation, disconnection, a bad frame or a read
        /// error.
        /// </summary>
        private async Task HandleScreenPipeConnectionAsync(System.IO.Pipes.NamedPipeServerStream pipe, CancellationToken ct)
        {
            if (!IsTrustedServicePipeClient(pipe, TrustedScreenPipeExecutables, "RemoteViewer.Service.Screen"))
            {
                // The rejected pipe is disposed here because the using block below is never
                // reached.
                try { pipe.Dispose(); } catch { }
                return;
            }

            using (pipe)
            {
                byte[] header = new byte[4];

                while (!ct.IsCancellationRequested && pipe.IsConnected)
                {
                    int read;
                    try
                    {
                        // Any exception from a read, cancellation included, ends the handler; the
                        // using block then disposes the pipe.
                        read = await ReadExactAsync(pipe, header, 0, header.Length, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch
                    {
                        return;
                    }

                    if (read == 0 || read != header.Length)
                        break;

                    // The length uses BitConverter's machine byte order, which is little-endian on
                    // the usual Windows x86 and x64 hosts.
                    int payloadLength = BitConverter.ToInt32(header, 0);
                    // Accepted lengths run from 1 to 128 MiB (134,217,728 bytes); zero, a negative
                    // value or anything larger ends the connection.
                    if (payloadLength <= 0 || payloadLength > 128 * 1024 * 1024)
                        break;

                    byte[] packet = new byte[payloadLength];
                    int payloadRead;
                    try
                    {
                        payloadRead = await ReadExactAsync(pipe, packet, 0, packet.Length, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch
                    {
                        return;
                    }

                    // A short payload read means the stream ended inside a frame, so the loop
                    // stops.
                    if (payloadRead != packet.Length)
                        break;

                    // The first payload byte is the kind: 1 carries a UTF-8 command in the
                    // remaining bytes, 2 is accepted and ignored, and any other value ends the
                    // connection. A length of 6 with kind 1 gives a 5-byte command.
                    var kind = packet[0];
                    if (kind == 1)
                    {
                        string requestedCmd = packet.Length > 1 ? System.Text.Encoding.UTF8.GetString(packet, 1, packet.Length - 1) : String.Empty;
                        // A kind-1 frame with no bytes after the kind gives an empty command,
                        // which is skipped.
                        if (!String.IsNullOrEmpty(requestedCmd))
                            await ProcessAppPipeCommandAsync(pipe, requestedCmd, ct).ConfigureAwait(false);
                    }
                    else if (kind != 2)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reports true if any technician is connected or any screen viewer is active; a null
        /// socket wrapper counts as zero technicians.
        /// </summary>
        internal bool HasLiveRemoteAccessSession()
        {
            // Math.Max clamps a negative technician count to 0.
            int technicians = _clientSockets != null ? Math.Max(0, _clientSockets.TechniciansConnected) : 0;
            int activeViewers;
            lock (_stateSync)
            {
                activeViewers = _activeScreenViewers.Count;
            }

            return technicians > 0 || activeViewers > 0;
        }

        private void SuspendRemoteAccessForUpdate()
        {
            // The exchange makes suspension happen once: only the call that changes the flag from
            // 0 to 1 stops the sockets, and later calls return at once.
            if (Interlocked.Exchange(ref _remoteAccessSuspendedForUpdate, 1) != 0)
                return;

            RemoteViewerLog.Info("Service.SuspendRemoteAccessForUpdate", "stopping broker sockets so a new remote session cannot start during file replacement");
            // The flag is set even when _clientSockets is null, so a later resume still returns it
            // to 0.
            _clientSockets?.Stop();
        }

        private void ResumeRemoteAccessAfterUpdateFailure()
        {
            // Sockets are restarted only if remote access was suspended; a resume without a prior
            // suspend does nothing.
            if (Interlocked.Exchange(ref _remoteAccessSuspendedForUpdate, 0) == 0)
                return;

            RemoteViewerLog.Info("Service.ResumeRemoteAccessAfterUpdateFailure", "restarting broker sockets because the updater did not launch");
            _clientSockets?.Start();
        }

        /// <summary>
        /// Runs until ct is cancelled: it sleeps six hours, rebuilds the wake configuration without
        /// restarting network adapters, logs the result and re-registers the sockets.
        /// </summary>
        private async Task WakeConfigurationMonitorLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so the first check runs six hours after the loop
                    // starts, not at once.
                    await Task.Delay(TimeSpan.FromHours(6), ct).ConfigureAwait(false);
                    WindowsWakeCapabilitySnapshot snapshot = WindowsWakeCapabilityManager.EnsureConfiguredAndRefresh(force: true, allowAdapterRestart: false);
                    RemoteViewerLog.Info("Service.WakeConfigurationMonitorLoopAsync", "periodic network wake capability verification completed | changed=" + snapshot.AnyConfigurationChanges + " | errors=" + snapshot.Errors.Count);
                    if (_clientSockets != null)
                        await _clientSockets.ReRegisterAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the delay, the re-register call or anything else in the
                    // try ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    RemoteViewerLog.Error("Service.WakeConfigurationMonitorLoopAsync", "periodic network wake capability verification failed", ex);
                    // After an error the loop waits 15 minutes and then the usual six hours, so
                    // the next attempt comes 6h15m later; cancellation during that pause also ends
                    // the loop.
                    try { await Task.Delay(TimeSpan.FromMinutes(15), ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                }
            }
        }
    }
}
