/*
 * Declares native entry points: a shlwapi import that resolves indirect resource strings, a helper
 * that builds such a string for a PRI file and resource key, and COM interop types for activating
 * packaged apps by app user model ID.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.AppBuster.WinApp
{
    class NativeMethods
    {
        [DllImport("shlwapi.dll", BestFitMapping = false, CharSet = CharSet.Unicode, ExactSpelling = true, ThrowOnUnmappableChar = true)]
        public static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, nint ppvReserved);

        internal static string ExtractStringFromPRIFile(string pathToPRI, string resourceKey)
        {
            // The doubled braces are escapes for literal braces, so path app.pri and key Name give
            // @{app.pri? Name}.
            string source = $"@{{{pathToPRI}? {resourceKey}}}";

            StringBuilder sb = new StringBuilder(1024);

            // The builder's capacity of 1024 characters is passed as the output buffer size, and
            // the builder's text is then returned as the result.
            SHLoadIndirectString(source, sb, sb.Capacity, nint.Zero);

            return sb.ToString();
        }

        #region Farblick 8.2
        /// <summary>
        /// Declared as IUnknown-based, so calls go through the vtable in declaration order;
        /// reordering these three members would call the wrong native slot.
        /// </summary>
        [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IApplicationActivationManager
        {
            // Activates the specified immersive application for the "Launch" contract, passing the provided arguments
            // string into the application.  Callers can obtain the process Id of the application instance fulfilling this contract.
            nint ActivateApplication([In] string appUserModelId, [In] string arguments, [In] ActivateOptions options, out uint processId);
            nint ActivateForFile([In] string appUserModelId, [In] nint itemArray, [In] string verb, out uint processId);
            nint ActivateForProtocol([In] string appUserModelId, [In] nint itemArray, out uint processId);
        }

        /// <summary>
        /// Creating this class with new makes the runtime instantiate the COM object registered
        /// under this CLSID; the InternalCall externs below have no managed body and are dispatched
        /// to that object through IApplicationActivationManager.
        /// </summary>
        [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]//Application Activation Manager
        public class ApplicationActivationManager : IApplicationActivationManager
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            public extern nint ActivateApplication([In] string appUserModelId, [In] string arguments, [In] ActivateOptions options, out uint processId);
            [MethodImpl(MethodImplOptions.InternalCall)]
            public extern nint ActivateForFile([In] string appUserModelId, [In] nint itemArray, [In] string verb, out uint processId);
            [MethodImpl(MethodImplOptions.InternalCall)]
            public extern nint ActivateForProtocol([In] string appUserModelId, [In] nint itemArray, out uint processId);
        }

        /// <summary>
        /// The values are distinct powers of two, so they can be combined with bitwise OR as the
        /// options argument of ActivateApplication; for example, NoErrorUI | NoSplashScreen gives
        /// 6.
        /// </summary>
        public enum ActivateOptions
        {
            None = 0x00000000,  // No flags set
            DesignMode = 0x00000001,  // The application is being activated for design mode, and thus will not be able to 
                                      // to createan immersive window.  Window creation must be done by design tools which
                                      // load the necessary components by communicating with a designer-specified service on
                                      // the site chain established on the activation manager.  The splash screen normally
                                      // shown when an application is activated will also not appear.  Most activations
                                      // will not use this flag.
            NoErrorUI = 0x00000002,  // Do not show an error dialog if the app fails to activate.                                
            NoSplashScreen = 0x00000004,  // Do not show the splash screen when activating the app.
        }
        #endregion
    }
}
