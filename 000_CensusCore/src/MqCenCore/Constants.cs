namespace MqCenCore
{
    public class CenConstants
    {
        /// <summary>
        /// How an imported user signs in; stored as its int in the Authentication field.
        /// </summary>
        public enum AuthType
        {
            NotUsed = 0,
            Password = 1,
            GSuite = 2,
            AzureAD = 3
        }
    }

    /// <summary>
    /// The sign-in kinds of the Authentication field (same values as CenConstants.AuthType).
    /// </summary>
    public enum FSAuthenticationID
    {
        Password = 1,
        GSuite = 2,
        AzureAD = 3
    }

    public class IDUtilsConstants
    {
        /// <summary>
        /// The source an import rule reads from (the ImportSource column).
        /// </summary>
        public enum ConnectorType
        {
            Excel = 1,
            POWER_SCHOOL = 2,
            AzureAD = 3,
            Google = 4
        }
    }
}
