/*
 * Holds one ShiftSwapRequest row, built by Read. SaveRecord writes back only the status and
 * result, keyed by SWR_ID, which are the only fields ShiftCoverTask changes.
 */
using System;
using System.Data.SqlClient;

namespace iTimeBusinessLayer.Business.SelfService.ShiftSwap
{
    /// <summary>
    /// A request to swap a shift with another employee's, or, with no recipient's date, to have it covered.
    /// </summary>
    public class ShiftSwapRequest
    {
        public class Data
        {
            public int SWR_ID;
            public int SWR_Requester_ClockNumber;
            public DateTime SWR_Requester_Date;
            public int SWR_Recipient_ClockNumber;
            public DateTime? SWR_Recipient_Date;
            /// <summary>
            /// Requests with 'A' are picked by GetNextShiftSwapForProcessor; ShiftCoverTask sets
            /// 'C' on success and 'F' on failure.
            /// </summary>
            public char SWR_Status = 'P';
            public string SWR_Result;
        }

        public Data data = new Data();

        /// <summary>
        /// Both clock numbers, the requester date and a non-empty status must be present, or the
        /// casts throw. A NULL recipient date marks a cover.
        /// </summary>
        internal static ShiftSwapRequest Read(SqlDataReader reader)
        {
            return new ShiftSwapRequest
            {
                data =
                {
                    SWR_ID = (int)reader["SWR_ID"],
                    SWR_Requester_ClockNumber = (int)reader["SWR_Requester_ClockNumber"],
                    SWR_Requester_Date = (DateTime)reader["SWR_Requester_Date"],
                    SWR_Recipient_ClockNumber = (int)reader["SWR_Recipient_ClockNumber"],
                    SWR_Recipient_Date = reader["SWR_Recipient_Date"] as DateTime?,
                    SWR_Status = ((string)reader["SWR_Status"])[0],
                    SWR_Result = reader["SWR_Result"] as string
                }
            };
        }

        public void SaveRecord()
        {
            // Changes to clock numbers or dates in data are not saved.
            Database.Execute("UPDATE ShiftSwapRequest SET SWR_Status = @p1, SWR_Result = @p2 WHERE SWR_ID = @p0", data.SWR_ID, data.SWR_Status, data.SWR_Result);
        }
    }
}
