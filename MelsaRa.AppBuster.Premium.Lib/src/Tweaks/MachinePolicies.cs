/*
 * Routes a named policy change either into this process or to the host's elevation service, and
 * turns any failure into an exception for the caller. Apply takes the in-process path for
 * administrators or when no service exists; otherwise it sends a SetMachinePolicyCommand and waits
 * for its result. SetInThisProcess dispatches by policy name to ConsumerFeaturesPolicy and reports
 * failure as a returned message rather than throwing.
 */
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.Premium.Lib.Integration;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using System;
using System.Threading;

namespace MelsaRa.AppBuster.Premium.Lib.Tweaks
{
    /// <summary>
    /// The single machine-policy entry point: a non-elevated caller routes the change through
    /// the host's elevation service; an elevated process (or one without an elevation service)
    /// applies it in-process. Each call is one elevated round trip.
    /// </summary>
    public static class MachinePolicies
    {
        /// <summary>Policy name for the consumer-experiences policy on Enterprise/Education.</summary>
        public const string ConsumerFeatures = "consumerFeatures";

        /// <summary>
        /// Bounds how long Apply waits for the elevated round trip; the token is cancelled after
        /// five minutes.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Applies a policy: set when <paramref name="enable"/>, remove otherwise.
        /// </summary>
        /// <exception cref="ElevationDeclinedException">The UAC prompt was declined.</exception>
        public static void Apply(string policy, bool enable)
        {
            var service = PremiumIntegration.Host.ElevationService;
            if (UserRole.IsAdministrator || service is null)
            {
                // A returned message means failure, so the in-process path throws the same
                // exception type as a failed elevated call.
                if (SetInThisProcess(policy, enable) is { } localError)
                    throw new InvalidOperationException(localError);
                return;
            }
            using var cts = new CancellationTokenSource(Timeout);
            // Blocks the calling thread until the service answers or the token is cancelled.
            var result = service.ExecuteAsync(new SetMachinePolicyCommand { Policy = policy, Enable = enable }, null, cts.Token).GetAwaiter().GetResult();
            if (!result.Success)
                throw new InvalidOperationException(result.Error ?? "The policy could not be changed.");
        }

        /// <summary>
        /// Applies the policy in this process. Returns null on success or the error message
        /// (unknown policy / exception).
        /// </summary>
        public static string? SetInThisProcess(string policy, bool enable)
        {
            try
            {
                switch (policy)
                {
                    case ConsumerFeatures:
                        var consumerPolicy = ConsumerFeaturesPolicy.ForLocalMachine();
                        if (enable)
                            consumerPolicy.Set();
                        else
                            consumerPolicy.Restore();
                        break;
                    default:
                        // Unknown names return before the log line below, so the success message
                        // is written only for ConsumerFeatures.
                        return "Unknown policy: " + policy;
                }
                Logging.Internals.Log?.Info("Consumer experiences policy {0}.", enable ? "set (DisableWindowsConsumerFeatures = 1)" : "restored to its previous state");
                return null;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Changing the policy '{0}' failed: {1}", policy, ex.Message);
                // Set's refusal of a managed value arrives here as an InvalidOperationException
                // and is returned as its message.
                return ex.Message;
            }
        }
    }
}
