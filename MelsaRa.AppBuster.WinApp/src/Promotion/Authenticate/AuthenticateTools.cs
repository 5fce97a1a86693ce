/*
 * Checks a file's Authenticode signature through WinVerifyTrust with the generic verify action,
 * counting only a zero status as passing. The action GUID and a WINTRUST_DATA built around a
 * WINTRUST_FILE_INFO for the path are copied into unmanaged memory, and their pointers go to the
 * native call. The using declarations release the buffers and the file info when the method
 * returns.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.AppBuster.WinApp.Promotion.Authenticate;

internal static class AuthenticateTools
{
    public static bool IsTrusted(string fileName)
    {
        return WinVerifyTrust(fileName) == 0;
    }

    private static uint WinVerifyTrust(string fileName)
    {
        var WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
        var result = (uint)0;

        using var wintrustFileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty);
        using var data = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal);
        using var unmanagedPointer = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal);

        var wintrustData = new WINTRUST_DATA(wintrustFileInfo);
        nint guidPtr = (nint)data;
        nint wvtDataPtr = (nint)unmanagedPointer;

        Marshal.StructureToPtr(WINTRUST_ACTION_GENERIC_VERIFY_V2, guidPtr, true);
        Marshal.StructureToPtr(wintrustData, wvtDataPtr, true);

        result = NativeMethods.WinVerifyTrust(IntPtr.Zero, guidPtr, wvtDataPtr);
        return result;
    }
}
