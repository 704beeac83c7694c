using System;
using System.Diagnostics;
using System.IO;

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
    }
}
