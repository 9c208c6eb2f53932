/*
 * Holds fixed tuning values for the intrigue and diplomacy rules as constants and read-only
 * arrays. No logic runs here, so callers read the values directly. The per-scheme arrays hold one
 * entry per kind, and the gift arrays are paired by preset index.
 */
namespace Frontline.Core.Sim
{
    // §3.15 — intrigue tunables.
    public static class IntrigueRules
    {
        /// <summary>
        /// Matches the seven entries in RequiredNetwork, Days and Cost, so changing it without
        /// resizing those arrays puts their lengths out of step.
        /// </summary>
        public const int SchemeKinds = 7;

        public const int MaxSchemes = 3;
        public const double CoupMaxStability = 45.0;
        /// <summary>
        /// Durations are counted in days, and 730 is twice the 365 used by DenounceDays and
        /// TributeDays.
        /// </summary>
        public const int ClaimDays = 730;
        public const int ExposedDays = 730;
        /// <summary>
        /// Opinion values carry a sign: this one, TracedOpinion, DenounceOpinion, EmbargoOpinion
        /// and TributeOpinion are negative, while the others are positive.
        /// </summary>
        public const double ExposedOpinion = -30.0;
        public const double TracedOpinion = -20.0;
        public const int GiftDays = 730;
        public const int DenounceDays = 365;
        public const double DenounceOpinion = -20.0;
        public const double TradeAgreementOpinion = 10.0;
        public const double TradeAgreementIncome = 0.04;
        public const int TradeAgreementCap = 3;
        public const double TradeAgreementDiscount = 0.10;
        public const double EmbargoOpinion = -25.0;
        public const double EmbargoIncomeLoss = 0.03;
        public const double GuaranteeOpinion = 15.0;
        public const double MarriageOpinion = 20.0;
        public const double TributeShare = 0.15;
        public const int TributeDays = 365;
        public const double TributeOpinion = -30.0;
        public const double TributeStrengthRatio = 2.5;
        public const int NonAggressionDays = 730;
        public const double UnjustWarLegitimacy = 8.0;
        public const double ExposedLegitimacy = 20.0;
        public const double ExposedStability = 10.0;

        // ---- Scheme economics ----

        // Gold spent maintaining a scheme each day.
        public static readonly double[] FundingPerDay = { 0.0, 0.5, 1.5 };

        // Daily counter-intelligence detection chance.
        public static readonly double[] CounterIntelPerDay = { 0.0, 0.75, 2.0 };
        // Network required to start the scheme.
        public static readonly double[] RequiredNetwork =
            { 20.0, 30.0, 25.0, 40.0, 30.0, 60.0, 70.0 };
        // Days of work per scheme.
        public static readonly int[] Days =
            { 10, 12, 15, 20, 20, 30, 30 };
        // One-time Gold cost of each kind.
        public static readonly double[] Cost =
            { 5.0, 10.0, 8.0, 15.0, 12.0, 40.0, 60.0 };

        // ---- Assets ----

        // Gift of Gold presets and the opinion each grants.
        public static readonly double[] GiftAmounts = { 25.0, 50.0, 100.0 };
        /// <summary>
        /// Paired by index with GiftAmounts, so both arrays must stay the same length; for example,
        /// preset 2 is 100.0 Gold for 30.0 opinion.
        /// </summary>
        public static readonly double[] GiftOpinion = { 10.0, 18.0, 30.0 };
    }
}
