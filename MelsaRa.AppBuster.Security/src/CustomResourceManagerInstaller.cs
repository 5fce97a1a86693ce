/*
 * Registers this assembly's localized resources with the shared CustomResourceManager when the
 * module is initialized. This happens before other code in the assembly runs, so every later
 * Resources lookup already goes through it.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.AppBuster.Security
{
    /// <summary>
    /// Hooks the shared <see cref="CustomResourceManager"/> into Security's
    /// <see cref="Properties.Resources"/> class via a <c>[ModuleInitializer]</c>.
    /// </summary>
    internal static class CustomResourceManagerInstaller
    {
        /// <summary>Meldet die Ressourcen dieser Assembly beim <see cref="CustomResourceManager"/> an.</summary>
        [ModuleInitializer]
        internal static void Install()
        {
            CustomResourceManager.Install(typeof(CustomResourceManagerInstaller).Assembly);
        }
    }
}
