/*
 * Checks the back end's converters against files in a Census folder. CSV text and typed object
 * lists are written as ADO XML and read back with XML.XMLADOFileToDataSet, and
 * GoogleAssetDataConverter.Clean is run on a saved ChromeOS device table. Each test compares whole
 * rows, which Rows flattens to "|"-joined strings, so an empty or missing value shows as nothing
 * between two bars.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MqUtilsNET;
using RecordImporter;
using VNDBUtils;
using Xunit;

namespace BackEnd.Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// Its properties, in declaration order, become the columns that follow the additional
        /// fields and tSID in ConvertToXML's output.
        /// </summary>
        public class Device
        {
            public string DeviceId { get; set; }
            public int Count { get; set; }
            public List<string> Tags { get; set; }
            public string Note { get; set; }
            public long Bytes { get; set; }
        }

        [Fact]
        public void ConvertCSVToXML_KeepsQuotedFieldsAndReadsBack()
        {
            using (Census census = new Census())
            {
                string csv = Path.Combine(census.Folder, "in.csv");
                // The quoted fields hold a comma, a doubled quote and a CRLF, a blank line
                // follows, and the last row has an empty field and XML special characters. The
                // expected rows show the blank line skipped and each field kept as written once
                // unquoted.
                File.WriteAllText(csv, "Name,Asset Tag,Note\r\n\"Smith, Ann\",T1,\"said \"\"hi\"\"\r\ntwice\"\r\n\r\nBob,,<&>\r\n");

                new Converter().ConvertCSVToXML(csv, new ExtDataConversionParams { OutputFolderPath = census.Folder, OutputFileName = "out.xml" });

                DataTable table = XML.XMLADOFileToDataSet(Path.Combine(census.Folder, "out.xml")).Tables[0];
                Assert.Equal("Name,Asset Tag,Note", string.Join(",", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                Assert.Equal(new[] { "Smith, Ann|T1|said \"hi\"\r\ntwice", "Bob||<&>" }, Rows(table));
            }
        }

        [Fact]
        public void ConvertToXML_WritesOneRowPerObject_AndNothingForAnEmptyList()
        {
            using (Census census = new Census())
            {
                ExtDataConversionParams output = new ExtDataConversionParams { OutputFolderPath = census.Folder, OutputFileName = "devices.xml", AdditionalFields = new[] { "Extra" } };
                List<Device> devices = new List<Device>
                {
                    new Device { DeviceId = "D1", Count = 3, Tags = new List<string> { "a", "b" }, Bytes = 5000000000 },
                    new Device { DeviceId = "D2", Note = "n" }
                };

                new Converter().ConvertToXML(devices, output);
                new Converter().ConvertToXML(new List<Device>(), new ExtDataConversionParams { OutputFolderPath = census.Folder, OutputFileName = "none.xml" });

                DataTable table = XML.XMLADOFileToDataSet(Path.Combine(census.Folder, "devices.xml")).Tables[0];
                Assert.Equal("Extra,tSID,DeviceId,Count,Tags,Note,Bytes", string.Join(",", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                // Null strings and unset numbers come back as empty text and 0, and Bytes keeps
                // 5000000000, beyond the int range. The Tags list {"a","b"} is read back as "a".
                Assert.Equal(new[] { "||D1|3|a||5000000000", "||D2|0||n|0" }, Rows(table));
                // An empty list writes no file at all.
                Assert.False(File.Exists(Path.Combine(census.Folder, "none.xml")));
            }
        }

        [Fact]
        public void Clean_MarksDeprovisionedDevicesInTheChromeOSExport()
        {
            using (Census census = new Census())
            {
                // The export is placed under the folder that ServerFolder() returns, not
                // census.Folder, because Clean gets only the session and is expected to find
                // devices.xml there.
                string folder = Directory.CreateDirectory(Path.Combine(VIZORInstallationPaths.ServerFolder(), "Import\\ExternalData\\ChromeOsDevices")).FullName;
                DataTable devices = new DataTable();
                devices.Columns.Add("Status");
                devices.Columns.Add("AnnotatedAssetId");
                devices.Rows.Add("ACTIVE", "A1");
                devices.Rows.Add("DEPROVISIONED", "A2");
                devices.Rows.Add("DEPROVISIONED", "");
                devices.Rows.Add("deprovisioned", "A4");
                new VNDataTable(devices).SaveToADOXML(Path.Combine(folder, "devices.xml"));

                new GoogleAssetDataConverter(census.Session).Clean();

                // Only the exact upper-case status with a non-empty asset id gets "_DEPROVISIONED"
                // appended; the lower-case row and the row with an empty id stay as they were.
                Assert.Equal(new[] { "ACTIVE|A1", "DEPROVISIONED|A2_DEPROVISIONED", "DEPROVISIONED|", "deprovisioned|A4" },
                    Rows(XML.XMLADOFileToDataSet(Path.Combine(folder, "devices.xml")).Tables[0]));
            }
        }

        private static string[] Rows(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
        }
    }
}
