/*
 * Tests of the asset discovery, monitoring and network monitoring managers as ClientSockets builds
 * them, with a send delegate that records the packets; loopback only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace ClientService.Tests
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so every test starts with an empty
    /// _sent and sees only the packets its own manager sent through Record.
    /// </summary>
    public class AssetAndMonitoringManagerTests
    {
        /// <summary>
        /// One entry per packet in send order: the command and its JSON payload parsed into a
        /// dictionary. Record and Sent both lock the list, because the monitoring test polls it
        /// while the manager may still be sending.
        /// </summary>
        private readonly List<(string Command, Dictionary<string, object> Payload)> _sent = new List<(string, Dictionary<string, object>)>();

        /// <summary>
        /// Matches the managers' send delegate (command, payload, token) and completes at once. A
        /// payload that is not a JSON object makes the deserializer throw here, inside the
        /// manager's send.
        /// </summary>
        private Task Record(string command, string payload, CancellationToken ct)
        {
            lock (_sent) _sent.Add((command, new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(payload)));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a new list in send order, so callers can index and enumerate it after the lock
        /// is released.
        /// </summary>
        private List<Dictionary<string, object>> Sent(string command)
        {
            lock (_sent) return _sent.Where(p => p.Command == command).Select(p => p.Payload).ToList();
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port. The listener is stopped before
        /// the port is returned, so a connect to it should be refused unless something else takes
        /// the port in between.
        /// </summary>
        private static int RefusedLoopbackPort()
        {
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            return port;
        }

        [Fact]
        public async Task NetworkMonitorJobReportsReachableAndRefusedTcpTargets()
        {
            // The listener is started but never accepts. A TCP connect still succeeds because the
            // OS completes the handshake into the listen backlog.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int open = ((IPEndPoint)listener.LocalEndpoint).Port;
                int refused = RefusedLoopbackPort();
                var manager = new WindowsNetworkMonitoringManager(Record);

                await manager.HandleNetworkMonitorJobAsync(
                    "{\"JobId\":\"n1\",\"Targets\":[{\"Type\":\"tcp\",\"Host\":\"127.0.0.1\",\"Port\":" + open + ",\"TimeoutMs\":2000}," +
                    "{\"Type\":\"tcp\",\"Host\":\"127.0.0.1\",\"Port\":" + refused + ",\"TimeoutMs\":2000}]}",
                    CancellationToken.None);

                // Results are expected in target order: index 0 is the listening port and index 1
                // is the refused one.
                List<Dictionary<string, object>> results = Sent("NetworkMonitorResult");
                Assert.Equal(2, results.Count);
                Assert.True((bool)results[0]["Success"]);
                // Indexing throws if the key is absent, so a successful result must carry Error
                // explicitly as null, not leave it out.
                Assert.Null(results[0]["Error"]);
                Assert.False((bool)results[1]["Success"]);
                Assert.False(string.IsNullOrEmpty((string)results[1]["Error"]));
                // Single requires exactly one job status packet, sent after both target results.
                Assert.Equal("Completed", Sent("NetworkMonitorJobStatus").Single()["Status"]);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task AssetDiscoveryJobOverLoopbackReportsItReachableWithItsOpenPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int open = ((IPEndPoint)listener.LocalEndpoint).Port;
                int refused = RefusedLoopbackPort();
                var manager = new WindowsAssetDiscoveryManager(Record);

                // One address and two ports: the refused port must be left out of OpenPorts while
                // the address still counts as reachable.
                await manager.HandleAssetDiscoveryJobAsync(
                    "{\"JobId\":\"a1\",\"Addresses\":[\"127.0.0.1\"],\"Ports\":[" + open + "," + refused + "],\"TimeoutMs\":1000}",
                    CancellationToken.None);

                Dictionary<string, object> result = Sent("AssetDiscoveryResult").Single();
                Assert.Equal("127.0.0.1", result["Address"]);
                Assert.True((bool)result["Reachable"]);
                // JavaScriptSerializer turns a JSON array into an ArrayList of boxed ints, so it
                // is compared as an object array holding just the open port.
                Assert.Equal(new object[] { open }, ((ArrayList)result["OpenPorts"]).ToArray());
                Assert.Equal("Completed", Sent("AssetDiscoveryJobStatus").Single()["Status"]);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task MonitoringPolicyLeadsToReportWithEachMetricValuedOrFailed()
        {
            // The using block disposes the manager when the test ends, whether or not the
            // assertions pass.
            using (var manager = new WindowsMonitoringManager(Record))
            {
                await manager.HandleMonitoringPolicyAsync("{\"IntervalSeconds\":1,\"Metrics\":[\"cpu\",\"memory\",\"disk\"]}", CancellationToken.None);
                // With a 1-second interval, this polls at most 100 times at 100 ms, about 10
                // seconds, for the first report. After that, First() throws if nothing arrived.
                for (int i = 0; i < 100 && Sent("MonitoringReport").Count == 0; i++) await Task.Delay(100);

                ArrayList rows = (ArrayList)Sent("MonitoringReport").First()["Metrics"];
                foreach (string metric in new[] { "cpu", "memory", "disk" })
                {
                    // The != between the two null checks is an exclusive or: each metric row must
                    // carry exactly one of Value or Error, never both and never neither.
                    Assert.Contains(rows.Cast<Dictionary<string, object>>(), row =>
                        (string)row["Name"] == metric && (row["Value"] != null) != (row["Error"] != null));
                }
            }
        }
    }
}
