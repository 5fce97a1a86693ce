/*
 * Ejects a removable drive: locks and dismounts its volume, then ejects the media. Returns null
 * when ejected, else the reason.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace MelsaRa.Setup
{
    internal static class DriveEject
    {
        private const uint FSCTL_LOCK_VOLUME = 0x00090018;
        private const uint FSCTL_DISMOUNT_VOLUME = 0x00090020;
        private const uint IOCTL_STORAGE_EJECT_MEDIA = 0x002D4808;

        public static string Eject(string root)
        {
            // Turns the path into its volume's device path: "E:\Data" has root "E:\", trimmed to
            // "E:", which gives "\\.\E:".
            string volume = @"\\.\" + Path.GetPathRoot(root).TrimEnd('\\');
            // The using declaration closes the handle on every return, which also releases the
            // volume lock taken below.
            using var handle = PortableDrives.CreateFile(volume, 0xC0000000, PortableDrives.FileShareReadWrite, IntPtr.Zero, PortableDrives.OpenExisting, 0, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                return new Win32Exception(Marshal.GetLastWin32Error()).Message;
            }
            // Lock, dismount and eject run in this order, and the first one that fails ends the
            // loop with its Win32 error text, so no later step runs.
            foreach (uint code in new[] { FSCTL_LOCK_VOLUME, FSCTL_DISMOUNT_VOLUME, IOCTL_STORAGE_EJECT_MEDIA })
            {
                if (!PortableDrives.DeviceIoControl(handle, code, null, 0, null, 0, out _, IntPtr.Zero))
                {
                    return new Win32Exception(Marshal.GetLastWin32Error()).Message;
                }
            }
            return null;
        }
    }
}
