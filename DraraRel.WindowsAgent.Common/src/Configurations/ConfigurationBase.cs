/*
 * Every setting except the environment list is read from appSettings again on each access. The
 * environment list is parsed from JSON on first use and then cached for the life of the object.
 * ApiUrl looks up one entry in that cached list, using the current Environment and IsWhiteLabel
 * values as the key.
 */
using System;
using System.Configuration;
using System.Net;
using DraraRel.WindowsAgent.Common.Configurations;
using DraraRel.WindowsAgent.Common.Extensions;
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Common
{
    /// <summary>
    /// Settings shared by the agent and the tray, read from the program's App.config appSettings.
    /// The "Environments" setting holds the environment list as JSON; the entry picked by
    /// Environment and IsWhiteLabel gives the API URL.
    /// </summary>
    public class ConfigurationBase
    {
        private ConfigurationEnvironmentSettingsCollection _environments;

        public string Environment => GetConfigurationValue(nameof(Environment));

        public bool IsWhiteLabel => GetConfigurationValue(nameof(IsWhiteLabel)).TryTo<bool>();

        public string ServiceName => GetConfigurationValue(nameof(ServiceName));

        public string WindowsHKLMRegistryKey => GetConfigurationValue(nameof(WindowsHKLMRegistryKey));

        /// <summary>
        /// The null-conditional gives null instead of throwing when the indexer yields null for the
        /// Environment and IsWhiteLabel pair.
        /// </summary>
        public string ApiUrl => Environments[Environment, IsWhiteLabel]?.ApiUrl;

        /// <summary>
        /// Parsed once, on first access; later edits to the setting are not seen. A missing setting
        /// is parsed as "[]", which gives an empty collection.
        /// </summary>
        public ConfigurationEnvironmentSettingsCollection Environments =>
            _environments ??= JsonConvert.DeserializeObject<ConfigurationEnvironmentSettingsCollection>(
                GetConfigurationValue(nameof(Environments)) ?? "[]", new IPAddressJsonConverter());

        public string GetConfigurationValue(string name)
        {
            // Gives null for a key that appSettings does not contain; callers such as Environments
            // and DnsQueryTimeout handle that null.
            return ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// Lets IPAddress members of the environment JSON appear as plain strings.
        /// </summary>
        private class IPAddressJsonConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(IPAddress);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // A JSON null gives a null address. Any other token is cast to string and parsed,
                // so a non-string token or bad text throws when Environments is first read.
                return reader.Value == null ? null : IPAddress.Parse((string)reader.Value);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Writes the address's text form, or JSON null for a null address.
                writer.WriteValue(value?.ToString());
            }
        }
    }
}
