/*
 * Runs a background thread that, about every 30 seconds, samples the process working set and the
 * managed heap size. On each pass it forces a full garbage collection and adds up how much memory
 * the collection freed. It keeps running totals, averages, minimums and maximums in the static
 * ModuleConfig and writes them to the GC log about every five minutes. start launches the thread
 * once. stop sets a volatile flag that the loop checks between one-second sleeps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using ValmeLor.support;
using SharpRaven.Data;

namespace ValmeLor.drivers
{
    static class GarbageCollection
    {
        /*
         * callbacks into the driver
         */
        public static void start()
        {
            _run_gc_thread();
        }
        /// <summary>
        /// Creates a thread only when none is recorded, so repeated start calls do not launch a
        /// second loop.
        /// </summary>
        public static void _run_gc_thread()
        {
            if (_gc_thread == null)
            {
                _gc_thread = new Thread(_gc_driver);
                _gc_thread.Start();
            }
        }

        public static void stop()
        {
            // The loop sees this flag within about a second while sleeping, but not during a
            // forced collection.
            stop_request = true;
            _gc_thread = null;
        }

        public static void _gc_driver()
        {
            // Counts this thread among the active workers; the matching decrement is at the normal
            // loop exit.
            Lifecycle.workerThreadsActive++;
            Logger.log_ops(String.Format("driver.GarbageCollection Thread start [threads:{0}]", Lifecycle.workerThreadsActive));

            //trace log the driver starting
            string ts = String.Format("\r\nGarbage Collection Driver Starting\r\n");
            Logger.log_gc(ts);

            while (stop_request == false)
            {
                try
                {
                    //obtain current memory usage values

                    moduleConfig.gcProcessedCtr++;

                    Process proc = Process.GetCurrentProcess();
                    // Bytes to MiB, for example 157286400 bytes gives 150.00.
                    moduleConfig.currentMemory = ((double)proc.WorkingSet64) / (1024.0 * 1024.0);
                    moduleConfig.totalMemory += moduleConfig.currentMemory;
                    // The counter is incremented before any average is taken, so the divisor is at
                    // least 1.
                    moduleConfig.avgMemory = moduleConfig.totalMemory / moduleConfig.gcProcessedCtr;
                    if (moduleConfig.currentMemory > moduleConfig.maxMemory)
                        moduleConfig.maxMemory = moduleConfig.currentMemory;

                    Stopwatch gcTimer = new Stopwatch();
                    gcTimer.Start();
                    // GetTotalMemory(false) reads the heap size without collecting.
                    moduleConfig.currentGCMemory = ((double)GC.GetTotalMemory(false)) / (1024.0 * 1024.0);
                    moduleConfig.totalGCMemory += moduleConfig.currentGCMemory;
                    moduleConfig.avgGCMemory = moduleConfig.totalGCMemory / moduleConfig.gcProcessedCtr;
                    // GetTotalMemory(true) forces a collection and waits for it. If the heap is
                    // 120 MiB before and 80 MiB after, 40 is added to the reclaimed total.
                    double currentAfterCollect = ((double)GC.GetTotalMemory(true)) / (1024.0 * 1024.0);
                    moduleConfig.totalGCReclaimed += moduleConfig.currentGCMemory - currentAfterCollect;
                    gcTimer.Stop();
                    TimeSpan ts1 = gcTimer.Elapsed;
                    string howlong = ts1.Seconds.ToString("00") + "," + ts1.Milliseconds.ToString("000");

                    if (moduleConfig.currentGCMemory > moduleConfig.maxGCMemory)
                        moduleConfig.maxGCMemory = moduleConfig.currentGCMemory;
                    // minGCMemory starts at 999999999.0, so the first sample always becomes the
                    // minimum.
                    if (moduleConfig.currentGCMemory < moduleConfig.minGCMemory)
                        moduleConfig.minGCMemory = moduleConfig.currentGCMemory;

                    // A countdown in milliseconds that starts at 300000 and drops by gcIntervalms
                    // (30000) each pass. It reaches 0 after ten passes, so the eleventh pass logs
                    // and resets it, and the stats print every ten passes after that.
                    if (moduleConfig.gcLogIntervalCtrms > 0) {
                        ; // do nothing
                    } else {
                        moduleConfig.gcLogIntervalCtrms = (moduleConfig.gcLogIntervalMinutes * 60 * 1000);
                        Logger.log_gc("");
                        Logger.log_gc("Memory Stats :");
                        Logger.log_gc("     " + String.Format("{0}", "Process memory      ") + "  [current: " + moduleConfig.currentMemory.ToString("N2") + "] [max: " +
                            moduleConfig.maxMemory.ToString("N2") + "] [avg: " + moduleConfig.avgMemory.ToString("N2") + "]");
                        Logger.log_gc("     " + String.Format("{0}", "GC memory allocation") + "  [current: " + moduleConfig.currentGCMemory.ToString("N2") + "] [max: " +
                            moduleConfig.maxGCMemory.ToString("N2") + "] [min: " + moduleConfig.minGCMemory.ToString("N2") + "] [avg: " +
                            moduleConfig.avgGCMemory.ToString("N2") + "] [reclaimed: " + moduleConfig.totalGCReclaimed.ToString("N2") + "]");
                    }

                    // interruptable Sleep
                    int sleepTime = 1000;
                    // With gcIntervalms 30000 this gives 30, and the pre-decrement runs 29
                    // one-second sleeps. Any interval under 2000 ms means no sleep at all.
                    int sleepCtr = ((moduleConfig.gcIntervalms) / sleepTime);
                    while (stop_request == false && --sleepCtr > 0)
                    {
                        Thread.Sleep(sleepTime);
                    }
                    moduleConfig.gcLogIntervalCtrms -= moduleConfig.gcIntervalms;

                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                    return;
                }
                catch (Exception e)
                {
                    sentry.SendErrorToSentry(e, "GarbageCollection", "Unexpected exception in _gc_driver()", null, ErrorLevel.Error);
                    Logger.log_error("_gc_driver Unexpected Exception : " + e.Message );
                    Logger.log_error("Stack Trace : " + e.StackTrace);
                    // Waits a minute after an unexpected error so that a repeating fault does not
                    // spin the loop.
                    Thread.Sleep(60000); // slow the loop down
                }
            }
            Lifecycle.workerThreadsActive--;
            Logger.log_ops(String.Format("driver.GarbageCollection Thread exit [threads:{0}]", Lifecycle.workerThreadsActive));
        }

        /// <summary>
        /// Takes no settings, so the interval and log period keep the ModuleConfig defaults.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
        }

        //module management configuration
        private static volatile bool stop_request = false;
        private static Thread _gc_thread = null;
        public class ModuleConfig {
            public int gcIntervalms;
            public int gcLogIntervalMinutes;
            public int gcLogIntervalCtrms;
            public double currentGCMemory;
            public double totalGCMemory;
            public double maxGCMemory;
            public double minGCMemory;
            public double avgGCMemory;
            public double totalGCReclaimed;
            public long avgGCReclaimed;
            public double currentMemory;
            public double totalMemory;
            public double maxMemory;
            public double avgMemory;
            public long gcProcessedCtr;

            public ModuleConfig() {
                gcIntervalms = 30000;
                gcLogIntervalMinutes = 5;
                gcLogIntervalCtrms = gcLogIntervalMinutes * 60 * 1000;
                currentGCMemory = 0.0;
                totalGCMemory = 0.0;
                maxGCMemory = 0.0;
                minGCMemory = 999999999.0;
                currentMemory = 0.0;
                totalMemory = 0.0;
                maxMemory = 0.0;
                avgMemory = 0.0;
                avgGCMemory = 0.0;
                avgGCReclaimed = 0;
                gcProcessedCtr = 0;
            }
        };
        public static ModuleConfig moduleConfig = new ModuleConfig(); 
    }
}
