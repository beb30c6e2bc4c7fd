/*
 * Holds a login name and password pair as plain public fields.
 */
namespace AgentConfig {
    public class LoginData {
        public string Login;
        public string Password;
    }
}
