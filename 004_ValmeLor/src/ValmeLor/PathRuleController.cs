/*
 * Loads per-path rules for delete, move and rename from a JSON file, and matches a local path to
 * its most specific rule by comparing lowercased path segments. update_config sets the file path
 * and calls load_filters_json, which fills filter_paths_list with PathRuleItem entries and turns
 * each into a SyncFolderRule in sync_folder_rules. When the file does not exist, one root rule
 * allowing everything is used instead. get_path_rule reads only sync_folder_rules, so edits to
 * filter_paths_list count once save_filters_json has written them and load_filters_json has
 * rebuilt the rules. FormatOutput indents the saved JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ValmeLor.support;

namespace ValmeLor
{
    class PathRuleController
    {
        /// <summary>
        /// Deserialization target whose entries arrive as Dictionary&lt;string, object&gt;;
        /// load_filters_json converts them to PathRuleItem.
        /// </summary>
        public class UnpackFilterJson
        {
            public ArrayList filter_paths;

            public UnpackFilterJson()
            {
                filter_paths = new ArrayList();
            }
        }

        /// <summary>
        /// Serialized by save_filters_json. Its field name and PathRuleItem's field names produce
        /// the same "filter_paths" key and entry keys that the loader reads, so a saved file loads
        /// back.
        /// </summary>
        public class FilterPaths
        {
            public ArrayList filter_paths;

            public FilterPaths()
            {
                filter_paths = new ArrayList();
            }

            /// <summary>
            /// Returns the first case-insensitive match, which is an older entry if the path was
            /// already listed. For example, with "Data" present, adding "data" appends a second
            /// entry but returns the "Data" one.
            /// </summary>
            public PathRuleItem addFilterPath(string type, string description, string path, string deleteMode, string moveMode, string renameMode)
            {
                filter_paths.Add(new PathRuleItem(type, description, path, deleteMode, moveMode, renameMode));
                return getFilterPath(path);
            }

            /// <summary>
            /// Returning right after Remove ends the foreach before the changed ArrayList would
            /// make it throw. ArrayList.Remove finds the item through PathRuleItem.Equals, that is,
            /// by exact path.
            /// </summary>
            public bool deleteFilterPath(string path)
            {
                foreach (PathRuleItem item in filter_paths)
                {
                    if (item.path.ToLower() == path.ToLower())
                    {
                        filter_paths.Remove(item);
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Compares lowercased paths, so "Data\Games" and "data\games" find the same entry; a
            /// null argument or a null stored path throws at ToLower.
            /// </summary>
            public PathRuleItem getFilterPath(string path)
            {
                foreach (PathRuleItem item in filter_paths)
                {
                    if (item.path.ToLower() == path.ToLower())
                        return item;
                }

                return null;
            }
        }

        public class PathRuleItem
        {
            public string type;
            public string description;
            public string path;
            public string deleteMode;
            public string moveMode;
            public string renameMode;

            public PathRuleItem() { }
            public PathRuleItem(string type, string description, string path, string deleteMode, string moveMode, string renameMode)
            {
                this.type = type;
                this.description = description;
                this.path = path;
                this.deleteMode = deleteMode;
                this.moveMode = moveMode;
                this.renameMode = renameMode;
                return;
            }

            /// <summary>
            /// If b1 is null, b1.Equals throws and the catch returns true only when b2 is null too.
            /// Casting b2 to object makes that test use reference equality instead of calling this
            /// operator again. So null == null is true, null == item is false, and item == null
            /// reaches Equals and is false.
            /// </summary>
            public static bool operator ==(PathRuleItem b1, PathRuleItem b2)
            {
                try
                {
                    return b1.Equals(b2);
                }
                catch (System.NullReferenceException)
                {
                    object b2Obj = (object)b2;

                    if (b2Obj == null)
                        return true;

                    return false;
                }
            }

            public static bool operator !=(PathRuleItem b1, PathRuleItem b2)
            {
                return !(b1 == b2);
            }

            /// <summary>
            /// Equality is by runtime type and exact, case-sensitive path only, unlike the
            /// case-insensitive lookups in FilterPaths. GetHashCode hashes the same path to match.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType())
                    return false;

                PathRuleItem other = obj as PathRuleItem;

                if (other.path == this.path)
                    return true;

                return false;
            }

            public override int GetHashCode()
            {
                return this.path.GetHashCode();
            }
        }

        public class SyncFolderRule
        {
            public string path;
            public Boolean allowDelete;
            public Boolean inlineDelete;
            public Boolean denyDelete;
            public Boolean allowMove;
            public Boolean inlineMove;
            public Boolean denyMove;
            public Boolean allowRename;
            public Boolean inlineRename;
            public Boolean denyRename;

            public String[] local_folder_parts;

            /// <summary>
            /// Parameter order is delete, rename, move, unlike PathRuleItem's delete, move, rename.
            /// Only the exact strings "allow", "inline" and "deny" set a flag; any other value,
            /// null included, leaves all three flags for that operation false.
            /// </summary>
            public SyncFolderRule(string path, string deleteMode, string renameMode, string moveMode)
            {
                this.path = path;

                this.allowDelete = false;
                this.inlineDelete = false;
                this.denyDelete = false;

                this.allowMove = false;
                this.inlineMove = false;
                this.denyMove = false;

                this.allowRename = false;
                this.inlineRename = false;
                this.denyRename = false;

                if (deleteMode == "allow")
                    allowDelete = true;
                else if (deleteMode == "inline")
                    inlineDelete = true;
                else if (deleteMode == "deny")
                    denyDelete = true;

                if (moveMode == "allow")
                    allowMove = true;
                else if (moveMode == "inline")
                    inlineMove = true;
                else if (moveMode == "deny")
                    denyMove = true;

                if (renameMode == "allow")
                    allowRename = true;
                else if (renameMode == "inline")
                    inlineRename = true;
                else if (renameMode == "deny")
                    denyRename = true;

                // Only leading forward slashes are trimmed, and both separators split. Non-empty
                // parts keep their index, so an empty part before a non-empty one leaves a null
                // slot, and trailing empty parts are dropped. For example, "\data\games" gives
                // [null, "data", "games"] and "data/" gives ["data"].
                string[] dir_parts = this.path.ToLower().TrimStart('/').Split('\\', '/');
                for (int idx = 0; idx < dir_parts.Length; idx++)
                {
                    if (dir_parts[idx] != "")
                    {
                        Array.Resize(ref local_folder_parts, idx + 1);
                        local_folder_parts[idx] = dir_parts[idx];
                    }
                }
                // if no parts, MUST be root folder
                if (local_folder_parts == null)
                {
                    // Paths such as "", "/" or "\" end up here with the single part "", which is
                    // the form of the root rule.
                    Array.Resize(ref local_folder_parts, 1);
                    local_folder_parts[0] = "";
                }
            }
        }

        private static string filterJsonPath = "";

        /// <summary>
        /// Replaced by a new instance on every load, so a reference kept across a reload no longer
        /// follows the file.
        /// </summary>
        public static FilterPaths filter_paths_list = new FilterPaths();
        
        private static OrderedDictionary sync_folder_rules = new OrderedDictionary(Int32.MaxValue);

        /// <summary>
        /// Splits local_path the same way but keeps empty parts, collects every rule whose parts
        /// are a prefix of them, and returns the one with the most parts. It returns null only when
        /// nothing matches and no rule is keyed "".
        /// </summary>
        public static SyncFolderRule get_path_rule(string local_path)
        {
            string[] path_parts = local_path.ToLower().TrimStart('/').Split('\\', '/');

            ArrayList matching_paths = new ArrayList();

            // The root rule's only part is "", which the loop below matches only when local_path's
            // first part is empty, as with "" or "\x". It is added here so it serves as the
            // fallback for every path.
            SyncFolderRule item = (SyncFolderRule)sync_folder_rules.get("");
            if (item != null)
                matching_paths.Add(item);

            foreach (SyncFolderRule rule in sync_folder_rules)
            {
                // Only select rules that are shorter than local_path
                if (path_parts.Length < rule.local_folder_parts.Length)
                    continue;

                Boolean parts_match = true;
                for (int idx = 0; parts_match && idx < rule.local_folder_parts.Length; idx++)
                {
                    // A null slot left by an empty part is compared as an empty string, so a rule
                    // whose path has a doubled or leading backslash lines up with the split path.
                    if ((rule.local_folder_parts[idx] ?? "") != path_parts[idx])
                        parts_match = false;
                }

                if (parts_match)
                {
                    matching_paths.Add(rule);
                }
            }

            // If only one match, return it
            if (matching_paths.Count == 1)
            {
                return (SyncFolderRule)matching_paths[0];
            }
            // If there is more than one match, we want to select the longest path
            // We find the longest path by examining the local_folder_parts arrays
            else if (matching_paths.Count > 1)
            {
                // The strict comparison keeps the earlier match on a tie. With rules "data" and
                // "data/games", the path "Data\Games\x.txt" splits to ["data", "games", "x.txt"],
                // both rules match, and the two-part rule wins.
                SyncFolderRule best_rule = (SyncFolderRule)matching_paths[0];
                foreach (SyncFolderRule rule in matching_paths)
                {
                    if (rule.local_folder_parts.Length > best_rule.local_folder_parts.Length)
                        best_rule = rule;
                }
                return best_rule;
            }
            else
                return null;
        }

        public static bool filteringJsonExists()
        {
            try
            {
                if (File.Exists(filterJsonPath))
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes only filter_paths_list, so get_path_rule keeps the old rules until
        /// load_filters_json runs. Serialization is outside the try and its exceptions reach the
        /// caller; file errors are logged and swallowed.
        /// </summary>
        public static void save_filters_json()
        {
            System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
            jss.MaxJsonLength = Int32.MaxValue;

            string json_string = jss.Serialize(filter_paths_list);
            string formatted_json_string = FormatOutput(json_string);

            try
            {
                using (FileStream fileStream = new FileStream(filterJsonPath, FileMode.Create, FileAccess.Write, FileShare.Write | FileShare.Read | FileShare.Delete))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.WriteLine(formatted_json_string);
                }
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "FilterJson", "Unexpected exception in save_filters() FilterJson");
                Logger.log_error("Unexpected exception with FilterJson.save_filters()[" + ex.Message + "]", null);
            }
        }

        /// <summary>
        /// Both structures are emptied first, inside the try. If reading or parsing an existing
        /// file throws, no rules remain, not even the default root rule, and get_path_rule returns
        /// null for every path.
        /// </summary>
        public static void load_filters_json()
        {
            try
            {
                filter_paths_list = new FilterPaths();
                sync_folder_rules = new OrderedDictionary(Int32.MaxValue);

                if (filteringJsonExists())
                {
                    string json_string = "";

                    using (FileStream fileStream = new FileStream(filterJsonPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (StreamReader streamReader = new StreamReader(fileStream))
                    {
                        json_string = streamReader.ReadToEnd();
                    }

                    UnpackFilterJson parsedJson = new UnpackFilterJson();
                    System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                    jss.MaxJsonLength = Int32.MaxValue;
                    parsedJson = jss.Deserialize<UnpackFilterJson>(json_string);

                    foreach (Dictionary<string, object> item in parsedJson.filter_paths)
                    {
                        String type, description, path, deleteMode, moveMode, renameMode;
                        SupportLib.get_string_value(item, "type", out type);
                        SupportLib.get_string_value(item, "description", out description);
                        SupportLib.get_string_value(item, "path", out path);
                        SupportLib.get_string_value(item, "deleteMode", out deleteMode);
                        SupportLib.get_string_value(item, "moveMode", out moveMode);
                        SupportLib.get_string_value(item, "renameMode", out renameMode);

                        // The first entry for a path wins, and later entries differing only in
                        // case are dropped. For example, entries "Data" then "data" keep only
                        // "Data" with its modes.
                        PathRuleItem settingsItem = filter_paths_list.getFilterPath(path);

                        if (settingsItem == null)
                        {
                            filter_paths_list.addFilterPath(type, description, path, deleteMode, moveMode, renameMode);
                        }
                    }

                    foreach (PathRuleItem item in filter_paths_list.filter_paths)
                    {
                        SyncFolderRule sfr = new SyncFolderRule(item.path, item.deleteMode, item.renameMode, item.moveMode);
                        sync_folder_rules.set(item.path, sfr);
                        Logger.log_ops("New sync folder rule [" + item.path + "]", null);
                    }
                }
                else
                {
                    // With no file, one rule with the empty path allows delete, move and rename,
                    // and get_path_rule falls back to it for every path.
                    SyncFolderRule sfr = new SyncFolderRule("", "allow", "allow", "allow");
                    sync_folder_rules.set("", sfr);
                    Logger.log_ops("Added default sync folder rule", null);
                }
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "FilterJson", "Unexpected exception in load_filters_json() FilterJson");
                Logger.log_error("Unexpected exception with FilterJson.load_filters_json()[" + ex.Message + "]", null);
            }
        }

        /// <summary>
        /// Works in one pass, tracking whether it is inside a string and whether the last character
        /// was a backslash. This way an escaped quote does not end the string, and brackets, commas
        /// and colons inside strings are copied unchanged. Outside strings, '{' or '[' starts a
        /// deeper indented line, ',' starts a line at the same depth, a closing bracket goes on its
        /// own line one level back, and ':' is followed by a tab. For example, {"a":[1,2]} becomes
        /// the lines {, \t"a":\t[, \t\t1,, \t\t2, \t] and }.
        /// </summary>
        public static string FormatOutput(string jsonString)
        {
            StringBuilder stringBuilder = new StringBuilder();

            bool escaping = false;
            bool inQuotes = false;
            int indentation = 0;

            foreach (char character in jsonString)
            {
                if (escaping)
                {
                    escaping = false;
                    stringBuilder.Append(character);
                }
                else
                {
                    if (character == '\\')
                    {
                        escaping = true;
                        stringBuilder.Append(character);
                    }
                    else if (character == '\"')
                    {
                        inQuotes = !inQuotes;
                        stringBuilder.Append(character);
                    }
                    else if (!inQuotes)
                    {
                        if (character == ',')
                        {
                            stringBuilder.Append(character);
                            stringBuilder.Append("\r\n");
                            stringBuilder.Append('\t', indentation);
                        }
                        else if (character == '[' || character == '{')
                        {
                            // An empty container still gets a line of its own: "[]" becomes "[",
                            // then a line with one tab, then "]".
                            stringBuilder.Append(character);
                            stringBuilder.Append("\r\n");
                            stringBuilder.Append('\t', ++indentation);
                        }
                        else if (character == ']' || character == '}')
                        {
                            stringBuilder.Append("\r\n");
                            // A closing bracket with no opener makes indentation -1, and
                            // StringBuilder.Append(char, int) throws ArgumentOutOfRangeException
                            // for a negative count.
                            stringBuilder.Append('\t', --indentation);
                            stringBuilder.Append(character);
                        }
                        else if (character == ':')
                        {
                            stringBuilder.Append(character);
                            stringBuilder.Append('\t');
                        }
                        else
                        {
                            stringBuilder.Append(character);
                        }
                    }
                    else
                    {
                        stringBuilder.Append(character);
                    }
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// The lookup and cast run outside any try, so a missing "filtering.json.path" key throws
        /// KeyNotFoundException to the caller. Each call replaces the path and reloads all rules.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
            filterJsonPath = (string)config["filtering.json.path"];

            load_filters_json();
        }
    }
}
