namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
    /// <summary>
    /// Why a teaching tip closed - lets callers start a follow-up only on intent,
    /// not on a timeout or a stray click elsewhere.
    /// </summary>
    public enum TeachingTipResult
    {
        /// <summary>Timed out or closed by clicking away.</summary>
        Closed,
        /// <summary>The user pressed the tip's action button (e.g. "Help me identify").</summary>
        Secondary,
        /// <summary>The user pressed the tip's dismiss button (e.g. "Got it").</summary>
        Primary
    }
}
