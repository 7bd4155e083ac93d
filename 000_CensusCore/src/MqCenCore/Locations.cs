using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// The parts of a location's place, from the country down.
    /// </summary>
    public class LocationBase
    {
        public string Country { get; set; }
        public string City { get; set; }
        public string Building_School { get; set; }
        public string Floor { get; set; }
        public string Room { get; set; }
        public string RoomSubLocation { get; set; }
    }

    /// <summary>
    /// A location of the census (a tblLocation row). Its full name is its parents' names and its
    /// short name joined with " \ ", e.g. "USA \ New York \ West Campus".
    /// </summary>
    public class VNLocation : LocationBase
    {
        public const string Separator = " \\ ";

        public enum LevelEnum
        {
            Country = 1,
            City = 2,
            Building_School = 3,
            Floor_Department = 4,
            Room = 5
        }

        private readonly MqCensusSessionCore _session;
        private int? _parentID;

        public VNLocation(MqCensusSessionCore session)
        {
            _session = session;
        }

        internal VNLocation(MqCensusSessionCore session, DataRow row)
            : this(session)
        {
            ID = row.Get("nID").IfNullL();
            _parentID = row.Get("ParentID").IfNullL();
            Level = (LevelEnum)row.Get("Level").IfNullL();
            ShortName = row.Get("ShortName");
            Country = row.Get("Country");
            City = row.Get("City");
            Building_School = row.Get("Building_School");
            Floor = row.Get("Floor");
        }

        public int ID { get; private set; }

        public string ShortName { get; set; }

        public LevelEnum Level { get; set; }

        public int ParentID
        {
            get { return _parentID ?? 0; }
        }

        public void SetParentID(int parentID)
        {
            _parentID = parentID;
        }

        /// <summary>
        /// Adds the location unless one with the same full name exists; returns the ID either way.
        /// Without a parent ID set, the parent is the location named by the level above.
        /// </summary>
        public int Add()
        {
            string fullName = ResolveFullName((int)Level);
            VNLocation existing = _session.Locations.GetByFullName(fullName);
            if (existing != null)
            {
                ID = existing.ID;
                return ID;
            }

            if (_parentID == null && Level > LevelEnum.Country)
            {
                VNLocation parent = _session.Locations.GetByFullName(ResolveFullName((int)Level - 1));
                _parentID = parent == null ? 0 : parent.ID;
            }

            _session.DataStore.ExecuteNonQuery(
                "INSERT INTO tblLocation (ParentID, Level, ShortName, FullName, Country, City, Building_School, Floor) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                ParentID, (int)Level, ShortName, fullName, Country, City, Building_School, Floor);
            ID = (int)_session.DataStore.LastInsertRowId();
            return ID;
        }

        /// <summary>
        /// Joins Country, City, Building_School, Floor and Room down to the given level with " \ ";
        /// the part of the location's own level is its ShortName. Empty parts are left out.
        /// </summary>
        public string ResolveFullName(int level)
        {
            string[] parts = { Country, City, Building_School, Floor, Room };
            List<string> names = new List<string>();
            for (int i = 1; i <= level && i <= parts.Length; i++)
            {
                string part = i == (int)Level ? ShortName : parts[i - 1];
                if (!string.IsNullOrWhiteSpace(part))
                {
                    names.Add(part.Trim());
                }
            }
            return string.Join(Separator, names);
        }
    }

    public class VNLocationCollection
    {
        private readonly MqCensusSessionCore _session;

        public VNLocationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The location whose ID, full name or short name (ignoring case) is the key, in that
        /// order; null when none.
        /// </summary>
        public VNLocation FirstWithAnyKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            key = key.Trim();
            int id;
            if (int.TryParse(key, out id))
            {
                VNLocation byID = First("nID = @p0", id);
                if (byID != null)
                {
                    return byID;
                }
            }
            return GetByFullName(key) ?? GetByShortName(key);
        }

        public VNLocation GetByShortName(string shortName)
        {
            return First("ShortName = @p0 COLLATE NOCASE", shortName);
        }

        public VNLocation GetByFullName(string fullName)
        {
            return First("FullName = @p0 COLLATE NOCASE", fullName);
        }

        /// <summary>
        /// The ID of the location named by the deepest part of the OU path that names one
        /// (e.g. "/Staff/West Campus" tries "West Campus", then "Staff"); 0 when none.
        /// </summary>
        public int FindBestMatchFromOU(OrganizationalUnit ou, Field locationField)
        {
            for (int i = ou.Parts.Length - 1; i >= 0; i--)
            {
                VNLocation location = FirstWithAnyKey(ou.Parts[i]);
                if (location != null)
                {
                    return location.ID;
                }
            }
            return 0;
        }

        /// <summary>
        /// The census name of the country of an ISO country code: its three-letter ISO name, as the
        /// census names countries (USA); the code itself when unknown.
        /// </summary>
        public static string GetCountryName(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode))
            {
                return countryCode ?? "";
            }
            try
            {
                return new RegionInfo(countryCode.Trim()).ThreeLetterISORegionName;
            }
            catch (ArgumentException)
            {
                return countryCode;
            }
        }

        private VNLocation First(string where, object value)
        {
            DataTable table = _session.DataStore.Query("SELECT * FROM tblLocation WHERE " + where + " ORDER BY nID LIMIT 1", value);
            return table.Rows.Count == 0 ? null : new VNLocation(_session, table.Rows[0]);
        }
    }

    /// <summary>
    /// An organizational unit path such as "/Staff/West Campus".
    /// </summary>
    public class OrganizationalUnit
    {
        public OrganizationalUnit(string path)
        {
            Path = path ?? "";
            Parts = Path.Split('/').Select(p => p.Trim()).Where(p => p != "").ToArray();
        }

        public string Path { get; private set; }

        public string[] Parts { get; private set; }
    }
}
