/*
 * Exposes one flag: whether inconclusive DNS resolutions are ignored.
 */
namespace DraraRel.WindowsAgent.Dns
{
    public interface IInconclusiveDNSResolutionStrategy
    {
        bool Ignore { get; }
    }
}
