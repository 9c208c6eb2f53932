/*
 * Declares the categories of the military model: air missions and wing types, battalion and
 * equipment types, buildings, NATO symbol types, strike targets and weapons, and unit states.
 */
namespace Frontline.Core.Sim
{
    public enum AirMission
    {
        /// <summary>
        /// None has value 0, so a default AirMission means no mission. WingType has no such member,
        /// so its default is Fighter.
        /// </summary>
        None,
        Patrol,
        CloseSupport,
        Strike,
        Recon
    }

    public enum BattalionType
    {
        Infantry,
        Mechanized,
        Tank,
        Artillery,
        AirDefense,
        Recon,
        Engineer
    }

    public enum BuildingType
    {
        Factory,
        Base,
        Checkpoint,
        Radar,
        PowerPlant,
        OilWell,
        Refinery,
        SamShort,
        SamLong,
        Airfield
    }

    public enum EquipmentType
    {
        SmallArms,
        Ifv,
        Tank,
        Artillery,
        AirDefense,
        ReconVehicle,
        StrikeDrone,
        CruiseMissile,
        BallisticMissile,
        SamMissile,
        Fighter,
        AttackAircraft,
        Bomber,
        ReconAircraft
    }

    public enum NatoType
    {
        Infantry,
        Mechanized,
        Armor
    }

    public enum StrikeTargetKind
    {
        Building,
        Bridge,
        PowerLine,
        Unit
    }

    public enum StrikeWeapon
    {
        Drone,
        Cruise,
        Ballistic
    }

    public enum UnitState
    {
        /// <summary>
        /// Idle has value 0, so a default UnitState is Idle.
        /// </summary>
        Idle,
        Moving,
        Engaged,
        Retreating
    }

    public enum WingType
    {
        Fighter,
        Attack,
        Bomber,
        Recon
    }
}
