/*
 * Classes mirror one page of a school's staff JSON. Under each staff record they nest the name,
 * the work email and one school affiliation. Property names use the JSON's lowercase keys with
 * underscores.
 */
using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>
    /// GET ws/v1/school/{id}/staff: {"staffs": {"staff": [...]}}; staff is null past the last page.
    /// </summary>
    public class PowerSchoolStaffContainer
    {
        public PowerSchoolStaffs staffs { get; set; }
    }

    public class PowerSchoolStaffs
    {
        /// <summary>
        /// This list is null on a page past the end, so code that pages through staff has to check
        /// for null before it loops.
        /// </summary>
        public List<PowerSchoolStaffDetail> staff { get; set; }
    }

    public class PowerSchoolStaffDetail
    {
        public string id { get; set; }
        /// <summary>
        /// The admin and teacher usernames are kept in separate properties, exactly as the JSON
        /// gives them.
        /// </summary>
        public string admin_username { get; set; }
        public string teacher_username { get; set; }
        /// <summary>
        /// PowerSchoolName is declared with the student classes and is shared by both.
        /// </summary>
        public PowerSchoolName name { get; set; }
        public PowerSchoolEmails emails { get; set; }
        public PowerSchoolSchoolAffiliations school_affiliations { get; set; }
    }

    public class PowerSchoolEmails
    {
        public string work_email { get; set; }
    }

    public class PowerSchoolSchoolAffiliations
    {
        /// <summary>
        /// school_affiliations holds a single school_affiliation object, not a list.
        /// </summary>
        public PowerSchoolSchoolAffiliation school_affiliation { get; set; }
    }

    /// <summary>
    /// type is the staff type (1 = teacher).
    /// </summary>
    public class PowerSchoolSchoolAffiliation
    {
        /// <summary>
        /// Because type is a string, a check for teachers has to compare it with the text "1".
        /// </summary>
        public string type { get; set; }
    }
}
