/*
 * Mirrors the native WINTRUST_DATA layout for WinVerifyTrust: one file, checked without any user
 * interface, without a revocation check and without keeping state.
 */
using System;
using System.Runtime.InteropServices;

namespace MelsaRa.AppBuster.WinApp.Promotion.Authenticate;

/// <summary>
/// Sequential layout keeps the fields in declaration order, so the struct matches the native layout
/// that WinVerifyTrust reads field by field.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WINTRUST_DATA
{
    public uint cbStruct;
    public nint pPolicyCallbackData;
    public nint pSIPClientData;
    public UiChoice dwUIChoice;
    public RevocationCheckFlags fdwRevocationChecks;
    public UnionChoice dwUnionChoice;
    public nint pFile;
    public StateAction dwStateAction;
    public nint hWVTStateData;
    public nint pwszURLReference;
    public TrustProviderFlags dwProvFlags;
    public UIContext dwUIContext;
    public nint pSignatureSettings;

    public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
    {
        // The size is measured from this managed layout, and WinVerifyTrust reads it from
        // cbStruct.
        cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
        pPolicyCallbackData = IntPtr.Zero;
        pSIPClientData = IntPtr.Zero;
        dwUIChoice = UiChoice.NoUI;
        fdwRevocationChecks = RevocationCheckFlags.None;
        // UnionChoice.File makes pFile the member of the native union that WinVerifyTrust reads.
        dwUnionChoice = UnionChoice.File;
        // The struct never frees this block; releasing it takes FreeHGlobal, which
        // UnmanagedPointer uses for AllocMethod.HGlobal.
        pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
        // False, because the newly allocated block holds no earlier structure to release before
        // the copy.
        Marshal.StructureToPtr(fileInfo, pFile, false);
        dwStateAction = StateAction.Ignore;
        hWVTStateData = IntPtr.Zero;
        pwszURLReference = IntPtr.Zero;
        dwProvFlags = TrustProviderFlags.Safer;
        dwUIContext = UIContext.Execute;
        pSignatureSettings = IntPtr.Zero;
    }
}
