/*
 * Tests of the broker receive loop on a stream of frames written as SendPacketAsync writes them,
 * run on a ClientSockets made without its constructor (which needs the CNG device key): the
 * dispatch, one bad packet not ending the loop, the registration source at stream end, the
 * broker's retry delay reaching the connect loop's parser, the device-list swap, and the command
 * line's per-technician working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ClientService.Tests
{
    // The broker device cache is process-wide; the App device-list test reads it too.
    [Collection("PortalUrl")]
    public class BrokerConnectionTests
    {
        /// <summary>
        /// Static is included so the same flags also find the static
        /// TryParseServerRequestedRetrySeconds.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// GetUninitializedObject runs no constructor and no field initializers, so every field is
        /// null or zero. Tests that need a field, such as _cmdSessionLock, set it themselves
        /// through reflection.
        /// </summary>
        private static ClientSockets NewSockets()
        {
            return (ClientSockets)FormatterServices.GetUninitializedObject(typeof(ClientSockets));
        }

        /// <summary>
        /// Arguments come in pairs of command and payload. A null payload writes the bare command
        /// with no separators. Otherwise the body is command|broker|base64 of the UTF-8 payload,
        /// prefixed by its length as a 4-byte int in machine byte order. For example, "Pong","x"
        /// gives the body "Pong|broker|eA==" of 16 bytes.
        /// </summary>
        private static byte[] Frames(params string[] commandAndPayload)
        {
            MemoryStream buffer = new MemoryStream();
            // Steps by two; an odd-length argument list would read past the end on its last pair.
            for (int i = 0; i < commandAndPayload.Length; i += 2)
            {
                string body = commandAndPayload[i + 1] == null
                    ? commandAndPayload[i]
                    : commandAndPayload[i] + "|broker|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(commandAndPayload[i + 1]));
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                buffer.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                buffer.Write(bytes, 0, bytes.Length);
            }

            return buffer.ToArray();
        }

        /// <summary>
        /// Calls the private receive loop by reflection on a stream that ends after the last frame.
        /// An exception the method throws before returning its task would arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static Task Receive(ClientSockets sockets, byte[] frames, TaskCompletionSource<bool> registration)
        {
            return (Task)typeof(ClientSockets).GetMethod("ReceiveMessagesAsync", Private)
                .Invoke(sockets, new object[] { new MemoryStream(frames), false, CancellationToken.None, registration });
        }

        /// <summary>
        /// Bounds each wait at 5 seconds and never throws, because WhenAny completes with the
        /// finished task instead of rethrowing its fault.
        /// </summary>
        private static Task Wait(Task task)
        {
            return Task.WhenAny(task, Task.Delay(5000));
        }

        [Fact]
        public async Task ReaderSkipsABadPacketAndCompletesRegistrationOnDeviceAuthenticated()
        {
            ClientSockets sockets = NewSockets();
            var registration = new TaskCompletionSource<bool>();
            string expires = DateTime.UtcNow.AddHours(1).ToString("O");

            // The first frame has no separators, making it the bad packet. The second packet's
            // payload is the client id, the token and an ISO round-trip expiry, separated by
            // U+001F.
            Task receiver = Receive(sockets, Frames(
                "no fields here", null,
                "DeviceAuthenticated", "client-7\u001Ftoken-1\u001F" + expires), registration);
            await Wait(receiver);

            // The fault comes from reaching the end of the stream. Registration still completing
            // shows the loop survived the bad first packet.
            Assert.True(receiver.IsFaulted);
            Assert.IsType<IOException>(receiver.Exception.GetBaseException());
            Assert.True(await registration.Task);
            Assert.Equal("client-7", sockets.ClientId);
            // A nonzero timestamp shows that receiving the control packet recorded the time.
            Assert.True((long)typeof(ClientSockets).GetField("_lastControlReceiveTimestamp", Private).GetValue(sockets) > 0);
        }

        [Fact]
        public async Task StreamEndFaultsAnOpenRegistration()
        {
            var registration = new TaskCompletionSource<bool>();

            // Pong does not complete the registration, so at stream end the loop faults the
            // still-open source with an IOException.
            await Wait(Receive(NewSockets(), Frames("Pong", "x"), registration));

            Assert.True(registration.Task.IsFaulted);
            Assert.IsType<IOException>(registration.Task.Exception.GetBaseException());
        }

        [Fact]
        public async Task RegisterErrorDelayReachesTheRetryParser()
        {
            ClientSockets sockets = NewSockets();
            var registration = new TaskCompletionSource<bool>();
            Task receiver = Receive(sockets, Frames("RegisterError", "Too many attempts; try again in 42 seconds."), registration);

            // WaitForControlRegistrationAsync is given the receiver and the registration task. The
            // broker's RegisterError message must surface as the exception this wait throws.
            Task wait = (Task)typeof(ClientSockets).GetMethod("WaitForControlRegistrationAsync", Private)
                .Invoke(sockets, new object[] { receiver, registration.Task, CancellationToken.None });
            Exception error = await Record.ExceptionAsync(() => wait);

            // The second slot receives the out parameter: Invoke writes the parsed seconds back
            // into args[1].
            object[] args = { error, 0 };
            Assert.True((bool)typeof(ClientSockets).GetMethod("TryParseServerRequestedRetrySeconds", Private).Invoke(null, args));
            Assert.Equal(42, (int)args[1]);
        }

        [Fact]
        public async Task DeviceListPresenceAndWakeStatusFillTheBrokerCaches()
        {
            DateTime cachedUtc;
            // The cache is static and shared with other tests, so its earlier contents are not
            // assumed. Only the count of the returned list is kept.
            List<ClientSockets.BrokerDeviceRow> before = ClientSockets.GetCachedBrokerDeviceList(out cachedUtc);
            int beforeCount = before.Count;

            // A null registration source is passed because these packets take no part in
            // registering.
            await Wait(Receive(NewSockets(), Frames(
                "CompanyDeviceList", "[{\"ClientId\":\"a\",\"MachineName\":\"PC-A\"},{\"ClientId\":\"b\"}]"), null));
            List<ClientSockets.BrokerDeviceRow> listed = ClientSockets.GetCachedBrokerDeviceList(out cachedUtc);

            // The presence payload is the state, then U+001F, then the device row as JSON. Offline
            // for b should drop b from the cached list.
            await Wait(Receive(NewSockets(), Frames(
                "CompanyDevicePresence", "Offline\u001F{\"ClientId\":\"b\"}"), null));
            List<ClientSockets.BrokerDeviceRow> after = ClientSockets.GetCachedBrokerDeviceList(out cachedUtc);

            // The list returned before the later packets keeps its size, so
            // GetCachedBrokerDeviceList hands out a list the cache does not change afterwards.
            Assert.Equal(beforeCount, before.Count);
            Assert.Equal(new[] { "a", "b" }, listed.ConvertAll(r => r.ClientId));
            Assert.Equal("PC-A", listed[0].MachineName);
            // After b goes offline, the list swaps to one holding only a.
            Assert.Equal("a", Assert.Single(after).ClientId);

            await Wait(Receive(NewSockets(), Frames(
                "CompanyWakeOnLanStatus", "[{\"ClientId\":\"a\",\"Supported\":true,\"Status\":\"ready\"}]"), null));
            ClientSockets.BrokerWakeOnLanRow wake;
            Assert.True(ClientSockets.TryGetCachedBrokerWakeOnLanStatus("a", out wake));
            Assert.True(wake.Supported);
            Assert.Equal("ready", wake.Status);
            // UpdatedUtc is set at receive time, so it must be less than 15 seconds old.
            Assert.True(DateTime.UtcNow - wake.UpdatedUtc < TimeSpan.FromSeconds(15));
        }

        [Fact]
        public async Task CdChangesOnlyThatTechniciansDirectory()
        {
            // A unique directory per run, so concurrent or leftover runs don't collide.
            string root = Path.Combine(Path.GetTempPath(), "cmd-cwd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            try
            {
                ClientSockets sockets = NewSockets();
                // Both technicians start in root; the keys compare ignoring case.
                var directories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "tech-a", root }, { "tech-b", root } };
                // The uninitialized object has no lock and no directory map, so both are supplied;
                // the test keeps a reference to the map to inspect it afterwards.
                typeof(ClientSockets).GetField("_cmdSessionLock", Private).SetValue(sockets, new object());
                typeof(ClientSockets).GetField("_cmdWorkingDirectories", Private).SetValue(sockets, directories);
                MethodInfo execute = typeof(ClientSockets).GetMethod("ExecuteCmdLineAsync", Private);

                WindowsRmmExecutionResult moved = await (Task<WindowsRmmExecutionResult>)execute.Invoke(sockets, new object[] { "tech-a", "cd sub", CancellationToken.None });
                // A quoted path with a space that does not exist must fail and leave tech-a where
                // the first cd put it.
                WindowsRmmExecutionResult missing = await (Task<WindowsRmmExecutionResult>)execute.Invoke(sockets, new object[] { "tech-a", "cd \"no such\"", CancellationToken.None });

                Assert.True(moved.Success);
                Assert.False(missing.Success);
                // Only tech-a moved, to root\sub; tech-b still points at root.
                Assert.Equal(Path.Combine(root, "sub"), directories["tech-a"]);
                Assert.Equal(root, directories["tech-b"]);
            }
            finally
            {
                // Recursive delete removes the sub directory as well.
                Directory.Delete(root, true);
            }
        }
    }
}
