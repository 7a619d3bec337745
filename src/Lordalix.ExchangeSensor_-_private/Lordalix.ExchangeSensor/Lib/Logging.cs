/*
 * Appends timestamped, levelled lines to a file. Debug, Info and both Error overloads all pass
 * through Write, which drops the line when no path is set or when its level is below the minimum
 * chosen at construction.
 */
using System;
using System.IO;

namespace Lordalix.Logging
{
    public enum LogLevel
    {
        /// <summary>
        /// Filtering compares members by their declared order, so Debug must stay lowest and Error
        /// highest.
        /// </summary>
        Debug,
        Info,
        Error
    }

    public class Logger
    {
        private readonly string _path;
        private readonly LogLevel _minimum;

        /// <summary>
        /// A logger appending to path; without a path nothing is written, without debug no Debug lines
        /// </summary>
        public Logger(string path, bool debug = false)
        {
            _path = path;
            // Error is above both possible minimums, so error lines are written whenever a path is
            // set.
            _minimum = debug ? LogLevel.Debug : LogLevel.Info;
        }

        public void Debug(string message)
        {
            Write(LogLevel.Debug, message);
        }

        public void Info(string message)
        {
            Write(LogLevel.Info, message);
        }

        public void Error(string message)
        {
            Write(LogLevel.Error, message);
        }

        public void Error(string message, Exception exception)
        {
            // The exception's text, including its stack trace, goes on the lines after the
            // message.
            Write(LogLevel.Error, $"{message}{Environment.NewLine}{exception}");
        }

        private void Write(LogLevel level, string message)
        {
            if (_path == null || level < _minimum)
            {
                return;
            }
            // Each call opens the file, appends one line, and closes it again, creating the file
            // if it is absent; times are local with milliseconds.
            File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        }
    }
}
