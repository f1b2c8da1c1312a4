// Stand-in for the syncmf minifilter driver (a Windows kernel device that ValmeLor reaches through a
// Filter Manager communication port) and for its user-mode command-buffer adapter, with the types
// and members ValmeLor's EventDispatcher, AdapterCommandBuffer and MinifilterMonitor call. The
// device is not rebuilt: this plain stand-in hands the service the raw event lines that a run or a
// test gives it and records what the service answers.
//
// The communication port named by the port key ("syncmf.port_key") is a folder:
// Path.Combine(Path.GetTempPath(), "syncmf", portKey), or the key itself when it is a rooted path.
// The driver counts as loaded while that folder exists (Connect fails otherwise). In the folder:
//   events          lines to hand to the service, one raw event each
//                   ("id?NewEvent?PreCleanup?pid?\Device\HarddiskVolume1\path?attrs"); Receive hands
//                   them out in order, the message id being the line number (1, 2, ...)
//   replies         written: one line per Reply, "<message id> <iocb status> <count>"
//   paths           written: the watched paths (ClearPathFilter empties it, SetPathFilter adds one)
//   deferred_count  the driver's deferred-event counts, one per line: each GetDeferredEventsCount
//                   takes the next line and the last one repeats (0 when there is none)
//   deferred        written: "allowed <pid>" / "disallowed <pid>" per SetDeferredEvent* call
using System;
using System.IO;
using System.Threading;

namespace ValmeLor
{
    public class AdapterCommandBufferException : Exception
    {
        public int error_code;

        public AdapterCommandBufferException(int error_code, string msg) : base(msg)
        {
            this.error_code = error_code;
        }
    }

    public enum AdapterReceiveCommand
    {
        ClearPathFilter,
        SetPathFilter,
    }

    public class AdapterReceiveCommandMessage
    {
        public AdapterReceiveCommand Command;
    }
}

namespace ValmeLor.command_buffer
{
    public class Command_Status
    {
        public long command_stataus;
    }

    public enum DeferredEventStatus
    {
        DEFERRED_EVENT_SUCCESS = 0,
    }

    /// <summary>The port folder and the connect/disconnect both channels share.</summary>
    public abstract class CommandBufferPort
    {
        protected static readonly object file_lock = new object();
        protected string port_folder;
        protected volatile bool connected;

        public void setCommunicationServer(string portKey)
        {
            port_folder = Path.Combine(Path.GetTempPath(), "syncmf", portKey);
        }

        public void Connect()
        {
            if (port_folder == null || !Directory.Exists(port_folder))
                throw new AdapterCommandBufferException(unchecked((int)0x80070002), "syncmf communication port not found [" + port_folder + "]");
            connected = true;
        }

        public void Disconnect()
        {
            connected = false;
        }

        public bool isConnected()
        {
            return connected && Directory.Exists(port_folder);
        }

        protected void check_connected()
        {
            if (!isConnected())
                throw new AdapterCommandBufferException(unchecked((int)0x80070006), "Exception from HRESULT: 0x80070006 (syncmf port closed)");
        }

        protected void append(string file, string line)
        {
            lock (file_lock)
                File.AppendAllText(Path.Combine(port_folder, file), line + Environment.NewLine);
        }

        protected string[] read_lines(string file)
        {
            string path = Path.Combine(port_folder, file);
            lock (file_lock)
                return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }
    }

    /// <summary>Driver → service: the events and the replies to them.</summary>
    public class AdapterSendCommandBuffer : CommandBufferPort
    {
        private int received = 0;

        /// <summary>Blocks until the next event line; returns its message id.</summary>
        public ulong Receive(out string raw)
        {
            while (true)
            {
                // closed by the service itself: the port handle is gone, as the driver's
                // message call reports it (the dispatcher takes this HRESULT as a normal close)
                if (!connected)
                    throw new System.Runtime.InteropServices.COMException("Exception from HRESULT: 0x80070006 (syncmf port closed)", unchecked((int)0x80070006));
                check_connected();
                string[] lines = read_lines("events");
                while (received < lines.Length)
                {
                    raw = lines[received++];
                    if (raw.Trim() != "")
                        return (ulong)received;
                }
                Thread.Sleep(50);
            }
        }

        public void Reply(int iocbStatus, int count, ulong messageId)
        {
            check_connected();
            append("replies", messageId + " " + iocbStatus + " " + count);
        }
    }

    /// <summary>Service → driver: watched paths and deferred events.</summary>
    public class AdapterReceiveCommandBuffer : CommandBufferPort
    {
        public static long nbr_messages_send = 0;
        public static long nbr_messages_send_read = 0;
        public static long nbr_messages_send_reply = 0;
        public static long nbr_messages_bad_image_exception = 0;

        private int deferred_counts_read = 0;

        public void Send(AdapterReceiveCommandMessage message, string devicePath)
        {
            check_connected();
            Interlocked.Increment(ref nbr_messages_send);
            if (message.Command == AdapterReceiveCommand.ClearPathFilter)
                lock (file_lock)
                    File.WriteAllText(Path.Combine(port_folder, "paths"), "");
            else
                append("paths", devicePath);
            Interlocked.Increment(ref nbr_messages_send_reply);
        }

        public Command_Status GetDeferredEventsCount()
        {
            check_connected();
            Interlocked.Increment(ref nbr_messages_send_read);
            string[] lines = read_lines("deferred_count");
            Command_Status status = new Command_Status();
            if (lines.Length > 0)
                status.command_stataus = Convert.ToInt64(lines[Math.Min(deferred_counts_read++, lines.Length - 1)].Trim());
            return status;
        }

        public Command_Status SetDeferredEventAllowed(long pid)
        {
            check_connected();
            Interlocked.Increment(ref nbr_messages_send);
            append("deferred", "allowed " + pid);
            return new Command_Status { command_stataus = (long)DeferredEventStatus.DEFERRED_EVENT_SUCCESS };
        }

        public Command_Status SetDeferredEventDisallowed(long pid)
        {
            check_connected();
            Interlocked.Increment(ref nbr_messages_send);
            append("deferred", "disallowed " + pid);
            return new Command_Status { command_stataus = (long)DeferredEventStatus.DEFERRED_EVENT_SUCCESS };
        }
    }
}
