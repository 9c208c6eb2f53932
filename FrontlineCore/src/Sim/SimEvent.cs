/*
 * Defines the record for one simulation event. A single struct holds the tick, the event type, and
 * fields for two countries, two units, a building, a city, a count, an amount and an area, so one
 * shape carries every event type. Fields an event does not set keep their default values.
 */
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    public struct SimEvent
    {
        public long Tick;
        /// <summary>
        /// Type defaults to WarDeclared, value 0, so a default SimEvent reads as a war declaration.
        /// </summary>
        public SimEventType Type;
        public CountryId A;
        public CountryId B;
        public UnitId U;
        public UnitId V;
        /// <summary>
        /// This is in square metres, the unit Geo.Area returns: 1,000,000 cm² becomes 100 m².
        /// </summary>
        public double AreaM2;
        public BuildingId Building;
        public CityId City;
        public int Count;
        public double Amount;
    }

    public enum SimEventType
    {
        /// <summary>
        /// Members take values from 0 in declaration order, so inserting one shifts the number of
        /// every later member.
        /// </summary>
        WarDeclared,
        Ceasefire,
        BattleStarted,
        UnitRetreating,
        UnitDestroyed,
        UnitSurrendered,
        UnitEncircled,
        PocketCollapsed,
        BuildingCompleted,
        BuildingLost,
        CityUpgraded,
        DivisionProduced,
        CityUpgradeCancelled,
        WarResumed,
        TreatySigned,
        TreatyViolated,
        AllianceFormed,
        AllianceBroken,
        AllyJoinedWar,
        AllyDeclined,
        ProposalReceived,
        ProposalExpired,
        UnitsWithdrawn,
        BuildingDismantled,
        UnitsDisbanded,
        DmzExpired,
        ReparationsCompleted,
        NonAggressionExpired,
        ArmyLimitExpired,
        BridgeDestroyed,
        BridgeRepaired,
        BridgeRepairCancelled,
        BuildingCaptured,
        PowerShortage,
        FuelShortage,
        FuelRestored,
        AirRaidAlert,
        ProjectilesIntercepted,
        StrikeHit,
        BuildingDestroyedByStrike,
        StrikeFinished,
        AllClear,
        PowerLineRepaired,
        PowerLineRepairCancelled,
        AirBattle,
        AirWingDisbanded,
        AirWingLost,
        AirWingRelocated,
        TreatyVoided,
        RulerDied,
        RulerSucceeded,
        HeirBorn,
        ElectionHeld,
        CoupSucceeded,
        GovernmentChanged,
        MarriageArranged,
        GiftSent,
        Denounced,
        GuaranteeGiven,
        GuaranteeBroken,
        EmbargoStarted,
        EmbargoLifted,
        TradeAgreementSigned,
        TradeAgreementCancelled,
        NonAggressionSigned,
        TributeAgreed,
        TributeRefused,
        SchemeSucceeded,
        SchemeFailed,
        SpyExposed,
        PlotTraced,
        Blackmailed,
        BlackmailRefused,
        SecretExposed
    }
}
