/*
 * Scans for and installs Windows updates through the Windows Update Agent (COM,
 * Microsoft.Update.Session) for the broker's PatchPolicy and PatchJob packets, and for patch steps
 * of automation jobs. One patch action runs at a time. A reboot an install needs is started only
 * when the policy allows it, and is held back while a technician is connected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClientService
{
    /// <summary>
    /// Payloads (JSON through JavaScriptSerializer):
    /// PatchPolicy in:     {"scanIntervalMinutes":360,"autoInstallCategories":["Security Updates"],"rebootAllowed":false}
    ///                     scanIntervalMinutes &lt;= 0 stops scheduled scans; an empty category list
    ///                     stops scheduled installs.
    /// PatchJob in:        {"jobId":"...","action":"scan"|"install","updateIds":["..."]}
    ///                     install with no updateIds installs every update the scan finds.
    /// PatchInventory out: {"jobId":"...","updates":[{"updateId":"...","title":"...","kbArticleIds":["..."],"categories":["..."]}]}
    ///                     jobId is empty for a scheduled or automation scan.
    /// PatchJobStatus out: {"jobId":"...","status":"queued"|"running"|"succeeded"|"failed","message":"..."}
    /// </summary>
    internal sealed class WindowsPatchManager : IDisposable
    {
        /// <summary>
        /// Both scan and install start from this search, which finds updates that are neither
        /// installed nor hidden.
        /// </summary>
        private const string ScanCriteria = "IsInstalled=0 and IsHidden=0";
        /// <summary>
        /// Download accepts codes 2 and 3. Install reports Success only for 2, but 3 can still lead
        /// to a reboot.
        /// </summary>
        private const int OperationResultSucceeded = 2;
        private const int OperationResultSucceededWithErrors = 3;
        /// <summary>
        /// The delay between checks of _techniciansConnected while a reboot waits.
        /// </summary>
        private static readonly TimeSpan RebootDeferralPoll = TimeSpan.FromMinutes(1);

        private readonly Func<string, string, CancellationToken, Task> _send;
        /// <summary>
        /// Read only when a reboot is requested, then read again after each poll while the reboot
        /// is deferred.
        /// </summary>
        private readonly Func<bool> _techniciansConnected;
        /// <summary>
        /// This is a single slot held for a whole scan or install, so jobs, automation steps and
        /// scheduled runs wait for each other; a scheduled scan can wait behind a long install.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by Dispose and not disposed, since running work still holds its token.
        /// </summary>
        private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();
        /// <summary>
        /// Guards _scheduleCts and the disposal check, so Dispose cannot slip in between that check
        /// and the start of a new schedule.
        /// </summary>
        private readonly object _scheduleSync = new object();
        private CancellationTokenSource _scheduleCts;
        /// <summary>
        /// Replaced whole and read without a lock, both by the schedule and by the reboot decision.
        /// The default has interval 0, no categories and rebootAllowed false, so nothing is
        /// scheduled and nothing reboots until a policy arrives.
        /// </summary>
        private volatile PatchPolicy _policy = new PatchPolicy();
        /// <summary>
        /// A 0/1 flag changed only through Interlocked. It is 1 while a reboot task is waiting or
        /// starting.
        /// </summary>
        private int _rebootPending;

        internal WindowsPatchManager(Func<string, string, CancellationToken, Task> send, Func<bool> techniciansConnected)
        {
            _send = send;
            _techniciansConnected = techniciansConnected;
        }

        /// <summary>
        /// Stores the policy and restarts the scan schedule with it. A bad payload is logged and
        /// the previous policy stays.
        /// </summary>
        internal Task HandlePatchPolicyAsync(string payload, CancellationToken ct)
        {
            PatchPolicy policy;
            try
            {
                // Any parse error or a null result lands in the catch, which leaves _policy and
                // the running schedule as they were.
                policy = new JavaScriptSerializer().Deserialize<PatchPolicy>(payload) ?? throw new InvalidDataException("Empty patch policy.");
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsPatchManager.HandlePatchPolicyAsync", "patch policy rejected", ex);
                return Task.CompletedTask;
            }

            // Stored before the disposal check, so a policy that arrives after Dispose is still
            // stored, but no schedule starts for it.
            _policy = policy;
            lock (_scheduleSync)
            {
                if (_disposeCts.IsCancellationRequested)
                    return Task.CompletedTask;
                // The old loop stops at its next cancellable wait; a WUA call it has already
                // started is not interrupted by this.
                _scheduleCts?.Cancel();
                _scheduleCts?.Dispose();
                // Linked to _disposeCts, so Dispose also stops the schedule.
                _scheduleCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
                CancellationToken scheduleToken = _scheduleCts.Token;
                // A schedule starts even for an interval of 0 or less; it then returns at once.
                // The interval counts from the policy's arrival, so 360 means the first scan comes
                // six hours after the policy.
                Task.Run(() => RunScheduleAsync(scheduleToken));
            }
            RemoteViewerLog.Info("WindowsPatchManager.HandlePatchPolicyAsync", "patch policy stored | scanIntervalMinutes=" + policy.scanIntervalMinutes.ToString() + " | autoInstallCategories=" + string.Join(",", policy.autoInstallCategories ?? new string[0]) + " | rebootAllowed=" + policy.rebootAllowed.ToString());
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends queued, then running once no other patch action runs, then succeeded or failed.
        /// Never throws.
        /// </summary>
        internal async Task HandlePatchJobAsync(string payload, CancellationToken ct)
        {
            string jobId = string.Empty;
            try
            {
                // jobId is only known after parsing, so when parsing fails the failed status goes
                // out with an empty jobId.
                PatchJob job = new JavaScriptSerializer().Deserialize<PatchJob>(payload) ?? throw new InvalidDataException("Empty patch job.");
                jobId = job.jobId ?? string.Empty;
                // Sent before waiting on the gate, so the broker sees the job accepted while
                // another patch action still holds it.
                await SendStatusAsync(jobId, "queued", string.Empty, ct).ConfigureAwait(false);

                WindowsRmmExecutionResult result;
                // Either the caller's token or Dispose cancels the gate wait and the work that
                // follows.
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposeCts.Token))
                {
                    // WaitAsync sits outside the try, so a cancelled wait skips Release and
                    // reaches the outer catch, which sends a failed status with the exception's
                    // type name.
                    await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
                    try
                    {
                        await SendStatusAsync(jobId, "running", string.Empty, ct).ConfigureAwait(false);
                        // No category filter here; a job narrows an install only by updateIds.
                        result = await RunActionLockedAsync(jobId, job.action, job.updateIds, null, linked.Token, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        _gate.Release();
                    }
                }
                // For example, status "succeeded" with "Installed 2 update(s) | resultCode=2 |
                // reboot required".
                await SendStatusAsync(jobId, result.Success ? "succeeded" : "failed", result.Message, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsPatchManager.HandlePatchJobAsync", "patch job failed | jobId=" + jobId, ex);
                // This call cannot throw, because SendAsync logs its own failures.
                await SendStatusAsync(jobId, "failed", ex.GetType().FullName + ": " + ex.Message, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs "scan" or "install" (every update found) for an automation step. Never throws.
        /// </summary>
        internal async Task<WindowsRmmExecutionResult> RunAutomationAsync(string action, CancellationToken ct)
        {
            try
            {
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposeCts.Token))
                {
                    await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
                    try
                    {
                        // Empty jobId and no filters: a scan's inventory goes out with jobId "",
                        // and an install takes every update found.
                        return await RunActionLockedAsync(string.Empty, action, null, null, linked.Token, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        _gate.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                // A cancelled gate wait ends up here, as Success false with
                // "System.OperationCanceledException: ..." as the message.
                return new WindowsRmmExecutionResult { Success = false, Message = ex.GetType().FullName + ": " + ex.Message };
            }
        }

        public void Dispose()
        {
            lock (_scheduleSync)
            {
                // Cancelling under the lock means any schedule created earlier is stopped through
                // its link, and any later policy sees IsCancellationRequested and starts none. A
                // deferred reboot is cancelled too.
                _disposeCts.Cancel();
            }
        }

        /// <summary>
        /// Waits the policy's interval, then scans and installs the policy's auto-install
        /// categories, until the token is cancelled or the interval is not positive. Its packets go
        /// out under the schedule's own token, which outlives the broker connection that sent the
        /// policy.
        /// </summary>
        private async Task RunScheduleAsync(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    // A snapshot of the policy for this round, so the interval and categories stay
                    // consistent within it; the reboot decision still reads _policy itself.
                    PatchPolicy policy = _policy;
                    if (policy.scanIntervalMinutes <= 0)
                        return;
                    // The delay is in minutes: 360 waits six hours, and that wait comes before
                    // every scan, including the first.
                    await Task.Delay(TimeSpan.FromMinutes(policy.scanIntervalMinutes), token).ConfigureAwait(false);
                    await _gate.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        // The schedule token serves for both the work and the sends; the inventory
                        // goes out with an empty jobId.
                        WindowsRmmExecutionResult scan = await RunActionLockedAsync(string.Empty, "scan", null, null, token, token).ConfigureAwait(false);
                        RemoteViewerLog.Info("WindowsPatchManager.RunScheduleAsync", "scheduled scan finished | success=" + scan.Success.ToString() + " | message=" + scan.Message);
                        // Installs follow only a successful scan, and the install searches again
                        // by itself, since every action runs its own search.
                        if (scan.Success && policy.autoInstallCategories != null && policy.autoInstallCategories.Length > 0)
                        {
                            // Only the category filter applies; updateIds is null.
                            WindowsRmmExecutionResult install = await RunActionLockedAsync(string.Empty, "install", null, policy.autoInstallCategories, token, token).ConfigureAwait(false);
                            RemoteViewerLog.Info("WindowsPatchManager.RunScheduleAsync", "scheduled install finished | success=" + install.Success.ToString() + " | message=" + install.Message);
                        }
                    }
                    finally
                    {
                        _gate.Release();
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsPatchManager.RunScheduleAsync", "patch schedule stopped", ex);
            }
        }

        /// <summary>
        /// Caller holds _gate. A scan sends PatchInventory; an install installs the found updates
        /// that match updateIds and categories (each filter applies only when given). Failures come
        /// back in the result.
        /// </summary>
        private async Task<WindowsRmmExecutionResult> RunActionLockedAsync(string jobId, string action, string[] updateIds, string[] categories, CancellationToken token, CancellationToken sendToken)
        {
            try
            {
                // The action is normalised, so " Install " runs as an install.
                string name = (action ?? string.Empty).Trim().ToLowerInvariant();
                if (name != "scan" && name != "install")
                    return new WindowsRmmExecutionResult { Success = false, Message = "Unknown patch action: " + action };

                // Each action uses a new Update Session.
                object session = CreateSession();
                // The token only stops the search from starting; a search that is already running
                // finishes.
                List<dynamic> found = await Task.Run(() => Search(session), token).ConfigureAwait(false);
                if (name == "scan")
                {
                    // The explicit casts give the anonymous type concrete string and string[]
                    // members for the serializer to write.
                    var updates = found.Select(u => new
                    {
                        updateId = (string)u.Identity.UpdateID,
                        title = (string)u.Title,
                        kbArticleIds = (string[])ToStrings(u.KBArticleIDs),
                        categories = (string[])CategoryNames(u)
                    }).ToArray();
                    await SendAsync("PatchInventory", new { jobId = jobId, updates = updates }, sendToken).ConfigureAwait(false);
                    return new WindowsRmmExecutionResult { Success = true, Message = "Found " + updates.Length.ToString() + " update(s)." };
                }

                // Both filters compare ignoring case, so category "security updates" matches an
                // update in "Security Updates". Each filter is skipped when it is null or empty.
                List<dynamic> selected = found.Where(u =>
                    (updateIds == null || updateIds.Length == 0 || updateIds.Contains((string)u.Identity.UpdateID, StringComparer.OrdinalIgnoreCase)) &&
                    (categories == null || categories.Length == 0 || ((string[])CategoryNames(u)).Intersect(categories, StringComparer.OrdinalIgnoreCase).Any())).ToList();
                // Nothing matching is a success, reached without any download.
                if (selected.Count == 0)
                    return new WindowsRmmExecutionResult { Success = true, Message = "No updates to install." };
                // This is the last cancellation point; once Install starts, the token no longer
                // stops it.
                token.ThrowIfCancellationRequested();

                dynamic installResult = await Task.Run(() => Install(session, selected), token).ConfigureAwait(false);
                int resultCode = (int)installResult.ResultCode;
                bool rebootRequired = (bool)installResult.RebootRequired;
                bool success = resultCode == OperationResultSucceeded;
                string message = "Installed " + selected.Count.ToString() + " update(s) | resultCode=" + resultCode.ToString();
                // Succeeded with errors (3) still installed some updates, which then need the reboot.
                if (rebootRequired && (success || resultCode == OperationResultSucceededWithErrors))
                {
                    // Reads the current policy, so a job's install follows the latest
                    // rebootAllowed.
                    if (_policy.rebootAllowed)
                    {
                        RequestReboot();
                        message += " | reboot scheduled";
                    }
                    else
                    {
                        message += " | reboot required";
                    }
                }
                RemoteViewerLog.Info("WindowsPatchManager.RunActionLockedAsync", "patch install finished | jobId=" + jobId + " | " + message);
                return new WindowsRmmExecutionResult { Success = success, ExitCode = resultCode, Message = message };
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsPatchManager.RunActionLockedAsync", "patch action failed | jobId=" + jobId + " | action=" + action, ex);
                return new WindowsRmmExecutionResult { Success = false, Message = ex.GetType().FullName + ": " + ex.Message };
            }
        }

        private static object CreateSession()
        {
            // Returns null when that ProgID is not registered on the machine.
            Type sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (sessionType == null)
                throw new InvalidOperationException("The Windows Update Agent is not available.");
            return Activator.CreateInstance(sessionType);
        }

        private static List<dynamic> Search(object session)
        {
            dynamic searchResult = ((dynamic)session).CreateUpdateSearcher().Search(ScanCriteria);
            dynamic updates = searchResult.Updates;
            List<dynamic> found = new List<dynamic>();
            // The COM collection is copied by index, from 0 to Count - 1, into a List so that LINQ
            // can filter it.
            int count = (int)updates.Count;
            for (int i = 0; i < count; i++)
                found.Add(updates[i]);
            return found;
        }

        /// <summary>
        /// Accepts each update's licence terms, downloads, then installs; returns the
        /// IInstallationResult.
        /// </summary>
        private static object Install(object session, List<dynamic> selected)
        {
            // Download and install both take this COM collection rather than the List.
            dynamic collection = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"));
            foreach (dynamic update in selected)
            {
                // Licence terms are accepted for every selected update before it joins the
                // collection.
                if (!(bool)update.EulaAccepted)
                    update.AcceptEula();
                collection.Add(update);
            }

            dynamic downloader = ((dynamic)session).CreateUpdateDownloader();
            downloader.Updates = collection;
            dynamic download = downloader.Download();
            int downloadCode = (int)download.ResultCode;
            // Any code other than 2 or 3 throws, which RunActionLockedAsync turns into a failed
            // result before anything is installed.
            if (downloadCode != OperationResultSucceeded && downloadCode != OperationResultSucceededWithErrors)
                throw new InvalidOperationException("Update download failed | resultCode=" + downloadCode.ToString());

            dynamic installer = ((dynamic)session).CreateUpdateInstaller();
            installer.Updates = collection;
            // The caller reads ResultCode and RebootRequired from the returned object.
            return installer.Install();
        }

        private static string[] ToStrings(dynamic stringCollection)
        {
            int count = (int)stringCollection.Count;
            string[] values = new string[count];
            for (int i = 0; i < count; i++)
                values[i] = (string)stringCollection[i];
            return values;
        }

        private static string[] CategoryNames(dynamic update)
        {
            dynamic categories = update.Categories;
            int count = (int)categories.Count;
            string[] names = new string[count];
            for (int i = 0; i < count; i++)
                names[i] = (string)categories[i].Name;
            return names;
        }

        /// <summary>
        /// Starts one reboot at a time. While a technician is connected the reboot waits, checking
        /// again every minute, until Dispose.
        /// </summary>
        private void RequestReboot()
        {
            // Exchange returns the previous value, so a 1 means a reboot is already waiting, and a
            // second install does not start another.
            if (Interlocked.Exchange(ref _rebootPending, 1) == 1)
                return;

            // Only Dispose cancels this wait; the job or schedule token is not involved.
            CancellationToken token = _disposeCts.Token;
            Task.Run(async () =>
            {
                try
                {
                    // Logged once when the wait begins, not on every poll.
                    if (_techniciansConnected())
                        RemoteViewerLog.Info("WindowsPatchManager.RequestReboot", "reboot deferred while technicians are connected");
                    while (_techniciansConnected())
                        await Task.Delay(RebootDeferralPoll, token).ConfigureAwait(false);
                    // Catches a Dispose that arrives after the last check but before shutdown
                    // starts.
                    token.ThrowIfCancellationRequested();

                    using (Process shutdownProcess = new Process())
                    {
                        shutdownProcess.StartInfo = new ProcessStartInfo
                        {
                            FileName = Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                            Arguments = "/r /t 0",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        shutdownProcess.Start();
                    }
                    RemoteViewerLog.Info("WindowsPatchManager.RequestReboot", "reboot started after patch install");
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    RemoteViewerLog.Error("WindowsPatchManager.RequestReboot", "reboot after patch install failed", ex);
                }
                finally
                {
                    // Reset in every outcome, including cancellation or a failed start, so a later
                    // install can request a reboot again.
                    Interlocked.Exchange(ref _rebootPending, 0);
                }
            });
        }

        private Task SendStatusAsync(string jobId, string status, string message, CancellationToken ct)
        {
            // A null message is sent as an empty string.
            return SendAsync("PatchJobStatus", new { jobId = jobId, status = status, message = message ?? string.Empty }, ct);
        }

        /// <summary>
        /// A send failure is logged, never thrown.
        /// </summary>
        private async Task SendAsync(string command, object body, CancellationToken ct)
        {
            try
            {
                // Each body is serialized here; its lowercase anonymous member names become the
                // JSON keys.
                await _send(command, new JavaScriptSerializer().Serialize(body), ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsPatchManager.SendAsync", "patch packet send failed | command=" + command, ex);
            }
        }

        /// <summary>
        /// Property names are lowercase so JavaScriptSerializer reads exactly the JSON keys above.
        /// </summary>
        private sealed class PatchPolicy
        {
            /// <summary>
            /// A value of 0 or less makes the schedule return without scanning.
            /// </summary>
            public int scanIntervalMinutes { get; set; }
            public string[] autoInstallCategories { get; set; }
            public bool rebootAllowed { get; set; }
        }

        private sealed class PatchJob
        {
            public string jobId { get; set; }
            public string action { get; set; }
            /// <summary>
            /// Matched against each found update's UpdateID, ignoring case.
            /// </summary>
            public string[] updateIds { get; set; }
        }
    }
}
