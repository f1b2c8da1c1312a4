using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ValmeLor
{
    /// <summary>
    /// Process names by pid, as the minifilter reports pids. set_process_cache reloads the running
    /// processes; an unknown pid is looked up once and cached.
    /// </summary>
    static class PIDController
    {
        private static ConcurrentDictionary<string, string> process_cache = new ConcurrentDictionary<string, string>();

        public static void set_process_cache()
        {
            var cache = new ConcurrentDictionary<string, string>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    cache[p.Id.ToString()] = p.ProcessName;
                }
                catch (Exception)
                {
                    // the process has exited
                }
            }
            process_cache = cache;
        }

        /// <summary>The process name, or null when no process has that pid.</summary>
        public static string get_process_name(string pid)
        {
            string name;
            if (pid == null)
                return null;
            if (process_cache.TryGetValue(pid, out name))
                return name;
            try
            {
                using (Process p = Process.GetProcessById(Convert.ToInt32(pid)))
                    name = p.ProcessName;
            }
            catch (Exception)
            {
                return null;
            }
            process_cache[pid] = name;
            return name;
        }
    }
}
