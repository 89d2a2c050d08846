/*
 * Holds local domains and their IPv4 and IPv6 resolvers. HasLocalDomains is true only when there
 * is at least one domain and at least one resolver of either family.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using System;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
  public class DashboardLocalDomains
  {
    public IEnumerable<String> Domains { get; set; }
    public IEnumerable<String> ResolversIpV4 { get; set; }
    public IEnumerable<String> ResolversIpV6 { get; set; }
    public Boolean HasLocalDomains
    {
      get
      {
        return Domains.IsNotEmpty() && (ResolversIpV4.IsNotEmpty() || ResolversIpV6.IsNotEmpty());
      }
    }
  }
}
