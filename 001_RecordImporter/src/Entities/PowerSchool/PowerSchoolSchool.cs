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
        public List<PowerSchoolSchoolDetail> school { get; set; }
    }

    public class PowerSchoolSchoolDetail
    {
        public string id { get; set; }
        public string name { get; set; }
        public string school_number { get; set; }
        public PowerSchoolSchoolAddresses addresses { get; set; }
    }

    public class PowerSchoolSchoolAddresses
    {
        public PowerSchoolAddress physical { get; set; }
    }

    public class PowerSchoolAddress
    {
        public string street { get; set; }
        public string city { get; set; }
        public string state_province { get; set; }
        public string postal_code { get; set; }
    }
}
