using System;

namespace ValmeLor.drivers
{
    /// <summary>
    /// File changes seen by the filter driver, handed to ChangeDetectionRefresh so the daemon
    /// rescans the folder that changed. Each change holds an "FSChange" pool slot while it is
    /// handed over.
    /// </summary>
    static class FSChange
    {
        public class FSFolderRefreshTrack
        {
            public long event_id;
            public string item_path;                // device path of the folder to refresh
            public string filter_event;
            public long event_timestamp_epoch;      // milliseconds
            public string refresh_pid;
            public string refresh_process_name;
            public string process_name;
            public string pid;
            public bool trigger_for_deleted_file;
        }

        public static void add(EventProcessingController.EventProcessingData data, string folder_device_path, string process_name, bool deleted)
        {
            EventProcessingController.EventProcessingData slot;
            if (!EventProcessingController.Acquire(EventProcessingController.Designation.FSChange, data.Action, data.EventId,
                new string[] { "", data.Action, data.Event, data.PidString, folder_device_path, data.EventAttributes },
                data.MessageId, data.Timestamp, data.LogCallbackName, out slot))
                return;
            try
            {
                ProcessStatsController.updateChangeDetect();
                FSFolderRefreshTrack track = new FSFolderRefreshTrack();
                track.event_id = slot.EventId;
                track.item_path = slot.DevicePath;
                track.filter_event = slot.Event;
                track.event_timestamp_epoch = slot.Timestamp;
                track.refresh_pid = slot.PidString;
                track.refresh_process_name = process_name;
                track.process_name = process_name;
                track.pid = slot.PidString;
                track.trigger_for_deleted_file = deleted;
                ChangeDetectionRefresh.add(track);
            }
            finally
            {
                EventProcessingController.Release(EventProcessingController.Designation.FSChange, slot);
            }
        }

        /// <summary>Drops the changes in hand, after the driver was restarted.</summary>
        public static void reset()
        {
            EventProcessingController.ResetPool(EventProcessingController.Designation.FSChange);
        }
    }
}
