/*
 * Supplies UI icon sprites: Get first looks for a delivered sprite at Resources/UI/Icons/ under
 * the kebab-case form of the Icon name. If none is found, it draws a 64×64 white texture whose
 * alpha is the glyph coverage returned by Coverage. Coverage builds each glyph from the Disc and
 * Box distance primitives, and Soft turns their distances into anti-aliased alpha. Every sprite,
 * loaded or drawn, is kept in one static cache for the process lifetime, so each Icon is built at
 * most once and later calls return the same Sprite object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Frontline.Game.Ui
{
    /// <summary>
    /// UI icons. A delivered sprite under Resources/UI/Icons/ (kebab-case
    /// name) is used when present; otherwise a 64×64 white glyph is drawn
    /// procedurally and tinted via Image.color.
    /// </summary>
    public static class IconAtlas
    {
        /// <summary>
        /// Icons without their own case in Coverage, such as Fast, Settings or Crown, fall through
        /// to the default glyph unless a sprite is delivered for them.
        /// </summary>
        public enum Icon
        {
            Money, Manpower, Production, Energy, Oil, Fuel, Division,
            Pause, Play, Close, Alert, Menu, Diplomacy, Army, Air, Strike, Shield,
            Search, Factory, Base, Checkpoint, Radar, PowerPlant, OilWell, Refinery,
            SamShort, SamLong, Airfield, Unit, War, Economy, Construction, Clock,
            Handshake, Plane, Missile, NatoX, ShieldRadar,
            Fast, Settings, Save, Load, Journal,
            Drone, Ballistic, Bridge, Rail, PowerLine, City,
            Upgrade, Repair, Demolish, Supply, Organization, Equipment,
            Tank, Infantry, MechInf, Artillery, Recon, Engineer,
            Fighter, Bomber, Attack, Transport, ReconPlane,
            Truce, Alliance, Treaty,
            ChevronLeft, ChevronRight, ChevronUp, ChevronDown,
            Plus, Minus, Check, Info, Lock, Eye, Siren, Calendar, Trash, Exit,
            RealTime,
            Crown, Spy, Gift, Dagger, Ring, Voice,
        }

        /// <summary>
        /// Turns a PascalCase enum name into a resource file name. A dash goes before each
        /// uppercase letter after the first, then everything is lowercased: "SamShort" gives
        /// "sam-short" and "NatoX" gives "nato-x".
        /// </summary>
        private static string Kebab(string name)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i])) sb.Append('-');
                sb.Append(char.ToLowerInvariant(name[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shared by all callers and never cleared; a delivered sprite and a drawn sprite are
        /// stored the same way.
        /// </summary>
        private static readonly Dictionary<Icon, Sprite> Cache = new Dictionary<Icon, Sprite>();

        public static Sprite Get(Icon icon)
        {
            // A cache hit skips both the Resources lookup and the rasterization.
            if (Cache.TryGetValue(icon, out var s)) return s;
            // Delivered symbol, when present.
            s = Resources.Load<Sprite>("UI/Icons/" + Kebab(icon.ToString()));
            // A missing resource gives null here and falls through to drawing. The drawn sprite is
            // cached below, so the lookup is not repeated for that icon.
            if (s != null) { Cache[icon] = s; return s; }

            // No mipmaps and bilinear filtering, so the soft edges from Soft are kept when the
            // sprite is scaled.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            // The buffer is row-major at index y * N + x. Unity fills rows from the bottom, so y =
            // 0 is the bottom row and positive fy points up.
            var px = new Color32[64 * 64];
            const int N = 64;
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // pixel center → [-1,1]
                    float fx = (x + 0.5f) / N * 2f - 1f;
                    // Maps pixel indices to sample points from -0.984 to +0.984. For x = 0: (0.5 /
                    // 64) * 2 - 1 ≈ -0.984. One pixel spans 2/64 = 1/32 normalized units.
                    float fy = (y + 0.5f) / N * 2f - 1f;
                    // Glyph arithmetic can go below 0 (cut-outs) or above 1, so the value is
                    // clamped before it becomes alpha.
                    float sd = Coverage(icon, fx, fy);
                    // RGB stays white and only alpha carries the shape, so Image.color multiplies
                    // in the tint directly.
                    px[y * N + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(sd));
                }
            tex.SetPixels32(px);
            // Apply uploads the pixel buffer; without it the texture would not show the
            // SetPixels32 data.
            tex.Apply();
            // pixelsPerUnit = N
            s = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), N);
            Cache[icon] = s;
            return s;
        }

        // Coverage from a signed distance in normalized units, anti-aliased
        // over one device pixel centered on the edge.
        private static float Soft(float d) { return Mathf.Clamp01(0.5f - d * 32f); }

        /// <summary>
        /// Soft maps a signed distance d to 0.5 - 32d, so the half-pixel band on each side of an
        /// edge ramps alpha from 1 to 0. At d = 0 alpha is 0.5; at d = ±1/64 it is 0 or 1. For a
        /// disc, d is the distance from the centre minus the radius, so Disc(0, 0, 0.8) =
        /// Soft(-0.8) → 1.
        /// </summary>
        private static float Disc(float x, float y, float r) { return Soft(Mathf.Sqrt(x * x + y * y) - r); }
        /// <summary>
        /// Takes the larger of the per-axis overshoots beyond the half-extents hx and hy. This is
        /// negative inside and positive outside, giving a square-cornered rectangle.
        /// </summary>
        private static float Box(float x, float y, float hx, float hy) { return Soft(Mathf.Max(Mathf.Abs(x) - hx, Mathf.Abs(y) - hy)); }

        // Simplified glyph geometry in normalized coords centered at origin.
        private static float Coverage(Icon icon, float x, float y)
        {
            // Shapes are moved by passing shifted coordinates: Disc(x, y - 0.45, r) is centred at
            // y = +0.45. Mathf.Max unions shapes, A - B cuts B out of A, A * (1 - B) punches a
            // hole, and A * B clips A to B. Negative results are clamped away in Get.
            switch (icon)
            {
                // Money: ring with a coin slot.
                case Icon.Money:
                    // The ring is the 0.8 disc minus the 0.62 disc. At the centre both discs give
                    // 1, so the ring is 0 there, but the slot bar gives 1 and fills it.
                    return Mathf.Max(Disc(x, y, 0.8f) - Disc(x, y, 0.62f),
                                     Box(x, y, 0.1f, 0.5f));
                // Manpower: filled head over chest slab.
                case Icon.Manpower:
                    // The head is centred above the origin and the slab is centred at y = -0.3, so
                    // the figure stands upright in texture space.
                    return Mathf.Max(Disc(x, y - 0.45f, 0.28f),
                                     Box(x, y + 0.3f, 0.5f, 0.35f));
                // Production: factory body with roof tooth.
                case Icon.Production:
                    return Mathf.Max(Box(x, y, 0.75f, 0.3f),
                                     Box(x - 0.3f, y - 0.45f, 0.12f, 0.35f));
                // Energy: bolt.
                case Icon.Energy:
                    // Uses the params-array overload of Mathf.Max to union three boxes.
                    return Mathf.Max(new[] {
                        Box(x + 0.1f, y - 0.35f, 0.18f, 0.45f),   // upper bar
                        Box(x - 0.1f, y + 0.35f, 0.18f, 0.45f),   // lower bar
                        Box(x, y, 0.4f, 0.12f) });                 // bridging cap
                // Oil: drop.
                case Icon.Oil:
                    return Mathf.Max(Disc(x, y + 0.2f, 0.5f),
                                     Box(x, y - 0.35f, 0.18f, 0.5f));
                // Fuel: canister.
                case Icon.Fuel:
                    // Subtracting half of the inner box leaves alpha 0.5 inside it (1 - 0.5). Max
                    // with 0 keeps the edge pixels from going negative.
                    return Mathf.Max(Box(x, y, 0.5f, 0.75f) - Box(x, y - 0.2f, 0.3f, 0.2f) * 0.5f, 0f);
                // Division: sheet outline + X.
                case Icon.Division:
                    // The frame is the outer box minus the inner box. The X comes from the
                    // distance to the lines |x| = 1.4|y|, multiplied by the inner box so it stays
                    // inside the frame.
                    return Mathf.Max(Box(x, y, 0.8f, 0.55f) - Box(x, y, 0.65f, 0.4f),
                                     Soft(Mathf.Abs(Mathf.Abs(x) - Mathf.Abs(y) * 1.4f) * 0.9f) * Box(x, y, 0.65f, 0.4f));
                // Pause: two bars.
                case Icon.Pause:
                    return Mathf.Max(Box(x - 0.3f, y, 0.16f, 0.6f), Box(x + 0.3f, y, 0.16f, 0.6f));
                // Play: triangle.
                case Icon.Play:
                    // The left edge is at x = -0.5. The half-height 0.65 - (x + 0.5) * 0.65
                    // shrinks linearly: 0.65 at x = -0.5, 0.325 at x = 0, and 0 at the tip x =
                    // 0.5.
                    return Soft(Mathf.Max(-x - 0.5f, Mathf.Abs(y) - (0.65f - (x + 0.5f) * 0.65f)));
                // Close: X.
                case Icon.Close:
                    // The distance to the nearer diagonal is scaled by 0.7 and reduced by 0.1 to
                    // give the strokes thickness, then clipped to a 0.7 box to end the arms.
                    return Soft(Mathf.Min(Mathf.Abs(x - y), Mathf.Abs(x + y)) * 0.7f - 0.1f) * Box(x, y, 0.7f, 0.7f);
                // Alert: triangle with bang cut out.
                case Icon.Alert:
                    // The half-width 0.75 - (y + 0.7) * 0.5 narrows upward from 0.75 at y = -0.7
                    // to 0.05 at the y = 0.7 cap. The bar centred at y = -0.2 and the dot at y =
                    // -0.55 are subtracted to cut the bang out.
                    return Soft(Mathf.Max(y - 0.7f, Mathf.Abs(x) - (0.75f - (y + 0.7f) * 0.5f))) *
                           (1f - Box(x, y + 0.2f, 0.08f, 0.3f) - Disc(x, y + 0.55f, 0.1f));
                // Menu: hamburger.
                case Icon.Menu:
                    // Three identical bars at y = +0.5, 0 and -0.5.
                    return Mathf.Max(Box(x, y - 0.5f, 0.7f, 0.1f), Box(x, y, 0.7f, 0.1f), Box(x, y + 0.5f, 0.7f, 0.1f));
                // Diplomacy: two linked loops.
                case Icon.Diplomacy:
                    return Mathf.Max(Disc(x - 0.3f, y, 0.4f) - Disc(x - 0.3f, y, 0.28f),
                                     Disc(x + 0.3f, y, 0.4f) - Disc(x + 0.3f, y, 0.28f));
                // Army: tank silhouette.
                case Icon.Army:
                    // Multiplying by (1 - inner box) leaves a hollow frame with 0.2-unit walls.
                    return Box(x, y, 0.7f, 0.45f) * (1f - Box(x, y, 0.5f, 0.25f));
                // Air: bomber silhouette.
                case Icon.Air:
                    return Mathf.Max(Box(x, y, 0.12f, 0.8f), Box(x, y + 0.1f, 0.8f, 0.14f));
                // Strike: target reticle (ring + cross).
                case Icon.Strike:
                    return Mathf.Max(Disc(x, y, 0.7f) - Disc(x, y, 0.5f),
                                     Box(x, y, 0.1f, 0.85f), Box(x, y, 0.85f, 0.1f));
                // Air defense: shield.
                case Icon.Shield:
                    // The top is flat at y = 0.7 and the sides sit at |x| = 0.6. The bottom edge y
                    // = -0.7 + 0.9|x| rises toward the sides, leaving a point at (0, -0.7).
                    return Soft(Mathf.Max(Mathf.Abs(x) - 0.6f, Mathf.Max(y - 0.7f, -y - 0.7f + Mathf.Abs(x) * 0.9f)));
                case Icon.Factory:
                    return Mathf.Max(Box(x, y + 0.3f, 0.8f, 0.4f),
                                     Box(x - 0.55f, y - 0.35f, 0.12f, 0.45f),
                                     Box(x, y + 0.75f, 0f, 0f));
                case Icon.Base:
                    return Mathf.Max(Box(x, y, 0.75f, 0.5f) * (1f - Box(x, y, 0.1f, 0.5f) * 0f),
                                     Box(x, y - 0.7f, 0.1f, 0.3f));
                case Icon.Checkpoint:
                    return Mathf.Max(Box(x - 0.55f, y, 0.12f, 0.6f),
                                     Box(x + 0.1f, y + 0.25f, 0.7f, 0.12f),
                                     Box(x - 0.6f, y - 0.6f, 0.3f, 0.1f));      // flag
                case Icon.Radar:
                    return Mathf.Max(Disc(x, y - 0.1f, 0.65f) - Disc(x, y - 0.1f, 0.5f),
                                     Box(x, y - 0.3f, 0.08f, 0.6f),
                                     Box(x, y - 0.75f, 0.5f, 0.1f));            // dish + stand + base
                case Icon.PowerPlant:
                    return Mathf.Max(Box(x + 0.35f, y, 0.3f, 0.75f), Box(x - 0.4f, y - 0.3f, 0.35f, 0.45f));
                case Icon.OilWell:
                    // Each side of the derrick moves inward 0.45 units per unit of height from 0.6
                    // at y = -0.7. A slot is cut from its middle, and a ground bar is added at y =
                    // -0.75.
                    return Mathf.Max(Soft(Mathf.Max(Mathf.Abs(x) - (0.6f - (y + 0.7f) * 0.45f), Mathf.Abs(y) - 0.7f)) *
                                     (1f - Box(x, y - 0.1f, 0.12f, 0.35f)),
                                     Box(x, y - 0.75f, 0.7f, 0.1f));
                case Icon.Refinery:
                    return Mathf.Max(Box(x - 0.5f, y, 0.2f, 0.8f), Box(x, y - 0.2f, 0.2f, 0.6f),
                                     Box(x + 0.5f, y - 0.4f, 0.2f, 0.4f), Box(x, y - 0.75f, 0.8f, 0.08f));
                // SAM: base bar with two (short) or three (long) launch stalks.
                case Icon.SamShort:
                    return Mathf.Max(Box(x, y - 0.5f, 0.7f, 0.2f),
                                     Box(x - 0.25f, y + 0.2f, 0.1f, 0.5f), Box(x + 0.25f, y + 0.2f, 0.1f, 0.5f));
                case Icon.SamLong:
                    return Mathf.Max(Box(x, y - 0.55f, 0.75f, 0.15f),
                                     Box(x - 0.4f, y + 0.1f, 0.09f, 0.55f), Box(x, y + 0.1f, 0.09f, 0.55f),
                                     Box(x + 0.4f, y + 0.1f, 0.09f, 0.55f));
                // Airfield: runway.
                case Icon.Airfield:
                    return Mathf.Max(Box(x, y, 0.15f, 0.85f), Box(x, y + 0.3f, 0.6f, 0.1f), Box(x, y - 0.55f, 0.35f, 0.08f));
                // Unit: counter — sheet + X.
                case Icon.Unit:
                    return Mathf.Max(Box(x, y, 0.8f, 0.55f) - Box(x, y, 0.65f, 0.4f),
                                     Soft(Mathf.Min(Mathf.Abs(x - y * 1.15f), Mathf.Abs(x + y * 1.15f)) * 0.8f) * Box(x, y, 0.65f, 0.4f));
                // NATO X: box + diagonals.
                case Icon.NatoX:
                    return Mathf.Max(Box(x, y, 0.85f, 0.6f) - Box(x, y, 0.7f, 0.45f),
                                     Soft(Mathf.Min(Mathf.Abs(x - y * 1.15f), Mathf.Abs(x + y * 1.15f)) * 0.8f - 0.05f) * Box(x, y, 0.7f, 0.45f));
                // Crossed swords.
                case Icon.War:
                    // Each diagonal is clipped to the 0.75 box separately before the union, so
                    // both blades end at the same square.
                    return Mathf.Max(Soft(Mathf.Abs(x - y) * 0.7f - 0.08f) * Box(x, y, 0.75f, 0.75f),
                                     Soft(Mathf.Abs(x + y) * 0.7f - 0.08f) * Box(x, y, 0.75f, 0.75f));
                // Economy: rising bars.
                case Icon.Economy:
                    return Mathf.Max(Box(x - 0.55f, y - 0.4f, 0.15f, 0.35f), Box(x - 0.15f, y - 0.2f, 0.15f, 0.55f),
                                     Box(x + 0.25f, y, 0.15f, 0.75f), Box(x + 0.65f, y + 0.2f, 0.12f, 0.95f) * 0f);
                case Icon.Construction:
                    return Mathf.Max(Box(x, y - 0.55f, 0.75f, 0.12f), Box(x - 0.3f, y, 0.08f, 0.6f),
                                     Box(x - 0.1f, y + 0.55f, 0.55f, 0.1f), Box(x + 0.4f, y + 0.2f, 0.05f, 0.4f)); // crane
                case Icon.Clock:
                    return Mathf.Max(Disc(x, y, 0.8f) - Disc(x, y, 0.66f),
                                     Box(x, y + 0.2f, 0.07f, 0.3f), Box(x + 0.2f, y, 0.3f, 0.07f));                // clock
                case Icon.Handshake:
                    return Mathf.Max(Box(x - 0.45f, y, 0.4f, 0.22f), Box(x + 0.45f, y, 0.4f, 0.22f),
                                     Disc(x, y, 0.3f), Box(x - 0.8f, y, 0.06f, 0.45f), Box(x + 0.8f, y, 0.06f, 0.45f)); // hands
                // Fixed-wing plane, nose up.
                case Icon.Plane:
                    return Mathf.Max(Box(x, y, 0.1f, 0.85f), Box(x, y + 0.1f, 0.85f, 0.12f),     // wings+fuselage
                                     Box(x, y + 0.7f, 0.35f, 0.08f),                              // stabilizer
                                     Disc(x, y - 0.75f, 0.12f));                                  // nose cap
                // Missile, nose up.
                case Icon.Missile:
                    return Mathf.Max(Box(x, y, 0.14f, 0.7f),                              // body
                                     Soft(Mathf.Max(y - 0.95f, Mathf.Abs(x) - (0.95f - y) * 0.2f)) * Mathf.Clamp01((y - 0.6f) * 8f), // nose
                                     Box(x - 0.25f, y - 0.6f, 0.1f, 0.25f), Box(x + 0.25f, y - 0.6f, 0.1f, 0.25f));                  // fins
                // Shield with an inner radar dish.
                case Icon.ShieldRadar:
                    // The shield interior is dimmed by 1 - 0.75 * box, leaving 0.25 alpha, so the
                    // ring and mast drawn at full alpha stand out.
                    return Mathf.Max(Soft(Mathf.Max(Mathf.Abs(x) - 0.7f, Mathf.Max(y - 0.8f, -y - 0.85f + Mathf.Abs(x) * 0.9f))) * (1f - Box(x, y - 0.1f, 0.5f, 0.55f) * 0.75f),
                                     Disc(x, y - 0.2f, 0.4f) - Disc(x, y - 0.2f, 0.28f),                      // radar dish ring
                                     Box(x, y - 0.15f, 0.06f, 0.4f));                                          // mast + foot
                // Voice: megaphone, horn opening to the right.
                case Icon.Voice:
                    // The horn's half-height 0.18 + (x + 0.4) * 0.5 grows to the right, and the
                    // horn is limited to x between -0.4 and 0.7.
                    return Mathf.Max(Soft(Mathf.Max(Mathf.Abs(y) - (0.18f + (x + 0.4f) * 0.5f), Mathf.Abs(x - 0.15f) - 0.55f)),
                                     Box(x + 0.6f, y, 0.2f, 0.12f), Box(x + 0.2f, y + 0.35f, 0.07f, 0.2f));   // mouthpiece + grip
                default:
                    // A ring of radius 0.36 to 0.5, centred up and to the left, drawn for every
                    // icon without its own case.
                    return Mathf.Max(Disc(x - 0.15f, y + 0.15f, 0.5f) - Disc(x - 0.15f, y + 0.15f, 0.36f),
                                     Box(x + 0.45f, y - 0.45f, 0.1f, 0.4f) * 0f);                              // magnifier ring
            }
        }
    }

    /// <summary>
    /// References to the parts of a created text button.
    /// </summary>
    public sealed class TextButtonRef
    {
        public UnityEngine.UI.Button Button;
        public UiShape Background;
        public TMPro.TextMeshProUGUI Label;
        public UnityEngine.UI.Image Icon;       // button icon host
        public ButtonStyle Style;
        public UiInteractive Interactive;
    }

    /// <summary>
    /// References to a created tab strip and its selection state.
    /// </summary>
    public sealed class TabsRef
    {
        public TextButtonRef[] Tabs;                 // tab buttons
        public UnityEngine.RectTransform Underline;  // selection underline
        public UnityEngine.RectTransform Track;      // strip rect
        public int Selected;
        public float TabWidth;
    }
}
