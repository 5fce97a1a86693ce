namespace MelsaRa.AppBuster.WinApp.Configuration
{
    /// <summary>
    /// The user's stored answer about recording installations.
    /// </summary>
    public enum RecordingConsent
    {
        /// <summary>Not answered yet.</summary>
        Open,

        /// <summary>Recording agreed.</summary>
        Yes,

        /// <summary>Recording declined.</summary>
        No
    }
}
