using System.Diagnostics;

namespace CommonLib.Control
{
    public enum LogLevel
    {
        DEBUG,
        INFO,
        ERROR
    }

    /// <summary>
    /// Writes the debug log. Each line goes through Trace, whose default listener hands it to
    /// OutputDebugString on Windows; under Mono, MONO_TRACE_LISTENER=Console.Out prints it.
    /// </summary>
    public static class NVRUtil
    {
        public static void OutputDebugString(LogLevel level, object sender, string message)
        {
            string strSender = (sender == null) ? "" : sender.GetType().Name;
            Trace.WriteLine(string.Format("[{0}] [{1}] {2}", level, strSender, message));
        }
    }
}
