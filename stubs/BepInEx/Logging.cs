// Stand-in for BepInEx (logging): ManualLogSource writes each line to the console and appends it to
// BepInEx/LogOutput.log; BepInEx.Logging.Logger keeps every line in memory for the host to read.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    /// <summary>One line as it was logged.</summary>
    public sealed class LogLine
    {
        public LogLevel Level { get; internal set; }
        public string Source { get; internal set; }
        public string Text { get; internal set; }

        /// <summary>The line as written to the console and to LogOutput.log.</summary>
        public override string ToString()
        {
            return "[" + Level + " : " + Source + "] " + Text;
        }
    }

    /// <summary>
    /// The log's sink. Every source writes through here. LineTexts (stand-in only) is what a host
    /// reads back; the console and LogOutput.log get the same text.
    /// </summary>
    public static class Logger
    {
        private static readonly object Gate = new object();
        private static readonly List<LogLine> lines = new List<LogLine>();

        /// <summary>Stand-in only: false keeps the lines off the console (file and memory still get them).</summary>
        public static bool ConsoleEnabled = true;

        /// <summary>
        /// Stand-in only: every line logged so far (since the last ClearLines), as text
        /// "[Level : Source] text".
        /// </summary>
        public static List<string> LineTexts
        {
            get
            {
                List<string> result = new List<string>();
                lock (Gate)
                {
                    foreach (LogLine l in lines) result.Add(l.ToString());
                }
                return result;
            }
        }

        /// <summary>Stand-in only: forgets the in-memory lines (the file is left alone).</summary>
        public static void ClearLines()
        {
            lock (Gate) { lines.Clear(); }
        }

        /// <summary>The file the lines are appended to; null while Paths has no game root.</summary>
        public static string LogFilePath
        {
            get { return Paths.BepInExRootPath == null ? null : Path.Combine(Paths.BepInExRootPath, "LogOutput.log"); }
        }

        /// <summary>Starts LogOutput.log afresh, as a new game launch does (the loader calls it).</summary>
        internal static void NewLogFile()
        {
            string path = LogFilePath;
            if (path == null) return;
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "");
            }
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            LogLine line = new LogLine { Level = level, Source = source, Text = data == null ? "" : data.ToString() };
            string text = line.ToString();
            lock (Gate)
            {
                lines.Add(line);
                if (ConsoleEnabled)
                {
                    Console.WriteLine(text);
                }
                string path = LogFilePath;
                if (path != null)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.AppendAllText(path, text + Environment.NewLine);
                    }
                    catch (IOException)
                    {
                        // A log that cannot be written must not stop the caller; the line is still
                        // in memory and on the console.
                    }
                }
            }
        }
    }

    /// <summary>A named log source; each call writes one line.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; private set; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            Logger.Write(level, SourceName, data);
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}
