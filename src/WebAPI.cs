/*
 * The customer portal client: account sign-in with its two-factor step, saved-session resume and
 * revoke, the company device list, device nicknames, device access grants, wake-on-LAN through the
 * portal and the latest agent release. JSON over HttpClient, through JavaScriptSerializer, with the
 * DTOs nested here. The registry value PortalUrl (ProfileReg.ReadPortalUrl), when set, replaces
 * the base address given to the constructor.
 *
 * Endpoints, relative to the base address. All but the last two are POST with a JSON object and
 * answer a JSON object; "auth" is Email, Password, CompanyGuid, SessionToken (the portal accepts
 * a valid token, else the password):
 *   api/login                 Email, Password              -> LoginResultDto
 *   api/login/2fa             ChallengeId, Code            -> LoginResultDto
 *   api/session/resume        SessionToken                 -> LoginResultDto
 *   api/session/revoke        SessionToken                 -> Success
 *   api/devices               auth                         -> Success, Error, Devices (PersistentDeviceDto[])
 *   api/device/nickname       auth, ClientId               -> Success, Error, Nickname
 *   api/device/nickname/set   auth, ClientId, Nickname     -> Success, Error, Nickname
 *   api/device/grant          auth, ClientId, RequesterName -> AccessGrantDto
 *   api/device/wake           auth, ClientId               -> WakeOnLanResultDto
 *   GET api/agent/latest                                   -> AgentReleaseDto (Version, InstallerUrl)
 *   GET (InstallerUrl)                                     -> the installer's bytes
 * A header X-Api-Key carries the constructor's second argument when it is not empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClientService
{
    /// <summary>
    /// Every public call goes through SendAsync, which builds the request from _baseUrl and a
    /// relative path, adds the key header, reads the whole answer and maps it onto a nested DTO.
    /// The sign-in calls catch failures in PostLoginAsync and return them as results; the other
    /// calls let them propagate to the caller.
    /// </summary>
    public class WebAPI
    {
        /// <summary>
        /// A single client for every call made by this instance. Its Timeout bounds the wait for
        /// response headers, and SendAsync reuses it to bound the body read as well.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Always ends with "/", so appending a relative path such as "api/devices" gives
        /// "&lt;base&gt;/api/devices" without a doubled or missing separator.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Never null. An empty value means SendAsync leaves the X-Api-Key header off.
        /// </summary>
        private readonly string _apiKey;

        /// <summary>
        /// A failed registry read is only logged, and the given baseUrl is used instead. The
        /// constructor itself does not throw for that reason.
        /// </summary>
        public WebAPI(string baseUrl, string apiKey)
        {
            string configured = string.Empty;
            try
            {
                configured = ProfileReg.ReadPortalUrl();
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WebAPI.ctor", "portal address setting could not be read", ex);
            }

            // A non-blank setting wins. For example, a setting of "  " counts as blank, so baseUrl
            // is used, and a null baseUrl becomes "". The chosen value is trimmed before the slash
            // check.
            string url = (string.IsNullOrWhiteSpace(configured) ? baseUrl ?? string.Empty : configured).Trim();
            // For example, "portal" becomes "portal/", while "portal/" is kept as it is.
            _baseUrl = url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
            _apiKey = apiKey ?? string.Empty;
            // Created with the default timeout of 100 seconds, which the code here never changes.
            _http = new HttpClient();
        }

        /// <summary>
        /// The answer to login, two-factor and resume. PostLoginAsync also creates one itself on
        /// failure, with only ErrorCode and Message set and Success left false. JSON keys are
        /// matched to properties by name, and a missing key leaves the default value (false, null
        /// or 0).
        /// </summary>
        public class LoginResultDto
        {
            public bool Success { get; set; }
            public bool TwoFactorRequired { get; set; }
            public string ErrorCode { get; set; }
            public string Message { get; set; }
            public string SessionToken { get; set; }
            public string ChallengeId { get; set; }
            public UserDto User { get; set; }
            public int SessionTokenExpiresInSeconds { get; set; }
            public int ExpiresInSeconds { get; set; }
        }

        public class UserDto
        {
            public string Firstname { get; set; }
            public string Surname { get; set; }
            public string Email { get; set; }
            public string Company { get; set; }
            /// <summary>
            /// The underscore is part of the key that the serializer matches, so renaming the
            /// property breaks the mapping.
            /// </summary>
            public string Company_GUID { get; set; }
        }

        /// <summary>
        /// Returned to the caller exactly as the portal sent it. A refused grant shows up as
        /// Success false and an Error text, not as an exception.
        /// </summary>
        public class AccessGrantDto
        {
            public bool Success { get; set; }
            public string AccessGrant { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// Stays DateTime.MinValue when the answer has no such key.
            /// </summary>
            public DateTime ExpiresUtc { get; set; }
        }

        /// <summary>
        /// Like AccessGrantDto, a refusal arrives here as a value rather than being thrown.
        /// </summary>
        public class WakeOnLanResultDto
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public string Status { get; set; }
            public string Error { get; set; }
        }

        public class ClientDto
        {
            public string ClientId { get; set; }
            public string MachineName { get; set; }
            public string UserName { get; set; }
            public string Nickname { get; set; }
            public string DisplayName { get; set; }
            public string DeviceType { get; set; }
            public string RemoteIP { get; set; }
            public string InternalIp { get; set; }
            public string OsVersion { get; set; }
            public string Arch { get; set; }
            public string AgentVersion { get; set; }
            public string SessionState { get; set; }
            public string SessionUser { get; set; }
            public string DesktopName { get; set; }
            public int TechnicianCount { get; set; }
            public DateTime LastPingPong { get; set; }
            public DateTime ConnectedAtUtc { get; set; }
        }

        /// <summary>
        /// One element of the Devices list from api/devices, exposed unchanged to callers of
        /// GetPersistentDevicesAsync.
        /// </summary>
        public class PersistentDeviceDto
        {
            public string ClientId { get; set; }
            public string DisplayName { get; set; }
            public string Nickname { get; set; }
            public string MachineName { get; set; }
            public string Status { get; set; }
            public string UserName { get; set; }
            public string DeviceType { get; set; }
            public string RemoteIP { get; set; }
            public string InternalIp { get; set; }
            public string OsVersion { get; set; }
            public string Arch { get; set; }
            public string AgentVersion { get; set; }
            public string WakeOnLanStatus { get; set; }
            public string WakeOnLanReason { get; set; }
            public string PatchPolicyName { get; set; }
            public string SessionState { get; set; }
            public string SessionUser { get; set; }
            public string DesktopName { get; set; }
            public bool IsOnline { get; set; }
            public bool IsRevoked { get; set; }
            public bool WakeOnLanSupported { get; set; }
            public bool WakeOnLanAvailable { get; set; }
            public bool PatchPolicyExplicitAssignment { get; set; }
            public DateTime FirstSeenUtc { get; set; }
            public DateTime LastSeenUtc { get; set; }
            public DateTime LastOnlineUtc { get; set; }
            public DateTime ConnectedAtUtc { get; set; }
            public DateTime LiveLastPongUtc { get; set; }
            public int TechnicianCount { get; set; }
        }

        /// <summary>
        /// DownloadFileAsync uses its url exactly as given, without _baseUrl, so any InstallerUrl
        /// handed to it needs to be absolute for the client to send it.
        /// </summary>
        public class AgentReleaseDto
        {
            public string Version { get; set; }
            public string InstallerUrl { get; set; }
        }

        /// <summary>
        /// The envelope of api/devices. Only GetPersistentDevicesAsync unpacks it, turning Success
        /// false into an exception.
        /// </summary>
        private class DeviceListResultDto
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public List<PersistentDeviceDto> Devices { get; set; }
        }

        /// <summary>
        /// Shared by the get and set nickname calls, whose answers have the same shape.
        /// </summary>
        private class NicknameResultDto
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public string Nickname { get; set; }
        }

        /// <summary>A failed portal call; ErrorCode is one of the transient codes the callers test.</summary>
        private sealed class PortalRequestException : Exception
        {
            /// <summary>
            /// The inner exception is kept so that PostLoginAsync can log the underlying transport
            /// or read failure alongside the code.
            /// </summary>
            public PortalRequestException(string errorCode, string message, Exception inner = null)
                : base(message, inner)
            {
                ErrorCode = errorCode;
            }

            /// <summary>
            /// Only PostLoginAsync reads this value, copying it into LoginResultDto.ErrorCode.
            /// </summary>
            public string ErrorCode { get; private set; }
        }

        /// <summary>
        /// There is no cancellation token. PostLoginAsync passes CancellationToken.None, so only
        /// the client's timeout can end a hung call, and that ends up as request_failed.
        /// </summary>
        public Task<LoginResultDto> LoginAsync(string email, string password)
        {
            return PostLoginAsync("api/login", new Dictionary<string, object> { { "Email", email }, { "Password", password } });
        }

        /// <summary>
        /// The challenge id goes back to the portal exactly as given. Nulls are not replaced here,
        /// unlike in AuthBody.
        /// </summary>
        public Task<LoginResultDto> CompleteTwoFactorLoginAsync(string challengeId, string code)
        {
            return PostLoginAsync("api/login/2fa", new Dictionary<string, object> { { "ChallengeId", challengeId }, { "Code", code } });
        }

        /// <summary>Never throws: every failure comes back as an ErrorCode.</summary>
        public Task<LoginResultDto> ResumeSessionAsync(string sessionToken)
        {
            // A null token is serialized as JSON null rather than "", because this body does not
            // go through AuthBody.
            return PostLoginAsync("api/session/resume", new Dictionary<string, object> { { "SessionToken", sessionToken } });
        }

        /// <summary>
        /// The answer is read into a plain dictionary and discarded. Any JSON object, Success false
        /// included, therefore completes normally, while transport, read and parse failures throw
        /// PortalRequestException.
        /// </summary>
        public async Task RevokeSessionAsync(string sessionToken, CancellationToken ct)
        {
            await SendAsync<Dictionary<string, object>>(HttpMethod.Post, "api/session/revoke", new Dictionary<string, object> { { "SessionToken", sessionToken } }, ct).ConfigureAwait(false);
        }

        /// <summary>The company's devices; throws when the call fails or the portal refuses it.</summary>
        public async Task<List<PersistentDeviceDto>> GetPersistentDevicesAsync(string email, string password, string companyGuid, string sessionToken, CancellationToken ct)
        {
            // result is never null here, because SendAsync throws whenever nothing could be
            // deserialized.
            DeviceListResultDto result = await SendAsync<DeviceListResultDto>(HttpMethod.Post, "api/devices", AuthBody(email, password, companyGuid, sessionToken), ct).ConfigureAwait(false);
            // A refusal becomes request_rejected. This code comes only from this method, not from
            // SendAsync.
            if (!result.Success)
                throw new PortalRequestException("request_rejected", "The portal refused the device list: " + (result.Error ?? string.Empty));
            // A missing Devices key gives an empty list, so callers can iterate without a null
            // check.
            return result.Devices ?? new List<PersistentDeviceDto>();
        }

        /// <summary>Item1 success, Item2 the portal's error text, Item3 the nickname.</summary>
        public async Task<Tuple<bool, string, string>> GetDeviceNicknameAsync(string email, string password, string companyGuid, string clientId, string sessionToken, CancellationToken ct)
        {
            Dictionary<string, object> body = AuthBody(email, password, companyGuid, sessionToken);
            // Added after AuthBody, so a null clientId goes out as JSON null, unlike the four auth
            // keys.
            body["ClientId"] = clientId;
            NicknameResultDto result = await SendAsync<NicknameResultDto>(HttpMethod.Post, "api/device/nickname", body, ct).ConfigureAwait(false);
            // Unlike the device list, a refusal is not thrown. Success false comes back in Item1,
            // and Item3 may be null.
            return Tuple.Create(result.Success, result.Error ?? string.Empty, result.Nickname);
        }

        public async Task<Tuple<bool, string, string>> SetDeviceNicknameAsync(string email, string password, string companyGuid, string clientId, string nickname, string sessionToken, CancellationToken ct)
        {
            Dictionary<string, object> body = AuthBody(email, password, companyGuid, sessionToken);
            body["ClientId"] = clientId;
            // A null nickname is sent as JSON null; what the portal does with it is up to the
            // portal.
            body["Nickname"] = nickname;
            NicknameResultDto result = await SendAsync<NicknameResultDto>(HttpMethod.Post, "api/device/nickname/set", body, ct).ConfigureAwait(false);
            return Tuple.Create(result.Success, result.Error ?? string.Empty, result.Nickname);
        }

        public Task<AccessGrantDto> CreatePortalDeviceAccessGrantAsync(string email, string password, string companyGuid, string targetClientId, string requesterName, string sessionToken, CancellationToken ct)
        {
            Dictionary<string, object> body = AuthBody(email, password, companyGuid, sessionToken);
            body["ClientId"] = targetClientId;
            body["RequesterName"] = requesterName;
            // Returned without checking Success, so the caller must test Success and Error itself.
            return SendAsync<AccessGrantDto>(HttpMethod.Post, "api/device/grant", body, ct);
        }

        public Task<WakeOnLanResultDto> WakePortalDeviceAsync(string email, string password, string companyGuid, string targetClientId, string sessionToken, CancellationToken ct)
        {
            Dictionary<string, object> body = AuthBody(email, password, companyGuid, sessionToken);
            body["ClientId"] = targetClientId;
            // Same pattern as the grant call: transport failures throw, and refusals come back in
            // the DTO.
            return SendAsync<WakeOnLanResultDto>(HttpMethod.Post, "api/device/wake", body, ct);
        }

        /// <summary>The newest agent the portal offers; throws when the call fails.</summary>
        internal Task<AgentReleaseDto> GetLatestAgentAsync(CancellationToken ct)
        {
            // Passing null as the body makes SendAsync send a GET with no content.
            return SendAsync<AgentReleaseDto>(HttpMethod.Get, "api/agent/latest", null, ct);
        }

        /// <summary>Writes the body of url to filePath; throws on any failure.</summary>
        internal async Task DownloadFileAsync(string url, string filePath, CancellationToken ct)
        {
            // ResponseHeadersRead lets the installer be streamed to disk instead of buffered in
            // memory. Once the headers arrive, only ct bounds the copy.
            using (HttpResponseMessage response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                // A non-success status throws HttpRequestException before the target file is
                // opened, so nothing is created on disk in that case.
                response.EnsureSuccessStatusCode();
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream target = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // 81920 is the buffer size Stream.CopyToAsync uses by default. It is passed
                    // only to reach the overload that takes ct.
                    await source.CopyToAsync(target, 81920, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Every key is present with "" in place of null, so the portal always sees all four
        /// fields. For example, a null sessionToken is sent as "SessionToken":"".
        /// </summary>
        private static Dictionary<string, object> AuthBody(string email, string password, string companyGuid, string sessionToken)
        {
            return new Dictionary<string, object>
            {
                { "Email", email ?? string.Empty },
                { "Password", password ?? string.Empty },
                { "CompanyGuid", companyGuid ?? string.Empty },
                { "SessionToken", sessionToken ?? string.Empty }
            };
        }

        /// <summary>
        /// Turns every exception into a LoginResultDto, so LoginAsync, CompleteTwoFactorLoginAsync
        /// and ResumeSessionAsync never fault. Callers tell success from failure by Success and
        /// ErrorCode.
        /// </summary>
        private async Task<LoginResultDto> PostLoginAsync(string path, Dictionary<string, object> body)
        {
            try
            {
                // With CancellationToken.None the cancellation filters in SendAsync never pass an
                // exception through. A client timeout, for example, surfaces there as
                // request_failed.
                return await SendAsync<LoginResultDto>(HttpMethod.Post, path, body, CancellationToken.None).ConfigureAwait(false);
            }
            catch (PortalRequestException ex)
            {
                // The inner exception is null for portal_not_ready and invalid_server_response,
                // which have no underlying exception.
                RemoteViewerLog.Error("WebAPI.PostLoginAsync", "portal sign-in call failed | path=" + path + " | errorCode=" + ex.ErrorCode, ex.InnerException);
                return new LoginResultDto { ErrorCode = ex.ErrorCode, Message = ex.Message };
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("WebAPI.PostLoginAsync", "portal sign-in call failed | path=" + path, ex);
                // Reached for exceptions outside SendAsync's wrapping, such as a body that fails
                // to serialize.
                return new LoginResultDto { ErrorCode = "request_failed", Message = "The portal could not be reached. Try again." };
            }
        }

        /// <summary>
        /// One call; the answer's JSON object is returned whatever the HTTP status. Failures throw
        /// PortalRequestException with request_failed (no answer), response_read_failed (answer
        /// cut off), portal_not_ready (503 without a JSON object) or invalid_server_response.
        /// Cancellation through ct is thrown as it is.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string path, Dictionary<string, object> body, CancellationToken ct) where T : class
        {
            // Declared outside the using blocks so that parsing and the 503 check can run after
            // the response has been disposed.
            HttpStatusCode status;
            string responseText;
            using (HttpRequestMessage request = new HttpRequestMessage(method, _baseUrl + path))
            {
                // A GET call passes null, and then no content or Content-Type is attached.
                if (body != null)
                    request.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
                // Added to each request rather than to the client, so the header stays tied to
                // this instance's key.
                if (!string.IsNullOrEmpty(_apiKey))
                    request.Headers.Add("X-Api-Key", _apiKey);

                HttpResponseMessage response;
                try
                {
                    // The headers-only completion keeps the client's timeout from covering the
                    // body. The body read below bounds that separately.
                    response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    throw new PortalRequestException("request_failed", "The portal could not be reached. Try again.", ex);
                }

                using (response)
                {
                    // The status is captured before the response is disposed, because the 503 test
                    // comes after the using block.
                    status = response.StatusCode;
                    try
                    {
                        // Past the headers the client's timeout no longer applies, so the body read
                        // gets the same limit here.
                        Task<string> read = response.Content.ReadAsStringAsync();
                        if (await Task.WhenAny(read, Task.Delay(_http.Timeout, ct)).ConfigureAwait(false) != read)
                            throw new TimeoutException("The portal's answer did not arrive in time.");
                        // Awaiting read again rethrows its own exception if it faulted. The catch
                        // below then wraps that exception as response_read_failed.
                        responseText = await read.ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        throw new PortalRequestException("response_read_failed", "The portal's answer could not be read. Try again.", ex);
                    }
                }
            }

            T result = null;
            try
            {
                // Text that is not JSON, or that does not fit T, throws here. The exception is
                // dropped and result stays null.
                result = new JavaScriptSerializer().Deserialize<T>(responseText);
            }
            catch (Exception)
            {
            }

            // The HTTP status only matters when parsing failed. For example, a 401 with a JSON
            // object is returned like a 200, a 503 with an HTML page gives portal_not_ready, and a
            // 500 with HTML gives invalid_server_response with "(HTTP 500)".
            if (result == null)
            {
                if (status == HttpStatusCode.ServiceUnavailable)
                    throw new PortalRequestException("portal_not_ready", "The portal is not ready. Try again shortly.");
                throw new PortalRequestException("invalid_server_response", "The portal gave an answer that could not be read (HTTP " + ((int)status).ToString() + ").");
            }

            return result;
        }
    }
}
