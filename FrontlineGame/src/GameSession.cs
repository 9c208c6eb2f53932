using Frontline.Core.Save;
using Frontline.Core.Sim;
using Frontline.Core.World;

namespace Frontline.Game
{
    // Состояние, передаваемое между главным меню и боем.
    public static class GameSession
    {
        /// <summary>
        /// Read by the match scene after the menu sets them; static, so they survive the scene
        /// load.
        /// </summary>
        public static Simulation PendingSim;
        public static SaveMeta PendingMeta;
        public static ulong NewSeed;
        public static WorldGenSettings NewWorld;      // параметры выбранного мира для новой игры
        /// <summary>
        /// Returns a new settings object on each read, so changes made by a caller do not carry
        /// over to the next read.
        /// </summary>
        public static WorldGenSettings MenuWorld => new WorldGenSettings { Seed = 1, Rich = true, Countries = 4 };
        public static NewGameOptions NewOptions;
        /// <summary>
        /// -1 means no country has been chosen.
        /// </summary>
        public static int NewCountry = -1;            // страна игрока
        public static int Difficulty = 1;             // сложность новой игры
    }
}
