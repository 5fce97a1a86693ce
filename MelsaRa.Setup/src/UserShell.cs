/*
 * Starts programs, folders and links for SetupController, and tells whether setup runs elevated and
 * whether a shell of the signed-in user is there to start things in. When setup runs elevated and
 * that shell is there, the shell starts them (through its desktop's ShellExecute), so they run with
 * the user's own rights and not elevated. A failure is only logged.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MelsaRa.Setup
{
    internal static class UserShell
    {
        public static bool IsElevated => new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);

        public static bool CanStartAsUser => Process.GetProcessesByName("explorer").Length > 0;

        public static void Start(string file, string workingDirectory, bool shellExecute, Action<string> log)
        {
            Start(file, null, workingDirectory, shellExecute, log);
        }

        public static void Start(string file, string arguments, string workingDirectory, bool shellExecute, Action<string> log)
        {
            try
            {
                if (IsElevated && CanStartAsUser)
                {
                    StartInUserShell(file, arguments, workingDirectory);
                    return;
                }

                Process.Start(new ProcessStartInfo(file, arguments ?? "") { WorkingDirectory = workingDirectory ?? "", UseShellExecute = shellExecute })?.Dispose();
            }
            catch (Exception e)
            {
                log($"Could not start {file}: {e.Message}");
            }
        }

        private const int CSIDL_DESKTOP = 0;
        private const int SWC_DESKTOP = 8;
        private const int SWFO_NEEDDISPATCH = 1;
        private const uint SVGIO_BACKGROUND = 0;
        private const int SW_SHOWNORMAL = 1;
        private static readonly Guid SID_STopLevelBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
        private static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");

        /// <summary>
        /// The desktop window of Explorer gives its view's folder object, whose Application is the
        /// shell's IShellDispatch2; its ShellExecute runs in Explorer's process and under its token.
        /// </summary>
        private static void StartInUserShell(string file, string arguments, string workingDirectory)
        {
            object location = CSIDL_DESKTOP;
            object root = null;
            var windows = (IShellWindows)new ShellWindows();
            object desktop = windows.FindWindowSW(ref location, ref root, SWC_DESKTOP, out int window, SWFO_NEEDDISPATCH);
            Guid service = SID_STopLevelBrowser;
            Guid browserId = typeof(IShellBrowser).GUID;
            var browser = (IShellBrowser)((IServiceProviderNative)desktop).QueryService(ref service, ref browserId);
            Guid dispatchId = IID_IDispatch;
            object folderView = browser.QueryActiveShellView().GetItemObject(SVGIO_BACKGROUND, ref dispatchId);
            object shell = folderView.GetType().InvokeMember("Application", BindingFlags.GetProperty, null, folderView, null);
            shell.GetType().InvokeMember("ShellExecute", BindingFlags.InvokeMethod, null, shell,
                new object[] { file, arguments ?? "", workingDirectory ?? "", "", SW_SHOWNORMAL });
        }

        [ComImport]
        [Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")]
        private class ShellWindows
        {
        }

        /// <summary>
        /// Members are called by slot position, so the order is the native one; only FindWindowSW
        /// is called, the members before it hold its place.
        /// </summary>
        [ComImport]
        [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
        [InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IShellWindows
        {
            void get_Count();
            void Item();
            void _NewEnum();
            void Register();
            void RegisterPending();
            void Revoke();
            void OnNavigate();
            void OnActivated();
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW(ref object location, ref object root, int windowClass, out int window, int options);
        }

        [ComImport]
        [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IServiceProviderNative
        {
            [return: MarshalAs(UnmanagedType.IUnknown)]
            object QueryService(ref Guid service, ref Guid riid);
        }

        /// <summary>
        /// Native slot order as in IShellWindows; only QueryActiveShellView is called.
        /// </summary>
        [ComImport]
        [Guid("000214E2-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellBrowser
        {
            void GetWindow();
            void ContextSensitiveHelp();
            void InsertMenusSB();
            void SetMenuSB();
            void RemoveMenusSB();
            void SetStatusTextSB();
            void EnableModelessSB();
            void TranslateAcceleratorSB();
            void BrowseObject();
            void GetViewStateStream();
            void GetControlWindow();
            void SendControlMsg();
            IShellView QueryActiveShellView();
        }

        /// <summary>
        /// Native slot order as in IShellWindows; only GetItemObject is called.
        /// </summary>
        [ComImport]
        [Guid("000214E3-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellView
        {
            void GetWindow();
            void ContextSensitiveHelp();
            void TranslateAccelerator();
            void EnableModeless();
            void UIActivate();
            void Refresh();
            void CreateViewWindow();
            void DestroyViewWindow();
            void GetCurrentInfo();
            void AddPropertySheetPages();
            void SaveViewState();
            void SelectItem();
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object GetItemObject(uint item, ref Guid riid);
        }
    }
}
