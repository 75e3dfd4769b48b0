/*
 * Runs the service's start and stop around one CancellationTokenSource that every background loop
 * shares. OnStart resets the connection and lock-state fields and applies each policy in its own
 * guarded step, so one failure never blocks the rest. It then launches the loops and a delayed
 * helper startup. OnStop runs a fixed sequence of bounded steps under a watchdog it arms itself.
 * The process helpers find, wait for and kill desktop app processes, and they dispose every
 * Process object they touch. OrderedPipeCommandSender lets only one pipe write run at a time and
 * keeps only the newest pending mouse move.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        private static readonly IntPtr INVALID_SNAPSHOT_HANDLE = new IntPtr(-1);

        /// <summary>
        /// These static fields are shared by the whole process. The two timestamps start at
        /// DateTime.MinValue, earlier than any real time, and the backoff starts at zero.
        /// </summary>
        private static readonly object _portalFetchSync = new object();
        private static DateTime _portalCachedUtc = DateTime.MinValue;
        private static DateTime _portalBackoffUntilUtc = DateTime.MinValue;
        private static TimeSpan _portalBackoff = TimeSpan.Zero;
        private static readonly TimeSpan PortalFreshnessWindow = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan PortalMaxBackoff = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The mobile window of 90 s is six times the 15 s general window.
        /// </summary>
        private static readonly TimeSpan DeviceOnlineFreshnessWindow = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan MobileDeviceOnlineFreshnessWindow = TimeSpan.FromSeconds(90);

        /// <summary>
        /// Because the timestamp starts at DateTime.MinValue, any age computed from it before it is
        /// first set is far larger than the 5 minute tolerance.
        /// </summary>
        private static readonly object _deviceListCacheSync = new object();
        private static DateTime _lastNonEmptyDeviceRowsUtc = DateTime.MinValue;
        private static readonly TimeSpan DeviceListStaleTolerance = TimeSpan.FromMinutes(5);

        /// <summary>
        /// These are plain file names with their extension. Each spelling is listed separately,
        /// including one containing a space, because each entry is a separate literal.
        /// </summary>
        private static readonly string[] TrustedAppPipeExecutables = new[]
        {
            "Client.exe",
            "RemoteViewer.exe",
            "Remote Viewer.exe",
            "RemoteViewerClient.exe",
            "RemoteViewerApp.exe"
        };

        /// <summary>
        /// This list equals the app-pipe list plus RemoteViewerHelper.exe.
        /// </summary>
        private static readonly string[] TrustedScreenPipeExecutables = new[]
        {
            "Client.exe",
            "RemoteViewer.exe",
            "Remote Viewer.exe",
            "RemoteViewerClient.exe",
            "RemoteViewerApp.exe",
            "RemoteViewerHelper.exe"
        };

        private static readonly TimeSpan SessionLockSecureDesktopWaitTimeout = TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// Keys compare case-insensitively, so two spellings of one path that differ only in case
        /// share an entry. The concurrent dictionary allows reads and writes from several threads
        /// without an outside lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _trustedBinaryPathCache = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private static readonly TimeSpan SessionStateHeartbeatInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Holds the state of one login. Every string starts empty rather than null, the expiry
        /// starts at DateTime.MinValue, and the source defaults to UserLogin.
        /// </summary>
        private sealed class PendingAccountLogin
        {
            public string Email = string.Empty;
            public string Password = string.Empty;
            public string ChallengeId = string.Empty;
            public DateTime ExpiresUtc = DateTime.MinValue;
            public string SessionToken = string.Empty;
            public int SessionTokenExpiresInSeconds;
            public string LoginSource = "UserLogin";
        }

        /// <summary>
        /// Bundles one screen input command with its cancellation token and a
        /// TaskCompletionSource&lt;bool&gt;, whose task can be awaited for the result of that item.
        /// </summary>
        private sealed class ScreenInputDispatchItem
        {
            public string TechId;
            public string SubCommand;
            public string Command;
            public CancellationToken CancellationToken;
            public TaskCompletionSource<bool> Completion;
        }

        protected override void OnStart(string[] args)
        {
            // The log level is set first so every later line in OnStart passes through it. If the
            // stored level cannot be read, logging is switched off entirely rather than left at a
            // default.
            try
            {
                RemoteViewerLog.SetLevel(ProfileReg.ReadLogLevel());
            }
            catch
            {
                RemoteViewerLog.SetLevel(RemoteViewerLogLevel.None);
            }

            RemoteViewerLog.Info("Service.OnStart", "Remote Viewer Windows Service starting");
            TraceBrokerRegistration("Service.OnStart", "starting");

            // A new token source is created on each start, so a later start never reuses the one
            // OnStop cancelled and disposed. The suspend flag is reset with Interlocked.Exchange,
            // an atomic write. The app-presence and console-lock fields return to their starting
            // values, with the session ids set to uint.MaxValue.
            _cts = new CancellationTokenSource();
            Interlocked.Exchange(ref _remoteAccessSuspendedForUpdate, 0);
            _lastAppSeenUtc = DateTime.MinValue;
            _appConnected = false;
            _lastExplicitConsoleLockState = false;
            _lastExplicitConsoleLockSessionId = uint.MaxValue;
            _lastAuthenticatedDesktopSessionId = uint.MaxValue;

            // Each policy step has its own try, so a registry or permission error is logged and
            // startup goes on to the next step.
            try
            {
                EnsureDisableCadEnabled();
                TraceBrokerRegistration("Service.OnStart", "EnsureDisableCadEnabled completed");
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("Service.OnStart", "failed to enable secure-attention policy", ex);
                TraceBrokerRegistration("Service.OnStart", "EnsureDisableCadEnabled failed | error=" + ex.GetType().FullName + ": " + ex.Message);
            }

            try
            {
                EnsureSoftwareSasGenerationEnabled();
                TraceBrokerRegistration("Service.OnStart", "EnsureSoftwareSasGenerationEnabled completed");
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("Service.OnStart", "failed to enable software SAS generation", ex);
                TraceBrokerRegistration("Service.OnStart", "EnsureSoftwareSasGenerationEnabled failed | error=" + ex.GetType().FullName + ": " + ex.Message);
            }

            try
            {
                // Both flags are passed as true. The returned snapshot reports whether any setting
                // changed and how many errors were collected. A thrown exception is only logged.
                WindowsWakeCapabilitySnapshot wakeSnapshot = WindowsWakeCapabilityManager.EnsureConfiguredAndRefresh(true, true);
                RemoteViewerLog.Info("Service.OnStart",
                    "initial network wake capability configuration completed | changed=" + wakeSnapshot.AnyConfigurationChanges.ToString() +
                    " | errors=" + wakeSnapshot.Errors.Count.ToString());
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("Service.OnStart", "initial network wake capability configuration failed", ex);
            }

            // The socket object is built before Start is called, so if Start throws,
            // _clientSockets still exists and OnStop disposes it.
            _clientSockets = new ClientSockets(this);
            TraceBrokerRegistration("Service.OnStart", "ClientSockets constructed");

            try
            {
                _clientSockets.Start();
                TraceBrokerRegistration("Service.OnStart", "ClientSockets.Start called directly without raw TCP preflight");
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("Service.OnStart", "broker socket worker failed to start", ex);
                TraceBrokerRegistration("Service.OnStart", "ClientSockets.Start failed | error=" + ex.GetType().FullName + ": " + ex.Message);
            }

            _webLogin = new WebAPI("https://www.portal.example/customer-portal/", "");
            TraceBrokerRegistration("Service.OnStart", "WebAPI clients constructed");

            // Each loop gets _cts.Token both as its argument and as the Task.Run token. OnStop
            // later waits on these Task fields, with names matched by position.
            _appPipeListenerTask = Task.Run(() => PipeListenerLoopAsync(_cts.Token), _cts.Token);
            _screenPipeListenerTask = Task.Run(() => ScreenPipeListenerLoopAsync(_cts.Token), _cts.Token);
            _appLifecycle = Task.Run(() => HandleAppLifeCycle(_cts.Token), _cts.Token);
            _stateMonitor = Task.Run(() => StateMonitorLoopAsync(_cts.Token), _cts.Token);
            _wakeConfigurationMonitor = Task.Run(() => WakeConfigurationMonitorLoopAsync(_cts.Token), _cts.Token);

            // The update manager receives three methods of this class as callbacks: one for
            // checking for a live remote session, one for suspending remote access before an
            // update, and one for resuming it after a failed update. It runs on the same token.
            _automaticUpdateManager = new WindowsAutomaticUpdateManager(
                HasLiveRemoteAccessSession,
                SuspendRemoteAccessForUpdate,
                ResumeRemoteAccessAfterUpdateFailure);
            _automaticUpdateManager.Start(_cts.Token);

            TraceBrokerRegistration("Service.OnStart", "background tasks started");

            // This task runs off the start thread, so OnStart returns without waiting the 3 s. The
            // delay observes _cts, so a stop inside that window ends it with
            // OperationCanceledException, which is traced as cancelled rather than as a failure.
            // The log level goes to the helper right after the helper is ensured running, with the
            // name and value joined by U+001F.
            Task.Run(async () =>
            {
                try
                {
                    TraceBrokerRegistration("Service.StartupStateTask", "waiting 3000ms before helper/state startup");
                    await Task.Delay(3000, _cts.Token).ConfigureAwait(false);

                    TraceBrokerRegistration("Service.StartupStateTask", "calling EnsureSessionHelperRunning");
                    EnsureSessionHelperRunning();
                    await SendPipeCommandToSessionHelperAsync("LogLevel\u001F" + RemoteViewerLog.CurrentLevelName, _cts.Token).ConfigureAwait(false);

                    TraceBrokerRegistration("Service.StartupStateTask", "calling RefreshWindowsState startup");
                    RefreshWindowsState("startup");
                    TraceBrokerRegistration("Service.StartupStateTask", "completed");
                }
                catch (OperationCanceledException)
                {
                    TraceBrokerRegistration("Service.StartupStateTask", "cancelled");
                }
                catch (Exception ex)
                {
                    RemoteViewerLog.Error("Service.StartupStateTask", "session helper/state startup task failed", ex);
                    TraceBrokerRegistration("Service.StartupStateTask", "failed | error=" + ex.GetType().FullName + ": " + ex.Message);
                }
            }, _cts.Token);

            TraceBrokerRegistration("Service.OnStart", "started");
            RemoteViewerLog.Info("Service.OnStart", "Remote Viewer Windows Service started");
        }

        /// <summary>
        /// The ServiceStopping send gets at most 2 s. GetAwaiter().GetResult() blocks the stop
        /// thread and rethrows the original exception rather than an AggregateException, which is
        /// why the OperationCanceledException catch sees the timeout. Any other error is logged and
        /// the stop continues.
        /// </summary>
        private void RequestWindowsAppShutdownForServiceStop()
        {
            try
            {
                TraceSessionHelperLifecycle("OnStop", "sending ServiceStopping command to Windows App");

                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                {
                    SendPipeCommandToAppAsync("ServiceStopping", cts.Token)
                        .GetAwaiter()
                        .GetResult();
                }

                TraceSessionHelperLifecycle("OnStop", "ServiceStopping command sent to Windows App");
            }
            catch (OperationCanceledException)
            {
                TraceSessionHelperLifecycle("OnStop", "ServiceStopping command to Windows App timed out/cancelled");
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("Service.OnStop", "failed to request Windows app shutdown", ex);
                TraceSessionHelperLifecycle("OnStop", "ServiceStopping command to Windows App failed | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Polls every 100 ms until no matching process remains or the deadline passes. With 1500
        /// ms that is about 15 scans. If Sleep throws, for example on a thread interrupt, the wait
        /// ends early without the expiry trace.
        /// </summary>
        private void WaitForRemoteViewerAppProcessesToExitForServiceStop(TimeSpan timeout)
        {
            var deadlineUtc = DateTime.UtcNow.Add(timeout);

            while (DateTime.UtcNow < deadlineUtc)
            {
                var remaining = GetRemoteViewerAppProcessesForServiceStop();

                try
                {
                    // Only the count is used, so the finally disposes every Process from this scan
                    // whether the loop returns or goes on.
                    if (remaining.Count == 0)
                    {
                        TraceSessionHelperLifecycle("OnStop", "Windows App processes exited gracefully");
                        return;
                    }
                }
                finally
                {
                    foreach (var process in remaining)
                    {
                        SafeDisposeProcessForServiceStop(process);
                    }
                }

                try
                {
                    Thread.Sleep(100);
                }
                catch
                {
                    return;
                }
            }

            TraceSessionHelperLifecycle("OnStop", "Windows App graceful-exit wait expired");
        }

        /// <summary>
        /// Pid, name and path are read up front, each in its own try, so the log lines still carry
        /// them if the process exits midway. Each kill waits up to 3 s, so three processes that
        /// stay alive can hold the stop for about 9 s.
        /// </summary>
        private void KillRemoteViewerAppProcessesForServiceStop(string reason)
        {
            var processes = GetRemoteViewerAppProcessesForServiceStop();

            if (processes.Count == 0)
            {
                TraceSessionHelperLifecycle("OnStop", "no Windows App processes found to kill | reason=" + (reason ?? string.Empty));
                return;
            }

            foreach (var process in processes)
            {
                int pid = 0;
                string processName = string.Empty;
                string fileName = string.Empty;

                try
                {
                    pid = process.Id;
                }
                catch
                {
                    pid = 0;
                }

                try
                {
                    processName = process.ProcessName ?? string.Empty;
                }
                catch
                {
                    processName = string.Empty;
                }

                fileName = SafeGetProcessMainModuleFileNameForServiceStop(process);

                try
                {
                    // If HasExited cannot be read, the process counts as exited, so Kill is tried
                    // only on a process reported as still running.
                    bool hasExited = true;

                    try
                    {
                        hasExited = process.HasExited;
                    }
                    catch
                    {
                        hasExited = true;
                    }

                    if (!hasExited)
                    {
                        TraceSessionHelperLifecycle("OnStop",
                            "killing Windows App process because Windows Service is stopping | reason=" + (reason ?? string.Empty) +
                            " | pid=" + pid +
                            " | processName=" + processName +
                            " | fileName=" + fileName);

                        process.Kill();
                        process.WaitForExit(3000);
                    }
                }
                catch (Exception ex)
                {
                    RemoteViewerLog.Error("Service.OnStop", "failed to terminate Windows app process | pid=" + pid, ex);
                    TraceSessionHelperLifecycle("OnStop",
                        "failed killing Windows App process during Service stop | reason=" + (reason ?? string.Empty) +
                        " | pid=" + pid +
                        " | processName=" + processName +
                        " | fileName=" + fileName +
                        " | error=" + ex.GetType().FullName + ": " + ex.Message);
                }
                finally
                {
                    SafeDisposeProcessForServiceStop(process);
                }
            }
        }

        /// <summary>
        /// The caller owns and must dispose the returned Process objects, and every rejected one is
        /// disposed here. If the process list cannot be read, the result is empty, the same as when
        /// no app is running.
        /// </summary>
        private static List<Process> GetRemoteViewerAppProcessesForServiceStop()
        {
            var appProcesses = new List<Process>();

            Process[] processes;
            try
            {
                processes = Process.GetProcesses();
            }
            catch
            {
                return appProcesses;
            }

            int currentProcessId = 0;
            try
            {
                // If the own id cannot be read it stays 0, and the self check below is skipped.
                currentProcessId = Process.GetCurrentProcess().Id;
            }
            catch
            {
                currentProcessId = 0;
            }

            foreach (var process in processes)
            {
                bool keep = false;

                try
                {
                    if (currentProcessId != 0 && process.Id == currentProcessId)
                    {
                        keep = false;
                    }
                    else
                    {
                        keep = IsRemoteViewerAppProcessForServiceStop(process);
                    }
                }
                catch
                {
                    keep = false;
                }

                if (keep)
                {
                    appProcesses.Add(process);
                }
                else
                {
                    SafeDisposeProcessForServiceStop(process);
                }
            }

            return appProcesses;
        }

        /// <summary>
        /// Tests run in this order: an excluded process name, an excluded module file name, a main
        /// module under the install folder, and finally a fixed list of process names. When the
        /// main module cannot be read, the path is empty, so only the name tests apply.
        /// </summary>
        private static bool IsRemoteViewerAppProcessForServiceStop(Process process)
        {
            if (process == null)
            {
                return false;
            }

            string processName = string.Empty;
            try
            {
                processName = process.ProcessName ?? string.Empty;
            }
            catch
            {
                processName = string.Empty;
            }

            if (IsExcludedRemoteViewerProcessForServiceStop(processName))
            {
                return false;
            }

            string fileName = SafeGetProcessMainModuleFileNameForServiceStop(process);

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                if (IsExcludedRemoteViewerProcessForServiceStop(Path.GetFileNameWithoutExtension(fileName) ?? string.Empty))
                {
                    return false;
                }

                try
                {
                    // GetFullPath keeps the install root's trailing separator. A sibling folder
                    // whose name only begins with the same text therefore does not pass the prefix
                    // test. An invalid path falls through to the name test.
                    var installRoot = Path.GetFullPath("C:\\Program Files\\RemoteViewer\\");
                    var fullPath = Path.GetFullPath(fileName);

                    if (fullPath.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Fall through to process name matching.
                }
            }

            // A process outside the install folder still matches if its name is one of these,
            // compared without regard to case.
            return string.Equals(processName, "Client", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(processName, "RemoteViewer", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(processName, "Remote Viewer", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(processName, "RemoteViewerApp", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(processName, "RemoteViewerClient", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the input, then strips .exe only when it is present. The process name
        /// RemoteViewer.NativeWebRtcSender has no .exe, and stripping an extension from it anyway
        /// would cut it to RemoteViewer and miss the match. The file
        /// RemoteViewer.NativeWebRtcSender.exe loses only .exe and matches. Null becomes empty and
        /// is never excluded.
        /// </summary>
        private static bool IsExcludedRemoteViewerProcessForServiceStop(string processNameOrFileName)
        {
            var value = (processNameOrFileName ?? string.Empty).Trim();

            if (value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                value = Path.GetFileNameWithoutExtension(value);
            }

            return string.Equals(value, "RemoteViewerService", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "RemoteViewerHelper", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "RemoteViewer.NativeWebRtcSender", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reading MainModule can throw, for example when access is denied or the process has
        /// already ended. Any such error, and a null module, gives an empty string instead.
        /// </summary>
        private static string SafeGetProcessMainModuleFileNameForServiceStop(Process process)
        {
            try
            {
                if (process == null || process.MainModule == null)
                {
                    return string.Empty;
                }

                return process.MainModule.FileName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Swallows any Dispose error so the cleanup loops always run to the end.
        /// </summary>
        private static void SafeDisposeProcessForServiceStop(Process process)
        {
            try
            {
                if (process != null)
                {
                    process.Dispose();
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// A null task returns at once. A wait that runs out of time is only logged. A task that
        /// ended cancelled surfaces as an AggregateException around an OperationCanceledException
        /// and stays silent. Any other failure logs the first inner exception after flattening.
        /// </summary>
        private void WaitForBackgroundTaskToStopForServiceStop(Task task, string taskName, TimeSpan timeout)
        {
            if (task == null)
            {
                return;
            }

            try
            {
                if (!task.Wait(timeout))
                {
                    TraceSessionHelperLifecycle("OnStop",
                        "background task did not stop within timeout | task=" + (taskName ?? string.Empty) +
                        " | timeoutMs=" + ((int)timeout.TotalMilliseconds).ToString());
                }
            }
            catch (AggregateException ex)
            {
                var inner = ex.Flatten().InnerExceptions.Count > 0
                    ? ex.Flatten().InnerExceptions[0]
                    : ex;

                if (!(inner is OperationCanceledException))
                {
                    TraceSessionHelperLifecycle("OnStop",
                        "background task wait failed | task=" + (taskName ?? string.Empty) +
                        " | error=" + inner.GetType().FullName + ": " + inner.Message);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected.
            }
            catch (Exception ex)
            {
                TraceSessionHelperLifecycle("OnStop",
                    "background task wait failed | task=" + (taskName ?? string.Empty) +
                    " | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// All non-null tasks share one timeout, so five tasks at 3 s cost at most 3 s, not 15.
        /// </summary>
        private void WaitForBackgroundTasksToStopInParallelForServiceStop(Task[] tasks, string[] taskNames, TimeSpan timeout)
        {
            try
            {
                var activeTasks = new List<Task>();
                if (tasks != null)
                {
                    foreach (var task in tasks)
                    {
                        if (task != null)
                        {
                            activeTasks.Add(task);
                        }
                    }
                }

                if (activeTasks.Count == 0)
                {
                    return;
                }

                try
                {
                    // WaitAll throws AggregateException when every task ended in time and at least
                    // one failed or was cancelled. That is ignored, and completion is checked per
                    // task below.
                    Task.WaitAll(activeTasks.ToArray(), timeout);
                }
                catch (AggregateException)
                {
                    // Individual task logging below uses IsCompleted so do not fail stop on one task fault.
                }

                if (tasks != null)
                {
                    for (int i = 0; i < tasks.Length; i++)
                    {
                        var task = tasks[i];
                        if (task != null && !task.IsCompleted)
                        {
                            // The name is taken by the original index, so skipped null tasks do
                            // not shift the names. A missing name logs the index instead.
                            var taskName = taskNames != null && i < taskNames.Length ? taskNames[i] : i.ToString(CultureInfo.InvariantCulture);
                            TraceSessionHelperLifecycle("OnStop",
                                "background task did not stop within shared parallel timeout | task=" + taskName +
                                " | timeoutMs=" + ((int)timeout.TotalMilliseconds).ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceSessionHelperLifecycle("OnStop",
                    "parallel background task wait failed | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        private void WaitForOrderedScreenRouteToDrainForServiceStop(TimeSpan timeout)
        {
            Task routeTail = null;

            try
            {
                // The tail is read under _screenRouteSync but waited on outside it, so the wait
                // does not hold that lock for up to 2 s.
                lock (_screenRouteSync)
                {
                    routeTail = _screenRouteTail;
                }

                WaitForBackgroundTaskToStopForServiceStop(routeTail, "screen-route-tail", timeout);
            }
            catch (Exception ex)
            {
                TraceSessionHelperLifecycle("OnStop",
                    "screen route drain wait failed | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }

        protected override void OnStop()
        {
            TraceSessionHelperLifecycle("OnStop", "Windows Service stopping");

            try
            {
                // The update manager is disposed and cleared first, before extra stop time is
                // requested.
                _automaticUpdateManager?.Dispose();
            }
            catch
            {
                // Ignore best-effort update cleanup.
            }

            _automaticUpdateManager = null;

            var stopWatch = Stopwatch.StartNew();

            try
            {
                // Asks the service control manager for 35 s. The watchdog below forces exit after
                // 25 s plus at most 5 s for Environment.Exit, which stays inside that window.
                RequestAdditionalTime(35000);
            }
            catch
            {
                // Ignore.
            }

            try
            {
                // A dedicated background thread, so it runs apart from the thread pool. It also
                // does not keep the process alive if the stop completes normally first.
                var watchdog = new Thread(() =>
                {
                    try
                    {
                        Thread.Sleep(25000);
                        TraceSessionHelperLifecycle("OnStop", "stop watchdog firing; forcing process exit 25s after stop began | proofBoundary=service-onstop-watchdog-forced-exit");
                    }
                    catch
                    {
                        // ignore
                    }

                    try
                    {
                        // Environment.Exit runs on its own thread so the watchdog can bound it. If
                        // that thread ends within 5 s the watchdog returns; otherwise it kills the
                        // current process.
                        var exiter = new Thread(() =>
                        {
                            try { Environment.Exit(0); } catch { }
                        });
                        exiter.IsBackground = true;
                        exiter.Start();

                        if (exiter.Join(5000))
                        {
                            return;
                        }
                    }
                    catch
                    {
                        // Fall through to hard kill.
                    }

                    try
                    {
                        Process.GetCurrentProcess().Kill();
                    }
                    catch
                    {
                        // Nothing else we can do.
                    }
                });
                watchdog.IsBackground = true;
                watchdog.Name = "service-stop-watchdog";
                watchdog.Start();
            }
            catch
            {
                // Best-effort only; never let watchdog setup throw out of OnStop.
            }

            // The app is asked to quit first. Then the helpers are ended and app processes get up
            // to 1.5 s to leave. Only after that is _cts cancelled, so the loops keep running
            // through these graceful steps.
            RequestWindowsAppShutdownForServiceStop();

            TerminateAllSessionHelperProcessesForStop();

            WaitForRemoteViewerAppProcessesToExitForServiceStop(TimeSpan.FromMilliseconds(1500));

            try
            {
                _cts?.Cancel();
            }
            catch
            {
                // Ignore.
            }

            // Let any already-selected ordered route tail drain only for a short grace period.
            WaitForOrderedScreenRouteToDrainForServiceStop(TimeSpan.FromSeconds(2));

            // The five loops share one 3 s wait. The names array lists them in the same order as
            // the tasks.
            WaitForBackgroundTasksToStopInParallelForServiceStop(
                new Task[] { _appPipeListenerTask, _screenPipeListenerTask, _appLifecycle, _stateMonitor, _wakeConfigurationMonitor },
                new[] { "app-named-pipe", "screen-named-pipe", "app-lifecycle", "state-monitor", "wake-configuration-monitor" },
                TimeSpan.FromSeconds(3));

            // Any app process that survived the request, the wait and the cancellation is killed
            // here.
            KillRemoteViewerAppProcessesForServiceStop("after-service-cancellation");

            bool lifecycleLockTaken = false;
            try
            {
                // lifecycleLockTaken becomes true only if the monitor was entered within 3 s. It decides
                // both which branch runs below and whether Monitor.Exit runs.
                Monitor.TryEnter(_sessionHelperLifecycleSync, TimeSpan.FromSeconds(3), ref lifecycleLockTaken);
            }
            catch
            {
                // Ignore.
            }

            if (!lifecycleLockTaken)
            {
                TraceSessionHelperLifecycle("OnStop", "session helper lifecycle lock busy during stop; using lock-free helper kill | proofBoundary=service-onstop-lifecycle-lock-timeout");
                try
                {
                    // The field is read once, so the null check, the kill and the wait all act on
                    // the same object. Errors are swallowed, and the armed watchdog still bounds
                    // the exit.
                    var helperNow = _sessionHelperProcess;

                    if (helperNow != null && !helperNow.HasExited)
                    {
                        helperNow.Kill();
                        helperNow.WaitForExit(2000);
                    }
                }
                catch
                {
                    // Ignore; already-armed hard-exit watchdog bounds service process exit.
                }
            }
            else try
            {
                // Also stop the tracked helper under the local child lifecycle lock so no supervised relaunch can
                // begin after the device-wide cleanup above decides to stop. Hard-exit is already armed.
                if (_sessionHelperProcess != null)
                {
                    // Each Process property is read in its own try because it can throw once the
                    // process ends or access is refused. The defaults 0, -1 and exited keep the
                    // logging going and skip the kill.
                    int helperPidForStop = 0;
                    int helperSessionIdForStop = -1;
                    bool helperHasExitedForStop = true;

                    try { helperPidForStop = _sessionHelperProcess.Id; } catch { helperPidForStop = 0; }
                    try { helperSessionIdForStop = _sessionHelperProcess.SessionId; } catch { helperSessionIdForStop = -1; }
                    try { helperHasExitedForStop = _sessionHelperProcess.HasExited; } catch { helperHasExitedForStop = true; }

                    if (!helperHasExitedForStop)
                    {
                        TraceScreenRoute("OnStop", "killing helper because Windows Service is stopping | pid=" + helperPidForStop + " | sessionId=" + helperSessionIdForStop + " | launchDesktop=" + (_sessionHelperLaunchDesktop ?? string.Empty));
                        TraceSessionHelperLifecycle("OnStop", "killing helper because Windows Service is stopping | pid=" + helperPidForStop + " | sessionId=" + helperSessionIdForStop + " | launchDesktop=" + (_sessionHelperLaunchDesktop ?? string.Empty));
                        try
                        {
                            _sessionHelperProcess.Kill();
                            _sessionHelperProcess.WaitForExit(3000);
                        }
                        catch (Exception ex)
                        {
                            TraceScreenRoute("OnStop", "failed killing helper during Service stop | pid=" + helperPidForStop + " | sessionId=" + helperSessionIdForStop + " | error=" + ex.GetType().FullName + ": " + ex.Message);
                            TraceSessionHelperLifecycle("OnStop", "failed killing helper during Service stop | pid=" + helperPidForStop + " | sessionId=" + helperSessionIdForStop + " | error=" + ex.GetType().FullName + ": " + ex.Message);
                        }
                    }
                    else
                    {
                        TraceSessionHelperLifecycle("OnStop", "tracked helper already exited before Service stop cleanup | pid=" + helperPidForStop + " | sessionId=" + helperSessionIdForStop + " | launchDesktop=" + (_sessionHelperLaunchDesktop ?? string.Empty));
                    }

                    // The helper is disposed, and the field and desktop name are cleared while the
                    // lock is still held.
                    try { _sessionHelperProcess.Dispose(); } catch { /* ignore */ }
                    _sessionHelperProcess = null;
                    _sessionHelperLaunchDesktop = string.Empty;
                }
                else
                {
                    TraceSessionHelperLifecycle("OnStop", "no tracked helper process during Service stop");
                }
            }
            catch (Exception ex)
            {
                TraceScreenRoute("OnStop", "helper shutdown failed | error=" + ex.GetType().FullName + ": " + ex.Message);
                TraceSessionHelperLifecycle("OnStop", "helper shutdown failed | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
            finally
            {
                // This finally belongs only to the else-try, so Monitor.Exit runs only when the
                // lock was actually taken.
                Monitor.Exit(_sessionHelperLifecycleSync);
            }

            try
            {
                // Sockets, pipe senders, the input pipe and the send locks are disposed only after
                // all processes are dealt with. Each has its own try so one error does not skip
                // the rest.
                _clientSockets?.Dispose();
            }
            catch
            {
                // Ignore.
            }

            try { _appPipeSender?.Dispose(); } catch { }
            try { _helperPipeSender?.Dispose(); } catch { }
            try { CloseSessionHelperRealtimeInputPipe(); } catch { }
            try { _sessionHelperRealtimeInputSendLock?.Dispose(); } catch { }
            try { _sessionHelperPipeSendLock?.Dispose(); } catch { }

            try
            {
                // The token source is disposed last, after every wait that used its token.
                _cts?.Dispose();
                _cts = null;
            }
            catch
            {
                // Ignore.
            }

            TraceSessionHelperLifecycle("OnStop", "Windows Service stopped | elapsedMs=" + stopWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " | proofBoundary=service-onstop-completed-bounded");
            RemoteViewerLog.Info("Service.OnStop", "Remote Viewer Windows Service stopped | elapsedMs=" + stopWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
            // Log shutdown comes last so the two stop lines above are still written.
            RemoteViewerLog.Shutdown();
        }

        /// <summary>
        /// The task objects are disposed only when disposing is true and components is set. Each
        /// dispose has its own try, and the base Dispose always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                try
                {
                    _appPipeListenerTask?.Dispose();
                }
                catch
                {
                    // ignore
                }

                try
                {
                    _appLifecycle?.Dispose();
                }
                catch
                {
                    // ignore
                }

                try
                {
                    _stateMonitor?.Dispose();
                }
                catch
                {
                    // ignore
                }

                components.Dispose();
            }

            base.Dispose(disposing);
        }
        /// <summary>
        /// ServiceName is the name ServiceBase uses for this service with the service control
        /// manager.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "RemoteViewer";
        }

        private sealed partial class OrderedPipeCommandSender : IDisposable
        {
            private readonly string _pipeName;
            private readonly string _failureLogPrefix;
            private readonly Action _onFailure;
            /// <summary>
            /// At most one pending move is kept, and a newer move replaces an unsent older one.
            /// This field and _mouseMovePumpRunning are read and written only under _mouseMoveSync.
            /// </summary>
            private string _pendingMouseMoveCommand;
            private bool _mouseMovePumpRunning;
            private bool _disposed;
            /// <summary>
            /// This semaphore has one slot. Every write, whether an ordered command or a mouse
            /// move, holds it for the whole send, so writes on the pipe never overlap.
            /// </summary>
            private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
            private readonly object _mouseMoveSync = new object();

            public OrderedPipeCommandSender(string pipeName, string failureLogPrefix, Action onFailure)
            {
                _pipeName = pipeName;
                _failureLogPrefix = failureLogPrefix;
                // A null callback becomes a no-op, so _onFailure is always safe to invoke without
                // a null check.
                _onFailure = onFailure ?? (() => { });
            }

            public async Task SendAsync(string command, CancellationToken ct, int connectTimeoutMs = 3000)
            {
                // Mouse moves take the coalescing path. Everything else is sent once, and errors
                // are reported through _onFailure rather than thrown.
                if (IsScreenMouseMoveCommand(command))
                {
                    await SendLatestMouseMoveAsync(command, ct, connectTimeoutMs).ConfigureAwait(false);
                    return;
                }

                await SendOnceWithErrorHandlingAsync(command, ct, connectTimeoutMs).ConfigureAwait(false);
            }

            public async Task SendWithRetryAsync(string command, CancellationToken ct, int attempts = 20, int delayMs = 250, int connectTimeoutMs = 3000, int maxTotalMs = SessionHelperStartupGraceMs)
            {
                if (IsScreenMouseMoveCommand(command))
                {
                    await SendLatestMouseMoveAsync(command, ct, connectTimeoutMs).ConfigureAwait(false);
                    return;
                }

                // A zero or negative budget is replaced by SessionHelperStartupGraceMs rather than
                // meaning no time at all.
                if (maxTotalMs <= 0)
                {
                    maxTotalMs = SessionHelperStartupGraceMs;
                }

                var budget = Stopwatch.StartNew();

                bool lockTaken;
                try
                {
                    // The wait for the ordering lock is capped by the budget. A send stuck behind
                    // slow ones therefore logs, calls _onFailure and returns once it has waited
                    // the whole budget. A cancellation during the wait just returns.
                    lockTaken = await _sendLock.WaitAsync(RemainingBudgetMs(), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                if (!lockTaken)
                {
                    RemoteViewerLog.Error(_failureLogPrefix,
                        "pipe send abandoned while waiting for the ordering lock | pipe=" + _pipeName +
                        " | waitedMs=" + budget.ElapsedMilliseconds.ToString() +
                        " | maxTotalMs=" + maxTotalMs.ToString() +
                        " | proofBoundary=service-ordered-pipe-send-lock-wait-bounded");
                    _onFailure();
                    return;
                }

                try
                {
                    for (int attempt = 0; attempt < attempts && !ct.IsCancellationRequested; attempt++)
                    {
                        int remainingMs = RemainingBudgetMs();
                        // The budget is checked before each attempt. Running out logs and returns
                        // without calling _onFailure.
                        if (remainingMs <= 0)
                        {
                            RemoteViewerLog.Error(_failureLogPrefix,
                                "pipe send abandoned after exhausting its time budget | pipe=" + _pipeName +
                                " | attempt=" + (attempt + 1).ToString() +
                                " | elapsedMs=" + budget.ElapsedMilliseconds.ToString() +
                                " | maxTotalMs=" + maxTotalMs.ToString() +
                                " | proofBoundary=service-ordered-pipe-send-budget-bounded");
                            return;
                        }

                        try
                        {
                            // The connect timeout is the smaller of the two. With the defaults,
                            // the first attempt gets at most 2500 ms. If it fails at 1000 ms, the
                            // pause is 250 ms and the next attempt gets at most 1250 ms.
                            await SendCoreAsync(command, ct, Math.Min(connectTimeoutMs, remainingMs)).ConfigureAwait(false);
                            return;
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        catch (Exception)
                        {
                            // The callback fires after every failed attempt, so one send that
                            // tries three times reports three failures.
                            _onFailure();

                            if (attempt >= attempts - 1)
                            {
                                break;
                            }

                            // The pause never runs past the budget. When nothing is left, the loop
                            // ends and the finally releases the lock.
                            int retryDelayMs = Math.Min(delayMs, RemainingBudgetMs());
                            if (retryDelayMs <= 0)
                            {
                                break;
                            }

                            try
                            {
                                await Task.Delay(retryDelayMs, ct).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                                return;
                            }
                        }
                    }
                }
                finally
                {
                    _sendLock.Release();
                }

                // maxTotalMs minus the elapsed time is computed as a long and clamped at 0 before
                // the cast, so the result is never negative.
                int RemainingBudgetMs()
                {
                    return (int)Math.Max(0, maxTotalMs - budget.ElapsedMilliseconds);
                }
            }

            private async Task SendLatestMouseMoveAsync(string command, CancellationToken ct, int connectTimeoutMs)
            {
                bool startPump = false;

                // The first caller finding no pump running becomes the pump. Later callers only
                // replace the pending move and return at once.
                lock (_mouseMoveSync)
                {
                    _pendingMouseMoveCommand = command ?? string.Empty;
                    if (!_mouseMovePumpRunning)
                    {
                        _mouseMovePumpRunning = true;
                        startPump = true;
                    }
                }

                if (!startPump)
                {
                    return;
                }

                try
                {
                    // Example: while move A is being sent, moves B and then C arrive, and C
                    // overwrites B. After A, the pump sends C, so B is never sent.
                    while (!ct.IsCancellationRequested)
                    {
                        string nextCommand;

                        lock (_mouseMoveSync)
                        {
                            nextCommand = _pendingMouseMoveCommand;
                            _pendingMouseMoveCommand = null;

                            // The pump stops when nothing is pending. It clears the flag inside
                            // the same lock that checked it, so the next move starts a new pump,
                            // whose flag the finally below then leaves alone.
                            if (string.IsNullOrWhiteSpace(nextCommand))
                            {
                                _mouseMovePumpRunning = false;
                                startPump = false;
                                return;
                            }
                        }

                        await SendOnceWithErrorHandlingAsync(nextCommand, ct, connectTimeoutMs).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Also clears the flag when the pump leaves through cancellation or an
                    // exception, so later moves can start a new pump.
                    if (startPump)
                    {
                        lock (_mouseMoveSync)
                        {
                            _mouseMovePumpRunning = false;
                        }
                    }
                }
            }

            private async Task SendOnceWithErrorHandlingAsync(string command, CancellationToken ct, int connectTimeoutMs)
            {
                // Uses the same semaphore as the ordered sends, so a mouse move waits its turn and
                // never overlaps another write.
                await _sendLock.WaitAsync(ct).ConfigureAwait(false);

                try
                {
                    await SendCoreAsync(command, ct, connectTimeoutMs).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Expected.
                }
                catch (Exception)
                {
                    // Timeouts and any other exception are reported through _onFailure and not
                    // rethrown, while a cancellation during the send is ignored.
                    _onFailure();
                }
                finally
                {
                    _sendLock.Release();
                }
            }
        }
    }
}
