/*
 * Keeps the device's persisted P-256 ECDSA key in the machine-wide CNG software key store. The
 * name of the active key and its creation time are kept in the registry under
 * HKLM\SOFTWARE\RemoteViewer, so a key rotation can create a new named key, prove it, and only
 * then make it the active one and delete the old key.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace ClientService
{
    internal static class DeviceIdentityStore
    {
        private const string RegistryPath = @"SOFTWARE\RemoteViewer";
        private const string KeyNameValue = "DeviceIdentityKeyName";
        private const string CreatedUtcValue = "DeviceIdentityCreatedUtc";
        private const string KeyNamePrefix = "RemoteViewer-DeviceIdentity-";

        private static readonly object Sync = new object();

        /// <summary>
        /// Opens the active key named in the registry, or creates and records a new one when no
        /// name is stored or the named key no longer exists.
        /// </summary>
        internal static DeviceIdentity LoadOrCreate()
        {
            lock (Sync)
            {
                string keyName;
                DateTime createdUtc;
                ReadActiveKey(out keyName, out createdUtc);

                if (!string.IsNullOrWhiteSpace(keyName) &&
                    CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
                {
                    CngKey existing = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey);
                    if (createdUtc == DateTime.MinValue)
                    {
                        createdUtc = DateTime.UtcNow;
                        WriteActiveKey(keyName, createdUtc);
                    }

                    RemoteViewerLog.Info("DeviceIdentityStore.LoadOrCreate", "device key opened | keyName=" + keyName + " | createdUtc=" + createdUtc.ToString("O", CultureInfo.InvariantCulture));
                    return new DeviceIdentity(existing, createdUtc);
                }

                CngKey created = CreateKey(out keyName);
                createdUtc = DateTime.UtcNow;
                WriteActiveKey(keyName, createdUtc);
                RemoteViewerLog.Info("DeviceIdentityStore.LoadOrCreate", "device key created | keyName=" + keyName);
                return new DeviceIdentity(created, createdUtc);
            }
        }

        /// <summary>
        /// Creates a new persisted key for a rotation. It is not recorded as active until
        /// CommitPendingIdentity.
        /// </summary>
        internal static DeviceIdentity CreatePendingIdentity()
        {
            lock (Sync)
            {
                string keyName;
                CngKey created = CreateKey(out keyName);
                return new DeviceIdentity(created, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Records the pending key as the active one, then deletes the key it replaces.
        /// </summary>
        internal static void CommitPendingIdentity(DeviceIdentity pending, DeviceIdentity current)
        {
            if (pending == null) throw new ArgumentNullException("pending");

            lock (Sync)
            {
                WriteActiveKey(pending.KeyName, pending.CreatedUtc);
                string oldKeyName = current != null ? current.KeyName : string.Empty;
                if (!string.IsNullOrWhiteSpace(oldKeyName) &&
                    !string.Equals(oldKeyName, pending.KeyName, StringComparison.OrdinalIgnoreCase))
                {
                    DeleteKey(oldKeyName);
                }
            }
        }

        /// <summary>
        /// Deletes a pending key whose rotation never completed.
        /// </summary>
        internal static void DiscardPendingIdentity(DeviceIdentity pending)
        {
            if (pending == null) return;

            lock (Sync)
            {
                string keyName = pending.KeyName;
                try { pending.Dispose(); } catch { }
                DeleteKey(keyName);
            }
        }

        private static CngKey CreateKey(out string keyName)
        {
            keyName = KeyNamePrefix + Guid.NewGuid().ToString("N");
            CngKeyCreationParameters parameters = new CngKeyCreationParameters
            {
                Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                KeyCreationOptions = CngKeyCreationOptions.MachineKey,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing
            };
            return CngKey.Create(CngAlgorithm.ECDsaP256, keyName, parameters);
        }

        private static void DeleteKey(string keyName)
        {
            try
            {
                if (CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
                {
                    using (CngKey key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
                    {
                        key.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                RemoteViewerLog.Error("DeviceIdentityStore.DeleteKey", "device key delete failed | keyName=" + keyName, ex);
            }
        }

        private static void ReadActiveKey(out string keyName, out DateTime createdUtc)
        {
            keyName = string.Empty;
            createdUtc = DateTime.MinValue;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath, false))
            {
                if (key == null) return;

                keyName = ((key.GetValue(KeyNameValue) as string) ?? string.Empty).Trim();
                DateTime parsed;
                if (DateTime.TryParse(key.GetValue(CreatedUtcValue) as string, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
                {
                    createdUtc = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
                }
            }
        }

        private static void WriteActiveKey(string keyName, DateTime createdUtc)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryPath, true))
            {
                key.SetValue(KeyNameValue, keyName ?? string.Empty, RegistryValueKind.String);
                key.SetValue(CreatedUtcValue, createdUtc.ToString("O", CultureInfo.InvariantCulture), RegistryValueKind.String);
            }
        }
    }
}
