namespace Frontline.Core.World
{
    /// <summary>Поправки рельефа из <c>design/archery.md</c> §3.</summary>
    public static class TerrainRules
    {
        /// <summary>Множители зоны (settlement, engineer, motor); для прочих типов — 1 (F5).</summary>
        public static (double settlement, double engineer, double motor) Get(TerrainType type)
        {
            // Zone multipliers as (settlement, engineer, motor); e.g. mountains cut settlement to
            // 0.4 and make engineering 1.8 times as costly.
            return type switch
            {
                TerrainType.Forest => (0.7, 1.3, 0.8),
                TerrainType.Marsh => (0.5, 1.2, 0.8),
                TerrainType.Mountains => (0.4, 1.8, 0.6),
                TerrainType.River => (0.3, 1.5, 1.0),
                TerrainType.Hills => (0.7, 1.4, 0.8),
                TerrainType.Taiga => (0.6, 1.35, 0.75),
                TerrainType.Tundra => (0.75, 1.0, 0.9),
                TerrainType.Steppe => (1.0, 0.85, 1.15),
                TerrainType.Desert => (0.85, 0.9, 1.1),
                _ => (1, 1, 1),
            };
        }

        /// <summary>Приоритет на пересечении: вода и скалы сильнее растительности (archery.md F12/§5.1).</summary>
        public static readonly TerrainType[] Precedence =
            { TerrainType.River, TerrainType.Mountains, TerrainType.Marsh, TerrainType.Forest };

        /// <summary>Приоритет для богатого ландшафта: вода и скалы сильнее растительности.</summary>
        public static readonly TerrainType[] RichPrecedence = {
            TerrainType.River, TerrainType.Mountains, TerrainType.Hills, TerrainType.Marsh,
            TerrainType.Forest, TerrainType.Taiga, TerrainType.Tundra, TerrainType.Steppe,
            TerrainType.Desert,
        };
    }
}
