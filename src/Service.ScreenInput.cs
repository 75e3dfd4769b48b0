/*
 * Forwards a technician's screen commands over local named pipes to the session App or the session
 * Helper, and holds the records for screen viewers, cached receiver capabilities and device-list
 * rows. RouteScreenInputInternalAsync is the entry point for input. Ordinary input goes to the
 * host pinned for that technician. LOCK is first sent to both hosts and then switches the active
 * host to Helper. Each pipe send opens its own short-lived connection. Failures are traced and
 * swallowed, but cancellation always reaches the caller.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        private sealed partial class OrderedPipeCommandSender : IDisposable
        {
            /// <summary>
            /// Opens a fresh outbound connection to the local pipe for every command, so each
            /// connection carries exactly one UTF-16 line and the reader sees the end of the pipe
            /// as the end of the message.
            /// </summary>
            private async Task SendCoreAsync(string command, CancellationToken ct, int connectTimeoutMs)
            {
                // Fails before any connection is attempted once Dispose has run.
                if (_disposed) throw new ObjectDisposedException(nameof(OrderedPipeCommandSender));

                using (var pipe = new NamedPipeClientStream(
                    ".",
                    _pipeName,
                    PipeDirection.Out,
                    PipeOptions.Asynchronous))
                {
                    // Throws TimeoutException if no server accepts within connectTimeoutMs, and
                    // OperationCanceledException if ct fires first; both propagate to the caller.
                    await pipe.ConnectAsync(connectTimeoutMs, ct).ConfigureAwait(false);

                    using (var writer = new StreamWriter(pipe, Encoding.Unicode))
                    {
                        // AutoFlush pushes the line out on the write itself. Disposing the writer
                        // then closes the pipe, which ends the message.
                        writer.AutoFlush = true;
                        // A null command is still sent, as an empty line.
                        await writer.WriteLineAsync(command ?? string.Empty).ConfigureAwait(false);
                    }
                }
            }

            internal static bool IsScreenMouseMoveCommand(string command)
            {
                if (string.IsNullOrWhiteSpace(command)) return false;
                return command.StartsWith("Screens\u001F", StringComparison.Ordinal) &&
                       command.IndexOf("\u001FMouseMove\u001F", StringComparison.Ordinal) >= 0;
            }

            /// <summary>
            /// Sets the flag before disposing the lock, so new SendCoreAsync calls fail fast. Any
            /// exception from disposing the lock is discarded, so Dispose never throws.
            /// </summary>
            public void Dispose()
            {
                _disposed = true;
                try { _sendLock.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Mutable per-technician viewer record. UseHelper says which host to route to now, while
        /// the LastStarted fields say which host really received the last Start.
        /// </summary>
        private sealed class ActiveScreenViewer
        {
            public int ScreenIndex { get; set; }
            public bool UseHelper { get; set; }

            // Last host that actually received a Start for this technician. Kept so
            // FullRestart stops the host that really owns the screen/input stream.
            public bool LastStartedUseHelper { get; set; }
            public string LastStartedDesktop { get; set; } = string.Empty;
            /// <summary>
            /// DateTime.MinValue means no Start has been recorded yet.
            /// </summary>
            public DateTime LastStartedUtc { get; set; } = DateTime.MinValue;
        }

        /// <summary>
        /// Flat copy of a viewer record with its technician id, which can be built with no
        /// arguments for serializers.
        /// </summary>
        private sealed class ActiveScreenViewerSnapshot
        {
            public ActiveScreenViewerSnapshot()
            {
            }

            /// <summary>
            /// Normalizes input: a null techId becomes empty and a negative index is clamped, so -3
            /// becomes 0. The last-start fields begin as never started.
            /// </summary>
            public ActiveScreenViewerSnapshot(string techId, int screenIndex, bool useHelper)
            {
                TechId = techId ?? string.Empty;
                ScreenIndex = Math.Max(0, screenIndex);
                UseHelper = useHelper;
                LastStartedUseHelper = false;
                LastStartedDesktop = string.Empty;
                LastStartedUtc = DateTime.MinValue;
            }

            public string TechId { get; set; } = string.Empty;
            public int ScreenIndex { get; set; }
            public bool UseHelper { get; set; }
            public bool LastStartedUseHelper { get; set; }
            public string LastStartedDesktop { get; set; } = string.Empty;
            public DateTime LastStartedUtc { get; set; } = DateTime.MinValue;
        }

        /// <summary>
        /// The defaults give a named but empty record whose MinValue timestamp marks it as never
        /// updated.
        /// </summary>
        private sealed class CachedWebRtcReceiverCapabilities
        {
            public string Command { get; set; } = "ReceiverCapabilities";
            public string Payload { get; set; } = string.Empty;
            public DateTime UpdatedUtc { get; set; } = DateTime.MinValue;
        }

        /// <summary>
        /// Plain data row. Every string defaults to empty, so consumers never see null unless a
        /// caller assigns it.
        /// </summary>
        private sealed class DeviceListRow
        {
            public string DisplayName { get; set; } = string.Empty;
            public string MachineName { get; set; } = string.Empty;
            public string Nickname { get; set; } = string.Empty;
            public string ClientId { get; set; } = string.Empty;
            public string UserName { get; set; } = string.Empty;
            public string DeviceType { get; set; } = string.Empty;
            public string RemoteIP { get; set; } = string.Empty;
            public string InternalIP { get; set; } = string.Empty;
            public string OsVersion { get; set; } = string.Empty;
            public string Architecture { get; set; } = string.Empty;
            public string AgentVersion { get; set; } = string.Empty;
            public string WakeOnLanStatus { get; set; } = string.Empty;
            public string WakeOnLanReason { get; set; } = string.Empty;
            public string PatchPolicyName { get; set; } = string.Empty;
            public bool PatchPolicyExplicitAssignment { get; set; }
            public string SessionState { get; set; } = string.Empty;
            public string SessionUser { get; set; } = string.Empty;
            public string DesktopName { get; set; } = string.Empty;
            public int TechnicianCount { get; set; }
            public bool IsOnline { get; set; }
            public bool IsRevoked { get; set; }
            public bool WakeOnLanSupported { get; set; }
            public bool WakeOnLanAvailable { get; set; }
            public DateTime FirstSeenUtc { get; set; }
            public DateTime LastSeenUtc { get; set; }
            public DateTime LastOnlineUtc { get; set; }
            public DateTime ConnectedAtUtc { get; set; }
            public DateTime LiveLastPongUtc { get; set; }
        }

        /// <summary>
        /// Non-LOCK subcommands take only the pinned route. LOCK takes the broadcast and then the
        /// fast Helper switch, in that order. Only OperationCanceledException escapes; every other
        /// failure is traced and swallowed.
        /// </summary>
        private async Task RouteScreenInputInternalAsync(
            string techId,
            string subCommand,
            string command,
            CancellationToken ct)
        {
            // Sends to App and Helper one after the other. A failure on App is traced and does not
            // stop the Helper attempt.
            Func<Task> broadcastToAppAndHelper = async () =>
            {
                TraceScreenRoute(
                    "RouteScreenInputAsync",
                    subCommand + " requested; broadcasting to App+Helper | techId=" + techId +
                    " | command=" + SanitizeTraceCommand(command));

                try
                {
                    await SendPipeCommandToAppAsync(command, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation stops the broadcast instead of moving on to the
                    // Helper send.
                    throw;
                }
                catch (Exception ex)
                {
                    TraceScreenRoute(
                        "RouteScreenInputAsync",
                        subCommand + " App route failed/swallowed | error=" +
                        ex.GetType().FullName + ": " + ex.Message +
                        " | techId=" + techId);
                }

                try
                {
                    // Helper is started before the send, so the pipe has a server to connect to.
                    EnsureSessionHelperRunning();
                    await SendPipeCommandToSessionHelperAsync(command, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    TraceScreenRoute(
                        "RouteScreenInputAsync",
                        subCommand + " Helper route failed/swallowed | error=" +
                        ex.GetType().FullName + ": " + ex.Message +
                        " | techId=" + techId);
                }
            };

            // Pins the session to Helper for 90 seconds, sends LOCK to App in the background,
            // waits briefly for the secure desktop, and then makes Helper the active screen host.
            Func<Task> lockFastHelperSwitch = async () =>
            {
                TraceScreenRoute(
                    "RouteScreenInputAsync",
                    "LOCK requested | techId=" + techId);

                ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                EnsureSessionHelperRunning();

                // App is retried with a bounded wait in the background; a failure there is
                // only traced because the Helper switch below carries on without it.
                Task lockAppSend = SendPipeCommandToAppWithRetryAsync(
                    command,
                    ct,
                    20,
                    SlowSessionHelperPipeStageTraceMs,
                    3000,
                    SessionHelperStartupGraceMs);

                // Observes the background send so that its fault is traced rather than left
                // unobserved. CancellationToken.None lets the trace run even after ct fires. A
                // canceled send is not faulted and is not traced.
                lockAppSend.ContinueWith(task =>
                {
                    if (task.IsFaulted && task.Exception != null)
                    {
                        var error = task.Exception.GetBaseException();
                        TraceScreenRoute(
                            "RouteScreenInputAsync",
                            "LOCK App command completed faulted after fast Helper route continued | techId=" + techId +
                            " | error=" + error.GetType().FullName + ": " + error.Message +
                            " | proofBoundary=service-lock-command-background-send-faulted");
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                // Avoid a visible half-locked state. After a short grace period, switch
                // the active host to Helper for LOCK as well.
                await Task.WhenAny(lockAppSend, Task.Delay(150, ct)).ConfigureAwait(false);

                await WaitForSecureDesktopOrCredentialUiAsync(
                    "screen-lock-command-before-fast-helper-switch",
                    TimeSpan.FromSeconds(2),
                    ct).ConfigureAwait(false);

                // Both calls after this refresh are made again after the waits, so they act on the
                // state as it is after the lock.
                RefreshWindowsState("screen-lock-command-fast-secure-desktop-ready");
                ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                EnsureSessionHelperRunning();
                // Moves the active host to Helper; the coordinator refreshes the session state
                // itself. An exception here reaches the outer LOCK catch.
                await SwitchActiveScreenHostCoreAsync(true, ct, true).ConfigureAwait(false);
            };

            // Routes to the host recorded for this technician. With no techId or no viewer record,
            // it falls back to the dynamic active host.
            Func<Task> pinnedRoute = async () =>
            {
                if (string.IsNullOrWhiteSpace(techId) ||
                    !TryGetActiveScreenViewerHost(techId, out bool useHelperHost))
                {
                    TraceScreenRoute(
                        "RouteScreenInputAsync",
                        "FALLBACK dynamic | techId=" + techId +
                        " | subCommand=" + subCommand);
                    await SendPipeCommandToActiveScreenHostAsync(command, ct, true).ConfigureAwait(false);
                    return;
                }

                TraceScreenRoute(
                    "RouteScreenInputAsync",
                    "PINNED screenHost=" + (useHelperHost ? "Helper" : "App") +
                    " | techId=" + techId +
                    " | subCommand=" + subCommand);

                // throwOnFailure makes a failed send reach the caller's catch, so it gets traced
                // there.
                await SendPipeCommandToScreenHostAsync(
                    command,
                    useHelperHost,
                    ct,
                    throwOnFailure: true).ConfigureAwait(false);
            };

            // The comparison ignores case, so "lock" and "Lock" also take the LOCK path.
            if (!string.Equals(subCommand, "LOCK", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    await pinnedRoute().ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    TraceScreenRoute(
                        "RouteScreenInputAsync",
                        subCommand + " pinned route failed/swallowed | error=" +
                        ex.GetType().FullName + ": " + ex.Message +
                        " | techId=" + techId);
                }

                // Non-LOCK input ends here whether it was delivered or not.
                return;
            }

            // LOCK/secure desktop must not get stuck behind the queued Answer/ICE switch.
            // Try the current App and the already-running Helper immediately.
            await broadcastToAppAndHelper().ConfigureAwait(false);

            try
            {
                // The broadcast above has already run, so a fault here only loses the host switch,
                // not the LOCK delivery.
                await lockFastHelperSwitch().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on to the caller even on the LOCK path.
                throw;
            }
            catch (Exception ex)
            {
                TraceScreenRoute(
                    "RouteScreenInputAsync",
                    "LOCK fast Helper switch faulted/swallowed | techId=" + techId +
                    " | error=" + ex.GetType().FullName + ": " + ex.Message +
                    " | proofBoundary=service-lock-command-fast-helper-switch-faulted");
            }
        }
    }
}
