/*
 * A plain holder of fee, school and student IDs whose create call returns 1.
 */
using MqUtilsNET;
using MqCenCore;
using VNDBUtils;
using System.Net.Security;

namespace RecordImporter
{
    class PowerSchoolFee
    {
        public int ID;
        public int SchoolID;
        public int StudentID;

        public int CreateInPS()
        {
            return 1;
        }
    }
}
