/*
 * Appends timestamped trace lines to a log file under the roaming AppData folder, adding the
 * exception type, message and stack trace when one is given. Every failure is swallowed so logging
 * never throws into the caller.
 */
using System.IO;
using System.Text;

namespace IjChkLimit
{
    public static class TraceLogger
    {
        private static readonly object _lock = new object();
        private static string _logPath = "";

        /// <summary>
        /// Builds and caches the path on first success, creating the directory if needed. If that
        /// throws, the path stays empty and the next Log call tries again.
        /// </summary>
        private static void InitPath()
        {
            if (!string.IsNullOrEmpty(_logPath)) return;
            try
            {
                string appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string logDir = Path.Combine(appDataPath, "QUAVIREL", "Log", "IjChkLimit");
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
                _logPath = Path.Combine(logDir, "IjChkLimit_Trace.log");
            }
            catch { }
        }

        public static void Log(string message, System.Exception? ex = null)
        {
            try
            {
                InitPath();
                if (string.IsNullOrEmpty(_logPath)) return;

                // The lock keeps writes from different threads of this process from interleaving;
                // the file is opened in append mode for each message.
                lock (_lock)
                {
                    using (var sw = new StreamWriter(_logPath, true, Encoding.UTF8))
                    {
                        string time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        sw.WriteLine($"[{time}] {message}");
                        if (ex != null)
                        {
                            sw.WriteLine($"[EXCEPTION] {ex.GetType().Name}: {ex.Message}");
                            sw.WriteLine($"[STACK] {ex.StackTrace}");
                        }
                    }
                }
            }
            catch { }
        }
    }
}
