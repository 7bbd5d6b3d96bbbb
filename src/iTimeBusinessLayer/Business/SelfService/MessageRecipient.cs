/*
 * Finds the address for an employee's messages with one query. Its left joins bring the
 * supervisor's, department's and sub-department's emails into a single row, and the first
 * non-blank one, in that order, is kept.
 */
using iTimeBusinessLayer.Business.SelfService.Employee;
using System.Linq;

namespace iTimeBusinessLayer.Business.SelfService
{
    public static class MessageRecipient
    {
        /// <summary>
        /// Where an employee's messages go: the supervisor's email, else the department's, else the sub-department's, else null.
        /// </summary>
        public static string GetRecipientEmail(SessionEmployee employee)
        {
            // OfType drops DBNull values, so a missing or blank supervisor email falls through to
            // the department's. When no employee row matches, the list is empty and the result is
            // null.
            return Database.Query(
                "SELECT S.EMP_Email, D.DEP_Email, SD.SDP_Email FROM Employee E " +
                "LEFT JOIN Employee S ON S.EMP_ClockNumber = E.EMP_Supervisor_ClockNumber " +
                "LEFT JOIN Department D ON D.DEP_Code = E.EMP_DEP_Code " +
                "LEFT JOIN SubDepartment SD ON SD.SDP_Code = E.EMP_SDP_Code WHERE E.EMP_ClockNumber = @p0",
                reader => new[] { reader[0], reader[1], reader[2] }.OfType<string>().FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)),
                employee.data.EMP_ClockNumber).FirstOrDefault();
        }
    }
}
