namespace DraraRel.WindowsAgent.Common.Configurations
{
	using System;
	using System.Collections.Generic;

	using Newtonsoft.Json;

	/// <summary>
	/// This class represents a strongly type list of <see cref="ConfigurationEnvironmentSettings"/>
	/// </summary>
	public class ConfigurationEnvironmentSettingsCollection : List<ConfigurationEnvironmentSettings>
	{
		/// <summary>
		/// Gets an instance associated with the given environment name string and white label flag
		/// </summary>
		/// <param name="environment">the given environment name string</param>
		/// <param name="isWhiteLabel">a flag indicating if it is for white label site</param>
		/// <returns>An instance of <see cref="ConfigurationEnvironmentSettings"/>; else null if argument is invalid or none found</returns>
		public ConfigurationEnvironmentSettings this[String environment, Boolean isWhiteLabel]
		{
			// List.Find returns the first match, so if two entries share an environment and
			// white-label flag, the later one is never returned. Names compare with ordinal,
			// case-sensitive equality; a null name matches only null entries.
			get { return this.Find(o => (o.Environment == environment && o.IsWhiteLabel == isWhiteLabel)); }
		}
	}
}
