using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Tests
{
    /// <summary>Paths of the built programs and a way to run them as users do.</summary>
    public static class Tools
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Program.sln")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("Program.sln not found above " + AppContext.BaseDirectory);
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "welnevik-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs a net48 exe under mono with MONO_IOMAP=all; returns the exit code and all output.</summary>
        public static (int ExitCode, string Output) RunMono(string exe, string workingDirectory, params string[] args)
        {
            var info = new ProcessStartInfo("mono") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(exe);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["MONO_IOMAP"] = "all";
            using var process = Process.Start(info);
            var stderr = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + stderr.Result);
        }

        /// <summary>Runs SQL on a SQLite database file with @p0, @p1... bound to the values; returns the rows as "a|b" lines.</summary>
        public static string Sql(string file, string sql, params object[] values)
        {
            using var connection = new SqliteConnection("Pooling=False;Data Source=" + file);
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            using var reader = cmd.ExecuteReader();
            var rows = new List<string>();
            do
                while (reader.Read())
                    rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
            while (reader.NextResult());
            return string.Join("\n", rows);
        }
    }
}
