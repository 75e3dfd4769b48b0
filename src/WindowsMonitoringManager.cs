/*
 * Applies the broker's MonitoringPolicy: which metrics (cpu, memory, disk) and how often. A
 * background schedule sends a MonitoringReport every interval until a new policy replaces it or
 * the manager is disposed. cpu comes from the Processor performance counter, memory and disk from
 * WMI; a metric that cannot be read is reported with its error instead of a value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClientService
{
    /// <summary>
    /// Payloads, JSON through JavaScriptSerializer:
    /// MonitoringPolicy {"IntervalSeconds":60,"Metrics":["cpu","memory","disk"]}; an interval of 0 or less, or no
    ///                  metrics, stops the reports; an unknown metric rejects the policy and the current one stays
    /// MonitoringReport {"CollectedUtc":"2024-01-01T00:00:00Z","Metrics":[{"Name":"cpu","Instance":"_Total","Value":12.5,"Error":null},
    ///                  {"Name":"memory","Instance":"","Value":43.1,"Error":null},{"Name":"disk","Instance":"C:","Value":71.0,"Error":null}]}
    ///                  Value is percent used (cpu: average over the interval); a metric that fails has Value null and its
    ///                  Error, and a failed disk query gives one row with Instance ""
    /// </summary>
    internal sealed class WindowsMonitoringManager : IDisposable
    {
        private static readonly string[] KnownMetrics = { "cpu", "memory", "disk" };

        private readonly Func<string, string, CancellationToken, Task> _send;
        private readonly object _sync = new object();
        private CancellationTokenSource _scheduleCts;
        private bool _disposed;

        internal WindowsMonitoringManager(Func<string, string, CancellationToken, Task> send)
        {
            _send = send;
        }

        /// <summary>
        /// Completes once the policy is applied; the reports run in the background. Never throws:
        /// a bad payload is logged and leaves the current schedule running.
        /// </summary>
        internal Task HandleMonitoringPolicyAsync(string payload, CancellationToken ct)
        {
            try
            {
                MonitoringPolicy policy = new JavaScriptSerializer().Deserialize<MonitoringPolicy>(payload ?? string.Empty);
                if (policy == null) throw new ArgumentException("empty policy payload");
                List<string> metrics = (policy.Metrics ?? new List<string>())
                    .Select(metric => (metric ?? string.Empty).Trim().ToLowerInvariant())
                    .Distinct()
                    .ToList();
                string unknown = metrics.FirstOrDefault(metric => !KnownMetrics.Contains(metric));
                if (unknown != null) throw new ArgumentException("unknown metric: " + unknown);

                lock (_sync)
                {
                    if (_disposed) return Task.CompletedTask;
                    _scheduleCts?.Cancel();
                    _scheduleCts = null;
                    if (policy.IntervalSeconds <= 0 || metrics.Count == 0)
                    {
                        RemoteViewerLog.Info("WindowsMonitoringManager.HandleMonitoringPolicyAsync", "monitoring stopped by policy");
                        return Task.CompletedTask;
                    }

                    _scheduleCts = new CancellationTokenSource();
                    CancellationToken token = _scheduleCts.Token;
                    TimeSpan interval = TimeSpan.FromSeconds(policy.IntervalSeconds);
                    Task.Run(() => RunScheduleAsync(interval, metrics, token));
                }
                RemoteViewerLog.Info("WindowsMonitoringManager.HandleMonitoringPolicyAsync", "monitoring policy applied | intervalSeconds=" + policy.IntervalSeconds + " | metrics=" + string.Join(",", metrics));
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsMonitoringManager.HandleMonitoringPolicyAsync", "monitoring policy not applied", ex);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The cpu counter is opened once per schedule and read each interval, so each reading is
        /// the average since the previous one. A failed send is logged and the schedule goes on.
        /// </summary>
        private async Task RunScheduleAsync(TimeSpan interval, List<string> metrics, CancellationToken token)
        {
            PerformanceCounter cpu = null;
            string cpuError = null;
            if (metrics.Contains("cpu"))
            {
                try
                {
                    cpu = OpenCpuCounter();
                }
                catch (Exception ex)
                {
                    cpuError = ex.Message;
                    RemoteViewerLog.Error("WindowsMonitoringManager.RunScheduleAsync", "cpu counter not opened", ex);
                }
            }

            try
            {
                while (true)
                {
                    await Task.Delay(interval, token).ConfigureAwait(false);
                    List<MetricRow> rows = new List<MetricRow>();
                    if (metrics.Contains("cpu"))
                    {
                        rows.Add(cpu == null
                            ? new MetricRow { Name = "cpu", Instance = "_Total", Error = cpuError }
                            : ReadMetric("cpu", "_Total", () => Math.Round(cpu.NextValue(), 1)));
                    }
                    if (metrics.Contains("memory"))
                    {
                        rows.Add(ReadMetric("memory", string.Empty, ReadMemoryUsedPercent));
                    }
                    if (metrics.Contains("disk"))
                    {
                        try
                        {
                            rows.AddRange(ReadDiskRows());
                        }
                        catch (Exception ex)
                        {
                            rows.Add(new MetricRow { Name = "disk", Instance = string.Empty, Error = ex.Message });
                        }
                    }

                    string report = new JavaScriptSerializer().Serialize(new
                    {
                        CollectedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                        Metrics = rows
                    });
                    try
                    {
                        await _send("MonitoringReport", report, token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        RemoteViewerLog.Error("WindowsMonitoringManager.RunScheduleAsync", "monitoring report not sent", ex);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Replaced by a new policy or disposed.
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WindowsMonitoringManager.RunScheduleAsync", "monitoring schedule ended", ex);
            }
            finally
            {
                cpu?.Dispose();
            }
        }

        /// <summary>
        /// The first NextValue of a rate counter is always 0, so it is read once here to start the
        /// first interval.
        /// </summary>
        private static PerformanceCounter OpenCpuCounter()
        {
            PerformanceCounter counter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
            try
            {
                counter.NextValue();
                return counter;
            }
            catch
            {
                counter.Dispose();
                throw;
            }
        }

        private static MetricRow ReadMetric(string name, string instance, Func<double> read)
        {
            try
            {
                return new MetricRow { Name = name, Instance = instance, Value = read() };
            }
            catch (Exception ex)
            {
                return new MetricRow { Name = name, Instance = instance, Error = ex.Message };
            }
        }

        private static double ReadMemoryUsedPercent()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject result in results)
                {
                    double total = Convert.ToDouble(result["TotalVisibleMemorySize"]);
                    double free = Convert.ToDouble(result["FreePhysicalMemory"]);
                    return Math.Round((total - free) * 100.0 / total, 1);
                }
            }
            throw new InvalidOperationException("Win32_OperatingSystem returned no row");
        }

        /// <summary>
        /// One row per local fixed disk (DriveType 3).
        /// </summary>
        private static List<MetricRow> ReadDiskRows()
        {
            List<MetricRow> rows = new List<MetricRow>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject result in results)
                {
                    double size = Convert.ToDouble(result["Size"]);
                    double free = Convert.ToDouble(result["FreeSpace"]);
                    rows.Add(new MetricRow
                    {
                        Name = "disk",
                        Instance = result["DeviceID"] as string ?? string.Empty,
                        Value = size > 0 ? Math.Round((size - free) * 100.0 / size, 1) : (double?)null,
                        Error = size > 0 ? null : "size unknown"
                    });
                }
            }
            return rows;
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _scheduleCts?.Cancel();
                _scheduleCts = null;
            }
        }

        private sealed class MonitoringPolicy
        {
            public int IntervalSeconds { get; set; }
            public List<string> Metrics { get; set; }
        }

        private sealed class MetricRow
        {
            public string Name { get; set; }
            public string Instance { get; set; }
            public double? Value { get; set; }
            public string Error { get; set; }
        }
    }
}
