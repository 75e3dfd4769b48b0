/*
 * Routes a technician's screen commands (start, stop, monitor change, capture settings and live
 * input) to one of two local capture hosts, the App host or the session Helper host, and decides
 * which one to use from the Windows session and desktop state. Most lifecycle commands go through
 * EnqueueOrderedScreenRouteAsync, while pointer and keyboard input takes a separate dispatch path.
 * Per-technician viewer records are read and changed together with shared session fields under
 * _stateSync. Desktop reports from the Helper can move a viewer to Helper or mark it in place, and
 * they can set or clear the timed windows that force Helper or prefer App. Named-pipe clients are
 * accepted only after their process image passes a path, name and signature check; the result is
 * cached per file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        /// <summary>
        /// Hard stop used when a technician connection goes away. It runs inside the ordered route
        /// queue and sends StopScreens to both hosts for each affected technician id.
        /// </summary>
        public Task ForceStopScreensForTechnicianDisconnectAsync(string techId, CancellationToken ct)
        {
            return EnqueueOrderedScreenRouteAsync(async () =>
            {
                // The id is trimmed here, so " Disconnected " and an all-blank id both select the
                // fallback case below.
                string normalizedTechId = (techId ?? string.Empty).Trim();
                // A missing id or the literal "Disconnected" gives no usable technician id, so
                // every registered viewer is stopped instead of just one.
                bool fallbackDisconnectId = string.IsNullOrWhiteSpace(normalizedTechId) ||
                                            normalizedTechId.Equals("Disconnected", StringComparison.OrdinalIgnoreCase);

                List<string> techIdsToStop;
                // The keys are copied into a list under the lock because
                // UnregisterActiveScreenViewer changes the same collection inside the loop below.
                lock (_stateSync)
                {
                    if (fallbackDisconnectId)
                    {
                        // Example: viewers "t1" and "t2" are registered and the id is
                        // "Disconnected", so both "t1" and "t2" are stopped.
                        techIdsToStop = _activeScreenViewers.Keys.ToList();
                    }
                    else
                    {
                        techIdsToStop = new List<string> { normalizedTechId };
                    }
                }

                TraceScreenRoute(
                    nameof(ForceStopScreensForTechnicianDisconnectAsync),
                    "technician disconnect hard screen cleanup requested | requestedTechId=" + normalizedTechId +
                    " | fallbackDisconnectId=" + fallbackDisconnectId.ToString() +
                    " | stopTechIdCount=" + techIdsToStop.Count.ToString(CultureInfo.InvariantCulture) +
                    " | beforeActiveViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                    " | proofBoundary=service-technician-disconnect-hard-screen-cleanup-begin");

                foreach (string hardStopTechId in techIdsToStop)
                {
                    // Blank keys are skipped so that no StopScreens command goes out with an empty
                    // technician field.
                    if (string.IsNullOrWhiteSpace(hardStopTechId))
                    {
                        continue;
                    }

                    // Force-sends StopScreens to both possible screen hosts so the shared
                    // screen pipe is not left occupied after the technician has disconnected.
                    UnregisterActiveScreenViewer(hardStopTechId, removeCachedReceiverCapabilities: false);
                    // Screen commands are fields joined by the U+001F unit separator: target
                    // "Screens", technician id, verb, and then optional arguments.
                    string stopCommand = "Screens\u001F" + hardStopTechId + "\u001FStopScreens";
                    // Both hosts get the stop, because after a host switch the record of which
                    // host served this technician has already been removed.
                    await SendStopToAllScreenHostsAsync(stopCommand, ct).ConfigureAwait(false);
                }

                TraceScreenRoute(
                    nameof(ForceStopScreensForTechnicianDisconnectAsync),
                    "technician disconnect hard screen cleanup completed | requestedTechId=" + normalizedTechId +
                    " | fallbackDisconnectId=" + fallbackDisconnectId.ToString() +
                    " | stopTechIdCount=" + techIdsToStop.Count.ToString(CultureInfo.InvariantCulture) +
                    " | afterActiveViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                    " | proofBoundary=service-technician-disconnect-hard-screen-cleanup-complete");
            });
        }


        /// <summary>
        /// Handles a technician's StopScreens. While the endpoint is locked or on a secure desktop
        /// and the viewer is on Helper, the stop becomes a refresh. In every other case the viewer
        /// is unregistered and both hosts are stopped.
        /// </summary>
        public Task RouteStopScreensAsync(string techId, CancellationToken ct)
        {
            return EnqueueOrderedScreenRouteAsync(async () =>
            {
                // Unlike the hard-stop path, the id is not trimmed here, so it must match the
                // registered key exactly.
                string normalizedTechId = techId ?? string.Empty;

                // Important: Screens|Stop is also sent by the technician UI for "hide panel" /
                // return to Home navigation, not necessarily a real transport shutdown. On
                // locked/secure-desktop routes this must not kill the active Helper sender,
                // otherwise the screen channel is torn down while the endpoint is locked or
                // back at login.
                RefreshWindowsState("stop-screens-decision");

                // activeUsesHelper is only meaningful when hasActiveViewer is true; when it is
                // false, the preserve check below fails on hasActiveViewer first.
                bool hasActiveViewer = TryGetActiveScreenViewerHost(normalizedTechId, out bool activeUsesHelper);
                bool shouldUseHelper = ShouldUseSessionHelperForScreens();

                WindowsSessionState currentState;
                string currentDesktop;
                bool explicitLockState;
                DateTime forceHelperUntil;
                // The four fields are read under one lock, so the decision below is made on a
                // single consistent view of the state.
                lock (_stateSync)
                {
                    currentState = _currentWindowsState;
                    currentDesktop = _currentDesktop ?? string.Empty;
                    explicitLockState = _lastExplicitConsoleLockState;
                    forceHelperUntil = _forceSessionHelperUntilUtc;
                }

                // The force-Helper window counts as active only while its expiry lies in the
                // future; DateTime.MinValue means it has been cleared.
                bool explicitForceActive = forceHelperUntil > DateTime.UtcNow;
                // Locked is judged broadly on purpose. None and Unknown session states count as
                // locked, and so does any non-empty desktop that IsDefaultInteractiveDesktop
                // rejects. For example, LoggedIn with a non-default named desktop still counts as
                // locked.
                bool lockScreenSessionActive =
                    currentState == WindowsSessionState.Locked ||
                    currentState == WindowsSessionState.LoginWindow ||
                    currentState == WindowsSessionState.None ||
                    currentState == WindowsSessionState.Unknown ||
                    explicitLockState ||
                    explicitForceActive ||
                    IsSecureInteractiveDesktop(currentDesktop) ||
                    (!string.IsNullOrWhiteSpace(currentDesktop) && !IsDefaultInteractiveDesktop(currentDesktop));

                // For a Helper viewer while the endpoint is locked/login-secure, preserve the
                // active Helper sender so a panel stop does not tear down the secure-desktop
                // screen channel.
                bool ignoreStopBecauseSecureHelperSession = hasActiveViewer && activeUsesHelper && shouldUseHelper && lockScreenSessionActive;

                TraceScreenRoute(
                    nameof(RouteStopScreensAsync),
                    "STOP requested | techId=" + normalizedTechId +
                    " | beforeActiveViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                    " | cache=" + BuildReceiverCapabilitiesCacheTrace(normalizedTechId) +
                    " | activeViewerExists=" + hasActiveViewer.ToString() +
                    " | activeViewerUsesHelper=" + activeUsesHelper.ToString() +
                    " | shouldUseHelperNow=" + shouldUseHelper.ToString() +
                    " | currentState=" + currentState +
                    " | currentDesktop=" + currentDesktop +
                    " | explicitLock=" + explicitLockState.ToString() +
                    " | forceHelperActive=" + explicitForceActive.ToString() +
                    " | secureOrLockedScreenSession=" + lockScreenSessionActive.ToString() +
                    " | ignoreStopBecauseSecureHelperSession=" + ignoreStopBecauseSecureHelperSession.ToString() +
                    " | receiverCapabilitiesCacheWillBePreserved=true" +
                    " | reason=Screens Stop can be panel-hide/Home navigation; preserve active Helper while locked so automatic lock-screen routing is not removed");

                // All four conditions must hold. If any one is false, for example the viewer is on
                // App, the normal stop path below runs.
                if (ignoreStopBecauseSecureHelperSession)
                {
                    // ScreenNum 0 sets the capture back to the first monitor in the running Helper
                    // sender, without a restart.
                    string activeScreenChannelHandoffCommand = "Screens\u001F" + normalizedTechId + "\u001FScreenNum\u001F0";
                    string inputResetCommand = "Screens\u001F" + normalizedTechId + "\u001FInputReset";
                    TraceScreenRoute(
                        nameof(RouteStopScreensAsync),
                        "ignored StopScreens because active viewer is on Helper during locked/secure desktop session | techId=" + normalizedTechId +
                        " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                        " | cache=" + BuildReceiverCapabilitiesCacheTrace(normalizedTechId) +
                        " | screenHost=Helper" +
                        " | currentState=" + currentState +
                        " | currentDesktop=" + (currentDesktop ?? string.Empty) +
                        " | explicitLock=" + explicitLockState.ToString() +
                        " | forceHelperActive=" + explicitForceActive.ToString() +
                        " | preserveActiveViewer=true" +
                        " | proofBoundary=service-route-stopscreens-ignored-for-secure-helper-session");

                    // Keep the live Helper sender alive and refresh it with ScreenNum(0)
                    // plus InputReset instead of stopping it.
                    await SendPipeCommandToScreenHostAsync(activeScreenChannelHandoffCommand, useHelper: true, ct: ct, forceStartRequestedHost: true).ConfigureAwait(false);
                    await SendPipeCommandToScreenHostAsync(inputResetCommand, useHelper: true, ct: ct, forceStartRequestedHost: true).ConfigureAwait(false);
                    TraceScreenRoute(
                        nameof(RouteStopScreensAsync),
                        "ignored StopScreens completed with Helper ScreenNum/InputReset refresh | techId=" + normalizedTechId +
                        " | afterActiveViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                        " | cache=" + BuildReceiverCapabilitiesCacheTrace(normalizedTechId) +
                        " | proofBoundary=service-route-stopscreens-ignored-for-secure-helper-session-complete");
                    // Returning here leaves the viewer registered, so later commands still find it
                    // on Helper.
                    return;
                }

                // The viewer record is removed before the stops are sent; this is the default
                // overload, unlike the hard-stop path that preserves receiver capabilities.
                UnregisterActiveScreenViewer(normalizedTechId);

                string stopCommand = "Screens\u001F" + normalizedTechId + "\u001FStopScreens";
                // The stop goes to both hosts because the viewer record that named the host has
                // just been removed.
                await SendStopToAllScreenHostsAsync(stopCommand, ct).ConfigureAwait(false);

                // Keep the session Helper ready after a panel stop.
                EnsureSessionHelperRunning();

                // The trace reports the receiver-capabilities cache as preserved, so a later
                // StartScreens can replay it without the technician sending it again.
                TraceScreenRoute(
                    nameof(RouteStopScreensAsync),
                    "STOP completed | techId=" + normalizedTechId +
                    " | afterActiveViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                    " | cache=" + BuildReceiverCapabilitiesCacheTrace(normalizedTechId) +
                    " | receiverCapabilitiesCachePreserved=true" +
                    " | proofBoundary=service-route-stopscreens-cache-preserved");
            });
        }

        /// <summary>
        /// Handles a monitor change. It picks the host, starts that host only if it is not already
        /// streaming for this technician on the current desktop, then applies ScreenNum and
        /// InputReset inside the running capture loop.
        /// </summary>
        public Task RouteScreenNumAsync(string techId, int screenIndex, CancellationToken ct)
        {
            return EnqueueOrderedScreenRouteAsync(async () =>
            {
                string normalizedTechId = techId ?? string.Empty;
                // Negative indexes are clamped, so -3 becomes 0; there is no upper bound here.
                int normalizedScreenIndex = Math.Max(0, screenIndex);

                // Without a technician id no viewer can be registered or addressed, so the command
                // is dropped after a trace line.
                if (string.IsNullOrWhiteSpace(normalizedTechId))
                {
                    TraceScreenRoute(nameof(RouteScreenNumAsync), "ignored ScreenNum because techId is empty | screenIndex=" + normalizedScreenIndex.ToString());
                    return;
                }

                // The Windows state is refreshed first, so that ShouldUseSessionHelperForScreens
                // and the desktop read below see current values.
                RefreshWindowsState("screen-num");

                bool useHelper;
                // A host already chosen for this technician is kept. A new viewer gets the host
                // the current session state suggests and is registered with it immediately.
                if (TryGetActiveScreenViewerHost(normalizedTechId, out bool activeUsesHelper))
                {
                    useHelper = activeUsesHelper;
                }
                else
                {
                    useHelper = ShouldUseSessionHelperForScreens();
                    RegisterActiveScreenViewer(normalizedTechId, useHelper);
                }

                string desktopAtStart;
                // The desktop is captured under the lock so the started-check and the started mark
                // below both use the same value.
                lock (_stateSync)
                {
                    desktopAtStart = _currentDesktop ?? string.Empty;
                }

                SetActiveScreenViewerScreenIndex(normalizedTechId, normalizedScreenIndex);
                SetActiveScreenViewerHost(normalizedTechId, useHelper);

                // The check is true only when the viewer was already started on this same host and
                // desktop. Example: started on Helper on desktop A, and now desktop B is current;
                // that counts as not started, so StartScreens is sent again.
                bool screenHostAlreadyStarted = IsActiveScreenViewerAlreadyStartedForHostAndDesktop(
                    normalizedTechId,
                    useHelper,
                    desktopAtStart,
                    out DateTime lastStartedUtc,
                    out string lastStartedDesktop);

                // startCommand carries no monitor index. The index travels only in screenCommand,
                // which is sent after any start.
                string startCommand = "Screens\u001F" + normalizedTechId + "\u001FStartScreens";
                string screenCommand = "Screens\u001F" + normalizedTechId + "\u001FScreenNum\u001F" + normalizedScreenIndex.ToString(CultureInfo.InvariantCulture);
                string inputResetCommand = "Screens\u001F" + normalizedTechId + "\u001FInputReset";

                TraceScreenRoute(
                    nameof(RouteScreenNumAsync),
                    "routing monitor change without rebuilding an active WebRTC sender | techId=" + normalizedTechId +
                    " | screenIndex=" + normalizedScreenIndex.ToString(CultureInfo.InvariantCulture) +
                    " | screenHost=" + (useHelper ? "Helper" : "App") +
                    " | desktop=" + desktopAtStart +
                    " | screenHostAlreadyStarted=" + screenHostAlreadyStarted.ToString() +
                    " | lastStartedUtc=" + lastStartedUtc.ToString("O") +
                    " | lastStartedDesktop=" + lastStartedDesktop +
                    " | peerConnectionRestartRequired=" + (!screenHostAlreadyStarted).ToString() +
                    " | proofBoundary=service-route-screennum-in-place");

                // StartScreens goes only to a host that is not yet streaming, because restarting a
                // live sender would rebuild its peer connection.
                if (!screenHostAlreadyStarted)
                {
                    if (useHelper)
                    {
                        EnsureSessionHelperRunning();
                        // The start is marked only after the send is awaited, with the desktop
                        // captured earlier, not a fresh read.
                        await SendPipeCommandToScreenHostAsync(startCommand, useHelper: true, ct: ct, forceStartRequestedHost: true).ConfigureAwait(false);
                        MarkActiveScreenViewerStarted(normalizedTechId, true, desktopAtStart, DateTime.UtcNow);
                    }
                    else
                    {
                        await SendPipeCommandToScreenHostAsync(startCommand, useHelper: false, ct: ct, forceStartRequestedHost: true).ConfigureAwait(false);
                        MarkActiveScreenViewerStarted(normalizedTechId, false, desktopAtStart, DateTime.UtcNow);
                    }
                }

                // These commands are applied inside the already-running capture loop
                // and must not close WebRTC.
                if (useHelper)
                {
                    // Helper has a single pipe route here: ScreenNum first, then InputReset, both
                    // with forceStartRequestedHost.
                    await SendPipeCommandToScreenHostAsync(screenCommand, useHelper: true, ct: ct, forceStartRequestedHost: true).ConfigureAwait(false);
                    await SendPipeCommandToScreenHostAsync(inputResetCommand, useHelper: true, ct: ct, forceStartRequestedHost: true).ConfigureAwait(false);
                }
                else
                {
                    // For App, the dedicated screen-control pipe is tried first; if that send
                    // reports failure, the command falls back to the general App host pipe.
                    if (!await TrySendPipeCommandToAppScreenControlAsync(screenCommand, ct).ConfigureAwait(false))
                    {
                        await SendPipeCommandToScreenHostAsync(screenCommand, useHelper: false, ct: ct, forceStartRequestedHost: true).ConfigureAwait(false);
                    }

                    if (!await TrySendPipeCommandToAppScreenControlAsync(inputResetCommand, ct).ConfigureAwait(false))
                    {
                        await SendPipeCommandToScreenHostAsync(inputResetCommand, useHelper: false, ct: ct, forceStartRequestedHost: true).ConfigureAwait(false);
                    }

                    // Even when routing to App, the Helper is kept running and a sidecar setup
                    // with the same commands is started without being awaited, so this route does
                    // not wait on Helper.
                    EnsureSessionHelperRunning();
                    FireAndForgetHelperSidecarScreenSetup(nameof(RouteScreenNumAsync), normalizedTechId, screenCommand, inputResetCommand);
                }

                // Replay receiver capabilities only when the screen host had to be started
                // fresh; replaying on a live sender would rebuild the WebRTC peer connection.
                if (!screenHostAlreadyStarted)
                {
                    // Receiver capabilities are replayed last, after Start, ScreenNum and
                    // InputReset, and only for a freshly started host.
                    await ReplayWebRtcReceiverCapabilitiesToScreenHostAsync(normalizedTechId, useHelper, ct).ConfigureAwait(false);
                }

                TraceScreenRoute(
                    nameof(RouteScreenNumAsync),
                    "monitor change completed | techId=" + normalizedTechId +
                    " | screenIndex=" + normalizedScreenIndex.ToString(CultureInfo.InvariantCulture) +
                    " | screenHostAlreadyStarted=" + screenHostAlreadyStarted.ToString() +
                    " | receiverCapabilitiesReplayed=" + (!screenHostAlreadyStarted).ToString() +
                    " | peerConnectionPreserved=" + screenHostAlreadyStarted.ToString() +
                    " | proofBoundary=service-route-screennum-complete");
            });
        }

        /// <summary>
        /// Classifies an incoming screen command and chooses its path. Capture-setting verbs, Lock
        /// and anything unrecognised go through the ordered route queue, while real-time input goes
        /// to the dedicated input dispatcher.
        /// </summary>
        public Task RouteScreenInputAsync(string command, CancellationToken ct)
        {
            // The command is split on U+001F and any missing field becomes empty. Example:
            // "Screens␟t1␟QualityMode␟2" gives target "Screens", techId "t1" and subCommand
            // "QualityMode".
            string[] parts = (command ?? string.Empty).Split(new[] { '\u001F' });
            string targetType = parts.Length > 0 ? parts[0] : string.Empty;
            string techId = parts.Length > 1 ? parts[1] : string.Empty;
            string subCommand = parts.Length > 2 ? parts[2] : string.Empty;

            // Only Screens commands that InputLagTrace recognises as input payloads are traced at
            // entry, before the path is chosen.
            if (string.Equals(targetType, "Screens", StringComparison.OrdinalIgnoreCase) && InputLagTrace.IsInputPayload(command))
            {
                InputLagTrace.Write(
                    "SERVICE_ROUTE_SCREEN_INPUT_ENTRY",
                    command,
                    "techId=" + techId +
                    " | subCommand=" + subCommand +
                    " | fieldCount=" + parts.Length.ToString(CultureInfo.InvariantCulture));
            }

            // Important: these are capture-loop control commands, not input messages.
            // Keep them strictly sequential/queued and do NOT go through the low-latency
            // input path.
            if (string.Equals(targetType, "Screens", StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(subCommand, "ShowRemoteCursor", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(subCommand, "RemoveWallpaper", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(subCommand, "QualityMode", StringComparison.OrdinalIgnoreCase)))
            {
                return EnqueueOrderedScreenRouteAsync(async () =>
                {
                    await RouteScreenInputInternalAsync(techId, subCommand, command, ct).ConfigureAwait(false);
                });
            }

            // Lock gets its own ordered branch. Its body is the same as the branch above, so Lock
            // always runs in queue order behind earlier lifecycle commands.
            if (string.Equals(targetType, "Screens", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(subCommand, "Lock", StringComparison.OrdinalIgnoreCase))
            {
                return EnqueueOrderedScreenRouteAsync(async () =>
                {
                    await RouteScreenInputInternalAsync(techId, subCommand, command, ct).ConfigureAwait(false);
                });
            }

            // Keep real-time pointer/keyboard events out of the general lifecycle queue.
            if (string.Equals(targetType, "Screens", StringComparison.OrdinalIgnoreCase) &&
                IsRemoteScreenInputCommand(subCommand))
            {
                // The whole raw command is passed on with the parsed fields, so the dispatcher can
                // forward it unchanged.
                return QueueRemoteScreenInputDispatchAsync(techId, subCommand, command, ct);
            }

            // Everything else, including any target type other than Screens, takes the ordered
            // path.
            return EnqueueOrderedScreenRouteAsync(async () =>
            {
                await RouteScreenInputInternalAsync(techId, subCommand, command, ct).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Reacts to a desired host change by sending a recovery StartScreens to the requested
        /// host. It never stops the existing capture processes, and it does nothing when no viewer
        /// is registered.
        /// </summary>
        private async Task SendScreenHostRecoveryStartAsync(bool useHelper, CancellationToken ct, bool forceStartRequestedHost = false)
        {
            // This is only the label used in traces; the host itself is chosen by the useHelper
            // flag.
            string screenHost = useHelper ? "RemoteViewerScreenHost.exe" : "RemoteViewer.exe";

            // If nobody is currently watching, do not spin up a fresh Helper/App capture sender just
            // because the service observed a desktop/session transition. Store the requested host and
            // wait for the next real StartScreens ordered control message from a technician.
            if (GetActiveScreenViewerCount() <= 0)
            {
                DateTime idleNowUtc = DateTime.UtcNow;
                string idleForceUntil;
                // Example: at 12:00:00 no user is logged in, or the session is locked, so Helper
                // is forced until 12:00:08. When a user is logged in and the session is unlocked,
                // the value is null and the existing force window is left unchanged.
                var forceUntilUtc = IsLoggedInAndUnlocked() ? (DateTime?)null : idleNowUtc.AddSeconds(8);
                // The force window is written and read back under the lock, so the trace shows the
                // value actually stored.
                lock (_stateSync)
                {
                    if (forceUntilUtc.HasValue)
                    {
                        _forceSessionHelperUntilUtc = forceUntilUtc.Value;
                    }

                    idleForceUntil = _forceSessionHelperUntilUtc.ToString("O");
                }

                TraceScreenRoute(
                    nameof(SwitchActiveScreenHostCoreAsync),
                    "deferred Helper/App host capture start because no active screen viewer is connected | requestedHost=" + screenHost +
                    " | useHelper=" + useHelper.ToString() +
                    " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() +
                    " | forceSessionHelperUntilUtc=" + idleForceUntil +
                    " | proofBoundary=service-helper-host-switch-deferred-no-active-viewer");
                return;
            }

            string alreadyNormalized = DesktopNames.NormalizeDesktop(GetLastReportedHelperDesktop());
            // For Helper, any non-empty persisted desktop counts as already in place, whether
            // secure or not. For App, only a desktop accepted by IsDefaultInteractiveDesktop does.
            bool alreadyInDesired = useHelper
                ? (IsSecureInteractiveDesktop(alreadyNormalized) || !string.IsNullOrWhiteSpace(alreadyNormalized))
                : IsDefaultInteractiveDesktop(alreadyNormalized);

            // This case is a Helper request while the persisted Helper desktop is non-empty but
            // not secure. Helper is then forced for a short 8-second window.
            if (useHelper && !IsSecureInteractiveDesktop(alreadyNormalized) && !string.IsNullOrWhiteSpace(alreadyNormalized))
            {
                // Route the screen host as Helper for a short window until the secure
                // desktop is confirmed or an explicit lock/unlock transition clears it.
                lock (_stateSync)
                {
                    ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(8));
                }

                TraceScreenRoute(
                    nameof(SwitchActiveScreenHostCoreAsync),
                    "forcing Helper host because persisted helper desktop is Default but Windows has no authenticated session yet | persistedDesktop=" + alreadyNormalized +
                    " | requestedHost=" + screenHost +
                    " | proofBoundary=service-helper-host-forced-current-input-desktop-before-auth");
            }

            // A persisted desktop that is already secure gets the longer 90-second force window
            // instead.
            if (useHelper && alreadyInDesired && IsSecureInteractiveDesktop(alreadyNormalized))
            {
                ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                TraceScreenRoute(
                    nameof(SwitchActiveScreenHostCoreAsync),
                    "refreshing persisted helper desktop from secure state | persistedDesktop=" + alreadyNormalized +
                    " | requestedHost=" + screenHost +
                    " | proofBoundary=service-helper-host-forced-secure-by-current-state");
            }

            TraceScreenRoute(
                nameof(SwitchActiveScreenHostCoreAsync),
                "helper/app host existing capture processes kept alive; only stream recovery messages will be sent | requestedHost=" + screenHost +
                " | currentDesktop=" + alreadyNormalized +
                " | alreadyInDesiredDesktop=" + alreadyInDesired.ToString() +
                " | proofBoundary=" + (useHelper ? "service-helper-host-switch-no-process-stop" : "service-normal-host-switch-no-process-stop"));

            // Existing Helper/App capture processes are intentionally not stopped here.
            // Send graceful stream-recovery messages so the already-running capture loop
            // rebuilds its screen device.
            string startCommand =
                "Screens\u001F" + string.Empty + "\u001FStartScreens";

            // The recovery start carries no technician id. Together with forceStartRequestedHost,
            // it lets the already-running capture loop rebuild its screen device.
            await SendRecoveryCommandToScreenHostAsync(startCommand, useHelper, ct, forceStartRequestedHost).ConfigureAwait(false);

            TraceScreenRoute(
                nameof(SwitchActiveScreenHostCoreAsync),
                "helper/app host switch completed without stopping existing capture process" +
                " | useHelper=" + useHelper.ToString() +
                " | currentDesktop=" + GetLastReportedHelperDesktop() +
                " | proofBoundary=" + (useHelper ? "service-helper-host-started-no-stop" : "service-normal-host-started-no-stop"));
        }

        /// <summary>
        /// Accepts a pipe client only when its process id resolves to an image path that passes
        /// IsTrustedRemoteViewerBinaryPath. Any failure along the way rejects the client.
        /// </summary>
        private static bool IsTrustedServicePipeClient(NamedPipeServerStream pipe, string[] allowedExecutableNames, string pipeName)
        {
            int clientProcessId;
            if (!TryGetPipeClientProcessId(pipe, out clientProcessId))
            {
                TraceScreenRoute(nameof(IsTrustedServicePipeClient), "rejecting pipe client because client process id could not be resolved | pipe=" + pipeName);
                return false;
            }

            try
            {
                // GetProcessById throws when the process has already exited. The catch below turns
                // that into a rejection.
                using (var clientProcess = Process.GetProcessById(clientProcessId))
                {
                    // An empty path from SafeGetProcessImagePath fails the trust check, so an
                    // unreadable image path also rejects the client.
                    string fileName = SafeGetProcessImagePath(clientProcess);
                    if (!IsTrustedRemoteViewerBinaryPath(fileName, allowedExecutableNames))
                    {
                        TraceScreenRoute(nameof(IsTrustedServicePipeClient), "rejecting untrusted pipe client | pipe=" + pipeName + " | pid=" + clientProcessId.ToString() + " | path=" + fileName);
                        return false;
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the client process id of a connected server pipe. Zero, a failed call or any
        /// exception returns false, and the out value stays 0.
        /// </summary>
        private static bool TryGetPipeClientProcessId(NamedPipeServerStream pipe, out int clientProcessId)
        {
            clientProcessId = 0;
            try
            {
                uint processId;
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out processId) || processId == 0)
                {
                    return false;
                }

                // The cast is checked, so an id above int.MaxValue throws OverflowException, which
                // the catch maps to false.
                clientProcessId = checked((int)processId);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves a process's full image path, first through QueryFullProcessImageName and then
        /// through Process.MainModule. Every failure yields an empty string, never an exception.
        /// </summary>
        private static string SafeGetProcessImagePath(Process process)
        {
            if (process == null)
            {
                return string.Empty;
            }

            try
            {
                string queryFullPath = TryGetProcessImagePathByQueryFullProcessImageName(process.Id);
                if (!string.IsNullOrWhiteSpace(queryFullPath))
                {
                    return queryFullPath;
                }
            }
            catch
            {
            }

            try
            {
                // MainModule is the fallback. It can throw for processes the service cannot open
                // or for a different bitness, and that case returns empty.
                return process.MainModule == null ? string.Empty : (process.MainModule.FileName ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Opens the process with limited-information access only, asks Windows for its full image
        /// name, and always closes the handle in finally.
        /// </summary>
        private static string TryGetProcessImagePathByQueryFullProcessImageName(int processId)
        {
            IntPtr handle = IntPtr.Zero;
            try
            {
                handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, unchecked((uint)processId));
                if (handle == IntPtr.Zero)
                {
                    return string.Empty;
                }

                // The buffer allows 32768 characters, which is enough for long paths. The same
                // capacity is passed as the in/out size.
                StringBuilder buffer = new StringBuilder(32768);
                int size = buffer.Capacity;
                // On success, size is overwritten with the number of characters written, excluding
                // the terminator. A zero result is treated as failure.
                if (!QueryFullProcessImageName(handle, 0, buffer, ref size) || size <= 0)
                {
                    return string.Empty;
                }

                // Only the first size characters are returned, so unused buffer capacity is never
                // part of the path.
                return buffer.ToString(0, size);
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (handle != IntPtr.Zero)
                {
                    CloseHandle(handle);
                }
            }
        }

        /// <summary>
        /// Returns the SID of the user signed in on the physical console session, or null when
        /// there is no console session, no signed-in user, or the token cannot be read.
        /// </summary>
        private static SecurityIdentifier TryGetConsoleSessionUserSid()
        {
            IntPtr userToken = IntPtr.Zero;
            try
            {
                // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no session is attached to
                // the console, which is checked as uint.MaxValue.
                uint sessionId = WTSGetActiveConsoleSessionId();
                if (sessionId == uint.MaxValue)
                {
                    return null;
                }

                // WTSQueryUserToken fails when nobody is signed in to that session, for example at
                // the sign-in screen, and this returns null.
                if (!WTSQueryUserToken(sessionId, out userToken) || userToken == IntPtr.Zero)
                {
                    return null;
                }

                // The SID is taken from the identity before disposal. The raw token is closed
                // separately in finally.
                using (var userIdentity = new WindowsIdentity(userToken))
                {
                    return userIdentity.User;
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                if (userToken != IntPtr.Zero)
                {
                    try
                    {
                        CloseHandle(userToken);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Caches trust decisions per file. The key combines full path, last-write ticks, length
        /// and the allowed-name list, so any rewrite or resize of the file, or a different name
        /// list, forces a fresh check.
        /// </summary>
        private static bool IsTrustedRemoteViewerBinaryPath(string filePath, string[] allowedExecutableNames)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            // A null key means nothing is cached: the file was missing or its metadata could not
            // be read. The decision is still computed, just not stored.
            string cacheKey = null;
            try
            {
                var info = new FileInfo(filePath);
                if (info.Exists)
                {
                    // A null name list is keyed as empty, so the key can still be built. The
                    // uncached check then throws on the null list and returns false.
                    cacheKey = info.FullName + "|" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + info.Length.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(",", allowedExecutableNames ?? Array.Empty<string>());
                    bool cachedTrusted;
                    if (_trustedBinaryPathCache.TryGetValue(cacheKey, out cachedTrusted))
                    {
                        return cachedTrusted;
                    }
                }
            }
            catch
            {
                cacheKey = null;
            }

            // Two callers can miss the cache at the same moment. Both compute the decision and the
            // last write wins, with the same value.
            bool trusted = IsTrustedRemoteViewerBinaryPathUncached(filePath, allowedExecutableNames);
            if (cacheKey != null)
            {
                _trustedBinaryPathCache[cacheKey] = trusted;
            }

            return trusted;
        }

        /// <summary>
        /// Accepts a path only when its normalised full path lies under the fixed install folder,
        /// its file name is in the allowed list, compared case-insensitively, and its Authenticode
        /// signature is trusted.
        /// </summary>
        private static bool IsTrustedRemoteViewerBinaryPathUncached(string filePath, string[] allowedExecutableNames)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            try
            {
                string fullPath = Path.GetFullPath(filePath);
                // The root keeps its trailing separator, so a sibling folder whose name merely
                // starts with the same text does not pass the prefix check.
                string trustedRoot = Path.GetFullPath(@"C:\Program Files\RemoteViewer\");
                if (!fullPath.StartsWith(trustedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                string fileName = Path.GetFileName(fullPath) ?? string.Empty;
                // Only the file name is compared, so a subfolder under the root with an allowed
                // name also matches.
                if (!allowedExecutableNames.Any(name => string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }

                if (!IsAuthenticodeSignedAndTrusted(fullPath))
                {
                    TraceScreenRoute(nameof(IsTrustedRemoteViewerBinaryPath), "rejected: Authenticode signature missing or not trusted | path=" + fullPath);
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a chain for the file's Authenticode signer certificate. If building with online
        /// revocation checking fails, it builds once more without revocation checking. Any
        /// exception, such as an unsigned file, returns false.
        /// </summary>
        private static bool IsAuthenticodeSignedAndTrusted(string filePath)
        {
            try
            {
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                using (var chain = new X509Chain())
                {
                    // Revocation is checked for every certificate except the root, and each
                    // download may take at most 2 seconds.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(2);

                    if (chain.Build(cert))
                    {
                        return true;
                    }

                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return chain.Build(cert);
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Serves one connection on the App service pipe. It rejects untrusted clients before
        /// reading anything, then processes UTF-16 text lines one at a time until the client
        /// disconnects, a read fails or cancellation is requested.
        /// </summary>
        private async Task HandleAppPipeConnectionAsync(NamedPipeServerStream pipe, CancellationToken ct)
        {
            // A rejected pipe is disposed here because the using block below, which would
            // otherwise dispose it, is never reached.
            if (!IsTrustedServicePipeClient(pipe, TrustedAppPipeExecutables, "RemoteViewer.Service"))
            {
                try { pipe.Dispose(); } catch { }
                return;
            }

            // The reader decodes with Encoding.Unicode (UTF-16 little-endian), so clients must
            // write lines in that encoding.
            using (pipe)
            using (var reader = new StreamReader(pipe, Encoding.Unicode))
            {
                while (!ct.IsCancellationRequested && pipe.IsConnected)
                {
                    string command;
                    try
                    {
                        // ReadLineAsync takes no token, so cancellation is only noticed between
                        // lines, when the loop condition is checked again.
                        command = await reader.ReadLineAsync().ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch
                    {
                        return;
                    }

                    // A null line means the client closed its end, so the loop ends and both the
                    // reader and the pipe are disposed.
                    if (command == null)
                    {
                        break;
                    }

                    if (command.Length == 0)
                    {
                        continue;
                    }

                    // Each command is awaited before the next line is read, so the commands from
                    // one client are handled strictly in order.
                    await ProcessAppPipeCommandAsync(pipe, command, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Handles a desktop name reported by the session Helper. A Default report that arrives
        /// while any lock sign is present, without login proof, is dropped. Otherwise the stored
        /// Helper desktop and the force/prefer windows are updated, and a secure desktop either
        /// marks Helper viewers in place or queues a switch to Helper.
        /// </summary>
        private async Task HandleSessionHelperDesktopStateChangedAsync(string desktop, CancellationToken ct)
        {
            CancellationToken followUpToken;
            string requestedDesktopInput = (desktop ?? string.Empty).Trim();
            DateTime helperStateNowUtc = DateTime.UtcNow;
            string previousHelperDesktop;
            bool previousDesktopWasSecure;
            WindowsSessionState currentStateSnapshot;
            string currentDesktopSnapshot;
            bool explicitLockSnapshot;
            bool forceHelperActiveSnapshot;
            bool preferAppAfterUnlockSnapshot;
            bool appHostHealthySnapshot;
            bool currentDesktopIsSecure;

            // The first snapshot is taken under one lock and drives the early decision to ignore
            // the report, before any shared state is written.
            lock (_stateSync)
            {
                previousHelperDesktop = _helperDesktop ?? string.Empty;
                currentStateSnapshot = _currentWindowsState;
                currentDesktopSnapshot = _currentDesktop ?? string.Empty;
                explicitLockSnapshot = _lastExplicitConsoleLockState;
                forceHelperActiveSnapshot = _forceSessionHelperUntilUtc > helperStateNowUtc;
                preferAppAfterUnlockSnapshot = _preferAppScreenHostAfterUnlockUntilUtc > helperStateNowUtc;
                // The App host counts as healthy when it is connected or was seen within 10
                // seconds. Example: seen 7 s ago is healthy, 12 s ago is not; a MinValue last-seen
                // time never counts.
                appHostHealthySnapshot = _appConnected || (_lastAppSeenUtc != DateTime.MinValue && helperStateNowUtc - _lastAppSeenUtc <= TimeSpan.FromSeconds(10));
                currentDesktopIsSecure = IsSecureInteractiveDesktop(currentDesktopSnapshot) ||
                                               (!string.IsNullOrWhiteSpace(currentDesktopSnapshot) && !IsDefaultInteractiveDesktop(currentDesktopSnapshot));
            }

            bool reportedDesktopIsDefault = IsDefaultInteractiveDesktop(requestedDesktopInput);

            // Secure is judged the same way as elsewhere: explicitly secure, or non-empty and not
            // the default desktop.
            previousDesktopWasSecure = IsSecureInteractiveDesktop(previousHelperDesktop) ||
                                       (!string.IsNullOrWhiteSpace(previousHelperDesktop) && !IsDefaultInteractiveDesktop(previousHelperDesktop));

            // A Default report is suspect when any lock sign is present: explicit lock, an active
            // force window, a Locked or LoginWindow state, or a current or previous desktop that
            // is secure.
            bool lockScreenSessionActiveForDefaultEcho = reportedDesktopIsDefault && (
                explicitLockSnapshot ||
                forceHelperActiveSnapshot ||
                currentStateSnapshot == WindowsSessionState.Locked ||
                currentStateSnapshot == WindowsSessionState.LoginWindow ||
                currentDesktopIsSecure ||
                previousDesktopWasSecure);

            // Recent App health counts as login proof only inside the prefer-App-after-unlock
            // window and only without an explicit lock.
            bool appHostHealthyAfterUnlock = preferAppAfterUnlockSnapshot && appHostHealthySnapshot && !explicitLockSnapshot;
            bool authenticatedDefaultDesktop =
                reportedDesktopIsDefault &&
                (HasRecentLoggedInDefaultDesktopProof(helperStateNowUtc) || appHostHealthyAfterUnlock);

            ActiveScreenViewerSnapshot[] activeScreenViewersSnapshotPre = GetActiveScreenViewerSnapshot();
            bool hasActiveScreenViewersPre = activeScreenViewersSnapshotPre.Length > 0;
            bool hasHelperViewerPre = activeScreenViewersSnapshotPre.Any(viewer => viewer.UseHelper);
            // Example: the Helper reports Default while the state is Locked and there is no recent
            // login proof. The report is ignored, and _helperDesktop keeps its secure value.
            bool ignoreTransientHelperDefaultBeforeMutation =
                lockScreenSessionActiveForDefaultEcho &&
                !authenticatedDefaultDesktop;

            // The early return leaves _helperDesktop and _lastHelperStateUtc untouched, so a later
            // genuine report still counts as a change.
            if (ignoreTransientHelperDefaultBeforeMutation)
            {
                TraceScreenRoute(
                    nameof(HandleSessionHelperDesktopStateChangedAsync),
                    "ignored transient Helper Default desktop before mutating helper desktop state | helperDesktop=" + requestedDesktopInput +
                    " | previousHelperDesktop=" + previousHelperDesktop +
                    " | previousHelperDesktopIsSecure=" + previousDesktopWasSecure.ToString() +
                    " | currentStateSnapshot=" + currentStateSnapshot +
                    " | currentDesktopSnapshot=" + currentDesktopSnapshot +
                    " | currentDesktopIsSecure=" + currentDesktopIsSecure.ToString() +
                    " | explicitLock=" + explicitLockSnapshot.ToString() +
                    " | forceHelperActive=" + forceHelperActiveSnapshot.ToString() +
                    " | activeViewerCount=" + activeScreenViewersSnapshotPre.Length.ToString(CultureInfo.InvariantCulture) +
                    " | hasHelperViewer=" + hasHelperViewerPre.ToString() +
                    " | helperDesktopStatePreserved=true" +
                    " | proofBoundary=service-helper-desktop-default-ignored-before-state-mutation");
                await Task.CompletedTask.ConfigureAwait(false);
                return;
            }

            bool helperDesktopChanged;
            lock (_stateSync)
            {
                // The previous desktop is read again inside the second lock, because another
                // report may have changed it since the first snapshot.
                previousHelperDesktop = _helperDesktop ?? string.Empty;
                helperDesktopChanged = !string.Equals(previousHelperDesktop, requestedDesktopInput, StringComparison.OrdinalIgnoreCase);
                _helperDesktop = requestedDesktopInput;
                _lastHelperStateUtc = DateTime.UtcNow;

                // Proven login clears forced Helper and prefers App for the next 3 seconds. That
                // window feeds appHostHealthyAfterUnlock on the next report.
                if (authenticatedDefaultDesktop)
                {
                    // An authenticated Default desktop clears the forced Helper window and
                    // briefly prefers the App host.
                    _forceSessionHelperUntilUtc = DateTime.MinValue;
                    _preferAppScreenHostAfterUnlockUntilUtc = DateTime.UtcNow.AddSeconds(3);
                }

                // This second clear uses live fields, not the snapshot, so it also covers a login
                // that RefreshWindowsState recorded after the first snapshot.
                if (IsDefaultInteractiveDesktop(requestedDesktopInput) &&
                    !_lastExplicitConsoleLockState &&
                    _currentWindowsState == WindowsSessionState.LoggedIn)
                {
                    // A Default desktop in a logged-in, unlocked session clears the forced Helper window.
                    _forceSessionHelperUntilUtc = DateTime.MinValue;
                }
            }

            bool reportedDesktopIsSecure = IsSecureInteractiveDesktop(requestedDesktopInput) ||
                                     (!string.IsNullOrWhiteSpace(requestedDesktopInput) && !IsDefaultInteractiveDesktop(requestedDesktopInput));

            TraceScreenRoute(
                nameof(HandleSessionHelperDesktopStateChangedAsync),
                "helperDesktop=" + requestedDesktopInput +
                " | previousHelperDesktop=" + previousHelperDesktop +
                " | helperDesktopChanged=" + helperDesktopChanged.ToString() +
                " | helperDesktopIsSecure=" + reportedDesktopIsSecure.ToString() +
                " | currentStateSnapshot=" + currentStateSnapshot +
                " | currentDesktopSnapshot=" + currentDesktopSnapshot +
                " | currentDesktopIsSecure=" + currentDesktopIsSecure.ToString() +
                " | explicitLock=" + explicitLockSnapshot.ToString() +
                " | forceHelperActive=" + forceHelperActiveSnapshot.ToString() +
                " | activeViewerCount=" + activeScreenViewersSnapshotPre.Length.ToString(CultureInfo.InvariantCulture) +
                " | hasHelperViewer=" + hasHelperViewerPre.ToString() +
                " | proofBoundary=service-helper-desktop-state-changed-enter");

            // The Windows state is refreshed only after the Helper desktop has been stored, so the
            // refresh sees the new value.
            RefreshWindowsState("helper-desktop-pipe:" + requestedDesktopInput);

            // When a viewer is already on Helper and the Helper desktop switches to a secure
            // desktop, keep the existing Helper sender alive and only mark the viewer's new
            // desktop. If the active viewer is not on Helper yet, enqueue a switch to Helper.
            if (helperDesktopChanged && reportedDesktopIsSecure && hasActiveScreenViewersPre && hasHelperViewerPre)
            {
                // Existing Helper viewers are not restarted. Their desktop is re-marked so that
                // RouteScreenNumAsync will treat them as already started on the new desktop.
                ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));

                DateTime markHelperDesktopNowUtc = DateTime.UtcNow;
                foreach (var viewer in activeScreenViewersSnapshotPre)
                {
                    if (viewer != null && viewer.UseHelper && !string.IsNullOrWhiteSpace(viewer.TechId))
                    {
                        MarkActiveScreenViewerStarted(viewer.TechId, true, requestedDesktopInput, markHelperDesktopNowUtc);
                    }
                }

                TraceScreenRoute(
                    nameof(HandleSessionHelperDesktopStateChangedAsync),
                    "detected Helper secure desktop change while viewer is already on Helper; preserving existing Helper WebRTC sender instead of restarting/replaying | helperDesktop=" + requestedDesktopInput +
                    " | previousHelperDesktop=" + previousHelperDesktop +
                    " | activeViewerCount=" + activeScreenViewersSnapshotPre.Length.ToString(CultureInfo.InvariantCulture) +
                    " | hasHelperViewer=true" +
                    " | markedHelperViewerDesktopInPlace=true" +
                    " | nativeScreenTransportCapturesCurrentInputDesktopPerFrame=true" +
                    " | StartScreensSuppressed=true" +
                    " | ReceiverCapabilitiesReplaySuppressed=true" +
                    " | technicianReceiverCloseSuppressed=true" +
                    " | proofBoundary=service-helper-secure-desktop-change-preserve-existing-helper-sender");
            }
            else if (helperDesktopChanged && reportedDesktopIsSecure && hasActiveScreenViewersPre && !hasHelperViewerPre)
            {
                // The follow-up uses the service-wide token, or none, rather than ct, so the
                // queued switch is tied to _cts instead of to this call.
                followUpToken = _cts != null ? _cts.Token : CancellationToken.None;
                ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                TraceScreenRoute(
                    nameof(HandleSessionHelperDesktopStateChangedAsync),
                    "enqueueing switch to Helper because Helper desktop changed to secure desktop while active viewer is not yet on Helper | helperDesktop=" + requestedDesktopInput +
                    " | previousHelperDesktop=" + previousHelperDesktop +
                    " | activeViewerCount=" + activeScreenViewersSnapshotPre.Length.ToString(CultureInfo.InvariantCulture) +
                    " | hasHelperViewer=false" +
                    " | nativeScreenTransportV1=true" +
                    " | proofBoundary=service-helper-desktop-state-changed-secure-helper-switch-enqueued");

                // The queued switch is not awaited. This method returns without waiting for it,
                // and the switch runs with forceStartRequestedHost set.
                EnqueueOrderedScreenRouteAsync(() => SwitchActiveScreenHostCoreAsync(true, followUpToken, true));
            }

            await Task.CompletedTask.ConfigureAwait(false);
        }
    }
}
