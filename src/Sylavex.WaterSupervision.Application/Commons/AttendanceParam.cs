/*
 * Plain data holders for attendance queries: a parameter set with date range, project, user and
 * paging fields, records for users and daily attendance, and a result that pairs a total count
 * with a list of records.
 */
using System.Collections.Generic;

namespace Sylavex.WaterSupervision.Commons
{
    public class AttendanceParam
    {
        /// <summary>
        /// Dates are plain strings, so nothing here checks their format.
        /// </summary>
        public string startDate { get; set; }
        public string endDate { get; set; }
        public string prjId { get; set; }
        public string prjName { get; set; }
        public string userId { get; set; }

        public int page { get; set; }

        public int rows { get; set; }


    }

    public class UserInform
    {
        public string? prjId { get; set; }
        public string userId { get; set; }
        public string userName { get; set; }
    }

    public class AttendanceInform
    {
        public string? prjId { get; set; }

        public string userId { get; set; }

        public string passDate { get; set; }
        public string inFirst { get; set; }
        public string outLast { get; set; }
        public string result { get; set; }
    }

    public class AttendanceInformResult
    {
        /// <summary>
        /// Nothing ties total to the length of rows.
        /// </summary>
        public int total { get; set; }

        public List<AttendanceInform> rows { get; set; }
    }




}
