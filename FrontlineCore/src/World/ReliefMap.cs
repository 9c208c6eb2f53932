using System;
using Clipper2Lib;
using Frontline.Core.Geometry;

namespace Frontline.Core.World;

/// <summary>
/// Procedural heightfield for a <see cref="WorldMap"/>, generated deterministically from a
/// seed on a regular grid of cells, so it can be regenerated on demand.
///
/// Three things carry the relief:
/// <list type="bullet">
/// <item>A mountains zone is raised with ridged noise, peaks reaching about 2500 m,
/// with soft edges that fall back to the lowland.</item>
/// <item>A hills zone is raised gently with a lighter ridge profile, up to about 600 m.</item>
/// <item>All land gets a gently undulating base of up to 250 m.</item>
/// </list>
/// The whole lift fades out towards the coast, and sea stays at exactly zero
/// (shore included, so the surf regions stay on one plane).
/// </summary>
public sealed class ReliefMap
{
    public int Cols { get; private set; }

    public int Rows { get; private set; }

    /// <summary>Coverage bounds in world centimetres.</summary>
    public Rect64 Bounds { get; private set; }

    /// <summary>Edge of one cell, km.</summary>
    public double CellKm { get; private set; }

    /// <summary>Height above sea level per cell, in metres, row-major. Sea is exactly 0.</summary>
    public float[] HeightM { get; private set; } = null!;

    /// <summary>
    /// Hillshade per cell, 0..255, row-major: the surface lit from the north-west at 45°.
    /// </summary>
    public byte[] Shade { get; private set; } = null!;

    /// <summary>
    /// Raise every land cell of <paramref name="map"/> according to its terrain zones.
    /// </summary>
    public static ReliefMap Build(WorldMap map, ulong seed, double cellKm = 1.0)
    {
        Rect64 b = map.Bounds;
        double cell = cellKm * Units.CmPerKm; // km → world centimetres
        // Cells are rounded up so the grid covers the whole bounds; the last column and row may
        // reach past them.
        int cols = (int)Math.Ceiling((b.right - b.left) / cell);
        int rows = (int)Math.Ceiling((b.bottom - b.top) / cell);
        int n = cols * rows;

        // Land, mountains and hills are all rasterised against the same origin and cell size, so
        // one index i names one cell in every array.
        bool[] land = Raster.Mask(map.Land, b.left, b.top, cell, cols, rows);

        // zone footprints as 0..1 flags, soft-edged by the blur below
        var mountain = new float[n];
        foreach (TerrainZone z in map.Terrain)
            if (z.Type == TerrainType.Mountains)
                Raster.Fill(z.Area, b.left, b.top, cell, cols, rows,
                    (r, c0, c1) =>
                    {
                        for (int c = c0; c <= c1; c++) mountain[r * cols + c] = 1f;
                    });

        // hills are kept as their own field so they get their own, lighter ridge profile below
        float[]? hillsField = null;
        foreach (TerrainZone z in map.Terrain)
            if (z.Type == TerrainType.Hills)
            {
                // The hills array is allocated only when a hills zone exists, and later steps skip
                // it while it is null.
                hillsField ??= new float[n];
                float[] hf = hillsField;
                Raster.Fill(z.Area, b.left, b.top, cell, cols, rows,
                    (r, c0, c1) =>
                    {
                        for (int c = c0; c <= c1; c++) hf[r * cols + c] = 1f;
                    });
            }

        // land/sea flag, blurred over ~8 km (in whole cells) so the relief climbs
        // gradually away from the coast
        var remote = new float[n];
        for (int i = 0; i < n; i++) remote[i] = land[i] ? 1f : 0f;
        // Blur radius in cells: 6 km / cellKm halved, at least 1; at 1 km cells, radius 3.
        int smooth = Math.Max(1, (int)Math.Round(6.0 / cellKm / 2));
        BoxBlur(mountain, cols, rows, smooth, 3);
        if (hillsField != null) BoxBlur(hillsField, cols, rows, smooth, 3);
        // At 1 km cells the radius is 4; three box passes approximate a Gaussian falloff.
        int reach = Math.Max(1, (int)Math.Round(8.0 / cellKm / 2));
        BoxBlur(remote, cols, rows, reach, 3);

        // one noise, sampled at a broad frequency for the ridges and a finer one for the
        // lowland undulation
        var noise = new Noise(new DeterministicRandom(DeterministicRandom.Combine(seed, 9, 0)));
        // Sea cells are skipped below and keep the zero they start with.
        var h = new float[n];
        double ridgeFreq = 1.0 / (40.0 / cellKm);
        double baseFreq = 1.0 / (15.0 / cellKm);
        for (int r = 0; r < rows; r++)
        for (int c = 0; c < cols; c++)
        {
            int i = r * cols + c;
            if (!land[i]) continue;

            double bx = c * baseFreq, by = r * baseFreq;
            double m = Fbm(noise, bx, by, 3) * 250.0; // lowland undulation: 0..250 m
            // Mountain lift is skipped where the blurred footprint has decayed to near nothing.
            if (mountain[i] > 0.002f)
            {
                double ridge = Ridged(noise, c * ridgeFreq, r * ridgeFreq, 5);
                // With mountain weight 1 and ridge in 0..1, the lift spans 750 to 2500 m on top of
                // the lowland.
                m += mountain[i] * (0.3 + 0.7 * ridge) * 2500.0; // peaks up to ≈ 2500 m
            }

            // hills: a light, low ridge profile on top of their own gentle rise
            if (hillsField is { } hf && hf[i] > 0.002f)
            {
                // Higher frequency and the offsets give hills a ridge pattern distinct from
                // mountains while sharing the same noise.
                double ridge = Ridged(noise, c * ridgeFreq * 2.2 + 31, r * ridgeFreq * 2.2 + 17, 4);
                m += hf[i] * (0.35 + 0.65 * ridge) * 600.0;
            }

            // far from the sea the lift is full; the blur above grades it from 0 at the surf
            double coastFactor = Math.Max(0, Math.Min(1, (remote[i] - 0.5) * 2));
            h[i] = (float)(m * coastFactor);
        }

        // surface normals by central differences, lit from the north-west at 45°
        var shade = new byte[n];
        double p = cellKm * 1000; // one grid step, metres
        const double lightAz = 315d * Math.PI / 180, lightEl = 45d * Math.PI / 180; // NW sun
        double lx = Math.Sin(lightAz) * Math.Cos(lightEl); // east
        double ly = Math.Cos(lightAz) * Math.Cos(lightEl); // north
        double lz = Math.Sin(lightEl); // up
        for (int r = 0; r < rows; r++)
        {
            // Neighbour indices are clamped at the grid edge, and the divisor below uses the
            // actual step so edges get one-sided differences.
            int r0 = Math.Max(0, r - 1), r1 = Math.Min(rows - 1, r + 1);
            for (int c = 0; c < cols; c++)
            {
                int c0 = Math.Max(0, c - 1), c1 = Math.Min(cols - 1, c + 1);
                double dE = (h[r * cols + c1] - h[r * cols + c0]) / ((c1 - c0) * p) * 4; // vertical exaggeration
                double dN = (h[r1 * cols + c] - h[r0 * cols + c]) / ((r1 - r0) * p) * 4;
                // Rows grow southwards, so the north slope has its sign flipped from dN.
                double nx = -dE, ny = dN, nz = 1;
                double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                double dot = (nx * lx + ny * ly + nz * lz) / len;
                // Slopes facing away from the light give a negative dot product and clamp to 0.
                shade[r * cols + c] = (byte)Math.Max(0, Math.Min(255, Math.Round(dot * 255)));
            }
        }

        return new ReliefMap
        {
            Cols = cols, Rows = rows, Bounds = b, CellKm = cellKm,
            HeightM = h, Shade = shade
        };
    }

    /// <summary>Peak relief of a mountains zone, metres.</summary>
    public const float MountainAmplitudeM = 2500f;

    /// <summary>
    /// Not used by Build, which hard-codes 250 m for the lowland and 600 m for hills.
    /// </summary>
    public const float HillAmplitudeM = 250f;

    public const float FoothillAmplitudeM = 600f;

    /// <summary>Separable box blur in place: <paramref name="passes"/> horizontal + vertical pairs with a running sum.</summary>
    static void BoxBlur(float[] data, int cols, int rows, int radius, int passes)
    {
        // One scratch line serves both directions, so it is sized to the longer of the two.
        var tmp = new float[Math.Max(cols, rows)];
        for (int pass = 0; pass < passes; pass++)
        {
            for (int r = 0; r < rows; r++)
            {
                int off = r * cols;
                float sum = 0;
                // Edge samples are repeated past the border, so the window always averages
                // 2*radius + 1 values and stays unbiased at the edges.
                for (int k = -radius; k <= radius; k++) sum += data[off + Clamp(k, cols)];
                for (int c = 0; c < cols; c++)
                {
                    tmp[c] = sum / (2 * radius + 1);
                    // Running sum: add the sample entering the window and drop the one leaving,
                    // constant cost per cell whatever the radius.
                    sum += data[off + Clamp(c + radius + 1, cols)] - data[off + Clamp(c - radius, cols)];
                }

                Array.Copy(tmp, 0, data, off, cols);
            }

            for (int c = 0; c < cols; c++)
            {
                float sum = 0;
                for (int k = -radius; k <= radius; k++) sum += data[Clamp(k, rows) * cols + c];
                for (int r = 0; r < rows; r++)
                {
                    tmp[r] = sum / (2 * radius + 1);
                    sum += data[Clamp(r + radius + 1, rows) * cols + c] - data[Clamp(r - radius, rows) * cols + c];
                }

                for (int r = 0; r < rows; r++) data[r * cols + c] = tmp[r];
            }
        }
    }

    static int Clamp(int v, int size) => v < 0 ? 0 : v >= size ? size - 1 : v;

    static double Fbm(Noise noise, double x, double y, int octaves)
    {
        double sum = 0, amp = 0.5, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            sum += noise.Value(x, y) * amp;
            norm += amp;
            x *= 2;
            y *= 2;
            amp *= 0.5;
        }

        // Dividing by the summed amplitudes keeps the result in the noise's 0..1 range for any
        // octave count.
        return sum / norm;
    }

    static double Ridged(Noise noise, double x, double y, int octaves)
    {
        double sum = 0, amp = 0.5, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            // Folding the 0..1 value around 0.5 makes sharp crests where noise crosses the middle;
            // squaring narrows them.
            double ridge = 1 - Math.Abs(noise.Value(x, y) * 2 - 1);
            sum += ridge * ridge * amp;
            norm += amp;
            x *= 2;
            y *= 2;
            amp *= 0.5;
        }

        return sum / norm;
    }

    /// <summary>Lattice noise with smooth interpolation, seeded per map.</summary>
    sealed class Noise
    {
        readonly byte[] _perm = new byte[512];
        readonly float[] _values = new float[256];

        public Noise(DeterministicRandom rng)
        {
            var p = new byte[256];
            for (int i = 0; i < 256; i++) p[i] = (byte)i;
            // Fisher–Yates shuffle driven by the seeded generator, so one seed always gives the
            // same permutation.
            for (int i = 255; i > 0; i--)
            {
                int j = (int)rng.Range(0, i + 1);
                (p[i], p[j]) = (p[j], p[i]);
            }

            // The table is doubled to 512 entries, although Lattice masks every index to 0..255.
            for (int i = 0; i < 512; i++) _perm[i] = p[i & 255];
            for (int i = 0; i < 256; i++) _values[i] = (float)rng.NextDouble();
        }

        float Lattice(int x, int y) => _values[_perm[(_perm[x & 255] + (y & 255)) & 255]];

        public double Value(double x, double y)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            double tx = x - xi, ty = y - yi;
            // Smoothstep weights give the interpolation a zero slope at lattice points, removing
            // visible grid creases.
            double sx = tx * tx * (3 - 2 * tx), sy = ty * ty * (3 - 2 * ty);
            double a = Lattice(xi, yi), b = Lattice(xi + 1, yi);
            double c = Lattice(xi, yi + 1), d = Lattice(xi + 1, yi + 1);
            return a + (b - a) * sx + (c - a) * sy + (a - b - c + d) * sx * sy;
        }
    }
}
