/*
 * Produces a string identifier for this machine.
 */
namespace DraraRel.WindowsAgent.Windows
{
    public interface IUniqueMachineIdentifier
    {
        string Generate();
    }
}
