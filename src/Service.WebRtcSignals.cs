/*
 * Routes screen-sharing traffic from technicians to one of two local screen hosts, the App
 * (useHelper false) or the Helper (useHelper true), by sending pipe commands whose fields are
 * joined with U+001F. WebRTC signals take one of three lanes. Time-critical signals go straight
 * out. ReceiverCapabilities for a viewer already started on its pinned host are fast-pathed.
 * Everything else runs through EnqueueOrderedScreenRouteAsync, which RouteStartScreensAsync also
 * uses, so signals and starts are handled in arrival order. StartScreens registers the viewer,
 * sends the start, marks it started and then replays any cached capabilities, and later signals
 * find that pinned host.
 * Session and desktop state is shared with other code and read under _stateSync.
 */
using System;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        public Task RouteWebRtcSignalAsync(string techId, string[] signalFields, CancellationToken ct)
        {
            // The subcommand is read before queueing so the lane can be chosen at once. A
            // one-element array or a null element gives an empty string, which matches no fast
            // lane and is later dropped inside the queue.
            string subCommandForFastRoute = signalFields.Length > 1 ? signalFields[1] ?? string.Empty : string.Empty;

            // Highest-priority WebRTC signals must not wait behind queued screen routing work.
            if (IsTimeCriticalWebRtcSignal(subCommandForFastRoute))
            {
                // The task is returned directly, so none of the checks below apply to this lane:
                // empty techId, inactive viewer and Close suppression.
                return RouteTimeCriticalWebRtcSignalAsync(techId, signalFields, ct);
            }

            // Fast-path ReceiverCapabilities only to a viewer that is already pinned to
            // an active screen host. Otherwise they go through the ordered queue so they
            // cannot race with or duplicate StartScreens.
            bool fastPathHostUsesHelper;
            // All four conditions must hold. When TryGetActiveScreenViewerHost reports no pinned
            // host, or no start has been recorded yet on the pinned host (a queued start is still
            // sending it), a ReceiverCapabilities signal falls through to the cache-on-arrival
            // block and then to the ordered queue.
            if (!string.IsNullOrWhiteSpace(techId) &&
                subCommandForFastRoute.Equals("ReceiverCapabilities", StringComparison.OrdinalIgnoreCase) &&
                TryGetActiveScreenViewerHost(techId, out fastPathHostUsesHelper) &&
                GetActiveScreenViewerSnapshot().Any(viewer => viewer.TechId == techId && viewer.LastStartedUtc != DateTime.MinValue && viewer.LastStartedUseHelper == fastPathHostUsesHelper))
            {
                TraceScreenRoute("RouteWebRtcSignalAsync", "FAST ROUTE ReceiverCapabilities to pinned screen host | techId=" + techId + " | useHelper=" + fastPathHostUsesHelper + " | proofBoundary=service-capabilities-fast-route-when-pinned-v1");

                try
                {
                    // The payload is joined the same way as in the ordered lane, so the cached
                    // value matches what a later replay sends. Any exception from caching is
                    // swallowed, so a cache failure never blocks the forward below.
                    string earlyReceiverPayload = signalFields.Length > 2
                        ? string.Join("\u001F", signalFields.Skip(2))
                        : string.Empty;
                    if (!string.IsNullOrWhiteSpace(earlyReceiverPayload))
                    {
                        RememberWebRtcReceiverCapabilities(techId, subCommandForFastRoute, earlyReceiverPayload);
                    }
                }
                catch
                {
                }

                string fastReceiverPayload = signalFields.Length > 2
                    ? string.Join("\u001F", signalFields.Skip(2))
                    : string.Empty;
                string fastCommand =
                    "WebRTC" + '\u001F' +
                    techId + '\u001F' +
                    subCommandForFastRoute + '\u001F' +
                    fastReceiverPayload;

                // This send bypasses the ordered queue, so it can overtake items still waiting
                // there. That is why this lane is limited to viewers that already have a pinned
                // host.
                return SendPipeCommandToScreenHostAsync(fastCommand, fastPathHostUsesHelper, ct, true);
            }

            // Even when ReceiverCapabilities are queued in the ordered lane below,
            // cache the payload immediately on arrival so a later replay has
            // something to send.
            if (!string.IsNullOrWhiteSpace(techId) &&
                subCommandForFastRoute.Equals("ReceiverCapabilities", StringComparison.OrdinalIgnoreCase))
            {
                // This block is reached only by ReceiverCapabilities that missed the fast path.
                // Whitespace-only payloads are not cached, and caching errors are swallowed so the
                // signal still gets queued.
                try
                {
                    string earlyReceiverPayload = signalFields.Length > 2
                        ? string.Join("\u001F", signalFields.Skip(2))
                        : string.Empty;
                    if (!string.IsNullOrWhiteSpace(earlyReceiverPayload))
                    {
                        RememberWebRtcReceiverCapabilities(techId, subCommandForFastRoute, earlyReceiverPayload);
                        TraceScreenRoute("RouteWebRtcSignalAsync", "cached ReceiverCapabilities ON ARRIVAL before ordered queue | techId=" + techId + " | payloadChars=" + earlyReceiverPayload.Length.ToString(CultureInfo.InvariantCulture) + " | proofBoundary=service-cache-receiver-capabilities-on-arrival-v1");
                    }
                }
                catch
                {
                }
            }

            // From here on everything runs inside the ordered queue, after any earlier queued
            // StartScreens. The subcommand and payload are derived again from the captured
            // signalFields.
            return EnqueueOrderedScreenRouteAsync(async () =>
            {
                // An empty techId is rejected only here, so such a signal still waits its turn in
                // the queue before it is dropped.
                if (string.IsNullOrWhiteSpace(techId))
                {
                    TraceScreenRoute("RouteWebRtcSignalAsync", "ignored empty techId");
                    return;
                }

                string subCommand = signalFields.Length > 1 ? signalFields[1] ?? string.Empty : string.Empty;
                string payload = signalFields.Length > 2
                    ? string.Join("\u001F", signalFields.Skip(2))
                    : string.Empty;

                // A whitespace-only subcommand is logged and dropped. This is also where a short
                // or null signalFields ends up.
                if (string.IsNullOrWhiteSpace(subCommand))
                {
                    TraceScreenRoute("RouteWebRtcSignalAsync", "ignored empty subCommand | techId=" + techId);
                    return;
                }

                // isScreensPanelHiddenClose can be true only for a Close, and the helper decides
                // it from the payload alone.
                bool isCloseCommand = subCommand.Equals("Close", StringComparison.OrdinalIgnoreCase);
                bool isScreensPanelHiddenClose = isCloseCommand && IsScreensPanelHiddenWebRtcClose(payload);
                bool isReceiverStartSignal = IsWebRtcReceiverStartSignal(subCommand);
                bool isNegotiationSignal = IsWebRtcNegotiationSignal(subCommand);

                // Every queued signal gets exactly one RECEIVED trace before any decision is made.
                // The payload is logged as both chars and UTF-8 bytes, for example "é" is 1 char
                // and 2 bytes.
                TraceScreenRoute(
                    "RouteWebRtcSignalAsync",
                    "RECEIVED from Technician | techId=" + techId +
                    " | subCommand=" + subCommand +
                    " | payloadChars=" + payload.Length.ToString() +
                    " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() +
                    " | isReceiverStartSignal=" + isReceiverStartSignal.ToString() +
                    " | isNegotiationSignal=" + isNegotiationSignal.ToString() +
                    " | isCloseCommand=" + isCloseCommand.ToString() +
                    " | isScreensPanelHiddenClose=" + isScreensPanelHiddenClose.ToString() +
                    " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                    " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId));

                // Remember the Technician's receiver capabilities even if they
                // arrived before this viewer reached its pinned host.
                if (isReceiverStartSignal)
                {
                    // Receiver start signals are cached before the inactive-viewer checks, which
                    // may return, so their payload survives even when the signal itself is
                    // dropped.
                    RememberWebRtcReceiverCapabilities(techId, subCommand, payload);
                }

                // With no pinned host, only Close and negotiation signals are handled specially.
                // Any other subcommand falls through to the dynamic fallback route.
                if (!TryGetActiveScreenViewerHost(techId, out _))
                {
                    if (isCloseCommand)
                    {
                        // A screens-panel-hidden Close for an inactive viewer is dropped outright.
                        // Nothing is forwarded and no StopScreens is sent.
                        if (isScreensPanelHiddenClose)
                        {
                            TraceScreenRoute(
                                "RouteWebRtcSignalAsync",
                                "ignored screens-panel-hidden Close for inactive screen viewer; not broadcasting StopScreens | techId=" + techId +
                                " | payloadChars=" + payload.Length.ToString() +
                                " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() +
                                " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                                " | proofBoundary=service-webrtc-close-screens-panel-hidden-ignored-inactive-viewer");
                            return;
                        }

                        TraceScreenRoute(
                            "RouteWebRtcSignalAsync",
                            "ignored Close for inactive screen viewer; broadcasting StopScreens | techId=" + techId +
                            " | payloadChars=" + payload.Length.ToString() +
                            " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() +
                            " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot());

                        await SendStopToAllScreenHostsAsync("Screens\u001F" + techId + "\u001FStopScreens", ct).ConfigureAwait(false);
                        return;
                    }

                    // Negotiation signals for an inactive viewer are dropped. Only a receiver
                    // start signal among them was cached, at the step above.
                    if (isNegotiationSignal)
                    {
                        TraceScreenRoute(
                            "RouteWebRtcSignalAsync",
                            "cached/ignored WebRTC negotiation signal for inactive screen viewer | techId=" + techId +
                            " | subCommand=" + subCommand +
                            " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                            " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId));
                        return;
                    }
                }

                // Signals other than receiver start signals are handed to the
                // cache here, after the inactive-viewer checks.
                if (!isReceiverStartSignal)
                {
                    // Other signals are handed to the cache only after passing the inactive-viewer
                    // checks. A Close or negotiation signal that was dropped above therefore never
                    // reaches this call.
                    RememberWebRtcReceiverCapabilities(techId, subCommand, payload);
                }

                // This has the same layout as the fast path. The payload keeps its inner U+001F
                // separators, so the host receives the technician's original fields.
                string commandBody =
                    "WebRTC" + '\u001F' +
                    techId + '\u001F' +
                    subCommand + '\u001F' +
                    payload;

                bool activeUseHelper;
                // The pinned host is looked up again here. Its out value picks App (false) or
                // Helper (true) for the send and for the suppression check.
                if (TryGetActiveScreenViewerHost(techId, out activeUseHelper))
                {
                    // A screens-panel-hidden Close while the session is locked or on a
                    // secure desktop must not kill the Helper's native sender.
                    if (isScreensPanelHiddenClose && activeUseHelper)
                    {
                        WindowsSessionState suppressCurrentState;
                        string suppressCurrentDesktop;
                        string suppressHelperDesktopName;
                        bool suppressExplicitLock;
                        bool suppressForceHelperActive;
                        // All five fields are copied in one lock so they describe the same moment.
                        // The desktop checks then run outside the lock.
                        lock (_stateSync)
                        {
                            suppressCurrentState = _currentWindowsState;
                            suppressCurrentDesktop = _currentDesktop ?? string.Empty;
                            suppressHelperDesktopName = _helperDesktop ?? string.Empty;
                            suppressExplicitLock = _lastExplicitConsoleLockState;
                            suppressForceHelperActive = _forceSessionHelperUntilUtc > DateTime.UtcNow;
                        }

                        // A desktop counts as secure if IsSecureInteractiveDesktop says so, or if
                        // it is named but not the default desktop. So a non-empty name that
                        // IsDefaultInteractiveDesktop rejects counts as secure even when
                        // IsSecureInteractiveDesktop returns false.
                        bool suppressCurrentDesktopIsSecure = IsSecureInteractiveDesktop(suppressCurrentDesktop) ||
                            (!string.IsNullOrWhiteSpace(suppressCurrentDesktop) && !IsDefaultInteractiveDesktop(suppressCurrentDesktop));
                        bool suppressHelperDesktopIsSecure = IsSecureInteractiveDesktop(suppressHelperDesktopName) ||
                            (!string.IsNullOrWhiteSpace(suppressHelperDesktopName) && !IsDefaultInteractiveDesktop(suppressHelperDesktopName));

                        // Any single condition suppresses the Close, and the default enum value is
                        // treated like Unknown. Example: state Locked on the default desktop is
                        // suppressed. The Close is forwarded only when the state is none of the
                        // four listed, there is no explicit lock, the force deadline has passed
                        // and neither desktop counts as secure.
                        if (suppressCurrentState == WindowsSessionState.Locked ||
                            suppressCurrentState == WindowsSessionState.LoginWindow ||
                            suppressCurrentState == WindowsSessionState.None ||
                            suppressCurrentState == WindowsSessionState.Unknown ||
                            suppressExplicitLock ||
                            suppressForceHelperActive ||
                            suppressCurrentDesktopIsSecure ||
                            suppressHelperDesktopIsSecure)
                        {
                            TraceScreenRoute(
                                "RouteWebRtcSignalAsync",
                                "suppressed screens-panel-hidden WebRTC Close for active secure Helper session; keeping Helper sender alive | techId=" + techId +
                                " | host=Helper" +
                                " | currentState=" + suppressCurrentState.ToString() +
                                " | currentDesktop=" + suppressCurrentDesktop +
                                " | helperDesktop=" + suppressHelperDesktopName +
                                " | explicitLock=" + suppressExplicitLock.ToString() +
                                " | forceHelperActive=" + suppressForceHelperActive.ToString() +
                                " | currentDesktopIsSecure=" + suppressCurrentDesktopIsSecure.ToString() +
                                " | helperDesktopIsSecure=" + suppressHelperDesktopIsSecure.ToString() +
                                " | preserveActiveHelperSender=true" +
                                " | payloadChars=" + payload.Length.ToString() +
                                " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() +
                                " | proofBoundary=service-webrtc-close-screens-panel-hidden-suppressed-for-secure-helper-session");
                            // Returning here means the Close is not forwarded and the viewer stays
                            // registered, so the Helper keeps sending.
                            return;
                        }
                    }

                    TraceScreenRoute(
                        "RouteWebRtcSignalAsync",
                        "ROUTE to PINNED screen host | host=" + (activeUseHelper ? "Helper" : "App") +
                        " | techId=" + techId +
                        " | subCommand=" + subCommand +
                        " | payloadChars=" + payload.Length.ToString() +
                        " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() +
                        " | isScreensPanelHiddenClose=" + isScreensPanelHiddenClose.ToString() +
                        " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                        " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId));

                    // The send is awaited, so unregistering below happens only after the host has
                    // been handed the Close.
                    await SendPipeCommandToScreenHostAsync(commandBody, activeUseHelper, ct, true).ConfigureAwait(false);

                    // Only a Close that IsTechnicianDisconnectWebRtcClose accepts removes the
                    // viewer. Other Closes, including hidden ones that passed suppression, keep
                    // the pin so later signals still reach the same host.
                    if (isCloseCommand && IsTechnicianDisconnectWebRtcClose(payload))
                    {
                        TraceScreenRoute(
                            "RouteWebRtcSignalAsync",
                            "Technician disconnect Close detected; unregistering active viewer | techId=" + techId +
                            " | payloadChars=" + payload.Length.ToString() +
                            " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() +
                            " | proofBoundary=service-webrtc-close-technician-disconnect-unregister-active-viewer");
                        UnregisterActiveScreenViewer(techId, true);
                    }
                    return;
                }

                // Without a pinned viewer, a screens-panel-hidden Close on the dynamic
                // Helper route while the desk is locked would otherwise close the
                // Helper sender.
                bool dynamicUseHelper = ShouldUseSessionHelperForScreens();
                // With no pin, the host comes from the current state on every signal, so
                // consecutive signals for the same techId can land on different hosts.
                bool suppressDynamicHiddenClose = isScreensPanelHiddenClose && dynamicUseHelper;
                if (suppressDynamicHiddenClose)
                {
                    WindowsSessionState suppressCurrentState;
                    string suppressCurrentDesktop;
                    string suppressHelperDesktopName;
                    bool suppressExplicitLock;
                    bool suppressForceHelperActive;
                    // This uses the same snapshot and the same eight suppression conditions as the
                    // pinned branch. The difference is that the Helper here was chosen
                    // dynamically.
                    lock (_stateSync)
                    {
                        suppressCurrentState = _currentWindowsState;
                        suppressCurrentDesktop = _currentDesktop ?? string.Empty;
                        suppressHelperDesktopName = _helperDesktop ?? string.Empty;
                        suppressExplicitLock = _lastExplicitConsoleLockState;
                        suppressForceHelperActive = _forceSessionHelperUntilUtc > DateTime.UtcNow;
                    }

                    bool suppressCurrentDesktopIsSecure = IsSecureInteractiveDesktop(suppressCurrentDesktop) ||
                        (!string.IsNullOrWhiteSpace(suppressCurrentDesktop) && !IsDefaultInteractiveDesktop(suppressCurrentDesktop));
                    bool suppressHelperDesktopIsSecure = IsSecureInteractiveDesktop(suppressHelperDesktopName) ||
                        (!string.IsNullOrWhiteSpace(suppressHelperDesktopName) && !IsDefaultInteractiveDesktop(suppressHelperDesktopName));

                    if (suppressCurrentState == WindowsSessionState.Locked ||
                        suppressCurrentState == WindowsSessionState.LoginWindow ||
                        suppressCurrentState == WindowsSessionState.None ||
                        suppressCurrentState == WindowsSessionState.Unknown ||
                        suppressExplicitLock ||
                        suppressForceHelperActive ||
                        suppressCurrentDesktopIsSecure ||
                        suppressHelperDesktopIsSecure)
                    {
                        TraceScreenRoute(
                            "RouteWebRtcSignalAsync",
                            "suppressed screens-panel-hidden WebRTC Close for dynamic secure Helper route; keeping Helper sender alive | techId=" + techId +
                            " | host=Helper" +
                            " | currentState=" + suppressCurrentState.ToString() +
                            " | currentDesktop=" + suppressCurrentDesktop +
                            " | helperDesktop=" + suppressHelperDesktopName +
                            " | explicitLock=" + suppressExplicitLock.ToString() +
                            " | forceHelperActive=" + suppressForceHelperActive.ToString() +
                            " | currentDesktopIsSecure=" + suppressCurrentDesktopIsSecure.ToString() +
                            " | helperDesktopIsSecure=" + suppressHelperDesktopIsSecure.ToString() +
                            " | preserveActiveHelperSender=true" +
                            " | payloadChars=" + payload.Length.ToString() +
                            " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() +
                            " | proofBoundary=service-webrtc-close-screens-panel-hidden-suppressed-for-dynamic-secure-helper-route");
                        return;
                    }
                }

                TraceScreenRoute(
                    "RouteWebRtcSignalAsync",
                    "ROUTE to FALLBACK dynamic screen host | host=" + (dynamicUseHelper ? "Helper" : "App") +
                    " | techId=" + techId +
                    " | subCommand=" + subCommand +
                    " | payloadChars=" + payload.Length.ToString() +
                    " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() +
                    " | isScreensPanelHiddenClose=" + isScreensPanelHiddenClose.ToString() +
                    " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                    " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId));

                // The fallback send uses the same command layout. The disconnect rule afterwards
                // is the same as in the pinned branch.
                await SendPipeCommandToScreenHostAsync(commandBody, dynamicUseHelper, ct, true).ConfigureAwait(false);

                if (isCloseCommand && IsTechnicianDisconnectWebRtcClose(payload))
                {
                    TraceScreenRoute(
                        "RouteWebRtcSignalAsync",
                        "Technician disconnect Close detected on fallback route; unregistering active viewer | techId=" + techId +
                        " | payloadChars=" + payload.Length.ToString() +
                        " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() +
                        " | proofBoundary=service-webrtc-close-technician-disconnect-unregister-active-viewer-fallback");
                    UnregisterActiveScreenViewer(techId, true);
                }
                return;
            });
        }


        /// <summary>
        /// Returns immediately. A background task sends ScreenNum and then InputReset. Each is
        /// first tried on the realtime input channel and goes to the Helper pipe only when that
        /// call returns false. Each step has its own try/catch, so a failure in the first still
        /// lets the second run, and exceptions are only traced. CancellationToken.None means the
        /// caller's cancellation never stops it.
        /// </summary>
        private void FireAndForgetHelperSidecarScreenSetup(string source, string techId, string screenCommand, string inputResetCommand)
        {
            // An empty techId sends nothing and writes no trace.
            if (string.IsNullOrWhiteSpace(techId)) return;

            TraceScreenRoute(
                source,
                "starting non-blocking Helper sidecar setup | techId=" + techId +
                " | helperSidecarMustNotBlockWebRtc=true" +
                " | screenCommand=" + SanitizeTraceCommand(screenCommand) +
                " | inputResetCommand=" + SanitizeTraceCommand(inputResetCommand) +
                " | proofBoundary=service-helper-sidecar-fire-and-forget");

            Task.Run(async () =>
            {
                try
                {
                    // EnsureSessionHelperRunning is called before each step, not once for both.
                    EnsureSessionHelperRunning();
                    TraceScreenRoute(source + ".HelperSidecar", "BEGIN non-blocking helper ScreenNum sidecar send | techId=" + techId + " | command=" + SanitizeTraceCommand(screenCommand) + " | proofBoundary=service-helper-sidecar-screen-num-before");
                    // A false result from the realtime channel, not an exception, triggers the
                    // pipe fallback with useHelper true.
                    if (!await SendSessionHelperRealtimeInputCommandAsync(screenCommand, CancellationToken.None).ConfigureAwait(false))
                    {
                        await SendPipeCommandToScreenHostAsync(screenCommand, true, CancellationToken.None, true).ConfigureAwait(false);
                    }
                    TraceScreenRoute(source + ".HelperSidecar", "AFTER non-blocking helper ScreenNum sidecar send | techId=" + techId + " | proofBoundary=service-helper-sidecar-screen-num-after");
                }
                catch (Exception ex)
                {
                    TraceScreenRoute(source + ".HelperSidecar", "helper ScreenNum sidecar failed but WebRTC route is not blocked | techId=" + techId + " | error=" + ex.GetType().FullName + ": " + ex.Message + " | proofBoundary=service-helper-sidecar-screen-num-failed-nonblocking");
                }

                try
                {
                    // The InputReset step runs even when ScreenNum failed, because the catch above
                    // has already absorbed that failure.
                    EnsureSessionHelperRunning();
                    TraceScreenRoute(source + ".HelperSidecar", "BEGIN non-blocking helper InputReset sidecar send | techId=" + techId + " | command=" + SanitizeTraceCommand(inputResetCommand) + " | proofBoundary=service-helper-sidecar-input-reset-before");
                    if (!await SendSessionHelperRealtimeInputCommandAsync(inputResetCommand, CancellationToken.None).ConfigureAwait(false))
                    {
                        await SendPipeCommandToScreenHostAsync(inputResetCommand, true, CancellationToken.None, true).ConfigureAwait(false);
                    }
                    TraceScreenRoute(source + ".HelperSidecar", "AFTER non-blocking helper InputReset sidecar send | techId=" + techId + " | proofBoundary=service-helper-sidecar-input-reset-after");
                }
                catch (Exception ex)
                {
                    TraceScreenRoute(source + ".HelperSidecar", "helper InputReset sidecar failed but WebRTC route is not blocked | techId=" + techId + " | error=" + ex.GetType().FullName + ": " + ex.Message + " | proofBoundary=service-helper-sidecar-input-reset-failed-nonblocking");
                }
            });
        }

        /// <summary>
        /// Starts screen sharing for one technician inside the ordered queue. It can skip the start
        /// as a duplicate, or switch hosts by stopping the old one first. It then registers,
        /// starts, marks and replays cached capabilities, in that order.
        /// </summary>
        public Task RouteStartScreensAsync(string techId, CancellationToken ct)
        {
            // StartScreens must not be delayed by a pending secure-desktop wait.
            CancelSessionLockSecureDesktopWait("route-start-screens techId=" + (techId ?? string.Empty));

            return EnqueueOrderedScreenRouteAsync(async () =>
            {
                // State is refreshed inside the queue, so the desktop read below reflects the
                // moment this start actually runs.
                RefreshWindowsState("screen-start");
                bool requestedUseHelper = ShouldUseSessionHelperForScreens();
                bool appConnectedAtStart = IsAppConnected;
                // useHelper is taken from this flag, which is true, so the Helper is the screen
                // host. requestedUseHelper feeds only the trace text and the branch choice below.
                bool forceHelperForContinuousLockPinUnlockSession = true;
                bool useHelper = forceHelperForContinuousLockPinUnlockSession;

                string desktopAtStart;
                DateTime lastAppSeenUtc;
                // The desktop and the last App heartbeat time are read together under _stateSync.
                lock (_stateSync)
                {
                    desktopAtStart = _currentDesktop ?? string.Empty;
                    lastAppSeenUtc = _lastAppSeenUtc;
                }

                // A repeated StartScreens for a viewer already running on its pinned
                // host is only a nudge and must not start a second encoder.
                bool appSeenRecentlyOnArrival = lastAppSeenUtc != DateTime.MinValue &&
                    (DateTime.UtcNow - lastAppSeenUtc) <= TimeSpan.FromSeconds(10);

                // These keep MinValue and empty when no start has been recorded for this viewer.
                DateTime pinnedStartUtcAtArrival = DateTime.MinValue;
                bool pinnedStartUseHelperAtArrival;
                string pinnedStartDesktopAtArrival = string.Empty;
                // alreadyStartedOnArrival needs a live pin and also a recorded start on that same
                // host for the current desktop. A start recorded on another desktop does not
                // count.
                bool hasPinnedHost = TryGetActiveScreenViewerHost(techId, out pinnedStartUseHelperAtArrival);
                bool alreadyStartedOnArrival = hasPinnedHost &&
                    IsActiveScreenViewerAlreadyStartedForHostAndDesktop(techId, pinnedStartUseHelperAtArrival, desktopAtStart, out pinnedStartUtcAtArrival, out pinnedStartDesktopAtArrival);
                // Example: pinned host App, App disconnected, last seen 7 s ago gives true; 12 s
                // ago gives false; MinValue gives false. A Helper pin alone makes it true.
                bool likelyExistingSenderAliveOnArrival = pinnedStartUseHelperAtArrival || appConnectedAtStart || appSeenRecentlyOnArrival;

                // When both hold, nothing is stopped, started or replayed, which leaves the
                // existing encoder as the only sender.
                if (alreadyStartedOnArrival && likelyExistingSenderAliveOnArrival)
                {
                    // -1 marks a missing start time in the trace rather than a huge elapsed value.
                    double msSinceArrivalStart = pinnedStartUtcAtArrival == DateTime.MinValue
                        ? -1
                        : (DateTime.UtcNow - pinnedStartUtcAtArrival).TotalMilliseconds;

                    TraceScreenRoute(
                        "RouteStartScreensAsync",
                        "SKIP repeated StartScreens for viewer already active on its pinned host; StartScreens is a nudge and must never create a second encoder because of a transient App heartbeat gap" +
                        " | techId=" + techId +
                        " | pinnedScreenHost=" + (pinnedStartUseHelperAtArrival ? "Helper" : "App") +
                        " | newlyComputedScreenHost=" + (useHelper ? "Helper" : "App") +
                        " | requestedScreenHost=" + (requestedUseHelper ? "Helper" : "App") +
                        " | desktop=" + desktopAtStart +
                        " | lastStartedDesktop=" + pinnedStartDesktopAtArrival +
                        " | lastStartedUtc=" + pinnedStartUtcAtArrival.ToString("O", CultureInfo.InvariantCulture) +
                        " | msSinceLastStart=" + msSinceArrivalStart.ToString("0.000", CultureInfo.InvariantCulture) +
                        " | appConnectedAtStart=" + appConnectedAtStart.ToString() +
                        " | lastAppSeenAtStart=" + lastAppSeenUtc.ToString("O", CultureInfo.InvariantCulture) +
                        " | appSeenRecentlyAtStart=" + appSeenRecentlyOnArrival.ToString() +
                        " | existingPinnedScreenHostLikelyAlive=" + likelyExistingSenderAliveOnArrival.ToString() +
                        " | preventsAppAndHelperNativeUdpConcurrentSenders=true" +
                        " | proofBoundary=service-startscreens-pinned-host-idempotent-single-video-owner");
                    return;
                }

                // Other technicians' registrations are left untouched; only this techId's entry
                // changes below.
                TraceScreenRoute(
                    "RouteStartScreensAsync",
                    "multi-technician StartScreens accepted without removing existing active screen viewers | techId=" + techId +
                    " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                    " | proofBoundary=service-route-startscreens-preserve-existing-viewers-for-multi-tech");

                DateTime lastStartedUtc;
                string lastStartedDesktop;
                // This check uses the chosen host rather than the pinned one. A hit returns before
                // the replay, so a sender that is already running is not fed the cached
                // capabilities again.
                bool alreadyStartedForHostAndDesktop = IsActiveScreenViewerAlreadyStartedForHostAndDesktop(
                    techId,
                    useHelper,
                    desktopAtStart,
                    out lastStartedUtc,
                    out lastStartedDesktop);
                double msSinceLastStart = lastStartedUtc == DateTime.MinValue
                    ? -1
                    : (DateTime.UtcNow - lastStartedUtc).TotalMilliseconds;

                if (alreadyStartedForHostAndDesktop)
                {
                    TraceScreenRoute(
                        "RouteStartScreensAsync",
                        "SKIP duplicate StartScreens for already-started active viewer; do not replay cached ReceiverCapabilities into an already running sender" +
                        " | techId=" + techId +
                        " | requestedScreenHost=" + (requestedUseHelper ? "Helper" : "App") +
                        " | screenHost=" + (useHelper ? "Helper" : "App") +
                        " | desktop=" + desktopAtStart +
                        " | lastStartedDesktop=" + lastStartedDesktop +
                        " | lastStartedUtc=" + lastStartedUtc.ToString("O", CultureInfo.InvariantCulture) +
                        " | msSinceLastStart=" + msSinceLastStart.ToString("0.000", CultureInfo.InvariantCulture) +
                        " | appConnectedAtStart=" + appConnectedAtStart.ToString() +
                        " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                        " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId) +
                        " | proofBoundary=service-route-startscreens-skip-duplicate-active-viewer-prevent-replay");
                    return;
                }

                // Both branches only make sure the Helper is running and trace why the App was
                // bypassed; the host choice was made earlier. When requestedUseHelper is true,
                // neither branch runs.
                if (!requestedUseHelper && appConnectedAtStart)
                {
                    EnsureSessionHelperRunning();
                    TraceScreenRoute(
                        "RouteStartScreensAsync",
                        "App screen host requested and App is connected, but routing active screen session to Helper to keep one WebRTC sender across Default/Winlogon/Default" +
                        " | techId=" + techId +
                        " | requestedScreenHost=App" +
                        " | actualScreenHost=Helper" +
                        " | desktop=" + desktopAtStart +
                        " | appConnectedAtStart=true" +
                        " | forceHelperForContinuousLockPinUnlockSession=" + forceHelperForContinuousLockPinUnlockSession.ToString() +
                        " | avoidsAppToHelperRenegotiationOnLock=true" +
                        " | avoidsHelperToAppRenegotiationOnUnlock=true" +
                        " | proofBoundary=service-route-startscreens-force-helper-for-continuous-lock-pin-unlock");
                }
                else if (!requestedUseHelper && !appConnectedAtStart)
                {
                    EnsureSessionHelperRunning();
                    TraceScreenRoute(
                        "RouteStartScreensAsync",
                        "App screen host requested but App pipe is disconnected; routing to Helper immediately to avoid slow App pipe retry path" +
                        " | techId=" + techId +
                        " | requestedScreenHost=App" +
                        " | actualScreenHost=Helper" +
                        " | desktop=" + desktopAtStart +
                        " | appConnectedAtStart=false" +
                        " | helperFallbackForDisconnectedApp=true" +
                        " | forceHelperForContinuousLockPinUnlockSession=" + forceHelperForContinuousLockPinUnlockSession.ToString() +
                        " | proofBoundary=service-route-startscreens-app-disconnected-helper-fallback");
                }

                // If the pinned host differs from the chosen one, the old host gets
                // StopScreensForHostSwitch and there is a 150 ms pause before the new host is
                // registered and started. If ct is cancelled during the delay, the queued action
                // throws and no registration happens.
                if (hasPinnedHost && pinnedStartUseHelperAtArrival != useHelper)
                {
                    string stopCommand = "Screens\u001F" + techId + "\u001FStopScreensForHostSwitch";

                    TraceScreenRoute(
                        "RouteStartScreensAsync",
                        "stopping the previous screen host before starting the replacement host so two independent H264 encoders can never share one native UDP session" +
                        " | techId=" + techId +
                        " | oldScreenHost=" + (pinnedStartUseHelperAtArrival ? "Helper" : "App") +
                        " | newScreenHost=" + (useHelper ? "Helper" : "App") +
                        " | desktop=" + desktopAtStart +
                        " | singleVideoOwner=true" +
                        " | proofBoundary=service-startscreens-stop-old-host-before-new-host");

                    await SendPipeCommandToScreenHostAsync(stopCommand, pinnedStartUseHelperAtArrival, ct, true).ConfigureAwait(false);
                    await Task.Delay(150, ct).ConfigureAwait(false);
                }

                // The viewer is registered before the start is sent. MarkActiveScreenViewerStarted
                // runs only after the send completes, so the duplicate checks match this viewer
                // only once its start has gone out.
                RegisterActiveScreenViewer(techId, useHelper);
                EnsureSessionHelperRunning();

                // The start command reuses the Screens prefix and the U+001F separator that
                // StopScreens uses.
                string screenCommand = "Screens\u001F" + techId + "\u001FStartScreens";

                TraceScreenRoute(
                    "RouteStartScreensAsync",
                    "techId=" + techId +
                    " | requestedScreenHost=" + (requestedUseHelper ? "Helper" : "App") +
                    " | screenHost=" + (useHelper ? "Helper" : "App") +
                    " | inputHost=Helper" +
                    " | desktop=" + desktopAtStart +
                    " | appConnectedAtStart=" + appConnectedAtStart.ToString() +
                    " | helperFallbackForDisconnectedApp=" + (!requestedUseHelper && !appConnectedAtStart).ToString() +
                    " | forceHelperForContinuousLockPinUnlockSession=" + forceHelperForContinuousLockPinUnlockSession.ToString() +
                    " | appHostDeliberatelyBypassedForActiveScreenSession=" + (!requestedUseHelper && appConnectedAtStart).ToString() +
                    " | helperSidecarMustNotBlockWebRtc=true" +
                    " | proofBoundary=service-route-startscreens-enter");

                // StartScreens must be fast: send it to the actual screen host first.
                // Helper sidecar setup and the ReceiverCapabilities replay follow.
                await SendPipeCommandToScreenHostAsync(screenCommand, useHelper, ct, true).ConfigureAwait(false);
                // The timestamp is taken after the send. It and desktopAtStart are what
                // IsActiveScreenViewerAlreadyStartedForHostAndDesktop reports on the next
                // StartScreens.
                MarkActiveScreenViewerStarted(techId, useHelper, desktopAtStart, DateTime.UtcNow);

                // When the App hosts the screen, the Helper still gets ScreenNum and
                // InputReset in the background without blocking StartScreens.
                if (!useHelper)
                {
                    // These follow the Screens layout. The sidecar is not awaited, so this method
                    // goes straight on to the replay.
                    string helperScreenCommand = "Screens\u001F" + techId + "\u001FScreenNum\u001F0";
                    string helperInputResetCommand = "Screens\u001F" + techId + "\u001FInputReset";
                    FireAndForgetHelperSidecarScreenSetup("RouteStartScreensAsync", techId, helperScreenCommand, helperInputResetCommand);
                }

                TraceScreenRoute(
                    "RouteStartScreensAsync",
                    "BEFORE replaying cached ReceiverCapabilities after primary screen host start | techId=" + techId +
                    " | screenHost=" + (useHelper ? "Helper" : "App") +
                    " | appConnectedAtStart=" + appConnectedAtStart.ToString() +
                    " | helperFallbackForDisconnectedApp=" + (!requestedUseHelper && !appConnectedAtStart).ToString() +
                    " | helperSidecarMustNotBlockWebRtc=true" +
                    " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId) +
                    " | proofBoundary=service-route-startscreens-before-replay-receiver-capabilities");

                // The replay goes to the same host the start went to. Capabilities cached on
                // arrival, before this viewer had a pin, therefore reach the sender that was just
                // started.
                await ReplayWebRtcReceiverCapabilitiesToScreenHostAsync(techId, useHelper, ct, 0).ConfigureAwait(false);

                // The AFTER trace repeats the cache snapshot so the log shows the cache state on
                // both sides of the replay.
                TraceScreenRoute(
                    "RouteStartScreensAsync",
                    "AFTER replaying cached ReceiverCapabilities after primary screen host start | techId=" + techId +
                    " | screenHost=" + (useHelper ? "Helper" : "App") +
                    " | appConnectedAtStart=" + appConnectedAtStart.ToString() +
                    " | helperFallbackForDisconnectedApp=" + (!requestedUseHelper && !appConnectedAtStart).ToString() +
                    " | helperSidecarMustNotBlockWebRtc=true" +
                    " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId) +
                    " | proofBoundary=service-route-startscreens-after-replay-receiver-capabilities");
            });
        }
    }
}
