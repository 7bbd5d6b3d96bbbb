/*
 * Holds one Employee row's name, department, left date and Self Service flags. Read builds it from
 * a reader, and SaveRecord writes back only the Self Service columns, keyed by clock number. The
 * two directory callbacks change the object and then save in the same call.
 */
using ISYSLogging;
using System;
using System.Data.SqlClient;

namespace iTimeBusinessLayer.Business.SelfService.Employee
{
    /// <summary>
    /// An employee as the Self Service sees it.
    /// </summary>
    public class SessionEmployee
    {
        /// <summary>
        /// Self Service flags are single characters that default to 'N'. Database sends a char as a
        /// one-character string, and Read keeps the first character of the stored string.
        /// </summary>
        public class Data
        {
            public int EMP_ClockNumber;
            public string EMP_Forename;
            public string EMP_Surname;
            public string EMP_Email;
            public string EMP_DEP_Code;
            public DateTime? EMP_Left_Date;
            public char EMP_SS_Employee = 'N';
            public string EMP_SS_DirectoryIdentifier;
            public char EMP_SS_Synced = 'N';
            public char EMP_SS_EmailChange = 'N';
            public char EMP_SS_PasswordReset = 'N';
        }

        public Data data = new Data();

        /// <summary>
        /// A null part becomes empty text, so a null forename with the surname Smith gives "
        /// Smith".
        /// </summary>
        public string FullName => $"{data.EMP_Forename} {data.EMP_Surname}";

        /// <summary>
        /// Columns are read by name, so the query must return all of them, as SELECT * does. A NULL
        /// clock number or flag, or an empty flag string, throws; the other columns become null.
        /// </summary>
        internal static SessionEmployee Read(SqlDataReader reader)
        {
            return new SessionEmployee
            {
                data =
                {
                    EMP_ClockNumber = (int)reader["EMP_ClockNumber"],
                    EMP_Forename = reader["EMP_Forename"] as string,
                    EMP_Surname = reader["EMP_Surname"] as string,
                    EMP_Email = reader["EMP_Email"] as string,
                    EMP_DEP_Code = reader["EMP_DEP_Code"] as string,
                    EMP_Left_Date = reader["EMP_Left_Date"] as DateTime?,
                    EMP_SS_Employee = ((string)reader["EMP_SS_Employee"])[0],
                    EMP_SS_DirectoryIdentifier = reader["EMP_SS_DirectoryIdentifier"] as string,
                    EMP_SS_Synced = ((string)reader["EMP_SS_Synced"])[0],
                    EMP_SS_EmailChange = ((string)reader["EMP_SS_EmailChange"])[0],
                    EMP_SS_PasswordReset = ((string)reader["EMP_SS_PasswordReset"])[0]
                }
            };
        }

        /// <summary>
        /// Write the Self Service state back; on failure the clock number becomes -1.
        /// </summary>
        public void SaveRecord()
        {
            try
            {
                // Name, email, department and left date are not written, so changes to them in
                // data are lost. An unmatched clock number updates no rows and raises nothing.
                Database.Execute(
                    "UPDATE Employee SET EMP_SS_Employee = @p1, EMP_SS_DirectoryIdentifier = @p2, EMP_SS_Synced = @p3, EMP_SS_EmailChange = @p4, EMP_SS_PasswordReset = @p5 WHERE EMP_ClockNumber = @p0",
                    data.EMP_ClockNumber, data.EMP_SS_Employee, data.EMP_SS_DirectoryIdentifier, data.EMP_SS_Synced, data.EMP_SS_EmailChange, data.EMP_SS_PasswordReset);
            }
            catch (Exception ex)
            {
                ISYSLog.Exception($"Failed to save employee {data.EMP_ClockNumber}: {ex.Message}", nameof(SaveRecord), ex);
                // Any later SaveRecord on this object then targets clock number -1 rather than the
                // original employee.
                data.EMP_ClockNumber = -1;
            }
        }

        /// <summary>
        /// Registered with the User Directory: keep the identifier, the next sync assigns the licence.
        /// </summary>
        public void AddedToDirectorySuccess(string identifier)
        {
            data.EMP_SS_DirectoryIdentifier = identifier;
            // EMP_SS_Synced is left as it was, so only the identifier changes in the saved row.
            SaveRecord();
        }

        /// <summary>
        /// The User Directory refused the employee: take it out of the queue.
        /// </summary>
        public void AddedToDirectoryFail()
        {
            // With 'N' the employee drops out of SelfServiceEmployees, which skips that value; 'F'
            // records the failure.
            data.EMP_SS_Employee = 'N';
            data.EMP_SS_Synced = 'F';
            SaveRecord();
        }
    }
}
