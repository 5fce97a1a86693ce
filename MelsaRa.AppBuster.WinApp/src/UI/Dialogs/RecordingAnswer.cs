using MelsaRa.AppBuster.WinApp.Configuration;

namespace MelsaRa.AppBuster.WinApp.UI.Dialogs
{
    /// <summary>
    /// What the user wants about the recording experiment (elective, per the
    /// founding direction: background activity, HDD/telemetry, and data-sharing
    /// concerns - so it is opt-in and the asking UI is tone-checked).
    /// </summary>
    public enum RecordingAnswer
    {
        /// <summary>Keep or start recording.</summary>
        Record,

        /// <summary>Not now - ask again next time recording would help.</summary>
        NotNow,

        /// <summary>Off for good - Settings can restore it.</summary>
        Never
    }
}
