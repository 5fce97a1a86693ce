/*
 * Plugs a caller-supplied ILicenseStore into the engine's ClientLicense, so the engine's loads and
 * saves of the encrypted license text go to that store. Both licenseForThisBuild and
 * licenseForThisWebSite are passed to the base as false.
 */
using MelsaRa.License.ClientLib;
using MelsaRa.License.ClientLib.Crypto;
using MelsaRa.License.SharedLib;

namespace MelsaRa.AppBuster.Premium.Lib.Licensing;

/// <summary>
/// The AppBuster site's <see cref="ClientLicense"/>: the crypto and the file formats are the
/// engine's; where the license is loaded from and saved to is decided by <see cref="_Store"/>.
/// </summary>
public class AppBusterClientLicense(ILicenseStore store, Guid productID) : ClientLicense(productID, licenseForThisBuild: false, licenseForThisWebSite: false)
{
  private readonly ILicenseStore _Store = store ?? throw new ArgumentNullException(nameof(store));

  /// <summary>Takes in the public key (the crypto keeps one for the whole process, so only the first one is taken).</summary>
  /// <param name="publicKey">The public key.</param>
  public static void UsePublicKey(string publicKey)
  {
    // The key is process-wide static state: once it is set, later calls with another key are
    // ignored.
    if (string.IsNullOrEmpty(CryptoClient.PK)) CryptoClient.PK = publicKey;
  }

  /// <summary>Saves the license, or forgets it (<see cref="ILicenseStore"/>).</summary>
  protected override void SaveEncryptedLicense(string license) => _Store.Save(license);

  /// <summary>Loads the license, or <see langword="null"/> (<see cref="ILicenseStore"/>).</summary>
  protected override string? LoadEncryptedLicense() => _Store.Load();
}
