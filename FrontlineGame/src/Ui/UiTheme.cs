using System.Collections.Generic;
using Frontline.Core.Sim;
using TMPro;
using UnityEngine;

namespace Frontline.Game.Ui
{
    /// <summary>
    /// Shared palette, spacing and fonts for the in-game UI: translucent navy
    /// panels that let the battlefield read through, semantic colours and
    /// font assets with OS fallbacks.
    /// </summary>
    public static class UiTheme
    {
        // Surfaces. Panels are translucent so the map reads through.
        public static readonly Color WinTop = C("#131C27", 0.985f);
        public static readonly Color WinBottom = C("#0B1119", 0.985f);
        public static readonly Color Card = C("#141E2A", 0.985f);     // row background
        public static readonly Color Control = C("#18232F", 1f);      // button / combobox
        public static readonly Color ControlHover = C("#213144", 1f);
        public static readonly Color ControlPress = C("#1A2736", 1f);
        public static readonly Color Inset = C("#070B10", 0.75f);     // value chip
        public static readonly Color Line = C("#2A3B52", 1f);
        public static readonly Color LineSoft = C("#1C2839", 1f);
        public static readonly Color LineBright = C("#3D5674", 1f);

        // Accent: cold steel-blue (tab underline, checks, focus rings).
        public static readonly Color Accent = C("#4DB3FF", 1f);
        public static readonly Color AccentDeep = C("#1C5C93", 1f);
        public static readonly Color AccentHover = C("#2370B0", 1f);

        // Semantic colours.
        public static readonly Color Danger = C("#F0505A", 1f);       // damage, enemy urgency, negative forecast
        public static readonly Color DangerDeep = C("#5B1C22", 1f);
        public static readonly Color DangerHover = C("#742229", 1f);
        public static readonly Color Warn = C("#FFB547", 1f);         // caution, at-war
        public static readonly Color WarnDeep = C("#5A4114", 1f);
        public static readonly Color WarnHover = C("#6E5018", 1f);
        public static readonly Color Good = C("#4CD08A", 1f);         // resources, positive forecast
        public static readonly Color GoodDeep = C("#1D4D35", 1f);

        // Text is cool white / grey, never pure white:
        //   primary    #E9F0F7   main values — numbers, amounts, status lines
        //   dim        #94A3B8   labels, captions
        //   mute       #5F6E82   hints
        public static readonly Color Text = C("#E9F0F7", 1f);
        public static readonly Color TextDim = C("#94A3B8", 1f);
        public static readonly Color TextMute = C("#5F6E82", 1f);

        // Drop shadow behind text over busy content.
        public static readonly Color Shadow = new Color(0f, 0f, 0f, 0.55f);

        /// <summary>
        /// Category colours for building markers and lists, picked through CategoryOf and
        /// CategoryColor.
        /// </summary>
        public static readonly Color CatEconomy = C("#F2B544", 1f);
        public static readonly Color CatMilitary = C("#9BC25E", 1f);
        public static readonly Color CatAirDefense = C("#45D0E6", 1f);

        public static readonly Color Panel = C("#0F1620", 0.985f);

        public enum Category { Economy, Military, AirDefense }

        /// <summary>
        /// Only the economy and air-defence types are listed; every other building type, including
        /// any added later, falls to Military.
        /// </summary>
        public static Category CategoryOf(BuildingType t)
        {
            switch (t)
            {
                case BuildingType.Factory:
                case BuildingType.PowerPlant:
                case BuildingType.OilWell:
                case BuildingType.Refinery: return Category.Economy;
                case BuildingType.Radar:
                case BuildingType.SamShort:
                case BuildingType.SamLong: return Category.AirDefense;
                default: return Category.Military;
            }
        }

        /// <summary>
        /// Any value outside Military and Economy returns the air-defence colour.
        /// </summary>
        public static Color CategoryColor(Category c)
        {
            switch (c)
            {
                case Category.Military: return CatMilitary;
                case Category.Economy: return CatEconomy;
                default: return CatAirDefense;
            }
        }

        public const float Pad = 8f;
        public const float Row = 28f;

        /// <summary>
        /// Aliases that return the same colour as the palette entry they name, so a change to
        /// Control, Line or Danger carries over to them.
        /// </summary>
        public static Color PanelLight => Control;
        public static Color Border => Line;
        public static Color War => Danger;

        // Fonts: PlexSansCondensed-SemiBold for headings, PlexSans-Regular /
        // -Medium for UI text, PlexMono-Medium for numbers, loaded from
        // Resources/UI/Fonts with OS fonts as fallback.
        private static Font _legacy;
        public static Font LegacyFont
        {
            // Created lazily on first use and then kept; the OS font list is tried in order, Segoe
            // UI first, then Arial.
            get { return _legacy != null ? _legacy : (_legacy = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 16)); }
        }

        /// <summary>
        /// Each face is cached after its first load, so the fallback table is set up once per face
        /// and not on every access.
        /// </summary>
        private static TMP_FontAsset _header, _body, _bodyMedium, _mono, _symbols;
        public static TMP_FontAsset Header
        {
            // A null result is not cached, so a failed load is tried again on the next access.
            get { return _header != null ? _header : (_header = Load("PlexSansCondensed-SemiBold", "Bahnschrift", "Segoe UI Semibold", "Arial")); }
        }
        public static TMP_FontAsset Body
        {
            get { return _body != null ? _body : (_body = Load("PlexSans-Regular", "Segoe UI", "Arial", "Tahoma")); }
        }
        public static TMP_FontAsset BodyMedium
        {
            get { return _bodyMedium != null ? _bodyMedium : (_bodyMedium = Load("PlexSans-Medium", "Segoe UI Semibold", "Segoe UI", "Arial")); }
        }
        public static TMP_FontAsset Mono
        {
            get { return _mono != null ? _mono : (_mono = Load("PlexMono-Medium", "Consolas", "Segoe UI", "Arial")); }
        }

        // One shared symbols font, registered as fallback on every loaded face.
        private static TMP_FontAsset Symbols
        {
            // Built from OS fonts only; it is never loaded from Resources.
            get { return _symbols != null ? _symbols : (_symbols = MakeOsFont("Segoe UI Symbol", "Segoe UI")); }
        }

        /// <summary>
        /// Tries the bundled asset first, then the OS names in the order given. The symbol font is
        /// added as a fallback only once, and never to itself, so it cannot reference itself.
        /// </summary>
        private static TMP_FontAsset Load(string resourceName, params string[] osFallbacks)
        {
            var font = Resources.Load<TMP_FontAsset>("UI/Fonts/" + resourceName);
            if (font == null) font = MakeOsFont(osFallbacks);
            // MakeOsFont can return the TMP default asset, so the shared default may get the
            // symbol fallback too.
            if (font != null && Symbols != null && font != Symbols)
            {
                if (font.fallbackFontAssetTable == null) font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                if (!font.fallbackFontAssetTable.Contains(Symbols)) font.fallbackFontAssetTable.Add(Symbols);
            }
            return font;
        }

        /// <summary>
        /// For each name, tries a direct TMP asset from the OS font, then a dynamic Unity font
        /// wrapped in a 48-pt SDF asset with 6-pixel padding on a 1024×1024 atlas. Returns the TMP
        /// default asset when nothing works, which may be null.
        /// </summary>
        private static TMP_FontAsset MakeOsFont(params string[] names)
        {
            foreach (var name in names)
            {
                try
                {
                    var tmp = TMP_FontAsset.CreateFontAsset(name, "Regular", 90);
                    if (tmp != null) return tmp;
                    var dyn = Font.CreateDynamicFontFromOSFont(name, 32);
                    if (dyn == null) continue;
                    tmp = TMP_FontAsset.CreateFontAsset(dyn, 48, 6,
                        UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024,
                        AtlasPopulationMode.Dynamic, true);
                    if (tmp != null) return tmp;
                }
                catch (System.Exception)
                {
                    // try the next choice; never let a font pick throw during Create
                }
            }
            return TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// The alpha passed in always replaces the alpha parsed from the string. If parsing fails,
        /// c keeps its default, so the result is black with alpha a.
        /// </summary>
        private static Color C(string hex, float a = 1f)
        {
            Color c;
            ColorUtility.TryParseHtmlString(hex, out c);
            c.a = a;
            return c;
        }
    }
}
