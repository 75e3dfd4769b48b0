// TEMPORARY placeholder shells so the Service/ClientSockets unit compiles while ProfileReg and
// WebAPI are written on another branch. Deleted when the real files are merged. Never lands.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ClientService
{
    public static class ProfileReg
    {
        public sealed class UserProfile
        {
            public string Firstname, Surname, Email, Password, Company, Company_Guid, SessionToken;
            public DateTime SessionTokenExpiresUtc = DateTime.MinValue;
        }
        public sealed class ClientCredentials { public string ClientId, Password; }
        public static UserProfile ReadUserProfile() { return new UserProfile(); }
        public static void SaveUserProfile(UserProfile profile) { }
        public static void ClearUserProfile() { }
        public static ClientCredentials ReadClientCredentials() { return new ClientCredentials(); }
        public static void SaveLogLevel(string levelName) { }
        public static RemoteViewerLogLevel ReadLogLevel() { return RemoteViewerLogLevel.None; }
        internal static string ReadPortalUrl() { return string.Empty; }
    }

    public sealed class WebAPI
    {
        public WebAPI(string baseUrl, string unused) { }
        public sealed class UserDto { public string Firstname, Surname, Email, Company, Company_GUID; }
        public sealed class LoginResultDto
        {
            public bool Success, TwoFactorRequired;
            public string ErrorCode, Message, SessionToken, ChallengeId;
            public UserDto User;
            public int SessionTokenExpiresInSeconds, ExpiresInSeconds;
        }
        public sealed class AccessGrantDto { public bool Success; public string AccessGrant, Error; public DateTime ExpiresUtc; }
        public sealed class WakeOnLanResultDto { public bool Success; public string Message, Status, Error; }
        public sealed class ClientDto
        {
            public string ClientId, MachineName, UserName, Nickname, DisplayName, DeviceType, RemoteIP, InternalIp, OsVersion, Arch, AgentVersion, SessionState, SessionUser, DesktopName;
            public int TechnicianCount;
            public DateTime LastPingPong, ConnectedAtUtc;
        }
        public sealed class PersistentDeviceDto
        {
            public string ClientId, DisplayName, Nickname, MachineName, Status, UserName, DeviceType, RemoteIP, InternalIp, OsVersion, Arch, AgentVersion, WakeOnLanStatus, WakeOnLanReason, PatchPolicyName, SessionState, SessionUser, DesktopName;
            public bool IsOnline, IsRevoked, WakeOnLanSupported, WakeOnLanAvailable, PatchPolicyExplicitAssignment;
            public DateTime FirstSeenUtc, LastSeenUtc, LastOnlineUtc, ConnectedAtUtc, LiveLastPongUtc;
            public int TechnicianCount;
        }
        public Task<LoginResultDto> LoginAsync(string email, string password) { return Task.FromResult(new LoginResultDto()); }
        public Task<LoginResultDto> CompleteTwoFactorLoginAsync(string challengeId, string code) { return Task.FromResult(new LoginResultDto()); }
        public Task<LoginResultDto> ResumeSessionAsync(string sessionToken) { return Task.FromResult(new LoginResultDto()); }
        public Task RevokeSessionAsync(string sessionToken, CancellationToken ct) { return Task.CompletedTask; }
        public Task<Tuple<bool, string, string>> GetDeviceNicknameAsync(string email, string password, string companyGuid, string clientId, string sessionToken, CancellationToken ct) { return Task.FromResult(Tuple.Create(false, "", "")); }
        public Task<Tuple<bool, string, string>> SetDeviceNicknameAsync(string email, string password, string companyGuid, string clientId, string nickname, string sessionToken, CancellationToken ct) { return Task.FromResult(Tuple.Create(false, "", "")); }
        public Task<AccessGrantDto> CreatePortalDeviceAccessGrantAsync(string email, string password, string companyGuid, string targetClientId, string requesterName, string sessionToken, CancellationToken ct) { return Task.FromResult(new AccessGrantDto()); }
        public Task<WakeOnLanResultDto> WakePortalDeviceAsync(string email, string password, string companyGuid, string targetClientId, string sessionToken, CancellationToken ct) { return Task.FromResult(new WakeOnLanResultDto()); }
        public Task<List<PersistentDeviceDto>> GetPersistentDevicesAsync(string email, string password, string companyGuid, string sessionToken, CancellationToken ct) { return Task.FromResult(new List<PersistentDeviceDto>()); }
    }
}
