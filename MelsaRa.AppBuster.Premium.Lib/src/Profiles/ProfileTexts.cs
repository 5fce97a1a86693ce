/*
 * Short user-facing sentences for the reasons a profile cannot be used; the loader's own message
 * follows them with the details.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>Texts for profile errors.</summary>
public static class ProfileTexts
{
    public static string ErrorText(ProfileError error) => error switch
    {
        ProfileError.Unreadable => "The file could not be read.",
        ProfileError.Empty => "The file is empty.",
        ProfileError.InvalidJson => "The file is not a valid profile.",
        ProfileError.UnsupportedVersion => "The profile was written by a newer or unknown version.",
        ProfileError.InvalidEntry => "The profile contains an invalid entry.",
        _ => error.ToString()
    };
}
