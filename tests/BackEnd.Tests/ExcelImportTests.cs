/*
 * Tests that the spreadsheet importer reads every CSV and XLSX file in a rule's import folder,
 * takes each column through the rule's mappings or a field of the same name, translates values
 * through the rule's mapped groups, and stores the run's totals on the rule. Each test builds a
 * Census, adds a rule, writes files under Import/<kind>/ImportFiles/<rule ID> in the census folder
 * and runs the importer once or twice. The users test builds its workbook with WriteXlsx, which
 * writes the smallest package of parts the test needs and zips it with Part.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using MqCenCore;
using RecordImporter;
using Xunit;

namespace BackEnd.Tests
{
    public class ExcelImportTests
    {
        [Fact]
        public void ImportUsers_CsvAndXlsxBecomeUsersWithOUGroupsAndCategory()
        {
            using (Census census = new Census())
            {
                ImportRule rule = census.AddRule("Users file", ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.Excel, IDUtilsConstants.ConnectorType.Excel,
                    "ID", UserAccount.DtsFields.ExternalID_Excel, "OU", UserAccount.DtsFields.Organizational_Unit, "Groups", UserAccount.DtsFields.Groups);
                // Both rows map an OU path to a group; the importer is expected to take the users'
                // groups from their OU column through these rows.
                census.Db.ExecuteNonQuery("INSERT INTO tblMappedGroup (RuleID, ExternalName, InternalName) VALUES (@p0, '/Students', 'Students'), (@p0, '/Staff', 'Teachers')", rule.ID);
                // The folder name is the rule's ID, so the importer finds these files only under
                // the rule they were written for.
                string folder = Directory.CreateDirectory(Path.Combine(census.Folder, "Import", "Users", "ImportFiles", rule.ID.ToString())).FullName;
                // UserName and First_Name have no mapping: they are mapped on the fly by field name.
                File.WriteAllText(Path.Combine(folder, "users.csv"), "ID,UserName,First_Name,OU\nS1,ann, Ann ,/Students\n");
                // One user per file, so the totals show whether a single run picked up both the
                // CSV and the workbook.
                WriteXlsx(Path.Combine(folder, "users.xlsx"), new[] { "ID", "UserName", "First_Name", "OU" }, new[] { "T1", "bob", "Bob", "/Staff" });

                new ExcelImporter(census.Session).ImportUsers();

                // The CSV holds " Ann " with spaces and the stored first name is "Ann", so values
                // are trimmed. "/Students" becomes group Students and category 1.
                Assert.Equal("S1|Ann|/Students|Students|1", User(census, "ann"));
                // "/Staff" becomes group Teachers, and the category follows the group as 4.
                Assert.Equal("T1|Bob|/Staff|Teachers|4", User(census, "bob"));
                // Two added users means both files in the folder were read in the same run.
                Assert.Equal("2", census.Value("SELECT Total_Added FROM tblConfig WHERE nID = @p0", rule.ID));
            }
        }

        [Fact]
        public void ImportAssets_NamesBecomeLocationAndTypeIDs_AndASecondRunUpdates()
        {
            using (Census census = new Census())
            {
                // The inserted choice and location are the first rows of their tables, so both get
                // ID 1, the value the final assertion expects.
                census.Db.ExecuteNonQuery("INSERT INTO tblChoice (FieldID, Name, Alias) VALUES (202, 'Laptop', 'Notebook')");
                census.Db.ExecuteNonQuery("INSERT INTO tblLocation (ParentID, Level, ShortName, FullName) VALUES (0, 3, 'Room 1', 'USA \\ Main \\ Room 1')");
                ImportRule rule = census.AddRule("Assets file", ImportRule.ImportEntityType.ASSET, ImportRule.SourceSystemType.Excel, IDUtilsConstants.ConnectorType.Excel,
                    "Serial", Asset.DtsFields.SerialNumber, "Type", Asset.DtsFields.AssetType, "Where", Asset.DtsFields.Location);
                string file = Path.Combine(Directory.CreateDirectory(Path.Combine(census.Folder, "Import", "Assets", "ImportFiles", rule.ID.ToString())).FullName, "assets.csv");
                // Type by name and by alias; location by short name and by full name.
                File.WriteAllText(file, "Name,Serial,Type,Where\nPC1,SN1,Laptop,room 1\nPC2,SN2,Notebook,USA \\ Main \\ Room 1\n");

                // The first run adds PC1 and PC2. "room 1" finds the location "Room 1", so short
                // names match regardless of case.
                new ExcelImporter(census.Session).ImportAssets();
                // An unknown type stays a name, so that asset is an error.
                File.WriteAllText(file, "Name,Serial,Type,Where\nPC1 renamed,SN1,Laptop,Room 1\nPC3,SN3,Desk,Room 1\n");
                // The second run finds PC1 by its serial SN1 and renames it. It rejects PC3, and
                // PC2 is left alone because it isn't in the file.
                new ExcelImporter(census.Session).ImportAssets();

                Assert.Equal("PC1 renamed|1|1;PC2|1|1", census.Value("SELECT group_concat(Name || '|' || AssetType || '|' || Location, ';') FROM (SELECT * FROM tblDts ORDER BY nID)"));
                // The totals are 0 added, 1 synchronized and 1 error, so they count only the
                // second run and not both.
                Assert.Equal("0|1|1", census.Value("SELECT Total_Added || '|' || Total_Synchronized || '|' || Total_Errors FROM tblConfig WHERE nID = @p0", rule.ID));
            }
        }

        private static string User(Census census, string userName)
        {
            // In SQLite, || yields NULL if any part is NULL, so one missing field makes the whole
            // string NULL and the assertion fails.
            return census.Value("SELECT ExternalID_Excel || '|' || First_Name || '|' || Organizational_Unit || '|' || Groups || '|' || Category FROM tblUser WHERE UserName = @p0", userName);
        }

        /// <summary>
        /// Writes a one-sheet workbook of inline-string cells.
        /// </summary>
        private static void WriteXlsx(string path, params string[][] rows)
        {
            // Inline-string cells carry their own text, so no shared-strings part is needed.
            // SecurityElement.Escape escapes XML metacharacters in each value. Cells have no r
            // references, so readers place them in order.
            string cells = string.Concat(rows.Select(r => "<row>" + string.Concat(r.Select(c => "<c t=\"inlineStr\"><is><t>" + SecurityElement.Escape(c) + "</t></is></c>")) + "</row>"));
            // This opening is shared by both relationship parts; each call below appends its
            // relationship type and target.
            string rel = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The content types declare the rels extension and the two XML parts that follow.
                // A part left out here is not recognised as workbook or worksheet.
                Part(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                // The package root relationship leads readers to the workbook; the workbook's own
                // relationship then leads to the sheet.
                Part(zip, "_rels/.rels", rel + "officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Part(zip, "xl/_rels/workbook.xml.rels", rel + "worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                // The sheet's r:id "r1" must match the Id in the workbook relationship part
                // written just above.
                Part(zip, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
                Part(zip, "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" + cells + "</sheetData></worksheet>");
            }
        }

        private static void Part(ZipArchive zip, string name, string xml)
        {
            // Disposing the writer flushes and closes the entry stream. In Create mode only one
            // entry can be open at a time, so each part must be closed before the next
            // CreateEntry.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(xml);
            }
        }
    }
}
