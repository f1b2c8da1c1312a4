/*
 * Keeps a saved list of process names with descriptions, split into four categories, and answers
 * whether a name is on it. update_config must run first: it stores the file path in _config and
 * calls load_excluded_processes. That method deserializes the JSON file into
 * passthrough_control_dict_list and rebuilds the excluded_processes lookup from all four
 * categories. Register and remove edit the category lists, write the whole structure back, then
 * reload from the file so the lookup matches what was saved. All state is static and shared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ValmeLor.support;

namespace ValmeLor
{
    class PassthroughSparseController
    {
        /// <summary>
        /// The constructor starts every category empty, so a fresh instance serializes as four
        /// empty arrays.
        /// </summary>
        public class PassthroughSparseControlDictList
        {
            /// <summary>
            /// Entries in all four lists are Dictionary&lt;string, object&gt; with "name" and
            /// "description" keys, whether they were deserialized or added through toDict; the
            /// loops elsewhere cast to that type.
            /// </summary>
            public ArrayList application_processes;
            public ArrayList antivirus_processes;
            public ArrayList welderix_processes;
            public ArrayList system_processes;

            public PassthroughSparseControlDictList()
            {
                application_processes = new ArrayList();
                antivirus_processes = new ArrayList();
                welderix_processes = new ArrayList();
                system_processes = new ArrayList();
            }
        }

        public class PassthroughSparseControlItem
        {
            public string name;
            public string description;

            public PassthroughSparseControlItem() { }
            public PassthroughSparseControlItem(string name, string description)
            {
                this.name = name;
                this.description = description;
            }

            /// <summary>
            /// Gives entries added at runtime the same two-key shape that deserialized entries
            /// have, so one set of casts handles both.
            /// </summary>
            public Dictionary<string, object> toDict()
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("name", name);
                dict.Add("description", description);

                return dict;
            }
        }

        /// <summary>
        /// Filled by update_config. Only "passthrough_sparse.json.path" is read here, and reading
        /// it before update_config has run throws KeyNotFoundException, which the load and save
        /// methods catch.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();
        
        /// <summary>
        /// Derived lookup keyed by lowercased process name and rebuilt on every load;
        /// passthrough_control_dict_list is what gets saved.
        /// </summary>
        public static OrderedDictionary excluded_processes = new OrderedDictionary(Int32.MaxValue);
        private static PassthroughSparseControlDictList passthrough_control_dict_list = new PassthroughSparseControlDictList();

        /// <summary>
        /// Builds a new dictionary per entry, so callers can change the result without touching
        /// excluded_processes.
        /// </summary>
        public static ArrayList get_excluded_procesess()
        {
            ArrayList result = new ArrayList();
            foreach (PassthroughSparseControlItem item in excluded_processes)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("name", item.name);
                dict.Add("description", item.description);
                result.Add(dict);
            }
            return result;
        }

        /// <summary>
        /// Keys were lowercased when the lookup was built, and process_name reaches exists without
        /// lowercasing.
        /// </summary>
        public static bool is_process_excluded(string process_name)
        {
            return excluded_processes.exists(process_name);
        }

        /// <summary>
        /// There is no duplicate check: registering a name already listed appends a second entry to
        /// application_processes and to the file. New names always go into application_processes.
        /// </summary>
        public static void register_excluded_process(string process_name, string description)
        {
            PassthroughSparseControlItem item = new PassthroughSparseControlItem(process_name, description);

            passthrough_control_dict_list.application_processes.Add(item.toDict());

            Logger.log_access("added passthrough-sparse applications [" + item.name + "]");

            // Write errors are caught inside save_excluded_processes. If the write fails but the
            // old file is still readable, the reload below replaces the in-memory lists with that
            // file and the new entry is gone.
            save_excluded_processes();

            Logger.log_access("reloading passthrough-sparse applications");
            load_excluded_processes();
        }

        /// <summary>
        /// Only application and system entries can be removed; antivirus and welderix entries are
        /// never touched here. Name matching is case-sensitive, and only the first match is
        /// removed.
        /// </summary>
        public static void remove_excluded_process(string process_name)
        {
            bool found = false;
            foreach (Dictionary<string, object> game in passthrough_control_dict_list.application_processes)
            {
                if (game["name"].ToString() == process_name)
                {
                    // Breaking right after Remove matters, because continuing a foreach over an
                    // ArrayList after changing it throws InvalidOperationException.
                    passthrough_control_dict_list.application_processes.Remove(game);
                    found = true;
                    Logger.log_access("removed passthrough-sparse applications [" + game["name"] + "]");
                    break;
                }
            }

            // System entries are searched only when no application entry matched, so a name in
            // both categories loses just its application entry per call.
            if (!found)
            {
                foreach (Dictionary<string, object> game in passthrough_control_dict_list.system_processes)
                {
                    if (game["name"].ToString() == process_name)
                    {
                        passthrough_control_dict_list.system_processes.Remove(game);
                        found = true;
                        Logger.log_access("removed passthrough-sparse applications [" + game["name"] + "]");
                        break;
                    }
                }
            }

            // An unknown name writes nothing and triggers no reload.
            if (found)
            {
                save_excluded_processes();
                Logger.log_access("reloading passthrough-sparse applications");
                load_excluded_processes();
            }
        }

        /// <summary>
        /// Any exception is logged and swallowed, and the caller gets no signal that loading
        /// failed. This covers a missing path key, a missing file, invalid JSON and an entry
        /// without a string name.
        /// </summary>
        public static void load_excluded_processes()
        {
            try
            {
                string json_string = "";

                // FileMode.Open throws when the file is absent; the catch absorbs it and the
                // previous in-memory state stays as it was.
                using (FileStream fileStream = new FileStream((string)_config["passthrough_sparse.json.path"], FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    json_string = streamReader.ReadToEnd();
                }

                System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                jss.MaxJsonLength = Int32.MaxValue;
                // The structure is replaced before the lookup is rebuilt. If an entry below
                // throws, passthrough_control_dict_list holds the new file content while
                // excluded_processes holds only the entries processed before the failure.
                passthrough_control_dict_list = jss.Deserialize<PassthroughSparseControlDictList>(json_string);

                excluded_processes = new OrderedDictionary(Int32.MaxValue);

                // A missing "name" key or a non-string value throws at the cast, and a null name
                // throws at ToLower; either one ends the whole load in the catch.
                foreach (Dictionary<string, object> item in passthrough_control_dict_list.application_processes)
                {
                    PassthroughSparseControlItem passthrough_item = new PassthroughSparseControlItem((string)item["name"], (string)item["description"]);
                    // Later categories overwrite earlier ones for the same lowercased name, so
                    // system descriptions win over welderix, antivirus and application ones.
                    excluded_processes.set(passthrough_item.name.ToLower(), passthrough_item);
                    Logger.log_access("passthrough-sparse application_processes [" + passthrough_item.name + "]");
                }

                foreach (Dictionary<string, object> item in passthrough_control_dict_list.antivirus_processes)
                {
                    PassthroughSparseControlItem passthrough_item = new PassthroughSparseControlItem((string)item["name"], (string)item["description"]);
                    excluded_processes.set(passthrough_item.name.ToLower(), passthrough_item);
                    Logger.log_access("passthrough-sparse antivirus_processes [" + passthrough_item.name + "]");
                }

                foreach (Dictionary<string, object> item in passthrough_control_dict_list.welderix_processes)
                {
                    PassthroughSparseControlItem passthrough_item = new PassthroughSparseControlItem((string)item["name"], (string)item["description"]);
                    excluded_processes.set(passthrough_item.name.ToLower(), passthrough_item);
                    Logger.log_access("passthrough-sparse welderix_processes [" + passthrough_item.name + "]");
                }

                foreach (Dictionary<string, object> item in passthrough_control_dict_list.system_processes)
                {
                    PassthroughSparseControlItem passthrough_item = new PassthroughSparseControlItem((string)item["name"], (string)item["description"]);
                    excluded_processes.set(passthrough_item.name.ToLower(), passthrough_item);
                    Logger.log_access("passthrough-sparse system_processes [" + passthrough_item.name + "]");
                }
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "PassthroughSparse Controller", "Unexpected exception in load_excluded_download()");
                Logger.log_error("PassthroughSparse::load_excluded_processes Unexpected Exception : " + ex.Message, null);
                Logger.log_error("Stack Trace : " + ex.StackTrace, null);
            }
        }

        /// <summary>
        /// Serialization runs outside the try, so its exceptions reach the caller, while errors
        /// opening or writing the file are logged and swallowed. FileMode.Create rewrites the whole
        /// file each time.
        /// </summary>
        public static void save_excluded_processes()
        {
            System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
            jss.MaxJsonLength = Int32.MaxValue;

            string json_string = jss.Serialize(passthrough_control_dict_list);
            string formatted_json_string = SupportLib.FormatOutput(json_string);

            try
            {
                using (FileStream fileStream = new FileStream((string)_config["passthrough_sparse.json.path"], FileMode.Create, FileAccess.Write, FileShare.Write | FileShare.Read | FileShare.Delete))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.WriteLine(formatted_json_string);
                }
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "PassthroughSparse Controller", "Unexpected exception in save_excluded_download()");
                Logger.log_error("PassthroughSparse::save_excluded_processes Unexpected Exception : " + ex.Message, null);
                Logger.log_error("Stack Trace : " + ex.StackTrace, null);
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException for a key already in _config, so a second call
        /// carrying the same key stops before reloading and the exception reaches the caller.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                _config.Add(key, config[key]);
            }

            load_excluded_processes();
        }

    }
}
