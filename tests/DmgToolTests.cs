using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DiscUtils;
using DiscUtils.Iso9660;
using DiscUtils.Partitions;
using Xunit;

namespace Tests
{
    /// <summary>DMGTool's four commands, run as users run them: DMGTool.exe under mono with MONO_IOMAP=all.</summary>
    public class DmgToolTests
    {
        static readonly string Exe = Path.Combine(Tools.Root, "DMGTool", "bin", "Debug", "net48", "DMGTool.exe");

        static (int ExitCode, string Output) Run(string dir, params string[] args) => Tools.RunMono(Exe, dir, args);

        [Fact]
        public void RebuildMakesAnIsoOfTheFolderFilesWithTheLabel()
        {
            string dir = Tools.TempDir(), src = Path.Combine(dir, "pkg");
            Directory.CreateDirectory(Path.Combine(src, "sub", "deep"));
            Directory.CreateDirectory(Path.Combine(src, "empty"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(src, "sub", "deep", "c.txt"), "gamma");

            var (code, output) = Run(dir, "rebuild", src, "out.iso", "PKGLABEL");

            Assert.True(code == 0, output);
            using var iso = File.OpenRead(Path.Combine(dir, "out.iso"));
            using var cd = new CDReader(iso, true, true);
            Assert.Equal("PKGLABEL", cd.VolumeLabel);
            Assert.Equal("alpha", new StreamReader(cd.OpenFile(@"a.txt", FileMode.Open)).ReadToEnd());
            Assert.Equal("gamma", new StreamReader(cd.OpenFile(@"sub\deep\c.txt", FileMode.Open)).ReadToEnd());
            Assert.False(cd.DirectoryExists("empty"));
        }

        [Fact]
        public void OpenListsAndExtractsAUdifImage()
        {
            string dir = Tools.TempDir();
            byte[] big = new byte[200_000];
            new Random(1).NextBytes(big);
            var builder = new CDBuilder { VolumeIdentifier = "PAYLOAD" };
            builder.AddFile("a.txt", Encoding.ASCII.GetBytes("alpha"));
            builder.AddFile(@"sub\big.bin", big);
            var iso = new MemoryStream();
            builder.Build().CopyTo(iso);
            File.WriteAllBytes(Path.Combine(dir, "in.dmg"), Udif(iso.ToArray()));

            var (code, output) = Run(dir, "open", Path.Combine(dir, "in.dmg"), Path.Combine(dir, "out"));

            Assert.True(code == 0, output);
            Assert.Contains(@"sub\big.bin", output);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "out", "a.txt")));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(dir, "out", "sub", "big.bin")));
        }

        [Fact]
        public void OpenListsEveryPartitionAndExtractsTheFirstFileSystem()
        {
            string dir = Tools.TempDir();
            byte[] first = Iso("a.txt", "alpha"), second = Iso(@"b\c.txt", "beta");
            var disk = new MemoryStream(new byte[64 * 512 + first.Length + second.Length]);
            var table = BiosPartitionTable.Initialize(disk, Geometry.FromCapacity(disk.Length));
            table.CreatePrimaryBySector(64, 64 + first.Length / 512 - 1, BiosPartitionTypes.Fat32Lba, false);
            table.CreatePrimaryBySector(64 + first.Length / 512, disk.Length / 512 - 1, BiosPartitionTypes.Fat32Lba, false);
            disk.Position = 64 * 512;
            disk.Write(first);
            disk.Write(second);
            File.WriteAllBytes(Path.Combine(dir, "in.dmg"), Udif(disk.ToArray()));

            var (code, output) = Run(dir, "open", Path.Combine(dir, "in.dmg"), Path.Combine(dir, "out"));

            Assert.True(code == 0, output);
            Assert.Contains(@"b\c.txt", output);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "out", "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(dir, "out", "b")));
        }

        static byte[] Iso(string path, string content)
        {
            var builder = new CDBuilder();
            builder.AddFile(path, Encoding.ASCII.GetBytes(content));
            var iso = new MemoryStream();
            builder.Build().CopyTo(iso);
            return iso.ToArray();
        }

        [Fact]
        public void SetUidReplacesInstallUidAndKeepsOtherKeys()
        {
            string dir = Conf("<key>Server</key><string>ems</string><key>INSTALLUID</key><string>old</string>");

            Assert.Equal(0, Run(dir, "setuid", dir, "U-42").ExitCode);

            Assert.Equal(new Dictionary<string, string> { ["Server"] = "string:ems", ["INSTALLUID"] = "string:U-42" }, ReadConf(dir));
        }

        [Fact]
        public void SetFeaturesReplacesTheKnownFeaturesAndKeepsOtherKeys()
        {
            string dir = Conf("<key>Server</key><string>ems</string><key>AntiVirus</key><integer>1</integer><key>Sandboxing</key><integer>1</integer>");

            Assert.Equal(0, Run(dir, "setfeatures", dir, "WebFiltering,SingleSignOn,WebFiltering").ExitCode);

            Assert.Equal(new Dictionary<string, string> { ["Server"] = "string:ems", ["WebFiltering"] = "integer:1", ["SingleSignOn"] = "integer:1" }, ReadConf(dir));
        }

        [Fact]
        public void BadArgumentsAndBadInputsExitOne()
        {
            string dir = Tools.TempDir();
            File.WriteAllText(Path.Combine(dir, "plain.dmg"), new string('x', 4096));

            Assert.Equal(1, Run(dir, "frobnicate", "a", "b").ExitCode);
            Assert.Equal(1, Run(dir, "open", "only-one").ExitCode);
            Assert.Equal(1, Run(dir, "rebuild", Path.Combine(dir, "missing"), "x.iso", "L").ExitCode);
            Assert.Equal(1, Run(dir, "open", Path.Combine(dir, "missing.dmg"), Path.Combine(dir, "out")).ExitCode);
            var (code, output) = Run(dir, "open", Path.Combine(dir, "plain.dmg"), Path.Combine(dir, "out"));
            Assert.Equal(1, code);
            Assert.Contains("Not a UDIF image", output);
        }

        static string Conf(string entries)
        {
            string dir = Tools.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "fctdata"));
            File.WriteAllText(Path.Combine(dir, "fctdata", "custom.conf"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict>" + entries + "</dict></plist>");
            return dir;
        }

        static Dictionary<string, string> ReadConf(string dir)
        {
            var items = XDocument.Load(Path.Combine(dir, "fctdata", "custom.conf")).Root.Element("dict").Elements().ToList();
            return Enumerable.Range(0, items.Count / 2).ToDictionary(i => items[2 * i].Value, i => items[2 * i + 1].Name + ":" + items[2 * i + 1].Value);
        }

        /// <summary>A minimal UDIF image of a raw disk: 64-sector chunks, zero fill, zlib and raw by turns, a mish table in an XML plist, a koly trailer.</summary>
        static byte[] Udif(byte[] disk)
        {
            var data = new MemoryStream();
            var table = new MemoryStream();
            long sectors = disk.Length / 512, chunks = 0;
            for (long s = 0; s < sectors; s += 64, chunks++)
            {
                byte[] raw = disk.AsSpan((int)s * 512, (int)Math.Min(64, sectors - s) * 512).ToArray();
                long at = data.Length;
                uint type = raw.All(b => b == 0) ? 0u : chunks % 2 == 0 ? 0x80000005 : 1u;
                if (type == 1)
                    data.Write(raw);
                else if (type != 0)
                    using (var z = new ZLibStream(data, CompressionLevel.Optimal, true))
                        z.Write(raw);
                Be(table, 4, type, 0);
                Be(table, 8, s, raw.Length / 512, at, data.Length - at);
            }
            Be(table, 4, 0xFFFFFFFF, 0);
            Be(table, 8, sectors, 0, data.Length, 0);

            var mish = new MemoryStream();
            mish.Write(Encoding.ASCII.GetBytes("mish"));
            Be(mish, 4, 1);
            Be(mish, 8, 0, sectors, 0);
            Be(mish, 4, 0, 0);
            mish.Write(new byte[24 + 136]);
            Be(mish, 4, chunks + 1);
            table.WriteTo(mish);

            byte[] xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict><key>resource-fork</key><dict><key>blkx</key><array><dict>"
                + "<key>Data</key><data>" + Convert.ToBase64String(mish.ToArray()) + "</data><key>Name</key><string>whole disk</string></dict></array></dict></dict></plist>\n");
            long dataLength = data.Length;
            data.Write(xml);
            data.Write(Encoding.ASCII.GetBytes("koly"));
            Be(data, 4, 4, 512, 1);
            Be(data, 8, 0, 0, dataLength, 0, 0);
            Be(data, 4, 1, 1);
            data.Write(new byte[16 + 136]);
            Be(data, 8, dataLength, xml.Length);
            data.Write(new byte[120 + 136]);
            Be(data, 4, 1);
            Be(data, 8, sectors);
            data.Write(new byte[12]);
            return data.ToArray();
        }

        static void Be(Stream s, int size, params long[] values)
        {
            foreach (long v in values)
                for (int i = size - 1; i >= 0; i--)
                    s.WriteByte((byte)(v >> (8 * i)));
        }
    }
}
