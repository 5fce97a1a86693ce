/*
 * Declares the WinVerifyTrust entry point of Wintrust.dll, returning its status code unchanged as
 * uint.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.AppBuster.WinApp.Promotion.Authenticate;

internal class NativeMethods
{
    [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
    public static extern uint WinVerifyTrust(nint hWnd, nint pgActionID, nint pWinTrustData);
}
