/*
 * Entry point. It first configures the logger to write start_process.log in the executable's
 * folder, then runs the restart command with this process's own command-line arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using command_script.services;
using command_script.handlers;

namespace command_script
{
    class script_main
    {
        static void Main(string[] args)
        {
            configure();
            execute("default_command");
        }

        public static void configure()
        {
            string entry_asm_dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            Dictionary<string, object> logger_config = new Dictionary<string, object>();
            logger_config.Add("log.path", Path.Combine(entry_asm_dir, "start_process.log"));
            logger_config.Add("product.name", "start_process.exe");
            logger.default_config(logger_config);

            Dictionary<string, object> command_args_config = new Dictionary<string, object>();
            // The dictionary is empty, so this adds no settings.
            command_args.update_config(command_args_config);
        }

        public static void execute(string command_process)
        {
            // The array's first element is the program path, which default_command counts among
            // its three expected entries.
            string[] command_args = Environment.GetCommandLineArgs();

            dispatch.command_arg_dispatcher(command_process, command_args);
        }
    }
}
