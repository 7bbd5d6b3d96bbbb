/*
 * Holds one SS_Message row, built by Read and written by SaveRecord, which inserts when SSM_ID is
 * 0 and updates otherwise. SetAsSent and SendFail record the outcome of an email attempt and save
 * at once, which takes the message out of GetUnsentEmails.
 */
using System.Data.SqlClient;

namespace iTimeBusinessLayer.Business.SelfService
{
    /// <summary>
    /// A Self Service message, emailed by the processor.
    /// </summary>
    public class SS_Message
    {
        public class Data
        {
            public int SSM_ID;
            public int? SSM_Author_ClockNumber;
            public int? SSM_Recipient_ClockNumber;
            public string SSM_Subject;
            public string SSM_Body;
            public char SSM_EmailStatus = 'N';
            public string SSM_EmailResult;
        }

        public Data data = new Data();

        /// <summary>
        /// SSM_ID and SSM_EmailStatus must be non-null, and the status must be non-empty, or the
        /// casts throw; the other columns may be NULL.
        /// </summary>
        internal static SS_Message Read(SqlDataReader reader)
        {
            return new SS_Message
            {
                data =
                {
                    SSM_ID = (int)reader["SSM_ID"],
                    SSM_Author_ClockNumber = reader["SSM_Author_ClockNumber"] as int?,
                    SSM_Recipient_ClockNumber = reader["SSM_Recipient_ClockNumber"] as int?,
                    SSM_Subject = reader["SSM_Subject"] as string,
                    SSM_Body = reader["SSM_Body"] as string,
                    SSM_EmailStatus = ((string)reader["SSM_EmailStatus"])[0],
                    SSM_EmailResult = reader["SSM_EmailResult"] as string
                }
            };
        }

        /// <summary>
        /// Insert a new message, else update it.
        /// </summary>
        public void SaveRecord()
        {
            // The new row's ID is not read back, so SSM_ID stays 0 after an insert and a second
            // SaveRecord on the same object inserts another row. @p0 is bound but the INSERT does
            // not use it.
            Database.Execute(
                data.SSM_ID == 0
                    ? "INSERT INTO SS_Message (SSM_Author_ClockNumber, SSM_Recipient_ClockNumber, SSM_Subject, SSM_Body, SSM_EmailStatus, SSM_EmailResult) VALUES (@p1, @p2, @p3, @p4, @p5, @p6)"
                    : "UPDATE SS_Message SET SSM_Author_ClockNumber = @p1, SSM_Recipient_ClockNumber = @p2, SSM_Subject = @p3, SSM_Body = @p4, SSM_EmailStatus = @p5, SSM_EmailResult = @p6 WHERE SSM_ID = @p0",
                data.SSM_ID, data.SSM_Author_ClockNumber, data.SSM_Recipient_ClockNumber, data.SSM_Subject, data.SSM_Body, data.SSM_EmailStatus, data.SSM_EmailResult);
        }

        public void SetAsSent(string result)
        {
            SetEmailStatus('S', result);
        }

        public void SendFail(string result)
        {
            SetEmailStatus('F', result);
        }

        /// <summary>
        /// Any status other than 'N' leaves the message out of GetUnsentEmails, which selects only
        /// 'N'.
        /// </summary>
        private void SetEmailStatus(char status, string result)
        {
            data.SSM_EmailStatus = status;
            data.SSM_EmailResult = result;
            SaveRecord();
        }
    }
}
