/*
 * Orders the severity classes most urgent first, so Critical has the lowest value.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Overview
{
    /// <summary>CVSS severity classes, ordered by urgency.</summary>
    public enum OverviewSeverity
    {
        Critical,
        High,
        Medium,
        Low,
        Unrated
    }
}
