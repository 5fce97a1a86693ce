namespace MelsaRa.AppBuster.Premium.Lib.Profiles
{
    /// <summary>The exit codes <c>/Apply</c> callers see. These numbers are an interface.</summary>
    public static class ApplyExitCode
    {
        /// <summary>Everything applied, nothing a reboot would register is open.</summary>
        public const int Success = 0;

        /// <summary>Everything applied, but the new setting takes effect after the next restart.</summary>
        public const int SuccessRestartRequired = 3010;

        /// <summary>Partly applied: some steps failed, the rest ran.</summary>
        public const int PartialSuccess = 100;

        /// <summary>The profile is invalid.</summary>
        public const int InvalidProfile = 102;

        /// <summary>Supposed to run as an administrator.</summary>
        public const int ElevationRequired = 104;

        /// <summary>An exception outside the per artifact error handling.</summary>
        public const int UnexpectedError = 105;

        /// <summary>The current license does not allow the command.</summary>
        public const int NotLicensed = 106;
    }
}
