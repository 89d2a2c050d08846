/*
 * Settable snapshot of agent state: running and encrypted flags, version, host and user text, last
 * sync text, and an error code.
 */
using System;

namespace DraraRel.WindowsAgent.Common.TrayIcons
{
	public class TrayIconStatus
	{
		public bool IsRunning { get; set; }
		public bool IsEncrypted { get; set; }
		public string Version { get; set; }
		public string Hostname { get; set; }
		public string Username { get; set; }
		public string LastApiSync { get; set; }
		public TrayIconStatusCode ErrorCode { get; set; }
	}
}
