/*
 * Collects the shared pieces of a portable-install flow. FolderPicker drives the native folder
 * dialog through COM interop and returns a path or null. Palette writes one fixed set of brush
 * keys into a WPF resource dictionary. Plain data classes hold settings, drives and installations.
 * PortableStep and PortableLicenseOption notify bound views when State or Input changes.
 * PortableLicenseHooks finds a license hook by reflection, and two IOException subclasses carry
 * the failing file name. Palette.Apply only replaces dictionary entries, so it must be called
 * again whenever the system theme or DarkOverride changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Win32;

namespace MelsaRa.Setup;

internal static partial class FolderPicker
{
    // Uses the Common File Dialog folder picker.
    private const uint FOS_PICKFOLDERS = 0x20;
    /// <summary>
    /// Combined with FOS_PICKFOLDERS in Show, this restricts the picker to folders that have a real
    /// file-system path, so the SIGDN_FILESYSPATH display name requested later can be produced.
    /// </summary>
    private const uint FOS_FORCEFILESYSTEM = 0x40;
    /// <summary>
    /// Display-name form passed to IShellItem.GetDisplayName so the result is a plain file-system
    /// path rather than a shell display string.
    /// </summary>
    private const uint SIGDN_FILESYSPATH = 0x80058000;
    /// <summary>
    /// HRESULT that IFileOpenDialog.Show returns when the user dismisses the dialog; Show turns it
    /// into a null result instead of an exception.
    /// </summary>
    private const int ERROR_CANCELLED = unchecked((int)0x800704C7);

    /// The shell's file dialog coclass; cast to IFileOpenDialog.
    [ComImport]
    [Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    private class FileOpenDialog
    {
    }

    /// <summary>
    /// Members of an IUnknown-based COM import are called by slot position, so this declaration
    /// order must match the native vtable. Reordering, removing or inserting a member would make
    /// calls land on the wrong native method, even for members that are never called here.
    /// </summary>
    [ComImport]
    [Guid("d57c7288-d4ad-4768-be02-9d969532d960")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// PreserveSig keeps the raw HRESULT so cancellation can be told apart from a real failure.
        /// Every other member here throws a COMException on a failing HRESULT instead.
        /// </summary>
        [PreserveSig]
        int Show(IntPtr parent);
        void SetFileTypes(uint count, IntPtr filterSpec);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int alignment);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int hr);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr filter);
        void GetResults(out IntPtr items);
        void GetSelectedItems(out IntPtr items);
    }

    /// <summary>
    /// As with the dialog interface, member order here is the native slot order; only
    /// GetDisplayName is called.
    /// </summary>
    [ComImport]
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid riid, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint form, out IntPtr name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    /// <summary>
    /// Creates a shell item for the starting folder. Show checks for a zero HRESULT and simply
    /// skips setting the folder on any other result.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path,
        IntPtr bindContext,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        out IShellItem item);

    /// <summary>
    /// Returns the chosen folder path, or null when the user cancels. Any other dialog failure is
    /// rethrown as an exception. The start folder is the nearest existing ancestor of
    /// initialFolder, and the current options are read first and then OR-ed so the dialog's own
    /// defaults are kept.
    /// </summary>
    public static string Show(IntPtr owner, string title, string initialFolder)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            dialog.GetOptions(out uint options);
            dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM);
            dialog.SetTitle(title);
            // A path that no longer exists would not open as a shell item, so the dialog starts at
            // its closest existing parent; if none exists, the dialog's own default location is
            // used.
            var start = NearestExistingFolder(initialFolder);
            if (start != null &&
                SHCreateItemFromParsingName(start, IntPtr.Zero, typeof(IShellItem).GUID, out var startItem) == 0)
            {
                dialog.SetFolder(startItem);
            }

            var hr = dialog.Show(owner);
            if (hr == ERROR_CANCELLED)
            {
                return null;
            }

            // Reached only for results other than cancel; a success code passes through, and a
            // failure code throws here before GetResult is called.
            Marshal.ThrowExceptionForHR(hr);
            dialog.GetResult(out var item);
            // The native string is allocated with the COM task allocator, so the copy into a
            // managed string must be followed by FreeCoTaskMem, even if the copy throws.
            item.GetDisplayName(SIGDN_FILESYSPATH, out var namePtr);
            try
            {
                return Marshal.PtrToStringUni(namePtr);
            }
            finally
            {
                Marshal.FreeCoTaskMem(namePtr);
            }
        }
        finally
        {
            // Releases the dialog on every path out of the method, including cancel and thrown
            // failures.
            Marshal.ReleaseComObject(dialog);
        }
    }

    // Walk up to the closest folder that still exists.
    private static string NearestExistingFolder(string path)
    {
        // Returns null for null or empty input, or when no ancestor exists.
        try
        {
            // For example, with "D:\Apps\New\Sub" where only "D:\Apps" exists, the loop trims to
            // "D:\Apps\New" and then to "D:\Apps" and stops there. For a missing drive such as
            // "Z:\x", it reaches "Z:\", GetDirectoryName then returns null, and the loop ends with
            // null.
            while (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
            {
                path = Path.GetDirectoryName(path);
            }

            return string.IsNullOrEmpty(path) ? null : path;
        }
        // Malformed paths that Path rejects.
        catch (ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>
/// Follows the Windows light/dark theme and fills the shared brushes.
/// </summary>
public static class Palette
{
    /// <summary>
    /// Set only on the light/dark path. On the high-contrast path it keeps whatever value it had
    /// before.
    /// </summary>
    public static bool IsDark { get; private set; }

    /// <summary>
    /// Null follows the system setting. True or false forces dark or light, and it also bypasses
    /// high-contrast mode.
    /// </summary>
    public static bool? DarkOverride { get; set; }

    /// <summary>
    /// Writes every themed brush key into resources, replacing existing entries. All three palettes
    /// set the same keys, so switching themes overwrites every key; a key written by only one
    /// palette would keep the previous theme's brush after a switch.
    /// </summary>
    public static void Apply(ResourceDictionary resources)
    {
        // Windows high-contrast mode outranks the theme registry value
        // unless an override is set.
        if (SystemParameters.HighContrast && !DarkOverride.HasValue)
        {
            ApplyHighContrast(resources);
            return;
        }

        // The override wins when present; otherwise the per-user registry setting decides.
        IsDark = DarkOverride ?? AppsUseDarkTheme();
        if (IsDark)
        {
            ApplyDark(resources);
        }
        else
        {
            ApplyLight(resources);
        }
    }

    private static void ApplyLight(ResourceDictionary r)
    {
        Set(r, "WindowBackground", "#FFFFFF");
        Set(r, "CommandBarBackground", "#F3F3F3");
        Set(r, "Divider", "#E5E5E5");
        Set(r, "TextPrimary", "#1B1B1B");
        Set(r, "TextSecondary", "#5D5D5D");
        Set(r, "Accent", "#0078D4");
        Set(r, "AccentHover", "#106EBE");
        Set(r, "AccentPressed", "#005A9E");
        Set(r, "AccentText", "#FFFFFF");
        Set(r, "AccentDisabled", "#C5C5C5");
        Set(r, "AccentDisabledText", "#FFFFFF");
        Set(r, "ControlBackground", "#FFFFFF");
        Set(r, "ControlBackgroundHover", "#F6F6F6");
        Set(r, "ControlBackgroundPressed", "#EDEDED");
        Set(r, "ControlBorder", "#D1D1D1");
        Set(r, "ControlText", "#1B1B1B");
        Set(r, "DisabledText", "#A0A0A0");
        Set(r, "CheckBorder", "#8A8A8A");
        Set(r, "CardBackground", "#FAFAFA");
        Set(r, "CardHover", "#F3F3F3");
        Set(r, "CardPressed", "#EDEDED");
        Set(r, "CardBorder", "#E5E5E5");
        Set(r, "LicenseBackground", "#FAFAFA");
        Set(r, "LicenseText", "#1B1B1B");
        Set(r, "ProgressTrack", "#D6D6D6");
        Set(r, "Success", "#0F7B0F");
        Set(r, "Error", "#C42B1C");
        Set(r, "Warning", "#9D5D00");
        Set(r, "BadgeGlyph", "#FFFFFF");
        Set(r, "CaptionHover", "#E9E9E9");
        Set(r, "CaptionCloseHover", "#C42B1C");
        Set(r, "CaptionCloseHoverText", "#FFFFFF");
        Set(r, "Scrim", "#4D000000");
        Set(r, "LinkText", "#005FB8");
        Set(r, "FocusStroke", "#1B1B1B");
        Set(r, "ScrollThumb", "#8A8A8A");
        Set(r, "SelectedBackground", "#EAF3FC");
    }

    private static void ApplyDark(ResourceDictionary r)
    {
        Set(r, "WindowBackground", "#202020");
        Set(r, "CommandBarBackground", "#1A1A1A");
        Set(r, "Divider", "#333333");
        Set(r, "TextPrimary", "#FFFFFF");
        Set(r, "TextSecondary", "#C5C5C5");
        Set(r, "Accent", "#0078D4");
        Set(r, "AccentHover", "#1890FF");
        Set(r, "AccentPressed", "#004578");
        Set(r, "AccentText", "#FFFFFF");
        Set(r, "AccentDisabled", "#3A3A3A");
        Set(r, "AccentDisabledText", "#8A8A8A");
        Set(r, "ControlBackground", "#2D2D2D");
        Set(r, "ControlBackgroundHover", "#353535");
        Set(r, "ControlBackgroundPressed", "#272727");
        Set(r, "ControlBorder", "#454545");
        Set(r, "ControlText", "#FFFFFF");
        Set(r, "DisabledText", "#6E6E6E");
        Set(r, "CheckBorder", "#A0A0A0");
        Set(r, "CardBackground", "#2B2B2B");
        Set(r, "CardHover", "#323232");
        Set(r, "CardPressed", "#272727");
        Set(r, "CardBorder", "#3A3A3A");
        Set(r, "LicenseBackground", "#2B2B2B");
        Set(r, "LicenseText", "#E6E6E6");
        Set(r, "ProgressTrack", "#4A4A4A");
        Set(r, "Success", "#6CCB5F");
        Set(r, "Error", "#FF99A4");
        Set(r, "Warning", "#FCE100");
        Set(r, "BadgeGlyph", "#1B1B1B");
        Set(r, "CaptionHover", "#2D2D2D");
        Set(r, "CaptionCloseHover", "#C42B1C");
        Set(r, "CaptionCloseHoverText", "#FFFFFF");
        Set(r, "Scrim", "#80000000");
        Set(r, "LinkText", "#60CDFF");
        Set(r, "FocusStroke", "#FFFFFF");
        Set(r, "ScrollThumb", "#9A9A9A");
        Set(r, "SelectedBackground", "#26364A");
    }

    private static void ApplyHighContrast(ResourceDictionary r)
    {
        // Forced-colors palette: surfaces, text, and controls divide
        // between the system window and button colors, accents sit on
        // the system highlight, and state colors fall back to text color.
        Set(r, "WindowBackground", SystemColors.WindowBrush);
        Set(r, "CommandBarBackground", SystemColors.WindowBrush);
        Set(r, "Divider", SystemColors.WindowTextBrush);
        Set(r, "TextPrimary", SystemColors.WindowTextBrush);
        Set(r, "TextSecondary", SystemColors.WindowTextBrush);
        Set(r, "Accent", SystemColors.HighlightBrush);
        Set(r, "AccentHover", SystemColors.HighlightBrush);
        Set(r, "AccentPressed", SystemColors.HighlightBrush);
        Set(r, "AccentText", SystemColors.HighlightTextBrush);
        Set(r, "AccentDisabled", SystemColors.WindowBrush);
        Set(r, "AccentDisabledText", SystemColors.GrayTextBrush);
        Set(r, "ControlBackground", SystemColors.ControlBrush);
        Set(r, "ControlBackgroundHover", SystemColors.HighlightBrush);
        Set(r, "ControlBackgroundPressed", SystemColors.HighlightBrush);
        Set(r, "ControlBorder", SystemColors.ControlTextBrush);
        Set(r, "ControlText", SystemColors.ControlTextBrush);
        Set(r, "DisabledText", SystemColors.GrayTextBrush);
        Set(r, "CheckBorder", SystemColors.WindowTextBrush);
        Set(r, "CardBackground", SystemColors.WindowBrush);
        Set(r, "CardHover", SystemColors.HighlightBrush);
        Set(r, "CardPressed", SystemColors.HighlightBrush);
        Set(r, "CardBorder", SystemColors.WindowTextBrush);
        Set(r, "LicenseBackground", SystemColors.WindowBrush);
        Set(r, "LicenseText", SystemColors.WindowTextBrush);
        Set(r, "ProgressTrack", SystemColors.WindowTextBrush);
        Set(r, "Success", SystemColors.WindowTextBrush);
        Set(r, "Error", SystemColors.WindowTextBrush);
        Set(r, "Warning", SystemColors.WindowTextBrush);
        Set(r, "BadgeGlyph", SystemColors.WindowBrush);
        Set(r, "CaptionHover", SystemColors.HighlightBrush);
        Set(r, "CaptionCloseHover", SystemColors.HighlightBrush);
        Set(r, "CaptionCloseHoverText", SystemColors.HighlightTextBrush);
        Set(r, "Scrim", SystemColors.WindowBrush);
        Set(r, "LinkText", SystemColors.HotTrackBrush);
        Set(r, "FocusStroke", SystemColors.WindowTextBrush);
        Set(r, "ScrollThumb", SystemColors.WindowTextBrush);
        Set(r, "SelectedBackground", SystemColors.WindowBrush);
    }

    /// <summary>
    /// Parses a "#RRGGBB" or "#AARRGGBB" string; an unparsable string throws from the converter.
    /// Freezing makes the brush immutable, so one instance can be shared by every template and read
    /// from any thread.
    /// </summary>
    private static void Set(ResourceDictionary r, string key, string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        r[key] = brush;
    }

    // Brush keys map Windows system brushes straight into the shared
    // dictionary, so the same templates follow the forced-colors theme.
    private static void Set(ResourceDictionary r, string key, Brush brush)
    {
        r[key] = brush;
    }

    /// <summary>
    /// True only when AppsUseLightTheme exists as a DWORD equal to 0. A missing key, a missing or
    /// non-integer value, or any registry exception falls back to light.
    /// </summary>
    private static bool AppsUseDarkTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Settings for a portable installation onto a drive.
/// </summary>
public sealed class PortableSettings
{
    /// <summary>Folder created directly under the drive root.</summary>
    public string FolderName { get; set; }

    /// <summary>Product base name.</summary>
    public string BaseName { get; set; }

    /// <summary>
    /// File names relative to SourceFolder; ComputeRequiredBytes reads the size of each one.
    /// </summary>
    public string LaunchExecutable { get; set; }
    public IList<string> Files { get; set; } = Array.Empty<string>();
    public string Architecture { get; set; } = "x64";
    public IList<string> LegacyFiles { get; set; } = Array.Empty<string>();
    public IList<string> LegacyFolders { get; set; } = Array.Empty<string>();
    /// <summary>Folder the payload files are read from.</summary>
    public string SourceFolder { get; set; }
    public long RequiredBytes { get; set; }

    /// <summary>
    /// For example, a BaseName of "App" gives "App.portable".
    /// </summary>
    public string MarkerFileName => BaseName + ".portable";

    /// <summary>
    /// For example, root "D:\" and FolderName "App" give "D:\App".
    /// </summary>
    public string TargetFolder(string driveRoot) => Path.Combine(driveRoot, FolderName);

    /// <summary>Payload size plus a fixed and a per-file margin.</summary>
    public void ComputeRequiredBytes()
    {
        // SourceFolder and Files must be set before this runs, and every listed file must exist,
        // because FileInfo.Length throws for a missing file. For example, two files of 3,000,000
        // and 500,000 bytes give 3,500,000 + 1,048,576 + 2 × 65,536 = 4,679,648 bytes. An empty
        // Files list still gives the 1 MiB fixed margin.
        long payload = 0;
        foreach (var file in Files)
        {
            payload += new FileInfo(Path.Combine(SourceFolder, file)).Length;
        }

        RequiredBytes = payload
                      + 1024 * 1024
                      + Files.Count * 64 * 1024;
    }
}

/// <summary>A product installation found on a drive.</summary>
public sealed class PortableInstallation
{
    /// <summary>Folder name under the drive root.</summary>
    public string Folder { get; set; }
    public string Version { get; set; }

    public bool IsLegacy { get; set; }
}

/// <summary>One drive found on the computer.</summary>
public sealed class PortableDrive
{
    /// <summary>
    /// Root is expected in the "D:\" form; Letter takes its first two characters, "D:".
    /// </summary>
    public string Root { get; set; }          // "D:\"
    /// <summary>
    /// Null when Root is null; a Root shorter than two characters throws here.
    /// </summary>
    public string Letter => Root?.Substring(0, 2);
    public string Label { get; set; }         // Volume label as given
    public PortableDriveKind Kind { get; set; }
    public bool IsExternal { get; set; }
    public string FileSystem { get; set; }
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
    public PortableDriveState State { get; set; }
    /// <summary>
    /// An installation already found on this drive, if any; otherwise null.
    /// </summary>
    public PortableInstallation Existing { get; set; }

    // Picker presentation text.
    public string Title { get; set; }
    public string Detail { get; set; }
    public bool IsUsable { get; set; }

    public bool DetailIsExisting { get; set; }
    public double UsedPercent { get; set; }
    public string TotalText { get; set; }

    /// <summary>Screen-reader text for the list row.</summary>
    public string AccessibleName => Title + ", " + Detail;
}

/// <summary>One row of the portable progress checklist.</summary>
public sealed class PortableStep : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field, so the setter can compare and raise PropertyChanged only on a real change.
    /// Setting the same value again stays silent.
    /// </summary>
    private PortableStepState state;

    public PortableStep(string text)
    {
        Text = text;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string Text { get; }

    public PortableStepState State
    {
        get => state;
        set
        {
            if (state != value)
            {
                state = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
            }
        }
    }
}

/// <summary>One numbered line of text.</summary>
public sealed class NumberedText
{
    public NumberedText(int number, string text)
    {
        Number = number;
        Text = text;
    }

    public int Number { get; }
    public string Text { get; }
}

/// <summary>
/// Values passed through one portable install run. The target drive and folder are stored here so
/// later steps can build paths from them, and Log receives progress text.
/// </summary>
public sealed class PortableContext
{
    public string ProductName { get; set; }
    public string Version { get; set; }
    public PortableDrive Drive { get; set; }
    public string TargetFolder { get; set; }

    /// <summary>The Data folder inside the target folder.</summary>
    public string DataFolder => TargetFolder == null
        ? null : Path.Combine(TargetFolder, "Data");

    public Action<string> Log { get; set; }
}

/// <summary>
/// One user-visible license path. NeedsInput adds an inline field;
/// all other options are a single click.
/// </summary>
public sealed class PortableLicenseOption : INotifyPropertyChanged
{
    private string input;

    public event PropertyChangedEventHandler PropertyChanged;

    public string Id { get; set; }

    public string Title { get; set; }

    /// <summary>Muted status text next to the title.</summary>
    public string Description { get; set; }

    public bool NeedsInput { get; set; }

    /// <summary>Field label, e.g. "Activation code".</summary>
    public string InputLabel { get; set; }

    /// <summary>
    /// The setter raises PropertyChanged only when the text actually changes. IsInputValid is
    /// computed on each read and raises no notification of its own.
    /// </summary>
    public string Input
    {
        get => input;
        set
        {
            if (input != value)
            {
                input = value;
                OnPropertyChanged(nameof(Input));
            }
        }
    }

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Input check for the option. Null means any non-blank input is valid.
    /// </summary>
    public Func<string, bool> ValidateInput { get; set; }

    /// <summary>
    /// Options without NeedsInput always count as valid. Otherwise a supplied ValidateInput
    /// decides; without one, any non-blank text passes. For example, "  " fails and "ABC" passes.
    /// </summary>
    public bool IsInputValid
    {
        get
        {
            if (!NeedsInput)
            {
                return true;
            }

            return ValidateInput?.Invoke(Input) ?? !string.IsNullOrWhiteSpace(Input);
        }
    }

    /// <summary>Helper sentence below the field.</summary>
    public string Hint { get; set; }

    public string StepText { get; set; }

    public string DoneText { get; set; }

    /// <summary>
    /// For example, a Description of "Active" gives " · Active"; an empty or null Description gives
    /// null, so nothing is appended.
    /// </summary>
    public string DescriptionSuffix => string.IsNullOrEmpty(Description)
        ? null : " · " + Description;

    /// <summary>
    /// Title plus description as one spoken sentence.
    /// </summary>
    public string AccessibleName => string.IsNullOrEmpty(Description)
        ? Title : Title + ", " + Description;

    /// <summary>
    /// CallerMemberName fills in the calling member's name when none is given; Input passes its
    /// name explicitly.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// Finds an IPortableLicenseHook implementation in this assembly and
/// supplies the default license options when there is none.
/// </summary>
public static class PortableLicenseHooks
{
    /// <summary>
    /// Scans this assembly for a concrete class that implements IPortableLicenseHook and has a
    /// public parameterless constructor, then creates it. It returns null when there is no such
    /// class or when construction throws; construction failures are logged through log when one is
    /// given. If several classes qualify, the first one GetTypes returns is taken.
    /// </summary>
    public static IPortableLicenseHook Find(Action<string> log)
    {
        Type[] types;
        try
        {
            types = typeof(PortableLicenseHooks).Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types cannot load, GetTypes throws; the exception still lists the types
            // that did load, with null slots for the failures, so the search continues over the
            // loaded ones.
            types = ex.Types.Where(t => t != null).ToArray();
        }

        var hookType = types.FirstOrDefault(t =>
            typeof(IPortableLicenseHook).IsAssignableFrom(t) &&
            t.IsClass &&
            !t.IsAbstract &&
            t.GetConstructor(Type.EmptyTypes) != null);
        if (hookType == null)
        {
            return null;
        }

        try
        {
            log?.Invoke("Portable license hook: " + hookType.FullName);
            return (IPortableLicenseHook)Activator.CreateInstance(hookType);
        }
        catch (Exception ex)
        {
            log?.Invoke("Portable license hook " + hookType.FullName + " failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns a single option with the id "none". It needs no input, so its IsInputValid is always
    /// true.
    /// </summary>
    public static IList<PortableLicenseOption> Default()
    {
        return new[]
        {
            new PortableLicenseOption
            {
                Id = "none",
                Title = Loc.Get("PortableLicenseNone"),
                Hint = Loc.Get("PortableLicenseNoneHint"),
            },
        };
    }
}

/// <summary>
/// Carries the path of a file whose SHA-256 check failed, with a fixed message prefix and a fixed
/// HResult.
/// </summary>
internal sealed class PortableVerifyException : System.IO.IOException
{
    public PortableVerifyException(string file)
        : base("SHA-256 mismatch: " + file, unchecked((int)0x80070017))
    {
        File = file;
    }

    public string File { get; }
}

/// <summary>
/// Wraps an existing exception for a file that is in use, keeping the inner message and copying its
/// HResult. Callers that test HResult therefore see the original code, with the file path added.
/// </summary>
internal sealed class PortableInUseException : System.IO.IOException
{
    public PortableInUseException(string file, System.Exception inner)
        : base(inner.Message, inner)
    {
        File = file;
        HResult = inner.HResult;
    }

    public string File { get; }
}
