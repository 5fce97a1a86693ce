/*
 * Owns one block of unmanaged memory, allocated by the caller with the given method, and frees it
 * the same way on Dispose. It converts to the raw pointer for the native call.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.AppBuster.WinApp.Promotion.Authenticate;

internal sealed class UnmanagedPointer : IDisposable
{
    private nint _Pointer;
    private readonly AllocMethod _Method;

    public UnmanagedPointer(nint pointer, AllocMethod method)
    {
        _Pointer = pointer;
        _Method = method;
    }

    public static explicit operator nint(UnmanagedPointer pointer) => pointer._Pointer;

    public void Dispose()
    {
        if (_Pointer == IntPtr.Zero)
            return;
        if (_Method == AllocMethod.HGlobal)
            Marshal.FreeHGlobal(_Pointer);
        else
            Marshal.FreeCoTaskMem(_Pointer);
        _Pointer = IntPtr.Zero;
    }
}
