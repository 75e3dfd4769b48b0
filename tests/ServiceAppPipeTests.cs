/*
 * Tests of the App pipe jobs as the service runs them: a Service made by its constructor,
 * ProcessAppPipeCommandAsync called as the pipe handler calls it (and screen signals routed to the
 * App as the screen host), replies read by a listener on the App's pipe, and the portal client
 * pointed at the in-process portal stand-in through the PortalUrl setting, built the way OnStart
 * builds it. The RemoteViewer registry key is saved before each test and put back after it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PortalStub;
using RemoteViewerService;
using Xunit;

namespace ClientService.Tests
{
    // Shares the PortalUrl collection with the other tests that set that value.
    [Collection("PortalUrl")]
    public class ServiceAppPipeTests : IDisposable
    {
        /// <summary>
        /// Registry key under HKLM that the service reads its settings from; it is shared with the
        /// other tests in this collection.
        /// </summary>
        private const string KeyPath = @"SOFTWARE\RemoteViewer";
        /// <summary>
        /// U+001F separates the fields of pipe commands and replies.
        /// </summary>
        private const string Sep = "\u001F";

        /// <summary>
        /// Each value is kept with its registry kind, so Dispose writes it back with the same type.
        /// </summary>
        private readonly Dictionary<string, Tuple<object, RegistryValueKind>> _savedValues = new Dictionary<string, Tuple<object, RegistryValueKind>>();
        private readonly RemoteViewerLogLevel _savedLevel;
        private readonly PortalStubServer _portal = new PortalStubServer();
        private readonly AppPipeListener _app = new AppPipeListener("RemoteViewer.App");
        private readonly Service _service;

        public ServiceAppPipeTests()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                // The first loop finishes reading before any value is deleted. GetValueNames
                // returns an array, so deleting in the second loop does not disturb it.
                foreach (string name in key.GetValueNames())
                    _savedValues[name] = Tuple.Create(key.GetValue(name), key.GetValueKind(name));
                foreach (string name in key.GetValueNames())
                    key.DeleteValue(name, false);
                // After the wipe, the key holds only the portal address and a fixed client id, so
                // every test starts from the same settings.
                key.SetValue("PortalUrl", _portal.BaseUrl);
                key.SetValue("ClientId", "100200300");
            }

            // The level in force is recovered by parsing its name back into the enum, so Dispose
            // can restore it.
            _savedLevel = (RemoteViewerLogLevel)Enum.Parse(typeof(RemoteViewerLogLevel), RemoteViewerLog.CurrentLevelName);
            // Info gives each test a known starting level; the log level tests change it.
            RemoteViewerLog.SetLevel(RemoteViewerLogLevel.Info);
            _portal.Start();
            _app.Start();

            _service = new Service();
            // Replaces the WebAPI the constructor created with one aimed at a reserved example
            // host.
            _service._webLogin = new WebAPI("https://www.portal.example/customer-portal/", "");
        }

        public void Dispose()
        {
            // The listener and the portal server are stopped and the service disposed before the
            // log level and registry are restored.
            _app.Dispose();
            _portal.Dispose();
            _service.Dispose();
            RemoteViewerLog.SetLevel(_savedLevel);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                // Everything the test wrote under the key is removed first, then only the saved
                // values are put back.
                foreach (string name in key.GetValueNames())
                    key.DeleteValue(name, false);
                foreach (KeyValuePair<string, Tuple<object, RegistryValueKind>> value in _savedValues)
                    key.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
            }
        }

        /// <summary>
        /// Runs the command the way the pipe handler does, with a null first argument and a
        /// 20-second cancellation. It then takes the next App line with the reply prefix, waiting
        /// up to 10 seconds. A reply that arrived before WaitFor is still queued, so none is
        /// missed.
        /// </summary>
        private async Task<string> AskAsync(string command, string replyPrefix)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                await _service.ProcessAppPipeCommandAsync(null, command, cts.Token);
            }

            return _app.WaitFor(replyPrefix);
        }

        /// <summary>
        /// Hands one broker packet to the receive loop of a ClientSockets (made without its
        /// constructor, which needs the CNG device key) that belongs to the test's service.
        /// </summary>
        private Task BrokerSendsAsync(string command, string payload)
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            // An existing ClientSockets is reused, so a second broker packet, such as
            // SupportCodeConsumed after SupportCode, reaches the same object and state.
            ClientSockets sockets = (ClientSockets)typeof(Service).GetField("_clientSockets", Private).GetValue(_service);
            if (sockets == null)
            {
                // Built without its constructor and linked both ways with the service. ClientId is
                // set because no registration runs to set it.
                sockets = (ClientSockets)FormatterServices.GetUninitializedObject(typeof(ClientSockets));
                typeof(ClientSockets).GetField("_service", Private).SetValue(sockets, _service);
                typeof(Service).GetField("_clientSockets", Private).SetValue(_service, sockets);
                sockets.ClientId = "100200300";
            }

            // The same framing as the broker tests: command|broker|base64 payload behind a 4-byte
            // length.
            byte[] body = Encoding.UTF8.GetBytes(command + "|broker|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)));
            MemoryStream frame = new MemoryStream();
            frame.Write(BitConverter.GetBytes(body.Length), 0, 4);
            frame.Write(body, 0, body.Length);
            // Rewinds after writing, so the loop reads from the first byte.
            frame.Position = 0;
            Task receiver = (Task)typeof(ClientSockets).GetMethod("ReceiveMessagesAsync", Private)
                .Invoke(sockets, new object[] { frame, false, CancellationToken.None, null });
            // The stream ends after one frame, so the loop faults. WhenAny waits at most 5 seconds
            // and hides that fault.
            return Task.WhenAny(receiver, Task.Delay(5000));
        }

        private void SignIn()
        {
            // Writes the portal's test user straight into the saved profile, so portal requests
            // run with those credentials without a Login round trip.
            ProfileReg.SaveUserProfile(new ProfileReg.UserProfile
            {
                Firstname = _portal.Firstname,
                Surname = _portal.Surname,
                Email = _portal.Email,
                Password = _portal.Password,
                Company = _portal.Company,
                Company_Guid = _portal.CompanyGuid
            });
        }

        [Fact]
        public async Task GetLogLevelAnswersTheLevelInForce()
        {
            // Set directly, so the reply must report the level in force and not one read from
            // settings.
            RemoteViewerLog.SetLevel(RemoteViewerLogLevel.Error);

            Assert.Equal("LogLevel" + Sep + "Error", await AskAsync("GetLogLevel", "LogLevel"));
        }

        [Fact]
        public async Task SetLogLevelSavesAppliesAndConfirms()
        {
            // Lowercase "error" is accepted, and the reply spells the level by its enum name.
            Assert.Equal("LogLevel" + Sep + "Error", await AskAsync("SetLogLevel" + Sep + "error", "LogLevel"));

            Assert.Equal("Error", RemoteViewerLog.CurrentLevelName);
            // The level is both applied to the log and saved to the registry.
            Assert.Equal(RemoteViewerLogLevel.Error, ProfileReg.ReadLogLevel());
        }

        [Fact]
        public async Task GetClientCredentialsAnswersTheSavedClientIdWithoutSupportCode()
        {
            string reply = await AskAsync("GetClientCredentials", "Register");

            // Two separators in a row mean an empty support code field after the client id.
            Assert.StartsWith("Register" + Sep + "100200300" + Sep + Sep, reply);
        }

        [Fact]
        public async Task PasswordLoginWithoutTwoFactorSavesTheProfileAndReportsSuccess()
        {
            // TwoFactorEnabled must default to true, because the next test expects a code request
            // without setting it.
            _portal.TwoFactorEnabled = false;

            string reply = await AskAsync("Login" + Sep + _portal.Email + Sep + _portal.Password, "Login");

            Assert.Equal("Login" + Sep + "UserLogin" + Sep + "Success" + Sep + "Tess" + Sep + "Tech" + Sep + _portal.Email, reply);
            ProfileReg.UserProfile profile = ProfileReg.ReadUserProfile();
            Assert.Equal(_portal.CompanyGuid, profile.Company_Guid);
            Assert.True(_portal.IsSessionActive(profile.SessionToken));
        }

        [Fact]
        public async Task PasswordLoginWithTwoFactorAsksForTheCodeThenCompletes()
        {
            string reply = await AskAsync("Login" + Sep + _portal.Email + Sep + _portal.Password, "Login");
            Assert.Equal("Login" + Sep + "UserLogin" + Sep + "TwoFactorRequired" + Sep + "300", reply);
            // Until the code is verified, nothing is saved and the profile's email stays empty.
            Assert.Equal(string.Empty, ProfileReg.ReadUserProfile().Email);

            // The code request carries only the code, so the service must keep the pending login
            // between the two commands.
            reply = await AskAsync("LoginTwoFactor" + Sep + _portal.TwoFactorCode, "Login");

            Assert.StartsWith("Login" + Sep + "UserLogin" + Sep + "Success" + Sep, reply);
            Assert.True(_portal.IsSessionActive(ProfileReg.ReadUserProfile().SessionToken));
        }

        [Fact]
        public async Task PasswordLoginWithWrongPasswordReportsInvalidCredentials()
        {
            string reply = await AskAsync("Login" + Sep + _portal.Email + Sep + "wrong", "Login");

            Assert.StartsWith("Login" + Sep + "UserLogin" + Sep + "Error" + Sep, reply);
            // A wrong password ends with the invalid_credentials code, and the profile is left
            // unsaved.
            Assert.EndsWith(Sep + "invalid_credentials", reply);
            Assert.Equal(string.Empty, ProfileReg.ReadUserProfile().Email);
        }

        [Fact]
        public async Task LoginWithEmptyEmailIsRefusedBeforeThePortal()
        {
            // With the portal unavailable, a reply can only come from the service's own check of
            // the input.
            _portal.Unavailable = true;

            string reply = await AskAsync("Login" + Sep + Sep + _portal.Password, "Login");

            Assert.Equal("Login" + Sep + "UserLogin" + Sep + "Error" + Sep + "Enter your email address and password." + Sep + "0" + Sep + "invalid_credentials", reply);
        }

        [Fact]
        public async Task LogoutRevokesTheSessionAndClearsTheProfile()
        {
            _portal.TwoFactorEnabled = false;
            await AskAsync("Login" + Sep + _portal.Email + Sep + _portal.Password, "Login");
            string token = ProfileReg.ReadUserProfile().SessionToken;
            Assert.True(_portal.IsSessionActive(token));

            // Logout must revoke the token on the portal, clear the profile and keep the device's
            // ClientId.
            Assert.Equal("Logout" + Sep + "Success", await AskAsync("Logout", "Logout"));

            Assert.False(_portal.IsSessionActive(token));
            Assert.Equal(string.Empty, ProfileReg.ReadUserProfile().Email);
            Assert.Equal("100200300", ProfileReg.ReadClientCredentials().ClientId);
        }

        [Fact]
        public async Task LocalDeviceNicknameIsReadFromThePortal()
        {
            SignIn();

            // The nickname comes from the portal server's device record, read with the signed-in
            // profile.
            Assert.Equal("LocalDeviceNickname" + Sep + "Front desk", await AskAsync("GetLocalDeviceNickname", "LocalDeviceNickname"));
        }

        [Fact]
        public async Task LocalDeviceNicknameIsSavedToThePortal()
        {
            SignIn();

            Assert.Equal("LocalDeviceNickname" + Sep + "Reception", await AskAsync("SetLocalDeviceNickname" + Sep + "Reception", "LocalDeviceNickname"));

            // The new nickname must be written to the portal server's first device.
            Assert.Equal("Reception", _portal.Devices[0].Nickname);
        }

        [Fact]
        public async Task DeviceListMergesBrokerAndPortalRows()
        {
            SignIn();
            // The broker row is cached first, so the merge can show it as online.
            await BrokerSendsAsync("CompanyDeviceList", "[{\"ClientId\":\"100200302\",\"MachineName\":\"FRONT-DESK\"}]");

            // The first request starts the portal fetch in the background; the rows reach a
            // later request.
            string reply = await AskAsync("GetDeviceList", "ShowDevices");
            // Retries up to 25 times at 200 ms, about 5 seconds plus request time, until the
            // portal row appears.
            for (int attempt = 0; attempt < 25 && reply.IndexOf("LAB-07", StringComparison.Ordinal) < 0; attempt++)
            {
                await Task.Delay(200);
                reply = await AskAsync("GetDeviceList", "ShowDevices");
            }

            // This machine (100200300) is left out; the portal row LAB-07 is listed offline and
            // the broker's live row FRONT-DESK online.
            string[][] rows = reply.Substring(("ShowDevices" + Sep).Length).Split('\u001E').Select(row => row.Split('\u001D')).ToArray();
            // After the reply prefix, rows are split on U+001E and fields on U+001D. Field 1 is
            // the client id, field 2 the name and field 3 the online flag.
            Assert.DoesNotContain(rows, fields => fields[1] == "100200300");
            string[] lab = Assert.Single(rows, fields => fields[1] == "100200301");
            Assert.Equal("LAB-07", lab[2]);
            Assert.Equal("0", lab[3]);
            string[] live = Assert.Single(rows, fields => fields[1] == "100200302");
            Assert.Equal("FRONT-DESK", live[2]);
            Assert.Equal("1", live[3]);
        }

        [Fact]
        public async Task DeviceAccessGrantIsIssuedByThePortalForTheRequestedDevice()
        {
            SignIn();

            // The request id req-1 is sent after the client id and must come back as the last
            // field.
            string reply = await AskAsync("GetDeviceAccessGrant" + Sep + "100200301" + Sep + "req-1", "DeviceAccessGrant");

            string[] fields = reply.Split('\u001F');
            Assert.Equal("DeviceAccessGrant", fields[0]);
            Assert.Equal("100200301", fields[1]);
            // Field 2 is the grant, which the portal server can map back to the client id it was
            // issued for.
            Assert.Equal("100200301", _portal.GrantedClientId(fields[2]));
            Assert.Equal("req-1", fields[fields.Length - 1]);
        }

        [Fact]
        public async Task WakeDeviceAsksThePortalToWakeTheRequestedDevice()
        {
            SignIn();

            // WakeDevice takes the request id, then the client id; the reply echoes both around
            // the status fields.
            string reply = await AskAsync("WakeDevice" + Sep + "req-2" + Sep + "100200300", "WakeDeviceResult");

            Assert.Equal("WakeDeviceResult" + Sep + "req-2" + Sep + "1" + Sep + "sent" + Sep + "Magic packet sent." + Sep + "100200300", reply);
            // Exactly one wake request reached the portal server, for the requested device.
            Assert.Equal(new List<string> { "100200300" }, _portal.WakeRequests);
        }

        [Fact]
        public async Task SupportCodeFromTheBrokerReachesTheAppUntilConsumed()
        {
            // The payload is the code, then an ISO round-trip expiry ten minutes ahead. The
            // service pushes a Register line to the App unasked, and WaitFor reads it before
            // AskAsync asks again.
            await BrokerSendsAsync("SupportCode", "482913" + Sep + DateTime.UtcNow.AddMinutes(10).ToString("O"));
            Assert.StartsWith("Register" + Sep + "100200300" + Sep + "482913" + Sep, _app.WaitFor("Register"));
            Assert.StartsWith("Register" + Sep + "100200300" + Sep + "482913" + Sep, await AskAsync("GetClientCredentials", "Register"));

            // An empty payload still makes a valid frame, because base64 of nothing is empty.
            await BrokerSendsAsync("SupportCodeConsumed", string.Empty);
            Assert.StartsWith("Register" + Sep + "100200300" + Sep + Sep, _app.WaitFor("Register"));
            Assert.StartsWith("Register" + Sep + "100200300" + Sep + Sep, await AskAsync("GetClientCredentials", "Register"));
        }

        [Fact]
        public async Task ReceiverCapabilitiesWaitForTheStartStillBeingSentToTheirViewer()
        {
            // The viewer is registered and its StartScreens send is queued on the ordered screen
            // route, but held on sendStart.
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            string payload = "{\"video\":[\"H264\"]}";
            // A queued StartScreens has pinned viewer T1 to the App and is still sending its start.
            typeof(Service).GetMethod("RegisterActiveScreenViewer", Private).Invoke(_service, new object[] { "T1", false });
            TaskCompletionSource<bool> sendStart = new TaskCompletionSource<bool>();
            Func<Task> start = async () =>
            {
                await sendStart.Task;
                await _service.SendPipeCommandToAppAsync("Screens" + Sep + "T1" + Sep + "StartScreens", CancellationToken.None);
                typeof(Service).GetMethod("MarkActiveScreenViewerStarted", Private).Invoke(_service, new object[] { "T1", false, string.Empty, DateTime.UtcNow });
            };
            // Queues the held start, so any later route for T1 must wait behind it.
            typeof(Service).GetMethod("EnqueueOrderedScreenRouteAsync", Private).Invoke(_service, new object[] { start });

            Task route = _service.RouteWebRtcSignalAsync("T1", new[] { "T1", "ReceiverCapabilities", payload }, CancellationToken.None);

            // WhenAny returning the delay shows the capabilities route is still waiting after 1
            // second.
            Assert.NotSame(route, await Task.WhenAny(route, Task.Delay(1000)));
            sendStart.SetResult(true);
            await route;
            // WaitFor discards lines that don't match its prefix. If WebRTC had arrived first,
            // this call would drop it and the next WaitFor would time out, so these two lines also
            // check the order.
            Assert.Equal("Screens" + Sep + "T1" + Sep + "StartScreens", _app.WaitFor("Screens"));
            Assert.Equal("WebRTC" + Sep + "T1" + Sep + "ReceiverCapabilities" + Sep + payload, _app.WaitFor("WebRTC"));
        }

        /// <summary>
        /// Accepts the service's connections on one pipe name; each carries one UTF-16LE line.
        /// </summary>
        private sealed class AppPipeListener : IDisposable
        {
            private readonly string _pipeName;
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();
            /// <summary>
            /// Complete lines read from the App pipe, taken in arrival order by WaitFor.
            /// </summary>
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
            /// <summary>
            /// The instance waiting for a connection, so Dispose can close it.
            /// </summary>
            private NamedPipeServerStream _current;
            private Task _loop = Task.CompletedTask;

            public AppPipeListener(string pipeName)
            {
                _pipeName = pipeName;
            }

            public void Start()
            {
                // Runs the accept loop on the thread pool; _loop stays a completed task if Start
                // is never called.
                _loop = Task.Run(LoopAsync);
            }

            /// <summary>The next line starting with prefix; earlier other lines are skipped.</summary>
            public string WaitFor(string prefix)
            {
                // One 10-second deadline covers every line skipped, not each one separately.
                DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                string line;
                // The remaining time is clamped to zero. TryTake returns false once the deadline
                // passes with no line, which ends the loop and throws.
                while (_lines.TryTake(out line, (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds)))
                {
                    if (line.StartsWith(prefix, StringComparison.Ordinal))
                        return line;
                }

                throw new TimeoutException("no App pipe line starting with " + prefix);
            }

            private async Task LoopAsync()
            {
                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        // A new inbound server instance for each connection.
                        // MaxAllowedServerInstances lets this one listen while earlier ones are
                        // still being read.
                        NamedPipeServerStream pipe = new NamedPipeServerStream(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        _current = pipe;
                        // Cancelling the token ends the wait with an exception, which the catch
                        // turns into a return.
                        await pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                        // Read beside the loop, so the next connection finds a listening instance.
                        _ = Task.Run(async () =>
                        {
                            // Encoding.Unicode reads UTF-16LE. Disposing the reader closes this
                            // pipe instance after its single line.
                            using (StreamReader reader = new StreamReader(pipe, Encoding.Unicode))
                            {
                                string line = await reader.ReadLineAsync().ConfigureAwait(false);
                                if (line != null)
                                    _lines.Add(line);
                            }
                        });
                    }
                    catch (Exception)
                    {
                        // Other failures are ignored, and the loop creates a fresh instance.
                        if (_cts.IsCancellationRequested)
                            return;
                    }
                }
            }

            public void Dispose()
            {
                // The cancellation stops the loop, and disposing the waiting instance unblocks it.
                // The wait gives the loop up to 2 seconds to end.
                _cts.Cancel();
                try { _current?.Dispose(); } catch { }
                _loop.Wait(2000);
            }
        }
    }
}
