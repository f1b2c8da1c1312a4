/*
 * Program entry. configure builds the settings for the logger, the Sentry reporter and the command
 * handlers, optionally merging a JSON file named as the single command-line argument, and Main
 * then dispatches the fixed default_command. Order matters: the logger is configured first so
 * every later log call can write, and Sentry is configured before load_optional_config can report
 * a read failure. Settings from the JSON file reach only command_args; the logger and Sentry keep
 * their defaults.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Web.Script.Serialization;

using command_script.services;
using command_script.handlers;

namespace command_script
{
    class script_main
    {
        /// <summary>
        /// Stays empty unless load_optional_config succeeds, in which case it holds the top-level
        /// object of the JSON file.
        /// </summary>
        private static Dictionary<string, object> optional_config_json = new Dictionary<string, object>();

        /// <summary>
        /// args is not read here; configure reads the command line itself.
        /// </summary>
        static void Main(string[] args)
        {
            configure();

            logger.log("startup : 'default_command'");
            execute("default_command");
        }

        public static void configure()
        {
            #region logging defaults
            Dictionary<string, object> logger_default_config = new Dictionary<string, object>();
            // The log goes to logs/uninstall_infinity.log under the executable's folder;
            // logger.default_config creates the logs folder.
            logger_default_config.Add("log.path", Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "logs", "uninstall_infinity.log"));
            logger_default_config.Add("product.name", "uninstall_infinity");
            logger.default_config(logger_default_config);
            #endregion

            #region sentry defaults
            Dictionary<string, object> sentry_default_config = new Dictionary<string, object>();
            sentry_default_config.Add("product.name", "uninstall_infinity");
            sentry_default_config.Add("product.version", "1");
            sentry_default_config.Add("diagnostics.sentry.enabled", "True");
            sentry_default_config.Add("diagnostics.sentry.project.id", "<sentry-project-id>");
            sentry_default_config.Add("diagnostics.sentry.project.name", "GalmeTix uninstall_infinity");
            sentry_default_config.Add("diagnostics.sentry.uri", "https://<sentry-key>@sentry.io/<sentry-project-id>");
            sentry.default_config(sentry_default_config);
            #endregion

            #region registry defaults
            // Added to the Sentry dictionary after sentry.default_config has already copied it.
            // Sentry's settings therefore lack this key, while command_args, which receives the
            // whole dictionary below, has it.
            sentry_default_config.Add("registry.key.root", "SOFTWARE\\ObbeVo\\");
            #endregion

            #region debug_cmdargs_default_config
            // command_args gets every Sentry entry plus the registry root as its defaults.
            command_args.default_config(sentry_default_config);
            #endregion

            #region process __args__
            // GetCommandLineArgs puts the program path at index 0, so a length of 2 means exactly
            // one user argument, which is taken as the JSON path. With no arguments, or with two
            // or more, no file is read.
            string[] cmdargs = System.Environment.GetCommandLineArgs();

            if (cmdargs.Length == 2)
            {
                string JSON_FILE_PATH = cmdargs[1];
                load_optional_config(JSON_FILE_PATH);
            }
            #endregion

            // Runs even when no file was read; an empty dictionary changes nothing.
            command_args.optional_config(optional_config_json);
        }

        #region command dispatch
        public static void execute(string command_process)
        {
            dispatch.command_arg_dispatcher(command_process);
        }
        #endregion

        #region load optional config
        /// <summary>
        /// Reads the whole file and deserializes it into a dictionary; the top level must be a JSON
        /// object, otherwise deserialization throws. Any failure, including a missing file, is
        /// reported, logged and ends the process with code 1 instead of returning.
        /// </summary>
        public static bool load_optional_config(string optional_config_json_path)
        {
            try
            {
                string json_contents = string.Empty;

                using (FileStream fs = new FileStream(optional_config_json_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        json_contents = sr.ReadToEnd();
                    }
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Lifts the serializer's default length limit so large files are accepted.
                serializer.MaxJsonLength = int.MaxValue;

                optional_config_json = serializer.Deserialize<Dictionary<string, object>>(json_contents);

                return true;
            }
            catch (Exception optional_exeption)
            {
                sentry.SendErrorToSentry(optional_exeption, "Cannot read the optional config.json");
                logger.log("load_optional_config Unexpected Exception : " + optional_exeption.Message);
                logger.log("Stack Trace : " + optional_exeption.StackTrace);
                command_args.exit(1, "error reading option config [" + optional_config_json_path + "]");
            }
            return false;
        }
        #endregion

    }
}
