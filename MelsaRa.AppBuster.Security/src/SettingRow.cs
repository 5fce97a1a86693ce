namespace MelsaRa.AppBuster.Security;

/// <summary>
/// A settings-list style row - a name on the left, its value on the right.
/// </summary>
/// <param name="Label">The row's name, spelled out.</param>
/// <param name="Value">The row's value, already worded.</param>
public sealed record SettingRow(string Label, string Value);
