/*
 * Tests of the patch and automation managers built as ClientSockets builds them, on a machine
 * with no cmd.exe and no Windows Update Agent: every job ends in a failed status carrying the
 * reason, never a throw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace ClientService.Tests
{
    /// <summary>
    /// Each test gets a fresh instance, so _packets holds only the current test's packets.
    /// </summary>
    public class PatchAutomationTests
    {
        /// <summary>
        /// Packets in send order; Send locks the list before each add.
        /// </summary>
        private readonly List<KeyValuePair<string, Dictionary<string, object>>> _packets = new List<KeyValuePair<string, Dictionary<string, object>>>();
        private readonly WindowsPatchManager _patchManager;
        private readonly WindowsAutomationManager _automationManager;

        public PatchAutomationTests()
        {
            // The second argument is a callback that always answers false.
            _patchManager = new WindowsPatchManager(Send, () => false);
            // Patch steps of an automation job are handed to the patch manager's
            // RunAutomationAsync with the job's token.
            _automationManager = new WindowsAutomationManager(Send, (action, token) => _patchManager.RunAutomationAsync(action, token));
        }

        /// <summary>
        /// Parses every payload as a JSON object, so a payload in any other shape throws inside the
        /// manager's send.
        /// </summary>
        private Task Send(string command, string payload, CancellationToken token)
        {
            lock (_packets)
                _packets.Add(new KeyValuePair<string, Dictionary<string, object>>(command, new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(payload)));
            return Task.CompletedTask;
        }

        [Fact]
        public async Task AutomationJobStopsAtFailedScriptStepAndReportsReason()
        {
            await _automationManager.HandleAutomationJobAsync(
                "{\"jobId\":\"a1\",\"steps\":[{\"type\":\"script\",\"shell\":\"cmd\",\"script\":\"echo hi\"},{\"type\":\"patch\",\"action\":\"scan\"}]}",
                CancellationToken.None);

            // Exactly two packets: running, then failed. The patch step after the failed script
            // never runs, so it adds no status.
            Assert.Equal(new[] { "running", "failed" }, _packets.Select(p => (string)p.Value["status"]).ToArray());
            Dictionary<string, object> final = _packets[1].Value;
            Assert.Equal("AutomationJobStatus", _packets[1].Key);
            Assert.Equal("a1", final["jobId"]);
            // The message names the zero-based index of the failing step, then the exception text,
            // which starts with its type; here the type is Win32Exception because cmd.exe cannot
            // be started.
            Assert.StartsWith("Step 0 failed: System.ComponentModel.Win32Exception", (string)final["message"]);
            // The steps list holds only the step that was reached.
            Assert.Single((System.Collections.IEnumerable)final["steps"]);
        }

        [Fact]
        public async Task AutomationJobWithBadPayloadReportsFailure()
        {
            await _automationManager.HandleAutomationJobAsync("not json", CancellationToken.None);

            KeyValuePair<string, Dictionary<string, object>> packet = Assert.Single(_packets);
            Assert.Equal("AutomationJobStatus", packet.Key);
            Assert.Equal("failed", packet.Value["status"]);
            // The payload could not be parsed, so no job id is known and the status carries an
            // empty one.
            Assert.Equal("", packet.Value["jobId"]);
            // An unparseable payload surfaces as an ArgumentException from the parser, reported as
            // text in the message instead of thrown.
            Assert.StartsWith("System.ArgumentException", (string)packet.Value["message"]);
        }

        [Fact]
        public async Task PatchJobWithoutUpdateAgentReportsFailure()
        {
            await _patchManager.HandlePatchJobAsync("{\"jobId\":\"p1\",\"action\":\"scan\"}", CancellationToken.None);

            // A patch job reports queued before running, unlike an automation job, and all three
            // packets use PatchJobStatus.
            Assert.Equal(new[] { "queued", "running", "failed" }, _packets.Select(p => (string)p.Value["status"]).ToArray());
            Assert.All(_packets, p => Assert.Equal("PatchJobStatus", p.Key));
            // The message is compared exactly: the exception type, a colon and its message.
            Assert.Equal("System.NotImplementedException: Unmanaged activation is not supported", _packets[2].Value["message"]);
        }
    }
}
