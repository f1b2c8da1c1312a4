using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ValmeLor
{
    class PassthroughChangeDetectionController
    {
        #region class variables

        /// <summary>
        /// update_config fills these keys with Dictionary.Add. A second call that repeats a key
        /// throws before the lists are reloaded.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        /// <summary>
        /// Keys are process names lowercased by load_excluded_processes, and values are
        /// PassthroughChangeDetectionControlItem objects.
        /// </summary>
        public static OrderedDictionary excluded_processes = new OrderedDictionary(int.MaxValue);

        /// <summary>
        /// Field names must match the JSON property names, because JavaScriptSerializer maps them
        /// by name. A list missing from the file keeps the empty ArrayList made by the constructor.
        /// </summary>
        public class PassthroughChangeDetectionControlDictList
        {
            public ArrayList application_processes;
            public ArrayList antivirus_processes;
            public ArrayList welderix_processes;
            public ArrayList system_processes;

            public PassthroughChangeDetectionControlDictList()
            {
                application_processes = new ArrayList();
                antivirus_processes = new ArrayList();
                welderix_processes = new ArrayList();
                system_processes = new ArrayList();
            }
        }

        public class PassthroughChangeDetectionControlItem
        {
            public string name;
            public string description;

            public PassthroughChangeDetectionControlItem()
            {
            }

            public PassthroughChangeDetectionControlItem(string name, string description)
            {
                this.name = name;
                this.description = description;
            }

            /// <summary>
            /// The dictionary shape matches what load_excluded_processes reads back from each list
            /// entry: the keys "name" and "description", both strings.
            /// </summary>
            public Dictionary<string, object> toDict()
            {
                Dictionary<string, object> pairs = new Dictionary<string, object>();
                pairs.Add("name", name);
                pairs.Add("description", description);

                return pairs;
            }
        }

        private static PassthroughChangeDetectionControlDictList passthrough_control_dict_list = new PassthroughChangeDetectionControlDictList();

        #endregion

        #region public interface

        public static ArrayList get_excluded_procesess()
        {
            ArrayList processes = new ArrayList();
            // Enumeration yields the stored item objects, so every value must be a
            // PassthroughChangeDetectionControlItem or the cast throws.
            foreach (PassthroughChangeDetectionControlItem item in excluded_processes)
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
            // Stored keys are lowercased, so a name is found only if the caller passes it already
            // in lowercase.
            return excluded_processes.exists(process_name);
        }

        public static void register_excluded_process(string process_name, string description)
        {
            PassthroughChangeDetectionControlItem item = new PassthroughChangeDetectionControlItem(process_name, description);

            // New entries always go into the application list. The lookup table changes only
            // through the save and reload below.
            passthrough_control_dict_list.application_processes.Add(item.toDict());
            Logger.log_access("added passthrough-change-detection applications [" + item.name + "]");

            save_excluded_processes();

            Logger.log_access("reloading passthrough-change-detection applications");

            // If the save failed, this reload reads the file as it was and replaces the in-memory
            // lists, so the new entry is dropped.
            load_excluded_processes();
        }

        public static void remove_excluded_process(string process_name)
        {
            bool removed_item = false;

            // Matching is exact and case-sensitive, and only the first match is removed. The loop
            // breaks right after Remove, which keeps the enumerator from being advanced over a
            // changed list.
            foreach (Dictionary<string, object> entry in passthrough_control_dict_list.application_processes)
            {
                if (entry["name"].ToString() == process_name)
                {
                    passthrough_control_dict_list.application_processes.Remove(entry);
                    removed_item = true;

                    Logger.log_access("removed passthrough-change-detection applications [" + entry["name"] + "]");

                    break;
                }
            }

            // Only the application and system lists are searched, so names in the antivirus and
            // welderix lists cannot be removed here.
            if(!removed_item)
            {
                foreach (Dictionary<string, object> entry in passthrough_control_dict_list.system_processes)
                {
                    if (entry["name"].ToString() == process_name)
                    {
                        passthrough_control_dict_list.system_processes.Remove(entry);
                        removed_item = true;

                        Logger.log_access("removed passthrough-change-detection applications [" + entry["name"] + "]");

                        break;
                    }
                }
            }

            if (removed_item)
            {
                save_excluded_processes();

                Logger.log_access("reloading passthrough-change-detection applications");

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
                // FileMode.Open throws when the file is missing. The catch then keeps the previous
                // lists and lookup table as they were.
                using (FileStream inputstream = new FileStream((string)_config["passthrough_change_detection.json.path"], FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader reader = new StreamReader(inputstream))
                {
                    json_string = reader.ReadToEnd();
                }

                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                javaScriptSerializer.MaxJsonLength = Int32.MaxValue;

                passthrough_control_dict_list = javaScriptSerializer.Deserialize<PassthroughChangeDetectionControlDictList>(json_string);

                // A new table is built and then assigned, so readers see either the old table or
                // the new one. Duplicate names across lists overwrite each other, and the later
                // list wins.
                excluded_processes = new OrderedDictionary(int.MaxValue);
                foreach (Dictionary<string, object> item in passthrough_control_dict_list.application_processes)
                {
                    // Each entry's name and description must be JSON strings. Any other type makes
                    // the cast throw and stops the rest of the load.
                    PassthroughChangeDetectionController.PassthroughChangeDetectionControlItem control = new PassthroughChangeDetectionController.PassthroughChangeDetectionControlItem((string)item["name"], (string)item["description"]);
                    excluded_processes.set(control.name.ToLower(), control);

                    Logger.log_access("passthrough-change-detection application_processes [" + control.name + "]");
                }
                foreach (Dictionary<string, object> item in passthrough_control_dict_list.antivirus_processes)
                {
                    PassthroughChangeDetectionController.PassthroughChangeDetectionControlItem control = new PassthroughChangeDetectionController.PassthroughChangeDetectionControlItem((string)item["name"], (string)item["description"]);
                    excluded_processes.set(control.name.ToLower(), control);

                    Logger.log_access("passthrough-change-detection antivirus_processes [" + control.name + "]");
                }
                foreach (Dictionary<string, object> item in passthrough_control_dict_list.welderix_processes)
                {
                    PassthroughChangeDetectionController.PassthroughChangeDetectionControlItem control = new PassthroughChangeDetectionController.PassthroughChangeDetectionControlItem((string)item["name"], (string)item["description"]);
                    excluded_processes.set(control.name.ToLower(), control);

                    Logger.log_access("passthrough-change-detection welderix_processes [" + control.name + "]");
                }
                foreach (Dictionary<string, object> item in passthrough_control_dict_list.system_processes)
                {
                    PassthroughChangeDetectionController.PassthroughChangeDetectionControlItem control = new PassthroughChangeDetectionController.PassthroughChangeDetectionControlItem((string)item["name"], (string)item["description"]);
                    excluded_processes.set(control.name.ToLower(), control);

                    Logger.log_access("passthrough-change-detection system_processes [" + control.name + "]");
                }
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "PassthroughChangeDetection Controller", "Unexpected exception in load_excluded_download()", null, SharpRaven.Data.ErrorLevel.Error);

                Logger.log_error("PassthroughChangeDetection::load_excluded_processes Unexpected Exception : " + ex.Message);
                Logger.log_error("Stack Trace : " + ex.StackTrace);
            }
        }

        public static void save_excluded_processes()
        {
            JavaScriptSerializer json_manager = new JavaScriptSerializer();
            json_manager.MaxJsonLength = Int32.MaxValue;

            // Serialization runs outside the try, so a failure here reaches the caller.
            string json_string = json_manager.Serialize(passthrough_control_dict_list);

            json_string = SupportLib.FormatOutput(json_string);

            try
            {
                // FileMode.Create truncates an existing file before the write. A failure partway
                // through can leave the file incomplete.
                using (FileStream outputstream = new FileStream((string)_config["passthrough_change_detection.json.path"], FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (StreamWriter writer = new StreamWriter(outputstream))
                {
                    writer.WriteLine(json_string);
                }
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "PassthroughChangeDetection Controller", "Unexpected exception in save_excluded_download()", null, SharpRaven.Data.ErrorLevel.Error);

                Logger.log_error("PassthroughChangeDetection::save_excluded_processes Unexpected Exception : " + ex.Message);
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

            // Loading runs only after all keys are merged, because load reads the path key from
            // _config.
            load_excluded_processes();
        }
    }
}
