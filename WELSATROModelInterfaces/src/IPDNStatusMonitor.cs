/*
 * Holds settable progress text and value, a sync-paused flag and the sync start time.
 */
using System;

namespace WELSATROModel.Interfaces
{
    public interface IPDNStatusMonitor
    {
        string ProgressText { get; set; }
        double ProgressValue { get; set; }

        bool IsSynchronizingPaused { get; set; }
        DateTime SyncStartTime { get; set; }
    }
}
