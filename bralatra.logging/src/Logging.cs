/*
 * Static shortcuts that route messages to Logger.Default at INFO unless a level is given.
 * Exceptions are logged at ERROR with their type, message and the runtime stack trace text.
 */
using System;
using System.Diagnostics;

namespace bralatra.logging
{
    public static class Logging
    {

        public static void Log(String message, params object[] args)
        {
            Log(LogLevel.INFO, message, args);
        }

        public static void Log(LogLevel level, String message,params object[] args)
        {
            Logger.Default.Log(level, message, args);
        }

        public static void Log(Exception e)
        {
            Log(LogLevel.ERROR, "Exception: {0} / {1}\n{2}", e.GetType().Name, e.Message, e.StackTrace);
        }


    }
}
