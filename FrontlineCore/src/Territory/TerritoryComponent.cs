/*
 * Represents one connected region of a country as polygon parts, each tied to the chunk it lies
 * in. The constructor sums the parts' signed Clipper areas, unions their bounding boxes and
 * indexes part positions by chunk. Contains then looks only at parts in the point's chunk, rejects
 * by bounding box and runs the exact polygon test last.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.World;

namespace Frontline.Core.Territory
{
    /// <summary>
    /// A connected piece of one country's territory, stored as one part per chunk.
    /// </summary>
    public sealed class TerritoryComponent
    {
        /// <summary>
        /// Must map points to the same chunk keys as PartChunks uses, otherwise Contains finds no
        /// parts and returns false.
        /// </summary>
        private readonly Func<Point64, ChunkKey> _chunkAt;

        public CountryId Owner { get; }
        public double AreaM2 { get; }
        public Rect64 Bounds { get; }
        /// <summary>The chunks this component touches, and one part per chunk.</summary>
        public IReadOnlyList<ChunkKey> PartChunks { get; }
        public IReadOnlyList<Paths64> Parts { get; }
        public IReadOnlyList<Rect64> PartBounds { get; }

        private readonly Dictionary<ChunkKey, List<int>> _byChunk = new();

        internal TerritoryComponent(CountryId owner, List<ChunkKey> chunks, List<Paths64> parts,
            List<Rect64> partBounds, Func<Point64, ChunkKey> chunkAt)
        {
            Owner = owner;
            PartChunks = chunks;
            Parts = parts;
            PartBounds = partBounds;
            _chunkAt = chunkAt;

            double area = 0;
            // Starts inverted so the first part's box sets every edge; with no parts it stays
            // inverted.
            var bounds = new Rect64(long.MaxValue, long.MaxValue, long.MinValue, long.MinValue);
            for (int i = 0; i < parts.Count; i++)
            {
                area += Clipper.Area(parts[i]);
                var r = partBounds[i];
                if (r.left < bounds.left) bounds.left = r.left;
                if (r.top < bounds.top) bounds.top = r.top;
                if (r.right > bounds.right) bounds.right = r.right;
                if (r.bottom > bounds.bottom) bounds.bottom = r.bottom;
                if (!_byChunk.TryGetValue(chunks[i], out var list))
                    _byChunk[chunks[i]] = list = new List<int>();
                list.Add(i);
            }
            // The summed area is in square centimetres and is converted to square metres.
            AreaM2 = Units.SqCmToSqM(area);
            Bounds = bounds;
        }

        public bool Contains(Point64 p)
        {
            if (!_byChunk.TryGetValue(_chunkAt(p), out var list)) return false;
            foreach (int i in list)
            {
                var r = PartBounds[i];
                if (p.X < r.left || p.X > r.right || p.Y < r.top || p.Y > r.bottom) continue;
                if (Geo.Contains(Parts[i], p)) return true;
            }
            return false;
        }
    }
}
