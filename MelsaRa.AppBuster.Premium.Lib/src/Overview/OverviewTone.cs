/*
 * Grades a status card from nothing to do up to an alert; the values rise with urgency, with Ok
 * the lowest.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Overview
{
    /// <summary>The tone of a status card, the headline's color follows it.
    /// <see cref="Alert"/> = something an administrator has to look at (red), <see cref="Warning"/> =
    /// an advisory (yellow), <see cref="Ok"/> = nothing to do.</summary>
    public enum OverviewTone
    {
        Ok,
        Warning,
        Alert,
    }
}
