/*
 * Mirrors the native WINTRUST_FILE_INFO layout, naming the file for WinVerifyTrust by path with no
 * open handle. cbStruct carries the marshalled size of the struct. A non-empty subject GUID is
 * copied into unmanaged memory that Dispose frees, while Guid.Empty leaves the pointer zero so
 * Dispose has nothing to release.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.AppBuster.WinApp.Promotion.Authenticate;

internal struct WINTRUST_FILE_INFO : IDisposable
{
    public uint cbStruct;
    [MarshalAs(UnmanagedType.LPTStr)]
    public string pcwszFilePath;
    public nint hFile;
    public nint pgKnownSubject;

    public WINTRUST_FILE_INFO(string fileName, Guid subject)
    {
        cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
        pcwszFilePath = fileName;

        if (subject != Guid.Empty)
        {
            pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
            Marshal.StructureToPtr(subject, pgKnownSubject, true);
        }
        else
        {
            pgKnownSubject = IntPtr.Zero;
        }

        hFile = IntPtr.Zero;
    }

    public void Dispose()
    {
        Dispose(true);
    }

    private void Dispose(bool disposing)
    {
        if (pgKnownSubject != IntPtr.Zero)
        {
            Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
            Marshal.FreeHGlobal(pgKnownSubject);
        }
    }
}
