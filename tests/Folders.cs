using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace ValdeVo.Tests
{
    /// <summary>
    /// Temporary folders and the event log that MONO_EVENTLOG_TYPE=local:DIR writes to them
    /// </summary>
    static class Folders
    {
        public static string New()
        {
            string dir = Path.Combine(Path.GetTempPath(), "boaservice-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Each entry is a file of its own below the log folder
        public static string[] LogEntries(string logDir)
        {
            if (!Directory.Exists(logDir))
                return new string[0];
            return Directory.GetFiles(logDir, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
        }

        public static bool WaitForEntry(string logDir, string text)
        {
            return WaitFor(() => LogEntries(logDir).Any(entry => entry.Contains(text)));
        }

        // Polls for up to ten seconds
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100; ++i)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
