using System;
using System.IO;

namespace Docker.Core.Logging
{
    /// <summary>
    /// Writes each line to the console and appends it to the log file given to Initialize.
    /// </summary>
    public class Logger : ILogger
    {
        private static readonly object _lock = new object();

        private static string _file;

        private readonly string _name;

        public Logger(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Creates the log file and its folder when they are missing; every logger appends to that
        /// file.
        /// </summary>
        public static void Initialize(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.AppendAllText(file, string.Empty);
            _file = file;
        }

        public void Info(string message) => Write("Info", message);

        public void Warning(string message) => Write("Warning", message);

        public void Error(string message) => Write("Error", message);

        private void Write(string level, string message)
        {
            string line = $"[{DateTime.Now:yyyy-MM-ddTHH:mm:ss.fff}][{_name}][{level}] {message}";
            lock (_lock)
            {
                Console.WriteLine(line);
                if (_file != null)
                {
                    File.AppendAllText(_file, line + Environment.NewLine);
                }
            }
        }
    }
}
