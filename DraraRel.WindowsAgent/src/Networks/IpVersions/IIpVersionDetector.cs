/*
 * Runs IP version detection through Detect and exposes the outcome as a string.
 */
namespace DraraRel.WindowsAgent.Networks.IpVersions
{
    public interface IIpVersionDetector
    {
        string DetectedIpVersion { get; }
        void Detect();
    }
}
