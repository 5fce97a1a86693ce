/*
 * Reads and writes configuration profiles as JSON (System.Text.Json, camelCase names, enums as
 * names, null values left out). Load rejects a file that is too large, blank, no JSON, of another
 * format version or with an entry that identifies no app, each with a ProfileFormatException.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>Profile files on disk.</summary>
public static class ConfigurationProfileSerializer
{
    /// <summary>Larger files are refused before they are read.</summary>
    public const long MaxFileSize = 4 * 1024 * 1024;

    /// <summary>
    /// Load and Save share these options, so a saved file reads back the same way: camelCase names
    /// matched without regard to case, enums written as names, comments and trailing commas allowed
    /// when reading, and null values left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <exception cref="ProfileFormatException">The file is no usable profile.</exception>
    public static ConfigurationProfile Load(string path)
    {
        string json;
        try
        {
            // The size is checked before reading. A missing file makes FileInfo.Length throw
            // FileNotFoundException, which is an IOException, so the catch below reports it as
            // Unreadable.
            var length = new FileInfo(path).Length;
            // For example, a 5,000,000-byte file exceeds the 4,194,304-byte limit and is refused.
            if (length > MaxFileSize)
            {
                throw new ProfileFormatException(ProfileError.Unreadable,
                    $"The file has {length:N0} bytes; a profile may have at most {MaxFileSize:N0}.");
            }
            json = File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ProfileFormatException(ProfileError.Unreadable, e.Message, e);
        }

        // A file that holds only whitespace also counts as empty.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ProfileFormatException(ProfileError.Empty, "The file contains no data.");
        }

        ConfigurationProfile? profile;
        try
        {
            // Deserialize returns null when the file holds just the JSON literal null, which the
            // check below reports as Empty.
            profile = JsonSerializer.Deserialize<ConfigurationProfile>(json, Options);
        }
        catch (JsonException e)
        {
            // JsonException.LineNumber counts from zero, so one is added. When it is null, the
            // message is used alone.
            throw new ProfileFormatException(ProfileError.InvalidJson,
                e.LineNumber is long line ? $"Line {line + 1}: {e.Message}" : e.Message, e);
        }
        if (profile == null)
        {
            throw new ProfileFormatException(ProfileError.Empty, "The file contains no profile.");
        }

        // If formatVersion is missing, the property keeps its default of CurrentFormatVersion, so
        // only an explicit other value is rejected.
        if (profile.FormatVersion != ConfigurationProfile.CurrentFormatVersion)
        {
            throw new ProfileFormatException(ProfileError.UnsupportedVersion,
                $"Format version {profile.FormatVersion}; this version reads format version {ConfigurationProfile.CurrentFormatVersion}.");
        }

        // "apps": null would set the list to null. Replacing it with an empty list lets callers
        // iterate without a null check.
        profile.Apps ??= new();
        for (int i = 0; i < profile.Apps.Count; i++)
        {
            var entry = profile.Apps[i];
            string? problem = entry == null ? "it is empty"
                : entry.Type == ProfileAppType.StoreApp && string.IsNullOrWhiteSpace(entry.FamilyName) ? "a store app needs familyName"
                : entry.Type == ProfileAppType.DesktopProgram && string.IsNullOrWhiteSpace(entry.Name) && string.IsNullOrWhiteSpace(entry.ProductCode) ? "a desktop program needs name or productCode"
                : null;
            if (problem != null)
            {
                // The first invalid entry stops the load. Entry numbers count from one, so index 2
                // is reported as "Entry 3".
                throw new ProfileFormatException(ProfileError.InvalidEntry, $"Entry {i + 1} of apps: {problem}.");
            }
        }
        return profile;
    }

    /// <summary>Writes the profile, replacing an existing file.</summary>
    public static void Save(ConfigurationProfile profile, string path)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Save uses the same options, so null members such as an unset Tweaks are left out of the
        // file.
        File.WriteAllText(path, JsonSerializer.Serialize(profile, Options));
    }
}
