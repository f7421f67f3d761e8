/*
 * Writes each message to standard output, prefixed by local time to the millisecond and the level
 * INFO or ERROR.
 */
using System;

namespace PelteTor.Logger
{
    public static class Log
    {
        public static void Info(string msg)
        {
            Write("INFO", msg);
        }
        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }
        static void Write(string level, string msg)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + msg);
        }
    }
}
