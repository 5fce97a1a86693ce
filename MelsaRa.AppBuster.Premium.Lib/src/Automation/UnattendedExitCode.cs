namespace MelsaRa.AppBuster.Premium.Lib.Automation
{
    /// <summary>The exit codes of the commands that run without a user interface (<c>/Inventory</c>,
    /// <c>/Report</c>, <c>/Check</c>, <c>/Update</c>). <c>0</c>, <c>100</c> and <c>104</c> to
    /// <c>106</c> reuse the <c>/Apply</c> codes; <c>107</c> to <c>111</c> are new.</summary>
    public static class UnattendedExitCode
    {
        /// <summary>No security assessment is available.</summary>
        public const int NoSecurityData = 107;

        /// <summary>The output file could not be written.</summary>
        public const int OutputFailed = 108;

        /// <summary><c>/Update</c> without winget.</summary>
        public const int WingetUnavailable = 109;

        /// <summary><c>/Check</c> found confirmed vulnerabilities.</summary>
        public const int VulnerabilitiesFound = 110;

        /// <summary><c>/Check</c> found actively exploited vulnerabilities.</summary>
        public const int ExploitedVulnerabilities = 111;
    }
}
