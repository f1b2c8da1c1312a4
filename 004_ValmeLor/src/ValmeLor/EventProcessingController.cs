using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ValmeLor
{
    /// <summary>
    /// Pool-based event processing system using pre-allocated, recycled struct pools.
    /// </summary>
    public class EventProcessingController
    {
        #region Event Error Handling
        /// <summary>
        /// Defines the types of errors that can occur in pool operations
        /// </summary>
        public enum ErrorType
        {
            PoolExhausted,
            InvalidSlotAccess,
            UnexpectedError
        }

        /// <summary>
        /// Event arguments for pool operation errors
        /// </summary>
        public class PoolErrorEventArgs : EventArgs
        {
            public ErrorType ErrorType { get; private set; }
            public string Designation { get; private set; }
            public string Message { get; private set; }
            public Exception Exception { get; private set; }

            public PoolErrorEventArgs(ErrorType errorType, string designation, string message, Exception ex = null)
            {
                ErrorType = errorType;
                Designation = designation;
                this.Message = message;
                this.Exception = ex;
            }
        }
        #endregion

        #region Module Designations
        /// <summary>
        /// Defines the module designations for pool access
        /// </summary>
        public static class Designation
        {
            public const string EventDispatcher = "EventDispatcher";
            public const string ProcessEvent = "ProcessEvent";
            public const string SyncEvent = "SyncEvent";
            public const string FSChange = "FSChange";
            public const string DownloadProgress = "DownloadProgress";
        }
        #endregion

        #region Pool Configuration
        /// <summary>
        /// Defines the base size of each pool
        /// </summary>
        public static class PoolSize
        {
            public const int EventDispatcher = 100;
            public const int ProcessEvent = 100000;
            public const int SyncEvent = 100000;
            public const int FSChange = 100000;
            public const int DownloadProgress = 1000;
        }

        /// <summary>
        /// Enumeration of pools for internal indexing and access
        /// </summary>
        private enum PoolIndex
        {
            EventDispatcher = 0,
            ProcessEvent = 1,
            SyncEvent = 2,
            FSChange = 3,
            DownloadProgress = 4
        }

        /// <summary>
        /// Gets the pool index for a given designation string
        /// </summary>
        private static PoolIndex GetPoolIndex(string designation)
        {
            switch (designation)
            {
                case Designation.EventDispatcher:
                    return PoolIndex.EventDispatcher;

                case Designation.ProcessEvent:
                    return PoolIndex.ProcessEvent;

                case Designation.SyncEvent:
                    return PoolIndex.SyncEvent;

                case Designation.FSChange:
                    return PoolIndex.FSChange;

                case Designation.DownloadProgress:
                    return PoolIndex.DownloadProgress;

                default:
                    throw new ArgumentException($"Unknown designation: {designation}");
            }
        }

        /// <summary>
        /// Gets the pool size for a given designation
        /// </summary>
        private static int GetPoolSize(string designation)
        {
            switch (designation)
            {
                case Designation.EventDispatcher:
                    return PoolSize.EventDispatcher;

                case Designation.ProcessEvent:
                    return PoolSize.ProcessEvent;

                case Designation.SyncEvent:
                    return PoolSize.SyncEvent;

                case Designation.FSChange:
                    return PoolSize.FSChange;

                case Designation.DownloadProgress:
                    return PoolSize.DownloadProgress;

                default:
                    throw new ArgumentException($"Unknown designation: {designation}");
            }
        }
        #endregion

        #region Error Handling
        /// <summary>
        /// Event raised when a pool operation encounters an error
        /// </summary>
        public static event EventHandler<PoolErrorEventArgs> OnPoolError;

        /// <summary>
        /// Raises the OnPoolError event
        /// </summary>
        private static void RaisePoolError(ErrorType errorType, string designation, string message, Exception ex = null)
        {
            // The event is static, so handlers always get a null sender and must read the
            // designation from the arguments.
            OnPoolError?.Invoke(null, new PoolErrorEventArgs(errorType, designation, message, ex));
        }
        #endregion

        #region Data Structures
        /// <summary>
        /// Struct for processing events
        /// </summary>
        public struct EventProcessingData
        {
            // Identity and status
            public string ModuleDesignation;
            /// <summary>
            /// This is the slot's position inside its own pool array, not the PoolIndex enum value
            /// of the pool. Release and Update use it to find the slot again.
            /// </summary>
            public int PoolIndex;
            
            // Event data
            public string Action;
            public long EventId;
            public string Event;
            public string PidString;
            public string DevicePath;
            public string EventAttributes;
            public ulong MessageId;
            public long Timestamp;
            public int QueuedCount;

            public string LogCallbackName;
            public int CompletionState;
            public long CompletionTimestamp;
            public string FsCacheCommand;

            public System.Diagnostics.Stopwatch SlottedProcessTimer;
            public int SlottedProcessTimeMs;

            public int ProcessCode;
            public int IocbStatus;
        }

        // Pre-allocated pools of struct types (indexed by PoolIndex enum)
        private static readonly EventProcessingData[] _dispatcherPool = new EventProcessingData[PoolSize.EventDispatcher];
        /// <summary>
        /// Every pool is allocated in full when the type loads: 100 + 3 × 100000 + 1000 = 301100
        /// structs. The arrays are never resized, so a slot index stays valid for the life of the
        /// process.
        /// </summary>
        private static readonly EventProcessingData[] _processEventPool = new EventProcessingData[PoolSize.ProcessEvent];
        private static readonly EventProcessingData[] _syncEventPool = new EventProcessingData[PoolSize.SyncEvent];
        private static readonly EventProcessingData[] _fsChangePool = new EventProcessingData[PoolSize.FSChange];
        private static readonly EventProcessingData[] _downloadPool = new EventProcessingData[PoolSize.DownloadProgress];

        // Track which slots are in use, indexed by PoolIndex enum
        private static readonly ConcurrentDictionary<int, bool>[] _slotStatus = new ConcurrentDictionary<int, bool>[5];

        // Pool-specific locks to avoid global contention
        private static readonly object[] _poolLocks = new object[5];
        #endregion

        #region Initialization
        /// <summary>
        /// Static constructor to initialize all pools and their slot status dictionaries
        /// </summary>
        static EventProcessingController()
        {
            // Initialize slot status dictionaries and locks for all pools
            for (int i = 0; i <= 4; i++)
            {
                // This runs before the per-designation loop below, which reaches these
                // dictionaries through GetSlotStatus. The loop bound of 4 must match the highest
                // PoolIndex value.
                _slotStatus[i] = new ConcurrentDictionary<int, bool>();
                _poolLocks[i] = new object();
            }

            // Initialize all slots for each pool
            var designations = new[] { Designation.EventDispatcher, Designation.ProcessEvent, Designation.SyncEvent, Designation.FSChange, Designation.DownloadProgress };
            foreach (var designation in designations)
            {
                int poolSize = GetPoolSize(designation);
                var slotStatus = GetSlotStatus(designation);

                for (int i = 0; i < poolSize; i++)
                {
                    // Every index from 0 to size−1 is present from the start. That is why the
                    // scans in Acquire and ResetPool can count on TryGetValue finding each slot.
                    slotStatus.TryAdd(i, false); // false = not in use
                }
            }

            // Stats start only after all pools and slot flags exist. Any stats call made from
            // inside the pools therefore sees a complete setup.
            EventProcessingStats.Start();
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Gets the pool array for a given designation
        /// </summary>
        private static EventProcessingData[] GetPool(string designation)
        {
            switch (designation)
            {
                case Designation.EventDispatcher:
                    return _dispatcherPool;

                case Designation.ProcessEvent:
                    return _processEventPool;

                case Designation.SyncEvent:
                    return _syncEventPool;

                case Designation.FSChange:
                    return _fsChangePool;

                case Designation.DownloadProgress:
                    return _downloadPool;

                default:
                    throw new ArgumentException($"Unknown designation: {designation}");
            }
        }

        /// <summary>
        /// Gets the slot status dictionary for a given designation
        /// </summary>
        private static ConcurrentDictionary<int, bool> GetSlotStatus(string designation)
        {
            var poolIndex = GetPoolIndex(designation);
            return _slotStatus[(int)poolIndex];
        }

        /// <summary>
        /// Gets the lock object for a given designation
        /// </summary>
        private static object GetPoolLock(string designation)
        {
            var poolIndex = GetPoolIndex(designation);
            return _poolLocks[(int)poolIndex];
        }
        #endregion

        #region Public API
        /// <summary>
        /// Acquires an available event slot from the specified pool
        /// </summary>
        public static bool Acquire(string moduleDesignation, string action, long eventId, string[] eventParts, ulong messageId, long timestamp, string logCallbackName, out EventProcessingData data)
        {
            // Callers get a default struct whenever false is returned, so they must check the
            // result before using data.
            data = default(EventProcessingData);
            // These three lookups sit outside the try. An unknown designation throws
            // ArgumentException to the caller instead of returning false.
            var slotStatus = GetSlotStatus(moduleDesignation);
            var pool = GetPool(moduleDesignation);
            int poolSize = GetPoolSize(moduleDesignation);

            try
            {
                lock (GetPoolLock(moduleDesignation))
                {
                    // Find an available slot
                    for (int i = 0; i < poolSize; i++)
                    {
                        // This is a linear scan from index 0 that takes the lowest free slot. The
                        // worst case is a full pass of 100000 checks for the large pools, all
                        // while the pool lock is held.
                        if (slotStatus.TryGetValue(i, out bool inUse) && !inUse)
                        {
                            return InitializeSlot(i, moduleDesignation, action, eventId, eventParts, messageId, timestamp, logCallbackName, pool, slotStatus, out data);
                        }
                    }

                    // No available slots found
                    string errorMessage = $"Pool exhausted for {moduleDesignation}, resetting pool";
                    Logger.log_error(errorMessage);

                    // The reset marks every slot of this pool as free, including slots other
                    // callers still hold. Their later Update calls then fail the in-use check, and
                    // their Release calls clear whatever slot now sits at that index. Monitor
                    // locks are re-entrant, so ResetPool can take the same lock again here.
                    ResetPool(moduleDesignation);

                    // After the reset every slot is free, so this second scan normally returns
                    // slot 0.
                    for (int i = 0; i < poolSize; i++)
                    {
                        if (slotStatus.TryGetValue(i, out bool inUse) && !inUse)
                        {
                            return InitializeSlot(i, moduleDesignation, action, eventId, eventParts, messageId, timestamp, logCallbackName, pool, slotStatus, out data);
                        }
                    }

                    errorMessage = $"Pool still exhausted for {moduleDesignation} after reset";
                    Logger.log_error(errorMessage);
                    return false;
                }
            }
            catch (Exception ex)
            {
                string errorMessage = $"Unexpected error acquiring slot for {moduleDesignation}";
                Logger.log_error($"{errorMessage}: {ex.Message}");
                Logger.log_error($"Stack Trace: {ex.StackTrace}");
                support.sentry.SendErrorToSentry(ex, "EventProcessingController.Acquire", errorMessage, null, SharpRaven.Data.ErrorLevel.Error);

                return false;
            }
        }

        /// <summary>
        /// Initializes a slot with event data
        /// </summary>
        private static bool InitializeSlot(int index, string moduleDesignation, string action, long eventId, string[] eventParts, ulong messageId, long timestamp, string logCallbackName, EventProcessingData[] pool, ConcurrentDictionary<int, bool> slotStatus, out EventProcessingData data)
        {
            // The slot is flagged before its fields are filled. A thrown exception below leaves
            // this index marked in use.
            slotStatus[index] = true; // Mark as in-use
            
            // EventProcessingData is a struct, so this copies the slot. Edits to the caller's copy
            // reach the pool only through Update.
            data = pool[index]; 
            data.ModuleDesignation = moduleDesignation;
            data.PoolIndex = index;
            data.Action = action;
            data.EventId = eventId;
            // eventParts must hold at least six elements; indices 0 and 1 are not read here. A
            // shorter array throws, and Acquire catches it and returns false.
            data.Event = eventParts[2];
            data.PidString = eventParts[3];
            data.DevicePath = eventParts[4];
            data.EventAttributes = eventParts[5];
            data.ProcessCode = 0;
            data.IocbStatus = 1;
            data.MessageId = messageId;
            data.Timestamp = timestamp;
            data.SlottedProcessTimer = null;
            // New slots start with 250 here, while Release and ResetPool set this field to 0.
            data.SlottedProcessTimeMs = 250;
            data.QueuedCount = 0;
            data.LogCallbackName = logCallbackName;
            data.CompletionState = 0;
            data.CompletionTimestamp = 0;
            data.FsCacheCommand = "";

            // The filled copy is written back because the earlier assignment did not alias the
            // array element.
            pool[index] = data; // Save modifications

            EventProcessingStats.IncrementAcquired(moduleDesignation);
            return true;
        }

        /// <summary>
        /// Releases an event slot back to its pool
        /// </summary>
        public static bool Release(string moduleDesignation, EventProcessingData data)
        {
            // The in-use flag is not checked, so releasing a slot that is already free still
            // overwrites it and raises the released count.
            try
            {
                var slotStatus = GetSlotStatus(moduleDesignation);
                var pool = GetPool(moduleDesignation);

                lock (GetPoolLock(moduleDesignation))
                {
                    // Clear data to avoid memory leaks
                    pool[data.PoolIndex] = new EventProcessingData
                    {
                        ModuleDesignation = moduleDesignation,
                        PoolIndex = data.PoolIndex,
                        Action = null,
                        EventId = 0,
                        Event = null,
                        PidString = null,
                        DevicePath = null,
                        EventAttributes = null,
                        MessageId = 0,
                        Timestamp = 0,
                        QueuedCount = 0,
                        LogCallbackName = null,
                        CompletionState = 0,
                        CompletionTimestamp = 0,
                        FsCacheCommand = null,
                        SlottedProcessTimer = null,
                        SlottedProcessTimeMs = 0,
                        ProcessCode = 0,
                        IocbStatus = 0
                    };

                    // The slot is flagged free only after its fields are cleared and while the
                    // lock is held. An Acquire that takes the lock next therefore never sees stale
                    // data.
                    slotStatus[data.PoolIndex] = false; // Mark as available
                    EventProcessingStats.IncrementReleased(moduleDesignation);
                    return true;
                }
            }
            catch (Exception ex)
            {
                string errorMessage = $"Unexpected error releasing slot {data.PoolIndex} for {moduleDesignation}";
                Logger.log_error($"{errorMessage}: {ex.Message}");
                Logger.log_error($"Stack Trace: {ex.StackTrace}");
                support.sentry.SendErrorToSentry(ex, "EventProcessingController.Release", errorMessage, null, SharpRaven.Data.ErrorLevel.Error);

                return false;
            }
        }

        /// <summary>
        /// Gets the number of available slots in a pool (not in use)
        /// </summary>
        public static int GetAvailableSlots(string moduleDesignation)
        {
            // This count is taken without the pool lock, so it is a snapshot that can be stale by
            // the time it is returned.
            var slotStatus = GetSlotStatus(moduleDesignation);
            int availableSlots = 0;
            foreach (var status in slotStatus)
            {
                if (!status.Value) availableSlots++;
            }
            return availableSlots;
        }

        /// <summary>
        /// Updates an existing slot with new data
        /// </summary>
        public static bool Update(EventProcessingData data)
        {
            try
            {
                var pool = GetPool(data.ModuleDesignation);
                var slotStatus = GetSlotStatus(data.ModuleDesignation);

                lock (GetPoolLock(data.ModuleDesignation))
                {
                    // Only slots currently marked in use can be overwritten. A slot freed by
                    // Release or ResetPool rejects the caller's stale copy.
                    if (!slotStatus.TryGetValue(data.PoolIndex, out bool inUse) || !inUse)
                    {
                        string errorMessage = $"Attempting to update slot {data.PoolIndex} which is not marked as in-use for {data.ModuleDesignation}";
                        Logger.log_error(errorMessage);
                        support.sentry.SendErrorToSentry(new Exception(errorMessage), "EventProcessingController.Update", errorMessage, null, SharpRaven.Data.ErrorLevel.Error);
                        return false;
                    }

                    // The whole struct is replaced, so any field left unset in the caller's copy
                    // overwrites the stored value.
                    pool[data.PoolIndex] = data;
                    slotStatus[data.PoolIndex] = true;

                    return true;
                }
            }
            catch (Exception ex)
            {
                string errorMessage = $"Unexpected error updating slot {data.PoolIndex} for {data.ModuleDesignation}";
                Logger.log_error($"{errorMessage}: {ex.Message}");
                Logger.log_error($"Stack Trace: {ex.StackTrace}");
                support.sentry.SendErrorToSentry(ex, "EventProcessingController.Update", errorMessage, null, SharpRaven.Data.ErrorLevel.Error);

                return false;
            }
        }

        /// <summary>
        /// Resets all pools, releasing all allocated slots
        /// </summary>
        public static void ResetAllPools()
        {
            foreach (var designation in new[] { Designation.EventDispatcher, Designation.ProcessEvent, Designation.SyncEvent, Designation.FSChange, Designation.DownloadProgress })
            {
                ResetPool(designation);
            }
        }

        /// <summary>
        /// Resets a specific pool, releasing all allocated slots
        /// </summary>
        public static void ResetPool(string designation)
        {
            var slotStatus = GetSlotStatus(designation);
            var pool = GetPool(designation);

            lock (GetPoolLock(designation))
            {
                // This count is used only for the log line below.
                int activeSlots = 0;
                foreach (var status in slotStatus)
                {
                    if (status.Value) activeSlots++;
                }

                Logger.log_ops($"Resetting pool for {designation} with {activeSlots} active slots");

                int poolSize = GetPoolSize(designation);
                for (int i = 0; i < poolSize; i++)
                {
                    // Only in-use slots have their fields cleared, but every slot is flagged free
                    // on the next line.
                    if (slotStatus.TryGetValue(i, out bool inUse) && inUse)
                    {
                        EventProcessingStats.IncrementReleased(designation);
                        
                        // Clear data to free memory
                        var obj = pool[i];
                        obj.Action = null;
                        obj.EventId = 0;
                        obj.Event = null;
                        obj.PidString = null;
                        obj.DevicePath = null;
                        obj.EventAttributes = null;
                        obj.MessageId = 0;
                        obj.Timestamp = 0;
                        obj.QueuedCount = 0;
                        obj.LogCallbackName = null;
                        obj.CompletionState = 0;
                        obj.CompletionTimestamp = 0;
                        obj.FsCacheCommand = null;
                        obj.SlottedProcessTimer = null;
                        obj.SlottedProcessTimeMs = 0;
                        obj.ProcessCode = 0;
                        obj.IocbStatus = 0;
                        
                        pool[i] = obj;
                    }
                    slotStatus[i] = false; // Mark as available
                }

                // Reset the peak tracking for this pool
                EventProcessingStats.ResetCurrentPeak(designation);

                // A full blocking collection runs while the pool lock is held, so Acquire, Release
                // and Update on this pool wait until it finishes.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                Logger.log_ops($"Pool reset for {designation} completed");
            }
        }
        #endregion
    }
}
