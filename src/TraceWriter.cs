using System;
using System.Diagnostics;

namespace Sync
{
    //writes one line to the calling program's trace listeners
    internal class TraceWriter
    {
        public enum TraceType
        {
            INFORMATION,
            FAILURE,
            CRITICAL
        }

        public static void Write(TraceType typeOfTrace, string message)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + typeOfTrace + "] " + message);
        }
    }
}
