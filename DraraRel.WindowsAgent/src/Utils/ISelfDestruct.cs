/*
 * Runs a self-destruct sequence from an uninstall PIN and a cleanReg flag.
 */
namespace DraraRel.WindowsAgent.Utils
{
    public interface ISelfDestruct
    {
        void SelfDestructSequence(string uninstallPIN, bool cleanReg);
    }
}
