/*
 * Reduces the license engine's result to one LicenseStatus for the site. Evaluate checks the
 * result in order. First it checks for no result. Next comes a trial, which must belong to this
 * machine and is split into running or expired by TrialDaysLeftAt. Last comes a full license,
 * which counts only when the engine marks it valid. The fixed instances cover the states that
 * carry no figures, and IsLicenseValid and Describe read the state back.
 */
using MelsaRa.License.SharedLib;

namespace MelsaRa.AppBuster.Premium.Lib.Licensing;

/// <summary>What the license system says about this machine, as the site sees it.</summary>
/// <param name="State">The license state.</param>
/// <param name="TrialDaysLeft">Days left (for <see cref="LicenseState.Trial"/> and <see cref="LicenseState.TrialExpired"/>).</param>
/// <param name="EndTimeUtc">When the trial ends and when the license runs out (for <see cref="LicenseState.Trial"/> and <see cref="LicenseState.Licensed"/>).</param>
/// <param name="SerialNoEnding">The last digits of the serial number (for <see cref="LicenseState.Licensed"/>).</param>
public sealed record LicenseStatus(LicenseState State, int TrialDaysLeft = 0, DateTime? EndTimeUtc = null, string SerialNoEnding = "")
{
  /// <summary>There is a license in hand for this machine (a trial still running counts).</summary>
  public bool IsLicenseValid => State switch
  {
    LicenseState.Trial => TrialDaysLeft > 0,
    LicenseState.Licensed or LicenseState.LicensedByBuild => true,
    _ => false
  };

  /// <summary>The license system is not set up: there is no public key.</summary>
  public static LicenseStatus NotConfigured { get; } = new(LicenseState.NotConfigured);

  /// <summary>There is no valid license nor trial.</summary>
  public static LicenseStatus Unlicensed { get; } = new(LicenseState.Unlicensed);

  /// <summary>License checking switched off.</summary>
  public static LicenseStatus LicensedByBuild { get; } = new(LicenseState.LicensedByBuild);

  /// <summary>A one-line text (for the site's log).</summary>
  public string Describe() => State switch
  {
    LicenseState.NotConfigured => "license system not set up for this product (no public key)",
    LicenseState.Unlicensed => "no valid license",
    LicenseState.Trial => $"trial, {TrialDaysLeft} day(s) left",
    LicenseState.TrialExpired => "trial expired",
    LicenseState.Licensed => string.IsNullOrEmpty(SerialNoEnding) ? "licensed" : "licensed (serial number ..." + SerialNoEnding + ")",
    LicenseState.LicensedByBuild => "license check switched off",
    _ => State.ToString()
  };

  /// <summary>
  /// The state, out of a result of the engine: a trial counts only on the machine it was made for,
  /// a license is valid when the engine says so.
  /// </summary>
  /// <param name="license">The result; <see langword="null"/> if there is none.</param>
  /// <param name="machineID">This machine's ID.</param>
  /// <param name="utcNow">Now, UTC.</param>
  /// <returns>The state.</returns>
  /// <remarks>The trial's days are counted by <see cref="TrialDaysLeftAt"/>.</remarks>
  public static LicenseStatus Evaluate(OOLicenseResult? license, Func<string> machineID, DateTime utcNow)
  {
    if (license is null) return Unlicensed;

    if (license.IsTrial)
    {
      // machineID is called only for trials, so a full license never needs the machine ID; the
      // comparison is exact, case included.
      if (!string.Equals(license.MachineID, machineID(), StringComparison.Ordinal)) return Unlicensed; // a trial of another machine

      int daysLeft = TrialDaysLeftAt(license.LicenseEndTimeUtc, utcNow);

      // Days left decide the state: 5 gives Trial, and 0 or less gives TrialExpired, which still
      // keeps the count and the end time.
      return daysLeft > 0
        ? new LicenseStatus(LicenseState.Trial, daysLeft, license.LicenseEndTimeUtc)
        : new LicenseStatus(LicenseState.TrialExpired, daysLeft, license.LicenseEndTimeUtc);
    }

    if (!license.IsLicenseValid) return Unlicensed;

    string serialNo = license.SerialNo ?? string.Empty;

    // Only the last four characters of the serial number are kept; a serial shorter than four
    // gives an empty ending, which Describe prints as plain "licensed".
    return new LicenseStatus(LicenseState.Licensed, 0, license.LicenseEndTimeUtc, serialNo.Length >= 4 ? serialNo[^4..] : string.Empty);
  }

  /// <summary>
  /// The days left until <paramref name="endUtc"/>: while the end is ahead, at least one;
  /// once it is past, zero or the negative number of whole days since.
  /// </summary>
  public static int TrialDaysLeftAt(DateTime endUtc, DateTime utcNow)
  {
    TimeSpan span = endUtc - utcNow;

    // TimeSpan.Days truncates toward zero, so an end 36 hours past gives -1 and one 10 hours past
    // gives 0.
    if (span.TotalMinutes < 0) return Math.Min(span.Days, 0);

    // An end still ahead never gives 0: 2 days 20 hours gives 2, and 3 hours gives 1.
    return span.Days >= 1 ? span.Days : 1;
  }
}
