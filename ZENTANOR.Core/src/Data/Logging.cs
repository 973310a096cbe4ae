/*
 * Keeps two logs: an in-memory list of the 40 newest messages, and an optional text file on the
 * desktop. WriteLine folds immediate repeats into a counter and republishes a newest-first
 * snapshot. FileLog and FileLogException add caller details and hand off to FileLogCore, which
 * formats one line, writes a header once per process and rotates the file when it grows large.
 * Each log has its own lock, and FileLogCore swallows every error it meets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZENTANOR.Core.Data
{
    public static class Logging
    {
        /// <summary>
        /// Working queue behind Log; it is touched only under writeLock and is trimmed to
        /// bufferSize after each new item.
        /// </summary>
        private static ConcurrentQueue<LogItem> ConcurrentData = new ConcurrentQueue<LogItem>();

        /// <summary>
        /// Replaced whole on each new item with a newest-first list; a repeat only updates Count
        /// and Time on an item already in that list.
        /// </summary>
        public static List<LogItem> Log = new List<LogItem>();

        public static string IP { get; set; } = "";
        private static volatile string _currentRobot = "";
        public static string CurrentRobot { get => _currentRobot; set => _currentRobot = value; }

        private static readonly int bufferSize = 40;

        private static readonly object writeLock = new object();
        /// <summary>
        /// The most recent entry, used only to detect an immediate repeat: A, B, A gives three
        /// entries, while A, A gives one entry with Count 2.
        /// </summary>
        private static LogItem? lastItem = null;
        private static long nextSequence = 0;

        // Opt-in diagnostic logging to the desktop text file; flip this off to disable writes entirely.
        public static bool EnableFileLogging = true;

        /// <summary>
        /// 10 MiB; past this size the file is moved aside at the next rotation check.
        /// </summary>
        private const long FileLogMaxBytes = 10L * 1024 * 1024;
        private const string FileLogFileName = "ZENTANOR_Debug.log";
        private const string FileLogOldFileName = "ZENTANOR_Debug.old.log";

        public static object LogLock = new object();

        public static void WriteLine(string log, string id = "")
        {
            lock (writeLock)
            {
                // Same message and id as the last entry, so bump its count and time and return
                // without rebuilding the snapshot, because Log already holds this object.
                if (lastItem is not null && lastItem.Message == log && lastItem.ID == id)
                {
                    lastItem.Time = DateTime.Now.ToLongTimeString();
                    lastItem.Count++;
                    return;
                }
                else
                {
                    var newItem = new LogItem(log, DateTime.Now.ToLongTimeString(), id)
                    {
                        Sequence = nextSequence++
                    };
                    ConcurrentData.Enqueue(newItem);
                    lastItem = newItem;
                }

                // Keeps at most 40 entries, so the 41st distinct message drops the oldest one.
                while (ConcurrentData.Count > bufferSize)
                    ConcurrentData.TryDequeue(out _);

                var snapshot = ConcurrentData.ToList();
                snapshot.Reverse();
                // Publishes the finished list in one write, so readers that don't take the lock
                // never see a half-built list.
                Volatile.Write(ref Log, snapshot);
            }
        }

        private static readonly object _fileLogLock = new object();
        private static bool _fileLogSessionInitialized = false;
        /// <summary>
        /// Counts every file write in the process; only every 64th write checks the file size.
        /// </summary>
        private static int _fileLogWriteCounter = 0;

        public static void FileLog(
            string message,
            string id = "",
            [CallerMemberName] string member = "",
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            FileLogCore(message, id, member, file, line);
        }

        public static void FileLogException(
            Exception ex,
            string context,
            string id = "",
            [CallerMemberName] string member = "",
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            if (ex is null)
            {
                FileLogCore($"{context} (null exception)", id, member, file, line);
                return;
            }

            FileLogCore($"{context}{Environment.NewLine}{ex}", id, member, file, line);
        }

        private static void FileLogCore(string message, string id, string member, string file, int line)
        {
            if (!EnableFileLogging)
                return;

            try
            {
                // An empty folder path means nothing is written.
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (string.IsNullOrEmpty(desktopPath))
                    return;

                string currentPath = Path.Combine(desktopPath, FileLogFileName);

                string callerBaseName = string.IsNullOrEmpty(file)
                    ? ""
                    : Path.GetFileName(file);

                Thread thread = Thread.CurrentThread;
                string threadLabel = string.IsNullOrEmpty(thread.Name)
                    ? $"T#{thread.ManagedThreadId}"
                    : $"T#{thread.ManagedThreadId} \"{thread.Name}\"";

                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string idLabel = string.IsNullOrEmpty(id) ? "" : $" [{id}]";
                string where = string.IsNullOrEmpty(callerBaseName)
                    ? member
                    : $"{member} ({callerBaseName}:{line})";

                // Gives one line such as: timestamp [T#5] [arm] Run (Robot.cs:42) :: started. The
                // id part is left out when id is empty.
                string payload =
                    $"{timestamp} [{threadLabel}]{idLabel} {where} :: {message}{Environment.NewLine}";

                // Formatting happens outside the lock; only the header, rotation and append are
                // serialized, so lines from different threads never interleave.
                lock (_fileLogLock)
                {
                    // Runs once per process because the flag is static; the header uses UTC, while
                    // the lines use local time.
                    if (!_fileLogSessionInitialized)
                    {
                        _fileLogSessionInitialized = true;

                        string sessionHeader =
                            $"==== ZENTANOR FileLog session started {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z " +
                            $"| OS={System.Runtime.InteropServices.RuntimeInformation.OSDescription} " +
                            $"| Arch={System.Runtime.InteropServices.RuntimeInformation.OSArchitecture} " +
                            $"| PID={Environment.ProcessId} " +
                            $"===={Environment.NewLine}";
                        File.AppendAllText(currentPath, sessionHeader);
                    }

                    // Post-increment with mask 0x3F checks on writes 0, 64, 128 and so on, so the
                    // first write of a session also checks the size.
                    if ((_fileLogWriteCounter++ & 0x3F) == 0)
                    {
                        try
                        {
                            var info = new FileInfo(currentPath);
                            if (info.Exists && info.Length > FileLogMaxBytes)
                            {
                                string rotatedPath = Path.Combine(desktopPath, FileLogOldFileName);
                                // File.Move fails when the target exists, so the old copy is
                                // deleted first; the next append then starts a fresh file.
                                if (File.Exists(rotatedPath))
                                    File.Delete(rotatedPath);
                                File.Move(currentPath, rotatedPath);
                            }
                        }
                        catch
                        {
                        }
                    }

                    File.AppendAllText(currentPath, payload);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// One entry of the in-memory log; Count starts at 1 and grows with each repeat, and Time holds
    /// the latest occurrence as text.
    /// </summary>
    public class LogItem
    {
        public string Message { get; set; }
        public string Time { get; set; }
        public string ID { get; set; }
        public int Count { get; set; } = 1;
        public long Sequence { get; init; }
        public LogItem(string message, string time, string iD)
        {
            Message = message;
            Time = time;
            ID = iD;
        }
    }
}
