/*
 * Defines how the encrypted licence key is loaded and saved, and which states a licence can be in.
 * ILicenseStore is a load and save pair for one encrypted string. LicenseState separates the
 * states that lift the usage restrictions, Licensed and LicensedByBuild, from those that keep
 * them.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Licensing
{
    /// <summary>Where the license store keeps the encrypted key.</summary>
    public interface ILicenseStore
    {
        string Load();
        void Save(string encryptedLicense);
    }

    /// <summary>How the license was obtained. Used to decide whether the usage restrictions
    /// apply: a license and a purchased key lift them, a trial does not.</summary>
    public enum LicenseState
    {
        /// <summary>No license keys are built into this instance.</summary>
        NotConfigured,

        /// <summary>No license present; usage restrictions apply.</summary>
        Unlicensed,

        /// <summary>A valid trial is present; usage restrictions apply.</summary>
        Trial,

        /// <summary>The trial has expired without being extended.</summary>
        TrialExpired,

        /// <summary>A valid license (key or license file) is present.</summary>
        Licensed,

        /// <summary>A valid license comes with the build.</summary>
        LicensedByBuild
    }
}
