using System;
using System.Diagnostics;

namespace LogLib
{
    public enum SUB_LOG_TYPE
    {
        SUB_LOG_TYPE_1 = 1,
    };

    // Each message is one line of .NET's Trace output (OutputDebugString on Windows):
    // a program sees the log by adding a trace listener.
    public static class LogManager
    {
        public static void OutputDebugString(string message, SUB_LOG_TYPE subLogType)
        {
            Trace.WriteLine(message);
        }

        /// <summary>
        /// Like subLogType above, logLevel and subDirectory are ignored; every message reaches the
        /// same Trace output.
        /// </summary>
        public static void OutputDebugString(int logLevel, string subDirectory, string message)
        {
            Trace.WriteLine(message);
        }
    }
}
