/*
 * Lists the fourteen built-in saved views as implicitly numbered members, All at 0 through Cleanup
 * at 13, so the numbers follow the declaration order that fixes the chips.
 */
namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
    /// <summary>
    /// Built-in saved views: precise, named entry points into the app list
    /// that remain overridable - changing any filter or the sort afterwards
    /// simply leaves the matching chip and the user proceeds normally.
    /// This is the static base; studio-authored packs add further presets.
    /// The enum order fixes the chip order; <see cref="All"/> also serves as
    /// the label/ordering key for pack-added presets.
    /// </summary>
    public enum SmartView
    {
        /// <summary>Every application - base filters only.</summary>
        All,
        /// <summary>
        /// These four follow All directly and so lead the chips; moving any member renumbers
        /// everything after it, which also shifts any numeric value stored or compared elsewhere.
        /// </summary>
        UpdatesAvailable,
        RecommendedRemoval,
        RecentlyInstalled,
        NewlyDiscovered,
        /// <summary>Shown apps hidden from the main listing by the user - restore them from here</summary>
        Hidden,
        /// <summary>Left behind on disk but no longer installed - shown in place of discontinued ("Unavailable")</summary>
        Orphaned,
        /// <summary>Apps with a specific defect pattern (e.g. declared but mis-registered); offers a targeted repair instead of removal</summary>
        Defect,
        /// <summary>System applications</summary>
        System,
        /// <summary>Framework applications</summary>
        Framework,
        /// <summary>Extensions</summary>
        Extension,
        /// <summary>Desktop applications</summary>
        Desktop,
        /// <summary>Windows apps</summary>
        Windows,
        /// <summary>Cleanup candidates</summary>
        Cleanup
    }
}
