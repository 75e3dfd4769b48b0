/*
 * Moves every active technician screen viewer between the App and Helper screen hosts, or
 * refreshes it in place, by sending field-separated pipe commands to the chosen host. The final
 * host is settled first: a Helper-pinned viewer or a disconnected App pipe overrides an App
 * request. A locked snapshot of the viewers then feeds one of two exclusive branches: an in-place
 * refresh when no viewer's last started host differs, or otherwise a per-viewer stop/start
 * sequence. The shared state is _activeScreenViewers and _currentDesktop, always read under
 * _stateSync and updated through MarkActiveScreenViewerStarted and SetActiveScreenViewerHost. For
 * each moved viewer, the technician receiver is closed first, then the new host is started and the
 * cached ReceiverCapabilities are replayed; only after that is the old host stopped.
 */
using System;
using System.Globalization;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        /// <summary>
        /// The final host lives in useHelper, which may be overridden to true below.
        /// requestedUseHelper keeps the caller's value and is used only in trace text.
        /// </summary>
        private async Task SwitchActiveScreenHostCoreAsync(bool useHelper, CancellationToken ct, bool forceStartRequestedHost = false)
        {
            // This coordinator is the single place where screen hosts change. A forced start is skipped when the
            // same viewer is already running on the same requested host and desktop, which avoids duplicate
            // StartScreens and duplicate receiver-capability replays.
            var requestedUseHelper = useHelper;
            // Called before any state is read under _stateSync, so the pin check, the snapshot and
            // the desktop reads below all happen after it.
            RefreshWindowsState("switch-active-screen-host");

            // An active screen session that is pinned to Helper keeps the Helper host, so an App request does not
            // disconnect viewers that are meant to stay on Helper.
            var preferHelperBecauseActiveScreenSessionIsPinned = false;
            if (!useHelper)
            {
                lock (_stateSync)
                {
                    // One viewer with UseHelper set is enough to pin, and null entries are
                    // ignored. Example: viewer A on App and viewer B on Helper with an App request
                    // end with useHelper true, so A, if last started on App, is moved to Helper
                    // below rather than B to App.
                    preferHelperBecauseActiveScreenSessionIsPinned = _activeScreenViewers.Any(pair => pair.Value != null && pair.Value.UseHelper);
                }

                if (preferHelperBecauseActiveScreenSessionIsPinned)
                {
                    useHelper = true;
                    TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "suppressed App host request because an active screen session is pinned to Helper for uninterrupted Default/Winlogon/Default capture | requestedScreenHost=App | actualScreenHost=Helper | forceStartRequestedHost=" + forceStartRequestedHost.ToString() + " | technicianReceiverCloseSuppressed=true | nativeNegotiationRestartSuppressed=true | proofBoundary=service-switch-host-preserve-active-helper-session");
                }
            }

            // The App connection is read only once. The fallback decision and every trace use this
            // value, even if the pipe reconnects while the method awaits.
            var appConnectedAtSwitchEntry = IsAppConnected;
            var helperFallbackForDisconnectedApp = false;
            // Reached only when the request is still App after the pin check, so
            // helperFallbackForDisconnectedApp and the pin flag are never both true.
            if (!useHelper && !appConnectedAtSwitchEntry)
            {
                useHelper = true;
                helperFallbackForDisconnectedApp = true;
                TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "App screen host requested but App pipe is disconnected; overriding requested host to Helper | requestedScreenHost=App | actualScreenHost=Helper | appConnectedAtSwitchEntry=false | forceStartRequestedHost=" + forceStartRequestedHost.ToString() + " | proofBoundary=service-switch-host-app-disconnected-helper-fallback-before-viewer-split");
            }

            ActiveScreenViewerSnapshot[] snapshot;
            lock (_stateSync)
            {
                // The copy is taken under the lock so that no lock is held across the pipe awaits
                // below, and viewers added or removed meanwhile don't change this run. Null
                // entries are dropped, a negative screen index becomes 0 and a null desktop
                // becomes an empty string.
                snapshot = _activeScreenViewers
                    .Where(pair => pair.Value != null)
                    .Select(pair => new ActiveScreenViewerSnapshot
                    {
                        TechId = pair.Key,
                        ScreenIndex = Math.Max(0, pair.Value.ScreenIndex),
                        UseHelper = pair.Value.UseHelper,
                        LastStartedUseHelper = pair.Value.LastStartedUseHelper,
                        LastStartedDesktop = pair.Value.LastStartedDesktop ?? string.Empty,
                        LastStartedUtc = pair.Value.LastStartedUtc
                    })
                    .ToArray();
            }

            TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "requestedScreenHost=" + (requestedUseHelper ? "Helper" : "App") + " | actualScreenHost=" + (useHelper ? "Helper" : "App") + " | inputHost=Helper | viewerCount=" + snapshot.Length.ToString(CultureInfo.InvariantCulture) + " | forceStartRequestedHost=" + forceStartRequestedHost.ToString() + " | appConnectedAtSwitchEntry=" + appConnectedAtSwitchEntry.ToString() + " | helperFallbackForDisconnectedApp=" + helperFallbackForDisconnectedApp.ToString() + " | activeHelperPinOverridesAppRequest=" + preferHelperBecauseActiveScreenSessionIsPinned.ToString() + " | helperSidecarMustNotBlockWebRtc=true");
            // With no viewers, no command is sent to either host; the entry trace above has still
            // been written.
            if (snapshot.Length == 0)
            {
                return;
            }

            // The change test compares against LastStartedUseHelper, the host the viewer was last
            // started on, not against UseHelper. Example: with useHelper true, a viewer last
            // started on App is changed and one last started on Helper is not. Because the
            // in-place list is empty whenever any viewer changed, unchanged viewers in a mixed run
            // get no refresh at all.
            var changedViewers = snapshot
                .Where(viewer => viewer.LastStartedUseHelper != useHelper)
                .ToArray();

            // When no viewer changes its host, every viewer is refreshed in place on the requested host.
            // A forced switch on the same host and desktop is suppressed; a forced switch otherwise sends the
            // requested pipe commands and replays ReceiverCapabilities again. Changed hosts run through the
            // stop/start coordinator below.
            var viewersAlreadyOnRequestedHost = changedViewers.Length == 0
                ? snapshot
                : new ActiveScreenViewerSnapshot[0];

            // Runs only when no viewer changed host, so every viewer here has LastStartedUseHelper
            // equal to useHelper.
            foreach (var viewer in viewersAlreadyOnRequestedHost)
            {
                var alreadyTechId = viewer.TechId;
                var alreadyScreenIndex = Math.Max(0, viewer.ScreenIndex);
                // A blank tech id gets no command and no trace.
                if (string.IsNullOrWhiteSpace(alreadyTechId))
                {
                    continue;
                }

                // The desktop is read again for each viewer because the awaits for earlier viewers
                // let it change in between.
                string currentDesktopForAlreadyOnRequestedHost;
                lock (_stateSync)
                {
                    currentDesktopForAlreadyOnRequestedHost = _currentDesktop ?? string.Empty;
                }

                var alreadyLastStartedUtcForRequestedHost = viewer.LastStartedUtc;
                var alreadyLastStartedDesktopForRequestedHost = viewer.LastStartedDesktop ?? string.Empty;
                // A viewer counts as already running if it was started at least once
                // (LastStartedUtc is not DateTime.MinValue) and its last desktop matches the
                // current one, ignoring case, with null treated as empty. The host test always
                // holds in this loop. Example: last started on "Default" with current "default"
                // gives true; current "Winlogon" gives false.
                var alreadySameHostSameDesktop = alreadyLastStartedUtcForRequestedHost != DateTime.MinValue
                    && viewer.LastStartedUseHelper == useHelper
                    && string.Equals(alreadyLastStartedDesktopForRequestedHost ?? string.Empty, currentDesktopForAlreadyOnRequestedHost ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                // The age appears only in traces. TimeSpan.MaxValue marks a viewer that was never
                // started and is printed as "never".
                var alreadyLastStartAge = alreadyLastStartedUtcForRequestedHost == DateTime.MinValue
                    ? TimeSpan.MaxValue
                    : (DateTime.UtcNow - alreadyLastStartedUtcForRequestedHost);
                // Only a forced request can be suppressed; a non-forced request always takes the
                // light refresh at the end of this chain, whatever its desktop.
                var suppressRedundantForcedRequestedHostRestartForSameHostDesktop = forceStartRequestedHost
                    && alreadySameHostSameDesktop;

                TraceScreenRoute(
                    "SwitchActiveScreenHostCoreAsync",
                    "already-on-requested-screen-host | techId=" + alreadyTechId +
                    " | requestedScreenHost=" + (requestedUseHelper ? "Helper" : "App") +
                    " | screenHost=" + (useHelper ? "Helper" : "App") +
                    " | inputHost=Helper | forceStartRequestedHost=" + forceStartRequestedHost.ToString() +
                    " | lastStartedUseHelper=" + viewer.LastStartedUseHelper.ToString() +
                    " | lastStartedDesktop=" + alreadyLastStartedDesktopForRequestedHost +
                    " | currentDesktop=" + currentDesktopForAlreadyOnRequestedHost +
                    " | desktopChangedSinceLastStart=" + (!string.Equals(alreadyLastStartedDesktopForRequestedHost ?? string.Empty, currentDesktopForAlreadyOnRequestedHost ?? string.Empty, StringComparison.OrdinalIgnoreCase)).ToString() +
                    " | sameHostSameDesktopAlreadyStarted=" + alreadySameHostSameDesktop.ToString() +
                    " | lastStartAgeMs=" + (alreadyLastStartAge == TimeSpan.MaxValue ? "never" : ((long)alreadyLastStartAge.TotalMilliseconds).ToString(CultureInfo.InvariantCulture)) +
                    " | suppressRedundantForcedRestart=" + suppressRedundantForcedRequestedHostRestartForSameHostDesktop.ToString() +
                    " | suppressionHasNoAgeLimit=true | appConnectedAtSwitchEntry=" + appConnectedAtSwitchEntry.ToString() +
                    " | helperFallbackForDisconnectedApp=" + helperFallbackForDisconnectedApp.ToString() +
                    " | cachedReceiverCapabilities=" + BuildReceiverCapabilitiesCacheTrace(alreadyTechId) +
                    " | helperSidecarMustNotBlockWebRtc=true | proofBoundary=service-switch-host-already-on-requested-enter");

                // Fields are joined with U+001F, the ASCII unit separator. Example: tech id T1
                // with screen index 2 gives the four fields Screens, T1, ScreenNum and 2.
                var alreadyStartScreensCommand = "Screens\u001F" + alreadyTechId + "\u001FStartScreens";
                var alreadyScreenNumCommand = "Screens\u001F" + alreadyTechId + "\u001FScreenNum\u001F" + alreadyScreenIndex;
                var alreadyInputResetCommand = "Screens\u001F" + alreadyTechId + "\u001FInputReset";

                // Nothing is sent to either host and the viewer's start record is left as it is;
                // only traces are written, however old the last start is.
                if (suppressRedundantForcedRequestedHostRestartForSameHostDesktop)
                {
                    TraceScreenRoute(
                        "SwitchActiveScreenHostCoreAsync",
                        "suppressed redundant already-requested forced restart with no age limit because same host and same desktop are already active | techId=" + alreadyTechId +
                        " | screenHost=" + (useHelper ? "Helper" : "App") +
                        " | currentDesktop=" + currentDesktopForAlreadyOnRequestedHost +
                        " | lastStartedDesktop=" + alreadyLastStartedDesktopForRequestedHost +
                        " | lastStartAgeMs=" + (alreadyLastStartAge == TimeSpan.MaxValue ? "never" : ((long)alreadyLastStartAge.TotalMilliseconds).ToString(CultureInfo.InvariantCulture)) +
                        " | suppressionHasNoAgeLimit=true | avoidsDuplicateStartScreens=true | avoidsDuplicateReceiverCapabilitiesReplay=true | proofBoundary=service-switch-host-already-on-requested-redundant-force-suppressed-no-age-limit");

                    if (useHelper)
                    {
                        TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "skipped Helper ScreenNum/InputReset during redundant already-on-Helper refresh because same host and same desktop are already active | techId=" + alreadyTechId + " | screenHost=Helper | screenIndex=" + alreadyScreenIndex.ToString(CultureInfo.InvariantCulture) + " | inputHost=Helper | avoidsHelperPipeRoundTrips=true | proofBoundary=service-switch-host-already-on-helper-skip-redundant-screen-num-inputreset");
                    }
                    else
                    {
                        TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "skipped App ScreenNum/InputReset during redundant already-on-App refresh so Answer/Ice cannot be blocked behind nonessential App pipe commands | techId=" + alreadyTechId + " | screenHost=App | screenIndex=" + alreadyScreenIndex.ToString(CultureInfo.InvariantCulture) + " | inputHost=Helper | proofBoundary=service-switch-host-already-on-app-skip-nonessential-screen-num-inputreset");
                    }
                    TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "same-host same-desktop refresh completed without StartScreens or ReceiverCapabilities replay | techId=" + alreadyTechId + " | screenHost=" + (useHelper ? "Helper" : "App") + " | proofBoundary=service-switch-host-same-host-same-desktop-light-refresh-complete");
                }
                else if (forceStartRequestedHost)
                {
                    // When Helper already captured this viewer, the Helper sender follows the current input desktop
                    // itself, so the viewer is only marked as started again instead of stopping and restarting Screens.
                    // The same-desktop case is already handled above, so this branch is reached
                    // for a Helper viewer, started at least once, whose desktop changed since that
                    // start. A viewer that was never started falls through to the full
                    // close-and-restart below.
                    var permittedDesktopChangeHelperRecoveryWithoutStopStart = useHelper
                        && viewer.LastStartedUseHelper
                        && alreadyLastStartedUtcForRequestedHost != DateTime.MinValue;

                    if (permittedDesktopChangeHelperRecoveryWithoutStopStart)
                    {
                        // Called with a 90-second span before the viewer's start record is
                        // updated.
                        ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                        // Recording the current desktop means a later forced request on this same
                        // desktop takes the suppression branch above.
                        MarkActiveScreenViewerStarted(alreadyTechId, true, currentDesktopForAlreadyOnRequestedHost, DateTime.UtcNow);
                        TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "suppressed same-Helper forced restart during desktop change because Helper native sender captures current input desktop per frame | techId=" + alreadyTechId + " | screenHost=Helper | lastStartedDesktop=" + alreadyLastStartedDesktopForRequestedHost + " | currentDesktop=" + currentDesktopForAlreadyOnRequestedHost + " | desktopChangedSinceLastStart=" + (!string.Equals(alreadyLastStartedDesktopForRequestedHost ?? string.Empty, currentDesktopForAlreadyOnRequestedHost ?? string.Empty, StringComparison.OrdinalIgnoreCase)).ToString() + " | StartScreensSuppressed=true | ReceiverCapabilitiesReplaySuppressed=true | TechnicianReceiverCloseSuppressed=true | ScreenNumInputResetSuppressed=true | proofBoundary=service-switch-host-same-helper-desktop-change-force-restart-suppressed");
                    }
                    else
                    {
                        // The receiver close names the same host as both old and new, and a 150 ms
                        // pause follows. A cancellation during the pause propagates out of the
                        // method after the close has already been sent.
                        await SendTechnicianNativeReceiverCloseForScreenHostSwitchAsync(alreadyTechId, useHelper ? "Helper" : "App", useHelper ? "Helper" : "App", "same-screen-host-force-restart-before-new-offer", ct).ConfigureAwait(false);
                        await Task.Delay(150, ct).ConfigureAwait(false);
                        // StartScreens goes only to the requested host. For App, the screen number
                        // and input reset reach the Helper through the sidecar setup below
                        // instead.
                        await SendPipeCommandToScreenHostAsync(alreadyStartScreensCommand, useHelper, ct, suppressTechnicianViewerRefresh: true).ConfigureAwait(false);
                        if (useHelper)
                        {
                            await SendPipeCommandToScreenHostAsync(alreadyScreenNumCommand, true, ct, suppressTechnicianViewerRefresh: true).ConfigureAwait(false);
                            await SendPipeCommandToScreenHostAsync(alreadyInputResetCommand, true, ct, suppressTechnicianViewerRefresh: true).ConfigureAwait(false);
                        }
                        else
                        {
                            TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "skipped App ScreenNum/InputReset before ReceiverCapabilities during already-on-App force start so offer creation is not delayed by nonessential App pipe commands | techId=" + alreadyTechId + " | screenHost=App | screenIndex=" + alreadyScreenIndex.ToString(CultureInfo.InvariantCulture) + " | inputHost=Helper | proofBoundary=service-switch-host-already-on-app-force-start-skip-preoffer-screen-num-inputreset");
                        }
                        // The start record is written before the replay is awaited, with the
                        // current desktop, so a later forced request on this desktop is
                        // suppressed.
                        MarkActiveScreenViewerStarted(alreadyTechId, useHelper, currentDesktopForAlreadyOnRequestedHost, DateTime.UtcNow);
                        if (!useHelper)
                        {
                            EnsureSessionHelperRunning();
                            FireAndForgetHelperSidecarScreenSetup("SwitchActiveScreenHostCoreAsync.AlreadyOnRequested.ForceStart", alreadyTechId, alreadyScreenNumCommand, alreadyInputResetCommand);
                        }
                        // The replay is the last step of the forced path and comes after
                        // StartScreens, so the cached capabilities reach a host that has already
                        // been told to start.
                        await ReplayWebRtcReceiverCapabilitiesToScreenHostAsync(alreadyTechId, useHelper, ct).ConfigureAwait(false);
                        TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "already-on-requested forced StartScreens completed and cached ReceiverCapabilities replayed | techId=" + alreadyTechId + " | screenHost=" + (useHelper ? "Helper" : "App") + " | currentDesktop=" + currentDesktopForAlreadyOnRequestedHost + " | proofBoundary=service-switch-host-already-on-requested-force-start-after-replay");
                    }
                }
                else
                {
                    // The non-forced path sends no StartScreens and leaves the start record
                    // untouched; only Helper receives ScreenNum and InputReset over its pipe.
                    if (useHelper)
                    {
                        await SendPipeCommandToScreenHostAsync(alreadyScreenNumCommand, true, ct, suppressTechnicianViewerRefresh: true).ConfigureAwait(false);
                        await SendPipeCommandToScreenHostAsync(alreadyInputResetCommand, true, ct, suppressTechnicianViewerRefresh: true).ConfigureAwait(false);
                    }
                    else
                    {
                        TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "skipped App ScreenNum/InputReset during already-on-App non-forced refresh because input host is Helper and App pipe commands must not block signaling | techId=" + alreadyTechId + " | screenHost=App | screenIndex=" + alreadyScreenIndex.ToString(CultureInfo.InvariantCulture) + " | inputHost=Helper | proofBoundary=service-switch-host-already-on-app-nonforced-skip-screen-num-inputreset");
                    }

                    // For App, the Helper is started if needed and given the screen setup without
                    // being awaited.
                    if (!useHelper)
                    {
                        EnsureSessionHelperRunning();
                        FireAndForgetHelperSidecarScreenSetup("SwitchActiveScreenHostCoreAsync.AlreadyOnRequested", alreadyTechId, alreadyScreenNumCommand, alreadyInputResetCommand);
                    }
                }

                TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "already-on-requested-screen-host completed | techId=" + alreadyTechId + " | screenHost=" + (useHelper ? "Helper" : "App") + " | forceStartRequestedHost=" + forceStartRequestedHost.ToString() + " | helperSidecarMustNotBlockWebRtc=true | proofBoundary=service-switch-host-already-on-requested-after-primary-host");
            }

            // Ends here whenever the in-place branch ran, since that branch and the per-viewer
            // switch below never both run.
            if (changedViewers.Length == 0)
            {
                TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "completed-non-destructive-or-forced-refresh-only | requestedScreenHost=" + (requestedUseHelper ? "Helper" : "App") + " | actualScreenHost=" + (useHelper ? "Helper" : "App") + " | viewerCount=" + snapshot.Length.ToString(CultureInfo.InvariantCulture) + " | switchedViewerCount=0 | forceStartRequestedHost=" + forceStartRequestedHost.ToString() + " | helperFallbackForDisconnectedApp=" + helperFallbackForDisconnectedApp.ToString() + " | helperSidecarMustNotBlockWebRtc=true");
                return;
            }

            // Each viewer is handled to completion, awaits included, before the next one starts,
            // so later viewers wait for all earlier switches.
            foreach (var viewer in changedViewers)
            {
                var techId = viewer.TechId;
                var screenIndex = Math.Max(0, viewer.ScreenIndex);
                if (string.IsNullOrWhiteSpace(techId))
                {
                    continue;
                }

                // The old host is the one the viewer was last started on, the same field the
                // selection above used. The fast-path test and the old-host stop below go by this
                // value.
                var oldUseHelper = viewer.LastStartedUseHelper;
                var oldScreenHostForThisViewer = oldUseHelper ? "Helper" : "App";
                var newScreenHostForThisViewer = useHelper ? "Helper" : "App";
                string currentDesktopAtSwitch;
                // The desktop read here is also the one recorded for the viewer's new start.
                lock (_stateSync)
                {
                    currentDesktopAtSwitch = _currentDesktop ?? string.Empty;
                }
                TraceScreenRoute(
                    "SwitchActiveScreenHostCoreAsync",
                    "real-screen-host-change-starting-requested-host-before-stopping-old-host | techId=" + techId +
                    " | requestedScreenHost=" + (requestedUseHelper ? "Helper" : "App") +
                    " | oldScreenHost=" + oldScreenHostForThisViewer +
                    " | newScreenHost=" + newScreenHostForThisViewer +
                    " | forceStartRequestedHost=" + forceStartRequestedHost.ToString() +
                    " | currentDesktop=" + currentDesktopAtSwitch +
                    " | appConnectedAtSwitchEntry=" + appConnectedAtSwitchEntry.ToString() +
                    " | helperFallbackForDisconnectedApp=" + helperFallbackForDisconnectedApp.ToString() +
                    " | helperSidecarMustNotBlockWebRtc=true | oldHostStopWillBeBestEffort=true | technicianReceiverWillBeClosedBeforeNewOffer=true | proofBoundary=service-switch-host-real-change-enter");

                // The technician receiver is closed before anything is sent to either host, then
                // 150 ms pass. A cancellation in that pause leaves the receiver closed and the
                // viewer's host not yet updated.
                await SendTechnicianNativeReceiverCloseForScreenHostSwitchAsync(techId, oldScreenHostForThisViewer, newScreenHostForThisViewer, "real-screen-host-change-before-new-offer", ct).ConfigureAwait(false);

                await Task.Delay(150, ct).ConfigureAwait(false);

                // The viewer's host is set to the requested one before any start command, and
                // Helper is made to run before commands are sent to it.
                SetActiveScreenViewerHost(techId, useHelper);
                if (useHelper)
                {
                    EnsureSessionHelperRunning();
                }

                // These same commands serve the start, the second input reset after the old-host
                // stop is queued, and the sidecar setup.
                var startCommand = "Screens\u001F" + techId + "\u001FStartScreens";
                var screenNumCommand = "Screens\u001F" + techId + "\u001FScreenNum\u001F" + screenIndex;
                var inputResetCommand = "Screens\u001F" + techId + "\u001FInputReset";

                // From Helper back to App, StartScreens is sent first, cached ReceiverCapabilities are replayed and the
                // App ScreenNum/InputReset round trips before the offer are skipped. The old Helper is stopped shortly
                // afterwards outside the route queue.
                if (!useHelper && oldUseHelper)
                {
                    // Only StartScreens is awaited on App before the replay, and the start is
                    // recorded right after it. ScreenNum and InputReset still reach the Helper
                    // through the sidecar setup, which is not awaited.
                    await SendPipeCommandToScreenHostAsync(startCommand, false, ct, suppressTechnicianViewerRefresh: true).ConfigureAwait(false);
                    MarkActiveScreenViewerStarted(techId, false, currentDesktopAtSwitch, DateTime.UtcNow);
                    EnsureSessionHelperRunning();
                    FireAndForgetHelperSidecarScreenSetup("SwitchActiveScreenHostCoreAsync.RealChange.HelperToApp.PreOfferFastPath", techId, screenNumCommand, inputResetCommand);
                    TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "Helper->App fast path skipped App ScreenNum/InputReset before ReceiverCapabilities so App offer creation is not delayed by nonessential App pipe commands | techId=" + techId + " | oldScreenHost=Helper | newScreenHost=App | screenIndex=" + screenIndex.ToString(CultureInfo.InvariantCulture) + " | inputHost=Helper | StartScreensAlreadySent=true | AppScreenNumBeforeOfferSkipped=true | AppInputResetBeforeOfferSkipped=true | proofBoundary=service-helper-to-app-skip-preoffer-app-screen-num-inputreset");
                    TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "BEFORE replaying cached ReceiverCapabilities after requested host start | techId=" + techId + " | screenHost=App | helperSidecarMustNotBlockWebRtc=true | technicianReceiverClosedBeforeNewOffer=true | cache=" + BuildReceiverCapabilitiesCacheTrace(techId) + " | proofBoundary=service-switch-host-before-replay-receiver-capabilities");
                    await ReplayWebRtcReceiverCapabilitiesToScreenHostAsync(techId, false, ct).ConfigureAwait(false);
                    TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "AFTER replaying cached ReceiverCapabilities after requested host start | techId=" + techId + " | screenHost=App | helperSidecarMustNotBlockWebRtc=true | technicianReceiverClosedBeforeNewOffer=true | cache=" + BuildReceiverCapabilitiesCacheTrace(techId) + " | routeQueueReleasedImmediatelyForAnswerAndIce=true | proofBoundary=service-switch-host-after-replay-receiver-capabilities");

                    var stopOldHostCommandFastPath = "Screens\u001F" + techId + "\u001FStopScreensForHostSwitch";
                    TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "returning ordered route queue immediately after App ReceiverCapabilities replay; old Helper stop delayed outside route queue so Technician Answer/Ice can route immediately | techId=" + techId + " | oldScreenHost=Helper | newScreenHost=App | oldHelperStopDelayedMs=350 | AppScreenNumBeforeOfferSkipped=true | AppInputResetBeforeOfferSkipped=true | duplicatePostReplayInputResetSkipped=true | duplicateAfterStopHelperSidecarSkipped=true | technicianRefreshSkipped=true | proofBoundary=service-helper-to-app-release-route-queue-before-old-helper-stop");
                    // The old Helper is stopped on the thread pool after 350 ms, with no
                    // cancellation token and bestEffortFail set. This method does not await it, so
                    // the next viewer, or the caller, proceeds while the stop is still pending.
                    _ = Task.Run(async () =>
                    {
                        try { await Task.Delay(350).ConfigureAwait(false); } catch { }
                        await SendPipeCommandToScreenHostAsync(stopOldHostCommandFastPath, true, CancellationToken.None, suppressTechnicianViewerRefresh: true, logSuccessfulSend: false, bestEffortFail: true).ConfigureAwait(false);
                    });
                    // The continue skips the general path, so this viewer gets no second
                    // InputReset and no SendTechnicianScreenHostRefreshAsync.
                    continue;
                }

                // The general path handles every other change, including every move to Helper. All
                // three commands are awaited on the new host in order, and only then is the start
                // recorded.
                await SendPipeCommandToScreenHostAsync(startCommand, useHelper, ct, suppressTechnicianViewerRefresh: true).ConfigureAwait(false);
                await SendPipeCommandToScreenHostAsync(screenNumCommand, useHelper, ct, suppressTechnicianViewerRefresh: true).ConfigureAwait(false);
                await SendPipeCommandToScreenHostAsync(inputResetCommand, useHelper, ct, suppressTechnicianViewerRefresh: true).ConfigureAwait(false);

                MarkActiveScreenViewerStarted(techId, useHelper, currentDesktopAtSwitch, DateTime.UtcNow);

                // For App, the Helper is still kept running and given the screen setup as a
                // sidecar, without being awaited.
                if (!useHelper)
                {
                    EnsureSessionHelperRunning();
                    FireAndForgetHelperSidecarScreenSetup("SwitchActiveScreenHostCoreAsync.RealChange", techId, screenNumCommand, inputResetCommand);
                }

                TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "BEFORE replaying cached ReceiverCapabilities after requested host start | techId=" + techId + " | screenHost=" + newScreenHostForThisViewer + " | helperSidecarMustNotBlockWebRtc=true | technicianReceiverClosedBeforeNewOffer=true | cache=" + BuildReceiverCapabilitiesCacheTrace(techId) + " | proofBoundary=service-switch-host-before-replay-receiver-capabilities");
                // The replay follows the recorded start and comes before the old host is stopped.
                await ReplayWebRtcReceiverCapabilitiesToScreenHostAsync(techId, useHelper, ct).ConfigureAwait(false);
                TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "AFTER replaying cached ReceiverCapabilities after requested host start | techId=" + techId + " | screenHost=" + newScreenHostForThisViewer + " | helperSidecarMustNotBlockWebRtc=true | technicianReceiverClosedBeforeNewOffer=true | cache=" + BuildReceiverCapabilitiesCacheTrace(techId) + " | routeQueueReleasedImmediatelyForAnswerAndIce=" + ((!useHelper && oldUseHelper).ToString()) + " | proofBoundary=service-switch-host-after-replay-receiver-capabilities");

                // The old screen host is stopped only after the requested host was started and the cached
                // ReceiverCapabilities were replayed; the stop is best effort and does not block the route queue.
                var stopOldHostCommand = "Screens\u001F" + techId + "\u001FStopScreensForHostSwitch";
                // Unlike the fast path, this 350 ms wait is awaited with the token. It delays the
                // next viewer, and a cancellation here still queues the old-host stop before the
                // method ends.
                try { await Task.Delay(350, ct).ConfigureAwait(false); } catch (OperationCanceledException) { StopOldScreenHostAfterSwitchBestEffort(techId, oldUseHelper, stopOldHostCommand, "SwitchActiveScreenHostCoreAsync.RealChange"); throw; }
                TraceScreenRoute("SwitchActiveScreenHostCoreAsync", "queueing-old-host-stop-after-requested-host-start-without-blocking-route-queue | techId=" + techId + " | oldScreenHost=" + oldScreenHostForThisViewer + " | newScreenHost=" + newScreenHostForThisViewer + " | oldAppStopWillNotBlockRouteQueue=" + (!oldUseHelper).ToString() + " | proofBoundary=service-switch-host-old-host-stop-queued-best-effort");
                // Receives the old host flag and the stop command; the call is not awaited, so the
                // code below runs while the stop may still be in progress.
                StopOldScreenHostAfterSwitchBestEffort(techId, oldUseHelper, stopOldHostCommand, "SwitchActiveScreenHostCoreAsync.RealChange");
                // InputReset is sent to the new host a second time, after the old host's stop has
                // been queued.
                await SendPipeCommandToScreenHostAsync(inputResetCommand, useHelper, ct, suppressTechnicianViewerRefresh: true).ConfigureAwait(false);
                if (!useHelper)
                {
                    // App gets a second sidecar setup, under a different label, after the stop is
                    // queued.
                    FireAndForgetHelperSidecarScreenSetup("SwitchActiveScreenHostCoreAsync.AfterStopOldHostQueued", techId, screenNumCommand, inputResetCommand);
                }

                // The technician refresh is the last step for a general-path viewer and is awaited
                // before the next viewer starts.
                await SendTechnicianScreenHostRefreshAsync(techId, useHelper, ct).ConfigureAwait(false);
            }
        }
    }
}
