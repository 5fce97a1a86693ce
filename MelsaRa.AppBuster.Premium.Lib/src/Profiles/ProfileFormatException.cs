/*
 * Thrown by ConfigurationProfileSerializer.Load when a file is no usable profile; Error says why
 * and Message gives the details (file size, field name, numbers).
 */
using System;

namespace MelsaRa.AppBuster.Premium.Lib.Profiles;

/// <summary>A profile file that cannot be used.</summary>
public sealed class ProfileFormatException : Exception
{
    public ProfileFormatException(ProfileError error, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Error = error;
    }

    public ProfileError Error { get; }
}
