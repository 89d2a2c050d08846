/*
 * Pairs a DNS client with the DnsClientType value describing it.
 */
using ARSoft.Tools.Net.Dns;
using DraraRel.WindowsAgent.Common.Dns;

namespace DraraRel.WindowsAgent.Dns
{
  public class DnsClientInfo
  {
    public IDnsClientBase LocalClient { get; set; }
    public DnsClientType DnsClientType { get; set; }
  }
}
