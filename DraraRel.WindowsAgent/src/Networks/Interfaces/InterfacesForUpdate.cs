/*
 * Carries two lists of integers, one for entries that need updating and one for those already
 * restored, with no behaviour of its own.
 */
using DraraRel.WindowsAgent.Common.Network.Interfaces;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using log4net;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Networks.Interfaces
{
    public class InterfacesForUpdate
    {
        public List<int> NeedUpdate { get; set; }

        public List<int> AlreadyRestored { get; set; }
    }
}
