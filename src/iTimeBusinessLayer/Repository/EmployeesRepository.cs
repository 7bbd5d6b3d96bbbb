using System;

namespace iTimeBusinessLayer.Repository
{
    public sealed class EmployeesRepository
    {
        private static readonly Lazy<EmployeesRepository> instance = new Lazy<EmployeesRepository>(() => new EmployeesRepository());

        private EmployeesRepository() { }

        public static EmployeesRepository Instance => instance.Value;

        /// <summary>
        /// Mark licensed employees whose left date has passed to be deactivated; returns how many.
        /// </summary>
        public int DeactivateAllActiveLeftEmployees()
        {
            return Database.Execute(
                "UPDATE Employee SET EMP_SS_Employee = @p0, EMP_SS_Synced = @p1 WHERE EMP_SS_Employee = @p2 AND EMP_Left_Date <= @p3",
                'D', 'N', 'Y', DateTime.UtcNow);
        }
    }
}
