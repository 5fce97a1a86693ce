/*
 * Decides from the parsed command line which of the program's ways of running a start takes. The
 * order is the order of precedence: a bad command line ends the start before anything runs, the
 * elevated broker and the setup cleanups are helper processes that never open a window, and the
 * unattended commands run without one.
 */
using MelsaRa.AppBuster.WinApp.Configuration;

namespace MelsaRa.AppBuster.WinApp.Support;

/// <summary>The ways a start can run.</summary>
public enum StartPath
{
    InvalidArguments,
    ElevatedBroker,
    SetupCleanup,
    ExportLanguage,
    Apply,
    Unattended,
    Tray,
    Window
}

/// <summary>Picks the <see cref="StartPath"/> of a start.</summary>
public static class AppStart
{
    /// <param name="parsed">The result of <see cref="StartParameters.Parse"/>.</param>
    public static StartPath Choose(StartParameters parameters, bool parsed)
    {
        if (!parsed) return StartPath.InvalidArguments;
        if (parameters.IsElevatedBroker) return StartPath.ElevatedBroker;
        if (parameters.SetupCleanup != null) return StartPath.SetupCleanup;
        if (parameters.ExportLanguage) return StartPath.ExportLanguage;
        if (parameters.ApplyFile != null) return StartPath.Apply;
        if (parameters.Command != null) return StartPath.Unattended;
        if (parameters.Tray) return StartPath.Tray;
        return StartPath.Window;
    }

    /// <summary>
    /// A start for the window hands its request (None: only to come forward) to the window already
    /// running and ends then; /force opens a further window. True when the start was handed over.
    /// </summary>
    /// <param name="handOver">Passes the request to the running window; false when none listens.</param>
    public static bool HandsOver(StartParameters parameters, Func<StartRequest, bool> handOver)
        => !parameters.StartForced && handOver(parameters.ForwardedRequest);
}
