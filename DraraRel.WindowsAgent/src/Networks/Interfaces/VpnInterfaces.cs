/*
 * Carries two string sequences, names and descriptions, as plain settable properties with no
 * behaviour of its own.
 */
using DraraRel.WindowsAgent.Utils;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using log4net;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Networks.Interfaces
{
    public class VpnInterfaces
    {
        public IEnumerable<string> Names { get; set; }

        public IEnumerable<string> Descriptions { get; set; }
    }
 
}
