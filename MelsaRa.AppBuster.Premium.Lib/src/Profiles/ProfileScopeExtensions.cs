/*
 * Turns a profile scope into the engine's removal type.
 */
using MelsaRa.AppBuster.LibEngine.App;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

public static class ProfileScopeExtensions
{
    /// <summary>CurrentUser removes for this user, AllUsers for every user, Machine also deprovisions.</summary>
    public static AppPackage.RemovalType ToRemovalType(this ProfileScope scope) => scope switch
    {
        ProfileScope.CurrentUser => AppPackage.RemovalType.ForCurrentUser,
        ProfileScope.Machine => AppPackage.RemovalType.AllForCurrentMachine,
        _ => AppPackage.RemovalType.ForAllUsers
    };
}
