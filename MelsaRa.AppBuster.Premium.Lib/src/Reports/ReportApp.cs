using MelsaRa.AppBuster.Sbom;

namespace MelsaRa.AppBuster.Premium.Lib.Reports;

/// <summary>
/// One inventory row as the report sees it. <see cref="UpdateVersion"/> is the newer version an update
/// offers, or null when none is known.
/// </summary>
public sealed record ReportApp(InventoryItem Item, string UpdateVersion);
