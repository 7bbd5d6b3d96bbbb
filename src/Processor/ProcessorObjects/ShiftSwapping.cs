/*
 * Drains the pending shift swap and cover requests on each scheduled run. ProcessShiftCover asks
 * the repository for the next request, hands it to ShiftCoverTask, and repeats until the
 * repository returns null.
 */
using iTimeBusinessLayer.Business.SelfService.ShiftSwap;
using ISYSLogging;
using System;

namespace Processor.ProcessorObjects
{
    class ShiftSwapping
    {
        private static volatile ShiftSwapping instance;
        private static object syncRoot = new Object();

        private ShiftSwapping() { }

        public static ShiftSwapping Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new ShiftSwapping();
                        }
                    }
                }

                return instance;
            }

            set => instance = value;
        }

        public void ProcessShiftCover()
        {
            ISYSLog.Debug("Begin", nameof(ProcessShiftCover));

            ShiftSwapRequest shiftSwap = null;
            string error;

            // The loop ends only on a null request, so a run continues while the repository keeps
            // returning requests, and a request that fails is logged before the loop moves on.
            do
            {
                shiftSwap = iTimeBusinessLayer.Repository.SelfService.ShiftSwap.ShiftSwapRequestRepository.Instance.GetNextShiftSwapForProcessor();

                if (shiftSwap != null)
                {
                    ISYSLog.Debug("Shift swap/cover requests to process.", nameof(ProcessShiftCover));

                    if (!ShiftCoverTask.Instance.Process(shiftSwap, out error))
                    {
                        ISYSLog.Exception($"Shift swap/cover {shiftSwap.data.SWR_ID} failed to process without error.", nameof(ProcessShiftCover), new Exception(error));
                    }
                }
                else
                {
                    // This is reached on the last pass of every run, so it is logged even after
                    // requests were processed.
                    ISYSLog.Debug("No Shift swap/cover requests to process.", nameof(ProcessShiftCover));
                }
            }
            while (shiftSwap != null);

            ISYSLog.Debug("End", nameof(ProcessShiftCover));
        }
    }
}
