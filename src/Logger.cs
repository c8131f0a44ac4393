using System.Diagnostics;

namespace Norbenor.Transfer
{
    /// <summary>Writes the library's log through System.Diagnostics tracing: silent unless the
    /// caller adds a listener to Trace.Listeners</summary>
    public static class Logger
    {
        /// <summary>Writes a message, its event type as the category</summary>
        public static void Log(TraceEventType type, string message)
        {
            Trace.WriteLine(message, type.ToString());
        }
    }
}
