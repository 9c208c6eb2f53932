using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Save;
using System;
using System.Collections.Generic;

namespace Frontline.Core.World
{
    /// <summary>
    /// Карта мира: суша, зоны местности, реки, дороги, железные дороги, мосты и
    /// нефтяные месторождения.
    /// </summary>
    public sealed class WorldMap
    {
        private readonly Rect64 _landBounds;

        /// <summary>Рельеф задан растром: <see cref="TerrainAt"/> читает сетку, а не полигоны.</summary>
        [SaveSince(6)] private readonly bool _rasterTerrain;

        /// <summary>Ленивый кэш рельефа сеткой 1 км для <see cref="TerrainAt"/>.</summary>
        [Transient]
        private byte[] _terrainGrid;
        [Transient] private int _gridCols, _gridRows;

        /// <summary>Границы мира.</summary>
        public Rect64 Bounds { get; }

        /// <summary>Суша.</summary>
        public Paths64 Land { get; }

        /// <summary>Упорядоченные зоны. Порядок задаёт приоритет в <see cref="TerrainAt"/>.</summary>
        public IReadOnlyList<TerrainZone> Terrain { get; }

        /// <summary>Линии рек.</summary>
        public IReadOnlyList<Path64> RiverLines { get; }

        /// <summary>Карта дорог (archery.md §6.1).</summary>
        public IReadOnlyList<Road> Roads { get; }

        /// <summary>Пространственный индекс дорог.</summary>
        public RoadIndex RoadIndex { get; }

        /// <summary>Железные дороги (archery.md §6.1).</summary>
        public IReadOnlyList<Railway> Railways { get; }

        /// <summary>Пространственный индекс железных дорог.</summary>
        public RailIndex RailIndex { get; }

        /// <summary>Мосты дорог и железных дорог через реки.</summary>
        public IReadOnlyList<Bridge> Bridges { get; }

        /// <summary>Нефтяные месторождения (archery.md §3.9).</summary>
        public IReadOnlyList<OilField> OilFields { get; }

        /// <summary>Растровый ландшафт. False — рельеф задан полигонными зонами.</summary>
        public bool Rich => _rasterTerrain;

        /// <summary>Тип местности в точке; вне зон — равнина.</summary>
        public TerrainType TerrainAt(Point64 p)
        {
            if (_rasterTerrain)
            {
                var grid = TerrainGrid();
                // 100,000 cm is 1 km, the same cell size as in TerrainGrid; integer division
                // truncates toward zero, so points just left of or above the origin also land in
                // cell 0.
                int gx = (int)((p.X - Bounds.left) / 100_000L);
                int gy = (int)((p.Y - Bounds.top) / 100_000L);
                return gx >= 0 && gy >= 0 && gx < _gridCols && gy < _gridRows
                    ? (TerrainType)grid[gy * _gridCols + gx]
                    : TerrainType.Plains;
            }
            for (int i = 0; i < Terrain.Count; i++)
                if (Terrain[i].Contains(p)) return Terrain[i].Type;
            return TerrainType.Plains;
        }

        private byte[] TerrainGrid()
        {
            // Double-checked lazy init: a read without the lock sees either null or the finished
            // grid, because _terrainGrid is assigned last, after the column and row counts.
            var existing = _terrainGrid;
            if (existing != null) return existing;
            lock (this)
            {
                if (_terrainGrid != null) return _terrainGrid;
                const double cell = 100_000; // 1 км
                int cols = (int)Math.Ceiling((Bounds.right - Bounds.left) / cell);
                int rows = (int)Math.Ceiling((Bounds.bottom - Bounds.top) / cell);
                var grid = new byte[cols * rows];
                // Обратный порядок: более ранняя (приоритетнее) зона пишется поверх поздней,
                // как и при переборе зон в TerrainAt (F12).
                for (int zi = Terrain.Count - 1; zi >= 0; zi--)
                {
                    // The type is stored as a byte, so TerrainType values must fit in 0–255; cells
                    // that no zone covers stay 0.
                    byte code = (byte)Terrain[zi].Type;
                    Raster.Fill(Terrain[zi].Area, Bounds.left, Bounds.top, cell, cols, rows,
                        (r, c0, c1) => { for (int c = c0; c <= c1; c++) grid[r * cols + c] = code; });
                }
                _gridCols = cols;
                _gridRows = rows;
                _terrainGrid = grid;
                return grid;
            }
        }

        /// <summary>Точка на суше? (F7)</summary>
        public bool IsLand(Point64 p)
        {
            // Предфильтр по ограничивающему прямоугольнику суши.
            if (p.X < _landBounds.left || p.X > _landBounds.right
                || p.Y < _landBounds.top || p.Y > _landBounds.bottom) return false;
            return Geo.Contains(Land, p);
        }

        public WorldMap(Rect64 bounds, Paths64 land, IReadOnlyList<TerrainZone> terrain,
                        IReadOnlyList<Path64> riverLines,
                        IReadOnlyList<Road> roads = null, IReadOnlyList<Railway> railways = null,
                        IReadOnlyList<OilField> oilFields = null,
                        bool rasterTerrain = false)
        {
            _rasterTerrain = rasterTerrain;
            Bounds = bounds;
            Land = land;
            Terrain = terrain;
            RiverLines = riverLines;
            Roads = roads ?? new List<Road>();
            // The road index, rail index and bridges are all built from the lists as passed; they
            // are not rebuilt if those lists change later.
            RoadIndex = new RoadIndex(Roads);
            Railways = railways ?? new List<Railway>();
            RailIndex = new RailIndex(Railways);
            Bridges = BridgeBuilder.Build(Roads, Railways, RiverLines);
            OilFields = oilFields ?? new List<OilField>();
            // An empty land set has default bounds, and the prefilter in IsLand relies on them.
            _landBounds = land.Count > 0 ? Clipper.GetBounds(land) : default;
        }
    }
}
