using MelsaRa.AppBuster.Premium.Lib;

namespace MelsaRa.AppBuster.Premium.Lib.Integration
{
    /// <summary>
    /// Compile-time features the Premium build offers to the free side.
    /// </summary>
    public static class BuildSwitches
    {
        /// <summary>
        /// Whether this build offers the SBOM features.
        /// </summary>
        public static bool Sbom { get; } = true;
    }
}
