/*
 * Platform kinds of a client, numbered explicitly from 1.
 */
namespace DraraRel.WindowsAgent.Clients
{
    public enum ClientType
    {
        Proxy = 1,
        Windows = 2,
        MacOs = 3,
        Linux = 4,
        Android = 5,
        Ios = 6,
        Embedded = 7
    }
}
