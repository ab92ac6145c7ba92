/*
 * Appends one timestamped line per call to a per-user log file through a single StreamWriter
 * shared by all methods under one lock. Initialize opens the file for appending and stores the
 * writer. Info, Warn and Error all pass through Write, which builds the line and writes it under
 * the lock. Shutdown disposes the writer and sets it to null, and later calls then return at once.
 * Calls made before Initialize, or after it failed, also find a null writer and are dropped.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace WorkBuddyRepair.Logger
{
    /// <summary>
    /// 审计日志：%USERPROFILE%\.workbuddy\logs\repair-helper.log，每次调用追加一行
    /// （UTC ISO 时间、级别、消息，有 data 时附其 JSON）。可多线程调用，从不向调用方抛异常；
    /// 文件打不开或 Shutdown 之后，调用什么也不做。
    /// </summary>
    public static class AuditLogger
    {
        /// <summary>
        /// Write and Shutdown both take this lock, so a line is never written to a writer that
        /// Shutdown is in the middle of disposing.
        /// </summary>
        private static readonly object _lock = new object();
        private static StreamWriter _writer;

        public static void Initialize()
        {
            try
            {
                // USERPROFILE is found the same way as in TelemetryWriter.Initialize.
                var dir = Path.Combine(
                    Environment.GetEnvironmentVariable("USERPROFILE") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".workbuddy", "logs");
                Directory.CreateDirectory(dir);
                // The true argument appends instead of truncating. AutoFlush makes each line reach
                // the file as soon as WriteLine returns, even if Shutdown is never called.
                var writer = new StreamWriter(Path.Combine(dir, "repair-helper.log"), true, new UTF8Encoding(false)) { AutoFlush = true };
                lock (_lock) _writer = writer;
            }
            catch
            {
            }
        }

        public static void Info(string message, object data = null) => Write("INFO", message, data);
        public static void Warn(string message, object data = null) => Write("WARN", message, data);
        public static void Error(string message, object data = null) => Write("ERROR", message, data);

        private static void Write(string level, string message, object data)
        {
            lock (_lock)
            {
                if (_writer == null) return;
                try
                {
                    var line = $"{DateTime.UtcNow:O} {level} {message}";
                    // Example: Warn("x", new { answer = 42 }) gives the time, then "WARN x
                    // {\"answer\":42}".
                    if (data != null) line += " " + JsonConvert.SerializeObject(data);
                    _writer.WriteLine(line);
                }
                catch
                {
                }
            }
        }

        public static void Shutdown()
        {
            lock (_lock)
            {
                try { _writer?.Dispose(); } catch { }
                _writer = null;
            }
        }
    }
}
