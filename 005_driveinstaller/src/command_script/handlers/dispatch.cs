/*
 * Maps a command name to its handler, and "default_command" is the only known name. Any exception
 * from the handler is sent to sentry, logged with its stack trace, and ends the process with exit
 * code 1.
 */
using System.Diagnostics;
using System;
using command_script.services;
using SharpRaven.Data;

namespace command_script.handlers
{
    public static class dispatch
    {
        // dispatch according to the requested command
        public static void command_arg_dispatcher(string command_process)
        {
            try
            {
                switch (command_process)
                {
                    case "default_command":
                        command_args.default_command();
                        break;
                    default:
                        // Debug.Assert is compiled only in DEBUG builds, so in release an unknown
                        // name returns without doing anything.
                        Debug.Assert(false);
                        break;
                }
            }
            catch (Exception e)
            {
                sentry.SendErrorToSentry(e, "command_arg_dispatcher", ErrorLevel.Error, "", "", "unexcpeted exception", null);
                logger.log("load_optional_config Unexpected Exception : " + e.Message);
                logger.log("Stack Trace : " + e.StackTrace);
                command_args.exit(1, "unexpected exception");
            }
        }
    }
}
