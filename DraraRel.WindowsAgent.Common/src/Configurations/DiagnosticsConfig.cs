namespace DraraRel.WindowsAgent.Common.Configurations
{
	using System;

	using Vanara.PInvoke;

	using DraraRel.WindowsAgent.Common.Diagnostics;

	/// <summary>
	/// This class represents the configuration for the diagnostics app
	/// </summary>
	public class DiagnosticsConfig
	{
		/// <summary>
		/// Gets constant number of script download retries
		/// </summary>
		public const Int32 SCRIPT_DOWNLOAD_RETRIES = 3;

		/// <summary>
		/// Gets the external info file name
		/// </summary>
		public const String INFO_FILE_NAME = "diagnostics_info.json";

		/// <summary>
		/// Gets the diagnostics primary script file name
		/// </summary>
		public const String SCRIPT_FILE_NAME = "diagnostics.bat";

		/// <summary>
		/// Gets the diagnostics primary script's download absolute path
		/// </summary>
		public const String SCRIPT_DOWNLOAD_URL = "/User_Agent/Windows/diagnostics.bat";

		/// <summary>
		/// Gets the diagnostics result's target file name format
		/// </summary>
		public const String TARGET_FILE_NAME = "diagnostics-{0}.zip";
	}
}
