/*
 * Nested classes mirror the school-list JSON: container, then schools, then a school array, then
 * each school's id, name and physical city. Their property names match the JSON keys.
 */
using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>
    /// GET ws/v1/district/school: {"schools": {"school": [...]}}; school is null past the last page.
    /// </summary>
    public class PowerSchoolSchoolContainer
    {
        public PowerSchoolSchools schools { get; set; }
    }

    public class PowerSchoolSchools
    {
        /// <summary>
        /// On a page past the end this list is null, so code that loops over it has to check for
        /// null first.
        /// </summary>
        public List<PowerSchoolSchoolDetail> school { get; set; }
    }

    public class PowerSchoolSchoolDetail
    {
        /// <summary>
        /// The school id is kept as text, not as a number.
        /// </summary>
        public string id { get; set; }
        public string name { get; set; }
        public PowerSchoolSchoolAddresses addresses { get; set; }
    }

    public class PowerSchoolSchoolAddresses
    {
        /// <summary>
        /// physical is the only kind of address this class has a property for.
        /// </summary>
        public PowerSchoolAddress physical { get; set; }
    }

    public class PowerSchoolAddress
    {
        public string city { get; set; }
    }
}
