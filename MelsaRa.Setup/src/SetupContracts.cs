/*
 * The calls the window's model makes into the setup (ISetupHost) and into the portable copy
 * (IPortableHost), the optional licence step of a portable copy (IPortableLicenseHook, found by
 * PortableLicenseHooks), and the small value types the pages and the copier share.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MelsaRa.Setup
{
    // Implemented by SetupController: every button of the installed-version pages ends here.
    public interface ISetupHost
    {
        void Install();

        void Repair();

        void Uninstall();

        void Cancel();

        void Close();

        void Launch();

        void Restart();

        // The chosen folder, or null when the picker is cancelled.
        string PickFolder(string current);

        void OpenLog();

        void OpenLink(string url);
    }

    // Implemented by SetupController: the portable pages' drive list, copy, cancel and result.
    public interface IPortableHost
    {
        void RefreshDrives();

        void CopyPortable(PortableDrive drive, PortableLicenseOption license);

        void CancelPortable();

        void Eject(PortableDrive drive);

        void OpenFolder(string path);
    }

    // Licence step of a portable copy: offers the options of the options page and applies the
    // chosen one to the copy, between the copy and its verification.
    public interface IPortableLicenseHook
    {
        IList<PortableLicenseOption> GetOptions(PortableContext context);

        void Apply(PortableLicenseOption option, PortableContext context, CancellationToken cancel);
    }

    public enum SetupPage
    {
        Loading,
        Start,
        Install,
        Maintenance,
        Uninstall,
        Progress,
        Done,
        Message,
        PortableDrive,
        PortableOptions,
        PortableProgress,
        PortableDone
    }

    public enum SetupMode
    {
        Install,
        Update,
        Repair,
        Uninstall
    }

    public enum Badge
    {
        None,
        Success,
        Warning,
        Error
    }

    public enum NoticeKind
    {
        Warning,
        Info,
        Success
    }

    // The kind of drive as the picker names it (text key "DriveKind" + name).
    public enum PortableDriveKind
    {
        Other,
        Removable,
        UsbStick,
        UsbDisk,
        FireWire,
        SdCard
    }

    public enum PortableDriveState
    {
        Ready,
        Locked,
        Unreadable,
        ReadOnly
    }

    public enum PortableStepState
    {
        Pending,
        Active,
        Done
    }

    // Bytes done out of the total of one step of the portable copy.
    public struct PortableProgress
    {
        public int Step { get; set; }

        public long Done { get; set; }

        public long Total { get; set; }
    }
}
