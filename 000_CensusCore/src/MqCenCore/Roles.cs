using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A department or job role: the choices of the users' Department and JobTitle fields.
    /// </summary>
    public class Role
    {
        public enum Type
        {
            Department,
            Job
        }

        /// <summary>
        /// The users field whose choices are the roles of that type.
        /// </summary>
        public static Field FieldOf(Type type)
        {
            return type == Type.Department ? UserAccount.DtsFields.Department : UserAccount.DtsFields.JobTitle;
        }
    }

    public class RolesMgr
    {
        private readonly MqCensusSessionCore _session;

        public RolesMgr(MqCensusSessionCore session)
        {
            _session = session;
        }

        public bool Exists(Role.Type type, string name)
        {
            return Choices(type).ValueExists(name);
        }

        /// <summary>
        /// Adds the role unless it exists; returns its choice ID.
        /// </summary>
        public int Add(Role.Type type, string name)
        {
            return Choices(type).AddChoiceToDB(name);
        }

        private ChoiceTable Choices(Role.Type type)
        {
            return new ChoiceTable(Role.FieldOf(type), _session.DataStore);
        }
    }
}
