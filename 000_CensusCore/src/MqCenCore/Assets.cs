/*
 * Models assets stored in the assets project's table and the operations on them. Asset loads one
 * row by nID into the AssetBase properties and writes changes back through Record.Update.
 * AssetCollection finds an ID by one field value plus an optional extra SQL condition.
 * AssetCreator inserts a row through VNProject.Insert, putting the asset type first.
 * AssetTypeCollection resolves a type name to its choice ID through a ChoiceTable built on the
 * AssetType field. Every class keeps the VNProject or session it was given and queries that
 * session's DataStore, so the census must be open before any of them is used.
 */
using System;
using System.Data;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// The data of an asset. -5555 is "no ID" for Location and AllocatedToPerson.
    /// </summary>
    public class AssetBase
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string ExternalID { get; set; }
        public int AssetType { get; set; }
        public string SerialNumber { get; set; }
        public string AssetTag { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Location and AllocatedToPerson start at the no-ID marker. The Asset constructor
        /// overwrites them only when the row's column is not empty, so an asset without a row, or
        /// with an empty column, keeps -5555.
        /// </summary>
        public int Location { get; set; } = -5555;
        public int AllocatedToPerson { get; set; } = -5555;
        /// <summary>
        /// The Asset constructor does not fill AdditionalData, so it stays null unless a caller
        /// sets it.
        /// </summary>
        public FieldValueCollection AdditionalData { get; set; }
    }

    /// <summary>
    /// An asset of the assets project (a tblDts row).
    /// </summary>
    public class Asset : AssetBase
    {
        /// <summary>
        /// Column definitions of tblDts. The assets project's field list is built from this class
        /// by type, and VNProject.IsSavable checks a value's field ID against that list. A field
        /// must therefore be declared here before Insert or Update will write its column.
        /// </summary>
        public static class DtsFields
        {
            /// <summary>
            /// This is the nID key column. IsSavable drops it, so Insert and Update never write it.
            /// </summary>
            public static readonly DtsFieldDef ID = new DtsFieldDef(200, "nID", DataType.vndbNumber, "ID");
            public static readonly DtsFieldDef Name = new DtsFieldDef(201, "Name");
            public static readonly DtsFieldDef AssetType = new DtsFieldDef(202, "AssetType", DataType.vndbSingleChoice);
            public static readonly DtsFieldDef AssetTypeFull = new DtsFieldDef(203, "AssetTypeFull");
            public static readonly DtsFieldDef SerialNumber = new DtsFieldDef(204, "SerialNumber");
            public static readonly DtsFieldDef AssetTag = new DtsFieldDef(205, "AssetTag");
            public static readonly DtsFieldDef ExternalID = new DtsFieldDef(206, "ExternalID");
            public static readonly DtsFieldDef ExternalID_Excel = new DtsFieldDef(207, "ExternalID_Excel");
            public static readonly DtsFieldDef Location = new DtsFieldDef(208, "Location", DataType.vndbNumber);
            public static readonly DtsFieldDef Allocated_To_Person = new DtsFieldDef(209, "Allocated_To_Person", DataType.vndbNumber);
            public static readonly DtsFieldDef Manufacturer = new DtsFieldDef(210, "Manufacturer");
            public static readonly DtsFieldDef Organizational_Unit = new DtsFieldDef(211, "Organizational_Unit", DataType.vndbSingleChoice);
            public static readonly DtsFieldDef IntegrationSource = new DtsFieldDef(212, "IntegrationSource", DataType.vndbNumber);
            public static readonly DtsFieldDef Source_Enrollment_Time = new DtsFieldDef(213, "Source_Enrollment_Time");
            public static readonly DtsFieldDef ToDoActions = new DtsFieldDef(214, "ToDoActions");
            public static readonly DtsFieldDef Notes = new DtsFieldDef(215, "Notes");
            public static readonly DtsFieldDef Last_Imported_Date = new DtsFieldDef(216, "Last_Imported_Date", DataType.vndbDate);
            public static readonly DtsFieldDef Last_Imported_Time = new DtsFieldDef(217, "Last_Imported_Time", DataType.vndbTime);
            public static readonly DtsFieldDef Source_Type = new DtsFieldDef(218, "Source_Type", DataType.vndbNumber);
            public static readonly DtsFieldDef Source_Name = new DtsFieldDef(219, "Source_Name");
        }

        /// <summary>
        /// The project supplies the table name and session for the load in the constructor and for
        /// writes in Update.
        /// </summary>
        private readonly VNProject _project;

        /// <summary>
        /// Loads the asset with that ID.
        /// </summary>
        public Asset(VNProject project, int assetID)
        {
            _project = project;
            // The ID is set before the query, so when no row matches, the asset still carries the
            // requested ID. Its other properties keep their defaults: null text, type 0, and the
            // no-ID marker.
            ID = assetID;
            // The ID is passed as parameter @p0. Only the first row is read.
            DataTable table = project.Session.DataStore.Query("SELECT * FROM " + project.TableName + " WHERE nID = @p0", assetID);
            if (table.Rows.Count == 0)
            {
                return;
            }
            VNDataRow row = new VNDataRow(table.Rows[0]);
            Name = row.Get(DtsFields.Name.Name);
            ExternalID = row.Get(DtsFields.ExternalID.Name);
            AssetType = row.GetL(DtsFields.AssetType.Name);
            SerialNumber = row.Get(DtsFields.SerialNumber.Name);
            AssetTag = row.Get(DtsFields.AssetTag.Name);
            Notes = row.Get(DtsFields.Notes.Name);
            // The column text is tested for "" before GetL is called. An empty Location or
            // Allocated_To_Person column therefore leaves -5555 in place instead of whatever GetL
            // would make of empty text.
            if (row.Get(DtsFields.Location.Name) != "")
            {
                Location = row.GetL(DtsFields.Location.Name);
            }
            if (row.Get(DtsFields.Allocated_To_Person.Name) != "")
            {
                AllocatedToPerson = row.GetL(DtsFields.Allocated_To_Person.Name);
            }
        }

        /// <summary>
        /// Writes the values to the asset; false on failure.
        /// </summary>
        public bool Update(FieldValueCollection values)
        {
            // A new Record on the same project and ID does the write, so only the assets project's
            // own fields other than nID are stored. This object's properties are not refreshed
            // afterwards.
            return new Record(_project, ID).Update(values);
        }
    }

    public class AssetCollection
    {
        private readonly VNProject _project;

        public AssetCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The ID of the first asset whose field has the value and that meets the raw condition; 0 when none.
        /// </summary>
        public int GetAssetID(string fieldName, string value, string query)
        {
            // fieldName and query go into the SQL text as given, and only value is a parameter.
            // For example, ("SerialNumber", "X1", "AssetType = 4") on the assets project runs
            // SELECT nID FROM tblDts WHERE SerialNumber = @p0 AND (AssetType = 4).
            string sql = "SELECT nID FROM " + _project.TableName + " WHERE " + fieldName + " = @p0";
            if (!string.IsNullOrEmpty(query))
            {
                // The parentheses keep an OR inside the extra condition from widening the field
                // match.
                sql += " AND (" + query + ")";
            }
            // The scalar result is converted to an int through IfNullL.
            return _project.Session.DataStore.ExecuteScalar(sql, value).IfNullL();
        }
    }

    public class AssetCreator
    {
        private readonly VNProject _project;

        public AssetCreator(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// Inserts an asset of that type with the values; returns the new ID, 0 on failure.
        /// </summary>
        public int Create(int assetTypeID, FieldValueCollection values)
        {
            try
            {
                // The caller's collection is not changed. Its values are copied into a new
                // collection bound to this project, after the AssetType value.
                FieldValueCollection toSave = new FieldValueCollection(_project);
                toSave.Add(Asset.DtsFields.AssetType, assetTypeID);
                toSave.Add(values.List);
                // Insert drops values whose field is not in the project, or is nID. It returns the
                // new row's ID.
                return _project.Insert(toSave);
            }
            catch (Exception ex)
            {
                // Any exception, such as a database error, is logged and reported as 0.
                MqEventLog.LogError(ex);
                return 0;
            }
        }
    }

    /// <summary>
    /// Only the choice ID of the type is held.
    /// </summary>
    public class AssetType
    {
        public int ID { get; set; }
    }

    /// <summary>
    /// The asset types: the choices of the AssetType field.
    /// </summary>
    public class AssetTypeCollection
    {
        private readonly MqCensusSessionCore _session;

        public AssetTypeCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The asset type with that name or alias; null when unknown.
        /// </summary>
        public AssetType Get(string name)
        {
            // A new ChoiceTable is built on every call, so nothing is cached between lookups.
            ChoiceTable choices = new ChoiceTable(Asset.DtsFields.AssetType, _session.DataStore);
            int id = choices.GetID(name);
            // GetID gives 0 when neither a name nor an alias matches.
            if (id == 0)
            {
                return null;
            }
            return new AssetType { ID = id };
        }
    }
}
