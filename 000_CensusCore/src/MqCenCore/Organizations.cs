/*
 * Reads and writes organizations in tblOrganization. OrganizationCollection runs the queries on
 * the session's DataStore and builds OrganizationAccount objects from rows. It hands each object
 * the session so ResolveCountry can look up its location. An account made with the public
 * constructor has no session until Create attaches one. Every lookup returns the match with the
 * lowest nID, or null.
 */
using System.Data;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// An organization (a tblOrganization row). Email holds the organization's email domain.
    /// </summary>
    public class OrganizationAccount
    {
        /// <summary>
        /// Null for an account built with the public constructor until Create calls SetSession.
        /// ResolveCountry checks for this.
        /// </summary>
        private MqCensusSessionCore _session;

        public OrganizationAccount()
        {
        }

        internal OrganizationAccount(MqCensusSessionCore session, DataRow row)
        {
            _session = session;
            // nID and LocationID are read through IfNullL rather than cast directly from the row.
            ID = row.Get("nID").IfNullL();
            Name = row.Get("Name");
            ExternalID = row.Get("ExternalID");
            Email = row.Get("Email");
            LocationID = row.Get("LocationID").IfNullL();
        }

        public int ID { get; internal set; }

        public string Name { get; set; }

        public string ExternalID { get; set; }

        public string Email { get; set; }

        public int LocationID { get; set; }

        /// <summary>
        /// The country of the organization's location; "" when it has none.
        /// </summary>
        public string ResolveCountry()
        {
            // With no session, or a LocationID of 0 or below, "" is returned without a query.
            if (_session == null || LocationID <= 0)
            {
                return "";
            }
            // The location is looked up by the ID's text through FirstWithAnyKey.
            VNLocation location = _session.Locations.FirstWithAnyKey(LocationID.ToString());
            if (location == null)
            {
                return "";
            }
            // A country-level location is its own country and gives its ShortName. A location at
            // any other level gives its Country property, passed through IfNull.
            return location.Level == VNLocation.LevelEnum.Country ? location.ShortName : location.Country.IfNull();
        }

        internal void SetSession(MqCensusSessionCore session)
        {
            _session = session;
        }
    }

    public class OrganizationCollection
    {
        private readonly MqCensusSessionCore _session;

        public OrganizationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// True when an organization has that name (ignoring case).
        /// </summary>
        public bool Exists(string name)
        {
            // COLLATE NOCASE makes the match ignore case, so "north school" finds a stored "North
            // School".
            return _session.DataStore.ExecuteScalar("SELECT COUNT(*) FROM tblOrganization WHERE Name = @p0 COLLATE NOCASE", name).IfNullL() > 0;
        }

        /// <summary>
        /// Adds the organization and returns its new ID.
        /// </summary>
        public int Create(OrganizationAccount organization)
        {
            // No ID is inserted; the database assigns it, and LastInsertRowId reads it back on the
            // same store right after. Nothing else should run on that connection between the two
            // calls.
            _session.DataStore.ExecuteNonQuery(
                "INSERT INTO tblOrganization (Name, ExternalID, Email, LocationID) VALUES (@p0, @p1, @p2, @p3)",
                organization.Name, organization.ExternalID, organization.Email, organization.LocationID);
            organization.ID = (int)_session.DataStore.LastInsertRowId();
            // Attaching the session lets the caller's object resolve its country from then on.
            organization.SetSession(_session);
            return organization.ID;
        }

        public OrganizationAccount FindWithExternalID(string externalID)
        {
            // An empty or null ID returns null without a query, so a blank ID never matches rows
            // whose ExternalID is empty.
            if (string.IsNullOrEmpty(externalID))
            {
                return null;
            }
            return First("ExternalID = @p0", externalID);
        }

        /// <summary>
        /// The organization whose email domain is the domain of the given email; null when none.
        /// </summary>
        public OrganizationAccount FindFromMemberEmail(string email)
        {
            int at = (email ?? "").LastIndexOf('@');
            string domain = (at >= 0 ? email.Substring(at + 1) : email ?? "").Trim();
            if (domain == "")
            {
                return null;
            }
            return First("Email = @p0 COLLATE NOCASE OR Email LIKE '%@' || @p0", domain);
        }

        private OrganizationAccount First(string where, object value)
        {
            // The condition goes into the SQL text and the value is passed as @p0. ORDER BY nID
            // LIMIT 1 makes the lowest-ID match win.
            DataTable table = _session.DataStore.Query("SELECT * FROM tblOrganization WHERE " + where + " ORDER BY nID LIMIT 1", value);
            return table.Rows.Count == 0 ? null : new OrganizationAccount(_session, table.Rows[0]);
        }
    }
}
