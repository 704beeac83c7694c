// Stand-in for the ISO 9660 file-system factory that the served DiscUtils.Iso9660 0.16.13 package
// does not hold: without one, FileSystemManager.DetectFileSystems finds no ISO 9660 volume. It
// lets DiscUtils.Core detect ISO 9660 (with Joliet) through DiscUtils.Iso9660's own CDReader.
using System.IO;
using DiscUtils.Iso9660;
using DiscUtils.Vfs;

namespace DiscUtils.Iso9660Detect
{
    [VfsFileSystemFactory]
    internal sealed class Iso9660FileSystemFactory : VfsFileSystemFactory
    {
        public override FileSystemInfo[] Detect(Stream stream, VolumeInfo volumeInfo)
        {
            if (!CDReader.Detect(stream))
                return new FileSystemInfo[0];
            return new FileSystemInfo[] { new VfsFileSystemInfo("ISO9660", "ISO 9660 (CD-ROM)", (s, volume, parameters) => new CDReader(s, true, true)) };
        }
    }
}
