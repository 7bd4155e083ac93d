/*
 * Writes an ADO recordset to an XML file and reads such a file back. RecordsetToADOXML first
 * builds one XML name per field, in field order. It uses that list both for the schema's
 * AttributeType entries and for the attributes on each z:row, so a row attribute matches its
 * column by name. XMLADOFileToDataSet goes the other way. It rebuilds the column list from the
 * AttributeType entries in order, takes each column's real name from rs:name when present, and
 * then reads each z:row against those names. All columns it produces are strings, whatever dt:type
 * says.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml;

namespace MqUtilsNET
{
    /// <summary>
    /// ADO's persisted XML format: an s:Schema with one s:AttributeType per field, then rs:data with
    /// one z:row per record whose attributes are the record's non-null values. A field whose name is
    /// not a valid XML name is written as c0, c1, ... with the real name in rs:name.
    /// </summary>
    public static class XML
    {
        private const string NsSchema = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
        private const string NsDataType = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882";
        private const string NsRowset = "urn:schemas-microsoft-com:rowset";
        private const string NsRow = "#RowsetSchema";

        /// <summary>
        /// Writes every record of the recordset to the file, replacing it if it exists (its folder is created when missing).
        /// </summary>
        public static void RecordsetToADOXML(ADODB.Recordset recordset, string filePath)
        {
            // GetFullPath gives a relative path a folder name to work with. CreateDirectory does
            // nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filePath)));
            List<ADODB.Field> fields = new List<ADODB.Field>();
            List<string> xmlNames = new List<string>();
            foreach (ADODB.Field field in recordset.Fields)
            {
                // A field with a name that is not allowed gets a name from its position. For
                // example, a third field called First Name becomes c2.
                xmlNames.Add(IsXmlName(field.Name) ? field.Name : "c" + fields.Count);
                fields.Add(field);
            }

            // The file is written without a byte-order mark or an XML declaration, and with
            // indentation.
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(filePath, settings))
            {
                writer.WriteStartElement("xml");
                // The four prefixes are declared on the root element. Later elements that use the
                // same namespaces then reuse these prefixes instead of declaring them again.
                writer.WriteAttributeString("xmlns", "s", null, NsSchema);
                writer.WriteAttributeString("xmlns", "dt", null, NsDataType);
                writer.WriteAttributeString("xmlns", "rs", null, NsRowset);
                writer.WriteAttributeString("xmlns", "z", null, NsRow);

                writer.WriteStartElement("s", "Schema", NsSchema);
                writer.WriteAttributeString("id", "RowsetSchema");
                writer.WriteStartElement("s", "ElementType", NsSchema);
                writer.WriteAttributeString("name", "row");
                writer.WriteAttributeString("content", "eltOnly");
                writer.WriteAttributeString("rs", "updatable", NsRowset, "true");
                for (int i = 0; i < fields.Count; i++)
                {
                    writer.WriteStartElement("s", "AttributeType", NsSchema);
                    writer.WriteAttributeString("name", xmlNames[i]);
                    // rs:name is written only for renamed fields. The reader falls back to the
                    // name attribute when rs:name is missing.
                    if (xmlNames[i] != fields[i].Name)
                    {
                        writer.WriteAttributeString("rs", "name", NsRowset, fields[i].Name);
                    }
                    // rs:number counts from 1 in field order.
                    writer.WriteAttributeString("rs", "number", NsRowset, (i + 1).ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("rs", "nullable", NsRowset, "true");
                    writer.WriteAttributeString("rs", "maydefer", NsRowset, "true");
                    writer.WriteAttributeString("rs", "write", NsRowset, "true");
                    writer.WriteStartElement("s", "datatype", NsSchema);
                    writer.WriteAttributeString("dt", "type", NsDataType, XmlType(fields[i].Type));
                    // maxLength holds the field's DefinedSize. Only int, boolean and dateTime get
                    // a type of their own; all other types are written as string.
                    writer.WriteAttributeString("dt", "maxLength", NsDataType, fields[i].DefinedSize.ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteStartElement("s", "extends", NsSchema);
                writer.WriteAttributeString("type", "rs:rowbase");
                // These three calls close, in order, extends, ElementType and Schema.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteStartElement("rs", "data", NsRowset);
                // Rows are written only when RecordCount is positive. Otherwise rs:data is written
                // as an empty element.
                if (recordset.RecordCount > 0)
                {
                    // MoveFirst makes the output start at the first record wherever the cursor
                    // was. When the loop ends, the recordset is left at EOF.
                    recordset.MoveFirst();
                    while (!recordset.EOF)
                    {
                        writer.WriteStartElement("z", "row", NsRow);
                        for (int i = 0; i < fields.Count; i++)
                        {
                            object value = fields[i].Value;
                            // Null values get no attribute at all. When the file is read back, a
                            // missing attribute becomes a null cell.
                            if (value != null && value != DBNull.Value)
                            {
                                writer.WriteAttributeString(xmlNames[i], XmlValue(value));
                            }
                        }
                        writer.WriteEndElement();
                        recordset.MoveNext();
                    }
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads an ADO XML file into a DataSet with one table: a text column per s:AttributeType,
        /// in order, and a row per z:row (missing attributes are null).
        /// </summary>
        public static DataSet XMLADOFileToDataSet(string filePath)
        {
            XmlDocument doc = new XmlDocument();
            using (System.IO.Stream stream = System.IO.File.OpenRead(filePath))
            {
                doc.Load(stream);
            }
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("s", NsSchema);
            ns.AddNamespace("rs", NsRowset);
            ns.AddNamespace("z", NsRow);

            DataSet dataSet = new DataSet();
            DataTable table = dataSet.Tables.Add("row");
            List<string> xmlNames = new List<string>();
            // The paths start at the document element. The mapped prefixes have to match the
            // namespace URIs the writer used, or nothing is selected.
            foreach (XmlElement attributeType in doc.DocumentElement.SelectNodes("s:Schema/s:ElementType/s:AttributeType", ns))
            {
                string xmlName = attributeType.GetAttribute("name");
                // The namespaced rs:name, when present, puts back the real field name in place of
                // a position name such as c2.
                string name = attributeType.HasAttribute("name", NsRowset) ? attributeType.GetAttribute("name", NsRowset) : xmlName;
                table.Columns.Add(name, typeof(string));
                xmlNames.Add(xmlName);
            }
            foreach (XmlElement zrow in doc.DocumentElement.SelectNodes("rs:data/z:row", ns))
            {
                DataRow row = table.NewRow();
                for (int i = 0; i < xmlNames.Count; i++)
                {
                    // Attributes are looked up by their plain, unprefixed name, which is how the
                    // writer puts values on z:row.
                    XmlAttribute attribute = zrow.GetAttributeNode(xmlNames[i]);
                    if (attribute != null)
                    {
                        // Cells are filled by index. This works because the columns were added in
                        // the same order as xmlNames.
                        row[i] = attribute.Value;
                    }
                }
                table.Rows.Add(row);
            }
            // AcceptChanges marks every loaded row as Unchanged, not Added.
            table.AcceptChanges();
            return dataSet;
        }

        /// <summary>
        /// A name passes only if it is a valid XML name without a colon and does not begin with xml
        /// in any letter case. So "First Name" fails because of the space, and "XmlData" fails
        /// because of its start.
        /// </summary>
        private static bool IsXmlName(string name)
        {
            try
            {
                XmlConvert.VerifyNCName(name);
                return !name.StartsWith("xml", StringComparison.OrdinalIgnoreCase);
            }
            catch (XmlException)
            {
                return false;
            }
        }

        private static string XmlType(ADODB.DataTypeEnum type)
        {
            switch (type)
            {
                case ADODB.DataTypeEnum.adInteger:
                    return "int";
                case ADODB.DataTypeEnum.adBoolean:
                    return "boolean";
                case ADODB.DataTypeEnum.adDate:
                    return "dateTime";
                default:
                    return "string";
            }
        }

        /// <summary>
        /// Values are turned into text without the current culture. A DateTime keeps whole seconds
        /// only and has no time zone. A bool becomes lowercase true or false. Any other value uses
        /// invariant formatting, so 1.5 stays "1.5".
        /// </summary>
        private static string XmlValue(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                return XmlConvert.ToString((bool)value);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
