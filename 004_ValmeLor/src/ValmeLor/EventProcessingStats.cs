/*
 * Keeps counters for a fixed set of named pools and logs one summary line per pool from a
 * background thread every five minutes. Callers report work through IncrementAcquired and
 * IncrementReleased, which change totals, active counts and peaks under _statsLock. The worker
 * takes the same lock, derives a rate from the count processed since its last pass, rolls the
 * interval counters over and writes the lines. Every update method ignores a designation that is
 * not among the dictionary's keys. Stop only sets a flag, which the worker notices within about a
 * second.
 */
using SharpRaven.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ValmeLor;

public class EventProcessingStats
{
    private static readonly object _statsLock = new object();
    /// <summary>
    /// Marked volatile so the worker's loop and its one-second sleeps see a Stop() made from
    /// another thread.
    /// </summary>
    private static volatile bool _stopRequest = false;
    private static Thread _workerThread = null;
    private const int UPDATE_INTERVAL_MS = 300000; // 5 minute updates
    
    private class DesignationStats
    {
        public ulong TotalProcessed = 0;
        public ulong IntervalProcessed = 0;
        public ulong LastIntervalProcessed = 0;
        public int CurrentActive = 0;
        public int IntervalPeak = 0;
        public int HistoricalPeak = 0;
        public int PoolSize = 0;
        public DateTime LastUpdate = DateTime.UtcNow;
        public ulong ProcessedAtLastUpdate = 0;
        public DateTime LastRateUpdate = DateTime.UtcNow;
        public double CurrentRate = 0;
        public double PeakRate = 0;
        public int CurrentPeak = 0;
    }
    
    private static readonly Dictionary<string, DesignationStats> _stats =
        new Dictionary<string, DesignationStats>
    {
        ["EventDispatcher"] = new DesignationStats { PoolSize = 100 },
        ["ProcessEvent"] = new DesignationStats { PoolSize = 100000 },
        ["SyncEvent"] = new DesignationStats { PoolSize = 100000 },
        ["FSChange"] = new DesignationStats { PoolSize = 100000 },
        ["DownloadProgress"] = new DesignationStats { PoolSize = 1000 }
    };
    
    public static void Start()
    {
        // A new thread is made only if none exists or the previous one has exited; the flag is
        // cleared first so the new loop runs.
        if (_workerThread == null || !_workerThread.IsAlive)
        {
            _stopRequest = false;
            _workerThread = new Thread(WorkerThread);
            // After Start this spins until IsAlive is true, so a Stop() made right after Start
            // sees a live thread and sets the flag.
            _workerThread.Start();
            while(!_workerThread.IsAlive);
        }
    }
    
    public static void Stop()
    {
        if (_workerThread != null && _workerThread.IsAlive)
            _stopRequest = true;
    }
    
    private static void WorkerThread()
    {
        try
        {
            while (!_stopRequest)
            {
                lock (_statsLock)
                {
                    // Output header
                    Logger.log_event_capture($"");
                    
                    foreach (var kvp in _stats)
                    {
                        string designation = kvp.Key;
                        DesignationStats stats = kvp.Value;
                        
                        // Calculate rates since last update
                        double elapsedSeconds = (DateTime.UtcNow - stats.LastRateUpdate).TotalSeconds;
                        // This counts everything acquired since the previous pass. For example,
                        // 6,000 acquisitions over 300 s gives a CurrentRate of 20/s. On the first
                        // pass the time is measured from when the stats object was created.
                        ulong newProcessed = stats.TotalProcessed - stats.ProcessedAtLastUpdate;
                        
                        // Calculate current rate
                        stats.CurrentRate = newProcessed / elapsedSeconds;
                        
                        // Check if this is a new peak rate
                        stats.PeakRate = Math.Max(stats.PeakRate, stats.CurrentRate);
                        
                        // The finished interval's count moves to LastIntervalProcessed for the log
                        // line, and IntervalProcessed starts again from zero.
                        stats.LastIntervalProcessed = stats.IntervalProcessed;
                        stats.IntervalProcessed = 0; // reset, so you can do a log with deltas

                        // The interval peak restarts at the number active now, so the next
                        // interval's peak is at least what is still held.
                        stats.IntervalPeak = stats.CurrentActive;

                        // Console format: Active total with percentage, and the rate formatted appropriately
                        string currentRate = $"{stats.CurrentRate:N0}/s";
                        string peakRate = $"{stats.PeakRate:N0}/s";
                        // Share of PoolSize in use: 25 active in a pool of 100 prints 25.0%.
                        string poolPercent = $"{(stats.CurrentActive * 100.0 / stats.PoolSize):F1}%";

                        string logLine = 
                            $"Pool {designation,-15} " +
                            $"Active: {stats.CurrentActive,6:N0}/{stats.PoolSize:N0} ({poolPercent,6}) | " +
                            $"Peaks: Current:{stats.IntervalPeak,5:N0} All-time:{stats.HistoricalPeak,6:N0} | " +
                            $"Rate: {currentRate,7} Peak:{peakRate,7} | " +
                            $"Processed: Interval:{stats.LastIntervalProcessed,12:N0} Total:{stats.TotalProcessed,15:N0}";

                        Logger.log_event_capture(logLine);
                        
                        // Update tracking values
                        stats.ProcessedAtLastUpdate = stats.TotalProcessed;
                        // The baseline moves to the current total and time, so the next pass
                        // measures only what comes after this point.
                        stats.LastRateUpdate = DateTime.UtcNow;
                    }
                }
                
                // Wait for next update interval, but check for stop request periodically
                for (int i = 0; i < (UPDATE_INTERVAL_MS / 1000) && !_stopRequest; i++)
                {
                    // Sleeping in one-second steps, 300 per interval, lets Stop end the thread
                    // within about a second instead of waiting out the full five minutes.
                    Thread.Sleep(1000);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the worker after it is logged and reported. IsAlive then turns
            // false, so a later Start can make a new thread.
            Logger.log_error($"Error in EventProcessingStats worker: {ex.Message}");
            Logger.log_error($"Stack trace: {ex.StackTrace}");
            support.sentry.SendErrorToSentry(ex, "EventProcessingStats.WorkerThread",
                "Unexpected error in stats worker thread", null, ErrorLevel.Error);
        }
    }
    
    // Method to update processed counts (can be called from your event processing code)
    public static void IncrementAcquired(string designation)
    {
        lock (_statsLock)
        {
            if (_stats.TryGetValue(designation, out DesignationStats stats))
            {
                stats.TotalProcessed++;
                stats.IntervalProcessed++;
                // CurrentActive rises on each acquire and falls on each release, so both peaks
                // record the most items held at once.
                stats.CurrentActive++;
                
                // Update peak active count
                stats.IntervalPeak = Math.Max(stats.IntervalPeak, stats.CurrentActive);
                stats.HistoricalPeak = Math.Max(stats.HistoricalPeak, stats.CurrentActive);
            }
        }
    }
    
    public static void IncrementReleased(string designation)
    {
        lock (_statsLock)
        {
            if (_stats.TryGetValue(designation, out DesignationStats stats))
            {
                // Clamped at zero, so a release without a matching acquire cannot push the active
                // count negative.
                stats.CurrentActive = Math.Max(0, stats.CurrentActive - 1);
                // Reset CurrentPeak if we're significantly below it
                if (stats.CurrentActive <= 5 && stats.CurrentPeak > 100)
                {
                    stats.CurrentPeak = stats.CurrentActive;
                }
            }
        }
    }

    public static void ResetCurrentPeak(string designation)
    {
        lock (_statsLock)
        {
            if (_stats.TryGetValue(designation, out DesignationStats stats))
            {
                stats.CurrentPeak = stats.CurrentActive;
            }
        }
    }
}
