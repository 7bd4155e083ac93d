/*
 * Classes mirror one page of a school's student JSON. Each student carries a name, an email, an
 * enrollment with a grade level and a schedule with a homeroom. PowerSchoolName is declared here
 * and is also used by the staff classes.
 */
using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>
    /// GET ws/v1/school/{id}/student: {"students": {"student": [...]}}; student is null past the
    /// last page.
    /// </summary>
    public class PowerSchoolStudentContainer
    {
        public PowerSchoolStudents students { get; set; }
    }

    public class PowerSchoolStudents
    {
        /// <summary>
        /// This list is null on a page past the end, so it has to be checked for null before it is
        /// used.
        /// </summary>
        public List<PowerSchoolStudentDetail> student { get; set; }
    }

    public class PowerSchoolStudentDetail
    {
        /// <summary>
        /// The id is kept as text, and it is separate from student_username.
        /// </summary>
        public string id { get; set; }
        public string student_username { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolContactInfo contact_info { get; set; }
        public PowerSchoolSchoolEnrollment school_enrollment { get; set; }
        public PowerSchoolScheduleSetup schedule_setup { get; set; }
    }

    public class PowerSchoolName
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
    }

    public class PowerSchoolContactInfo
    {
        /// <summary>
        /// email sits under contact_info. Staff records keep theirs as work_email under emails.
        /// </summary>
        public string email { get; set; }
    }

    public class PowerSchoolSchoolEnrollment
    {
        /// <summary>
        /// grade_level stays a string, so "10" compared with "9" is a text comparison, not a
        /// numeric one.
        /// </summary>
        public string grade_level { get; set; }
    }

    public class PowerSchoolScheduleSetup
    {
        /// <summary>
        /// home_room is kept as text.
        /// </summary>
        public string home_room { get; set; }
    }
}
