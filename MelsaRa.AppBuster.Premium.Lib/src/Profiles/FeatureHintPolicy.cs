/*
 * The policy value that turns the "new feature" hints off, under the product's policy key
 * (company folder name, then the application's base name) of the machine or the user. The main
 * window and the settings dialog read it; an unattended profile sets the user's value.
 */
using System;
using Microsoft.Win32;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>The administrator's policy that turns the hints off.</summary>
public static class FeatureHintPolicy
{
    private const string PolicyKey = @"SOFTWARE\Policies\" + @"Northwind Labs\AppBuster";

    /// <summary>True when the machine or user policy sets DisableFeatureHints to 1.</summary>
    public static bool IsTurnedOff()
    {
        try
        {
            return IsSet(Registry.LocalMachine) || IsSet(Registry.CurrentUser);
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    private static bool IsSet(RegistryKey root)
    {
        using RegistryKey? key = root.OpenSubKey(PolicyKey);
        return key?.GetValue("DisableFeatureHints") is int value && value == 1;
    }

    /// <summary>Sets the current user's policy value: hints shown (0) or turned off (1).</summary>
    public static void Set(bool show)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey);
        key.SetValue("DisableFeatureHints", show ? 0 : 1, RegistryValueKind.DWord);
    }
}
