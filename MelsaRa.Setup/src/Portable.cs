/*
 * Copies a portable edition onto an external drive through three calls made in order. Copy writes
 * every file into a hidden staging folder inside the target and hashes it as it goes. Verify reads
 * each staged file back without the file cache and compares the hashes. Commit moves the old files
 * aside, moves the new ones in and removes files that the previous marker listed but this version
 * no longer ships, while Cleanup removes what a failed or cancelled run left behind.
 * PortableDrives lists candidate drives with their bus kind, volume state, free space and any
 * earlier portable copy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.Setup
{
    // Copies a portable edition into target\<name>. Nothing is deleted before the copy is
    // verified: the user's Data\ folder is never touched, and a single file that is locked or
    // read-only makes the whole copy fail without changing the old version.
    sealed class PortableCopier
    {
        /// <summary>
        /// The staging and backup folders sit inside the target on the same volume, so File.Move
        /// between them and the target is a rename rather than a copy.
        /// </summary>
        private const string StagingName = ".setup-new";
        private const string BackupName = ".setup-old";
        private const int BufferSize = 1024 * 1024;
        private readonly PortableSettings settings;
        private readonly string root, target, staging;
        private readonly Action<string> log;
        /// <summary>
        /// Copy and WriteText fill this with the SHA-256 of each written file, keyed by relative
        /// name; Verify checks exactly these entries, so only files written through this class are
        /// verified.
        /// </summary>
        private readonly Dictionary<string, byte[]> hashes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Copy sets this when the target folder did not exist yet, so Cleanup removes only a
        /// folder that this run created.
        /// </summary>
        private bool createdTarget;

        public PortableCopier(PortableSettings settings, string driveRoot, Action<string> log)
        {
            this.settings = settings;
            this.root = driveRoot;
            this.target = settings.TargetFolder(driveRoot);
            this.staging = Path.Combine(target, StagingName);
            // A null log becomes a no-op delegate, so no log call below needs a null check.
            this.log = log ?? delegate { };
        }

        public string TargetFolder { get { return target; } }
        public string Version { get; set; }
        public string ReadmeName { get; set; }
        public string ReadmeText { get; set; }

        // Writes everything into <target>\.setup-new and hashes it while writing (no second read
        // of the source). Throws OperationCanceledException between buffers.
        public void Copy(IProgress<PortableProgress> progress, int step, CancellationToken cancel)
        {
            // Recorded before CreateDirectory, because after that call the folder always exists.
            createdTarget = !Directory.Exists(target);
            Directory.CreateDirectory(target);
            DeleteDirectory(staging); // Setup crashed in an earlier run.
            // The staging folder starts empty, which the FileMode.CreateNew opens below rely on: a
            // name listed twice in settings.Files fails with an IOException instead of being
            // overwritten.
            Directory.CreateDirectory(staging).Attributes |= FileAttributes.Hidden;

            // Progress is counted over all files together. For example, files of 3 MB and 1 MB
            // give a total of 4 MB, and the first 1 MB buffer reports 1 of 4.
            long total = settings.Files.Sum(f => new FileInfo(Path.Combine(settings.SourceFolder, f)).Length);
            long done = 0;
            var buffer = new byte[BufferSize];
            foreach (var name in settings.Files)
            {
                var dest = Path.Combine(staging, name);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                log("Copying " + name + " to " + dest);
                using (var sha = new SHA256CryptoServiceProvider())
                using (var source = new FileStream(Path.Combine(settings.SourceFolder, name), FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
                using (var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.SequentialScan))
                {
                    output.SetLength(source.Length); // Reserves the clusters up front: less fragmentation on FAT.
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after each read, so cancelling can leave a partly written file
                        // in staging for Cleanup to remove.
                        cancel.ThrowIfCancellationRequested();
                        // The hash covers the same bytes that are written next, so Verify compares
                        // the drive's contents with exactly what was sent to it.
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        output.Write(buffer, 0, read);
                        done += read;
                        progress.Report(new PortableProgress { Step = step, Done = done, Total = total });
                    }
                    // An empty final block closes the hash; sha.Hash is only valid after this
                    // call.
                    sha.TransformFinalBlock(buffer, 0, 0);
                    // Flush(true) also flushes the operating system's buffers for the file, so the
                    // data is pushed to the drive before the file is closed.
                    output.Flush(true);
                    hashes[name] = sha.Hash;
                }
            }

            // The marker and the readme are written last as ordinary staged files, and WriteText
            // hashes them, so Verify and Commit handle them like the program files.
            WriteText(settings.MarkerFileName, MarkerText());
            if (!String.IsNullOrEmpty(ReadmeName))
            {
                WriteText(ReadmeName, ReadmeText ?? String.Empty);
            }
        }

        // Reads every staged file back past the file cache and compares it with the hash taken
        // while writing, so a failed or incomplete write on the drive is detected.
        public void Verify(IProgress<PortableProgress> progress, int step, CancellationToken cancel)
        {
            // The total is the size of the staged files, so this step's progress also runs from
            // zero to the full size.
            long total = hashes.Keys.Sum(f => new FileInfo(Path.Combine(staging, f)).Length);
            long done = 0;
            foreach (var file in hashes)
            {
                var path = Path.Combine(staging, file.Key);
                // The callback runs once per buffer read, checking for cancel and adding to the
                // running total.
                var hash = UnbufferedHash(path, read =>
                {
                    cancel.ThrowIfCancellationRequested();
                    done += read;
                    progress.Report(new PortableProgress { Step = step, Done = done, Total = total });
                });
                // Compares the two 32-byte SHA-256 values; the first mismatch stops verification,
                // so nothing gets committed.
                if (!hash.SequenceEqual(file.Value))
                {
                    log("Verification failed for " + path);
                    throw new PortableVerifyException(file.Key);
                }
            }
            log(String.Format("Verified {0} files (SHA-256).", hashes.Count));
        }

        // Moves the files that already exist out into .setup-old\ before the new version is moved
        // in. The first move that fails names the file that is in use; all moves before it are
        // undone again, so the old version keeps starting.
        public void Commit()
        {
            var backup = Path.Combine(target, BackupName);
            DeleteDirectory(backup); // Left over from an update that was put aside.

            // Holds the files the previous version shipped, as listed in the old marker; each name
            // the new version ships is struck out below, which leaves only the files to delete.
            var files = new HashSet<string>(PreviousFiles(), StringComparer.OrdinalIgnoreCase);
            // Builds relative names: E:\App\.setup-new\bin\a.dll becomes bin\a.dll. The list
            // includes the new marker and the readme.
            var names = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).Select(f => f.Substring(staging.Length + 1)).ToList();

            var moved = new List<string>();
            try
            {
                // Phase one moves only files that the new version will replace; a file without a
                // counterpart stays where it is.
                foreach (var name in names)
                {
                    var destination = Path.Combine(target, name);
                    if (!File.Exists(destination)) { continue; }
                    var saved = Path.Combine(backup, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved));
                    // A file held open by a running program fails here and is reported as in use,
                    // naming the destination path.
                    try { File.Move(destination, saved); }
                    catch (IOException ex) { throw new PortableInUseException(destination, ex); }
                    catch (UnauthorizedAccessException ex) { throw new PortableInUseException(destination, ex); }
                    moved.Add(name);
                }
            }
            catch
            {
                // Undoes phase one so that an exception leaves the target with its old files;
                // TryMove only logs a restore that fails.
                foreach (var name in moved)
                {
                    TryMove(Path.Combine(backup, name), Path.Combine(target, name));
                }
                throw;
            }

            // Phase two moves every staged file into place and creates any subfolders the new
            // version adds.
            foreach (var name in names)
            {
                var destination = Path.Combine(target, name);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Move(Path.Combine(staging, name), destination);
                files.Remove(name);
            }
            // A file of the previous version that this version no longer ships is removed as well
            // (the marker lists it, so this is not a guess about user files). Data\ is the user's.
            foreach (var name in files.Where(IsProgramFile))
            {
                // Only names that pass IsProgramFile are deleted, so a marker line that points
                // into Data\ or outside the target is ignored.
                TryDelete(Path.Combine(target, name));
            }

            // Leftovers of older portable versions are removed only once the new version is fully
            // in place.
            RemoveLegacy();
            DeleteDirectory(backup);
            DeleteDirectory(staging);
            log("Portable copy complete: " + target);
        }

        /// <summary>
        /// Removes what a failed or cancelled Copy left behind. Every error is logged and
        /// swallowed, so an error path can call this without a new exception.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                DeleteDirectory(staging);
                // The target itself goes only if this run created it and nothing is in it, so an
                // existing folder is kept.
                if (createdTarget && Directory.Exists(target)
                    && !Directory.EnumerateFileSystemEntries(target).Any())
                {
                    Directory.Delete(target);
                }
            }
            catch (Exception ex)
            {
                log("Cleanup of " + staging + " failed: " + ex.Message);
            }
        }

        private string MarkerText()
        {
            // The first line marks the portable edition; the following lines list the shipped files.
            var text = new StringBuilder();
            text.AppendLine("Portable: data is kept in the Data folder next to the program.");
            // This line starts with ';', so PreviousFiles drops it along with the skipped first
            // line. The marker file itself is not listed, so a later update never deletes it by
            // name.
            text.AppendLine("; Written by setup " + Version + ". Files of this version (removed on the next update):");
            foreach (var file in settings.Files) { text.AppendLine(file); }
            if (!String.IsNullOrEmpty(ReadmeName)) { text.AppendLine(ReadmeName); }
            return text.ToString();
        }

        // The marker lists every file the current version shipped (one per line, comments with ';').
        private IEnumerable<string> PreviousFiles()
        {
            var marker = Path.Combine(target, settings.MarkerFileName);
            // Without a marker there are no known previous files, and Commit deletes nothing
            // beyond the replaced files.
            if (!File.Exists(marker)) { return Enumerable.Empty<string>(); }
            try
            {
                // Skips the first line, drops the "; Written by" line and blank lines, and trims
                // the rest, so " bin\a.dll " becomes bin\a.dll. A read failure is logged and
                // treated like a missing marker.
                return File.ReadAllLines(marker).Skip(1).Select(line => line.Trim())
                    .Where(line => line.Length > 0 && !line.StartsWith(";", StringComparison.Ordinal)).ToList();
            }
            catch (Exception ex)
            {
                log("Could not read " + marker + ": " + ex.Message);
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Accepts a relative name that contains no ".." and is neither Data nor inside Data\. For
        /// example, bin\a.dll passes, while Data\settings.ini, ..\x.exe and C:\x.exe fail.
        /// </summary>
        private static bool IsProgramFile(string file)
        {
            return !Path.IsPathRooted(file) && file.IndexOf("..", StringComparison.Ordinal) < 0
                && !file.StartsWith(@"Data\", StringComparison.OrdinalIgnoreCase)
                && !file.Equals("Data", StringComparison.OrdinalIgnoreCase);
        }

        // Removes known files of older portable versions from the current and the legacy folders,
        // unless this version ships them. User data in Data\ is never touched, and a legacy folder
        // is only removed when it is left completely empty.
        private void RemoveLegacy()
        {
            // The current folder name is included, so known old files left in the folder being
            // installed are removed too; Distinct avoids a second pass when the name is also
            // listed as legacy.
            foreach (var previous in new[] { settings.FolderName }.Concat(settings.LegacyFolders)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var folder = Path.Combine(root, previous);
                var removed = false;
                foreach (var file in settings.LegacyFiles.Where(IsProgramFile))
                {
                    var path = Path.Combine(folder, file);
                    // A legacy name that the current version ships is kept, because Commit has
                    // just put the new copy there.
                    if (!File.Exists(path) || settings.Files.Contains(file, StringComparer.OrdinalIgnoreCase)) { continue; }
                    removed = true;
                    TryDelete(path);
                }
                // The current folder is never removed here. A legacy folder goes only if this pass
                // deleted something from it and it is now empty; the non-recursive
                // Directory.Delete fails rather than remove content.
                if (removed && !String.Equals(previous, settings.FolderName, StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    TryDeleteDirectory(folder);
                }
                if (removed) { log("Removed the older portable version in " + folder); }
            }
        }

        private void WriteText(string name, string text)
        {
            // Normalizes line endings to CRLF in two steps so that existing CRLF pairs are not
            // doubled: "a\r\nb\n" becomes "a\nb\n" and then "a\r\nb\r\n". The UTF-8 preamble is
            // prepended to the bytes.
            var content = new UTF8Encoding(true).GetPreamble()
                .Concat(Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n").Replace("\n", "\r\n"))).ToArray();
            // CreateNew fails if the name was already staged, for example a readme named like a
            // shipped file.
            using (var output = new FileStream(Path.Combine(staging, name), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(content, 0, content.Length);
                output.Flush(true);
            }
            // The hash covers the exact bytes written, preamble included, so Verify checks these
            // files like the others.
            using (var sha = new SHA256CryptoServiceProvider()) { hashes[name] = sha.ComputeHash(content); }
        }

        private void TryDelete(string path)
        {
            try { File.Delete(path); } catch (Exception ex) { log("Could not delete " + path + ": " + ex.Message); }
        }
        private void TryDeleteDirectory(string path)
        {
            try { Directory.Delete(path); } catch (Exception ex) { log("Could not delete " + path + ": " + ex.Message); }
        }
        private void TryMove(string from, string to)
        {
            try { File.Move(from, to); } catch (Exception ex) { log("Could not restore " + to + ": " + ex.Message); }
        }

        /// <summary>
        /// A missing folder is a no-op; otherwise every file under it has its attributes cleared
        /// before the recursive delete.
        /// </summary>
        private static void DeleteDirectory(string path)
        {
            if (!Directory.Exists(path)) { return; }
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal); // A read-only file must not block removal.
            }
            Directory.Delete(path, true);
        }

        // Unbuffered read (FILE_FLAG_NO_BUFFERING; the buffer from VirtualAlloc is page aligned):
        // nothing of the copy may be served from the cache.
        private static byte[] UnbufferedHash(string path, Action<int> onRead)
        {
            // Share mode 3 and disposition 3 have the same values as FileShareReadWrite and
            // OpenExisting in PortableDrives: the file opens only if it exists, and other handles
            // may still read or write it.
            using (var file = PortableDrives.CreateFile(path, GenericRead, 3, IntPtr.Zero, 3, FileFlagNoBuffering | FileFlagSequentialScan, IntPtr.Zero))
            {
                // The IOException carries the HRESULT built from the Win32 error of CreateFile.
                if (file.IsInvalid) { throw new IOException("Could not open " + path + " for verification.", Marshal.GetHRForLastWin32Error()); }
                // Unbuffered reads need a sector-aligned buffer. A page-aligned allocation meets
                // that, and a managed array gives no alignment guarantee.
                var buffer = VirtualAlloc(IntPtr.Zero, (UIntPtr)BufferSize, MemCommit | MemReserve, PageReadWrite);
                if (buffer == IntPtr.Zero) { throw new OutOfMemoryException(); }
                try
                {
                    // SHA-256 here works on managed arrays, so each chunk is copied out of the
                    // unmanaged buffer first.
                    var managed = new byte[BufferSize];
                    using (var sha = new SHA256CryptoServiceProvider())
                    {
                        int read;
                        while (true)
                        {
                            if (!ReadFile(file, buffer, BufferSize, out read, IntPtr.Zero))
                            {
                                throw new IOException("Could not read " + path + " for verification.", Marshal.GetHRForLastWin32Error());
                            }
                            // A successful read of zero bytes marks the end of the file.
                            if (read == 0) { break; }
                            Marshal.Copy(buffer, managed, 0, read);
                            sha.TransformBlock(managed, 0, read, null, 0);
                            // Reports the chunk size to Verify's callback for cancel and progress;
                            // an exception thrown there still frees the buffer in finally.
                            onRead(read);
                        }
                        sha.TransformFinalBlock(managed, 0, 0);
                        return sha.Hash;
                    }
                }
                finally { VirtualFree(buffer, UIntPtr.Zero, MemRelease); }
            }
        }

        private const uint GenericRead = 0x80000000;
        private const uint FileFlagNoBuffering = 0x20000000;
        private const uint FileFlagSequentialScan = 0x08000000;
        private const uint MemCommit = 0x00001000;
        private const uint MemReserve = 0x00002000;
        private const uint MemRelease = 0x00008000;
        private const uint PageReadWrite = 0x04;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle file, IntPtr buffer, int toRead, out int read, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint type, uint protect);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualFree(IntPtr address, UIntPtr size, uint type);
    }

    // Removable and fixed drives other than the system drive, each with its kind, state,
    // free space and any portable copy already on it.
    static class PortableDrives
    {
        private const int ErrorNotReady = 21;
        private const int FveLockedVolume = unchecked((int)0x80310000); // Volume is locked by BitLocker
        private const uint FileReadOnlyVolume = 0x00080000;
        /// <summary>
        /// These are values of the bus type field read in QueryDevice; any other value falls
        /// through KindOf to the drive type.
        /// </summary>
        private const int BusType1394 = 4, BusTypeUsb = 7, BusTypeSd = 12, BusTypeMmc = 13;
        private const uint IoctlStorageQueryProperty = 0x002D1400;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPath, StringBuilder volumeName, int volumeNameSize,
            out uint serialNumber, out uint maxComponentLength, out uint flags, StringBuilder fileSystemName, int fileSystemNameSize);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string directory,
            out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] inBuffer, int inSize, byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

        internal const uint FileShareReadWrite = 3, OpenExisting = 3;

        /// <summary>
        /// Skips the system drive and every drive type except removable and fixed. A drive that
        /// throws while being inspected is logged and left out, so the rest of the list is still
        /// returned.
        /// </summary>
        public static IList<PortableDrive> Enumerate(PortableSettings settings, Action<string> log)
        {
            var system = Path.GetPathRoot(Environment.SystemDirectory);
            var drives = new List<PortableDrive>();
            foreach (var info in DriveInfo.GetDrives())
            {
                try
                {
                    if (String.Equals(info.Name, system, StringComparison.OrdinalIgnoreCase)) { continue; }
                    if (info.DriveType != DriveType.Removable && info.DriveType != DriveType.Fixed) { continue; }
                    var drive = Inspect(info.Name, info.DriveType, settings);
                    if (drive != null) { drives.Add(drive); }
                }
                catch (Exception ex)
                {
                    if (log != null) { log("Drive " + info.Name + " skipped: " + ex.Message); }
                }
            }
            return drives;
        }

        private static PortableDrive Inspect(string root, DriveType type, PortableSettings settings)
        {
            var device = QueryDevice(root);
            var drive = new PortableDrive { Root = root, Kind = KindOf(device, type) };
            // Any kind except Other counts as external, including a fixed drive on USB or
            // FireWire.
            drive.IsExternal = drive.Kind != PortableDriveKind.Other;

            var label = new StringBuilder(261);
            var fileSystem = new StringBuilder(261);
            uint serial, maxComponent, flags;
            if (!GetVolumeInformation(root, label, label.Capacity, out serial, out maxComponent, out flags, fileSystem, fileSystem.Capacity))
            {
                var error = Marshal.GetLastWin32Error();
                if (error == ErrorNotReady) { return null; } // Nothing to copy to.
                // Any failure other than not-ready or locked is shown as unformatted. The device
                // name serves as the label, because no volume label could be read.
                drive.State = error == FveLockedVolume ? PortableDriveState.Locked : PortableDriveState.Unreadable;
                drive.Label = device.Name;
                return drive;
            }

            // An empty volume label falls back to the vendor and product name, which is null when
            // the device query failed.
            drive.Label = label.Length > 0 ? label.ToString() : device.Name;
            drive.FileSystem = fileSystem.ToString();
            ulong free, total, totalFree;
            // free is the space available to the calling user, which quotas can make smaller than
            // totalFree. If the call fails, both sizes keep their default values.
            if (GetDiskFreeSpaceEx(root, out free, out total, out totalFree))
            {
                drive.FreeBytes = (long)free;
                drive.TotalBytes = (long)total;
            }
            // A read-only volume is still listed, with its state set, rather than left out.
            drive.State = (flags & FileReadOnlyVolume) != 0 ? PortableDriveState.ReadOnly : PortableDriveState.Ready;
            drive.Existing = FindExisting(root, settings);
            return drive;
        }

        // USB, FireWire and SD/MMC are told apart by the bus; any other drive flagged removable
        // is still removable, only the rest counts as internal.
        private static PortableDriveKind KindOf(DeviceInfo device, DriveType type)
        {
            // A USB device with the removable-media flag, or a volume that Windows types as
            // removable, becomes UsbStick; a USB disk with fixed media becomes UsbDisk. When the
            // device query failed, BusType is 0 and only the drive type decides.
            switch (device.BusType)
            {
                case BusTypeUsb:
                    return device.Removable || type == DriveType.Removable ? PortableDriveKind.UsbStick : PortableDriveKind.UsbDisk;
                case BusType1394:
                    return PortableDriveKind.FireWire;
                case BusTypeSd:
                case BusTypeMmc:
                    return PortableDriveKind.SdCard;
            }
            return type == DriveType.Removable ? PortableDriveKind.Removable : PortableDriveKind.Other;
        }

        // The current folder with its marker first, then known program files in the current and
        // the older folders, which prove a previous portable edition.
        internal static PortableInstallation FindExisting(string root, PortableSettings settings)
        {
            var folder = settings.TargetFolder(root);
            // With a marker present, the folder is taken as the current edition. Its version comes
            // from the launch executable and is null when LaunchExecutable is null, because the
            // combined path is then the folder itself.
            if (File.Exists(Path.Combine(folder, settings.MarkerFileName)))
            {
                return new PortableInstallation
                {
                    Folder = folder,
                    Version = FileVersion(Path.Combine(folder, settings.LaunchExecutable ?? String.Empty))
                };
            }
            // Without a marker, the first folder holding any known legacy file wins, checking the
            // current name first and then the legacy names in order. The result is flagged
            // IsLegacy even when it is the current folder.
            foreach (var previous in new[] { settings.FolderName }.Concat(settings.LegacyFolders))
            {
                var path = Path.Combine(root, previous);
                var found = settings.LegacyFiles.Where(f => File.Exists(Path.Combine(path, f))).ToArray();
                if (found.Length == 0) { continue; }
                // The version comes from the first .exe, in LegacyFiles order, that exists; if no
                // .exe is found, the version stays null.
                var exe = found.FirstOrDefault(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                return new PortableInstallation { Folder = path, Version = exe == null ? null : FileVersion(Path.Combine(path, exe)), IsLegacy = true };
            }
            return null;
        }

        internal static string FileVersion(string path)
        {
            try
            {
                if (!File.Exists(path)) { return null; }
                var info = FileVersionInfo.GetVersionInfo(path);
                // A file without a version resource reads as 0.0: no version then.
                return info.FileMajorPart == 0 && info.FileMinorPart == 0 ? null
                    : String.Format("{0}.{1}.{2}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
            }
            catch (Exception) { return null; }
        }

        // Volume handle without read/write access: asks for bus type, removable flag and the
        // vendor and product names of the volume's device.
        private static DeviceInfo QueryDevice(string root)
        {
            var info = new DeviceInfo();
            using (var handle = OpenVolume(root))
            {
                if (handle.IsInvalid) { return info; }
                var query = new byte[12]; // STORAGE_PROPERTY_QUERY: StorageDeviceProperty, PropertyStandardQuery
                var buffer = new byte[1024];
                int returned;
                // At least 32 returned bytes are required, which covers BusType at offset 28 plus
                // its 4 bytes; a shorter answer leaves every field at its default.
                if (!DeviceIoControl(handle, IoctlStorageQueryProperty, query, query.Length, buffer, buffer.Length, out returned, IntPtr.Zero) || returned < 32)
                {
                    return info;
                }
                // Byte 10 of STORAGE_DEVICE_DESCRIPTOR is its removable-media flag.
                info.Removable = buffer[10] != 0;
                info.BusType = BitConverter.ToInt32(buffer, 28);
                // STORAGE_DEVICE_DESCRIPTOR keeps offsets of strings inside the returned data
                // (Vendor at 12, Product at 16), 0 when missing.
                var vendor = AnsiAt(buffer, BitConverter.ToInt32(buffer, 12), returned);
                var product = AnsiAt(buffer, BitConverter.ToInt32(buffer, 16), returned);
                // Joins vendor and product with a space and skips missing parts; with neither
                // present, Name is an empty string.
                info.Name = String.Join(" ", new[] { vendor, product }.Where(s => !String.IsNullOrEmpty(s)));
                return info;
            }
        }

        internal static SafeFileHandle OpenVolume(string root)
        {
            // Turns "E:\" into \\.\E:, the volume device path. Access 0 requests neither read nor
            // write rights, and only a property query is sent through this handle.
            return CreateFile(@"\\.\" + root.TrimEnd('\\'), 0, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        }

        private static string AnsiAt(byte[] buffer, int offset, int length)
        {
            // An offset of zero means the string is absent, and an offset at or beyond the
            // returned byte count is treated the same way.
            if (offset <= 0 || offset >= length) { return null; }
            var end = offset;
            // Reads up to the NUL terminator or the end of the returned data, then trims space
            // padding; text that is only whitespace gives null.
            while (end < length && buffer[end] != 0) { end++; }
            var text = Encoding.ASCII.GetString(buffer, offset, end - offset).Trim();
            return text.Length > 0 ? text : null;
        }

        private struct DeviceInfo
        {
            public int BusType;
            public bool Removable;
            public string Name;
        }
    }
}
