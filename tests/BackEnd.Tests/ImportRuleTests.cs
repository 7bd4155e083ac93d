/*
 * Tests how UserImportRule and AssetImportRule match incoming rows to existing records, fill empty
 * values and count results. Each test seeds tables through the Census, adds a rule and reloads it
 * when its configuration changes afterwards, then imports a DataTable built by Table. Totals reads
 * back processed, synchronized, added and errors, in that order, as one string so a single
 * assertion checks all four.
 */
using System.Data;
using MqCenCore;
using RecordImporter;
using VNDBUtils;
using Xunit;

namespace BackEnd.Tests
{
    public class ImportRuleTests
    {
        [Fact]
        public void UserImport_MatchesExternalIDThenMacroSetsInOrder_AndLeavesLinkedAccounts()
        {
            using (Census census = new Census())
            {
                // The match sets are tried in order after the external ID. Sets are split by ';'
                // and the fields within a set by ','. A row matches through a set only when every
                // field of the set agrees.
                census.Db.ExecuteNonQuery("INSERT INTO tblSetting (Name, Value) VALUES ('UserMatchMacros', 'Last_Name,First_Name;email_1')");
                census.Db.ExecuteNonQuery("INSERT INTO tblUser (UserName, ExternalID_Excel, Email_1, First_Name, Last_Name) VALUES "
                    + "('a', 'X1', 'a@x', '', ''), ('b', '', 'b@x', '', ''), ('c', 'X9', 'c@x', '', ''), ('d', '', 'd@x', 'Dan', 'Doe')");
                ImportRule rule = census.AddRule("Users", ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.Excel, IDUtilsConstants.ConnectorType.Excel,
                    "ID", UserAccount.DtsFields.ExternalID_Excel, "Email", UserAccount.DtsFields.Email_1, "First", UserAccount.DtsFields.First_Name, "Last", UserAccount.DtsFields.Last_Name);
                // User a is already linked with sign-in type 1. The rule's ImportAuthType of 3 is
                // expected on new and newly linked accounts only.
                census.Db.ExecuteNonQuery("UPDATE tblUser SET Authentication = '1' WHERE UserName = 'a'");
                census.Db.ExecuteNonQuery("UPDATE tblConfig SET ImportAuthType = 3 WHERE nID = @p0", rule.ID);
                // The rule is reloaded so the object passed to the import carries the
                // ImportAuthType set after AddRule.
                rule = census.Rule(rule.ID);

                new UserImportRule(census.Session, rule).Import(Table("ID,Email,First,Last",
                    "X2,b@x,,",         // no external ID match: the email set finds b
                    "X3,c@x,,",         // c is linked to X9: not taken over, a new user
                    "X4,a@x,Dan,Doe",   // the name set comes first: d, not a
                    "X1,b@x,,"), null); // the external ID wins over the email: a

                // nID > 1 leaves out the first account row. Row order shows X4 went to d and X1
                // back to a, and a's email became b@x. The user made for X3 has no user name.
                Assert.Equal("a|X1|b@x;b|X2|b@x;c|X9|c@x;d|X4|a@x;|X3|c@x", census.Value(
                    "SELECT group_concat(ifnull(UserName, '') || '|' || ExternalID_Excel || '|' || Email_1, ';') FROM (SELECT * FROM tblUser WHERE nID > 1 ORDER BY nID)"));
                // 4 rows were processed. Three updated b, d and a, one added the X3 user, and none
                // failed.
                Assert.Equal("4|3|1|0", Totals(rule));
                // The sign-in type is set on new and newly linked accounts only.
                Assert.Equal("1;3;;3;3", census.Value("SELECT group_concat(ifnull(Authentication, ''), ';') FROM (SELECT * FROM tblUser WHERE nID > 1 ORDER BY nID)"));

                // A connector of the generic external ID does not take over an account linked to another record either.
                census.Db.ExecuteNonQuery("INSERT INTO tblUser (UserName, ExternalID, Email_1) VALUES ('e', 'G9', 'e@x')");
                ImportRule azure = census.AddRule("Azure", ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.AzureAD, IDUtilsConstants.ConnectorType.AzureAD,
                    "ID", UserAccount.DtsFields.ExternalID, "Email", UserAccount.DtsFields.Email_1);
                new UserImportRule(census.Session, azure).Import(Table("ID,Email", "G2,e@x"), null);
                // e keeps G9, and G2 becomes a new user with no user name, although its email
                // matches e.
                Assert.Equal("e|G9;|G2", census.Value("SELECT group_concat(ifnull(UserName, '') || '|' || ExternalID, ';') FROM (SELECT * FROM tblUser WHERE ExternalID <> '' ORDER BY nID)"));
            }
        }

        [Fact]
        public void UserImport_CategoryAndGroupsFillEachOther_DefaultsOnlyFillGaps_SignInAndLocationFromOUAreSet()
        {
            using (Census census = new Census())
            {
                ImportRule rule = census.AddRule("Users", ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.AzureAD, IDUtilsConstants.ConnectorType.AzureAD,
                    "ID", UserAccount.DtsFields.ExternalID, "First", UserAccount.DtsFields.First_Name, "Cat", UserAccount.DtsFields.Category, "Groups", UserAccount.DtsFields.Groups,
                    "OU", UserAccount.DtsFields.Organizational_Unit, "Loc", UserAccount.DtsFields.Location);
                census.Db.ExecuteNonQuery("INSERT INTO tblLocation (nID, ParentID, Level, ShortName, FullName) VALUES (7, 0, 3, 'West Campus', 'USA \\ West Campus')");
                census.Db.ExecuteNonQuery("UPDATE tblConfig SET ImportAuthType = 3 WHERE nID = @p0", rule.ID);
                // Each default fills the field only where an imported value is empty: U1 keeps
                // Ann, while U2's blank first name takes "Nobody".
                census.Db.ExecuteNonQuery("INSERT INTO tblDefaultValue (RuleID, FieldID, DefaultValue) VALUES (@p0, 102, 'Nobody'), (@p0, 115, 'District')", rule.ID);

                // U1 has groups but no category, so it gets category 1 from Students. U2 has
                // category 4 but no groups, so it gets Teachers. "All" is placed ahead of each
                // user's groups.
                new UserImportRule(census.Session, census.Rule(rule.ID)).Import(Table("ID,First,Cat,Groups,OU,Loc",
                    "U1,Ann,,Students;Chess,/Staff/West Campus/Room 2,?",
                    "U2,,4,,,"), new[] { "All" });

                // U1's location 7 comes from the "West Campus" segment of its OU path, since "?"
                // matches no location. U2 has no OU and gets no location.
                Assert.Equal("U1|Ann|1|All;Students;Chess|District|3|1|7;U2|Nobody|4|All;Teachers|District|3|1|", census.Value(
                    "SELECT group_concat(ExternalID || '|' || First_Name || '|' || Category || '|' || Groups || '|' || Organization || '|' || Authentication || '|' || Can_Log_In || '|' || ifnull(Location, ''), ';') FROM (SELECT * FROM tblUser WHERE nID > 1 ORDER BY nID)"));
            }
        }

        [Fact]
        public void AssetImport_MatchesExternalIDThenSerialThenTagWithinType_AndATypelessAssetIsAnError()
        {
            using (Census census = new Census())
            {
                // These choices give IDs 1 and 2 to the types used in the AssetType column. e4 is
                // the only asset of type 2.
                census.Db.ExecuteNonQuery("INSERT INTO tblChoice (nID, FieldID, Name) VALUES (1, 202, 'Laptop'), (2, 202, 'Tablet')");
                census.Db.ExecuteNonQuery("INSERT INTO tblDts (Name, AssetType, ExternalID_Excel, SerialNumber, AssetTag) VALUES "
                    + "('e1', '1', 'E1', 'S1', ''), ('e2', '1', '', 'S2', 'T2'), ('e3', '1', '', '', 'T3'), ('e4', '2', '', 'S4', '')");
                ImportRule rule = census.AddRule("Assets", ImportRule.ImportEntityType.ASSET, ImportRule.SourceSystemType.Excel, IDUtilsConstants.ConnectorType.Excel,
                    "Ext", Asset.DtsFields.ExternalID_Excel, "Serial", Asset.DtsFields.SerialNumber, "Tag", Asset.DtsFields.AssetTag,
                    "Type", Asset.DtsFields.AssetType, "Name", Asset.DtsFields.Name);
                census.Db.ExecuteNonQuery("INSERT INTO tblDefaultValue (RuleID, FieldID, DefaultValue) VALUES (@p0, 201, 'Unnamed')", rule.ID);
                rule = census.Rule(rule.ID);

                new AssetImportRule(census.Session, rule).Import(Table("Ext,Serial,Tag,Type,Name",
                    ",,T3,1,",       // asset tag: e3, named by the default
                    ",S2,T3,1,n2",   // serial number before asset tag: e2
                    "E1,S2,,1,n1",   // external ID before serial number: e1
                    ",S4,,1,n4",     // S4 is a tablet: a new laptop
                    ",S5,,,n5"));    // no type: not created

                Assert.Equal("n1|S2;n2|S2;Unnamed|;e4|S4;n4|S4", census.Value("SELECT group_concat(Name || '|' || SerialNumber, ';') FROM (SELECT * FROM tblDts ORDER BY nID)"));
                // 5 rows were processed. Three updated e3, e2 and e1, one added n4, and one failed
                // because it has no type.
                Assert.Equal("5|3|1|1", Totals(rule));
            }
        }

        [Fact]
        public void AssetImport_ReusedAssetTagsAreNotMatched()
        {
            using (Census census = new Census())
            {
                // With this setting, asset tags are not used for matching, so a row with tag T1
                // creates a new asset next to "old".
                census.Db.ExecuteNonQuery("INSERT INTO tblSetting (Name, Value) VALUES ('INVENTORY_ASSETTAG_WILLBE_REUSED', '1')");
                census.Db.ExecuteNonQuery("INSERT INTO tblDts (Name, AssetType, AssetTag) VALUES ('old', '1', 'T1')");
                ImportRule rule = census.AddRule("Assets", ImportRule.ImportEntityType.ASSET, ImportRule.SourceSystemType.Excel, IDUtilsConstants.ConnectorType.Excel,
                    "Tag", Asset.DtsFields.AssetTag, "Type", Asset.DtsFields.AssetType, "Name", Asset.DtsFields.Name);

                new AssetImportRule(census.Session, rule).Import(Table("Tag,Type,Name", "T1,1,new"));

                Assert.Equal("old;new", census.Value("SELECT group_concat(Name, ';') FROM (SELECT * FROM tblDts ORDER BY nID)"));
            }
        }

        private static string Totals(ImportRule rule)
        {
            return rule.TotalProcessed + "|" + rule.TotalSynchronized + "|" + rule.TotalAdded + "|" + rule.TotalErrors;
        }

        private static DataTable Table(string header, params string[] rows)
        {
            // All columns are strings. An empty field becomes an empty string, never DBNull.
            DataTable table = new DataTable();
            foreach (string column in header.Split(','))
            {
                table.Columns.Add(column, typeof(string));
            }
            foreach (string row in rows)
            {
                // Values are split on ',' with no quoting, so a cell cannot contain a comma. A row
                // with more values than the header has columns makes Rows.Add throw.
                table.Rows.Add(row.Split(','));
            }
            return table;
        }
    }
}
