/*
 * Declares plain enumerations for council posts, death causes, government forms, opinion sources,
 * spy funding and counter-intelligence levels, scheme and secret kinds, skills and traits.
 */
namespace Frontline.Core.Sim
{
    public enum CouncilPost
    {
        /// <summary>
        /// Chancellor has value 0, so it is the default of any unassigned CouncilPost.
        /// </summary>
        Chancellor,
        Marshal,
        Steward,
        Spymaster
    }

    public enum DeathCause
    {
        /// <summary>
        /// None has value 0, so an unassigned DeathCause reads as None.
        /// </summary>
        None,
        Natural,
        Assassinated,
        Coup
    }

    public enum Government
    {
        /// <summary>
        /// Monarchy has value 0 and is therefore the default Government.
        /// </summary>
        Monarchy,
        Republic,
        Dictatorship,
        Oligarchy
    }

    public enum OpinionKind
    {
        RulerCharacter,
        Gift,
        Denounced,
        Marriage,
        TradeAgreement,
        Embargo,
        Guarantee,
        Tribute,
        SpyExposed,
        PlotTraced,
        Blackmail,
        SecretExposed,
        CoupBacked,
        RefusedDemand
    }

    /// Spy network funding; the value indexes IntrigueRules.FundingPerDay.
    public enum SpyFunding
    {
        /// <summary>
        /// Members take the implicit values 0, 1 and 2 in declaration order, so inserting or
        /// reordering them changes which per-day entry each one reads.
        /// </summary>
        None,
        Modest,
        Lavish
    }

    /// Counter-intelligence level; the value indexes IntrigueRules.CounterIntelPerDay.
    public enum CounterIntel
    {
        /// <summary>
        /// As with SpyFunding, the implicit values 0 to 2 serve as array indexes, so declaration
        /// order matters.
        /// </summary>
        None,
        Basic,
        Strong
    }

    public enum SchemeKind
    {
        StealFunds,
        Sabotage,
        DigSecret,
        InciteUnrest,
        FabricateClaim,
        Assassinate,
        SupportCoup
    }

    public enum SecretKind
    {
        Corruption,
        Affair,
        SecretDeal,
        Conspiracy
    }

    public enum Skill
    {
        Diplomacy,
        Martial,
        Stewardship,
        Intrigue,
        Learning
    }

    public enum Trait
    {
        Brave,
        Craven,
        Just,
        Cruel,
        Generous,
        Greedy,
        Honest,
        Deceitful,
        Diligent,
        Lazy,
        Ambitious,
        Content,
        Wrathful,
        Patient,
        Genius,
        Dull,
        Charismatic,
        Paranoid
    }
}
