// Replacement of the maker's QuabeNix framework: the service log, written to the console and to
// Service.log in the data folder.
using System;
using System.IO;

namespace QuabeNix.Diagnostics
{
    public sealed class Log
    {
        private static readonly object Lock = new object();

        public static Log Current { get; } = new Log();

        public bool IsDebugEnabled => false;

        public static string FilePath => Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "Service.log");

        public void Debug(string message) => Write("DEBUG", message);

        public void Debug(Exception exception) => Write("DEBUG", exception.ToString());

        public void Debug(Exception exception, string message) => Write("DEBUG", message + Environment.NewLine + exception);

        public void Info(string message) => Write("INFO", message);

        public void Info(Exception exception, string message) => Write("INFO", message + Environment.NewLine + exception);

        public void Warning(string message) => Write("WARN", message);

        public void Warning(Exception exception) => Write("WARN", exception.ToString());

        public void Error(Exception exception) => Write("ERROR", exception.ToString());

        public void Error(Exception exception, string message) => Write("ERROR", message + Environment.NewLine + exception);

        public void Error(int eventId, string message) => Write("ERROR", "[" + eventId + "] " + message);

        public void Ignore(Exception exception) => Write("IGNORE", exception.GetType().Name + ": " + exception.Message);

        private static void Write(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
            lock (Lock)
            {
                Console.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(AppInfo.Entry.ProductCommonAppDataFolder);
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
