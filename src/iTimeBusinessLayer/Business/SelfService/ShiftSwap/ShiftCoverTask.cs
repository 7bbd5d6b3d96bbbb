/*
 * Applies one shift swap or cover request to the Shift table and records the outcome on the
 * request. Process looks up the shift IDs it needs and runs its checks in order, so the first
 * failing check supplies the error. It moves shift ownership only when all checks pass, and then
 * saves the request as 'C' or 'F'.
 */
using ISYSLogging;
using System;
using System.Linq;

namespace iTimeBusinessLayer.Business.SelfService.ShiftSwap
{
    /// <summary>
    /// Applies an approved shift swap or cover request to the rota.
    /// </summary>
    public sealed class ShiftCoverTask
    {
        private static readonly Lazy<ShiftCoverTask> instance = new Lazy<ShiftCoverTask>(() => new ShiftCoverTask());

        private ShiftCoverTask() { }

        public static ShiftCoverTask Instance => instance.Value;

        /// <summary>
        /// A cover moves the requester's shift to the recipient; a swap exchanges the two shifts.
        /// The request is marked processed, or failed with the error when a shift is missing or the receiver already works that date.
        /// </summary>
        public bool Process(ShiftSwapRequest request, out string error)
        {
            ShiftSwapRequest.Data swap = request.data;
            int? requesterShift = ShiftId(swap.SWR_Requester_ClockNumber, swap.SWR_Requester_Date);
            // A request with no recipient date is a cover: recipientShift stays null and only the
            // requester's shift moves.
            int? recipientShift = swap.SWR_Recipient_Date.HasValue ? ShiftId(swap.SWR_Recipient_ClockNumber, swap.SWR_Recipient_Date.Value) : null;

            error = null;
            if (requesterShift == null)
            {
                error = $"Employee {swap.SWR_Requester_ClockNumber} has no shift on {swap.SWR_Requester_Date:dd/MM/yyyy}.";
            }
            else if (swap.SWR_Recipient_Date.HasValue && recipientShift == null)
            {
                error = $"Employee {swap.SWR_Recipient_ClockNumber} has no shift on {swap.SWR_Recipient_Date:dd/MM/yyyy}.";
            }
            else if (ShiftId(swap.SWR_Recipient_ClockNumber, swap.SWR_Requester_Date) != null)
            {
                error = $"Employee {swap.SWR_Recipient_ClockNumber} already works on {swap.SWR_Requester_Date:dd/MM/yyyy}.";
            }
            else if (swap.SWR_Recipient_Date.HasValue && ShiftId(swap.SWR_Requester_ClockNumber, swap.SWR_Recipient_Date.Value) != null)
            {
                error = $"Employee {swap.SWR_Requester_ClockNumber} already works on {swap.SWR_Recipient_Date:dd/MM/yyyy}.";
            }
            else
            {
                Database.Execute("UPDATE Shift SET SHF_ClockNumber = @p1 WHERE SHF_ID = @p0", requesterShift, swap.SWR_Recipient_ClockNumber);
                if (recipientShift != null)
                {
                    Database.Execute("UPDATE Shift SET SHF_ClockNumber = @p1 WHERE SHF_ID = @p0", recipientShift, swap.SWR_Requester_ClockNumber);
                }
                ISYSLog.Info($"Shift swap/cover {swap.SWR_ID} applied to the rota.", nameof(Process));
            }

            // Any status other than 'A' keeps the request out of GetNextShiftSwapForProcessor, so
            // it is not picked again.
            swap.SWR_Status = error == null ? 'C' : 'F';
            swap.SWR_Result = error ?? "Processed";
            request.SaveRecord();
            return error == null;
        }

        /// <summary>
        /// The cast to int? makes FirstOrDefault give null rather than 0 when no shift exists. With
        /// several shifts on one date, the first one returned is used.
        /// </summary>
        private static int? ShiftId(int clockNumber, DateTime date)
        {
            return Database.Query("SELECT SHF_ID FROM Shift WHERE SHF_ClockNumber = @p0 AND SHF_Date = @p1", reader => (int?)reader.GetInt32(0), clockNumber, date).FirstOrDefault();
        }
    }
}
