using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ShellExtension.controllers.service
{
    /// <summary>
    /// Client of the shell extension application's TCP server. One request per connection: a JSON
    /// object on one line ({"request": ..., "path"/"paths"/"clickEvent": ...}), answered with one
    /// JSON line ({"status": 1|2, "badge"/"contextMenu"/"error": ...}).
    /// </summary>
    static class tcp_client
    {
        /// <summary>
        /// The shell extension app lists each sync folder with the TCP port of its server, as
        /// {"syncFolderList":[{"localFolder":..., "tcpPort":...}]}.
        /// </summary>
        const string registry_key = @"SOFTWARE\ObbeVo\GalmeTix";
        const string registry_sync_folders_value = "SHELLEXTSYNCFOLDERS";

        public class WindowsRegistrySyncFolder
        {
            public string localFolder;
            public int tcpPort;
        }

        public class WindowsRegistrySyncFolderList
        {
            public List<WindowsRegistrySyncFolder> syncFolderList = new List<WindowsRegistrySyncFolder>();
        }

        public static JavaScriptSerializer serializer = new JavaScriptSerializer();

        /// <summary>
        /// Every port listed, once each, in list order. A missing or unreadable value gives none.
        /// </summary>
        public static ArrayList get_shellextension_ports()
        {
            return get_shellextension_ports(null);
        }

        /// <summary>
        /// The ports of the sync folders that hold path (or are path), compared in long form and
        /// ignoring case; a null path takes every folder.
        /// </summary>
        public static ArrayList get_shellextension_ports(string path)
        {
            ArrayList ports = new ArrayList();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registry_key))
            {
                object value = key?.GetValue(registry_sync_folders_value);
                if (value == null)
                    return ports;

                WindowsRegistrySyncFolderList list = serializer.Deserialize<WindowsRegistrySyncFolderList>(value.ToString());
                foreach (WindowsRegistrySyncFolder folder in list.syncFolderList)
                {
                    if (path != null)
                    {
                        string local_path = GetLongPath(path).TrimEnd('\\') + @"\";
                        string local_folder = GetLongPath(folder.localFolder).TrimEnd('\\') + @"\";
                        if (!local_path.StartsWith(local_folder, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    if (!ports.Contains(folder.tcpPort))
                        ports.Add(folder.tcpPort);
                }
            }
            return ports;
        }

        /// <summary>
        /// True when the port can be bound on 127.0.0.1, that is when no server listens on it.
        /// </summary>
        public static bool CheckAvailableServerPort(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// "active", "sync", "error" or "none".
        /// </summary>
        public static string get_badge(string path, int port)
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["request"] = "GET_BADGE";
            request["path"] = path;
            return reply_value(send_request(request, port), "badge");
        }

        /// <summary>
        /// The menu as JSON ({"menu_items":[...]}) or "none".
        /// </summary>
        public static string get_item_context_menu(ArrayList paths, int port)
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["request"] = "GET_ITEM_CONTEXT_MENU";
            request["paths"] = paths;
            return reply_value(send_request(request, port), "contextMenu");
        }

        public static void process_click_request(ArrayList paths, string clickEvent, int port)
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["request"] = "CONTEXT_CLICK";
            request["paths"] = paths;
            request["clickEvent"] = clickEvent;
            send_request(request, port);
        }

        /// <summary>
        /// The \\?\ form that lifts the MAX_PATH limit (\\?\UNC\ for shares); a path already in
        /// that form is returned as is.
        /// </summary>
        public static string GetLongPath(string path)
        {
            if (path.StartsWith(@"\\?\"))
                return path;
            if (path.StartsWith(@"\\"))
                return @"\\?\UNC\" + path.Substring(2);
            return @"\\?\" + path;
        }

        static string reply_value(Dictionary<string, object> reply, string key)
        {
            // an error reply (status 2) carries no value
            object value;
            if (reply.TryGetValue(key, out value) && value != null)
                return value.ToString();
            return "none";
        }

        static Dictionary<string, object> send_request(Dictionary<string, object> request, int port)
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                NetworkStream stream = client.GetStream();
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.Write(serializer.Serialize(request) + "\n");
                writer.Flush();
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                return serializer.Deserialize<Dictionary<string, object>>(reader.ReadLine());
            }
        }
    }
}
