/*
 * Maps a command name to its handler and is the last catch point for the run. Any exception
 * escaping the handler is reported to Sentry, logged with its stack trace, and turned into exit
 * code 1.
 */
using System;
using System.Diagnostics;

using command_script.services;

namespace command_script.handlers
{
    public static class dispatch
    {
        public static void command_arg_dispatcher(string command_process)
        {
            try
            {
                // Only "default_command" is handled. Any other name fails the debug assertion; in
                // builds without DEBUG the assertion is removed, so the call returns without doing
                // anything.
                switch (command_process)
                {
                    case "default_command":
                        command_args.default_command();
                        break;
                    default:
                        Debug.Assert(false); // command assert
                        break;
                }
            }
            catch (Exception script_assert)
            {
                // The empty server name and environment replace SendErrorToSentry's default values
                // for this report.
                sentry.SendErrorToSentry(script_assert, "command_arg_dispatcher", SharpRaven.Data.ErrorLevel.Error, "", "", "unexcpeted exception");
                logger.log("load_optional_config Unexpected Exception : " + script_assert.Message);
                logger.log("Stack Trace : " + script_assert.StackTrace);
                command_args.exit(1, "unexpected exception");
            }
        }
    }
}
