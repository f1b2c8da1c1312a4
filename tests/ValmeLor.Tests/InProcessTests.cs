using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using ValmeLor.command_buffer;
using ValmeLor.drivers;
using Xunit;

namespace ValmeLor.Tests
{
    /// <summary>Parts driven inside the test process (one class: they share the service's statics).</summary>
    public class InProcessTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "valmelor-inproc-" + Guid.NewGuid().ToString("N"));

        public InProcessTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { try { Directory.Delete(dir, true); } catch (Exception) { } }

        static string Rules(string path, string deleteMode)
        {
            return "{\"filter_paths\":[{\"type\":\"sync\",\"description\":\"d\",\"path\":" + Http.Json(path) +
                ",\"deleteMode\":\"" + deleteMode + "\",\"moveMode\":\"allow\",\"renameMode\":\"allow\"}]}";
        }

        [Fact]
        public void Custom_command_178_reloads_the_filtering_json_rules()
        {
            string filtering = Path.Combine(dir, "filtering.json");
            string folder = Path.Combine(dir, "sync");
            File.WriteAllText(filtering, Rules(folder, "deny"));
            PathRuleController.update_config(new Dictionary<string, object> { { "filtering.json.path", filtering } });
            Assert.True(PathRuleController.get_path_rule(Path.Combine(folder, "a.txt")).denyDelete);

            File.WriteAllText(filtering, Rules(folder, "allow"));
            var service = new ValmeLorBase("ValmeLorTest");
            typeof(ValmeLorBase).GetMethod("OnCustomCommand", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { 178 });
            var rule = PathRuleController.get_path_rule(Path.Combine(folder, "a.txt"));
            Assert.False(rule.denyDelete);
            Assert.True(rule.allowDelete);

            // a rule for a network share (leading double backslash)
            File.WriteAllText(filtering, Rules(@"\\server\share", "deny"));
            PathRuleController.update_config(new Dictionary<string, object> { { "filtering.json.path", filtering } });
            Assert.True(PathRuleController.get_path_rule(@"\\server\share\a.txt").denyDelete);
        }

        [Fact]
        public void Minifilter_monitor_restarts_the_driver_when_deferred_events_keep_rising()
        {
            string port = Path.Combine(dir, "port"), logs = Path.Combine(dir, "logs");
            Directory.CreateDirectory(port);
            // over 100 and rising, a fall (restarts the count), then rising three polls in a row
            File.WriteAllLines(Path.Combine(port, "deferred_count"), new[] { "101", "102", "99", "150", "151", "152", "153" });
            Logger.update_config(new Dictionary<string, object> { { "log.path", logs } });
            var adapter = new AdapterCommandBuffer();
            adapter.setCommunicationServer(port);
            adapter.Connect();
            MinifilterMonitor.update_config(new Dictionary<string, object> { { "adapter.command.buffer", adapter } });
            MinifilterMonitor.moduleConfig.watchIntervalms = 2000;
            MinifilterMonitor.moduleConfig.max_overthreashold_iterations_to_reset = 2;
            MinifilterMonitor.moduleConfig.deferredEventsStarted = true;
            new Thread(MinifilterMonitor._monitor_minifilter) { IsBackground = true }.Start();

            string log = Path.Combine(logs, "minifilter_monitor.log");
            Assert.True(Wait.Until(() => File.ReadAllText(log).Contains("Resetting the minifilter driver"), 40000));
            string text = File.ReadAllText(log);
            Assert.Contains("dropped below the threashold", text);
            // the reset came on the third rising poll after the fall (153 was never read)
            Assert.Contains("Deferred Events [152] are increasing. Over threashold count [3]", text);
            Assert.DoesNotContain("[153]", text);
        }
    }
}
