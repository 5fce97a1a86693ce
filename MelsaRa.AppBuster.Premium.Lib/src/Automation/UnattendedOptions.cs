/*
 * The options of one unattended run, as parsed from the command line.
 */
namespace MelsaRa.AppBuster.Premium.Lib.Automation
{
    /// <summary>What <see cref="UnattendedRun.Run"/> does and where it writes.</summary>
    public sealed class UnattendedOptions
    {
        /// <summary>The command to run.</summary>
        public UnattendedCommand Command { get; set; }

        /// <summary>The output file of /Inventory and /Report; null when none was given.</summary>
        public string? File { get; set; }

        /// <summary>The history window of /Report in days; zero or less reads the whole history.</summary>
        public int Days { get; set; }

        /// <summary>Strips personal traces from the inventory before it is written.</summary>
        public bool Anonymize { get; set; }

        /// <summary>Shows no message when the run ends.</summary>
        public bool Quiet { get; set; }
    }
}
