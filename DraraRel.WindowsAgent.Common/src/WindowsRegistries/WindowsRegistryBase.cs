/*
 * Gives string-path access to the Windows registry. Paths passed to GetRegistryKey and to the
 * static Registry calls start with a hive name such as HKEY_LOCAL_MACHINE. Several other methods
 * take paths relative to HKEY_LOCAL_MACHINE and strip an "HKEY..." prefix first. Readers catch
 * failures and return a default unless raiseException is set, while writers go through
 * Registry.SetValue with an explicit value kind. GetUserInfo reads a session's logon data for
 * UserAccountProvider.
 */
using System;
using System.Collections.Generic;

using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Windows;

using Microsoft.Win32;

namespace DraraRel.WindowsAgent.Common.WindowsRegistries
{
    public class WindowsRegistryBase : IWindowsRegistry
    {
        private const string REGISTRY_SESSION_DATA_SUB_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData";
        private const string REGISTRY_SERVICES_PATH = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services";
        private const string REGISTRY_DNS_CLIENT_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient";
        private const string REGISTRY_UNINSTALL_BASEPATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string REGISTRY_SECRETS_BASEPATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\DNSF";
        public string RegistryServicePath => REGISTRY_SERVICES_PATH;

        public string RegistryDnsClientPath => REGISTRY_DNS_CLIENT_PATH;

        /// <summary>
        /// Base path used by the overloads that take only a value name. It must hold a
        /// hive-prefixed path; if it is null, reads fail inside the try and return the default.
        /// </summary>
        public string DefaultWindowsRegistryKey { get; set; }

        public string RegistryUninstallBasePath => REGISTRY_UNINSTALL_BASEPATH;

        public string RegistrySecretsBasePath => REGISTRY_SECRETS_BASEPATH;

        /// <summary>
        ///     Fetches a value from the registry folder DefaultWindowsRegistryKey
        /// </summary>
        public string GetKeyValue(string keyName, bool raiseException = false)
        {
            // Reads a string value from DefaultWindowsRegistryKey, using the generic reader's
            // error handling.
            return GetKeyValue<string>(DefaultWindowsRegistryKey, keyName, raiseException);
        }

        public T GetKeyValue<T>(string keyName, bool raiseException = false)
        {
            return GetKeyValue<T>(DefaultWindowsRegistryKey, keyName, raiseException);
        }

        /// <summary>
        ///     Fetches a value from the registry folder you specify.
        /// </summary>
        public T GetKeyValue<T>(string keyPath, string keyName, bool raiseException = false)
        {
            try
            {
                // The default of T is passed as the fallback, so a missing value yields default(T)
                // before conversion. The key is opened and closed on each read, so values another
                // process wrote since are seen.
                using (var key = GetRegistryKey(keyPath))
                    return (key == null ? null : key.GetValue(keyName, default(T))).To<T>();
            }
            catch
            {
                // Without raiseException, any failure is swallowed and default(T) is returned,
                // whether from a bad hive, a short path, an unreadable key or a failed conversion.
                if (raiseException) throw;

                return default;
            }
        }

        public virtual void SetKeyValue(string keyName, string keyValue)
        {
            SetKeyValue(DefaultWindowsRegistryKey, keyName, keyValue);
        }

        public virtual void SetKeyValue(string keyBase, string keyName, string keyValue)
        {
            SetString(keyBase, keyName, keyValue);
        }

        public string GetString(
            string keyPath,
            string keyName,
            string defaultValue = null,
            bool raiseException = false
        )
        {
            try
            {
                // Passing true makes reader failures reach this catch, which turns them into
                // defaultValue unless raiseException is set.
                return GetKeyValue<string>(keyPath, keyName, true);
            }
            catch
            {
                if (raiseException) throw;
            }

            return defaultValue;
        }

        public bool GetBool(
            string keyPath,
            string keyName,
            bool defaultValue = false,
            bool raiseException = false
        )
        {
            try
            {
                // A missing value returns defaultValue; a DWORD as SetBool writes it is true when
                // non-zero. A value that does not convert ends in defaultValue unless
                // raiseException is set.
                return Convert.ToBoolean(Registry.GetValue(keyPath, keyName, defaultValue));
            }
            catch
            {
                if (raiseException) throw;
            }

            return defaultValue;
        }

        public long GetNumber(
            string keyPath,
            string keyName,
            long defaultValue = -1,
            bool raiseException = false
        )
        {
            try
            {
                // If the value name is absent, Registry.GetValue returns defaultValue (-1 unless
                // given). If the whole key is absent, it returns null, which Convert.ToInt64 turns
                // into 0.
                return Convert.ToInt64(Registry.GetValue(keyPath, keyName, defaultValue));
            }
            catch
            {
                if (raiseException) throw;
            }

            return defaultValue;
        }

        public virtual void SetString(string keyPath, string keyName, string keyValue)
        {
            // Registry.SetValue creates the key when it does not exist, so writes need no prior
            // key setup.
            Registry.SetValue(keyPath, keyName, keyValue);
        }

        public virtual void SetBool(string keyPath, string keyName, bool keyValue)
        {
            // The bool is stored as a DWORD, true as 1 and false as 0, which GetBool reads back.
            Registry.SetValue(keyPath, keyName, keyValue, RegistryValueKind.DWord);
        }

        public virtual void SetNumber(string keyPath, string keyName, long keyValue)
        {
            // Stored as a 64-bit QWORD, so GetNumber reads back any long.
            Registry.SetValue(keyPath, keyName, keyValue, RegistryValueKind.QWord);
        }

        public virtual void SetKeyValue<T>(string keyName, T keyValue)
        {
            SetKeyValue(DefaultWindowsRegistryKey, keyName, keyValue);
        }

        public virtual void SetKeyValue<T>(
            string keyPath, string keyName, T keyValue
        )
        {
            // Chooses the registry kind from the runtime type. For example, 5 is written as a
            // DWORD and 5L as a QWORD. A bool, a null or any other type throws ArgumentException,
            // because none of the type patterns match null.
            switch (keyValue)
            {
                case string _:
                    Registry.SetValue(keyPath, keyName, keyValue, RegistryValueKind.String);
                    break;
                case long _:
                    Registry.SetValue(keyPath, keyName, keyValue, RegistryValueKind.QWord);
                    break;
                case int _:
                    Registry.SetValue(keyPath, keyName, keyValue, RegistryValueKind.DWord);
                    break;
                case byte[] _:
                    Registry.SetValue(keyPath, keyName, keyValue, RegistryValueKind.Binary);
                    break;
                default: throw new ArgumentException("Unsupported type");
            }
        }

        public bool ExistsKey(
            string keyPath,
            string keyName

        )
        {
            // A null default means a missing key or a missing value name both read as not
            // existing.
            return (Registry.GetValue(keyPath, keyName, null) != null);
        }

        /// <summary>
        /// Opens baseKeyPath read-only through GetRegistryKey and tests whether keyPath exists
        /// beneath it.
        /// </summary>
        public bool ExistsPath(string baseKeyPath, string keyPath)
        {
            using (
                var registryKey = GetRegistryKey(baseKeyPath, false).OpenSubKey(keyPath)
            )
            {
                return (registryKey != null);
            }
        }

        public IEnumerable<string> GetSubKeyNames(string keyPath)
        {
            // Always reads under HKEY_LOCAL_MACHINE. A prefix is stripped only when it starts with
            // "HKEY". For example, "HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services" becomes
            // "SYSTEM\CurrentControlSet\Services". A missing key yields null rather than an empty
            // list.
            string subKey = keyPath.StartsWith("HKEY") ? keyPath.Substring(keyPath.IndexOf('\\') + 1) : keyPath; ;
            using (var localKey = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return localKey?.GetSubKeyNames();
            }
        }

        /// <summary>
        /// baseKeyStr is taken as relative to HKEY_LOCAL_MACHINE as given. The method returns the
        /// first subkey whose value under propertyName equals propertyValue, ignoring case.
        /// Non-string values turn into null through the "as" cast and never match. It returns
        /// string.Empty when nothing matches or the base key is missing.
        /// </summary>
        public string GetSubKeyNameByPropertyValueStr(string baseKeyStr, string propertyName, string propertyValue)
        {
            using (var localKey = Registry.LocalMachine.OpenSubKey(baseKeyStr))
            {
                foreach (var keyName in localKey?.GetSubKeyNames() ?? new string[0])
                {
                    using (var subKey = localKey.OpenSubKey(keyName))
                    {
                        var value = subKey.GetValue(propertyName) as string;
                        if (propertyValue.Equals(value, StringComparison.OrdinalIgnoreCase))
                        {
                            return keyName;
                        }
                    }
                }
            }
            return string.Empty;
        }

        public Win32UserAccount GetUserInfo(UserAccount userAccount)
        {
            // The session's data lives in a subkey named by the session id. For example, session 2
            // is read from SessionData\2.
            var registryPath = $@"{REGISTRY_SESSION_DATA_SUB_PATH}\{userAccount.SessionId}";
            if (ExistsPath(REGISTRY_SESSION_DATA_SUB_PATH, userAccount.SessionId.ToString()))
            {
                // Each missing value falls back to an empty string through GetString.
                var sid = GetString(registryPath, "LoggedOnUserSID", "");
                var samUser = GetString(registryPath, "LoggedOnSAMUser", "");
                var displayName = GetString(registryPath, "LoggedOnDisplayName", "");
                // Only the SID, Caption and FullName come from the registry. Domain and Name are
                // copied from the account passed in.
                return new Win32UserAccount
                {
                    SID = sid,
                    Domain = userAccount.Domain,
                    Caption = samUser,
                    FullName = displayName,
                    Name = userAccount.Username
                };
            }
            // Without session data, an empty account is returned instead of null. Its SID is
            // unset, so callers' SID checks reject it.
            return new Win32UserAccount();
        }

        /// <summary>
        ///     Generate a RegistryKey object from a string path. Path should start with registry hive as string.
        /// </summary>
        public RegistryKey GetRegistryKey(string registryPath, bool writable = false)
        {
            // For example, "HKLM\SOFTWARE\X" splits into HKLM, SOFTWARE and X. A path with no
            // backslash throws, so a bare hive cannot be opened.
            var parts = registryPath.Split('\\');
            if (parts.Length < 2)
            {
                throw new ArgumentException("Invalid registry path format. Expected format: 'HIVE\\SubKey\\Path'");
            }

            RegistryKey baseKey = null;
            // Upper-casing makes the hive match case-insensitive, and both the long and short hive
            // names are accepted.
            var hive = parts[0].ToUpperInvariant();

            switch (hive)
            {
                case "HKEY_CLASSES_ROOT":
                case "HKCR": baseKey = Registry.ClassesRoot; break;
                case "HKEY_CURRENT_USER":
                case "HKCU": baseKey = Registry.CurrentUser; break;
                case "HKLM":
                case "HKEY_LOCAL_MACHINE": baseKey = Registry.LocalMachine; break;
                case "HKEY_USERS":
                case "HKU": baseKey = Registry.Users; break;
                case "HKCC":
                case "HKEY_CURRENT_CONFIG": baseKey = Registry.CurrentConfig; break;
                default:
                    throw new ArgumentException("Unrecognized registry hive: " + hive);
            }

            // Rejoins everything after the hive, so "HKLM\SOFTWARE\X" opens "SOFTWARE\X" under
            // LocalMachine. OpenSubKey returns null when that subkey does not exist.
            string subKeyPath = string.Join("\\", parts, 1, parts.Length - 1);
            return baseKey.OpenSubKey(subKeyPath, writable);
        }

        public virtual void DeleteHklmSubKeyAndTree(string keyPath, string subkey)
        {
            // Opens the parent writable, because deleting a subtree needs write access.
            // NormalizedPath lets callers pass either a full or an HKEY_LOCAL_MACHINE-relative
            // path.
            using (var key = Registry.LocalMachine.OpenSubKey(NormalizedPath(keyPath), true))
            {
                // A missing parent key or subtree is ignored; the throw flag is false.
                key?.DeleteSubKeyTree(subkey, false);
                key?.Close();
            }
        }

        public string NormalizedPath(string keyPath)
        {
            // For example, "HKEY_LOCAL_MACHINE\SOFTWARE\X" becomes "SOFTWARE\X", while a relative
            // path is returned unchanged.
            return IsFullPath(keyPath) ? keyPath.Substring(keyPath.IndexOf('\\') + 1) : keyPath;
        }

        bool IsFullPath(string keyPath)
        {
            return keyPath.StartsWith("HKEY");
        }
    }
}
