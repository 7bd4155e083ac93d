/*
 * Mirrors the nested JSON of a student extension response so a deserializer can fill it: student
 * holds _extension_data, which holds one _table_extension with its name and a list of name/value
 * fields. The lower-case, underscored property names match the JSON keys exactly.
 */
using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>
    /// GET ws/v1/student/{id}?extensions=...:
    /// {"student": {"_extension_data": {"_table_extension": {"name": "...", "_field": [{"name": "...", "value": "..."}]}}}}
    /// </summary>
    public class PowerSchoolStudentExt
    {
        public PowerSchoolStudentExtDetail student { get; set; }
    }

    public class PowerSchoolStudentExtDetail
    {
        public PowerSchoolExtensionData _extension_data { get; set; }
    }

    public class PowerSchoolExtensionData
    {
        public PowerSchoolTableExtension _table_extension { get; set; }
    }

    public class PowerSchoolTableExtension
    {
        public string name { get; set; }
        public List<PowerSchoolExtensionField> _field { get; set; }
    }

    public class PowerSchoolExtensionField
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
