/*
 * Runs the broker's AutomationJob packets: ordered steps, each a script through cmd.exe or
 * powershell.exe or a patch action through the patch manager, stopping at the first failed step,
 * and reports AutomationJobStatus with each step's WindowsRmmExecutionResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClientService
{
    /// <summary>
    /// Payloads (JSON through JavaScriptSerializer):
    /// AutomationJob in:        {"jobId":"...","steps":[
    ///                            {"type":"script","shell":"cmd"|"powershell","script":"...","timeoutSeconds":300},
    ///                            {"type":"patch","action":"scan"|"install"}]}
    ///                          A cmd script is one command line (cmd.exe /c); timeoutSeconds &lt;= 0
    ///                          means 300.
    /// AutomationJobStatus out: {"jobId":"...","status":"running"|"succeeded"|"failed","message":"...",
    ///                           "steps":[{"index":0,"success":true,"exitCode":0,"message":"...","stdout":"...","stderr":"..."}]}
    ///                          steps holds one entry per step run; it is empty while running.
    /// </summary>
    internal sealed class WindowsAutomationManager : IDisposable
    {
        private const int DefaultTimeoutSeconds = 300;

        private readonly Func<string, string, CancellationToken, Task> _send;
        private readonly Func<string, CancellationToken, Task<WindowsRmmExecutionResult>> _runPatchAction;
        /// <summary>
        /// Cancelled by Dispose and not disposed, since running jobs still hold its token.
        /// </summary>
        private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();

        internal WindowsAutomationManager(Func<string, string, CancellationToken, Task> send, Func<string, CancellationToken, Task<WindowsRmmExecutionResult>> runPatchAction)
        {
            _send = send;
            _runPatchAction = runPatchAction;
        }

        /// <summary>
        /// Sends running, runs the steps in order and sends succeeded or failed with the step
        /// results. Never throws.
        /// </summary>
        internal async Task HandleAutomationJobAsync(string payload, CancellationToken ct)
        {
            string jobId = string.Empty;
            List<object> stepResults = new List<object>();
            try
            {
                AutomationJob job = new JavaScriptSerializer().Deserialize<AutomationJob>(payload) ?? throw new InvalidDataException("Empty automation job.");
                jobId = job.jobId ?? string.Empty;
                if (job.steps == null || job.steps.Length == 0)
                    throw new InvalidDataException("Automation job has no steps.");
                await SendStatusAsync(jobId, "running", string.Empty, stepResults, ct).ConfigureAwait(false);

                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposeCts.Token))
                {
                    for (int i = 0; i < job.steps.Length; i++)
                    {
                        linked.Token.ThrowIfCancellationRequested();
                        WindowsRmmExecutionResult result = await RunStepAsync(job.steps[i], linked.Token).ConfigureAwait(false);
                        stepResults.Add(new { index = i, success = result.Success, exitCode = result.ExitCode, message = result.Message, stdout = result.Stdout, stderr = result.Stderr });
                        if (!result.Success)
                        {
                            RemoteViewerLog.Info("WindowsAutomationManager.HandleAutomationJobAsync", "automation job failed | jobId=" + jobId + " | step=" + i.ToString() + " | message=" + result.Message);
                            await SendStatusAsync(jobId, "failed", "Step " + i.ToString() + " failed: " + result.Message, stepResults, ct).ConfigureAwait(false);
                            return;
                        }
                    }
                }
                RemoteViewerLog.Info("WindowsAutomationManager.HandleAutomationJobAsync", "automation job succeeded | jobId=" + jobId + " | steps=" + stepResults.Count.ToString());
                await SendStatusAsync(jobId, "succeeded", string.Empty, stepResults, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsAutomationManager.HandleAutomationJobAsync", "automation job failed | jobId=" + jobId, ex);
                await SendStatusAsync(jobId, "failed", ex.GetType().FullName + ": " + ex.Message, stepResults, ct).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            _disposeCts.Cancel();
        }

        /// <summary>
        /// Never throws; every outcome comes back in the result.
        /// </summary>
        private async Task<WindowsRmmExecutionResult> RunStepAsync(AutomationStep step, CancellationToken ct)
        {
            try
            {
                string type = (step?.type ?? string.Empty).Trim().ToLowerInvariant();
                if (type == "patch")
                    return await _runPatchAction(step.action, ct).ConfigureAwait(false)
                           ?? new WindowsRmmExecutionResult { Message = "Patch action returned no result." };
                if (type == "script")
                    return await RunScriptAsync(step, ct).ConfigureAwait(false);
                return new WindowsRmmExecutionResult { Message = "Unknown step type: " + step?.type };
            }
            catch (Exception ex)
            {
                return new WindowsRmmExecutionResult { Message = ex.GetType().FullName + ": " + ex.Message };
            }
        }

        /// <summary>
        /// Starts the shell from the system folder. Output is read while the process runs; on
        /// timeout or cancellation the process is killed and the step fails.
        /// </summary>
        private static async Task<WindowsRmmExecutionResult> RunScriptAsync(AutomationStep step, CancellationToken ct)
        {
            string shell = (step.shell ?? string.Empty).Trim().ToLowerInvariant();
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            if (shell == "cmd")
            {
                startInfo.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                startInfo.Arguments = "/c " + step.script;
            }
            else if (shell == "powershell")
            {
                // The script goes in as -EncodedCommand, so it needs no quoting.
                startInfo.FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
                startInfo.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(step.script ?? string.Empty));
            }
            else
            {
                return new WindowsRmmExecutionResult { Message = "Unknown shell: " + step.shell };
            }

            int timeoutSeconds = step.timeoutSeconds > 0 ? step.timeoutSeconds : DefaultTimeoutSeconds;
            using (Process process = new Process { StartInfo = startInfo, EnableRaisingEvents = true })
            {
                TaskCompletionSource<bool> exited = new TaskCompletionSource<bool>();
                process.Exited += (sender, e) => exited.TrySetResult(true);
                process.Start();
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();

                string stopReason = null;
                using (ct.Register(() => exited.TrySetCanceled()))
                {
                    Task first = await Task.WhenAny(exited.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))).ConfigureAwait(false);
                    if (first != exited.Task)
                        stopReason = "Timed out after " + timeoutSeconds.ToString() + "s.";
                    else if (exited.Task.IsCanceled)
                        stopReason = "Cancelled.";
                }

                if (stopReason != null)
                {
                    try { process.Kill(); } catch { }
                    return new WindowsRmmExecutionResult { Message = stopReason };
                }

                process.WaitForExit();
                // A program the script started can keep the output pipes open after the shell
                // ends, so the reads get a bounded wait and keep what they have by then.
                await Task.WhenAny(Task.WhenAll(stdout, stderr), Task.Delay(5000)).ConfigureAwait(false);
                WindowsRmmExecutionResult result = new WindowsRmmExecutionResult
                {
                    ExitCode = process.ExitCode,
                    Success = process.ExitCode == 0,
                    Stdout = stdout.Status == TaskStatus.RanToCompletion ? stdout.Result : string.Empty,
                    Stderr = stderr.Status == TaskStatus.RanToCompletion ? stderr.Result : string.Empty
                };
                result.Message = result.Success ? string.Empty : "Exit code " + process.ExitCode.ToString() + ".";
                return result;
            }
        }

        /// <summary>
        /// A send failure is logged, never thrown.
        /// </summary>
        private async Task SendStatusAsync(string jobId, string status, string message, List<object> steps, CancellationToken ct)
        {
            try
            {
                string json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new { jobId = jobId, status = status, message = message ?? string.Empty, steps = steps });
                await _send("AutomationJobStatus", json, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsAutomationManager.SendStatusAsync", "automation status send failed | jobId=" + jobId + " | status=" + status, ex);
            }
        }

        /// <summary>
        /// Property names are lowercase so JavaScriptSerializer reads exactly the JSON keys above.
        /// </summary>
        private sealed class AutomationJob
        {
            public string jobId { get; set; }
            public AutomationStep[] steps { get; set; }
        }

        private sealed class AutomationStep
        {
            public string type { get; set; }
            public string shell { get; set; }
            public string script { get; set; }
            public int timeoutSeconds { get; set; }
            public string action { get; set; }
        }
    }
}
