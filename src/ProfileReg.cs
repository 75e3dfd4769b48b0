/*
 * The service's saved settings in the registry key HKLM\SOFTWARE\RemoteViewer: the signed-in
 * portal user (UserProfile), the device's legacy client credentials (ClientCredentials), the log
 * level and an optional portal address (PortalUrl). Passwords, the session token and the log
 * level are stored protected with DPAPI for the service account (CurrentUser scope) as Base64 text.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ClientService
{
    public static class ProfileReg
    {
        private const string KeyPath = @"SOFTWARE\RemoteViewer";

        private static readonly string[] ProfileValueNames =
        {
            "Firstname", "Surname", "Email", "Password", "Company", "Company_Guid", "SessionToken", "SessionTokenExpiresUtc"
        };

        public class UserProfile
        {
            public string Firstname { get; set; } = string.Empty;
            public string Surname { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
            public string Company { get; set; } = string.Empty;
            public string Company_Guid { get; set; } = string.Empty;
            public string SessionToken { get; set; } = string.Empty;
            /// <summary>DateTime.MinValue means no expiry is recorded.</summary>
            public DateTime SessionTokenExpiresUtc { get; set; } = DateTime.MinValue;
        }

        public class ClientCredentials
        {
            public string ClientId { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
        }

        /// <summary>
        /// Returns the saved profile; with nothing saved every field is empty. A protected value
        /// that cannot be read back comes out empty.
        /// </summary>
        public static UserProfile ReadUserProfile()
        {
            UserProfile profile = new UserProfile();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, false))
            {
                if (key == null)
                    return profile;

                profile.Firstname = ReadString(key, "Firstname");
                profile.Surname = ReadString(key, "Surname");
                profile.Email = ReadString(key, "Email");
                profile.Password = ReadProtectedOrEmpty(key, "Password");
                profile.Company = ReadString(key, "Company");
                profile.Company_Guid = ReadString(key, "Company_Guid");
                profile.SessionToken = ReadProtectedOrEmpty(key, "SessionToken");
                object ticks = key.GetValue("SessionTokenExpiresUtc");
                profile.SessionTokenExpiresUtc = ticks == null
                    ? DateTime.MinValue
                    : new DateTime(Convert.ToInt64(ticks, CultureInfo.InvariantCulture), DateTimeKind.Utc);
            }

            return profile;
        }

        public static void SaveUserProfile(UserProfile profile)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue("Firstname", profile.Firstname ?? string.Empty);
                key.SetValue("Surname", profile.Surname ?? string.Empty);
                key.SetValue("Email", profile.Email ?? string.Empty);
                key.SetValue("Password", Protect(profile.Password));
                key.SetValue("Company", profile.Company ?? string.Empty);
                key.SetValue("Company_Guid", profile.Company_Guid ?? string.Empty);
                key.SetValue("SessionToken", Protect(profile.SessionToken));
                key.SetValue("SessionTokenExpiresUtc", profile.SessionTokenExpiresUtc.Ticks, RegistryValueKind.QWord);
            }
        }

        /// <summary>Removes the profile values only; client credentials and settings stay.</summary>
        public static void ClearUserProfile()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, true))
            {
                if (key == null)
                    return;

                foreach (string name in ProfileValueNames)
                    key.DeleteValue(name, false);
            }
        }

        /// <summary>Values ClientId and ClientPassword (protected); empty when absent.</summary>
        public static ClientCredentials ReadClientCredentials()
        {
            ClientCredentials credentials = new ClientCredentials();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, false))
            {
                if (key == null)
                    return credentials;

                credentials.ClientId = ReadString(key, "ClientId");
                credentials.Password = ReadProtectedOrEmpty(key, "ClientPassword");
            }

            return credentials;
        }

        /// <summary>Stores the level name protected; throws when the registry cannot be written.</summary>
        public static void SaveLogLevel(string levelName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue("LogLevel", Protect(levelName));
            }
        }

        /// <summary>
        /// Returns the saved level, or Info (the log's own start level) when none is saved. Throws
        /// when the saved value cannot be decrypted or is not a level name.
        /// </summary>
        public static RemoteViewerLogLevel ReadLogLevel()
        {
            string stored;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, false))
            {
                stored = key == null ? null : key.GetValue("LogLevel") as string;
            }

            if (string.IsNullOrEmpty(stored))
                return RemoteViewerLogLevel.Info;

            RemoteViewerLogLevel level;
            if (!RemoteViewerLog.TryParseLevel(Unprotect(stored), out level))
                throw new FormatException("The saved log level is not a level name.");
            return level;
        }

        /// <summary>
        /// The PortalUrl value: when set, the portal address used instead of the built-in one.
        /// Empty when absent.
        /// </summary>
        internal static string ReadPortalUrl()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, false))
            {
                return key == null ? string.Empty : ReadString(key, "PortalUrl");
            }
        }

        private static string ReadString(RegistryKey key, string name)
        {
            return (key.GetValue(name) as string) ?? string.Empty;
        }

        private static string ReadProtectedOrEmpty(RegistryKey key, string name)
        {
            string stored = key.GetValue(name) as string;
            if (string.IsNullOrEmpty(stored))
                return string.Empty;

            try
            {
                return Unprotect(stored);
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("ProfileReg.ReadProtectedOrEmpty", "saved value could not be decrypted | name=" + name, ex);
                return string.Empty;
            }
        }

        private static string Protect(string value)
        {
            byte[] data = Encoding.UTF8.GetBytes(value ?? string.Empty);
            return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }

        private static string Unprotect(string stored)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}
