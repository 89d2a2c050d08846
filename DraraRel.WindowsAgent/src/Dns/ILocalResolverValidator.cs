/*
 * Declares mapping a resolver list to a validated resolver list.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Dns
{
    public interface ILocalResolverValidator
    {
        IEnumerable<string> Validate(IEnumerable<string> resolvers);
    }
}
