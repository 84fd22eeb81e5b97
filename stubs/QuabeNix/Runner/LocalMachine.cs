// Replacement of the maker's QuabeNix framework: what the runner stand-in reads of this machine,
// and its play of the target-side scanner.
using System;
using System.IO;
using System.Linq;

namespace QuabeNix.Runner
{
    internal static class LocalMachine
    {
        internal static string FindOnPath(string program) =>
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Where(folder => folder.Length > 0)
                .Select(folder => Path.Combine(folder, program))
                .FirstOrDefault(File.Exists);

        internal static string OSName
        {
            get
            {
                const string release = "/etc/os-release";
                var line = File.Exists(release) ? File.ReadAllLines(release).FirstOrDefault(item => item.StartsWith("PRETTY_NAME=")) : null;
                return line?.Substring("PRETTY_NAME=".Length).Trim('"') ?? Environment.OSVersion.Platform.ToString();
            }
        }

        /// <summary>
        /// Plays the scanner: writes this machine's facts into the results table of the pushed
        /// scanner.db, as the step files the real scanner leaves.
        /// </summary>
        internal static void PlayScanner(string execPath)
        {
            File.WriteAllText(Path.Combine(execPath, "step." + Uri.EscapeDataString("Reading system") + ".txt"), "");
            var database = Path.Combine(execPath, "scanner.db");
            using (var connection = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + database + ";Version=3;"))
            {
                connection.Open();
                var facts = new[]
                {
                    new[] { "Name", Environment.MachineName },
                    new[] { "OSName", OSName },
                    new[] { "OSVersion", Environment.OSVersion.Version.ToString() },
                    new[] { "OSArchitecture", Environment.Is64BitOperatingSystem ? "64" : "32" }
                };
                foreach (var fact in facts)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "insert into Results (Name, Value) values (@0, @1)";
                        command.Parameters.AddWithValue("@0", fact[0]);
                        command.Parameters.AddWithValue("@1", fact[1]);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
