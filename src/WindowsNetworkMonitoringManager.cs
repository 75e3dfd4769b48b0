/*
 * Runs the broker's NetworkMonitorJob: each target is checked by ping or by TCP connect, one
 * NetworkMonitorResult is sent per target, then one NetworkMonitorJobStatus. The ping and TCP
 * checks are also used by WindowsAssetDiscoveryManager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClientService
{
    /// <summary>
    /// Payloads, JSON through JavaScriptSerializer:
    /// NetworkMonitorJob       {"JobId":"j1","Targets":[{"Type":"tcp","Host":"10.0.0.5","Port":443,"TimeoutMs":2000},{"Type":"ping","Host":"10.0.0.1"}]}
    /// NetworkMonitorResult    {"JobId":"j1","Type":"tcp","Host":"10.0.0.5","Port":443,"Success":true,"LatencyMs":3,"Error":null}, one per target
    /// NetworkMonitorJobStatus {"JobId":"j1","Status":"Completed","Error":null}; Status "Failed" with the reason in Error
    /// TimeoutMs of 0 or less means DefaultTimeoutMs.
    /// </summary>
    internal sealed class WindowsNetworkMonitoringManager
    {
        internal const int DefaultTimeoutMs = 2000;

        /// <summary>
        /// Every result and status packet goes out through this delegate with its packet name, JSON
        /// body and the job's token; an exception it throws inside the target loop ends the job
        /// with a Failed status.
        /// </summary>
        private readonly Func<string, string, CancellationToken, Task> _send;

        internal WindowsNetworkMonitoringManager(Func<string, string, CancellationToken, Task> send)
        {
            _send = send;
        }

        /// <summary>
        /// Never throws: a bad payload or a failed send ends in a Failed status, and a failure to
        /// send that status is only logged.
        /// </summary>
        internal async Task HandleNetworkMonitorJobAsync(string payload, CancellationToken ct)
        {
            // Starts empty so that the catch can still send a Failed status when the payload does
            // not parse; that status then carries JobId "".
            string jobId = string.Empty;
            try
            {
                // A null payload is passed as an empty string, and a null result is turned into an
                // exception on the next line, so both reach the catch.
                NetworkMonitorJob job = new JavaScriptSerializer().Deserialize<NetworkMonitorJob>(payload ?? string.Empty);
                if (job == null) throw new ArgumentException("empty job payload");
                jobId = job.JobId ?? string.Empty;
                // jobId is set before this check, so the Failed status for a job with no targets
                // still names the job.
                if (job.Targets == null || job.Targets.Count == 0) throw new ArgumentException("job has no targets");

                RemoteViewerLog.Info("WindowsNetworkMonitoringManager.HandleNetworkMonitorJobAsync", "network monitor job started | jobId=" + jobId + " | targets=" + job.Targets.Count);
                // Targets run one after another, and each result is sent before the next check
                // starts, so results arrive in target order. A failure or cancellation partway
                // through leaves the later targets unchecked.
                foreach (NetworkMonitorTarget target in job.Targets)
                {
                    // Cancellation is checked before each target; the catch then tries to send the
                    // Failed status with this same token.
                    ct.ThrowIfCancellationRequested();
                    // The type is normalised, so " TCP " becomes "tcp". The result reports the
                    // normalised type, while the unknown-type error quotes target.Type as it was
                    // given.
                    string type = (target.Type ?? string.Empty).Trim().ToLowerInvariant();
                    // TimeoutMs missing from the JSON deserializes to 0, so it becomes 2000, as
                    // does -5; 500 stays 500.
                    int timeoutMs = target.TimeoutMs > 0 ? target.TimeoutMs : DefaultTimeoutMs;
                    (bool Success, long LatencyMs, string Error) check;
                    // Only the TCP check takes ct. A ping already in flight is bounded only by
                    // timeoutMs.
                    if (type == "tcp") check = await CheckTcpAsync(target.Host, target.Port, timeoutMs, ct).ConfigureAwait(false);
                    else if (type == "ping") check = await CheckPingAsync(target.Host, timeoutMs).ConfigureAwait(false);
                    else check = (false, 0, "unknown target type: " + target.Type);

                    // Host and Port echo the target as given; for a ping target Port is whatever
                    // the JSON held, or 0 if it was absent.
                    string result = new JavaScriptSerializer().Serialize(new
                    {
                        JobId = jobId,
                        Type = type,
                        Host = target.Host,
                        Port = target.Port,
                        Success = check.Success,
                        LatencyMs = check.LatencyMs,
                        Error = check.Error
                    });
                    await _send("NetworkMonitorResult", result, ct).ConfigureAwait(false);
                }

                // A null error gives Status "Completed" even when every target failed; per-target
                // failure is reported only in each result's Success.
                await SendStatusAsync(jobId, null, ct).ConfigureAwait(false);
                RemoteViewerLog.Info("WindowsNetworkMonitoringManager.HandleNetworkMonitorJobAsync", "network monitor job completed | jobId=" + jobId);
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsNetworkMonitoringManager.HandleNetworkMonitorJobAsync", "network monitor job failed | jobId=" + jobId, ex);
                // The inner try keeps the method from throwing when sending the Failed status also
                // fails.
                try
                {
                    await SendStatusAsync(jobId, ex.Message, ct).ConfigureAwait(false);
                }
                catch (Exception sendEx)
                {
                    RemoteViewerLog.Error("WindowsNetworkMonitoringManager.HandleNetworkMonitorJobAsync", "failed status not sent | jobId=" + jobId, sendEx);
                }
            }
        }

        private Task SendStatusAsync(string jobId, string error, CancellationToken ct)
        {
            string status = new JavaScriptSerializer().Serialize(new
            {
                JobId = jobId,
                Status = error == null ? "Completed" : "Failed",
                Error = error
            });
            return _send("NetworkMonitorJobStatus", status, ct);
        }

        /// <summary>
        /// Connects and closes at once. A connect still pending after timeoutMs is abandoned by
        /// closing the client. Never throws except for cancellation through ct.
        /// </summary>
        internal static async Task<(bool Success, long LatencyMs, string Error)> CheckTcpAsync(string host, int port, int timeoutMs, CancellationToken ct)
        {
            // The watch starts before the client exists. For a host name, LatencyMs also includes
            // the name resolution done by ConnectAsync.
            Stopwatch watch = Stopwatch.StartNew();
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    Task connect = client.ConnectAsync(host, port);
                    // The first task to finish wins. With timeoutMs 2000 and a connect that takes
                    // 3 ms, connect wins and LatencyMs is 3. A cancelled ct completes the delay
                    // task, and the next line turns that into an exception.
                    Task done = await Task.WhenAny(connect, Task.Delay(timeoutMs, ct)).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    // On timeout, leaving the using block disposes the client, and that abandons
                    // the pending connect; LatencyMs is then about timeoutMs.
                    if (done != connect) return (false, watch.ElapsedMilliseconds, "timed out after " + timeoutMs + " ms");
                    // Awaiting the finished connect rethrows its failure, such as a refused
                    // connection or an unknown host, which the catch turns into a failed result
                    // carrying the message.
                    await connect.ConfigureAwait(false);
                    return (true, watch.ElapsedMilliseconds, null);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown rather than reported, so the job loop stops instead
                    // of recording a failed target.
                    throw;
                }
                catch (Exception ex)
                {
                    return (false, watch.ElapsedMilliseconds, ex.Message);
                }
            }
        }

        /// <summary>
        /// One echo request. A reply other than Success reports its IPStatus as the error. Never
        /// throws.
        /// </summary>
        internal static async Task<(bool Success, long LatencyMs, string Error)> CheckPingAsync(string host, int timeoutMs)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = await ping.SendPingAsync(host, timeoutMs).ConfigureAwait(false);
                    // RoundtripTime is used only on Success; every other status reports a latency
                    // of 0.
                    if (reply.Status == IPStatus.Success) return (true, reply.RoundtripTime, null);
                    return (false, 0, reply.Status.ToString());
                }
            }
            catch (Exception ex)
            {
                // SendPingAsync wraps failures such as name resolution in a PingException, and its
                // inner exception carries the more specific message.
                return (false, 0, (ex.InnerException ?? ex).Message);
            }
        }

        private sealed class NetworkMonitorJob
        {
            public string JobId { get; set; }
            public List<NetworkMonitorTarget> Targets { get; set; }
        }

        /// <summary>
        /// JavaScriptSerializer fills these properties by name from the target JSON; an absent Port
        /// or TimeoutMs stays 0.
        /// </summary>
        private sealed class NetworkMonitorTarget
        {
            public string Type { get; set; }
            public string Host { get; set; }
            public int Port { get; set; }
            public int TimeoutMs { get; set; }
        }
    }
}
