/*
 * Routes a command name to its handler and catches any exception the handler throws. The exception
 * is logged with its stack trace, and the application then exits with code 1.
 */
using System;
using System.Diagnostics;
using command_script.services;

namespace command_script.handlers
{
    public static class dispatch
    {
        public static void command_arg_dispatcher(string command_process, string[] command_args)
        {
            try
            {
                switch (command_process)
                {
                    case ("default_command"):
                        command_script.handlers.command_args.default_command(command_args);
                        break;
                    default:
                        // An unknown name fails this assertion only in debug builds; otherwise the
                        // call does nothing.
                        Debug.Assert(false);
                        break;
                }
            }
            catch (Exception e)
            {
                logger.log("command_arg_dispatcher Unexpected Exception : " + e.Message);
                logger.log("Stack Trace : " + e.StackTrace);
                command_script.handlers.command_args.exit(1, "unexpected exception");
            }
        }
    }
}
