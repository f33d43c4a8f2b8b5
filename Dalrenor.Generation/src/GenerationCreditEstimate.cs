/*
 * Maps the composer's flags to one footer state record. The checks run in a fixed order: loading,
 * then busy, then estimating, then no model, then no hosted quote, then a quoted price, and
 * otherwise idle. Each branch fills all eight fields at once, so the footer never shows a label
 * from one state with a tooltip from another. For example, hasModel false with quoting true and
 * hasHostedQuote true still yields Estimating.
 */
namespace Dalrenor.Generation
{
    /// <summary>
    /// Describes the composer footer's generation-estimate state.
    /// </summary>
    public sealed record GenerationCreditEstimate(
        GenerationCreditEstimatePhase Phase,
        bool ShowSpinner,
        string Label,
        bool IsError,
        bool IsSubtle,
        bool IsInteractive,
        string AutomationName,
        string ToolTip)
    {
        /// <summary>
        /// Derives the complete generation-estimate state in one transition.
        /// </summary>
        public static GenerationCreditEstimate Resolve(
            bool loading, bool busy,
            bool hasModel, bool hasHostedQuote,
            bool quoting, bool pendingQuote,
            int? quotedCredits,
            bool canCheckPrice, bool canCover,
            long? availableCredits = null)
        {
            // This suffix is appended to the estimating, quoted and idle tooltips.
            const string cancel = "Free to cancel until rendering starts.";
            if (loading)
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.Loading, false, "—", false, true, false,
                    "Loading generation models", "Loading available models");
            if (busy)
            {
                // While submitting, the label shows the quoted price if there is one, e.g. 12
                // gives "12 credits"; with no quote it shows "Submitting".
                var label = quotedCredits is { } credits ? FormatCredits(credits) : "Submitting";
                var name = quotedCredits is { } cost
                    ? "Submitting generation for " + FormatCredits(cost)
                    : "Submitting generation";
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.Submitting, true, label, false, false, false,
                    name, "Submitting generation…");
            }
            // Estimating is checked before the model and quote checks so a pending or running
            // quote always shows the spinner. Loading and busy still take precedence over it.
            if (hasHostedQuote && (quoting || pendingQuote))
            {
                var tip = quoting
                    ? $"Estimating generation cost… {cancel}"
                    : $"Estimating generation cost… Click to check now. {cancel}";
                // The state is clickable only when a quote is pending but not yet running and a
                // price check is allowed.
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.Estimating, true, "credits", false, false,
                    !quoting && canCheckPrice,
                    "Estimating generation credits", tip);
            }
            if (!hasModel)
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.Unavailable, false, "—", false, true, false,
                    "No generation model selected",
                    "Choose a generation model");
            // A model with no hosted quote bills through the provider, so no credit figure is
            // shown.
            if (!hasHostedQuote)
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.ProviderBilling, false, "Provider billing", false, true, false,
                    "Provider billing", "Uses your configured provider billing");

            if (quotedCredits is { } quoted)
            {
                var label = FormatCredits(quoted);
                // Insufficient balance is shown only for a quoted price; the tip names the
                // available balance only when it is known, e.g. "Needs 12 credits; 5 available".
                var error = !canCover;
                // For example, a quote of 12 with canCover false and 5 available gives "Needs 12
                // credits; 5 available…". When the balance is unknown, the tip falls back to the
                // generic text while the label stays marked as an error.
                var tip = error
                    && availableCredits is { } available
                        ? $"Needs {label}; {available} available. Click to check generation price. {cancel}"
                        : $"Check generation price. {cancel}";
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.Quoted, false, label, error, false, canCheckPrice,
                    error ? label + ", insufficient balance" : label + ", check generation price", tip);
            }
            // Reached for a hosted model that has no quote and no quote in progress.
            return new GenerationCreditEstimate(
                GenerationCreditEstimatePhase.Idle, false, "— credits", false, true, canCheckPrice,
                "Check generation price", "Check generation price. " + cancel);
        }

        /// <summary>
        /// Only exactly 1 is singular; 0 gives "0 credits", and negative values pass through
        /// unchanged.
        /// </summary>
        private static string FormatCredits(int credits)
            => credits == 1 ? "1 credit" : $"{credits} credits";
    }
}
