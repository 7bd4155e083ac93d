/*
 * Produces ADO-format XML files, either from a CSV file through a DataTable, or from a list of
 * objects read by reflection. For objects, ObjectsToRecordset builds a disconnected in-memory
 * recordset of string columns. It wraps each object in ConvertibleObject, which adds one row when
 * ValidateAdd allows and writes each property as text. SaveRecordCustomFields then stamps extra
 * field values on the current row. The virtual IsException, Convert and ValidateAdd let a subclass
 * reroute single properties or filter objects. Most methods log and swallow exceptions, so a call
 * can end with a partial recordset, a null one, or no file.
 */
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

using ADODB;
using VNDBUtils;
using MqCenCore;
using MqUtilsNET;


namespace RecordImporter
{
	/// <summary>
	/// As given, the virtual members convert nothing and accept each object; subclasses change
	/// conversion by overriding them.
	/// </summary>
	public class Converter: IDataFieldConverter
	{
		/// <summary>
		/// Element type of the latest ObjectsToRecordset call, used only in its log messages.
		/// </summary>
		private Type _sourceObjectType;

        #region IDataFieldConverter Members
        public IImportRecordConverter CustomConverter { get; set; }

        /// <summary>
        /// Values that ConvertToXML writes onto each row after the object's own properties.
        /// </summary>
        public FieldValueCollection AdditionalFieldValues { get; set; }

		#endregion

		#region Methods for Public use
		/// <summary>
		/// Converts a CSV file to an ADO format XML file
		/// </summary>
		/// <param name="csvFile">The CSV file to convert.</param>
		/// <param name="conversionParams">Parameters to apply to the conversion.</param>
		public void ConvertCSVToXML(string csvFile, ExtDataConversionParams conversionParams)
		{
            try
            {
                // The output path is the output folder joined with the file name.
                String reportPathName = Path.Combine(conversionParams.OutputFolderPath, conversionParams.OutputFileName);
                MqEventLog.LogInformation("Converting csv from " + csvFile + " into XML file:" + reportPathName);

	            DataTable dbTable = CSV.CSVFileToDataSet(csvFile, true);

                // A null table writes no file.
                if (dbTable != null)
                {
                    // Column types are logged as the DataTable sees them and again after
                    // conversion to a recordset.
                    foreach (DataColumn dbColumn in dbTable.Columns)
                    {
                        MqEventLog.LogInformation(dbColumn.ColumnName + " is a " + dbColumn.DataType.ToString());
                    }
                    Recordset recordset = new VNDataTable(dbTable).ConvertToRecordset();
                    foreach (ADODB.Field csvField in recordset.Fields)
                    {
                        MqEventLog.LogInformation(csvField.Name + " is a " + csvField.Type.ToString());
                    }

                    XML.RecordsetToADOXML(recordset, reportPathName);
                }
                
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        public void ConvertToXML<T>(IList<T> sourceCollectionObjects, ExtDataConversionParams conversionParams)
        {
            try
            {
                String reportPathName = Path.Combine(conversionParams.OutputFolderPath, conversionParams.OutputFileName);
                MqEventLog.LogInformation("Converting objects into file:" + reportPathName);

                Recordset recordset = null;
                if (sourceCollectionObjects != null)
                {
                    recordset = ObjectsToRecordset(sourceCollectionObjects, conversionParams.AdditionalFields, this.AdditionalFieldValues);

                    MqEventLog.LogInformation("recordset.RecordCount: " + recordset.RecordCount, MqEventLog.EventLogLevel.LOW);

                    // An empty recordset writes no file; a null object list skips conversion and
                    // writing.
                    if (recordset.RecordCount != 0)
                    {
                        XML.RecordsetToADOXML(recordset, reportPathName);
                    }
                }

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }        
        }

		public Recordset ObjectsToRecordset<T>(IList<T> sourceCollectionObjects, IList<string> additionalFields, FieldValueCollection additionalFldValues)
		{			
			Recordset recordset = null;

			try
			{
				_sourceObjectType = typeof(T);
				MqEventLog.LogInformation("Converting objects from type:" + _sourceObjectType.Name);

				if (sourceCollectionObjects != null && sourceCollectionObjects.Count > 0)
				{ 
					// Columns come from the runtime type of the first element, not from T, and
					// these PropertyInfos are reused for each element, so elements should share
					// that type. A property that cannot be read from another element is logged and
					// left unset.
					PropertyInfo[] sourceObjProps = sourceCollectionObjects[0].GetType().GetProperties();
					// If column creation throws, the catch below logs it and null is returned.
					recordset = CreateRSToSave(sourceObjProps, additionalFields);
		
					foreach (T obj in sourceCollectionObjects)
					{
						ConvertibleObject<T> convertibleObj = new ConvertibleObject<T>(obj, this);
						convertibleObj.ConvertToRecord(recordset, sourceObjProps);

						// Runs after each object, whether or not ValidateAdd let it add a row, and
						// writes onto the recordset's current row.
						SaveRecordCustomFields(recordset, additionalFldValues);
					}
				}
				else
				{
					MqEventLog.LogInformation("No objects in the collection of " + _sourceObjectType);
				}

			}
			catch (Exception exc)
			{
                MqEventLog.LogError(exc);
			}

			return recordset;
		}

        private void SaveRecordCustomFields(Recordset recordset, FieldValueCollection fldValues)
        {
            // EOF means there is no current row to write to, e.g. when no object has been added
            // yet.
            if (recordset != null && fldValues != null && !recordset.EOF)
            { 
                foreach (FieldValue fldValue in fldValues)
                {
                    VNDBUtils.Field fld = fldValues.Project.Fields.GetField(fldValue.ID);
                    // Values whose census field has no same-named column are skipped.
                    if (MqCenUtils.FieldExistsInRec(recordset, fld.Name))
                    { 
                        recordset.Fields[fld.Name].Value = fldValue.Value;
                    }
                }
                // Commits the stamped values on the current row.
                recordset.Update();
            }        
        }
		#endregion

		#region Methods for both converters

		public static string RemoveSpecialCharacters(string str)
		{
			return str;
		}
		#endregion

		#region Private methods
		private Recordset CreateRSToSave(PropertyInfo[] objProps, IList<string> additionalFields)
		{	
			Recordset recordset = new ADODB.RecordsetClass();
            // No connection, plus a client-side keyset cursor with optimistic locking, gives an
            // in-memory recordset that accepts AddNew and Update.
            recordset.ActiveConnection = null;
            recordset.CursorLocation = CursorLocationEnum.adUseClient;
            recordset.CursorType = CursorTypeEnum.adOpenKeyset;
            recordset.LockType = LockTypeEnum.adLockOptimistic;


            // ADO accepts appended columns only while the recordset is closed, so this has to come
            // before Open.
            CreateRSFields(recordset, objProps, additionalFields);
            // Opening with no source creates the empty recordset from the appended columns.
            recordset.Open(Missing.Value, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, - 1);

			return recordset;
		}

		private void CreateRSFields(Recordset recordset, PropertyInfo[] props, IList<string> additionalFields)
		{
			// Column order: additional fields, the custom converter's required external fields,
			// tSID, then one column per property, each a wide string of up to 500 characters.
			// Names must be unique, because ADO rejects appending a name that already exists.
			if (additionalFields != null)
			{
				foreach (string fieldName in additionalFields)
				{
					recordset.Fields.Append(fieldName, DataTypeEnum.adVarWChar, 500, FieldAttributeEnum.adFldUnspecified, Missing.Value );
				}
			}
			if (this.CustomConverter != null && this.CustomConverter.RequiredMappedFields != null)
			{
				foreach (MappedField requiredField in this.CustomConverter.RequiredMappedFields)
				{
					recordset.Fields.Append(requiredField.ExternalFieldName, DataTypeEnum.adVarWChar, 500, FieldAttributeEnum.adFldUnspecified, Missing.Value );
				}
			}
            recordset.Fields.Append("tSID", DataTypeEnum.adVarWChar, 500, FieldAttributeEnum.adFldUnspecified, Missing.Value );

            foreach (PropertyInfo prop in props)
			{
				MqEventLog.LogInformation("Adding field to recordset: " + prop.Name);
				recordset.Fields.Append(prop.Name, DataTypeEnum.adVarWChar, 500, FieldAttributeEnum.adFldUnspecified, Missing.Value );
			}
		}

		#endregion
		#region Public Virtual Methods
		//allows for custom processing of exceptions or overrides
		public virtual bool IsException(PropertyInfo sourcePropInfo)
		{
			return false;
		}

		/// <summary>
		/// Returns the text for the column. It may rename the target column through targetFieldName
		/// and name a second column that gets the same text. The recordset itself arrives as
		/// targetConvertedValues.
		/// </summary>
		public virtual string Convert(object sourceObj, object sourceValue, PropertyInfo sourcePropInfo, object targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName)
		{
			additionalTargetFieldName = "";
			return "";
		}

		/// <summary>
		/// Returning false keeps the object out of the recordset.
		/// </summary>
		public virtual bool ValidateAdd<T>(T sourceValue)
		{
			return true;
		}

		#endregion

	}

	/*
	 * This class converts an object into an ADO record
	 */ 
	class ConvertibleObject<T>
	{
		T _objToConvert;
		IDataFieldConverter _converter;

		public ConvertibleObject(T objToConvert, IDataFieldConverter converter)
		{
			_objToConvert = objToConvert;
			_converter = converter;
		}

		public void ConvertToRecord(Recordset recordset, PropertyInfo[] props)
		{
			try
			{
				// With no converter no row is added. AddNew, copy and Update put each accepted
				// object's values into one new row.
				if (_converter != null)
				    if (_converter.ValidateAdd(_objToConvert))
				    {
					    recordset.AddNew(Missing.Value, Missing.Value);
					    CopyValuesToRS(recordset, props);
					    recordset.Update();
				    }
			}
			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
            }
		}

		private void CopyValuesToRS(Recordset recordset, PropertyInfo[] props)
		{
			try
			{
				foreach (PropertyInfo prop in props)
				{
					CopyPropertyValueToRS(recordset, prop);
				}
			}
			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
			}
		}

		private void CopyPropertyValueToRS(Recordset recordset, PropertyInfo property)
		{
			try
			{
				bool processException = true;

                // Properties without a same-named column are skipped, even ones the converter
                // would send to another column.
                if (MqCenUtils.FieldExistsInRec(recordset, property.Name))
				{
					var propValue = property.GetValue(_objToConvert);
					var convertedValue = string.Empty;
					var targetFieldName = property.Name;
					string additionalTargetFieldName = "";

					if (_converter != null && _converter.IsException(property))
					{
						convertedValue = _converter.Convert(_objToConvert, propValue, property, recordset, ref targetFieldName, out additionalTargetFieldName);
						processException = false;
					}
					if (processException)
					{
						// A null value becomes an empty string.
						if (propValue != null)
						{
							switch (GetValueType(propValue))
							{
								case DataType.CollectionType:
									convertedValue = ManageCollectionTypes(_objToConvert, property, propValue);
									break;
								case DataType.DateTimeType:
									// Short date in the current culture, so the time part is
									// dropped.
									convertedValue = ((DateTime)propValue).ToShortDateString();
									break;
								case DataType.IntegerType:
									convertedValue = ((int)propValue).ToString();
									break;
								case DataType.StringType:
									convertedValue = propValue.ToString();
									break;
								// Other simple values, such as long, decimal and bool, are
								// written as their text; other objects as an empty string.
								default:
									if (propValue is IConvertible)
										convertedValue = propValue.ToString();
									break;
							}

						}
						else
						{
							convertedValue = String.Empty;
						}
					}

                    convertedValue = Converter.RemoveSpecialCharacters(convertedValue);

                    // The text goes to the target column, which may have been renamed; a missing
                    // target only logs a warning.
                    if (MqCenUtils.FieldExistsInRec(recordset, targetFieldName))
                    {
                        recordset.Fields[targetFieldName].Value = convertedValue;
                    }
                    else
                    {
                        MqEventLog.LogWarning("[" + targetFieldName + "] doesn't exist in the target recordset.");
                    }
                    // A second target column named by the converter gets the same text.
                    if (!string.IsNullOrEmpty(additionalTargetFieldName))
                    {
                        if (MqCenUtils.FieldExistsInRec(recordset, additionalTargetFieldName))
                        {
                            recordset.Fields[additionalTargetFieldName].Value = convertedValue;
                        }
                        else
                        {
                            MqEventLog.LogWarning("[" + additionalTargetFieldName + "] doesn't exist in the target recordset.");
                        }
                    }
                }
			}
			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
			}
		}

		private enum DataType
		{
			IntegerType,
			StringType,
			CollectionType,
			DateTimeType,
			Unknown
		}

		private DataType GetValueType(object value)
		{
			// Collections are checked first, so arrays and lists count as collections whatever
			// their elements. Exact type checks follow, so e.g. a long or a DateTimeOffset falls
			// to Unknown.
			if (IsList(value))
				return DataType.CollectionType;
			else if (value.GetType() == typeof(DateTime))
				return DataType.DateTimeType;
			else if (value.GetType() == typeof(int))
				return DataType.IntegerType;
			else if (value.GetType() == typeof(string))
				return DataType.StringType;
			else
				return DataType.Unknown;
		}

		bool IsList(object value)
		{
			if(value is IList)
				return true;
			else if(IsGenericList(value))
				return true;
			return false;
		}

		bool IsGenericList(object value)
		{
			var type = value.GetType();
			return type.IsGenericType && typeof(List<>) == type.GetGenericTypeDefinition();
		}

		private string ManageCollectionTypes(object obj, PropertyInfo property, object value)
		{
			string convertedValue = string.Empty;
			// Example: a List<int> holding 7 and 8 gives "7". An empty list gives an empty string.
			// A first element that is null, or neither a string nor IConvertible, leaves the null
			// that TryCast wrote.
			if (((IList)value).Count > 0)
			{								
				// Only the first element is written, as text when it is a string or another
				// simple value such as an integer.
				object objFirst = ((IEnumerable)property.GetValue(obj)).Cast<Object>().FirstOrDefault();

				// try to cast to string
				if (ConvertibleObject<T>.TryCast(objFirst, out convertedValue)==true || objFirst is IConvertible)
				{
					convertedValue = objFirst.ToString();
				}
			}
			return convertedValue;
		}

		/// <summary>
		/// Succeeds only when obj already is a T0. For null or any other type, result gets T0's
		/// default and false is returned.
		/// </summary>
		static bool TryCast<T0>(object obj, out T0 result)
		{
			if (obj is T0)
			{
				result = (T0)obj; 
				return true;
			}
			result = default(T0);
			return false;
		}
	}
}
