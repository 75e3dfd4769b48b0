/*
 * A stand-in for the customer portal, which is a separate sign-in service and is not rebuilt here.
 * One HttpListener server on 127.0.0.1 answers the endpoints that src/WebAPI.cs calls (listed at
 * the top of that file) from memory: one account with a password and a two-factor code, sessions
 * and their tokens, the company's devices with nicknames, access grants, wake results and the
 * latest agent release with its installer. Tests start PortalStubServer in-process and read or set
 * its seed data; Main runs it until Enter or Ctrl+C:
 *     mono PortalStub.exe [port]      (default 5080)
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PortalStub
{
    public sealed class StubDevice
    {
        public string ClientId { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string Nickname { get; set; } = string.Empty;
        public string DeviceType { get; set; } = "Windows";
        public string Status { get; set; } = "Offline";
        public bool IsOnline { get; set; }
        public bool IsRevoked { get; set; }
        public bool WakeOnLanSupported { get; set; }
        public bool WakeOnLanAvailable { get; set; }
    }

    public sealed class PortalStubServer : IDisposable
    {
        private readonly object _sync = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, DateTime> _sessions = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _challenges = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _grants = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> _wakeRequests = new List<string>();
        private Task _loop = Task.CompletedTask;

        public PortalStubServer(int port = 0)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; private set; }

        // The account and its company.
        public string Email { get; set; } = "tech@portal.test";
        public string Password { get; set; } = "Portal-Pass-1";
        public bool TwoFactorEnabled { get; set; } = true;
        public string TwoFactorCode { get; set; } = "246810";
        public int ChallengeSeconds { get; set; } = 300;
        public int SessionSeconds { get; set; } = 86400;
        public string Firstname { get; set; } = "Tess";
        public string Surname { get; set; } = "Tech";
        public string Company { get; set; } = "Example Company";
        public string CompanyGuid { get; set; } = "5f0c2a56-8a44-4d0e-9f3e-0d6f0a1b2c3d";

        public List<StubDevice> Devices { get; } = new List<StubDevice>
        {
            new StubDevice { ClientId = "100200300", MachineName = "FRONT-DESK", Nickname = "Front desk", WakeOnLanSupported = true, WakeOnLanAvailable = true },
            new StubDevice { ClientId = "100200301", MachineName = "LAB-07", Status = "Online", IsOnline = true }
        };

        /// <summary>The release api/agent/latest offers; its installer is served at api/agent/installer.</summary>
        public string LatestAgentVersion { get; set; } = "0.0.0.0";
        public byte[] InstallerBytes { get; set; } = new byte[0];

        /// <summary>While true every request gets 503 with an empty body.</summary>
        public bool Unavailable { get; set; }

        public bool IsSessionActive(string token)
        {
            lock (_sync)
            {
                DateTime expires;
                return token != null && _sessions.TryGetValue(token, out expires) && expires > DateTime.UtcNow;
            }
        }

        /// <summary>The client id a grant was issued for, or null.</summary>
        public string GrantedClientId(string grant)
        {
            lock (_sync)
            {
                string clientId;
                return grant != null && _grants.TryGetValue(grant, out clientId) ? clientId : null;
            }
        }

        /// <summary>Client ids of accepted wake requests, oldest first.</summary>
        public List<string> WakeRequests
        {
            get { lock (_sync) { return _wakeRequests.ToList(); } }
        }

        public void Start()
        {
            _listener.Start();
            _loop = Task.Run(AcceptLoopAsync);
        }

        public void Dispose()
        {
            try
            {
                _listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }

            try
            {
                _loop.Wait(2000);
            }
            catch (AggregateException)
            {
            }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            using (PortalStubServer server = new PortalStubServer(port))
            {
                server.Start();
                Console.WriteLine("Portal stand-in at " + server.BaseUrl + " | account " + server.Email + " / " + server.Password + " | 2FA code " + server.TwoFactorCode + " | company " + server.CompanyGuid);
                Console.WriteLine("Press Enter or Ctrl+C to stop.");
                new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
        }

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            object answer;
            try
            {
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                Dictionary<string, object> body = new Dictionary<string, object>();
                if (context.Request.HttpMethod == "POST")
                {
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? body;
                }

                if (Unavailable)
                {
                    Reply(context, 503, new byte[0], "text/plain");
                    return;
                }

                if (path == "api/agent/installer")
                {
                    Reply(context, 200, InstallerBytes ?? new byte[0], "application/octet-stream");
                    return;
                }

                lock (_sync)
                {
                    answer = Answer(context.Request.HttpMethod + " " + path, body);
                }

                if (answer == null)
                {
                    status = 404;
                    answer = new { Success = false, Error = "not_found" };
                }
            }
            catch (Exception ex)
            {
                status = 400;
                answer = new { Success = false, Error = "bad_request: " + ex.Message };
            }

            Reply(context, status, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(answer)), "application/json");
        }

        private static void Reply(HttpListenerContext context, int status, byte[] data, string contentType)
        {
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The answer to one request, under _sync; null for an unknown endpoint.</summary>
        private object Answer(string request, Dictionary<string, object> body)
        {
            DateTime now = DateTime.UtcNow;
            switch (request)
            {
                case "POST api/login":
                    if (!string.Equals(Text(body, "Email"), Email, StringComparison.OrdinalIgnoreCase) || Text(body, "Password") != Password)
                        return new { Success = false, ErrorCode = "invalid_credentials", Message = "The email address or password is incorrect." };
                    if (!TwoFactorEnabled)
                        return NewSession(now);
                    string challengeId = Guid.NewGuid().ToString("N");
                    _challenges[challengeId] = now.AddSeconds(ChallengeSeconds);
                    return new { Success = false, TwoFactorRequired = true, ChallengeId = challengeId, ExpiresInSeconds = ChallengeSeconds };

                case "POST api/login/2fa":
                    DateTime challengeExpires;
                    string challenge = Text(body, "ChallengeId");
                    if (!_challenges.TryGetValue(challenge, out challengeExpires) || challengeExpires <= now)
                    {
                        _challenges.Remove(challenge);
                        return new { Success = false, ErrorCode = "two_factor_challenge_expired", Message = "The 2FA request expired. Sign in again." };
                    }
                    if (Text(body, "Code") != TwoFactorCode)
                        return new { Success = false, ErrorCode = "invalid_two_factor_code", Message = "The code is not correct." };
                    _challenges.Remove(challenge);
                    return NewSession(now);

                case "POST api/session/resume":
                    DateTime sessionExpires;
                    string token = Text(body, "SessionToken");
                    if (!_sessions.TryGetValue(token, out sessionExpires) || sessionExpires <= now)
                        return new { Success = false, ErrorCode = "session_invalid", Message = "The saved session is no longer valid. Sign in again." };
                    return new { Success = true, SessionToken = token, SessionTokenExpiresInSeconds = (int)(sessionExpires - now).TotalSeconds, User = User() };

                case "POST api/session/revoke":
                    return new { Success = _sessions.Remove(Text(body, "SessionToken")) };

                case "GET api/agent/latest":
                    return new { Version = LatestAgentVersion, InstallerUrl = BaseUrl + "api/agent/installer" };
            }

            if (!request.StartsWith("POST api/dev", StringComparison.Ordinal))
                return null;
            if (!Authorized(body, now))
                return new { Success = false, Error = "unauthorized" };
            if (request == "POST api/devices")
                return new { Success = true, Devices = Devices.Select(d => new { d.ClientId, d.MachineName, d.Nickname, d.DeviceType, d.Status, d.IsOnline, d.IsRevoked, d.WakeOnLanSupported, d.WakeOnLanAvailable, DisplayName = d.MachineName, LastSeenUtc = now }).ToList() };

            string clientId = Text(body, "ClientId");
            StubDevice device = Devices.FirstOrDefault(d => string.Equals(d.ClientId, clientId, StringComparison.OrdinalIgnoreCase));
            if (device == null)
                return new { Success = false, Error = "device_not_found" };

            switch (request)
            {
                case "POST api/device/nickname":
                    return new { Success = true, Nickname = device.Nickname };
                case "POST api/device/nickname/set":
                    device.Nickname = Text(body, "Nickname");
                    return new { Success = true, Nickname = device.Nickname };
                case "POST api/device/grant":
                    if (device.IsRevoked)
                        return new { Success = false, Error = "device_revoked" };
                    string grant = Guid.NewGuid().ToString("N");
                    _grants[grant] = device.ClientId;
                    return new { Success = true, AccessGrant = grant, ExpiresUtc = now.AddMinutes(5) };
                case "POST api/device/wake":
                    if (!device.WakeOnLanSupported || !device.WakeOnLanAvailable)
                        return new { Success = false, Status = "unavailable", Error = "no_wake_relay", Message = "No online device on that network can wake it." };
                    _wakeRequests.Add(device.ClientId);
                    return new { Success = true, Status = "sent", Message = "Magic packet sent." };
            }

            return null;
        }

        private object NewSession(DateTime now)
        {
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            _sessions[token] = now.AddSeconds(SessionSeconds);
            return new { Success = true, SessionToken = token, SessionTokenExpiresInSeconds = SessionSeconds, User = User() };
        }

        private object User()
        {
            return new { Firstname, Surname, Email, Company, Company_GUID = CompanyGuid };
        }

        /// <summary>The company must match; then a live session token, or else the account's password.</summary>
        private bool Authorized(Dictionary<string, object> body, DateTime now)
        {
            if (!string.Equals(Text(body, "CompanyGuid"), CompanyGuid, StringComparison.OrdinalIgnoreCase))
                return false;
            DateTime expires;
            string token = Text(body, "SessionToken");
            if (token.Length > 0 && _sessions.TryGetValue(token, out expires) && expires > now)
                return true;
            return string.Equals(Text(body, "Email"), Email, StringComparison.OrdinalIgnoreCase) && Text(body, "Password") == Password;
        }

        private static string Text(Dictionary<string, object> body, string name)
        {
            object value;
            return body.TryGetValue(name, out value) && value != null ? value.ToString() : string.Empty;
        }
    }
}
