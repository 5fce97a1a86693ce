/*
 * Offers to create a Windows restore point and creates it. AskUserToCreateSystemRestorePoint is
 * the entry point: it checks start parameters and two static session flags, reads
 * RPSessionInterval to warn when System Restore is off, prompts, and calls
 * CreateSystemRestorePoint while a progress window is open. CreateSystemRestorePoint uses the
 * elevation broker when the process is not an administrator and a broker exists; otherwise it uses
 * the in-process WMI path, which zeroes the creation-frequency registry value around two
 * CreateRestorePoint calls and then restores it. The returned bool tells the caller whether to
 * continue.
 */
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.Security;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Management;
using System.Threading;
using System.Windows;

namespace MelsaRa.AppBuster.WinApp
{
    static class SystemRestorePoint
    {
        #region Constants

        /// <summary>
        /// EventType values for the WMI call; the in-process path sends BeginSystemChange first,
        /// then EndSystemChange with otherwise identical parameters.
        /// </summary>
        internal const short BeginSystemChange = 100;
        internal const short EndSystemChange = 101;
        internal const short BeginNestedSystemChange = 102;
        internal const short EndNestedSystemChange = 103;
        public const string SYSTEM_RESTORE = "SystemRestore";
        public const string CREATE_SYSTEM_RESTORE_POINT = "CreateRestorePoint";
        public const string SYSTEM_RESTORE_POINT_DESCRIPTION = "Description";
        public const string SYSTEM_RESTORE_POINT_TYPE = "RestorePointType";
        public const string SYSTEM_RESTORE_EVENTTYPE = "EventType";

        #endregion

        #region Enums

        /// <summary>
        /// Members without an explicit value take their position, so ApplicationInstall is 0 and
        /// ApplicationUninstall is 1; only ApplicationUninstall is passed as RestorePointType here.
        /// </summary>
        internal enum RestoreType
        {
            ApplicationInstall,
            ApplicationUninstall,
            ModifySettings = 12,
            CancelledOperation = 13,
            Restore = 6,
            Checkpoint = 7,
            DeviceDriverInstall = 10,
            FirstRun = 11,
            BackupRecovery = 14,
            Manual = 16
        }

        #endregion

        #region Private Funcs

        /// <summary>
        /// Process-wide flags: the first, once set, suppresses prompts for calls not invoked by the
        /// user; the second, set after a quiet-mode creation, makes every later call return true at
        /// once.
        /// </summary>
        private static bool AlreadyAskedDuringThisSession = false;
        private static bool AlreadyDoneDuringQuietSession = false;
        private static readonly TimeSpan BrokerRestorePointTimeout = TimeSpan.FromMinutes(15);

        private static bool CreateSystemRestorePoint()
        {
            // When this process is not elevated and a broker is configured, the
            // restore point is created through the elevated broker; otherwise the
            // in-process WMI call is used.
            if (!UserRole.IsAdministrator && App.ElevationService != null)
                return CreateSystemRestorePointViaBroker(App.ElevationService);

            return CreateSystemRestorePointInProcess();
        }

        /// <summary>
        /// Blocks the calling thread on the broker's asynchronous command through
        /// GetAwaiter().GetResult(), so the caller waits until the broker answers or the 15-minute
        /// token cancels. It returns the broker's Success flag; a declined UAC prompt and any other
        /// exception are logged and become false, so failures reach the caller only as the return
        /// value.
        /// </summary>
        private static bool CreateSystemRestorePointViaBroker(IElevationService elevationService)
        {
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(BrokerRestorePointTimeout))
                {
                    ResultResponse response = elevationService.ExecuteAsync(new CreateSystemRestorePointCommand(), null, cts.Token).GetAwaiter().GetResult();
                    if (!response.Success)
                        Internals.Log?.Info("Elevated restore point failed: {0}", response.Error);
                    return response.Success;
                }
            }
            catch (ElevationDeclinedException)
            {
                Internals.Log?.Info("Restore point: the UAC prompt was declined.");
                return false;
            }
            catch (Exception ex)
            {
                Internals.Log?.Info("Elevated restore point failed: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates the restore point through WMI with the current elevation.
        /// </summary>
        internal static bool CreateSystemRestorePointInProcess()
        {
            // Read before anything changes so the finally block can put it back; null means the
            // value was absent, and restoring null deletes it again. Example: 1440 is set to 0 for
            // the calls, then written back as 1440.
            uint? oldFreqValue = GetSystemRestorePointCreationFrequency();
            bool regFreqChanged = false;

            try
            {
                // If this write fails, creation still proceeds, but regFreqChanged stays false and
                // the finally block leaves the registry alone.
                regFreqChanged = SetSystemRestorePointCreationFrequency(0);

                ManagementClass systemRestoreClass = new ManagementClass(new ManagementScope(@"root\default"), new ManagementPath(SystemRestorePoint.SYSTEM_RESTORE), new ObjectGetOptions());

                ManagementBaseObject inParams = systemRestoreClass.GetMethodParameters(SystemRestorePoint.CREATE_SYSTEM_RESTORE_POINT);
                inParams[SystemRestorePoint.SYSTEM_RESTORE_POINT_DESCRIPTION] = Properties.Resources.SystemRestorePoint_Description;
                inParams[SystemRestorePoint.SYSTEM_RESTORE_POINT_TYPE] = RestoreType.ApplicationUninstall;
                inParams[SystemRestorePoint.SYSTEM_RESTORE_EVENTTYPE] = BeginSystemChange;

                // Both invocations run even if the first reports failure, because the return
                // values are checked only after the second.
                ManagementBaseObject beginOutParams = systemRestoreClass.InvokeMethod(SystemRestorePoint.CREATE_SYSTEM_RESTORE_POINT, inParams, null);

                inParams[SystemRestorePoint.SYSTEM_RESTORE_EVENTTYPE] = EndSystemChange;
                ManagementBaseObject endOutParams = systemRestoreClass.InvokeMethod(SystemRestorePoint.CREATE_SYSTEM_RESTORE_POINT, inParams, null);

                // The WMI method can return without throwing even when it fails,
                // so verify the ReturnValue of both calls.
                uint beginReturn = GetReturnValue(beginOutParams);
                uint endReturn = GetReturnValue(endOutParams);

                // A missing or unreadable ReturnValue comes back as uint.MaxValue, so it counts as
                // a failure just like any non-zero code.
                if (beginReturn != 0 || endReturn != 0)
                {
                    Internals.Log?.Info("Creating the system restore point failed: CreateRestorePoint returned {0} (begin) / {1} (end).", beginReturn, endReturn);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Internals.Log?.Info("Creating the system restore point failed: {0}", ex.Message);
                return false;
            }
            finally
            {
                if (regFreqChanged)
                {
                    if (!SetSystemRestorePointCreationFrequency(oldFreqValue))
                    {
                        Internals.Log?.Info("Could not restore SystemRestorePointCreationFrequency to {0}.", oldFreqValue?.ToString() ?? "(not set)");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the ReturnValue of a WMI method invocation, or MaxValue when it
        /// cannot be read.
        /// </summary>
        private static uint GetReturnValue(ManagementBaseObject output)
        {
            try
            {
                object val = output?["ReturnValue"];

                // A null output object or an absent property both give MaxValue; a value that
                // cannot convert to uint throws and is caught with the same result.
                return val == null ? uint.MaxValue : Convert.ToUInt32(val);
            }
            catch
            {
                return uint.MaxValue;
            }
        }

        /// <summary>Reads whether System Restore monitoring is enabled (HKLM SystemRestore\RPSessionInterval).</summary>
        public static bool GetSystemRestoreEnabled()
        {
            try
            {
                // Only a stored value of exactly 1 counts as enabled; an absent value, any other
                // number, or a read or conversion error all give false, which the prompt logic
                // treats as disabled.
                object val = RegistryWrapper.Read(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", @"RPSessionInterval");

                if (val != null)
                    return Convert.ToUInt32(val) == 1;
            }
            catch { }

            return false;
        }

        /// <summary>Reads SystemRestorePointCreationFrequency, or null when it is not set.</summary>
        public static uint? GetSystemRestorePointCreationFrequency()
        {
            try
            {
                object val = RegistryWrapper.Read(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", @"SystemRestorePointCreationFrequency");

                if (val != null)
                    return Convert.ToUInt32(val);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Sets (or deletes, when value is null) SystemRestorePointCreationFrequency.
        /// Setting it to 0 makes Windows create a restore point immediately regardless
        /// of the configured interval; it is restored in the in-process method's finally.
        /// </summary>
        public static bool SetSystemRestorePointCreationFrequency(uint? value)
        {
            try
            {
                bool success = true;

                if (value == null)
                    success &= RegistryWrapper.DeleteKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", @"SystemRestorePointCreationFrequency");
                else
                    success &= RegistryWrapper.Write(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", @"SystemRestorePointCreationFrequency", value, Microsoft.Win32.RegistryValueKind.DWord);

                return success;
            }
            catch { }

            return false;
        }

        #endregion

        #region Public Funcs

        public static bool AskUserToCreateSystemRestorePoint(bool InvokedByUser)
        {
            // User-invoked calls skip the asked-already check and always prompt again, but a
            // finished quiet session or the NoSRP start parameter makes every call return true
            // without a restore point.
            if ((AlreadyAskedDuringThisSession && !InvokedByUser) ||
                AlreadyDoneDuringQuietSession ||
                App.StartParameters.NoSRP)
                return true;

            if (!GetSystemRestoreEnabled() && !App.StartParameters.Quiet)
            {
                string message = Properties.Resources.SystemRestorePoint_Msg_Create_Disabled;
                if (!InvokedByUser)
                    message += "\n\n" + Properties.Resources.SystemRestorePoint_Msg_Create_Disabled_ChangeNote;

                // This branch never creates a restore point. An automatic call gets OK/Cancel with
                // an extra note, and OK marks the session as asked and continues; a user-invoked
                // call gets only OK, and any result other than OK returns false.
                if (MessageBoxEx.Show(message, Properties.Resources.ApplicationName, !InvokedByUser ? MessageBoxButton.OKCancel : MessageBoxButton.OK, MessageBoxImage.Warning) == MessageBoxResult.OK)
                    AlreadyAskedDuringThisSession = true;
                else
                    return false;
            }
            else
            {
                if (App.StartParameters.Quiet)
                {
                    // Quiet mode reaches here even when System Restore is off. The result is not
                    // checked: quiet mode continues, and the flag makes later calls return true
                    // without trying again.
                    CreateSystemRestorePoint();
                    AlreadyDoneDuringQuietSession = true;

                    return true;
                }

                MessageBoxResult n = MessageBoxEx.Show(Properties.Resources.SystemRestorePoint_Msg_Create, Properties.Resources.ApplicationName, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (n == MessageBoxResult.Yes)
                {
                    bool restorePointCreated = false;
                    // Creation runs synchronously on this thread, so the progress window closes
                    // only after CreateSystemRestorePoint returns, whichever path it took.
                    using (new WaitCursor())
                    {
                        Window w = new SRPCreationProgressDialog();
                        w.Show();
                        restorePointCreated = CreateSystemRestorePoint();
                        w.Close();
                    }

                    // After a failure, a user-invoked call only reports the error and still
                    // returns true; an automatic call asks whether to continue without a restore
                    // point and returns false unless the answer is Yes.
                    if (!restorePointCreated)
                    {
                        if (InvokedByUser)
                        {
                            MessageBoxEx.Show(Properties.Resources.SystemRestorePoint_Msg_ErrorWhileCreating, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            if (MessageBoxEx.Show(Properties.Resources.SystemRestorePoint_Msg_ErrorWhileCreating + "\n\n" + Properties.Resources.SystemRestorePoint_Msg_ContinueWithout, Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Error) != MessageBoxResult.Yes)
                                return false;
                        }
                    }

                    AlreadyAskedDuringThisSession = true;
                }
                else if (n == MessageBoxResult.No)
                {
                    AlreadyAskedDuringThisSession = true;
                }
                else
                {
                    // Cancel, or any other dialog result, returns false without setting the flag,
                    // so the next automatic call asks again.
                    return false;
                }
            }

            return true;
        }

        #endregion
    }
}
