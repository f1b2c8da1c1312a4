using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ValmeLor
{
    class PassthroughRefreshController
    {
        #region class variables

        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        /// <summary>
        /// Keys are process names lowercased on load, and values are PassthroughRefreshControlItem
        /// objects.
        /// </summary>
        public static OrderedDictionary excluded_processes = new OrderedDictionary(int.MaxValue);

        /// <summary>
        /// JSON property names must match these fields. A list absent from the file stays as the
        /// empty ArrayList made by the constructor.
        /// </summary>
        public class PassthroughRefreshControlDictList
        {
            public ArrayList application_processes;
            public ArrayList antivirus_processes;
            public ArrayList welderix_processes;
            public ArrayList system_processes;

            public PassthroughRefreshControlDictList()
            {
                application_processes = new ArrayList();
                antivirus_processes = new ArrayList();
                welderix_processes = new ArrayList();
                system_processes = new ArrayList();
            }
        }

        public class PassthroughRefreshControlItem
        {
            public string name;
            public string description;

            public PassthroughRefreshControlItem()
            {
            }

            public PassthroughRefreshControlItem(string name, string description)
            {
                this.name = name;
                this.description = description;
            }

            public Dictionary<string, object> toDict()
            {
                Dictionary<string, object> pairs = new Dictionary<string, object>();
                pairs.Add("name", name);
                pairs.Add("description", description);

                return pairs;
            }
        }

        private static PassthroughRefreshControlDictList passthrough_control_dict_list = new PassthroughRefreshControlDictList();

        #endregion

        #region public interface

        public static ArrayList get_excluded_procesess()
        {
            ArrayList processes = new ArrayList();
            // Every value in the table must be a PassthroughRefreshControlItem, or the cast in
            // this loop throws.
            foreach (PassthroughRefreshControlItem item in excluded_processes)
            {
                Dictionary<string, object> pairs = new Dictionary<string, object>();
                pairs.Add("name", item.name);
                pairs.Add("description", item.description);
                processes.Add(pairs);
            }
            return processes;
        }

        public static bool is_process_excluded(string process_name)
        {
            // Keys are stored in lowercase, so a caller passing mixed case gets no match.
            return excluded_processes.exists(process_name);
        }

        public static void register_excluded_process(string process_name, string description)
        {
            PassthroughRefreshControlItem item = new PassthroughRefreshControlItem(process_name, description);

            // Additions always land in the application list. The lookup table is rebuilt only by
            // the reload below.
            passthrough_control_dict_list.application_processes.Add(item.toDict());
            Logger.log_access("added passthrough-refresh applications [" + item.name + "]");

            save_excluded_processes();

            Logger.log_access("reloading passthrough-refresh applications");

            // When the save fails, the reload brings back the file's previous contents and drops
            // the addition.
            load_excluded_processes();
        }

        public static void remove_excluded_process(string process_name)
        {
            bool removed_item = false;

            // Matching is case-sensitive and removes the first match only. Breaking right after
            // Remove keeps the enumerator from advancing over the changed list.
            foreach (Dictionary<string, object> entry in passthrough_control_dict_list.application_processes)
            {
                if (entry["name"].ToString() == process_name)
                {
                    passthrough_control_dict_list.application_processes.Remove(entry);
                    removed_item = true;

                    Logger.log_access("removed passthrough-refresh applications [" + entry["name"] + "]");

                    break;
                }
            }

            // The antivirus and welderix lists are not searched, so their entries stay in place.
            if(!removed_item)
            {
                foreach (Dictionary<string, object> entry in passthrough_control_dict_list.system_processes)
                {
                    if (entry["name"].ToString() == process_name)
                    {
                        passthrough_control_dict_list.system_processes.Remove(entry);
                        removed_item = true;

                        Logger.log_access("removed passthrough-refresh applications [" + entry["name"] + "]");

                        break;
                    }
                }
            }

            if (removed_item)
            {
                save_excluded_processes();

                Logger.log_access("reloading passthrough-refresh applications");

                load_excluded_processes();
            }
        }

        #endregion

        #region utility functions

        public static void load_excluded_processes()
        {
            try
            {
                string json_string = "";
                // A missing file throws here, and the catch leaves the previous lists and table in
                // use.
                using (FileStream inputstream = new FileStream((string)_config["passthrough_refresh.json.path"], FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader reader = new StreamReader(inputstream))
                {
                    json_string = reader.ReadToEnd();
                }

                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                javaScriptSerializer.MaxJsonLength = Int32.MaxValue;

                passthrough_control_dict_list = javaScriptSerializer.Deserialize<PassthroughRefreshControlDictList>(json_string);

                // The replacement table is built fully before it is assigned. A name appearing in
                // several lists keeps the item from the last list read.
                excluded_processes = new OrderedDictionary(int.MaxValue);
                foreach (Dictionary<string, object> item in passthrough_control_dict_list.application_processes)
                {
                    // Both fields must be JSON strings, or the cast throws and the load stops.
                    PassthroughRefreshController.PassthroughRefreshControlItem control = new PassthroughRefreshController.PassthroughRefreshControlItem((string)item["name"], (string)item["description"]);
                    excluded_processes.set(control.name.ToLower(), control);

                    Logger.log_access("passthrough-refresh application_processes [" + control.name + "]");
                }
                foreach (Dictionary<string, object> item in passthrough_control_dict_list.antivirus_processes)
                {
                    PassthroughRefreshController.PassthroughRefreshControlItem control = new PassthroughRefreshController.PassthroughRefreshControlItem((string)item["name"], (string)item["description"]);
                    excluded_processes.set(control.name.ToLower(), control);

                    Logger.log_access("passthrough-refresh antivirus_processes [" + control.name + "]");
                }
                foreach (Dictionary<string, object> item in passthrough_control_dict_list.welderix_processes)
                {
                    PassthroughRefreshController.PassthroughRefreshControlItem control = new PassthroughRefreshController.PassthroughRefreshControlItem((string)item["name"], (string)item["description"]);
                    excluded_processes.set(control.name.ToLower(), control);

                    Logger.log_access("passthrough-refresh welderix_processes [" + control.name + "]");
                }
                foreach (Dictionary<string, object> item in passthrough_control_dict_list.system_processes)
                {
                    PassthroughRefreshController.PassthroughRefreshControlItem control = new PassthroughRefreshController.PassthroughRefreshControlItem((string)item["name"], (string)item["description"]);
                    excluded_processes.set(control.name.ToLower(), control);

                    Logger.log_access("passthrough-refresh system_processes [" + control.name + "]");
                }
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "PassthroughRefresh Controller", "Unexpected exception in load_excluded_download()", null, SharpRaven.Data.ErrorLevel.Error);

                Logger.log_error("PassthroughRefresh::load_excluded_processes Unexpected Exception : " + ex.Message);
                Logger.log_error("Stack Trace : " + ex.StackTrace);
            }
        }

        public static void save_excluded_processes()
        {
            JavaScriptSerializer json_manager = new JavaScriptSerializer();
            json_manager.MaxJsonLength = Int32.MaxValue;

            // This call sits outside the try, so a serialization error reaches the caller.
            string json_string = json_manager.Serialize(passthrough_control_dict_list);

            json_string = SupportLib.FormatOutput(json_string);

            try
            {
                // The file is truncated on open, so a failed write can leave it partly written.
                using (FileStream outputstream = new FileStream((string)_config["passthrough_refresh.json.path"], FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (StreamWriter writer = new StreamWriter(outputstream))
                {
                    writer.WriteLine(json_string);
                }
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "PassthroughRefresh Controller", "Unexpected exception in save_excluded_download()", null, SharpRaven.Data.ErrorLevel.Error);

                Logger.log_error("PassthroughRefresh::save_excluded_processes Unexpected Exception : " + ex.Message);
                Logger.log_error("Stack Trace : " + ex.StackTrace);

                return;
            }
        }
        #endregion


        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config.Add(key, config[key]);
            }

            // The path key must already be in _config before loading, which is why this comes
            // after the merge. A repeated key makes Add throw first.
            load_excluded_processes();
        }
    }
}
