/*
 * Registration state string codes: "0" means not registered, "1" means registered.
 */
namespace DraraRel.WindowsAgent.Clients {
    public class ClientRegistrationState {
        public const string NotRegistered = "0";
        public const string Registered = "1";
    }
}
