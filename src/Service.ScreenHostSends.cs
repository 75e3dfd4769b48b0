/*
 * Routes WebRTC signalling, stop and input-reset commands from the service to a local screen host,
 * which is either the session helper or the app, as pipe commands. Every routed WebRTC command is
 * built from four fields joined by the U+001F separator: "WebRTC", the techId, the subcommand and
 * the payload. Cached receiver capabilities are read under _stateSync and replayed after an
 * optional age check. Answer and ICE candidate signals skip the ordered queue and go straight to
 * the host pinned for that technician. Per-viewer sends pass through
 * SendPipeCommandToScreenHostAsync, which traces and rethrows, while stop broadcasts and old-host
 * stops bound each pipe with short timeouts and swallow failures.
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
		/// <summary>
		/// Sends the last ReceiverCapabilities cached for techId to the chosen host, so a host that
		/// has just started gets them without a new browser message. A maxCacheAgeMs of zero or
		/// less turns off the age check. A positive value rejects entries that are older or carry
		/// no timestamp. For example, with maxCacheAgeMs 5000, an entry updated 7000 ms ago is
		/// skipped.
		/// </summary>
		private async Task ReplayWebRtcReceiverCapabilitiesToScreenHostAsync(string techId, bool useHelper, CancellationToken ct, int maxCacheAgeMs = 0)
		{
			// A blank techId ends the call after a trace and throws nothing.
			if (string.IsNullOrWhiteSpace(techId))
			{
				TraceScreenRoute("ReplayWebRtcReceiverCapabilitiesToScreenHostAsync", "ignored empty techId | targetHost=" + (useHelper ? "Helper" : "App"));
				return;
			}

			string cachedSubCommand;
			string cachedPayload;
			DateTime cachedUpdatedUtc;
			// The cached fields are copied into locals inside the lock, so the pipe send further
			// down runs outside _stateSync. C# does not allow await inside a lock block.
			lock (_stateSync)
			{
				CachedWebRtcReceiverCapabilities cached;
				// An entry counts as missing if it is absent, null, or has a blank Command or
				// Payload, and any of these ends the replay.
				if (!_lastWebRtcReceiverCapabilitiesByTechId.TryGetValue(techId, out cached) || cached == null || string.IsNullOrWhiteSpace(cached.Command) || string.IsNullOrWhiteSpace(cached.Payload))
				{
					TraceScreenRoute("ReplayWebRtcReceiverCapabilitiesToScreenHostAsync", "MISSING cached ReceiverCapabilities | techId=" + techId + " | targetHost=" + (useHelper ? "Helper" : "App") + " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() + " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId));
					return;
				}
				cachedSubCommand = cached.Command;
				cachedPayload = cached.Payload;
				cachedUpdatedUtc = cached.UpdatedUtc;
			}

			// DateTime.MinValue marks an entry with no timestamp, and its age is then reported as
			// -1. An entry updated 1500 ms ago gives cacheAgeMs 1500.
			double cacheAgeMs = cachedUpdatedUtc == DateTime.MinValue ? -1 : (DateTime.UtcNow - cachedUpdatedUtc).TotalMilliseconds;
			// With maxCacheAgeMs 0, even an entry with no timestamp is replayed. With a positive
			// limit, an entry with no timestamp is always skipped because its age is unknown.
			if (maxCacheAgeMs > 0 && (cachedUpdatedUtc == DateTime.MinValue || cacheAgeMs > maxCacheAgeMs))
			{
				TraceScreenRoute("ReplayWebRtcReceiverCapabilitiesToScreenHostAsync", "SKIP stale cached ReceiverCapabilities replay; waiting for fresh browser ReceiverCapabilities | techId=" + techId + " | targetHost=" + (useHelper ? "Helper" : "App") + " | cacheAgeMs=" + cacheAgeMs.ToString("0", CultureInfo.InvariantCulture) + " | maxCacheAgeMs=" + maxCacheAgeMs.ToString(CultureInfo.InvariantCulture) + " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() + " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId) + " | proofBoundary=service-skip-stale-receiver-capabilities-replay-on-startscreens");
				return;
			}

			// Uses the same field layout that RouteTimeCriticalWebRtcSignalAsync builds, so the
			// host parses replayed and live signals the same way.
			string routedCommand = "WebRTC\u001F" + techId + "\u001F" + cachedSubCommand + "\u001F" + cachedPayload;
			TraceScreenRoute("ReplayWebRtcReceiverCapabilitiesToScreenHostAsync", "REPLAY ReceiverCapabilities to screen host | techId=" + techId + " | targetHost=" + (useHelper ? "Helper" : "App") + " | payloadChars=" + cachedPayload.Length.ToString() + " | payloadBytes=" + Encoding.UTF8.GetByteCount(cachedPayload).ToString() + " | cacheAgeMs=" + cacheAgeMs.ToString("0", CultureInfo.InvariantCulture) + " | maxCacheAgeMs=" + maxCacheAgeMs.ToString(CultureInfo.InvariantCulture) + " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() + " | cache=" + BuildReceiverCapabilitiesCacheTrace(techId) + " | proofBoundary=service-replay-fresh-receiver-capabilities-to-screen-host");
			await SendPipeCommandToScreenHostAsync(routedCommand, useHelper, ct, true).ConfigureAwait(false);
		}

		/// <summary>
		/// Case-insensitive substring test anywhere in the payload. Null or blank payloads return
		/// false.
		/// </summary>
		private static bool IsScreensPanelHiddenWebRtcClose(string payload)
		{
			if (string.IsNullOrWhiteSpace(payload)) return false;
			return payload.IndexOf("screens-panel-hidden", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Any one of the four markers found anywhere in the payload, in any case, is enough. A
		/// longer reason string that contains "viewer-disconnect" therefore also matches.
		/// </summary>
		private static bool IsTechnicianDisconnectWebRtcClose(string payload)
		{
			if (string.IsNullOrWhiteSpace(payload)) return false;
			return payload.IndexOf("technician-disconnect", StringComparison.OrdinalIgnoreCase) >= 0
				|| payload.IndexOf("viewer-disconnect", StringComparison.OrdinalIgnoreCase) >= 0
				|| payload.IndexOf("screens-stopped-by-technician", StringComparison.OrdinalIgnoreCase) >= 0
				|| payload.IndexOf("technician-form-closing", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Single send path for per-viewer traffic. It picks the helper or app variant and
		/// optionally the retrying one, traces SEND, SENT, CANCELLED or FAILED, and rethrows
		/// failures unless bestEffortFail is set or throwOnFailure is cleared. Mouse-move commands
		/// skip every trace but are sent the same way, which keeps high-rate input out of the log.
		/// suppressTechnicianViewerRefresh and forceStartRequestedHost change nothing here.
		/// </summary>
		private async Task SendPipeCommandToScreenHostAsync(string command, bool useHelper, CancellationToken ct, bool withRetry = true, bool suppressTechnicianViewerRefresh = false, bool logSuccessfulSend = true, bool bestEffortFail = false, bool throwOnFailure = true, bool forceStartRequestedHost = false)
		{
			string targetHost = useHelper ? "Helper" : "App";
			bool isMouseMoveCommand = IsSessionHelperMouseMoveCommand(command);
			if (!isMouseMoveCommand)
			{
				TraceScreenRoute("SendPipeCommandToScreenHostAsync", "SEND to " + targetHost + " | withRetry=" + withRetry.ToString() + " | " + DescribePipeCommandForScreenRouteTrace(command) + " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot());
			}
			try
			{
				if (useHelper)
				{
					// Runs before every helper send, retried or not. The app branch has no
					// matching start step here.
					EnsureSessionHelperRunning();
					if (withRetry)
						await SendPipeCommandToSessionHelperWithRetryAsync(command, ct, 20, SlowSessionHelperPipeStageTraceMs).ConfigureAwait(false);
					else
						await SendPipeCommandToSessionHelperAsync(command, ct).ConfigureAwait(false);
					if (!isMouseMoveCommand && logSuccessfulSend)
					{
						TraceScreenRoute("SendPipeCommandToScreenHostAsync", "SENT to Helper | withRetry=" + withRetry.ToString() + " | " + DescribePipeCommandForScreenRouteTrace(command));
					}
				}
				else
				{
					if (withRetry)
						await SendPipeCommandToAppWithRetryAsync(command, ct, 20, SlowSessionHelperPipeStageTraceMs, 3000, SessionHelperStartupGraceMs).ConfigureAwait(false);
					else
						await SendPipeCommandToAppAsync(command, ct).ConfigureAwait(false);
					if (!isMouseMoveCommand && logSuccessfulSend)
					{
						TraceScreenRoute("SendPipeCommandToScreenHostAsync", "SENT to App | withRetry=" + withRetry.ToString() + " | " + DescribePipeCommandForScreenRouteTrace(command));
					}
				}
			}
			catch (OperationCanceledException)
			{
				if (!isMouseMoveCommand)
				{
					TraceScreenRoute("SendPipeCommandToScreenHostAsync", "CANCELLED sending to " + targetHost + " | withRetry=" + withRetry.ToString() + " | " + DescribePipeCommandForScreenRouteTrace(command));
				}
				throw;
			}
			catch (Exception ex)
			{
				if (!isMouseMoveCommand)
				{
					TraceScreenRoute("SendPipeCommandToScreenHostAsync", "FAILED sending to " + targetHost + " | withRetry=" + withRetry.ToString() + " | error=" + ex.GetType().FullName + ": " + ex.Message + " | " + DescribePipeCommandForScreenRouteTrace(command));
				}
				if (throwOnFailure && !bestEffortFail)
					throw;
			}
		}

		/// <summary>
		/// Picks the host at call time from ShouldUseSessionHelperForScreens, so successive calls
		/// can reach different hosts if that answer changes. Unlike the inner send, this trace runs
		/// for every command, including mouse moves, passed through SanitizeTraceCommand.
		/// </summary>
		public Task SendPipeCommandToActiveScreenHostAsync(string command, CancellationToken ct, bool withRetry)
		{
			bool useHelper = ShouldUseSessionHelperForScreens();
			TraceScreenRoute("SendPipeCommandToActiveScreenHostAsync", "dynamicHost=" + (useHelper ? "Helper" : "App") + " | withRetry=" + withRetry.ToString() + " | command=" + SanitizeTraceCommand(command));
			return SendPipeCommandToScreenHostAsync(command, useHelper, ct, withRetry);
		}

		/// <summary>
		/// Queues the stop for the replaced host on the thread pool and returns at once, so the
		/// caller never waits for it and never sees its errors. A blank stop command does nothing.
		/// The timeout tokens are not linked to any caller token, so the stop still runs after the
		/// caller has cancelled.
		/// </summary>
		private void StopOldScreenHostAfterSwitchBestEffort(string techId, bool oldUseHelper, string stopOldHostCommand, string reason)
		{
			string oldHost = oldUseHelper ? "Helper" : "App";
			if (string.IsNullOrWhiteSpace(stopOldHostCommand)) return;
			TraceScreenRoute("StopOldScreenHostAfterSwitchBestEffort", "BEGIN best-effort old host stop after new host is already started | techId=" + techId + " | oldHost=" + oldHost + " | reason=" + (reason ?? string.Empty) + " | oldAppStopWillNotBlockRouteQueue=" + (!oldUseHelper).ToString() + " | proofBoundary=service-switch-host-old-host-stop-best-effort-begin");
			// The discarded task cannot fault unobserved, because both exception types are caught
			// inside the lambda.
			_ = Task.Run(async () =>
			{
				try
				{
					// The old helper gets a plain send with no EnsureSessionHelperRunning and no
					// retry, so a helper that has already exited is not restarted just to be
					// stopped. A timeout of 2 s applies.
					if (oldUseHelper)
					{
						using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
						{
							await SendPipeCommandToSessionHelperAsync(stopOldHostCommand, cts.Token).ConfigureAwait(false);
						}
						TraceScreenRoute("StopOldScreenHostAfterSwitchBestEffort", "old Helper stop sent after host switch | techId=" + techId + " | oldHost=Helper | reason=" + (reason ?? string.Empty) + " | timeoutMs=2000 | proofBoundary=service-switch-host-old-helper-stop-sent");
					}
					else
					{
						// The old app is given only 750 ms before the send is cancelled and traced
						// as a timeout.
						using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(750)))
						{
							await SendPipeCommandToAppAsync(stopOldHostCommand, cts.Token).ConfigureAwait(false);
						}
						TraceScreenRoute("StopOldScreenHostAfterSwitchBestEffort", "old App stop sent after host switch | techId=" + techId + " | oldHost=App | reason=" + (reason ?? string.Empty) + " | timeoutMs=750 | oldAppStopWillNotBlockRouteQueue=true | proofBoundary=service-switch-host-old-app-stop-sent");
					}
				}
				catch (OperationCanceledException)
				{
					TraceScreenRoute("StopOldScreenHostAfterSwitchBestEffort", "old host stop timeout after host switch | techId=" + techId + " | oldHost=" + oldHost + " | reason=" + (reason ?? string.Empty) + " | timeoutMs=" + (oldUseHelper ? "2000" : "750") + " | oldAppStopWillNotBlockRouteQueue=true | proofBoundary=service-switch-host-old-host-stop-timeout");
				}
				catch (Exception ex)
				{
					TraceScreenRoute("StopOldScreenHostAfterSwitchBestEffort", "old host stop failed/swallowed after host switch | techId=" + techId + " | oldHost=" + oldHost + " | reason=" + (reason ?? string.Empty) + " | error=" + ex.GetType().FullName + ": " + ex.Message + " | oldAppStopWillNotBlockRouteQueue=true | proofBoundary=service-switch-host-old-host-stop-failed");
				}
			});
		}

		/// <summary>
		/// The helper stop is bounded by the caller's token and a 2 s cap. This method never throws
		/// for send failures on either host. It returns once the helper attempt ends, whatever the
		/// app's state.
		/// </summary>
		public async Task SendStopToAllScreenHostsAsync(string command, CancellationToken ct)
		{
			TraceScreenRoute("SendStopToAllScreenHostsAsync", "STOP/BROADCAST to App+Helper BEGIN nonblocking-app-stop | " + DescribePipeCommandForScreenRouteTrace(command) + " | activeViewers=" + BuildActiveScreenViewerTraceSnapshot() + " | appStopWillNotBlockRouteQueue=true | proofBoundary=service-stop-broadcast-nonblocking-begin");

			// The App stop is sent as a bounded best-effort fire-and-forget command so that it never
			// delays the caller; only the Helper stop is awaited.
			_ = Task.Run(async () =>
			{
				try
				{
					using (CancellationTokenSource appStopCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(750)))
					{
						TraceScreenRoute("SendStopToAllScreenHostsAsync.AppBestEffort", "APP STOP fire-and-forget BEGIN | " + DescribePipeCommandForScreenRouteTrace(command) + " | timeoutMs=750 | appStopWillNotBlockRouteQueue=true | proofBoundary=service-stop-broadcast-app-best-effort-begin");
						await SendPipeCommandToAppAsync(command, appStopCts.Token).ConfigureAwait(false);
						TraceScreenRoute("SendStopToAllScreenHostsAsync.AppBestEffort", "APP STOP fire-and-forget SENT | " + DescribePipeCommandForScreenRouteTrace(command) + " | timeoutMs=750 | appStopWillNotBlockRouteQueue=true | proofBoundary=service-stop-broadcast-app-best-effort-sent");
					}
				}
				catch (OperationCanceledException)
				{
					TraceScreenRoute("SendStopToAllScreenHostsAsync.AppBestEffort", "APP STOP fire-and-forget cancelled/timeout | " + DescribePipeCommandForScreenRouteTrace(command) + " | timeoutMs=750 | appStopWillNotBlockRouteQueue=true | proofBoundary=service-stop-broadcast-app-best-effort-timeout");
				}
				catch (Exception ex)
				{
					TraceScreenRoute("SendStopToAllScreenHostsAsync.AppBestEffort", "APP STOP fire-and-forget failed/swallowed | error=" + ex.GetType().FullName + ": " + ex.Message + " | " + DescribePipeCommandForScreenRouteTrace(command) + " | appStopWillNotBlockRouteQueue=true | proofBoundary=service-stop-broadcast-app-best-effort-failed");
				}
			});

			try
			{
				// The linked source cancels when ct cancels or after 2 s, whichever comes first.
				// It is disposed once the send ends.
				using (CancellationTokenSource helperStopCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
				{
					helperStopCts.CancelAfter(TimeSpan.FromSeconds(2));
					await SendPipeCommandToSessionHelperAsync(command, helperStopCts.Token).ConfigureAwait(false);
				}
				TraceScreenRoute("SendStopToAllScreenHostsAsync", "STOP/BROADCAST Helper SENT; App stop left best-effort | " + DescribePipeCommandForScreenRouteTrace(command) + " | helperStopTimeoutMs=2000 | appStopWillNotBlockRouteQueue=true | proofBoundary=service-stop-broadcast-helper-sent-app-best-effort");
			}
			catch (OperationCanceledException)
			{
				TraceScreenRoute("SendStopToAllScreenHostsAsync", "STOP/BROADCAST Helper cancelled/timeout; App stop left best-effort | " + DescribePipeCommandForScreenRouteTrace(command) + " | helperStopTimeoutMs=2000 | appStopWillNotBlockRouteQueue=true | proofBoundary=service-stop-broadcast-helper-timeout-app-best-effort");
			}
			catch (Exception ex)
			{
				TraceScreenRoute("SendStopToAllScreenHostsAsync", "STOP/BROADCAST Helper failed/swallowed; App stop left best-effort | error=" + ex.GetType().FullName + ": " + ex.Message + " | " + DescribePipeCommandForScreenRouteTrace(command) + " | appStopWillNotBlockRouteQueue=true | proofBoundary=service-stop-broadcast-helper-failed-app-best-effort");
			}
			// Reached on every path, because all helper exceptions are caught above.
			TraceScreenRoute("SendStopToAllScreenHostsAsync", "STOP/BROADCAST completed without waiting for App | " + DescribePipeCommandForScreenRouteTrace(command) + " | appStopWillNotBlockRouteQueue=true | proofBoundary=service-stop-broadcast-nonblocking-complete");
		}

		/// <summary>
		/// Sends the same command to both hosts at once with the caller's token. It adds no
		/// timeout, no retry and no helper start, and completes only when both sends have finished.
		/// Any failure from either side, including cancellation, is swallowed, so callers cannot
		/// tell whether the reset arrived.
		/// </summary>
		public async Task SendInputResetToAllScreenHostsAsync(string command, CancellationToken ct)
		{
			try
			{
				await Task.WhenAll(
					SendPipeCommandToAppAsync(command, ct),
					SendPipeCommandToSessionHelperAsync(command, ct)
				).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Case-insensitive match. subCommand must not be null, because Equals is called on it.
		/// These three names are also accepted by IsWebRtcNegotiationSignal.
		/// </summary>
		private static bool IsWebRtcReceiverStartSignal(string subCommand)
		{
			return subCommand.Equals("ReceiverCapabilities", StringComparison.OrdinalIgnoreCase)
				|| subCommand.Equals("Capabilities", StringComparison.OrdinalIgnoreCase)
				|| subCommand.Equals("Hello", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Covers the receiver start signals plus Answer, candidates, playback start and ping/pong.
		/// </summary>
		private static bool IsWebRtcNegotiationSignal(string subCommand)
		{
			return IsWebRtcReceiverStartSignal(subCommand)
				|| subCommand.Equals("Answer", StringComparison.OrdinalIgnoreCase)
				|| subCommand.Equals("IceCandidate", StringComparison.OrdinalIgnoreCase)
				|| subCommand.Equals("Candidate", StringComparison.OrdinalIgnoreCase)
				|| subCommand.Equals("VideoPlaybackStarted", StringComparison.OrdinalIgnoreCase)
				|| subCommand.Equals("Ping", StringComparison.OrdinalIgnoreCase)
				|| subCommand.Equals("Pong", StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsTimeCriticalWebRtcSignal(string subCommand)
		{
			// These signals bypass the ordered ScreenRouteQueue and go straight to the
			// currently pinned screen host.
			return subCommand.Equals("Answer", StringComparison.OrdinalIgnoreCase)
				|| subCommand.Equals("IceCandidate", StringComparison.OrdinalIgnoreCase)
				|| subCommand.Equals("Candidate", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// signalFields index 1 is the subcommand and indexes 2 onward form the payload; index 0 is
		/// not read here. For example, ["x","IceCandidate","a","b"] yields the subcommand
		/// IceCandidate and the payload "a" + U+001F + "b", which restores a payload that was split
		/// on the separator. The host comes from the viewer pinned for techId, not from
		/// ShouldUseSessionHelperForScreens.
		/// </summary>
		private async Task RouteTimeCriticalWebRtcSignalAsync(string techId, string[] signalFields, CancellationToken ct)
		{
			if (string.IsNullOrWhiteSpace(techId))
			{
				TraceScreenRoute("RouteTimeCriticalWebRtcSignalAsync", "ignored empty techId");
				return;
			}

			// A missing or null subcommand becomes empty, which IsTimeCriticalWebRtcSignal rejects
			// without a null dereference.
			string subCommand = signalFields.Length > 1 ? (signalFields[1] ?? string.Empty) : string.Empty;
			string payload = signalFields.Length > 2 ? string.Join("\u001F", signalFields.Skip(2)) : string.Empty;
			// Subcommands that are not time-critical return silently with no trace and are not
			// routed by this method.
			if (!IsTimeCriticalWebRtcSignal(subCommand)) return;

			bool useHelper;
			if (!TryGetActiveScreenViewerHost(techId, out useHelper))
			{
				TraceScreenRoute("RouteTimeCriticalWebRtcSignalAsync", "ignored time-critical WebRTC signal because no active screen viewer is pinned | techId=" + techId + " | subCommand=" + subCommand + " | payloadChars=" + payload.Length.ToString() + " | proofBoundary=service-webrtc-time-critical-signal-no-active-viewer");
				return;
			}

			string routedCommand = "WebRTC\u001F" + techId + "\u001F" + subCommand + "\u001F" + payload;
			TraceScreenRoute("RouteTimeCriticalWebRtcSignalAsync", "FAST ROUTE time-critical WebRTC signal to pinned screen host | host=" + (useHelper ? "Helper" : "App") + " | techId=" + techId + " | subCommand=" + subCommand + " | payloadChars=" + payload.Length.ToString() + " | payloadBytes=" + Encoding.UTF8.GetByteCount(payload).ToString() + " | bypassOrderedScreenRouteQueue=true | proofBoundary=service-webrtc-time-critical-signal-fast-route");
			// Any failure from the retried send propagates to this method's caller.
			await SendPipeCommandToScreenHostAsync(routedCommand, useHelper, ct, true).ConfigureAwait(false);
		}
	}
}
