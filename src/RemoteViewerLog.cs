/*
 * The service's level-filtered log. RemoteViewerLog writes one line per entry, with a UTC
 * timestamp, the level, the source and the message, to service.log in the ProgramData
 * RemoteViewer\Logs folder that the broker and diagnostic traces use. RemoteViewerLogLevel orders
 * the levels so that a message is written when the current level is at least the message's level.
 * Both types live in RemoteViewerService; the global using below lets namespace ClientService call
 * them unqualified.
 */
global using RemoteViewerService;

using System;
using System.IO;
using System.Text;

namespace RemoteViewerService
{
    public enum RemoteViewerLogLevel
    {
        None = 0,
        Error = 1,
        Info = 2,
        Verbose = 3
    }

    public static class RemoteViewerLog
    {
        private static readonly object Sync = new object();
        private static volatile RemoteViewerLogLevel _level = RemoteViewerLogLevel.Info;
        private static bool _shutdown;

        public static string CurrentLevelName
        {
            get { return _level.ToString(); }
        }

        public static bool IsEnabled(RemoteViewerLogLevel level)
        {
            return level != RemoteViewerLogLevel.None && _level >= level;
        }

        public static void SetLevel(RemoteViewerLogLevel level)
        {
            _level = level;
        }

        /// <summary>
        /// Accepts a level name in any case, or its number; anything else leaves level at None and
        /// returns false.
        /// </summary>
        public static bool TryParseLevel(string text, out RemoteViewerLogLevel level)
        {
            level = RemoteViewerLogLevel.None;
            RemoteViewerLogLevel parsed;
            if (string.IsNullOrWhiteSpace(text) ||
                !Enum.TryParse(text.Trim(), true, out parsed) ||
                !Enum.IsDefined(typeof(RemoteViewerLogLevel), parsed))
            {
                return false;
            }

            level = parsed;
            return true;
        }

        public static void Error(string source, string message, Exception ex = null)
        {
            Write(RemoteViewerLogLevel.Error, source, ex == null ? message : message + " | exception=" + ex);
        }

        public static void Info(string source, string message)
        {
            Write(RemoteViewerLogLevel.Info, source, message);
        }

        public static void Verbose(string source, string message)
        {
            Write(RemoteViewerLogLevel.Verbose, source, message);
        }

        /// <summary>
        /// Stops further writes; called last when the service stops.
        /// </summary>
        public static void Shutdown()
        {
            lock (Sync)
            {
                _shutdown = true;
            }
        }

        internal static string LogFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "RemoteViewer",
                    "Logs",
                    "service.log");
            }
        }

        /// <summary>
        /// Never throws: a log that cannot be written must not break the caller.
        /// </summary>
        private static void Write(RemoteViewerLogLevel level, string source, string message)
        {
            if (!IsEnabled(level))
            {
                return;
            }

            try
            {
                string line =
                    DateTime.UtcNow.ToString("O") +
                    " | " + level.ToString().ToUpperInvariant() +
                    " | " + (source ?? string.Empty) +
                    " | " + (message ?? string.Empty) +
                    Environment.NewLine;

                lock (Sync)
                {
                    if (_shutdown)
                    {
                        return;
                    }

                    string path = LogFilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
