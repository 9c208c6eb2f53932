/*
 * Declares the outcome codes that game actions return, one enumeration per kind of request. Each
 * lists success and the specific reasons a request can be refused.
 */
namespace Frontline.Core.Sim
{
    public enum ActionResult
    {
        /// <summary>
        /// Ok is value 0 here and in most of these enumerations, so an unassigned or default result
        /// reads as success rather than as a refusal.
        /// </summary>
        Ok,
        NotPossible,
        NoMoney,
        Cooldown,
        AtWar
    }

    public enum AllianceAnswer
    {
        /// <summary>
        /// Accepted is value 0, as in CeasefireAnswer, MarriageResult and PactAnswer, so a default
        /// answer reads as accepted.
        /// </summary>
        Accepted,
        Pending,
        LowRelations,
        AtWar,
        AlreadyAllied
    }

    public enum AviationResult
    {
        Ok,
        NoAirfield,
        AirfieldInactive,
        AirfieldFull,
        NotEnoughMoney,
        NotEnoughAircraft,
        NoWing,
        OutOfRange,
        InvalidMission,
        InvalidTarget,
        NotAtWar
    }

    public enum CeasefireAnswer
    {
        Accepted,
        Rejected,
        Pending,
        NotAtWar
    }

    public enum DeclareWarResult
    {
        Ok,
        Self,
        AlreadyAtWar,
        Allied,
        NonAggressionPact,
        /// <summary>
        /// ResumedFromTruce is value 5, distinct from Ok at 0, so a check for Ok alone does not
        /// match it.
        /// </summary>
        ResumedFromTruce
    }

    public enum HeirResult
    {
        Ok,
        NoRealm,
        NotAllowed,
        NotInCourt,
        TooYoung
    }

    public enum LaunchResult
    {
        Ok,
        InvalidTarget,
        NotAtWar,
        NotEnoughWeapons,
        NoLaunchSite,
        OutOfRange
    }

    public enum MarriageResult
    {
        Accepted,
        Pending,
        Rejected,
        NotAllowed
    }

    public enum PactAnswer
    {
        Accepted,
        Pending,
        Rejected,
        NotPossible
    }

    public enum PlacementResult
    {
        Ok,
        NotLand,
        NotOwnTerritory,
        InPocket,
        TooClose,
        NoCityNearby,
        NoFactorySlots,
        NotNearBorder,
        NotEnoughMoney,
        InDemilitarizedZone,
        NoOilField,
        OilFieldTaken,
        NoGridNode
    }

    public enum ProposeResult
    {
        /// <summary>
        /// Signed is value 0, so a default ProposeResult reads as signed.
        /// </summary>
        Signed,
        Rejected,
        Pending
    }

    public enum QueueResult
    {
        Ok,
        NoTemplate,
        ArmyLimit,
        NotEnoughMoney,
        NotEnoughManpower,
        NotEnoughEquipment
    }

    public enum ReformResult
    {
        Ok,
        NoRealm,
        Same,
        Cooldown,
        AtWar
    }

    public enum SchemeStart
    {
        Ok,
        NoRealm,
        Self,
        AtWarOnly,
        Busy,
        AtLimit,
        WeakNetwork,
        NoMoney,
        NotPossible
    }

    public enum TradeResult
    {
        Ok,
        Invalid,
        NotAtPeace,
        PoorRelations,
        NoStock,
        NoMoney,
        Embargo
    }

    public enum TreatyRefusal
    {
        /// <summary>
        /// None is value 0, so a default TreatyRefusal means no refusal.
        /// </summary>
        None,
        NotWorthIt,
        GuarantorRefused,
        InvalidParties,
        AllyRefused
    }
}
