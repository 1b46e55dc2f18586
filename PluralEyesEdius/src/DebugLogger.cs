using System;

namespace PluralEyesEdius
{
    /// <summary>
    /// Traces the window's calls to the debug trace.
    /// </summary>
    public static class DebugLogger
    {
        public static void Trace(string functionName)
        {
            System.Diagnostics.Trace.WriteLine("PluralEyesEdius: " + functionName);
        }

        public static void TraceException(string functionName, Exception exc)
        {
            System.Diagnostics.Trace.WriteLine("PluralEyesEdius: " + functionName + ": " + exc);
        }
    }
}
