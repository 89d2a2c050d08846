/*
 * Holds the identity fields of a Windows account, filled either from a WMI management object or
 * set directly by the registry lookup. UserAccountProvider uses IsValid to choose between those
 * two sources.
 */
using System.Management;

using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.Common.Windows
{
  public class Win32UserAccount
  {
    public Win32UserAccount() { }
    public Win32UserAccount(ManagementBaseObject mo) : this()
    {
      // Copies the management object's properties onto this instance through the SetPropertyValues
      // extension.
      this.SetPropertyValues(mo);
    }

    public string Caption { get; set; }

    public string Domain { get; set; }

    public string FullName { get; set; }

    public string Name { get; set; }

    public string SID { get; set; }

    public override string ToString()
    {
      return "\nUser Account Info" +
             "\nCaption: " + Caption +
             "\nDomain: " + Domain +
             "\nFullName: " + FullName +
             "\nName: " + Name +
             "\nSID: " + SID;
    }

    /// <summary>
    /// A SID is always required. With gdprEnabled set, the SID alone is enough. Otherwise a Caption
    /// and either a FullName or a Name must also be present; for example, a SID with an empty
    /// Caption gives false.
    /// </summary>
    public bool IsValid(bool gdprEnabled = false)
    {
      return SID.IsNotEmpty()
             && (gdprEnabled || (Caption.IsNotEmpty()
             && (FullName.IsNotEmpty() || Name.IsNotEmpty())));
    }
  }
}
