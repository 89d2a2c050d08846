using System.Collections.Generic;

using DraraRel.WindowsAgent.Common.Windows;

using Microsoft.Win32;

namespace DraraRel.WindowsAgent.Common.WindowsRegistries;

/// <summary>
/// <see cref="RegistryKey"/> abstraction simple contract.
/// </summary>
public interface IWindowsRegistry
{
    /// <summary>
    /// Gets the service base path
    /// </summary>
    string RegistryServicePath { get; }

    /// <summary>
    /// Represents windows dns client registry path.
    /// </summary> 
    string RegistryDnsClientPath { get; }

    /// <summary>
    /// Gets the default registry directory name key.
    /// </summary>
    string DefaultWindowsRegistryKey { get; set; }

    /// <summary>
    /// Represents windows apps and services current installed.
    /// </summary>
    string RegistryUninstallBasePath { get; }

    /// <summary>
    /// Represents encrypted base of all credentials used by the windows service.
    /// </summary>
    string RegistrySecretsBasePath { get; }

    /// <summary>
    /// Gets a registry default path key value.
    /// </summary>
    string? GetKeyValue(string keyName, bool raiseException = false);

    /// <summary>
    /// Gets a registry default path key value.
    /// </summary>
    T? GetKeyValue<T>(string keyName, bool raiseException = false);

    /// <summary>
    /// Gets registry key and value.
    /// </summary>
    T? GetKeyValue<T>(string keyPath, string keyName, bool raiseException = false);

    /// <summary>
    /// Sets a key value into the default registry path.
    /// </summary>
    void SetKeyValue(string keyName, string keyValue);

    /// <summary>
    /// Sets a key value into the default registry path.
    /// </summary>
    void SetKeyValue<T>(string keyName, T keyValue);

    /// <summary>
    /// Sets a key value pair into a given registry path.
    /// </summary>
    void SetKeyValue<T>(string keyPath, string keyName, T keyValue);

    /// <summary>
    /// Sets registry key and value pair.
    /// </summary>
    void SetKeyValue(string keyBase, string keyName, string keyValue);

    /// <summary>
    /// Gets a string value from registry.
    /// </summary>
    string GetString(string keyPath, string keyName, string? defaultValue = null, bool raiseException = false);

    /// <summary>
    /// Sets a boolen key value pair into a given registry path.
    /// </summary>
    void SetBool(string keyPath, string keyName, bool keyValue);

    /// <summary>
    /// Gets a boolean value from registry.
    /// </summary>
    bool GetBool(string keyPath, string keyName, bool defaultValue, bool raiseException);

    /// <summary>
    /// Sets a number key value pair into a given registry path.
    /// </summary>
    void SetNumber(string keyPath, string keyName, long keyValue);

    /// <summary>
    /// Gets an Int64 value from registry.
    /// </summary>
    long GetNumber(string keyPath, string keyName, long defaultValue = -1, bool raiseException = false);

    /// <summary>
    /// Gets a sub key name from a given base key value, seeking for a property value.
    /// </summary>
    /// <param name="baseKeyStr">Registry path to start searching.</param>
    /// <param name="propertyName">Property name (i.e: DisplayName)</param>
    /// <param name="propertyValue">Seeking value to get and return its current sub key name (i.e: DraraRel Agent)</param>
    string GetSubKeyNameByPropertyValueStr(string baseKeyStr, string propertyName, string propertyValue);

    /// <summary>
    /// Sets a String value into registry.
    /// </summary>
    void SetString(string keyPath, string keyName, string keyValue);

    /// <summary>
    /// Indicates if a key path and key name exists.
    /// </summary>
    bool ExistsKey(string keyPath, string keyName);

    /// <summary>
    /// Gets a sub key names from a given path.
    /// </summary>
    IEnumerable<string> GetSubKeyNames(string keyPath);

    /// <summary>
    /// Gets a windows account from a given user account instance.
    /// </summary>
    Win32UserAccount GetUserInfo(UserAccount userAccount);

    /// <summary>
    /// Deletes a registry given subkey in a given path.
    /// </summary>
    void DeleteHklmSubKeyAndTree(string path, string subkey);

    /// <summary>
    /// Gets a registry object.
    /// </summary>
    RegistryKey GetRegistryKey(string registryPath, bool writable = false);
}
