/*
 * Checks that TraceLogger.Log appends to a fixed trace file under roaming AppData. The message
 * line ends in "] test <marker>" and the next line gives the exception's type and message. The
 * unique marker and FindLastIndex find this run's entry in a shared, growing file.
 */
using System.IO;
using Xunit;

namespace IjChkLimit.Tests
{
    public class TraceLoggerTests
    {
        [Fact]
        public void LogAppendsTheMessageAndTheException()
        {
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QUAVIREL", "Log", "IjChkLimit", "IjChkLimit_Trace.log");
            string marker = Guid.NewGuid().ToString("N");

            TraceLogger.Log("test " + marker, new InvalidOperationException("boom " + marker));

            string[] lines = File.ReadAllLines(logPath);
            int at = Array.FindLastIndex(lines, l => l.EndsWith("] test " + marker));
            Assert.True(at >= 0);
            Assert.Equal($"[EXCEPTION] InvalidOperationException: boom {marker}", lines[at + 1]);
        }
    }
}
