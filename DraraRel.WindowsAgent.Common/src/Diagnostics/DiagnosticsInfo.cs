/*
 * Mutable holder for a reason, client id, host name, user name and timestamp that describe one
 * diagnostics run.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
	public class DiagnosticsInfo
	{
		public string Reason { get; set; }
		public string ClientId { get; set; }
		public string Hostname { get; set; }
		public string Username { get; set; }
		public DateTime Timestamp { get; set; }
	}
}
