// Stand-in for SharpRaven.Data (see RavenClient.cs): the event types the suite fills in.
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace SharpRaven.Data
{
    public enum ErrorLevel
    {
        Fatal,
        Error,
        Warning,
        Info,
        Debug
    }

    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
            Level = ErrorLevel.Error;
        }

        public Exception Exception { get; private set; }
        public string Message { get; set; }
        public ErrorLevel Level { get; set; }
        public Dictionary<string, string> Tags { get; set; }
        public object Extra { get; set; }
    }

    public class JsonPacket
    {
        public JsonPacket(string project, Exception exception)
        {
            Project = project;
            EventID = Guid.NewGuid().ToString("n");
            TimeStamp = DateTime.UtcNow;
            Level = ErrorLevel.Error;
            Platform = "csharp";
            if (exception != null)
            {
                Message = exception.Message;
                Culprit = exception.TargetSite == null ? null : exception.TargetSite.Name;
                Exception = exception;
            }
        }

        public string EventID { get; set; }
        public string Project { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Platform { get; set; }
        public string Message { get; set; }
        public string Culprit { get; set; }
        public ErrorLevel Level { get; set; }
        public string Logger { get; set; }
        public string Release { get; set; }
        public string Environment { get; set; }
        public string ServerName { get; set; }
        public Dictionary<string, string> Tags { get; set; }
        public object Extra { get; set; }
        private Exception Exception { get; set; }

        /// <summary>The event as the JSON body of a store request.</summary>
        public override string ToString()
        {
            var evt = new Dictionary<string, object>();
            evt["event_id"] = EventID;
            evt["project"] = Project;
            evt["timestamp"] = TimeStamp.ToString("yyyy-MM-ddTHH:mm:ss");
            evt["platform"] = Platform;
            evt["level"] = Level.ToString().ToLowerInvariant();
            evt["message"] = Message;
            evt["culprit"] = Culprit;
            evt["logger"] = Logger;
            evt["release"] = Release;
            evt["environment"] = Environment;
            evt["server_name"] = ServerName;
            evt["tags"] = Tags;
            evt["extra"] = Extra;
            if (Exception != null)
            {
                var values = new List<object>();
                for (Exception e = Exception; e != null; e = e.InnerException)
                {
                    values.Add(new Dictionary<string, object> {
                        { "type", e.GetType().FullName },
                        { "value", e.Message },
                        { "stacktrace", e.StackTrace }
                    });
                }
                evt["exception"] = new Dictionary<string, object> { { "values", values } };
            }
            return new JavaScriptSerializer().Serialize(evt);
        }
    }
}
