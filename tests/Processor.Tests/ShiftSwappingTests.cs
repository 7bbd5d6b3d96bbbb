/*
 * Tests ShiftSwapping.ProcessShiftCover on shifts a week ahead, checking the rota in shift id
 * order and each request's status and result. A request with no recipient date gives the shift to
 * the recipient, and one with a date swaps the two shifts.
 */
using Processor.ProcessorObjects;
using System;
using Xunit;

namespace Processor.Tests
{
    public class ShiftSwappingTests : ProcessorTest
    {
        private static readonly DateTime Day = DateTime.Today.AddDays(7);
        private const string Request = "INSERT INTO ShiftSwapRequest (SWR_Requester_ClockNumber, SWR_Requester_Date, SWR_Recipient_ClockNumber, SWR_Recipient_Date, SWR_Status) VALUES ";
        private const string Rota = "SELECT SHF_ClockNumber FROM Shift ORDER BY SHF_ID";
        private const string Results = "SELECT SWR_Status, SWR_Result FROM ShiftSwapRequest ORDER BY SWR_ID";

        [Fact]
        public void ProcessShiftCoverAppliesEachApprovedRequestToTheRota()
        {
            Sql("INSERT INTO Shift (SHF_ClockNumber, SHF_Date) VALUES (1, @p0), (3, @p1), (4, @p2)", Day, Day.AddDays(1), Day.AddDays(2));
            // Trace: employee 1's shift on Day goes to 2, the shifts of 3 and 4 on the next two
            // days are exchanged, and the pending 'P' request is left untouched, giving rota 2, 4,
            // 3.
            Sql(Request + "(1, @p0, 2, NULL, 'A'), (3, @p1, 4, @p2, 'A'), (4, @p2, 1, NULL, 'P')", Day, Day.AddDays(1), Day.AddDays(2));

            ShiftSwapping.Instance.ProcessShiftCover();

            Assert.Equal(new[] { "2", "4", "3" }, Rows(Rota));
            Assert.Equal(new[] { "C|Processed", "C|Processed", "P|" }, Rows(Results));
        }

        [Fact]
        public void RequestsThatCannotBeAppliedFailAndTheLoopGoesOn()
        {
            Sql("INSERT INTO Shift (SHF_ClockNumber, SHF_Date) VALUES (2, @p0), (3, @p0), (4, @p1), (5, @p1)", Day, Day.AddDays(1));
            // Only the last request can apply: 1 has no shift on Day, 3 already works on Day, 6
            // has no shift on Day, and 5 already works on Day+1; then 3's Day shift goes to 6.
            Sql(Request + "(1, @p0, 2, NULL, 'A'), (2, @p0, 3, NULL, 'A'), (4, @p1, 6, @p0, 'A'), (4, @p1, 5, @p1, 'A'), (3, @p0, 6, NULL, 'A')", Day, Day.AddDays(1));

            ShiftSwapping.Instance.ProcessShiftCover();

            string date = Day.ToString("dd/MM/yyyy");
            Assert.Equal(new[] { "2", "6", "4", "5" }, Rows(Rota));
            Assert.Equal(new[] { $"F|Employee 1 has no shift on {date}.", $"F|Employee 3 already works on {date}.", $"F|Employee 6 has no shift on {date}.", $"F|Employee 5 already works on {Day.AddDays(1):dd/MM/yyyy}.", "C|Processed" }, Rows(Results));
        }
    }
}
