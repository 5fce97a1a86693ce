/*
 * Registry access for getting, setting and deleting named values (the states a Consumer Features
 * policy reading can end in are ConsumerFeaturesPolicyState in ConsumerFeaturesPolicy.cs).
 */
namespace MelsaRa.AppBuster.Premium.Lib.Tweaks;

/// <summary>
/// Everything needed in place of the Windows registry lives behind this interface.
/// </summary>
public interface IMachineRegistry
{
    /// <summary>
    /// The value is typed as object, so callers must check its type before use.
    /// </summary>
    object GetValue(string keyPath, string name);
    void SetDWord(string keyPath, string name, int value);
    void SetString(string keyPath, string name, string value);
    void DeleteValue(string keyPath, string name);
}
