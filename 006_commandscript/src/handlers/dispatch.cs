/*
 * Maps a command name to its handler in command_args. An unknown name only trips a debug
 * assertion, and any exception from a handler is logged with its stack trace before the process
 * exits with code 1.
 */
namespace command_script.handlers
{
    using System;
    using System.Diagnostics;

    public static class dispatch
    {
        public static void command_arg_dispatcher(string command_process)
        {
            try
            {
                switch (command_process)
                {
                    case "default_command": command_args.default_command(); break;
                    default: Debug.Assert(false); break;
                }
            }
            catch (Exception e)
            {
                script_main.scriptLogger.log("command_arg_dispatcher Unexpected Exception : " + e.Message);
                script_main.scriptLogger.log("Stack Trace : " + e.StackTrace);
                command_args.exit(1, "unexpected exception");
            }
        }
    }
}
