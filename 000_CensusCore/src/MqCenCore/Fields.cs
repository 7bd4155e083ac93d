using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A field of a project: Name is the column name; Caption is the Name with '_' as ' ' unless given.
    /// </summary>
    public class DtsFieldDef : Field
    {
        public DtsFieldDef(int id, string name, DataType dataType = DataType.vndbText, string caption = null)
            : base(id, name, caption, dataType)
        {
        }

        public string LabelCaption => Caption;
    }

    /// <summary>
    /// The fields of a project: the static DtsFieldDef members of the entity's DtsFields class.
    /// </summary>
    public class VNFieldCollection
    {
        private readonly List<DtsFieldDef> _fields = new List<DtsFieldDef>();

        public VNFieldCollection(Type dtsFieldsType)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            foreach (FieldInfo fi in dtsFieldsType.GetFields(flags))
            {
                if (fi.GetValue(null) is DtsFieldDef def)
                {
                    _fields.Add(def);
                }
            }
            foreach (PropertyInfo pi in dtsFieldsType.GetProperties(flags))
            {
                if (pi.GetValue(null) is DtsFieldDef def)
                {
                    _fields.Add(def);
                }
            }
        }

        public Field GetField(int id)
        {
            return _fields.FirstOrDefault(f => f.ID == id);
        }

        public Field GetField(Field field)
        {
            return field == null ? null : GetField(field.ID);
        }

        /// <summary>
        /// The field whose name or caption is the given text.
        /// </summary>
        public Field GetField(string nameOrCaption, bool ignoreCase)
        {
            StringComparison cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return _fields.FirstOrDefault(f => string.Equals(f.Name, nameOrCaption, cmp))
                ?? _fields.FirstOrDefault(f => string.Equals(f.Caption, nameOrCaption, cmp));
        }

        public bool Exists(int id)
        {
            return GetField(id) != null;
        }

        /// <summary>
        /// The display name of a choice ID; for the Location field the location's full name. "" if none.
        /// </summary>
        public string ConvertToChoiceName(Field field, int choiceId)
        {
            if (field.Name == "Location")
            {
                return VNDataStore.Current.ExecuteScalar("SELECT FullName FROM tblLocation WHERE nID = @p0", choiceId).IfNull();
            }
            return field.ChoiceValues.GetName(choiceId);
        }
    }
}
