// Stand-in for the maker's licence client (MelsaRa.License.ClientLib, SharedLib, RegWizardLib.Logic). The maker's licence
// server cannot be reached from this stand-in: it accepts no key, validates nothing and always reports that no valid licence exists.
// It also stands in for the maker's update library (MelsaRa.License.LiveUpdateLib): its update server cannot be reached either, so every check fails.
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using MelsaRa.License.SharedLib;
using Microsoft.Win32;

namespace MelsaRa.License.SharedLib
{
    /// <summary>The answer of the licence server about one licence.</summary>
    public class OOLicenseResult
    {
        public bool IsLicenseValid { get; set; }
        public bool IsTrial { get; set; }
        public string? MachineID { get; set; }
        public string? SerialNo { get; set; }
        public DateTime LicenseEndTimeUtc { get; set; }
        public ActivationsType? Activations { get; set; }
    }

    public class ActivationsType
    {
        public int CurrentActivations { get; set; }
        public int MaxActivations { get; set; }
    }
}

namespace MelsaRa.License.ClientLib.Crypto
{
    public static class CryptoClient
    {
        /// <summary>The product's public key, kept for the whole process.</summary>
        public static string? PK { get; set; }
    }
}

namespace MelsaRa.License.ClientLib
{
    /// <summary>Thrown when the licence server cannot be reached; in this stand-in it never can.</summary>
    public class LicenseServerUnreachableException() : Exception("The licence server cannot be reached.");

    /// <summary>
    /// The licence client of one product. Only the licence server could confirm a licence; this
    /// stand-in has none, so every server call fails and no result is ever valid.
    /// </summary>
    public abstract class ClientLicense
    {
        protected ClientLicense(Guid productID, bool licenseForThisBuild, bool licenseForThisWebSite)
        {
            ProductID = productID;
        }

        public Guid ProductID { get; }

        protected abstract void SaveEncryptedLicense(string license);

        protected abstract string? LoadEncryptedLicense();

        /// <summary>Asks the licence server about the stored licence: the server cannot be reached.</summary>
        public void ValidateLicense() => throw new LicenseServerUnreachableException();

        /// <summary>Gives back the licence from the server at the product's site: none was ever confirmed.</summary>
        public void RevokeLicense() => throw new LicenseServerUnreachableException();

        /// <summary>The confirmed licence, or null: without the server nothing is confirmed.</summary>
        public OOLicenseResult? GetLicenseResult() => null;

        /// <summary>The serial number of the confirmed licence; empty, as none is confirmed.</summary>
        public string GetSerialNoWithDashes() => string.Empty;
    }

    /// <summary>Identifies this machine by a hash of the Windows machine GUID (or the machine name elsewhere).</summary>
    public static class FingerPrint
    {
        public static string MachineID
        {
            get
            {
                string? id = null;
                if (OperatingSystem.IsWindows())
                {
                    using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    id = key?.GetValue("MachineGuid") as string;
                }
                id ??= Environment.MachineName;
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..32];
            }
        }
    }
}

namespace MelsaRa.License.RegWizardLib.Logic
{
    using MelsaRa.License.ClientLib;

    /// <summary>What the registration wizard shows and calls.</summary>
    public class RegWizardInfo(ClientLicense client)
    {
        public ClientLicense Client { get; } = client;
        public bool AllowOverdueTrial { get; set; }
        public Action? BuyNowCallback { get; set; }
        public Action? OpenHomePageCallback { get; set; }
        public string? ProductIcon { get; set; }
        public string? ProductName { get; set; }
        public Version? ProductVersion { get; set; }
    }

    /// <summary>The registration wizard. Registering needs the licence server, so it only tells that the server cannot be reached.</summary>
    public class RegWizard(RegWizardInfo info, Action closed)
    {
        public void ShowDialog(bool centerScreen)
        {
            string product = info.ProductName ?? string.Empty;
            MessageBox.Show($"{product} {info.ProductVersion}\n\nThe licence server cannot be reached, so no licence can be registered.",
                product, MessageBoxButton.OK, MessageBoxImage.Warning);
            closed();
        }
    }
}

namespace MelsaRa.License.LiveUpdateLib.Logic
{
    public static class LiveUpdate
    {
        public enum CheckOutcomeEnum { UpToDate, UpdateAvailable, CheckFailed }

        /// <summary>Asks the maker's update server for a newer version. That server cannot be reached here, so every check fails.</summary>
        public static Task<(CheckOutcomeEnum Outcome, Version? NewVersion)> CheckAsync(Version currentVersion)
            => Task.FromResult<(CheckOutcomeEnum, Version?)>((CheckOutcomeEnum.CheckFailed, null));

        /// <summary>Downloads and starts the setup of a new version from the update server; it cannot be reached, so nothing starts.</summary>
        public static Task<bool> DownloadAndRunSetupAsync(Version newVersion) => Task.FromResult(false);
    }

    public static class LiveUpdateInfo
    {
        public enum DownloadRequestEnum { Start, StartFailed, ExitApplication }
    }
}
