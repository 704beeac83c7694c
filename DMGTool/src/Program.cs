/*
 * A command-line tool that picks one of four operations from its first argument and exits with 0
 * on success or 1 otherwise. "open" mounts a DMG image through DiscUtils, lists every path of
 * every detected file system, then copies the directories and files of the first detected file
 * system into a destination folder. "rebuild" walks a local folder recursively and writes its
 * files into an ISO 9660 image with CDBuilder. "setfeatures" and "setuid" read, or create, the
 * plist fctdata\custom.conf under a folder, change some keys and write it back as XML. Each
 * operation catches its own exceptions, logs them to the console and returns false.
 */
using System;
using System.IO;
using DiscUtils.Iso9660;
using DiscUtils;
using DiscUtils.Partitions;
using DiscUtils.Dmg;
using System.Collections.Generic;
using DiscUtils.Vfs;
using PlistCS;

namespace DMGTool
{
    class Program
    {
        /// <summary>
        /// CleanName checks for these characters before it replaces anything, so this set must name
        /// the same characters as its Replace calls.
        /// </summary>
        static char[] BadNameChars = { '\x000d', '\x000a', '\x0000' };

        static int Main(string[] args)
        {
            // Registers the DiscUtils assemblies that hold CDReader and Disk, so the "DMG" disk
            // type and file system detection used by open can be found; this must run before any
            // operation.
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(CDReader).Assembly);
            DiscUtils.Setup.SetupHelper.RegisterAssembly(typeof(Disk).Assembly);
            // The command word is matched without regard to case, but the argument count must
            // match exactly. "Open a.dmg out" runs open, while the same call with a fourth
            // argument falls through to return 1.
            if (args.Length == 3 && args[0].ToLower() == "open")
                return open(args[1], args[2]) == true ? 0 : 1;
            else if (args.Length == 3 && args[0].ToLower() == "setfeatures")
                return SetInstalledFeatures(args[1], args[2]) == true ? 0 : 1;
            else if (args.Length == 3 && args[0].ToLower() == "setuid")
                return SetUID(args[1], args[2]) == true ? 0 : 1;
            else if (args.Length == 4 && args[0].ToLower() == "rebuild")
                return RebuildDMG(args[1], args[2], args[3]) == true ? 0 : 1;
            return 1;
        }
        /// <summary>
        /// Builds an ISO 9660 image from every file under sourceFolder, labelled volumeLabel.
        /// Returns true only if no step threw.
        /// </summary>
        public static bool RebuildDMG(string sourceFolder, string destFolder, string volumeLabel)
        {
            try
            {
                DebugLog("RebuildDMG");
                
                DirectoryInfo sourceDir = new DirectoryInfo(sourceFolder);
                if (!sourceDir.Exists)
                {
                    DebugLog("RebuildDMG The source directory doesn't exist!");
                    return false;
                }

                DebugLog("RebuildDMG 1");
                CDBuilder builder = new CDBuilder();

                DebugLog("RebuildDMG 2");
                builder.VolumeIdentifier = volumeLabel;

                DebugLog("RebuildDMG 3");
                // The source directory's full path is passed as basePath so that names in the
                // image are relative to it.
                PopulateFromFolder(builder, sourceDir, sourceDir.FullName);

                DebugLog("RebuildDMG 4");
                // The argument is used as the path of the image file that Build writes.
                builder.Build(destFolder);

                DebugLog("RebuildDMG 5");
            }
            catch(Exception ex)
            {
                DebugLog(ex.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Any keys already in custom.conf are kept. Only INSTALLUID is replaced. A missing file
        /// starts from an empty dictionary.
        /// </summary>
        public static bool SetUID(string destFolder, string UID)
        {
            try
            {
                DebugLog("SetUID");
                string customconf = destFolder + "\\fctdata\\custom.conf";
                Dictionary<string, object> obj = null;
                if(File.Exists(customconf))
                    obj = (Dictionary<string, object>)PlistCS.Plist.readPlist(customconf);
                else
                    obj = new Dictionary<string, object>();
                // Removing the key before adding it is needed because Dictionary.Add throws on a
                // key that is already present.
                if (obj.ContainsKey("INSTALLUID"))
                    obj.Remove("INSTALLUID");
                obj.Add("INSTALLUID", UID);
                Plist.writeXml(obj, customconf);
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Clears a fixed set of feature keys from custom.conf, then sets each comma-separated name
        /// to 1. For "AntiVirus,WebFiltering", all eight listed keys are removed, those two are
        /// added back with value 1, and keys outside the fixed set stay as they were.
        /// </summary>
        public static bool SetInstalledFeatures(string destFolder, string csvFeatureList)
        {
            try
            {
                DebugLog("SetInstalledFeatures");
                string customconf = destFolder + "\\fctdata\\custom.conf";
                DebugLog(String.Format("SetInstalledFeatures {0}", customconf));
                Dictionary<string, object> obj = null;
                if (File.Exists(customconf))
                    obj = (Dictionary<string, object>)PlistCS.Plist.readPlist(customconf);
                else
                    obj = new Dictionary<string, object>();
                string[] removeList = new string[] { "SecurityFabricAgent", "SecureRemoteAccess", "AntiVirus", "WebFiltering", "SingleSignOn", "ApplicationFirewall", "VulnerabilityScan", "Sandboxing" };
                foreach (string s in removeList)
                {
                    DebugLog(String.Format("Remove {0}", s));
                    if(obj.ContainsKey(s))
                        obj.Remove(s);
                }
                // Split does not trim, so " WebFiltering" becomes its own key with a leading
                // space. An empty list yields one empty-string key.
                string[] list = csvFeatureList.Split(',');
                foreach (string s in list)
                {
                    DebugLog(String.Format("Add {0}", s));
                    // This check lets duplicate names in the list pass, so "A,A" adds A once
                    // instead of Add throwing.
                    if(!obj.ContainsKey(s))
                        obj.Add(s, 1);
                }
                DebugLog(String.Format("SetInstalledFeatures writeXml {0}", customconf));
                Plist.writeXml(obj, customconf);
                DebugLog(String.Format("SetInstalledFeatures wrote to {0}", customconf));
            }
            catch(Exception ex)
            {
                DebugLog(ex.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns false if opening, listing or extracting throws. Files already written before
        /// that point stay on disk.
        /// </summary>
        private static bool open(string sourceDmg, string destFolder)
        {
            VirtualDisk disk = null;
            DiscFileSystem fs = null;
            try
            {
                List<string> files = new List<string>();
                // The first file system listed is the one extracted: its volume, and how many of
                // the listed paths come from it.
                LogicalVolumeInfo vol = null;
                int firstFileSystemPaths = 0;
                VolumeManager volManMac = new VolumeManager();
                // Opens the image read-only as the "DMG" type, with empty user name and password
                // strings.
                disk = VirtualDisk.OpenDisk(sourceDmg, "DMG", FileAccess.Read, "", "");
                volManMac.AddDisk(disk);

                //Print out all the files in the DMG - Handles case when the DMG contains several file systems (partitions)
                foreach (LogicalVolumeInfo lvInfo in volManMac.GetLogicalVolumes())
                {
                    // Failed volumes are skipped entirely, so none of their paths are listed.
                    if (lvInfo.Status == LogicalVolumeStatus.Failed) { continue; }
                    DiscUtils.FileSystemInfo[] fileSystemInfos = FileSystemManager.DetectFileSystems(lvInfo);
                    foreach (DiscUtils.FileSystemInfo fsInfo in fileSystemInfos)
                    {
                        // Each file system is opened here only to be listed, and is disposed as
                        // soon as listing ends.
                        using (DiscUtils.DiscFileSystem fileSystem = fsInfo.Open(lvInfo))
                        {
                            EnumDir(fileSystem.Root, files);
                        }
                        if (vol == null)
                        {
                            vol = lvInfo;
                            firstFileSystemPaths = files.Count;
                        }
                    }
                }

                //Extract the files
                DebugLog("OpenDMG 3");
                // Extraction reads only the first file system listed above, so only the paths
                // listed from it are extracted; the other volumes are listed only.
                DiscUtils.FileSystemInfo firstFsInfo = FileSystemManager.DetectFileSystems(vol)[0];
                fs = firstFsInfo.Open(vol);
                // Extraction follows EnumDir's order, which lists a directory before anything
                // inside it. So each file's parent folder has already been created when its
                // FileStream opens.
                foreach (string str in files.GetRange(0, firstFileSystemPaths))
                {
                    // Names that the local FileInfo constructor rejects are skipped silently, not
                    // extracted.
                    if (isPathValid(str))
                    {
                        // A null target means the path would resolve outside destFolder, for
                        // example through "..".
                        String target = ResolveUnderFolder(destFolder, str);
                        if (target == null)
                        {
                            DebugLog(String.Format("Skipping {0}: outside of {1}", str, destFolder));
                            continue;
                        }
                        //It is a directory, so just create it
                        if (str.EndsWith(@"\"))
                        {
                            try
                            {
                                // A path ending in a backslash is treated as a directory.
                                // CreateDirectory also makes any missing parents.
                                Directory.CreateDirectory(target);
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                        }
                        else //It is a file, so copy the bytes to a file in the local file system
                        {
                            Stream sFile = null;
                            try
                            {
                                sFile = fs.OpenFile(str, FileMode.Open, FileAccess.Read);
                                if (sFile != null)
                                {
                                    //Extracting the file to the local file system
                                    DebugLog(String.Format("Extracting {0} -> {1}", str, target));
                                    // FileMode.Create overwrites a file already at the target.
                                    using (FileStream fileToWriteTo = new FileStream(target, FileMode.Create, FileAccess.ReadWrite))
                                    {
                                        PumpStreams(sFile, fileToWriteTo);
                                        // The using block only disposes the output stream, so
                                        // the input stream is disposed here; clearing sFile keeps
                                        // the finally block from disposing it again.
                                        sFile.Dispose();
                                        sFile = null;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                DebugLog(ex.ToString());
                                throw ex;
                            }
                            finally
                            {
                                if (sFile != null)
                                {
                                    sFile.Dispose();
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                DebugLog(ex.ToString());
                return false;
            }
            finally
            {
                // The file system is disposed before the disk, whether or not extraction
                // succeeded.
                if (fs != null)
                    fs.Dispose();
                if (disk != null)
                    disk.Dispose();
            }
            return true;
        }
        public static void DebugLog(string sz)
        {
            Console.WriteLine(sz);
        }
        /// <summary>
        /// Returns the absolute path of relative under baseFolder, or null if it escapes. With base
        /// C:\out, "\a\b.txt" gives C:\out\a\b.txt, and "\..\x" gives C:\x, which fails the prefix
        /// test. A trailing separator is added to both paths so that C:\outside does not pass as
        /// being under C:\out, while "\" alone resolves to C:\out itself.
        /// </summary>
        private static string ResolveUnderFolder(string baseFolder, string relative)
        {
            string sep = Path.DirectorySeparatorChar.ToString();
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            string prefix = root.EndsWith(sep) ? root : root + sep;
            string full = Path.GetFullPath(Path.Combine(root, relative.TrimStart('\\')));
            string check = full.EndsWith(sep) ? full : full + sep;
            return check.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        /// <summary>
        /// Only checks that FileInfo accepts the string; the file need not exist. Exceptions other
        /// than these three still propagate.
        /// </summary>
        private static bool isPathValid(String path)
        {
            FileInfo fi = null;
            try
            {
                fi = new FileInfo(path);
            }
            catch (ArgumentException) { }
            catch (PathTooLongException) { }
            catch (NotSupportedException) { }
            return fi != null;
        }
        /// <summary>
        /// Depth-first listing: a directory is added first, then the full contents of each
        /// subdirectory, and the directory's own files come last. Every path is also logged.
        /// </summary>
        private static void EnumDir(DiscDirectoryInfo dirInfo, List<string> files)
        {
            DebugLog(String.Format("{0}", CleanName(dirInfo.FullName)));
            files.Add(dirInfo.FullName);
            DiscDirectoryInfo[] subDirs = dirInfo.GetDirectories();
            foreach (DiscDirectoryInfo subDir in subDirs)
                EnumDir(subDir, files);
            DiscFileInfo[] fileInfos = dirInfo.GetFiles();
            foreach (DiscFileInfo fileInfo in fileInfos)
            {
                DebugLog(String.Format("{0}", CleanName(fileInfo.FullName)));
                files.Add(fileInfo.FullName);
            }
        }
        private static string CleanName(string name)
        {
            // Carriage returns, line feeds and NULs are replaced with '?' so each logged name
            // stays on one line. Only the logged name is changed; the list of paths to extract
            // keeps the name as it is in the image.
            if (name.IndexOfAny(BadNameChars) >= 0)
                return name.Replace('\x000d', '?').Replace('\x000a', '?').Replace('\x0000', '?');
            else
                return name;
        }
        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0. Only the count actually read is
        /// written, so 10000 bytes go out as 4096, 4096 and 1808.
        /// </summary>
        private static void PumpStreams(Stream inStream, Stream outStream)
        {
            byte[] buffer = new byte[4096];
            int numRead = inStream.Read(buffer, 0, 4096);
            while (numRead != 0)
            {
                outStream.Write(buffer, 0, numRead);
                numRead = inStream.Read(buffer, 0, 4096);
            }
        }

        /// <summary>
        /// Adds each file under di to the image, named by its full path minus the basePath prefix
        /// with separators turned into backslashes. For basePath C:\src, the file C:\src\sub\a.txt
        /// becomes \sub\a.txt. Folders that hold no files add nothing here.
        /// </summary>
        private static void PopulateFromFolder(CDBuilder builder, DirectoryInfo di, string basePath)
        {
            foreach (var fi in di.GetFiles())
            {
                DebugLog(String.Format("{0}", fi.FullName));
                DebugLog(String.Format("{0}", fi.FullName.Substring(basePath.Length)));
                builder.AddFile(fi.FullName.Substring(basePath.Length).Replace(Path.DirectorySeparatorChar, '\\'), fi.FullName);
            }

            foreach (var sdi in di.GetDirectories())
            {
                PopulateFromFolder(builder, sdi, basePath);
            }
        }
    }
}
