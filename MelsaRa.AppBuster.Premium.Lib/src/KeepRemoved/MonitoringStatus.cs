/*
 * Builds the status bar text and tooltip for background watching from Enforcement.IsOn,
 * Enforcement.CveWatcherOn and BackgroundRecording.IsOn, taking all wording from the library's
 * resources.
 */
using System.Collections.Generic;
using System.Globalization;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.AppBuster.Premium.Lib.Properties;
using MelsaRa.AppBuster.Premium.Lib.Recording;

namespace MelsaRa.AppBuster.Premium.Lib.KeepRemoved
{
    /// <summary>
    /// What the status bar shows about the background watch — kept here so the wording and the
    /// on/off rule are decided in one place.
    /// </summary>
    public static class MonitoringStatus
    {
        /// <summary>
        /// Status bar text and its tooltip when background monitoring is on: which watching features
        /// are switched on, whether the tray process is running right now and whether it comes back
        /// at sign-in. Null/null when nothing is switched on.
        /// </summary>
        public static (string? Status, string? ToolTip) Describe()
        {
            List<string> jobs = new();
            if (Enforcement.IsOn)
            {
                jobs.Add(Resources.StatusBar_Monitoring_KeepRemoved);
            }
            if (Enforcement.CveWatcherOn)
            {
                jobs.Add(Resources.StatusBar_Monitoring_Cve);
            }
            if (BackgroundRecording.IsOn)
            {
                jobs.Add(Resources.StatusBar_Monitoring_Recording);
            }
            // With no feature switched on, the status bar gets nothing, even if a tray process is
            // still running.
            if (jobs.Count == 0)
            {
                return (null, null);
            }

            CultureInfo culture = CultureInfo.CurrentCulture;
            bool running = Enforcement.IsTrayRunning;
            // The list of jobs appears only while the tray runs; otherwise the off tooltip
            // replaces it.
            string toolTip = running
                ? string.Format(culture, Resources.StatusBar_Monitoring_Jobs, string.Join(", ", jobs))
                : Resources.StatusBar_Monitoring_Off_ToolTip;
            if (!PremiumIntegration.Host.Settings.StartAtSignIn)
            {
                // The note about missing autostart is appended on a new line in both cases.
                toolTip += "\n" + Resources.StatusBar_Monitoring_NoAutostart;
            }
            // The status text depends only on whether the tray is running, not on which jobs are
            // on.
            return (running ? Resources.StatusBar_Monitoring_On : Resources.StatusBar_Monitoring_Off, toolTip);
        }
    }
}
