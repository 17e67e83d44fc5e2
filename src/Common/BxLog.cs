/*
 * Log lines may come from any thread. Each is stamped and kept in memory for Recent, appended to
 * that day's file once Init has set the folder, and then passed to Line subscribers.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BackupBox.Common
{
    /// <summary>日志：按天写 logs/yyyyMMdd.log，并留最近若干行给日志页回放。</summary>
    public static class BxLog
    {
        /// <summary>
        /// At 500 lines, adding the 501st pushes out the oldest, so Recent never returns more than
        /// 500 lines.
        /// </summary>
        private const int RecentMax = 500;
        private static readonly object _lock = new object();
        private static readonly Queue<string> _recent = new Queue<string>();
        private static string _dir;

        /// <summary>Raised for every new line, on whatever thread wrote it.</summary>
        public static event Action<string> Line;

        public static void Init(string logDir)
        {
            Directory.CreateDirectory(logDir);
            _dir = logDir;
        }

        public static void Info(string s) { Write("INFO", s); }
        public static void Warn(string s) { Write("WARN", s); }
        public static void Error(string s) { Write("ERROR", s); }

        public static string[] Recent()
        {
            lock (_lock) return _recent.ToArray();
        }

        private static void Write(string level, string s)
        {
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + s;
            lock (_lock)
            {
                _recent.Enqueue(line);
                if (_recent.Count > RecentMax) _recent.Dequeue();
                // Before Init, or when the disk write fails, the line is still kept and raised.
                try { if (_dir != null) File.AppendAllText(Path.Combine(_dir, now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine); }
                catch { }
            }
            // The handler is copied and called outside the lock, so a subscriber that logs again
            // or is slow never holds up other writers. It runs on the writing thread.
            Action<string> h = Line;
            if (h != null) h(line);
        }
    }
}
