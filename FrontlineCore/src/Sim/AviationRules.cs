/*
 * Maps air wing types and missions to fixed numbers and display strings. Each wing type gets an
 * equipment type, a range in kilometres, a fuel rate per hour and a default mission. Each mission
 * gets a working radius and a name. Every switch has a default branch, so an enum value not listed
 * falls back to a fixed result instead of failing.
 */
namespace Frontline.Core.Sim {
    public static class AviationRules {
        public const double WingSize = 12d;
        public const int AirfieldCapacity = 4;
        public const double WingMoney = 10d;
        public static EquipmentType Equipment(WingType t) {
            // Equipment values are the wing type's numeric value offset by 10; for example, a type
            // with value 2 maps to equipment value 12.
            return (EquipmentType)(10 + (int)t);
        }
        public static double RangeKm(WingType t) {
            switch (t) {
                case WingType.Bomber: return 1200;
                case WingType.Attack: return 400;
                case WingType.Fighter: return 600;
                // Any type other than Bomber, Attack or Fighter gets 800 km.
                default: return 800;
            }
        }
        public static double RadiusKm(AirMission m) {
            switch (m) {
                case AirMission.Recon: return 120;
                case AirMission.CloseSupport: return 100;
                case AirMission.Patrol: return 150;
                // Strike, and any mission not listed, has a radius of 0.
                default: return 0;
            }
        }
        public static double FuelPerHour(WingType t) {
            // Fighters and attack wings burn 3 per hour, bombers 5, and every other type 1.
            return (t == WingType.Fighter || t == WingType.Attack) ? 3 : (t == WingType.Bomber ? 5 : 1);
        }
        public static AirMission MissionFor(WingType t) {
            switch (t) {
                case WingType.Bomber: return AirMission.Strike;
                case WingType.Attack: return AirMission.CloseSupport;
                case WingType.Fighter: return AirMission.Patrol;
                default: return AirMission.Recon;
            }
        }
        public static string TypeName(WingType t) {
            switch (t) {
                case WingType.Bomber: return "Бомбардировщики";
                case WingType.Attack: return "Штурмовики";
                case WingType.Fighter: return "Истребители";
                // The default branch covers every type not named above, so it is not limited to a
                // single enum value.
                default: return "Разведчики";
            }
        }
        public static string MissionName(AirMission m) {
            switch (m) {
                case AirMission.Recon: return "Разведка";
                case AirMission.Strike: return "Удар";
                case AirMission.CloseSupport: return "Поддержка войск";
                case AirMission.Patrol: return "Патрулирование";
                default: return "На аэродроме";
            }
        }
    }
}
