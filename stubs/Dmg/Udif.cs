// Stand-in for the DiscUtils.Dmg package (not served): a read-only reader of Apple UDIF disk
// images, registered with DiscUtils.Core as disk type "DMG" (extension .dmg). It reads the
// 512-byte koly trailer, the resource-fork/blkx entries of the XML property list the trailer
// points to, and each mish block table's chunks (zero fill, raw, ignored, zlib, comment, last),
// and gives the disk's content as a stream. Other chunk types (ADC, bzip2, lzfse) are refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using DiscUtils.Internal;
using DiscUtils.Streams;

namespace DiscUtils.Dmg
{
    [VirtualDiskFactory("DMG", ".dmg")]
    internal sealed class DiskFactory : VirtualDiskFactory
    {
        public override string[] Variants => new string[0];

        public override VirtualDiskTypeInfo GetDiskTypeInformation(string variant) => Disk.TypeInfo;

        public override DiskImageBuilder GetImageBuilder(string variant) => throw new NotSupportedException("DMG images can only be read");

        public override VirtualDisk CreateDisk(FileLocator locator, string variant, string path, VirtualDiskParameters diskParameters)
            => throw new NotSupportedException("DMG images can only be read");

        public override VirtualDisk OpenDisk(string path, FileAccess access)
            => new Disk(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));

        public override VirtualDisk OpenDisk(FileLocator locator, string path, FileAccess access)
            => new Disk(locator.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read));

        public override VirtualDiskLayer OpenDiskLayer(FileLocator locator, string path, FileAccess access)
            => throw new NotSupportedException("DMG images are opened as whole disks");
    }

    public sealed class Disk : VirtualDisk
    {
        internal static readonly VirtualDiskTypeInfo TypeInfo = new VirtualDiskTypeInfo { Name = "DMG", Variant = "" };
        private readonly UdifStream _content;

        public Disk(Stream file)
        {
            try
            {
                _content = new UdifStream(file);
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }

        public override Geometry Geometry => Geometry.FromCapacity(Capacity);
        public override VirtualDiskClass DiskClass => VirtualDiskClass.HardDisk;
        public override long Capacity => _content.Length;
        public override SparseStream Content => _content;
        public override IEnumerable<VirtualDiskLayer> Layers => throw new NotSupportedException("DMG images have no layers here");
        public override VirtualDiskTypeInfo DiskTypeInfo => TypeInfo;

        public override VirtualDisk CreateDifferencingDisk(DiscFileSystem fileSystem, string path) => throw new NotSupportedException("DMG images can only be read");
        public override VirtualDisk CreateDifferencingDisk(string path) => throw new NotSupportedException("DMG images can only be read");

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _content.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>The disk's content: the chunks of every mish block table, by disk position.</summary>
    internal sealed class UdifStream : SparseStream
    {
        private const int SectorSize = 512;
        private const uint ZeroFill = 0x00000000, Raw = 0x00000001, Ignored = 0x00000002, Zlib = 0x80000005, Comment = 0x7FFFFFFE, Last = 0xFFFFFFFF;

        private sealed class Chunk
        {
            public uint Type;
            public long Start, Length, StoredOffset, StoredLength;
        }

        private readonly Stream _file;
        private readonly Chunk[] _chunks;
        private readonly long[] _starts;
        private readonly long _length;
        private long _position;
        private Chunk _cachedChunk;
        private byte[] _cache;

        public UdifStream(Stream file)
        {
            _file = file;
            if (file.Length < SectorSize)
                throw new InvalidDataException("Not a UDIF image: shorter than the 512-byte koly trailer");
            byte[] koly = ReadAt(file.Length - SectorSize, SectorSize);
            if (Encoding.ASCII.GetString(koly, 0, 4) != "koly")
                throw new InvalidDataException("Not a UDIF image: no koly trailer");
            long dataForkOffset = EndianUtilities.ToInt64BigEndian(koly, 24);
            long xmlOffset = EndianUtilities.ToInt64BigEndian(koly, 216), xmlLength = EndianUtilities.ToInt64BigEndian(koly, 224);
            _length = EndianUtilities.ToInt64BigEndian(koly, 492) * SectorSize;
            if (xmlLength == 0)
                throw new InvalidDataException("UDIF image without an XML property list");

            var doc = new XmlDocument();
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new MemoryStream(ReadAt(xmlOffset, (int)xmlLength)), settings))
                doc.Load(reader);
            XmlNodeList blocks = doc.SelectNodes("/plist/dict/key[.='resource-fork']/following-sibling::dict[1]"
                + "/key[.='blkx']/following-sibling::array[1]/dict/key[.='Data']/following-sibling::data[1]");
            if (blocks.Count == 0)
                throw new InvalidDataException("UDIF image without blkx entries");

            var chunks = new List<Chunk>();
            foreach (XmlNode block in blocks)
                ReadBlockTable(Convert.FromBase64String(new string(block.InnerText.Where(c => !char.IsWhiteSpace(c)).ToArray())), dataForkOffset, chunks);
            _chunks = chunks.OrderBy(c => c.Start).ToArray();
            _starts = _chunks.Select(c => c.Start).ToArray();
        }

        private static void ReadBlockTable(byte[] mish, long dataForkOffset, List<Chunk> chunks)
        {
            if (mish.Length < 204 || Encoding.ASCII.GetString(mish, 0, 4) != "mish")
                throw new InvalidDataException("UDIF blkx entry is not a mish block table");
            long firstSector = EndianUtilities.ToInt64BigEndian(mish, 8), dataOffset = EndianUtilities.ToInt64BigEndian(mish, 24);
            uint count = EndianUtilities.ToUInt32BigEndian(mish, 200);
            for (int i = 0; i < count; i++)
            {
                int p = 204 + 40 * i;
                uint type = EndianUtilities.ToUInt32BigEndian(mish, p);
                if (type == Comment || type == Last)
                    continue;
                if (type != ZeroFill && type != Raw && type != Ignored && type != Zlib)
                    throw new NotSupportedException(string.Format("UDIF chunk type 0x{0:X8} ({1}) is not supported", type,
                        type == 0x80000004 ? "ADC" : type == 0x80000006 ? "bzip2" : type == 0x80000007 ? "lzfse" : "unknown"));
                chunks.Add(new Chunk
                {
                    Type = type,
                    Start = (firstSector + EndianUtilities.ToInt64BigEndian(mish, p + 8)) * SectorSize,
                    Length = EndianUtilities.ToInt64BigEndian(mish, p + 16) * SectorSize,
                    StoredOffset = dataForkOffset + dataOffset + EndianUtilities.ToInt64BigEndian(mish, p + 24),
                    StoredLength = EndianUtilities.ToInt64BigEndian(mish, p + 32),
                });
            }
        }

        public override IEnumerable<StreamExtent> Extents
            => _chunks.Where(c => c.Type == Raw || c.Type == Zlib).Select(c => new StreamExtent(c.Start, c.Length));

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => _length;

        public override long Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (count > 0 && _position < _length)
            {
                int index = Array.BinarySearch(_starts, _position);
                if (index < 0)
                    index = ~index - 1;
                Chunk chunk = index >= 0 && _position < _chunks[index].Start + _chunks[index].Length ? _chunks[index] : null;
                // Sectors no chunk covers, and zero-fill and ignored chunks, read as zeros.
                long end = chunk != null ? chunk.Start + chunk.Length : index + 1 < _chunks.Length ? _chunks[index + 1].Start : _length;
                int n = (int)Math.Min(count, Math.Min(end, _length) - _position);
                if (chunk == null || chunk.Type == ZeroFill || chunk.Type == Ignored)
                    Array.Clear(buffer, offset, n);
                else
                    Array.Copy(Load(chunk), _position - chunk.Start, buffer, offset, n);
                _position += n;
                offset += n;
                count -= n;
                total += n;
            }
            return total;
        }

        private byte[] Load(Chunk chunk)
        {
            if (_cachedChunk == chunk)
                return _cache;
            byte[] stored = ReadAt(chunk.StoredOffset, (int)chunk.StoredLength);
            byte[] data = new byte[chunk.Length];
            if (chunk.Type == Raw)
                Array.Copy(stored, data, Math.Min(stored.Length, data.Length));
            else
            {
                // A zlib stream is a 2-byte header, deflate data and an Adler-32 checksum.
                using (var inflater = new DeflateStream(new MemoryStream(stored, 2, stored.Length - 2), CompressionMode.Decompress))
                    ReadFully(inflater, data, chunk.Length);
            }
            _cachedChunk = chunk;
            _cache = data;
            return data;
        }

        private byte[] ReadAt(long position, int length)
        {
            byte[] data = new byte[length];
            _file.Position = position;
            if (ReadFully(_file, data, length) != length)
                throw new InvalidDataException("UDIF image is truncated");
            return data;
        }

        private static int ReadFully(Stream stream, byte[] data, long length)
        {
            int done = 0, n;
            while (done < length && (n = stream.Read(data, done, (int)length - done)) > 0)
                done += n;
            return done;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            _position = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? _position + offset : _length + offset;
            return _position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value) => throw new NotSupportedException("DMG images can only be read");

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("DMG images can only be read");

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _file.Dispose();
            base.Dispose(disposing);
        }
    }
}
