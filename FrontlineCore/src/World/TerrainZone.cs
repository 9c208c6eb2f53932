using Clipper2Lib;
using Frontline.Core.Geometry;

namespace Frontline.Core.World
{
    /// <summary>
    /// Зона ландшафта: полигон одного типа местности (archery.md §3).
    /// </summary>
    public sealed class TerrainZone
    {
        public TerrainType Type { get; }

        /// <summary>Площадь. Объект относится к зоне при попадании точки (F6).</summary>
        public Paths64 Area { get; }

        /// <summary>Ограничивающий прямоугольник — предфильтр для <see cref="Contains"/>.</summary>
        public Rect64 Bounds { get; }

        public TerrainZone(TerrainType type, Paths64 area)
        {
            Type = type;
            Area = area;
            Bounds = area.Count > 0 ? Clipper.GetBounds(area) : default;
        }

        /// <summary>Точка внутри или на границе полигона (F6: полигон включает границу).</summary>
        public bool Contains(Point64 p)
        {
            // An empty area has default bounds, so return before the bounds test.
            if (Area.Count == 0) return false;
            // The inclusive comparisons keep points on the boundary, as F6 requires.
            if (p.X < Bounds.left || p.X > Bounds.right || p.Y < Bounds.top || p.Y > Bounds.bottom)
                return false;
            return Geo.Contains(Area, p);
        }
    }
}
