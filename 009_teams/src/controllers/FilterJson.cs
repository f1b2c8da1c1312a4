/*
 * Keeps a process-wide list of path rules in memory and persists it to a JSON file whose location
 * comes from update_config. FilterPaths holds PathRuleItem entries in an untyped ArrayList and
 * finds them by path, ignoring case. save_filters_json serializes the static filter_paths_list,
 * reindents the text with FormatOutput and overwrites the file. load_filters_json reads the file
 * back through UnpackFilterJson and merges new paths into the same list. update_config must run
 * before either file operation so that filterJsonPath points at the file, and both operations log
 * and report failures instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

using teams.services;

namespace teams.controllers
{
    class FilterJson
    {
        /// <summary>
        /// JavaScriptSerializer writes public fields, so this serializes as an object with a single
        /// filter_paths array, which is the shape load_filters_json expects to read back.
        /// </summary>
        public class FilterPaths
        {
            /// <summary>
            /// The lookups cast every element to PathRuleItem, so any other type stored here would
            /// make them throw InvalidCastException.
            /// </summary>
            public ArrayList filter_paths;

            public FilterPaths()
            {
                filter_paths = new ArrayList();
            }

            /// <summary>
            /// Appends without checking for an existing path, then returns the first entry whose
            /// path matches ignoring case. If the path was already present, the returned item is
            /// the older entry, not the one just added. load_filters_json calls getFilterPath first
            /// to avoid such duplicates.
            /// </summary>
            public PathRuleItem addFilterPath(String type, String description, String path, 
                                              String deleteMode, String moveMode, String renameMode)
            {
                filter_paths.Add(new PathRuleItem(type, description, path, 
                                                   deleteMode, moveMode, renameMode));
                return getFilterPath(path);
            }

            /// <summary>
            /// Removes only the first entry that matches the path ignoring case and returns true;
            /// returns false when no entry matches.
            /// </summary>
            public bool deleteFilterPath(String path)
            {
                    foreach (PathRuleItem ri in filter_paths)
                    {
                        if (ri.path.ToLower() == path.ToLower())
                        {
                            // Returning right after Remove matters, because continuing a foreach
                            // over an ArrayList that has just changed would make the enumerator
                            // throw InvalidOperationException.
                            filter_paths.Remove(ri);
                            return true;
                        }
                    }

                return false;
            }
            

            /// <summary>
            /// Linear search that lowercases both sides, so "C:\Data" and "c:\data" match; returns
            /// null when nothing matches. A null path, as argument or in an entry, throws
            /// NullReferenceException at ToLower.
            /// </summary>
            public PathRuleItem getFilterPath(String path)
            {

                foreach (PathRuleItem ri in filter_paths)
                {
                    if (ri.path.ToLower() == path.ToLower())
                        return ri;
                }

                return null;
            }

        }

        /// <summary>
        /// A plain bag of fields with a parameterless constructor and public fields that
        /// JavaScriptSerializer can write. Equality and hashing depend on path alone.
        /// </summary>
        public class PathRuleItem
        {
            public String type;
            public String description;
            public String path;
            public String deleteMode;
            public String moveMode;
            public String renameMode;

            public PathRuleItem() { }

            public PathRuleItem(String type, String description, String path, 
                                String deleteMode, String moveMode, String renameMode)
            {
                this.type = type;
                this.description = description;
                this.path = path;
                this.deleteMode = deleteMode;
                this.moveMode = moveMode;
                this.renameMode = renameMode;
            }

            /// <summary>
            /// Calls Equals on b1. When b1 is null that call throws NullReferenceException, and the
            /// catch counts the pair as equal only if b2 is also null. Example: null == null is
            /// true and null == item is false, while item == null goes through Equals and gives
            /// false.
            /// </summary>
            public static bool operator == (PathRuleItem b1, PathRuleItem b2)
            {
                try
                {
                    return b1.Equals(b2);
                }
                catch (NullReferenceException)
                {
                    // The cast to object makes this a reference comparison; comparing the operands
                    // as PathRuleItem would call this operator again.
                    if ((object)b2 == null)
                        return true;

                    return false;
                }
            }

            public static bool operator != (PathRuleItem b1, PathRuleItem b2)
            {
                return !(b1 == b2);
            }

            /// <summary>
            /// Requires exactly the same runtime type and compares paths with ordinal,
            /// case-sensitive string equality. Items whose paths differ only in case are therefore
            /// unequal here, although getFilterPath treats those paths as the same.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType())
                    return false;

                PathRuleItem ri = obj as PathRuleItem;

                if (ri.path == this.path)
                    return true;


                return false;
            }

            /// <summary>
            /// Stays consistent with Equals because both depend only on path.
            /// </summary>
            public override int GetHashCode()
            {
                return this.path.GetHashCode();
            }

        }


        /// <summary>
        /// Target type for load_filters_json. JavaScriptSerializer fills filter_paths with one
        /// Dictionary&lt;String, Object&gt; per JSON object, and the load turns each of those into
        /// a PathRuleItem.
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
        /// Assigned only by update_config; both file operations use it as it stands.
        /// </summary>
        private static String filterJsonPath = "";
        /// <summary>
        /// Static list that save_filters_json writes out and load_filters_json merges into; it
        /// lives for the whole process and the load never clears it.
        /// </summary>
        public static FilterPaths filter_paths_list = new FilterPaths();




        /// <summary>
        /// Any exception during the check is reported as false rather than thrown.
        /// </summary>
        public static bool filteringJsonExists()
        {
            try
            {
                if (File.Exists(filterJsonPath))
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        public static void save_filters_json()
        {
            var serializer = new JavaScriptSerializer();
            // Raises the default length limit so that a large rule list does not make Serialize
            // throw.
            serializer.MaxJsonLength = Int32.MaxValue;
            var json = serializer.Serialize(filter_paths_list);

            String outputString = FormatOutput(json);

            try
            {
                // FileMode.Create truncates an existing file, so afterwards the file holds exactly
                // the current list. The share flags let other handles read, write or delete the
                // file while it is open.
                using (FileStream stream = new FileStream(filterJsonPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.WriteLine(outputString);
                }

            }
            catch (Exception e)
            {
                // The failure is logged and reported but not rethrown, so callers cannot tell
                // whether the save succeeded.
                welderix.Util.Sentry.SendErrorToSentry(e, "FilterJson", "unexcpeted exception [" + e.Message + "]", null, SharpRaven.Data.ErrorLevel.Error);
                ((logger)App.runtime.services["logger"]).log("Unexpected exception with FilterJson.save_filters() [" + e.Message + "]");
            }

        }

        public static void load_filters_json()
        {
            try
            {
                String jsonString = "";

                // A missing file throws FileNotFoundException, which ends in the catch below;
                // callers can call filteringJsonExists first.
                using (FileStream stream = new FileStream(filterJsonPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader reader = new StreamReader(stream))
                {
                    jsonString = reader.ReadToEnd();
                }

                UnpackFilterJson nStorage = new UnpackFilterJson();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = Int32.MaxValue;
                // Replaces the instance created above with the deserialized one. Malformed JSON
                // throws here, before any entry has been merged.
                nStorage = serializer.Deserialize<UnpackFilterJson>(jsonString);

                // Each element is cast to Dictionary<String, Object>, the form
                // JavaScriptSerializer gives JSON objects inside an untyped ArrayList. An element
                // that is not an object throws InvalidCastException and stops the merge at that
                // point, keeping the entries already added.
                foreach (Dictionary<String, Object> item in nStorage.filter_paths)
                {
                    String type;
                    windows_support.get_string_value(item, "type", out type);
                    String description;
                    windows_support.get_string_value(item, "description", out description);
                    String path;
                    windows_support.get_string_value(item, "path", out path);

                    String deleteMode;
                    windows_support.get_string_value(item, "deleteMode", out deleteMode);
                    String moveMode;
                    windows_support.get_string_value(item, "moveMode", out moveMode);
                    String renameMode;
                    windows_support.get_string_value(item, "renameMode", out renameMode);

                    // Skips paths already in the list, ignoring case. Repeated loads, or a file
                    // holding both "A" and "a", keep only the first entry, and existing entries
                    // are never updated from the file.
                    PathRuleItem phantom = filter_paths_list.getFilterPath(path);
                    if (phantom == null)
                    {
                        filter_paths_list.addFilterPath(type, description, path,
                                                        deleteMode, moveMode, renameMode);
                    }
                }


            }
            catch (Exception e)
            {
                welderix.Util.Sentry.SendErrorToSentry(e, "FilterJson", "unexcpeted exception load_filters_json() [" + e.Message + "]", null, SharpRaven.Data.ErrorLevel.Error);
                ((logger)App.runtime.services["logger"]).log("Unexpected exception with FilterJson.load_filters_json() [" + e.Message + "]");
            }

        }


        /// <summary>
        /// Reindents compact JSON in one pass using two flags. inQuotes flips at each unescaped
        /// quote, and escaping is set by a backslash so that the next character, such as an escaped
        /// quote, is copied without flipping inQuotes. Outside strings, commas and opening brackets
        /// start a new line at the current depth, closing brackets drop one level first, and colons
        /// are followed by a tab.
        /// </summary>
        public static String FormatOutput(String jsonString)
        {
            StringBuilder sb = new StringBuilder();
            bool escaping = false;
            bool inQuotes = false;
            int indentation = 0;
            foreach (char ch in jsonString)
            {
                if (escaping)
                {
                    escaping = false;
                    sb.Append(ch);
                }
                else
                {
                    if (ch == '\\')
                    {
                        escaping = true;
                        sb.Append(ch);
                    }
                    else if (ch == '\"')
                    {
                        inQuotes = !inQuotes;
                        sb.Append(ch);
                    }
                    else if (!inQuotes)
                    {
                        if (ch == ',')
                        {
                            sb.Append(ch);
                            sb.Append("\r\n");
                            sb.Append('\t', indentation);
                        }
                        else if (ch == '[' || ch == '{')
                        {
                            sb.Append(ch);
                            sb.Append("\r\n");
                            // Example: for {"b":[2]} the output is '{', a new line, one tab,
                            // '"b":' plus a tab, '[', a new line, two tabs, '2', a new line, one
                            // tab, ']', a new line and '}'. The depth goes 1, 2, 1, 0.
                            sb.Append('\t', ++indentation);
                        }
                        else if (ch == ']' || ch == '}')
                        {
                            // The depth is decremented before indenting, so a closing bracket
                            // lines up with the line that opened its block.
                            sb.Append("\r\n");
                            sb.Append('\t', --indentation);
                            sb.Append(ch);
                        }
                        else if (ch == ':')
                        {
                            sb.Append(ch);
                            sb.Append('\t');
                        }
                        else
                        {
                            sb.Append(ch);
                        }
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Takes the file path from the "filter.json.path" entry, repeating the same assignment
        /// once per key. A config without that entry throws KeyNotFoundException.
        /// </summary>
        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                filterJsonPath = (String)config["filter.json.path"];
            }
        }




    }
}
