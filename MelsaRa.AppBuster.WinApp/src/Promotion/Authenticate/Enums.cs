/*
 * Internal enums holding fixed numeric values for native calls; members without explicit values
 * count up from 0, while UiChoice and UnionChoice start at 1.
 */
namespace MelsaRa.AppBuster.WinApp.Promotion.Authenticate
{
    //
    // Summary:
    //     Native enumerations
    enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    }
    enum RevocationCheckFlags
    {
        None,
        WholeChain
    }
    enum StateAction
    {
        Ignore,
        Verify,
        Close,
        AutoCache,
        AutoCacheFlush
    }
    /// <summary>
    /// Each member is a distinct power of two, so values combine with bitwise OR; without a Flags
    /// attribute, combined values print as plain numbers.
    /// </summary>
    enum TrustProviderFlags
    {
        UseIE4Trust = 1,
        NoIE4Chain = 2,
        NoPolicyUsage = 4,
        RevocationCheckNone = 16,
        RevocationCheckEndCert = 32,
        RevocationCheckChain = 64,
        RecovationCheckChainExcludeRoot = 128,
        Safer = 256,
        HashOnly = 512,
        UseDefaultOSVerCheck = 1024,
        LifetimeSigning = 2048
    }
    enum UIContext
    {
        Execute,
        Install
    }
    enum UiChoice
    {
        // All means yes
        All = 1,
        // NoUI means no
        NoUI = 2,
        NoBad = 3,
        NoGood = 4
    }
    enum UnionChoice
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Cert = 5
    }
}
