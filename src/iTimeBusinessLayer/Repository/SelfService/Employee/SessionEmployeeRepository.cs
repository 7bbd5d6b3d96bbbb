/*
 * Lazily created single instance that loads SessionEmployee rows through SessionEmployee.Read.
 */
using iTimeBusinessLayer.Business.SelfService.Employee;
using System;
using System.Collections.Generic;
using System.Linq;

namespace iTimeBusinessLayer.Repository.SelfService.Employee
{
    public sealed class SessionEmployeeRepository
    {
        private static readonly Lazy<SessionEmployeeRepository> instance = new Lazy<SessionEmployeeRepository>(() => new SessionEmployeeRepository());

        private SessionEmployeeRepository() { }

        public static SessionEmployeeRepository Instance => instance.Value;

        /// <summary>
        /// Every employee who is, or is to become or stop being, a Self Service user.
        /// </summary>
        public List<SessionEmployee> SelfServiceEmployees()
        {
            // Any flag but 'N' qualifies, such as 'Y' or the 'D' set by
            // DeactivateAllActiveLeftEmployees. Rows with a NULL flag are excluded too, since NULL
            // <> 'N' is not true.
            return Database.Query("SELECT * FROM Employee WHERE EMP_SS_Employee <> @p0", SessionEmployee.Read, 'N');
        }

        public SessionEmployee FromClockNumberForSelfService(int clockNumber)
        {
            // No Self Service flag is checked here; an unknown clock number gives null.
            return Database.Query("SELECT * FROM Employee WHERE EMP_ClockNumber = @p0", SessionEmployee.Read, clockNumber).FirstOrDefault();
        }
    }
}
