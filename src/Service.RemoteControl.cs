/*
 * Manages the service's side of remote screen control: diagnostic logging, helper-process
 * lifetime, the Ctrl+Alt+Del sequence, reboot, input queuing and commands to the desktop app over
 * a pipe. RouteCadAsync is the longest path: it goes through the ordered screen-route chain, pins
 * the session helper, switches the screen host, sends SAS, then polls shared desktop state until a
 * secure desktop is seen. Shared state such as _currentWindowsState, _currentDesktop,
 * _helperDesktop, _lastHelperStateUtc and _forceSessionHelperUntilUtc is read and written under
 * _stateSync. Remote input goes through a single-consumer queue that one pump task drains in
 * order. Logging and tracing failures are swallowed so they never break the control paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public partial class Service : ServiceBase
    {
        // Diagnostic log root under ProgramData (accessible from services and DLLs)
        private static string GetRemoteViewerProgramDataLogRoot()
        {
            // An empty result here leads into the fallback below, so a missing or failing
            // special-folder lookup still gives a usable root.
            string programData = string.Empty;

            try
            {
                programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            }
            catch
            {
                programData = string.Empty;
            }

            // If CommonApplicationData is unavailable, the root is rebuilt as "<system
            // drive>\ProgramData", and C:\ is used when the system drive cannot be read either.
            if (string.IsNullOrWhiteSpace(programData))
            {
                string systemDrive = string.Empty;

                try
                {
                    systemDrive = Path.GetPathRoot(Environment.SystemDirectory);
                }
                catch
                {
                    systemDrive = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(systemDrive))
                {
                    systemDrive = @"C:\";
                }

                programData = Path.Combine(systemDrive, "ProgramData");
            }

            // The folder is created on every call; CreateDirectory does nothing when it already
            // exists, and any exception it throws reaches the caller.
            string logRoot = Path.Combine(programData, "RemoteViewer", "Logs");
            Directory.CreateDirectory(logRoot);
            return logRoot;
        }

        /// <summary>
        /// Appends text to one named file under the log root and keeps each file to about 5 MB by
        /// rolling it into a single ".previous" archive. The text is written as given, with no line
        /// terminator added, so callers must include their own newline. Every failure, including a
        /// failure to create the log folder, is swallowed, so logging can never throw into the
        /// helper or pipe code that calls it.
        /// </summary>
        private static void AppendRemoteViewerDiagnosticLog(string fileName, string line)
        {
            // These Service diagnostic logs (APP_PIPE, HELPER_TICK, HELPER_PIPE) are pure
            // diagnostics, never read for correctness, and would rewrite multi-MB logs every
            // second in steady state. They are written only at RemoteViewerLog.Verbose. The
            // check lives in this one place rather than at the ~50 call sites.
            if (!RemoteViewerLog.IsEnabled(RemoteViewerLogLevel.Verbose))
            {
                return;
            }
            try
            {
                // Path.GetFileName drops any directory part, so a name such as "..\x.log" becomes
                // "x.log" and the file always lands directly in the log root; a null, empty or
                // directory-only name is ignored.
                string safeFileName = Path.GetFileName(fileName ?? string.Empty);
                if (string.IsNullOrWhiteSpace(safeFileName))
                {
                    return;
                }

                string logRoot = GetRemoteViewerProgramDataLogRoot();
                string logPath = Path.Combine(logRoot, safeFileName);

                // Locking on typeof(Service) serializes the size check, rotation and append across
                // all threads and instances, so two writers cannot both rotate the same file or
                // append into a file that is being moved.
                lock (typeof(Service))
                {
                    try
                    {
                        FileInfo info = new FileInfo(logPath);
                        // The threshold is 5 * 1024 * 1024 = 5,242,880 bytes; a file of exactly
                        // that size is not rotated, and only a larger one is.
                        if (info.Exists && info.Length > 5L * 1024L * 1024L)
                        {
                            // Example: "HELPER_TICK.log" is archived as
                            // "HELPER_TICK.previous.log", so only one older generation is kept per
                            // log name.
                            string archiveName = Path.GetFileNameWithoutExtension(safeFileName) + ".previous" + Path.GetExtension(safeFileName);
                            string archivePath = Path.Combine(logRoot, archiveName);

                            try
                            {
                                if (File.Exists(archivePath))
                                {
                                    File.Delete(archivePath);
                                }

                                // If the delete or move fails, the current file simply keeps
                                // growing and the append below still runs.
                                File.Move(logPath, archivePath);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }

                    // After a rotation this creates a fresh file, because AppendAllText creates
                    // the file when it is absent.
                    File.AppendAllText(logPath, line, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Subscribes to the helper process's Exited event so the exit is traced and, if that
        /// process is still the tracked helper, the service clears its helper tracking and helper
        /// desktop state. A null process is only traced. A failure while registering is traced and
        /// not rethrown.
        /// </summary>
        private void WireSessionHelperProcessExitLogging(Process process, string reason)
        {
            if (process == null)
            {
                TraceSessionHelperLifecycle(
                    "WireSessionHelperProcessExitLogging",
                    "not wiring null helper process | reason=" + (reason ?? string.Empty));
                return;
            }

            // Id and SessionId are captured now, with 0 and -1 as defaults, and used as fallbacks
            // in the handler in case the properties cannot be read after the process has exited.
            int initialPid = 0;
            int initialSessionId = -1;

            try
            {
                initialPid = process.Id;
            }
            catch
            {
                initialPid = 0;
            }

            try
            {
                initialSessionId = process.SessionId;
            }
            catch
            {
                initialSessionId = -1;
            }

            try
            {
                process.EnableRaisingEvents = true;
                // The handler runs on a thread chosen by System.Diagnostics, not on the caller's
                // thread, so every field it touches is read or written under the same locks the
                // rest of the service uses.
                process.Exited += delegate (object sender, EventArgs args)
                {
                    // The captured process serves as a fallback when the sender is not a Process.
                    Process exitedProcess = sender as Process ?? process;
                    int exitedPid = initialPid;
                    int exitedSessionId = initialSessionId;
                    // int.MinValue marks an exit code that could not be read and is logged as
                    // "unknown".
                    int exitCode = int.MinValue;
                    string exitTimeUtc = string.Empty;
                    bool wasTracked = false;

                    try
                    {
                        exitedPid = exitedProcess.Id;
                    }
                    catch
                    {
                    }

                    try
                    {
                        exitedSessionId = exitedProcess.SessionId;
                    }
                    catch
                    {
                    }

                    try
                    {
                        exitCode = exitedProcess.ExitCode;
                    }
                    catch
                    {
                        exitCode = int.MinValue;
                    }

                    try
                    {
                        exitTimeUtc = exitedProcess.ExitTime.ToUniversalTime().ToString("O");
                    }
                    catch
                    {
                        exitTimeUtc = string.Empty;
                    }

                    // _stateSync is taken while _sessionHelperLifecycleSync is held, so this
                    // handler nests the two locks in that order.
                    lock (_sessionHelperLifecycleSync)
                    {
                        // Reference equality ensures that an older helper exiting after a
                        // replacement was started does not wipe the newer helper's tracking.
                        wasTracked = object.ReferenceEquals(_sessionHelperProcess, exitedProcess);
                        TraceSessionHelperLifecycle(
                            "SessionHelperProcess.Exited",
                            "helper process Exited event observed | reason=" + (reason ?? string.Empty) +
                            " | pid=" + exitedPid.ToString() +
                            " | sessionId=" + exitedSessionId.ToString() +
                            " | exitCode=" + (exitCode == int.MinValue ? "unknown" : exitCode.ToString()) +
                            " | exitTimeUtc=" + exitTimeUtc +
                            " | isTrackedProcess=" + wasTracked.ToString() +
                            " | launchDesktop=" + (_sessionHelperLaunchDesktop ?? string.Empty) +
                            " | helperDesktop=" + (_helperDesktop ?? string.Empty) +
                            " | windowsState=" + _currentWindowsState.ToString() +
                            " | currentDesktop=" + _currentDesktop);

                        if (wasTracked)
                        {
                            // Clearing the tracked process lets later helper checks see that no
                            // helper is running.
                            _sessionHelperProcess = null;
                            _sessionHelperLaunchDesktop = string.Empty;

                            // Resetting _lastHelperStateUtc to MinValue makes any freshness check
                            // against it fail, so the stale helper desktop cannot count as
                            // evidence once the helper is gone.
                            lock (_stateSync)
                            {
                                _helperDesktop = string.Empty;
                                _lastHelperStateUtc = DateTime.MinValue;
                            }

                            TraceSessionHelperLifecycle(
                                "SessionHelperProcess.Exited",
                                "cleared Service tracking after Helper exit | pid=" + exitedPid.ToString() +
                                " | sessionId=" + exitedSessionId.ToString());
                        }
                    }

                    // Dispose runs only for the tracked process and only after the locks are
                    // released; a process that was no longer tracked is not disposed here.
                    if (wasTracked)
                    {
                        try
                        {
                            exitedProcess.Dispose();
                        }
                        catch
                        {
                        }
                    }
                };

                TraceSessionHelperLifecycle(
                    "WireSessionHelperProcessExitLogging",
                    "registered Helper Exited event | reason=" + (reason ?? string.Empty) +
                    " | pid=" + initialPid.ToString() +
                    " | sessionId=" + initialSessionId.ToString());
            }
            catch (Exception ex)
            {
                TraceSessionHelperLifecycle(
                    "WireSessionHelperProcessExitLogging",
                    "failed to register Helper Exited event | reason=" + (reason ?? string.Empty) +
                    " | pid=" + initialPid.ToString() +
                    " | sessionId=" + initialSessionId.ToString() +
                    " | error=" + ex.GetType().FullName + ": " + ex.Message);
            }
        }


        // ===== CAD / Send Ctrl+Alt+Del (SAS) ==========================
        // Server sends: remote|cmdagent|command:Cad  (within a CMD_CONNECTSCREEN blob)
        public Task ExecuteCadAsync(CancellationToken ct)
        {
            // An empty technician id means RouteCadAsync registers no viewer and only switches the
            // host and sends SAS.
            return RouteCadAsync(string.Empty, ct);
        }

        /// <summary>
        /// Runs the Ctrl+Alt+Del sequence in order: pin the helper, make sure a host is running,
        /// switch to it, send SAS, wait for the secure desktop, then switch again. The returned
        /// task comes from the ordered route chain, so it completes normally even when the action
        /// is cancelled or throws.
        /// </summary>
        public Task RouteCadAsync(string techId, CancellationToken ct)
        {
            // Queuing through the ordered chain keeps the CAD steps from interleaving with other
            // screen-route actions that switch hosts.
            return EnqueueOrderedScreenRouteAsync(async delegate
            {
                ct.ThrowIfCancellationRequested();
                // A blank or null id is normalized to empty, which skips viewer registration
                // below.
                string normalizedTechId = (techId ?? string.Empty).Trim();
                TraceScreenRoute("RouteCadAsync", "CAD requested" + (string.IsNullOrWhiteSpace(normalizedTechId) ? string.Empty : " | techId=" + normalizedTechId));

                // The helper is pinned for 90 seconds before the state refresh and the helper
                // start, so the host switch that follows prefers the session helper.
                ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                RefreshWindowsState("cad-before-helper-switch");
                EnsureSessionHelperRunning();

                bool wasAlreadyActive;
                // The out flag is not used; only the boolean result matters, and it is false
                // whenever the id is blank because of the short-circuit.
                wasAlreadyActive = !string.IsNullOrWhiteSpace(normalizedTechId) && TryGetActiveScreenViewerHost(normalizedTechId, out _);
                if (!string.IsNullOrWhiteSpace(normalizedTechId) && !wasAlreadyActive)
                {
                    RegisterActiveScreenViewer(normalizedTechId, true);
                }

                // The host is switched before SAS so a viewer is already attached when the desktop
                // changes.
                await SwitchActiveScreenHostCoreAsync(true, ct, true).ConfigureAwait(false);

                // A short 150 ms pause lets the switch settle before SAS is sent; the delay throws
                // OperationCanceledException if ct is cancelled, and the chain absorbs it.
                await Task.Delay(150, ct).ConfigureAwait(false);

                // The result is only logged: returning true proves the calls did not throw, not
                // that the secure desktop appeared, which is why the wait below follows.
                bool sasReturned = TrySendSecureAttentionSequenceWithFallback("RouteCadAsync");
                // Pinning again restarts the 90-second window from this moment, because the
                // earlier steps used up part of the first window and the secure desktop may only
                // just be appearing.
                ForceSessionHelperForSecureDesktop(TimeSpan.FromSeconds(90));
                TraceScreenRoute("RouteCadAsync", "SAS invoked; waiting for secure desktop / credential UI evidence | techId=" + normalizedTechId + " | sasReturned=" + sasReturned.ToString() + " | proofBoundary=service-routecad-after-sas-before-secure-desktop-wait");

                // Waits up to 6 seconds and returns normally on timeout too, so the final switch
                // always runs with the best state known by then.
                await WaitForSecureDesktopOrCredentialUiAsync("route-cad-after-sas-wait-for-real-input-desktop", TimeSpan.FromSeconds(6), ct).ConfigureAwait(false);

                // The state is refreshed and the helper checked again so the final switch targets
                // the desktop that is active after SAS, not the one seen before it.
                RefreshWindowsState("cad-after-sas-secure-desktop-ready");
                EnsureSessionHelperRunning();
                await SwitchActiveScreenHostCoreAsync(true, ct, true).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Starts shutdown.exe from the system directory with the standard switches to restart at
        /// once and force applications closed, then returns without waiting for the restart.
        /// Failures are only traced. If ct is already cancelled before the work starts, Task.Run
        /// returns a cancelled task; a cancellation observed inside completes the task normally.
        /// </summary>
        public Task ExecuteRebootAsync(CancellationToken ct)
        {
            return Task.Run(delegate
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    TraceScreenRoute("ExecuteRebootAsync", "REBOOT requested");

                    string shutdownPath = Path.Combine(Environment.SystemDirectory, "shutdown.exe");
                    using (Process shutdownProcess = new Process())
                    {
                        // Building the full path from Environment.SystemDirectory ensures the
                        // system shutdown.exe is launched rather than whatever the search path
                        // would find.
                        shutdownProcess.StartInfo = new ProcessStartInfo
                        {
                            FileName = shutdownPath,
                            Arguments = "/r /f /t 0",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };

                        // The Process object is disposed when the using block ends right after the
                        // Id is read; this does not stop the launched shutdown.exe.
                        bool started = shutdownProcess.Start();
                        TraceScreenRoute("ExecuteRebootAsync", started ? "shutdown.exe started pid=" + shutdownProcess.Id.ToString() : "shutdown.exe did not start");
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    TraceScreenRoute("ExecuteRebootAsync", "failed: " + ex.GetType().FullName + ": " + ex.Message);
                }
            }, ct);
        }

        /// <summary>
        /// Polls every 100 ms until the interactive session looks usable after an unlock, or until
        /// the deadline passes, and returns normally in both cases. A cancellation seen at the top
        /// of the loop ends the wait silently; one raised during the delay throws
        /// OperationCanceledException.
        /// </summary>
        private async Task WaitForDefaultDesktopOrAppAfterUnlockAsync(string reason, TimeSpan timeout, CancellationToken ct)
        {
            // A zero or negative timeout becomes 5 seconds, so the wait is always bounded.
            DateTime deadlineUtc = DateTime.UtcNow.Add(timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(5) : timeout);

            while (!ct.IsCancellationRequested)
            {
                string observedDesktop = string.Empty;
                try
                {
                    // The desktop is read directly before RefreshWindowsState runs, so the direct
                    // reading does not depend on the cached state that the refresh rewrites.
                    observedDesktop = GetStableDesktopName() ?? string.Empty;
                }
                catch
                {
                    observedDesktop = string.Empty;
                }

                // The refresh updates the cached state, which is then read together under
                // _stateSync so the four values form one consistent snapshot.
                RefreshWindowsState(reason ?? "unlock-default-desktop-wait");

                WindowsSessionState state;
                string effectiveDesktop;
                string helperDesktop;
                bool preferAppAfterUnlock;
                lock (_stateSync)
                {
                    state = _currentWindowsState;
                    effectiveDesktop = _currentDesktop ?? string.Empty;
                    helperDesktop = _helperDesktop ?? string.Empty;
                    preferAppAfterUnlock = _preferAppScreenHostAfterUnlockUntilUtc > DateTime.UtcNow;
                }

                bool appConnected = IsAppConnected;
                bool effectiveDesktopIsDefault = IsDefaultInteractiveDesktop(effectiveDesktop);
                bool helperDesktopIsDefault = IsDefaultInteractiveDesktop(helperDesktop);
                bool observedDesktopIsDefault = IsDefaultInteractiveDesktop(observedDesktop);

                // Marks the case where the cached effective desktop claims Default but the direct
                // reading disagrees during the unlock preference. Example: observed "Winlogon",
                // effective "Default", preference active gives true.
                bool syntheticDefaultFromUnlockPreference = preferAppAfterUnlock &&
                                                           !observedDesktopIsDefault &&
                                                           effectiveDesktopIsDefault;

                // When the synthetic case applies, only a direct Default reading counts; otherwise
                // a cached effective or helper Default desktop, or a LoggedIn state, is enough.
                bool defaultDesktopIsReady = observedDesktopIsDefault ||
                                             (!syntheticDefaultFromUnlockPreference &&
                                              (effectiveDesktopIsDefault || helperDesktopIsDefault ||
                                               state == WindowsSessionState.LoggedIn));

                // With the unlock preference active, both the app pipe and a Default desktop are
                // required; without it, any single signal is enough. Example: preference active,
                // app connected, observed "Winlogon", effective "Default" is not ready, so the
                // loop keeps waiting.
                bool ready = preferAppAfterUnlock ?
                             (appConnected && defaultDesktopIsReady) :
                             (appConnected || effectiveDesktopIsDefault || helperDesktopIsDefault ||
                              observedDesktopIsDefault || state == WindowsSessionState.LoggedIn);

                if (ready)
                {
                    TraceScreenRoute(
                        "WaitForDefaultDesktopOrAppAfterUnlockAsync",
                        "ready after unlock" +
                        " | reason=" + (reason ?? string.Empty) +
                        " | state=" + state.ToString() +
                        " | desktop=" + effectiveDesktop +
                        " | helperDesktop=" + helperDesktop +
                        " | directlyObservedDesktop=" + observedDesktop +
                        " | appConnected=" + appConnected.ToString() +
                        " | desktopIsDefault=" + effectiveDesktopIsDefault.ToString() +
                        " | helperDesktopIsDefault=" + helperDesktopIsDefault.ToString() +
                        " | directlyObservedDesktopIsDefault=" + observedDesktopIsDefault.ToString() +
                        " | preferAppAfterUnlock=" + preferAppAfterUnlock.ToString() +
                        " | syntheticDefaultFromUnlockPreference=" + syntheticDefaultFromUnlockPreference.ToString() +
                        " | waitedForAppPipeDuringUnlockPreference=" + preferAppAfterUnlock.ToString() +
                        " | proofBoundary=service-unlock-default-desktop-or-app-ready");
                    return;
                }

                // The deadline is checked only after the ready test, so a state that becomes ready
                // on the last sample still counts as ready.
                if (DateTime.UtcNow >= deadlineUtc)
                {
                    TraceScreenRoute(
                        "WaitForDefaultDesktopOrAppAfterUnlockAsync",
                        "timeout after unlock; continuing with best available host" +
                        " | reason=" + (reason ?? string.Empty) +
                        " | state=" + state.ToString() +
                        " | desktop=" + effectiveDesktop +
                        " | helperDesktop=" + helperDesktop +
                        " | directlyObservedDesktop=" + observedDesktop +
                        " | appConnected=" + appConnected.ToString() +
                        " | desktopIsDefault=" + effectiveDesktopIsDefault.ToString() +
                        " | helperDesktopIsDefault=" + helperDesktopIsDefault.ToString() +
                        " | directlyObservedDesktopIsDefault=" + observedDesktopIsDefault.ToString() +
                        " | preferAppAfterUnlock=" + preferAppAfterUnlock.ToString() +
                        " | syntheticDefaultFromUnlockPreference=" + syntheticDefaultFromUnlockPreference.ToString() +
                        " | waitedForAppPipeDuringUnlockPreference=" + preferAppAfterUnlock.ToString() +
                        " | proofBoundary=service-unlock-default-desktop-or-app-timeout");
                    return;
                }

                TraceScreenRoute(
                    "WaitForDefaultDesktopOrAppAfterUnlockAsync",
                    "waiting after unlock" +
                    " | reason=" + (reason ?? string.Empty) +
                    " | state=" + state.ToString() +
                    " | desktop=" + effectiveDesktop +
                    " | helperDesktop=" + helperDesktop +
                    " | directlyObservedDesktop=" + observedDesktop +
                    " | appConnected=" + appConnected.ToString() +
                    " | desktopIsDefault=" + effectiveDesktopIsDefault.ToString() +
                    " | helperDesktopIsDefault=" + helperDesktopIsDefault.ToString() +
                    " | directlyObservedDesktopIsDefault=" + observedDesktopIsDefault.ToString() +
                    " | preferAppAfterUnlock=" + preferAppAfterUnlock.ToString() +
                    " | syntheticDefaultFromUnlockPreference=" + syntheticDefaultFromUnlockPreference.ToString() +
                    " | waitingForAppPipeBecauseUnlockPreference=" + (preferAppAfterUnlock && !appConnected).ToString() +
                    " | proofBoundary=service-unlock-default-desktop-or-app-waiting");

                // The 100 ms poll interval sets how quickly readiness is noticed; the delay
                // honours ct.
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Polls every 100 ms for proof that a secure or non-Default desktop is active, using
        /// cached state, a direct desktop reading and the helper's recent report. It returns
        /// normally on success and on timeout, so callers continue either way. Credential UI is
        /// tracked and logged but never counts as ready on its own.
        /// </summary>
        private async Task WaitForSecureDesktopOrCredentialUiAsync(string reason, TimeSpan timeout, CancellationToken ct)
        {
            // A zero or negative timeout becomes 5 seconds.
            DateTime deadlineUtc = DateTime.UtcNow.Add(timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(5) : timeout);
            bool credentialUiSeen = false;
            DateTime credentialUiFirstSeenUtc = DateTime.MinValue;

            while (!ct.IsCancellationRequested)
            {
                WindowsSessionState state;
                string cachedEffectiveDesktop;
                string cachedHelperDesktop;
                bool cachedHelperFresh;
                lock (_stateSync)
                {
                    state = _currentWindowsState;
                    cachedEffectiveDesktop = _currentDesktop ?? string.Empty;
                    cachedHelperDesktop = _helperDesktop ?? string.Empty;
                    // Helper reports older than 10 seconds are ignored as evidence, so a helper
                    // that stopped reporting cannot keep a secure desktop reading alive.
                    cachedHelperFresh = (DateTime.UtcNow - _lastHelperStateUtc) <= TimeSpan.FromSeconds(10);
                }

                // Any named desktop other than Default counts as secure; an empty name never
                // counts. Example: "Winlogon" is true, "Default" is false, "" is false.
                bool cachedEffectiveDesktopIsSecure = IsSecureInteractiveDesktop(cachedEffectiveDesktop) ||
                                                      (!string.IsNullOrWhiteSpace(cachedEffectiveDesktop) && !IsDefaultInteractiveDesktop(cachedEffectiveDesktop));
                // Helper evidence counts only while fresh, using the same secure-or-non-Default
                // rule as the effective desktop.
                bool cachedHelperDesktopIsSecure = cachedHelperFresh &&
                                                   (IsSecureInteractiveDesktop(cachedHelperDesktop) ||
                                                    (!string.IsNullOrWhiteSpace(cachedHelperDesktop) && !IsDefaultInteractiveDesktop(cachedHelperDesktop)));

                // A helper report delivered right as the screen switch is committed can already be recorded. Do
                // not re-refresh the desktop evidence in that case because that could overwrite short-lived Winlogon/secure
                // desktop information with a later lagging sample. Only refresh when no usable secure-desktop evidence is cached.
                if (cachedEffectiveDesktopIsSecure || cachedHelperDesktopIsSecure)
                {
                    TraceScreenRoute(
                        "WaitForSecureDesktopOrCredentialUiAsync",
                        "ready from cached desktop evidence before refresh" +
                        " | reason=" + (reason ?? string.Empty) +
                        " | state=" + state.ToString() +
                        " | cachedEffectiveDesktop=" + cachedEffectiveDesktop +
                        " | cachedHelperFresh=" + cachedHelperFresh.ToString() +
                        " | cachedHelperDesktop=" + cachedHelperDesktop +
                        " | cachedEffectiveDesktopIsSecure=" + cachedEffectiveDesktopIsSecure.ToString() +
                        " | cachedHelperDesktopIsSecure=" + cachedHelperDesktopIsSecure.ToString() +
                        " | credentialUiAloneIsNotReady=true" +
                        " | refreshCouldOverwriteShortLivedWinlogonEvidence=true" +
                        " | proofBoundary=service-secure-desktop-wait-ready-from-cached-desktop-evidence");
                    return;
                }

                // The direct reading is taken before the refresh so it reflects the desktop now,
                // independent of what the refresh writes into the cached fields.
                string stableDesktop = string.Empty;
                try
                {
                    stableDesktop = GetStableDesktopName() ?? string.Empty;
                }
                catch
                {
                    stableDesktop = string.Empty;
                }

                RefreshWindowsState(reason ?? "secure-desktop-wait");
                // Session 0 and uint.MaxValue are treated as no usable interactive session, and
                // the credential UI checks below are skipped for them.
                uint sessionId = GetPreferredInteractiveSessionId();

                WindowsSessionState afterState;
                string afterEffectiveDesktop;
                string afterHelperDesktop;
                bool helperFresh;
                lock (_stateSync)
                {
                    afterState = _currentWindowsState;
                    afterEffectiveDesktop = _currentDesktop ?? string.Empty;
                    afterHelperDesktop = _helperDesktop ?? string.Empty;
                    helperFresh = (DateTime.UtcNow - _lastHelperStateUtc) <= TimeSpan.FromSeconds(10);
                }

                bool directDesktopIsSecure = IsSecureInteractiveDesktop(stableDesktop) ||
                                             (!string.IsNullOrWhiteSpace(stableDesktop) && !IsDefaultInteractiveDesktop(stableDesktop));
                bool helperDesktopIsSecure = helperFresh &&
                                             (IsSecureInteractiveDesktop(afterHelperDesktop) ||
                                              (!string.IsNullOrWhiteSpace(afterHelperDesktop) && !IsDefaultInteractiveDesktop(afterHelperDesktop)));
                bool effectiveDesktopIsSecure = IsSecureInteractiveDesktop(afterEffectiveDesktop) ||
                                                (!string.IsNullOrWhiteSpace(afterEffectiveDesktop) && !IsDefaultInteractiveDesktop(afterEffectiveDesktop));
                // HasConsoleLockUi is an alternative to HasCredentialUiInSession; either one makes
                // credential UI present for the log.
                bool credentialUiIsPresent = sessionId != 0 && sessionId != uint.MaxValue &&
                                             (HasCredentialUiInSession(sessionId) || HasConsoleLockUi(sessionId));

                // Only the first sighting is stamped, so the timeout trace can report how long the
                // credential UI had been present. Example: first seen at 1.2 s of a 6 s wait gives
                // credentialUiSeenMs of about 4800.
                if (credentialUiIsPresent && !credentialUiSeen)
                {
                    credentialUiSeen = true;
                    credentialUiFirstSeenUtc = DateTime.UtcNow;
                }

                // CAD/SAS wants actual evidence of the secure/lock desktop. Credential UI by itself does not count,
                // because an unattended machine can show the normal post-password startup UI or the ordinary lock screen/background
                // directly on an ordinary graphical desktop. Waiting for that ready signal keeps the technician from being left on
                // the Default preview and starts/switches the viewer on the true active desktop.
                if (directDesktopIsSecure || helperDesktopIsSecure || effectiveDesktopIsSecure)
                {
                    TraceScreenRoute(
                        "WaitForSecureDesktopOrCredentialUiAsync",
                        "ready" +
                        " | reason=" + (reason ?? string.Empty) +
                        " | state=" + afterState.ToString() +
                        " | directDesktop=" + stableDesktop +
                        " | effectiveDesktop=" + afterEffectiveDesktop +
                        " | helperFresh=" + helperFresh.ToString() +
                        " | helperDesktop=" + afterHelperDesktop +
                        " | directDesktopIsSecure=" + directDesktopIsSecure.ToString() +
                        " | effectiveDesktopIsSecure=" + effectiveDesktopIsSecure.ToString() +
                        " | helperDesktopIsSecure=" + helperDesktopIsSecure.ToString() +
                        " | credentialUiIsPresent=" + credentialUiIsPresent.ToString() +
                        " | credentialUiAloneIsNotReady=true" +
                        " | proofBoundary=service-secure-desktop-wait-ready-from-desktop-evidence");
                    return;
                }

                // The deadline check follows the ready test, so evidence found on the final sample
                // still ends in the ready path.
                if (DateTime.UtcNow >= deadlineUtc)
                {
                    TraceScreenRoute(
                        "WaitForSecureDesktopOrCredentialUiAsync",
                        "timeout" +
                        " | reason=" + (reason ?? string.Empty) +
                        " | state=" + afterState.ToString() +
                        " | directDesktop=" + stableDesktop +
                        " | effectiveDesktop=" + afterEffectiveDesktop +
                        " | helperFresh=" + helperFresh.ToString() +
                        " | helperDesktop=" + afterHelperDesktop +
                        " | directDesktopIsSecure=" + directDesktopIsSecure.ToString() +
                        " | effectiveDesktopIsSecure=" + effectiveDesktopIsSecure.ToString() +
                        " | helperDesktopIsSecure=" + helperDesktopIsSecure.ToString() +
                        " | credentialUiIsPresent=" + credentialUiIsPresent.ToString() +
                        " | credentialUiSeen=" + credentialUiSeen.ToString() +
                        " | credentialUiSeenMs=" + (credentialUiSeen && credentialUiFirstSeenUtc != DateTime.MinValue
                            ? Math.Max(0, (long)(DateTime.UtcNow - credentialUiFirstSeenUtc).TotalMilliseconds).ToString(CultureInfo.InvariantCulture)
                            : "0") +
                        " | cachedEffectiveDesktop=" + cachedEffectiveDesktop +
                        " | cachedHelperDesktop=" + cachedHelperDesktop +
                        " | cachedEffectiveDesktopIsSecure=" + cachedEffectiveDesktopIsSecure.ToString() +
                        " | cachedHelperDesktopIsSecure=" + cachedHelperDesktopIsSecure.ToString() +
                        " | credentialUiAloneIsNotReady=true" +
                        " | proofBoundary=service-secure-desktop-wait-timeout-no-desktop-evidence");
                    return;
                }

                // Each later iteration first repeats the cached-evidence check, so evidence
                // written by a refresh or a helper report between samples is caught without
                // another refresh.
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Extends, and never shortens, the time until which the session helper is pinned as the
        /// screen host. Example: with 80 seconds still remaining, a 10-second request leaves the
        /// deadline unchanged, while a 90-second request moves it out.
        /// </summary>
        private void ForceSessionHelperForSecureDesktop(TimeSpan duration)
        {
            // A zero or negative duration becomes 10 seconds. The deadline is computed before
            // taking the lock.
            DateTime deadlineUtc = DateTime.UtcNow.Add(duration <= TimeSpan.Zero ? TimeSpan.FromSeconds(10) : duration);

            lock (_stateSync)
            {
                // Comparing against the stored value keeps the later of two overlapping requests,
                // so parallel callers cannot cut each other's window short.
                if (deadlineUtc > _forceSessionHelperUntilUtc)
                {
                    _forceSessionHelperUntilUtc = deadlineUtc;
                }
            }

            // The trace shows the deadline this call requested, which may be earlier than the
            // stored one when no extension happened.
            TraceScreenRoute(
                "ForceSessionHelperForSecureDesktop",
                "untilUtc=" + deadlineUtc.ToString("O"));
        }



        /// <summary>
        /// Forwards asUser to SendSAS and lets any exception reach the caller, so the caller
        /// decides whether to try the other mode.
        /// </summary>
        public static void SendSecureAttentionSequence(bool asUser)
        {
            try
            {
                // The modern sas.dll native path takes a single bool. Pass it through.
                SendSAS(asUser);
            }
            catch (Exception)
            {
                // Re-throw so callers can decide on fallback.
                throw;
            }
        }


        // CAD fallback order:
        // 1) SendSAS(false): direct SYSTEM/session-0 software SAS.
        // 2) SendSAS(true): user-context software SAS.
        private bool TrySendSecureAttentionSequenceWithFallback(string source)
        {
            // A blank source falls back to the method name so the trace entries still say where
            // they came from.
            string safeSource = string.IsNullOrWhiteSpace(source) ? "TrySendSecureAttentionSequenceWithFallback" : source;
            bool serviceAttemptReturned = false;
            bool userAttemptReturned = false;

            try
            {
                // A failure here is traced and does not stop the user-context attempt below.
                SendSAS(false);
                serviceAttemptReturned = true;
                TraceScreenRoute(
                    safeSource,
                    "SendSAS(false) returned without exception | softwareSasGenerationExpected=3 | proofBoundary=service-sas-send-false-returned");
            }
            catch (Exception ex)
            {
                TraceScreenRoute(
                    safeSource,
                    "SendSAS(false) failed | error=" + ex.GetType().FullName + ": " + ex.Message +
                    " | hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture) +
                    " | win32=" + Marshal.GetLastWin32Error().ToString() +
                    " | willTryAsUser=true" +
                    " | proofBoundary=service-sas-send-false-failed");
            }

            // Always make the second attempt even if the first returned.
            // SendSAS(false) can return without the real secure desktop /
            // password window appearing, so SendSAS(true) is tried as well.
            try
            {
                SendSAS(true);
                userAttemptReturned = true;
                TraceScreenRoute(
                    safeSource,
                    "SendSAS(true) returned without exception | softwareSasGenerationExpected=3 | proofBoundary=service-sas-send-true-returned");
            }
            catch (Exception ex)
            {
                TraceScreenRoute(
                    safeSource,
                    "SendSAS(true) failed | error=" + ex.GetType().FullName + ": " + ex.Message +
                    " | hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture) +
                    " | win32=" + Marshal.GetLastWin32Error().ToString() +
                    " | proofBoundary=service-sas-send-true-failed");
            }

            // True when at least one call returned without throwing. This does not show that the
            // secure desktop appeared, which is why RouteCadAsync waits for desktop evidence
            // afterwards.
            bool anyAttemptReturned = serviceAttemptReturned || userAttemptReturned;
            TraceScreenRoute(
                safeSource,
                "SAS attempts completed" +
                " | serviceAttemptReturned=" + serviceAttemptReturned.ToString() +
                " | userAttemptReturned=" + userAttemptReturned.ToString() +
                " | anyAttemptReturned=" + anyAttemptReturned.ToString() +
                " | proofBoundary=service-sas-fallback-complete");
            return anyAttemptReturned;
        }

        /// <summary>
        /// Returns the user name to publish for a session. A real supplied name wins; otherwise the
        /// user of a session running explorer is looked up, then the given session, then the active
        /// console session. Session 0 and uint.MaxValue are never queried, and the result is empty
        /// when no name is found.
        /// </summary>
        private string GetPublishedSessionUser(uint sessionId, string currentSessionUser)
        {
            string currentUser = (currentSessionUser ?? string.Empty).Trim();
            // "Not Logged In" and "Unknown" are placeholders, matched case-insensitively, and are
            // treated like an empty name, so they trigger the lookup instead of being published.
            if (!string.IsNullOrWhiteSpace(currentUser) && !string.Equals(currentUser, "Not Logged In", StringComparison.OrdinalIgnoreCase) && !string.Equals(currentUser, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                return currentUser;
            }

            // Preference goes to a session that is running explorer, with the active console
            // session passed as a hint; uint.MaxValue from the lookup means no match and falls
            // back to the supplied session id.
            uint preferredSessionId = GetPreferredSessionIdFromProcesses(WTSGetActiveConsoleSessionId(), new string[] { "explorer" });
            if (preferredSessionId == uint.MaxValue)
            {
                preferredSessionId = sessionId;
            }
            // If the choice so far is session 0 or invalid, the active console session is used
            // when it is valid. Example: supplied 0 with no explorer match and console session 2
            // queries session 2.
            if (preferredSessionId == 0 || preferredSessionId == uint.MaxValue)
            {
                uint activeConsoleSessionId = WTSGetActiveConsoleSessionId();
                if (activeConsoleSessionId != 0 && activeConsoleSessionId != uint.MaxValue)
                {
                    preferredSessionId = activeConsoleSessionId;
                }
            }

            // The cast to int is only reached for ids other than 0 and uint.MaxValue.
            if (preferredSessionId != 0 && preferredSessionId != uint.MaxValue)
            {
                currentUser = (GetSessionUserDisplay((int)preferredSessionId) ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(currentUser))
                {
                    return currentUser;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks whether explorer is running in the session, as evidence that a user shell is
        /// loaded there.
        /// </summary>
        private bool HasExplorerShellInSession(int sessionId)
        {
            return IsProcessRunningInSession("explorer", sessionId);
        }

        /// <summary>
        /// Reports the last explicitly recorded console lock state, scoped to the session it was
        /// recorded for when both sessions are known.
        /// </summary>
        private bool GetExplicitLockStateForSession(uint sessionId)
        {
            lock (_stateSync)
            {
                // With no recorded session, or a query for session 0 or an invalid session, the
                // raw flag is returned. Example: lock recorded for session 2 and a query for 0
                // returns the flag.
                if (_lastExplicitConsoleLockSessionId == uint.MaxValue || sessionId == 0 || sessionId == uint.MaxValue)
                {
                    return _lastExplicitConsoleLockState;
                }

                // Otherwise the flag counts only for the matching session. Example: lock recorded
                // for session 2 and a query for 3 returns false.
                return _lastExplicitConsoleLockState && _lastExplicitConsoleLockSessionId == sessionId;
            }
        }

        /// <summary>
        /// Chains each action after the previous one so screen-route actions run strictly one at a
        /// time in the order they were queued. _screenRouteTail must be non-null before the first
        /// call because ContinueWith is called on it.
        /// </summary>
        private Task EnqueueOrderedScreenRouteAsync(Func<Task> action)
        {
            lock (_screenRouteSync)
            {
                // The continuation runs whatever the previous task's outcome was, and Unwrap makes
                // the tail finish only when the async action finishes, not when it starts.
                // CancellationToken.None means a queued item always gets to run; actions check
                // their own token.
                _screenRouteTail = _screenRouteTail.ContinueWith(async delegate (Task _)
                    {
                        try
                        {
                            await action().ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception)
                        {
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default)
                    .Unwrap();

                // Exceptions and cancellations are swallowed above, so the tail never faults, and
                // the returned task completes normally even when the action failed.
                return _screenRouteTail;
            }
        }

        /// <summary>
        /// Starts a new session-lock wait whose source is linked to followUpToken and becomes the
        /// current one, cancelling and disposing any earlier wait. The caller owns the returned
        /// source and should pass it to EndSessionLockSecureDesktopWait when done.
        /// </summary>
        private CancellationTokenSource BeginSessionLockSecureDesktopWait(CancellationToken followUpToken)
        {
            // Because the source is linked, cancelling followUpToken also cancels this wait.
            CancellationTokenSource waitCts = CancellationTokenSource.CreateLinkedTokenSource(followUpToken);
            CancellationTokenSource previousWait;
            lock (_sessionLockSecureDesktopWaitSync)
            {
                previousWait = _sessionLockSecureDesktopWaitCts;
                _sessionLockSecureDesktopWaitCts = waitCts;
            }

            // The earlier wait is cancelled outside the lock so its callbacks cannot run while
            // _sessionLockSecureDesktopWaitSync is held; its owner may dispose it again later, and
            // Dispose tolerates repeated calls.
            if (previousWait != null)
            {
                try { previousWait.Cancel(); } catch { }
                try { previousWait.Dispose(); } catch { }
            }

            return waitCts;
        }

        /// <summary>
        /// Ends a wait started by BeginSessionLockSecureDesktopWait: clears the current slot if it
        /// still points at this source, then disposes the source. A null source is ignored.
        /// </summary>
        private void EndSessionLockSecureDesktopWait(CancellationTokenSource waitCts)
        {
            if (waitCts == null)
            {
                return;
            }

            lock (_sessionLockSecureDesktopWaitSync)
            {
                // The reference check stops a finished older wait from clearing a newer wait that
                // has already replaced it.
                if (object.ReferenceEquals(_sessionLockSecureDesktopWaitCts, waitCts))
                {
                    _sessionLockSecureDesktopWaitCts = null;
                }
            }

            // Disposal happens even when the slot has moved on, because the caller owns this
            // source either way.
            try { waitCts.Dispose(); } catch { }
        }

        /// <summary>
        /// Cancels the current session-lock wait, if any, and returns true only when this call
        /// moved it from not cancelled to cancelled. Returns false with nothing pending, when it
        /// was already cancelled, or when it was already disposed.
        /// </summary>
        private bool CancelSessionLockSecureDesktopWait(string reason)
        {
            CancellationTokenSource pendingWait;
            // The source is read under the lock but cancelled outside it, so a concurrent End may
            // dispose it in between; the ObjectDisposedException handler below covers that.
            lock (_sessionLockSecureDesktopWaitSync)
            {
                pendingWait = _sessionLockSecureDesktopWaitCts;
            }

            if (pendingWait == null)
            {
                return false;
            }

            // cancelledNow stays false unless Cancel ran in this call, so repeated calls trace at
            // most once per wait.
            bool cancelledNow = false;
            try
            {
                if (!pendingWait.IsCancellationRequested)
                {
                    pendingWait.Cancel();
                    cancelledNow = true;
                }
            }
            catch (ObjectDisposedException)
            {
                // The wait already ended and the finally block cleared/disposed it.
            }
            catch (Exception)
            {
            }

            if (cancelledNow)
            {
                TraceScreenRoute(
                    "CancelSessionLockSecureDesktopWait",
                    "technician screen start cut the session-lock secure desktop wait short | reason=" + (reason ?? string.Empty) +
                    " | proofBoundary=service-sessionlock-secure-desktop-wait-cancelled-by-connect");
            }

            // Callers can use the result to tell whether a pending lock wait was actually cut
            // short.
            return cancelledNow;
        }

        /// <summary>
        /// Queues one remote input command and returns a task that completes once the item is
        /// handled: true when dispatched, false when coalesced away or cancelled, and faulted when
        /// dispatch throws. A single pump task drains the queue in order.
        /// </summary>
        private Task QueueRemoteScreenInputDispatchAsync(string techId, string subCommand, string command, CancellationToken ct)
        {
            ScreenInputDispatchItem item = new ScreenInputDispatchItem();
            item.TechId = techId ?? string.Empty;
            item.SubCommand = subCommand ?? string.Empty;
            item.Command = command ?? string.Empty;
            item.CancellationToken = ct;
            // RunContinuationsAsynchronously keeps an awaiting caller's continuation from running
            // inline on the pump thread when the result is set.
            item.Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            bool startPump = false;
            bool coalesced = false;

            lock (_screenInputDispatchSync)
            {
                LinkedListNode<ScreenInputDispatchItem> tail = _screenInputDispatchQueue.Last;
                // Only the newest queued item is checked, so a MouseMove merges only with a
                // MouseMove from the same technician directly before it, and a button event is
                // never overtaken. Example: [Down, Move(A)] plus Move(A) becomes [Down,
                // newMove(A)]; a Move from technician B is appended instead.
                if (string.Equals(item.SubCommand, "MouseMove", StringComparison.OrdinalIgnoreCase) &&
                    tail != null &&
                    string.Equals(tail.Value.SubCommand, "MouseMove", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(tail.Value.TechId, item.TechId, StringComparison.OrdinalIgnoreCase))
                {
                    ScreenInputDispatchItem superseded = tail.Value;
                    tail.Value = item;
                    // The replaced item's caller sees false, meaning its move was dropped in
                    // favour of the newer position.
                    superseded.Completion.TrySetResult(false);
                    coalesced = true;
                }
                else
                {
                    _screenInputDispatchQueue.AddLast(item);
                }

                // The flag is set under the same lock the pump uses to clear it, so exactly one
                // pump runs at a time and a new item is never left without a pump.
                if (!_screenInputDispatchPumpRunning)
                {
                    _screenInputDispatchPumpRunning = true;
                    startPump = true;
                }
            }

            // Trace each queued item before the fast dispatcher. A
            // ButtonDown that waits behind many MouseMoves is the classic "input eventually
            // replays late" signature.
            if (InputLagTrace.IsInputPayload(command))
            {
                InputLagTrace.Write(
                    coalesced ? "SERVICE_INPUT_DISPATCH_MOUSEMOVE_COALESCED" : "SERVICE_INPUT_DISPATCH_ENQUEUED",
                    command,
                    "techId=" + item.TechId + " | subCommand=" + item.SubCommand + " | startPump=" + startPump.ToString());
            }

            // The pump is started outside the lock on the thread pool, so the enqueuing caller
            // never runs dispatch inline.
            if (startPump)
            {
                Task.Run(new Func<Task>(PumpRemoteScreenInputDispatchQueueAsync));
            }

            // Callers may ignore the task; completion is driven only by the pump or by coalescing.
            return item.Completion.Task;
        }

        /// <summary>
        /// Drains the input queue one item at a time, awaiting each dispatch before taking the
        /// next, which keeps input order. It exits when it finds the queue empty.
        /// </summary>
        private async Task PumpRemoteScreenInputDispatchQueueAsync()
        {
            while (true)
            {
                ScreenInputDispatchItem item = null;

                // Clearing _screenInputDispatchPumpRunning and seeing an empty queue happen in one
                // locked step, so an item queued just after the pump exits starts a new pump.
                lock (_screenInputDispatchSync)
                {
                    LinkedListNode<ScreenInputDispatchItem> node = _screenInputDispatchQueue.First;
                    if (node == null)
                    {
                        _screenInputDispatchPumpRunning = false;
                        break;
                    }

                    item = node.Value;
                    _screenInputDispatchQueue.RemoveFirst();
                }

                if (item == null)
                {
                    continue;
                }

                // A cancelled item is completed with false without dispatch, but it still waited
                // its turn in the queue.
                if (item.CancellationToken.IsCancellationRequested)
                {
                    item.Completion.TrySetResult(false);
                    continue;
                }

                // Dispatch is awaited in sequence, so a slow dispatch delays every item behind it.
                try
                {
                    await RouteRemoteScreenInputFastAsync(item.TechId, item.SubCommand, item.Command, item.CancellationToken).ConfigureAwait(false);
                    item.Completion.TrySetResult(true);
                }
                catch (OperationCanceledException)
                {
                    item.Completion.TrySetResult(false);
                }
                catch (Exception ex)
                {
                    // A dispatch error faults only this item's task; the pump keeps running for
                    // the rest.
                    item.Completion.TrySetException(ex);
                }
            }
        }

        /// <summary>
        /// Builds a case-insensitive set holding each name both with and without ".exe", so a
        /// process entry matches either form. Example: "explorer" gives {"explorer",
        /// "explorer.exe"} and "svc.exe" gives {"svc.exe", "svc"}. Null and blank names are
        /// skipped.
        /// </summary>
        private HashSet<string> BuildProcessImageNameSet(params string[] processNames)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (processNames == null)
            {
                return set;
            }

            foreach (string name in processNames)
            {
                string value = (name ?? string.Empty).Trim();
                if (value.Length == 0)
                {
                    continue;
                }

                set.Add(value);
                if (value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    set.Add(Path.GetFileNameWithoutExtension(value));
                }
                else
                {
                    set.Add(value + ".exe");
                }
            }

            return set;
        }

        /// <summary>
        /// Returns the distinct session ids, other than 0 and uint.MaxValue, that have a process
        /// with one of the given names, in the order the snapshot lists them. Returns an empty list
        /// for no names or when the snapshot cannot be taken or read.
        /// </summary>
        private List<uint> EnumerateSessionIdsForProcesses(params string[] processNames)
        {
            List<uint> sessionIds = new List<uint>();
            HashSet<uint> seen = new HashSet<uint>();
            HashSet<string> targetNames = BuildProcessImageNameSet(processNames);
            if (targetNames.Count == 0)
            {
                return sessionIds;
            }

            // The snapshot handle is checked against both zero and INVALID_SNAPSHOT_HANDLE before
            // use, and it is closed in the finally block once the walk starts.
            IntPtr snapshot = CreateToolhelp32Snapshot(2u, 0u);
            if (snapshot == IntPtr.Zero || snapshot == INVALID_SNAPSHOT_HANDLE)
            {
                return sessionIds;
            }

            try
            {
                PROCESSENTRY32 entry = new PROCESSENTRY32();
                // dwSize must be set to the structure size before Process32First, or the call
                // fails and the list stays empty.
                entry.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));
                if (!Process32First(snapshot, ref entry))
                {
                    return sessionIds;
                }

                do
                {
                    string processName = (entry.szExeFile ?? string.Empty).Trim();
                    if (processName.Length == 0)
                    {
                        // Inside a do-while, continue jumps to the Process32Next condition, so
                        // skipped entries still advance the walk.
                        continue;
                    }

                    string normalizedName = Path.GetFileNameWithoutExtension(processName);
                    if (!targetNames.Contains(processName) && !targetNames.Contains(normalizedName))
                    {
                        continue;
                    }

                    uint processSessionId;
                    // Processes whose session cannot be read, session 0 ones and duplicates are
                    // left out; seen.Add returns false for a session already listed.
                    if (ProcessIdToSessionId(entry.th32ProcessID, out processSessionId) &&
                        processSessionId != 0 &&
                        processSessionId != uint.MaxValue &&
                        seen.Add(processSessionId))
                    {
                        sessionIds.Add(processSessionId);
                    }
                }
                while (Process32Next(snapshot, ref entry));
            }
            finally
            {
                // The snapshot handle is released even if the walk throws.
                CloseHandle(snapshot);
            }

            return sessionIds;
        }

        /// <summary>
        /// The send is awaited, so any exception or cancellation from _appPipeSender reaches the
        /// caller.
        /// </summary>
        public async Task SendPipeCommandToAppAsync(string command, CancellationToken ct)
        {
            // One attempt with a 3000 ms connect timeout, as the direct, non-retrying
            // callers (e.g. APP_VIEWER_ACTIVE/SECURE_DESKTOP_LOCK notices) need.
            await _appPipeSender.SendAsync(command, ct, 3000).ConfigureAwait(false);
        }

        // See OrderedPipeCommandSender.SendWithRetryAsync for the semantics. Used for the
        // session-scoped Winlogon/lock hand-off commands, sent from a single-shot
        // service thread.
        public async Task SendPipeCommandToAppWithRetryAsync(string command, CancellationToken ct, int attempts = 20, int delayMs = 250, int connectTimeoutMs = 3000, int maxTotalMs = SessionHelperStartupGraceMs)
        {
            // The retry, delay, connect-timeout and total-time limits are passed through
            // unchanged; with the defaults this is up to 20 attempts 250 ms apart, a 3000 ms
            // connect timeout and a 2500 ms total limit.
            await _appPipeSender.SendWithRetryAsync(command, ct, attempts, delayMs, connectTimeoutMs, maxTotalMs).ConfigureAwait(false);
        }
    }
}
