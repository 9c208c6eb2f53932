/*
 * Declares the value sets for diplomacy: district actions, treaty evaluation terms, pact kinds,
 * pair status, proposal kinds, trade goods and treaty presets.
 */
namespace Frontline.Core.Sim
{
    public enum DistrictAction
    {
        Transfer,
        Return
    }

    public enum EvalTerm
    {
        Territory,
        Cities,
        Reparations,
        Dmz,
        NonAggression,
        ArmyLimit,
        Guarantor,
        WarScore,
        Exhaustion,
        Relations,
        Allies
    }

    public enum PactKind
    {
        TradeAgreement,
        Embargo,
        Guarantee,
        Tribute
    }

    public enum PairStatus
    {
        /// <summary>
        /// Peace has value 0, so a default PairStatus reads as Peace.
        /// </summary>
        Peace,
        War,
        Truce
    }

    public enum ProposalKind
    {
        Ceasefire,
        Peace,
        Alliance,
        CallToArms,
        TradeAgreement,
        NonAggression,
        Marriage,
        Tribute,
        Blackmail
    }

    public enum TradeGood
    {
        Crude,
        Fuel
    }

    public enum TreatyPreset
    {
        StatusQuo,
        RecognizeLine,
        KeepMineReturnTheirs
    }
}
