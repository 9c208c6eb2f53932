using Clipper2Lib;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    /// <summary>Target of one strike.</summary>
    public struct StrikeTarget
    {
        public StrikeTargetKind Kind;
        /// <summary>Id of the targeted object.</summary>
        public int Id;
        public StrikeTarget(StrikeTargetKind kind, int id) { Kind = kind; Id = id; }
    }

    /// <summary>One volley: N weapons with the same origin and target.</summary>
    public sealed class Salvo
    {
        public int Id { get; internal set; }
        public CountryId Owner { get; internal set; }
        public CountryId Defender { get; internal set; }
        public StrikeWeapon Weapon { get; internal set; }
        /// <summary>Weapons that were launched: missiles or drones.</summary>
        public int Count { get; internal set; }
        public long Launched { get; internal set; }
        public int Intercepted { get; internal set; }
        public int Hits { get; internal set; }
        public int Wasted { get; internal set; }
        public int FighterKills { get; internal set; }
        public double MissilesSpent { get; internal set; }
        public StrikeTarget Target { get; internal set; }
        public int LaunchSite { get; internal set; }
        public bool Detected { get; internal set; }
        public bool Finished { get; internal set; }
    }

    /// <summary>One weapon in flight.</summary>
    public sealed class Projectile
    {
        public int Id { get; internal set; }
        public int Salvo { get; internal set; }
        public Point64 Position { get; internal set; }
        public Point64 Start { get; internal set; }
        public bool Alive { get; internal set; }
        /// <summary>Position at the start of the last simulated substep (for segment tests).</summary>
        public Point64 PrevPosition { get; internal set; }
        /// <summary>End of the segment the projectile currently flies.</summary>
        public Point64 SegmentEnd { get; internal set; }
        /// <summary>Ground target of the salvo.</summary>
        public Point64 EndPoint { get; internal set; }
        public double EndFraction { get; internal set; }
        public int KillerBuilding { get; internal set; } = -1;
        public int KillerUnit { get; internal set; } = -1;
        public bool Ended { get; internal set; }
        public bool Arrived { get; internal set; }
        public long EndedTick { get; internal set; }
    }

    /// <summary>
    /// Balance constants of the air arc (Design §16.7).
    /// </summary>
    public static class AirRules
    {
        /// <summary>Short radius of an airfield.</summary>
        public const double ShortRadiusKm = 40;
        /// <summary>Long radius of an airfield.</summary>
        public const double LongRadiusKm = 150;
        public const double LongBlindRadiusKm = 60;
        /// <summary>Shots per hour within the short radius.</summary>
        public const double ShortShotsPerHour = 6.0;
        /// <summary>Shots per hour within the long radius.</summary>
        public const double LongShotsPerHour = 4.0;
        /// <summary>Point-defence radius.</summary>
        public const double PointDefenceKm = 10;
        /// <summary>Point-defence shots per hour, per battalion in the unit.</summary>
        public const double PointDefenceShotsPerBattalion = 2.0;
        /// <summary>Money to repair a production line.</summary>
        public const double LineRepairMoney = 10.0;
        /// <summary>Days to repair a production line.</summary>
        public const double LineRepairDays = 3.0;

        /// <summary>Range of a weapon, in km.</summary>
        public static double RangeKm(StrikeWeapon w)
        {
            // Any weapon other than Cruise or Drone takes the last branch. Every table below
            // follows this, so ballistic values double as the default.
            return w switch
            {
                StrikeWeapon.Cruise => 1500,
                StrikeWeapon.Drone => 700,
                _ => 500,
            };
        }

        /// <summary>Horizontal speed, in km/h.</summary>
        public static double SpeedKmH(StrikeWeapon w)
        {
            // Flight time over full range: cruise 1500/800 ≈ 1.9 h, drone 700/180 ≈ 3.9 h,
            // ballistic 500/6000 ≈ 5 min.
            return w switch
            {
                StrikeWeapon.Cruise => 800,
                StrikeWeapon.Drone => 180,
                _ => 6_000,
            };
        }

        /// <summary>Equipment type a weapon is drawn from.</summary>
        public static EquipmentType Equipment(StrikeWeapon w)
        {
            return w switch
            {
                StrikeWeapon.Cruise => EquipmentType.CruiseMissile,
                StrikeWeapon.Drone => EquipmentType.StrikeDrone,
                _ => EquipmentType.BallisticMissile,
            };
        }

        /// <summary>Damage of one hit against a building.</summary>
        public static double BuildingDamage(StrikeWeapon w)
        {
            return w switch
            {
                StrikeWeapon.Cruise => 0.35,
                StrikeWeapon.Drone => 0.15,
                _ => 0.5,
            };
        }

        /// <summary>Men a unit loses to one hit.</summary>
        public static double UnitMen(StrikeWeapon w)
        {
            return w switch
            {
                StrikeWeapon.Cruise => 250,
                StrikeWeapon.Drone => 120,
                _ => 400,
            };
        }

        /// <summary>Organisation a unit loses to one hit.</summary>
        public static double UnitOrg(StrikeWeapon w)
        {
            return w switch
            {
                StrikeWeapon.Cruise => 0.05,
                StrikeWeapon.Drone => 0.03,
                _ => 0.08,
            };
        }

        /// <summary>Chance that one hit kills the SAM site itself.</summary>
        public static double SiteKill(BuildingType site, StrikeWeapon w)
        {
            // Only SamShort uses the first row; every other site type falls through to the second.
            if (site == BuildingType.SamShort)
                return w switch { StrikeWeapon.Cruise => 0.45, StrikeWeapon.Drone => 0.70, _ => 0.05 };
            return w switch { StrikeWeapon.Cruise => 0.60, StrikeWeapon.Drone => 0.40, _ => 0.35 };
        }

        /// <summary>Chance that a volley kills one battalion of one unit at a SamPoint.</summary>
        public static double PointKill(StrikeWeapon w)
        {
            // Ballistic weapons and unlisted kinds never kill a battalion at a SamPoint.
            return w switch
            {
                StrikeWeapon.Cruise => 0.30,
                StrikeWeapon.Drone => 0.50,
                _ => 0.0,
            };
        }

        /// <summary>Textual name of a weapon, for the feed.</summary>
        public static string WeaponName(StrikeWeapon w)
        {
            // Russian display strings shown in the feed; kept as they stand.
            return w switch
            {
                StrikeWeapon.Cruise => "крылатые ракеты",
                StrikeWeapon.Drone => "ударные дроны",
                _ => "баллистические ракеты",
            };
        }
    }
}
