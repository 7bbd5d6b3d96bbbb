/*
 * Lazily created single instance that hands the processor one approved request at a time.
 */
using iTimeBusinessLayer.Business.SelfService.ShiftSwap;
using System;
using System.Linq;

namespace iTimeBusinessLayer.Repository.SelfService.ShiftSwap
{
    public sealed class ShiftSwapRequestRepository
    {
        private static readonly Lazy<ShiftSwapRequestRepository> instance = new Lazy<ShiftSwapRequestRepository>(() => new ShiftSwapRequestRepository());

        private ShiftSwapRequestRepository() { }

        public static ShiftSwapRequestRepository Instance => instance.Value;

        /// <summary>
        /// The oldest approved request, or null.
        /// </summary>
        public ShiftSwapRequest GetNextShiftSwapForProcessor()
        {
            // Only the request with the lowest SWR_ID and status 'A' is returned. Once
            // ShiftCoverTask saves 'C' or 'F', the next call returns the following one.
            return Database.Query("SELECT * FROM ShiftSwapRequest WHERE SWR_Status = @p0 ORDER BY SWR_ID", ShiftSwapRequest.Read, 'A').FirstOrDefault();
        }
    }
}
