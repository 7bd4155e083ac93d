using MqCenCore;

namespace ServiceCensusCore
{
    /// <summary>
    /// The user an external sign-in (e.g. a verified token) vouches for, and the account data
    /// to create that user with when needed.
    /// </summary>
    public class ExternalLogonInfo
    {
        public ExternalLogonInfo()
        {
            UserAccount = new UserAccountBase();
        }

        public string UserName { get; set; }

        public UserAccountBase UserAccount { get; private set; }
    }
}
