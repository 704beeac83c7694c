using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Tests
{
    public class PartTests
    {
        static readonly string Exe = Path.Combine(Tools.Root, "part", "bin", "Debug", "net48", "part.exe");

        [Fact]
        public void ZipsFolderReplacesTargetLogsFailuresAndReturnsExitCodes()
        {
            string work = Tools.TempDir();
            Directory.CreateDirectory(Path.Combine(work, "src", "sub"));
            File.WriteAllText(Path.Combine(work, "src", "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(work, "src", "sub", "b.txt"), "beta");
            File.WriteAllText(Path.Combine(work, "out.zip"), "old");

            Assert.Equal(0, Tools.RunMono(Exe, work, "src", "out.zip").ExitCode);
            using (var zip = ZipFile.OpenRead(Path.Combine(work, "out.zip")))
            {
                Assert.Equal(new[] { "a.txt", "sub/b.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                using var reader = new StreamReader(zip.GetEntry("a.txt").Open());
                Assert.Equal("alpha", reader.ReadToEnd());
            }

            // A missing source leaves the target as it was and appends the exception to the day's log.
            long size = new FileInfo(Path.Combine(work, "out.zip")).Length;
            var (code, output) = Tools.RunMono(Exe, work, "missing", "out.zip");
            Assert.Equal(254, code);
            Assert.Contains("DirectoryNotFoundException", output);
            Assert.Equal(size, new FileInfo(Path.Combine(work, "out.zip")).Length);
            string log = Path.Combine(work, "logs", DateTime.UtcNow.ToString("MM-dd-yyyy") + "-Zip.log");
            Assert.Contains("DirectoryNotFoundException", File.ReadAllText(log));

            Assert.Equal(255, Tools.RunMono(Exe, work, "src").ExitCode);
        }
    }
}
