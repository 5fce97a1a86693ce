/*
 * Decides who owns the DisableWindowsConsumerFeatures machine policy and changes it only when the
 * change can later be undone. GetState derives one of three states from three registry values: the
 * MDM value, a backup marker and the policy value. Set and Restore both call GetState first and
 * act only in the state they are allowed to change. Set records a marker before writing the value
 * 1. Restore uses that marker to delete the value or put back a stored number, and then deletes
 * the marker. All registry access goes through IMachineRegistry, whose real implementation opens
 * the 64-bit HKLM view on each call.
 */
using Microsoft.Win32;
using System;

namespace MelsaRa.AppBuster.Premium.Lib.Tweaks
{
    /// <summary>Where the consumer-experiences machine policy (DisableWindowsConsumerFeatures) stands.</summary>
    public enum ConsumerFeaturesPolicyState
    {
        /// <summary>Neither the policy nor AppBuster's backup marker exists.</summary>
        NotSet = 0,

        /// <summary>AppBuster set the policy (its backup marker exists and the policy value is 1).</summary>
        SetByAppBuster = 1,

        /// <summary>The value is managed by MDM, Group Policy or an administrator; AppBuster must not touch anything.</summary>
        Managed = 2
    }

    /// <summary>
    /// Manages the machine policy that disables Microsoft's consumer experiences
    /// (<c>DisableWindowsConsumerFeatures</c> under
    /// <c>HKLM\SOFTWARE\Policies\Microsoft\Windows\CloudContent</c>) on Enterprise / Education
    /// editions. Everything is expressed against <see cref="IMachineRegistry"/> so the state
    /// machine is unit-testable on a fake; elevation happens in <see cref="MachinePolicies"/>.
    /// </summary>
    /// <remarks>
    /// Ownership semantics, because the value is shared with administrators and Group Policy:
    /// AppBuster sets the value only when none exists, remembers that fact in its own backup key,
    /// and on removal restores the remembered state (deletes the value again, or restores the
    /// original value). When the MDM policy <c>AllowWindowsConsumerFeatures</c> or a foreign
    /// policy value exists, the state is <see cref="ConsumerFeaturesPolicyState.Managed"/>:
    /// setting is refused and removing does nothing.
    /// </remarks>
    public sealed class ConsumerFeaturesPolicy
    {
        /// <summary>The Group Policy key of the consumer-experiences policy.</summary>
        public const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\CloudContent";
        public const string PolicyValue = "DisableWindowsConsumerFeatures";

        /// <summary>The MDM policy (CSP) key; when its value exists, leave everything alone.</summary>
        public const string MdmKey = @"SOFTWARE\Microsoft\PolicyManager\current\device\Experience";
        public const string MdmValue = "AllowWindowsConsumerFeatures";

        /// <summary>AppBuster's own backup key (per-machine, never under a Policies key).</summary>
        public const string BackupKey = @"SOFTWARE\MelsaRa\OO AppBuster\PolicyBackup";
        /// <summary>
        /// Value name inside BackupKey; GetState treats its mere presence as the ownership marker,
        /// whatever it holds.
        /// </summary>
        public const string BackupValue = "CloudContent.DisableWindowsConsumerFeatures";

        /// <summary>Backup marker meaning "the policy value did not exist before AppBuster's set".</summary>
        public const string Absent = "<absent>";

        private readonly IMachineRegistry _Registry;

        /// <summary>
        /// A null registry is rejected here, so every later call can use it without checks.
        /// </summary>
        public ConsumerFeaturesPolicy(IMachineRegistry registry)
        {
            _Registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        /// <summary>The policy on the real HKLM (64-bit view).</summary>
        public static ConsumerFeaturesPolicy ForLocalMachine() => new(new LocalMachineRegistry());

        /// <summary>True for Enterprise, Education and their IoT/LTSC variants.</summary>
        public static bool IsSupportedEdition(string? editionId)
        {
            // Examples: " enterprise " is trimmed and matches because case is ignored; a null,
            // empty or "Professional" ID gives false. Prefix matching also accepts longer IDs that
            // begin with these words, such as "EnterpriseS".
            if (string.IsNullOrWhiteSpace(editionId)) return false;
            var id = editionId.Trim();
            return id.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase)
                   || id.StartsWith("IoTEnterprise", StringComparison.OrdinalIgnoreCase)
                   || id.StartsWith("Education", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The running Windows edition ("Enterprise", "Education", ...) or null.</summary>
        public static string? CurrentEditionId()
        {
            // Any failure to open or read the key yields null, which IsSupportedEdition treats as
            // unsupported.
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                return key?.GetValue("EditionID") as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The current state: managed wins over everything; a backup marker with the value 1 means AppBuster owns it.</summary>
        public ConsumerFeaturesPolicyState GetState()
        {
            // The MDM value wins whatever it holds: its existence alone makes the state Managed,
            // before the backup and policy values are read.
            if (_Registry.GetValue(MdmKey, MdmValue) != null)
                return ConsumerFeaturesPolicyState.Managed;
            var hasBackup = _Registry.GetValue(BackupKey, BackupValue) != null;
            var value = _Registry.GetValue(PolicyKey, PolicyValue);
            // Cases: a marker with a DWORD 1 read back as int gives SetByAppBuster. A marker with
            // 0, another type or no value gives Managed. No marker with any value gives Managed.
            // No marker and no value gives NotSet.
            if (hasBackup)
                return value is int current && current == 1
                           ? ConsumerFeaturesPolicyState.SetByAppBuster
                           : ConsumerFeaturesPolicyState.Managed;
            return value != null
                       ? ConsumerFeaturesPolicyState.Managed // an admin/GPO value AppBuster never touches
                       : ConsumerFeaturesPolicyState.NotSet;
        }

        /// <summary>Disables the consumer experiences. No-op when already set by AppBuster; refuses managed values.</summary>
        public void Set()
        {
            var state = GetState();
            // Returning early keeps a repeated Set from rewriting the marker.
            if (state == ConsumerFeaturesPolicyState.SetByAppBuster)
                return;
            if (state == ConsumerFeaturesPolicyState.Managed)
                throw new InvalidOperationException("The policy is managed by Group Policy, MDM or an administrator; AppBuster leaves it unchanged.");
            // The marker is written before the value, so if the DWORD write throws, the marker
            // remains without a value of 1 and GetState reports Managed afterwards.
            _Registry.SetString(BackupKey, BackupValue, Absent);
            _Registry.SetDWord(PolicyKey, PolicyValue, 1);
        }

        /// <summary>Removes AppBuster's policy value, restoring whatever existed before. No-op when not set by AppBuster.</summary>
        public void Restore()
        {
            // Only the SetByAppBuster state is undone; NotSet and Managed leave every value as it
            // is.
            if (GetState() != ConsumerFeaturesPolicyState.SetByAppBuster)
                return;
            var backup = _Registry.GetValue(BackupKey, BackupValue);
            // A marker holding a number restores that number as a DWORD, so a marker "0" writes 0
            // back. Set writes Absent, so a marker written by Set leads to deleting the policy
            // value.
            if (backup is string marker && marker != Absent && int.TryParse(marker, out var before))
                _Registry.SetDWord(PolicyKey, PolicyValue, before);
            else
                _Registry.DeleteValue(PolicyKey, PolicyValue);
            // The marker is deleted last, so if restoring the policy value throws, the marker
            // survives and the state can still read as SetByAppBuster for a later Restore.
            _Registry.DeleteValue(BackupKey, BackupValue);
        }

        /// <summary>Real machine registry over RegistryKey.OpenBaseKey at the fixed 64-bit view.</summary>
        private sealed class LocalMachineRegistry : IMachineRegistry
        {
            /// <summary>
            /// Each call opens a fresh base key and disposes it, so no handle is kept between
            /// calls. The 64-bit view means a 32-bit process reads and writes the same keys as a
            /// 64-bit one.
            /// </summary>
            private static RegistryKey Base() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            public object GetValue(string keyPath, string name)
            {
                using var hive = Base();
                using var key = hive.OpenSubKey(keyPath);
                // A missing key gives null, the same as a missing value, and GetState reads both
                // as absent.
                return key?.GetValue(name);
            }

            public void SetDWord(string keyPath, string name, int value)
            {
                using var hive = Base();
                // CreateSubKey opens the key or creates it along with any missing parent keys, so
                // writing also works where the policy path does not exist yet.
                using var key = hive.CreateSubKey(keyPath, writable: true);
                key.SetValue(name, value, RegistryValueKind.DWord);
            }

            public void SetString(string keyPath, string name, string value)
            {
                using var hive = Base();
                using var key = hive.CreateSubKey(keyPath, writable: true);
                key.SetValue(name, value, RegistryValueKind.String);
            }

            public void DeleteValue(string keyPath, string name)
            {
                using var hive = Base();
                using var key = hive.OpenSubKey(keyPath, writable: true);
                // A missing key or value is not an error, so Restore can delete values that are
                // already gone.
                key?.DeleteValue(name, throwOnMissingValue: false);
            }
        }
    }
}
