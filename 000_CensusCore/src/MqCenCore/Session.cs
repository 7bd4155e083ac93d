/*
 * Opens and closes a census: a SQLite file whose schema script, embedded as the Census.sql
 * resource, runs on every open. Open makes the new store VNDataStore.Current and remembers the
 * previous one, so CloseSession can restore it if it is still open. OpenSession and
 * OpenTrustedSession both open the file first and then check the user, closing again when the
 * check fails, so DataStore is null after a failed open. The project list is created once per
 * session and the settings on first use. The other collections are created anew on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Mono.Data.Sqlite;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A session on one census: the SQLite file of the census.
    /// </summary>
    public class MqCensusSessionCore
    {
        private VNProjectCollection _projects;
        private ConfigurationItemManager _settings;
        /// <summary>
        /// The store that was current when this session opened. It is cleared on close.
        /// </summary>
        private VNDataStore _previousCurrent;

        public MqCensusSessionCore()
        {
            _projects = new VNProjectCollection(this);
        }

        public VNDataStore DataStore { get; private set; }

        public VNProjectCollection Projects
        {
            get { return _projects; }
        }

        public ConfigurationItemManager Settings
        {
            get
            {
                // Created on first use and then reused for the rest of the session.
                if (_settings == null)
                {
                    _settings = new ConfigurationItemManager(this);
                }
                return _settings;
            }
        }

        /// <summary>
        /// Each read builds a new collection holding only the session, so nothing is cached between
        /// reads.
        /// </summary>
        public OrganizationCollection Organizations => new OrganizationCollection(this);

        public VNLocationCollection Locations => new VNLocationCollection(this);

        public UserAccountCollection UserAccounts => new UserAccountCollection(this);

        public AssetTypeCollection AssetTypes => new AssetTypeCollection(this);

        /// <summary>
        /// Every read loads all import rules again.
        /// </summary>
        public List<ImportRule> ImportRules => ImportRuleCollection.LoadAll(this);

        /// <summary>
        /// Opens the census for a user whose password matches the stored SHA-256 hash.
        /// </summary>
        public bool OpenSession(string userName, string password, string cenSessionFile)
        {
            // Open first closes any store this session already holds.
            Open(cenSessionFile);
            string stored = DataStore.ExecuteScalar("SELECT Password FROM tblUser WHERE UserName = @p0", userName).IfNull();
            // The stored value is compared, ignoring case, with the lowercase hex SHA-256 of the
            // password. An unknown user or an empty stored value never matches.
            if (stored != "" && string.Equals(stored, HashPassword(password), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            CloseSession();
            return false;
        }

        /// <summary>
        /// Opens the census for an existing user; the token is not compared.
        /// </summary>
        public bool OpenTrustedSession(string user, string cenSessionFile, string token)
        {
            Open(cenSessionFile);
            // Succeeds when at least one tblUser row has this user name.
            if (DataStore.ExecuteScalar("SELECT COUNT(*) FROM tblUser WHERE UserName = @p0", user).IfNullL() > 0)
            {
                return true;
            }
            CloseSession();
            return false;
        }

        public void CloseSession()
        {
            if (DataStore == null)
            {
                return;
            }
            DataStore.Connection.Close();
            // Current is changed only when it still points at this session's store. A store that
            // became current later is left alone.
            if (VNDataStore.Current == DataStore)
            {
                // Another session opened before this one and still open becomes the current one again.
                bool previousOpen = _previousCurrent != null && _previousCurrent.Connection.State == System.Data.ConnectionState.Open;
                VNDataStore.Current = previousOpen ? _previousCurrent : null;
            }
            // Cleared on both paths, so a later close cannot restore an old store.
            _previousCurrent = null;
            DataStore = null;
        }

        public VNProject OpenProject(VNProject.ProjTemplate template)
        {
            return Projects.Get(template);
        }

        private void Open(string cenSessionFile)
        {
            CloseSession();
            // A relative file name is combined with the server folder, while a rooted path is used
            // as given. For example, "school.cen" becomes that folder plus "school.cen".
            string path = cenSessionFile;
            if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(VIZORInstallationPaths.ServerFolder(), path);
            }

            SqliteConnection connection = new SqliteConnection("Data Source=" + path);
            connection.Open();

            string schema;
            // The whole script runs as one command on every open, including opens of an existing
            // census, so its statements must succeed on a file that already has the schema.
            using (Stream stream = typeof(MqCensusSessionCore).Assembly.GetManifestResourceStream("Census.sql"))
            using (StreamReader reader = new StreamReader(stream))
            {
                schema = reader.ReadToEnd();
            }
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = schema;
                cmd.ExecuteNonQuery();
            }

            DataStore = new VNDataStore(connection);
            // The current store is saved before it is replaced, so CloseSession can put it back.
            _previousCurrent = VNDataStore.Current;
            VNDataStore.Current = DataStore;
        }

        private static string HashPassword(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // A null password is hashed as "". Each byte becomes two lowercase hex digits,
                // giving 64 characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// The service logon file: lines User=... and CenSessionFile=...
    /// </summary>
    public class VNLogonInfoFile
    {
        public static string GetServiceLogonInfoFile()
        {
            return Path.Combine(VIZORInstallationPaths.ServerFolder(), "ServiceLogon.info");
        }

        public VNLogonInfoFile(string path)
        {
            User = "";
            CenSessionFile = "";
            // When the file is missing, User and CenSessionFile stay "".
            if (!File.Exists(path))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                int pos = line.IndexOf('=');
                // Lines with no '=', or starting with '=', are skipped. The split is at the first
                // '=', so a value may itself contain '='.
                if (pos <= 0)
                {
                    continue;
                }
                // Keys match ignoring case, and key and value are trimmed, so " user = svc " gives
                // User "svc". A key that repeats keeps its last value.
                string key = line.Substring(0, pos).Trim();
                string value = line.Substring(pos + 1).Trim();
                if (key.Equals("User", StringComparison.OrdinalIgnoreCase))
                {
                    User = value;
                }
                else if (key.Equals("CenSessionFile", StringComparison.OrdinalIgnoreCase))
                {
                    CenSessionFile = value;
                }
            }
        }

        public string User { get; private set; }

        public string CenSessionFile { get; private set; }
    }
}
