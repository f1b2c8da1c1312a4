using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using SharpShell.Interop;
using ShellExtension;
using ShellExtension.WeldeRixContextMenu;
using Xunit;

namespace ShellExtension.Tests
{
    /// <summary>
    /// The Explorer extension (012) against a server that answers like the shell extension app's
    /// TCP server: one JSON line in, one JSON line out.
    /// </summary>
    public class ExplorerExtensionTests
    {
        const string sync_folder = @"C:\Users\tester\Larchfield";

        /// <summary>
        /// The sync folder list the installers keep, naming the server port for the folder.
        /// </summary>
        static void register_sync_folder(int port)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ObbeVo\GalmeTix"))
                key.SetValue("SHELLEXTSYNCFOLDERS", "{\"syncFolderList\":[{\"localFolder\":\"" + sync_folder.Replace(@"\", @"\\") + "\",\"tcpPort\":" + port + "}]}");
        }

        static int free_port()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        class app_server
        {
            public TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public List<Dictionary<string, object>> requests = new List<Dictionary<string, object>>();
            public int port;

            public app_server(string badge, string context_menu)
            {
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            using (TcpClient client = listener.AcceptTcpClient())
                            {
                                NetworkStream stream = client.GetStream();
                                var request = serializer.Deserialize<Dictionary<string, object>>(new StreamReader(stream).ReadLine());
                                lock (requests) requests.Add(request);
                                var reply = new Dictionary<string, object> { { "status", 1 } };
                                if ((string)request["request"] == "GET_BADGE") reply["badge"] = badge;
                                if ((string)request["request"] == "GET_ITEM_CONTEXT_MENU") reply["contextMenu"] = context_menu;
                                byte[] line = Encoding.UTF8.GetBytes(serializer.Serialize(reply) + "\n");
                                stream.Write(line, 0, line.Length);
                            }
                        }
                    }
                    catch (SocketException) { }
                }) { IsBackground = true }.Start();
            }
        }

        static int overlay(IShellIconOverlayIdentifier handler, string path)
        {
            return handler.IsMemberOf(path, FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL);
        }

        [Fact]
        public void overlays_show_no_badge_when_no_server_listens()
        {
            register_sync_folder(free_port());

            Assert.Equal(1, overlay(new odriveactive(), sync_folder + @"\a.txt"));
            Assert.Equal(1, overlay(new odrivebluecheck(), sync_folder + @"\a.txt"));
        }

        [Fact]
        public void badge_menu_and_click_go_through_the_server()
        {
            x_display.ensure();
            string menu = "{\"menu_items\":[{\"type\":\"submenu\",\"name\":\"Larchfield\",\"iconPath\":\"\",\"enabled\":true}," +
                "{\"type\":\"click\",\"name\":\"Download\",\"iconPath\":\"\",\"enabled\":true}," +
                "{\"type\":\"separator\",\"name\":\"\",\"iconPath\":\"\",\"enabled\":true}," +
                "{\"type\":\"click\",\"name\":\"Delete\",\"iconPath\":\"\",\"enabled\":false}]}";
            app_server server = new app_server("sync", menu);
            register_sync_folder(server.port);
            string file = sync_folder + @"\a.txt";

            // the badge string decides which overlay shows
            Assert.Equal(0, overlay(new odrivebluecheck(), file));
            Assert.Equal(1, overlay(new odriveactive(), file));
            Assert.Equal(1, overlay(new odriveerror(), file));

            // the menu JSON becomes the submenu and its items
            odrivecontextmenu context_menu = new odrivecontextmenu();
            ((IShellExtInit)context_menu).Initialize(new[] { file, sync_folder + @"\b.txt" });
            ContextMenuStrip strip = ((IContextMenu)context_menu).QueryContextMenu(0);
            ToolStripMenuItem submenu = Assert.Single(strip.Items.OfType<ToolStripMenuItem>());
            Assert.Equal("Larchfield", submenu.Text);
            Assert.Equal(new[] { "Download", "", "Delete" }, submenu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
            Assert.False(submenu.DropDownItems[2].Enabled);

            // command 1 is Download (0 is the submenu)
            ((IContextMenu)context_menu).InvokeCommand(1);
            Dictionary<string, object> click;
            lock (server.requests) click = server.requests.Last();
            Assert.Equal("CONTEXT_CLICK", click["request"]);
            Assert.Equal("Download", click["clickEvent"]);
            Assert.Equal(new object[] { file, sync_folder + @"\b.txt" }, ((System.Collections.ArrayList)click["paths"]).ToArray());
            server.listener.Stop();
        }

        [Fact]
        public void menu_is_not_shown_for_paths_outside_the_sync_folders()
        {
            app_server server = new app_server("sync", "none");
            register_sync_folder(server.port);

            odrivecontextmenu context_menu = new odrivecontextmenu();
            ((IShellExtInit)context_menu).Initialize(new[] { @"C:\Other\a.txt" });
            Assert.Null(((IContextMenu)context_menu).QueryContextMenu(0));
            Assert.Empty(server.requests);
            server.listener.Stop();
        }
    }
}
