namespace DraraRel.WindowsAgent.Common.Configurations
{
	using System;
	using System.Collections.Generic;
	using System.Net;

	using ARSoft.Tools.Net.Dns;
	using Newtonsoft.Json;

	/// <summary>
	/// This class represents a configuration environment settings' item
	/// </summary>
	public class ConfigurationEnvironmentSettings
	{
		/// <summary>
		/// Gets/Sets the environment name
		/// </summary>
		public String Environment { get; set; }

		/// <summary>
		/// Gets/Sets a flag that is true if this environment is for a white label site
		/// </summary>
		public Boolean IsWhiteLabel { get; set; }

		/// <summary>
		/// Gets/Sets the API URL
		/// </summary>
		public String ApiUrl { get; set; }

		/// <summary>
		/// Gets/Sets the download URL
		/// </summary>
		public String DownloadUrl { get; set; }

		/// <summary>
		/// Gets/Sets the collection of certificate issuer for certificate pinning
		/// </summary>
		public IEnumerable<String> CertificateIssuer { get; set; }

		/// <summary>
		/// Gets/Sets the collection of IPv4 DNS servers
		/// </summary>
		public IEnumerable<IPAddress> IPv4DnsServers { get; set; }

		/// <summary>
		/// Gets/Sets the collection of IPv6 DNS servers
		/// </summary>
		public IEnumerable<IPAddress> IPv6DnsServers { get; set; }

		/// <summary>
		/// Gets/Sets the collection of TLS DNS servers
		/// </summary>
		public IEnumerable<TlsUpstreamServer> TlsDnsServers { get; set; }
	}
}
