/*
 * Scans the ChromeOS device XML files in the server's import folder. In each file, it appends
 * "_DEPROVISIONED" to the annotated asset ID of every device whose status is DEPROVISIONED. A file
 * is saved again only if at least one row changed, and only its first table is written.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.IO;
using VNDBUtils;

namespace RecordImporter
{
    public class GoogleAssetDataConverter
    {
        private MqCensusSessionCore _session;
        public GoogleAssetDataConverter(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void Clean()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(VIZORInstallationPaths.ServerFolder(), "Import\\ExternalData\\ChromeOsDevices")))
            {
                // The comparison is case-sensitive, so a file ending in ".XML" is skipped.
                if (Path.GetExtension(file) == ".xml")
                {
                    DataSet dsGoogleXML = MqUtilsNET.XML.XMLADOFileToDataSet(file);
                    if (UpdateDeprovisionedAssets(dsGoogleXML))
                    {
                        new VNDBUtils.VNDataTable(dsGoogleXML.Tables[0]).SaveToADOXML(file);
                    }
                }
            }
        }
        private bool UpdateDeprovisionedAssets(DataSet dsGoogleAssets)
        {
            bool IsUpdated = false;
            if(dsGoogleAssets.Tables.Count > 0)
            {
                foreach(DataRow row in dsGoogleAssets.Tables[0].Rows)
                {
                    // Matches only the exact upper-case status text. Rows from exports without an
                    // AnnotatedAssetId column are left alone.
                    if(row.Get("Status") == "DEPROVISIONED" && row.ColumnExists("AnnotatedAssetId"))
                    {
                        string annotatedAssetId = row.Get("AnnotatedAssetId");
                        // Empty IDs are not changed. For example, "A123" becomes
                        // "A123_DEPROVISIONED".
                        if (!String.IsNullOrEmpty(annotatedAssetId))
                        {
                            annotatedAssetId += "_DEPROVISIONED";
                            row["AnnotatedAssetId"] = annotatedAssetId;

                            IsUpdated = true;
                        }
                    }
                }
            }
            return IsUpdated;
        }
    }
}
