/*
 * Builds and drives the bottom construction dock: three category tabs, each with a fixed row of
 * building cards, plus a floating detail card that appears above the dock while a card is hovered.
 * Build must run first; it creates every tab, card and the flyout, then selects tab 0. After that,
 * Tick is expected once per frame. Every 0.25 s of unscaled time it recounts the player's
 * buildings and money. Each frame it marks the card under active placement and runs the hover
 * timer that shows, moves or hides the flyout. DockCard components report clicks and enter/exit
 * back through CardClick, CardEnter and CardExit. OnTab, SetCollapsed and Preview change the
 * shared state that Tick reads: the current tab, Collapsed and the hovered card.
 */
using System.Collections.Generic;
using Frontline.Core.Sim;
using Frontline.Core.World;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Frontline.Game.Ui
{
    /// <summary>
    /// Строительная полоска снизу карты. Вкладки категорий; клик по карточке — режим
    /// размещения; наведение на карточку показывает плашку с подробностями над полоской.
    /// Та же вкладка — свернуть.
    /// </summary>
    public sealed class ConstructionDock
    {
        /// <summary>
        /// Width, StripHeight and AreaHeight are public and size the whole dock; SetAreaHeight
        /// derives Root's height from them, and the tab, chevron and card offsets assume a 560-wide
        /// panel.
        /// </summary>
        public const float Width = 560f;
        public const float StripHeight = 34f;
        public const float AreaHeight = 150f;
        private const float FlyWidth = 320f;

        /// <summary>
        /// TabNames, TabIcons, TabCats and Groups are parallel arrays indexed by tab number, and
        /// every loop in this class assumes three tabs.
        /// </summary>
        private static readonly string[] TabNames = { "Экономика", "Военные", "ПВО и разведка" };
        private static readonly IconAtlas.Icon[] TabIcons =
        {
            IconAtlas.Icon.Economy, IconAtlas.Icon.Base, IconAtlas.Icon.ShieldRadar,
        };
        private static readonly UiTheme.Category[] TabCats =
        {
            UiTheme.Category.Economy, UiTheme.Category.Military, UiTheme.Category.AirDefense,
        };

        // Порядок карточек в рядах.
        private static readonly BuildingType[][] Groups =
        {
            new[] { BuildingType.Factory, BuildingType.OilWell, BuildingType.PowerPlant, BuildingType.Refinery },
            new[] { BuildingType.Base, BuildingType.Checkpoint, BuildingType.Airfield },
            new[] { BuildingType.SamShort, BuildingType.Radar, BuildingType.SamLong },
        };

        /// <summary>
        /// The same cards are held three ways: by type for lookup, as one flat list for the
        /// per-frame selection pass, and per tab for showing, staggering and slot lookup.
        /// </summary>
        private readonly Dictionary<BuildingType, DockCard> _cards = new Dictionary<BuildingType, DockCard>();
        private readonly List<DockCard> _cardList = new List<DockCard>();
        private readonly List<DockCard>[] _tabCards = { new List<DockCard>(), new List<DockCard>(), new List<DockCard>() };
        /// <summary>
        /// Current height of the card area, animated between 0 and AreaHeight; SetCollapsed starts
        /// its animation from this value, so an interrupted collapse continues from wherever it
        /// stopped.
        /// </summary>
        private float _areaH = AreaHeight;

        private TabsState _tabs;
        /// <summary>
        /// Per-tab widgets, one slot per tab index, so SelectTab can restyle all three in a single
        /// loop.
        /// </summary>
        private sealed class TabsState
        {
            public UiShape[] Fill = new UiShape[3];
            public UiInteractive[] Ui = new UiInteractive[3];
            public TextMeshProUGUI[] Label = new TextMeshProUGUI[3];
            public Image[] Icon = new Image[3];
            public UiShape[] Underline = new UiShape[3];
        }

        public RectTransform Root;
        public bool Collapsed;

        private GameController _game;
        private BuildPlacement _placement;
        private UiShape _face;
        private RectTransform _area;
        private UiFactory.IconButtonRef _chevron;
        /// <summary>
        /// Index of the selected tab, 0 to 2; set only through SelectTab.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Unscaled time at which Tick may next run Refresh.
        /// </summary>
        private float _next;
        /// <summary>
        /// Counts of completed and under-construction buildings, indexed by the integer value of
        /// BuildingType; Refresh clears and refills them on each pass.
        /// </summary>
        private readonly int[] _owned = new int[16];
        private readonly int[] _building = new int[16];

        public int Tab => _tab;

        /// <summary>Вертикальный градиент под миниатюрой — общий спрайт (не копируется на карточке).</summary>
        private static Sprite _gradient;
        /// <summary>
        /// Lazily creates one 4x32 texture whose alpha rises row by row as y/31, from 0 on row 0 to
        /// 1 on row 31, and caches it in a static field so every card's halo shares the same
        /// sprite.
        /// </summary>
        private static Sprite GradientSprite()
        {
            if (_gradient != null) return _gradient;
            var tex = new Texture2D(4, 32, TextureFormat.ARGB32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            for (int y = 0; y < 32; y++)
            {
                float a = y / 31f;
                for (int x = 0; x < 4; x++)
                    tex.SetPixel(x, y, new Color(1, 1, 1, a));
            }
            // Uploads the pixels and releases the CPU-side copy, which is possible because the
            // texture is never written again.
            tex.Apply(false, true);
            _gradient = Sprite.Create(tex, new Rect(0, 0, 4, 32), new Vector2(0.5f, 0.5f), 100f);
            return _gradient;
        }

        /// <summary>
        /// Stores the game and placement references that Tick, CardClick and FillFly depend on,
        /// then builds the whole hierarchy; the dock is anchored bottom-centre, 8 px above the
        /// screen edge.
        /// </summary>
        public void Build(Transform parent, GameController game, BuildPlacement placement)
        {
            _game = game;
            _placement = placement;

            _face = UiFactory.Frame(parent, "ConstructionDock", FrameStyle.Card,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 8f), new Vector2(Width, StripHeight + 8 + AreaHeight));
            Root = UiFactory.Outer(_face);
            _tabs = new TabsState();

            // Вкладки.
            for (int i = 0; i < 3; i++)
            {
                // Copies the loop index so each tab's click handler captures its own value rather
                // than the shared loop variable.
                int idx = i;
                // Вкладка — без рамки: зона клика, не панель. На выбранной — лёгкая заливка
                // и цветное подчёркивание.
                var tab = UiFactory.NewShape(_face.transform, "Tab" + i);
                tab.color = new Color(0, 0, 0, 0);
                // Tabs are 148 wide on a 150 step, so they start at x = 8, 158 and 308, leaving
                // the space from about 456 for the key chip and the chevron.
                UiFactory.Place(tab.rectTransform, 8 + i * 150, 2, 148, StripHeight - 4);
                var tabButton = tab.gameObject.AddComponent<Button>();
                tabButton.transition = Selectable.Transition.None;
                tabButton.onClick.AddListener(() => OnTab(idx));
                var ui = tab.gameObject.AddComponent<UiInteractive>();
                ui.Fill = tab;
                ui.Normal = Color.clear;
                ui.Hover = new Color(UiTheme.ControlHover.r, UiTheme.ControlHover.g, UiTheme.ControlHover.b, 0.3f);
                ui.Press = new Color(UiTheme.ControlHover.r, UiTheme.ControlHover.g, UiTheme.ControlHover.b, 0.4f);
                // Tab highlighting is driven only by UiInteractive's Selected state, which
                // SelectTab sets; the Button transition is disabled so the two do not both tint
                // the tab.
                ui.HasSelected = true;
                ui.SelectedFill = new Color(UiTheme.ControlHover.r, UiTheme.ControlHover.g, UiTheme.ControlHover.b, 0.5f);
                ui.BorderNormal = ui.BorderHover = ui.BorderSelected = Color.clear;
                ui.Button = tabButton;

                var icon = UiFactory.Icon(tab.transform, TabIcons[i], 16, UiTheme.CategoryColor(TabCats[i]));
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                icon.rectTransform.anchoredPosition = new Vector2(18f, 0f);
                var label = UiFactory.Label(tab.transform, TabNames[i], 12, UiTheme.TextDim, TextAlignmentOptions.MidlineLeft, true, true);
                label.characterSpacing = 2f;
                label.overflowMode = TextOverflowModes.Ellipsis;
                UiFactory.Place(label.rectTransform, 34, 0, 112, 30);
                var under = UiFactory.NewShape(tab.transform, "Underline");
                under.color = UiTheme.CategoryColor(TabCats[i]);
                under.raycastTarget = false;
                UiFactory.Place(under.rectTransform, 0, 28, 148, 2);
                // The coloured underline starts hidden; SelectTab turns it on only for the active
                // tab.
                under.gameObject.SetActive(false);

                _tabs.Fill[i] = tab; _tabs.Ui[i] = ui; _tabs.Label[i] = label;
                _tabs.Icon[i] = icon; _tabs.Underline[i] = under;
            }

            var keyChip = UiFactory.Frame(_face.transform, "KeyChip", FrameStyle.Inset,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(22, 18));
            UiFactory.Place(keyChip.rectTransform, 470, 8, 22, 18);
            var keyText = UiFactory.Number(keyChip.transform, 11, UiTheme.TextDim, TextAlignmentOptions.Center);
            keyText.text = "B";

            _chevron = UiFactory.IconButton(_face.transform, IconAtlas.Icon.ChevronDown, 24f,
                () => SetCollapsed(!Collapsed), () => Collapsed ? "Развернуть" : "Свернуть", "B");
            UiFactory.Place(_chevron.Background.rectTransform, 524, 5, 24, 24);

            var line = UiFactory.Panel(_face.transform, "StripLine",
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(544, 1), UiTheme.LineSoft, raycast: false);
            UiFactory.Place(line, 8, StripHeight, 544, 1);

            // Область карточек; высота схлопывается. Обрезка маской — карточки не вылезают
            // за край, когда едут.
            var area = UiFactory.Panel(_face.transform, "Area", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(Width, AreaHeight), new Color(0, 0, 0, 0), raycast: false);
            // The card area sits directly under the 1 px strip line at y = StripHeight + 1.
            UiFactory.Place(area, 0, StripHeight + 1, Width, AreaHeight);
            // RectMask2D clips the cards while the area height shrinks during collapse and while
            // cards slide up during the tab-entry stagger.
            area.gameObject.AddComponent<RectMask2D>();
            _area = area;

            // Карточки трёх рядов — всегда построены, показываются по вкладке.
            for (int g = 0; g < Groups.Length; g++)
            {
                for (int slot = 0; slot < Groups[g].Length; slot++)
                {
                    var c = MakeCard(Groups[g][slot], g, slot);
                    _cards[c.Type] = c;
                    _cardList.Add(c);
                    _tabCards[g].Add(c);
                }
            }

            // The flyout is created under the dock's parent, not inside the masked area, so it is
            // not clipped when it sits above the dock.
            BuildFlyout(parent);
            // Selects tab 0 without animation so the first frame shows a complete row.
            SelectTab(0, false);
            // Collapsed starts false, so the chevron starts pointing down.
            _chevron.IconImage.sprite = IconAtlas.Get(IconAtlas.Icon.ChevronDown);
        }

        /// <summary>
        /// Builds one 128x138 card in slot `slot` of row `tab`, and records on the DockCard every
        /// child that Refresh, SelectTab and the flyout later touch.
        /// </summary>
        private DockCard MakeCard(BuildingType t, int tab, int slot)
        {
            const float w = 128, h = 138;
            var color = UiTheme.CategoryColor(TabCats[tab]);

            var frame = UiFactory.Frame(_area, "Card " + t, FrameStyle.Control,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(w, h));
            frame.ChamferTL = frame.ChamferBR = 6f;
            var basePos = new Vector2(12 + slot * 136, -6);
            // Pivot — центр карточки; позиция пересчитывается под него.
            frame.rectTransform.anchoredPosition = basePos;
            frame.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // The final position is the card's centre: for slot 0 that is (12 + 64, -6 - 69) =
            // (76, -75), and for slot 1 it is (212, -75). Slots are spaced 136 apart.
            frame.rectTransform.anchoredPosition = basePos + new Vector2(w * 0.5f, -(36 + 33));
            // BasePos keeps this centred position; SelectTab restores it and the stagger animation
            // offsets from it.
            basePos = frame.rectTransform.anchoredPosition; // позиция после сдвига к pivot
            var cv = frame.gameObject.AddComponent<DockCard>();
            cv.Dock = this; cv.Type = t; cv.Frame = frame; cv.Category = color; cv.BasePos = basePos;
            cv.Group = frame.gameObject.AddComponent<CanvasGroup>();

            // Миниатюра; пока фото нет — иконка здания цветом категории.
            var thumbRoot = UiFactory.Panel(frame.transform, "ThumbRoot",
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(w, h - 26 - 24), new Color(0, 0, 0, 0), raycast: false);
            thumbRoot.GetComponent<UiShape>().raycastTarget = false;
            // The thumbnail area is 128 x (138 - 26 - 24) = 88 high, the same as the photo size
            // Refresh applies later, leaving 24 px for the name and 26 px for cost and days.
            UiFactory.Place(thumbRoot, 0, 0, w, h - 26 - 24);
            thumbRoot.pivot = new Vector2(0.5f, 0.5f);
            thumbRoot.anchoredPosition = new Vector2(w * 0.5f, -(h - 26 - 24) * 0.5f);
            cv.ThumbRoot = thumbRoot;

            // Ореол под миниатюрой: вертикальный градиент категории, повёрнутый зеркалом.
            var halo = new GameObject("Gradient");
            halo.transform.SetParent(thumbRoot, false);
            var haloImage = halo.AddComponent<Image>();
            haloImage.sprite = GradientSprite();
            haloImage.color = new Color(color.r, color.g, color.b, 0.07f);
            haloImage.raycastTarget = false;
            var haloRect = haloImage.rectTransform;
            haloRect.anchorMin = Vector2.zero; haloRect.anchorMax = Vector2.one;
            // Внутри рамки на 1px.
            haloRect.offsetMin = new Vector2(1, 0);
            haloRect.offsetMax = new Vector2(-1, -1);
            // Rotating the halo by 180 degrees puts the opaque end of the gradient at the bottom
            // of the thumbnail; its colour alpha of 0.07 keeps the tint faint.
            halo.transform.localRotation = Quaternion.Euler(0, 0, 180f);
            // Zeroes sizeDelta after setting the offsets, so the halo stretches exactly to its
            // parent's rect.
            haloRect.sizeDelta = Vector2.zero;
            cv.Gradient = haloImage;

            var thumbGO = new GameObject("Thumb");
            thumbGO.transform.SetParent(thumbRoot, false);
            var thumb = thumbGO.AddComponent<Image>();
            thumb.raycastTarget = false;
            thumb.preserveAspect = true;
            // Starts with the building's own icon tinted in the category colour; Refresh swaps in
            // a photo once BuildingThumbs returns one.
            thumb.sprite = IconAtlas.Get(BuildingFacts.IconOf(t)); // плейсхолдер — родная иконка
            thumb.color = color;
            var thumbRect = thumb.rectTransform;
            thumbRect.anchorMin = thumbRect.anchorMax = new Vector2(0.5f, 0.5f);
            thumbRect.sizeDelta = new Vector2(48, 48);
            cv.Thumb = thumb;

            // Иконка в углу — цветом категории.
            var badge = UiFactory.Icon(frame.transform, BuildingFacts.IconOf(t), 16, color);
            badge.rectTransform.anchorMin = badge.rectTransform.anchorMax = new Vector2(0f, 1f);
            badge.rectTransform.pivot = new Vector2(0f, 1f);
            badge.rectTransform.anchoredPosition = new Vector2(7, -7);
            cv.BadgeIcon = badge;

            var count = UiFactory.Number(frame.transform, 11, UiTheme.TextDim, TextAlignmentOptions.TopRight);
            // Rich text lets Refresh colour the under-construction part of the count.
            count.richText = true;
            UiFactory.Place(count.rectTransform, 48, 7, 74, 14);
            cv.Count = count;

            var name = UiFactory.Label(frame.transform, BuildingFacts.Name(t), 13, UiTheme.Text, TextAlignmentOptions.Center);
            name.font = UiTheme.BodyMedium;
            name.overflowMode = TextOverflowModes.Ellipsis;
            UiFactory.Place(name.rectTransform, 4, h - 26 - 24 + 2, w - 8, 18);
            cv.Name = name;

            // Стоимость и срок — одной группой, строго по центру: иконка | число | иконка |
            // число.
            cv.MoneyIcon = UiFactory.Icon(frame.transform, IconAtlas.Icon.Money, 12f,
                new Color32(242, 181, 68, 255));
            cv.Cost = UiFactory.Number(frame.transform, 12, UiTheme.Text, TextAlignmentOptions.MidlineLeft);
            cv.Cost.text = BuildingFacts.Num(BuildingFacts.Cost(t));
            cv.ClockIcon = UiFactory.Icon(frame.transform, IconAtlas.Icon.Clock, 12f, UiTheme.TextDim);
            cv.Days = UiFactory.Number(frame.transform, 12, UiTheme.TextDim, TextAlignmentOptions.MidlineLeft);
            cv.Days.text = BuildingFacts.Num(BuildingFacts.Days(t)) + " д";
            // The measured text widths are used to centre the money and days group as a unit
            // inside the card.
            float wCost = cv.Cost.GetPreferredValues(cv.Cost.text, 200, 20).x;
            float wDays = cv.Days.GetPreferredValues(cv.Days.text, 200, 20).x;
            // Group width = money icon plus gap (15) + cost + spacing (10) + clock icon (12) + gap
            // (3) + days. With wCost = 30 and wDays = 20 that is 90, so x0 = (128 - 90) / 2 = 19:
            // money at 19, cost at 34, clock at 74 and days at 89.
            float stats = 15 + wCost + 10 + 12 + 3 + wDays;
            float x0 = (w - stats) * 0.5f;
            PlaceIcon(cv.MoneyIcon, x0, h - 26);
            UiFactory.Place(cv.Cost.rectTransform, x0 + 15, h - 27, wCost + 2, 16);
            PlaceIcon(cv.ClockIcon, x0 + 15 + wCost + 10, h - 26);
            UiFactory.Place(cv.Days.rectTransform, x0 + 15 + wCost + 10 + 15, h - 27, wDays + 2, 16);

            var bar = UiFactory.NewShape(frame.transform, "SelectBar");
            bar.color = UiTheme.Accent;
            bar.raycastTarget = false;
            UiFactory.Place(bar.rectTransform, 6, h - 3, w - 12, 3);
            // The accent bar at the bottom edge stays hidden until the card is marked selected.
            bar.gameObject.SetActive(false);
            cv.SelectBar = bar;
            return cv;
        }

        /// <summary>
        /// Positions an icon by its top-left corner, using top-left-down coordinates to match
        /// UiFactory.Place.
        /// </summary>
        private static void PlaceIcon(Image icon, float x, float y)
        {
            var r = icon.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
        }

        /// <summary>
        /// Clicking the open tab collapses the dock. Clicking any tab while collapsed expands it,
        /// and switches tabs only if a different tab was clicked, so reopening the same tab does
        /// not replay the stagger.
        /// </summary>
        private void OnTab(int i)
        {
            if (i == _tab && !Collapsed) { SetCollapsed(true); return; }
            if (Collapsed) SetCollapsed(false);
            if (i != _tab) SelectTab(i, animate: true);
        }

        /// <summary>
        /// Shows only the cards of tab i and resets every card to full alpha at BasePos; with
        /// animate set, it then fades the new row in one card after another.
        /// </summary>
        public void SelectTab(int i, bool animate)
        {
            _tab = i;
            for (int t = 0; t < 3; t++)
            {
                bool on = t == i;
                _tabs.Ui[t].Selected = on;
                _tabs.Label[t].color = on ? UiTheme.Text : UiTheme.TextDim;
                _tabs.Underline[t].gameObject.SetActive(on);
                for (int k = 0; k < _tabCards[t].Count; k++)
                {
                    var c = _tabCards[t][k];
                    // Cards of other tabs are deactivated rather than faded, so the hidden rows
                    // take no input.
                    c.gameObject.SetActive(on);
                    c.Group.alpha = 1f;
                    c.Frame.rectTransform.anchoredPosition = c.BasePos;
                }
            }
            if (!animate) return;
            // Вход вкладки — лесенкой: каждая следующая карточка на 35 мс позже,
            // проявляется и поднимается на 10.
            var list = _tabCards[i];
            for (int k = 0; k < list.Count; k++)
            {
                var c = list[k];
                // For card k the delay is 0.035·k and the tween lasts 0.18 + delay. For k = 2 that
                // is 0.07 s of delay and 0.25 s in total.
                float delay = 0.035f * k;
                float total = 0.18f + delay;
                c.Group.alpha = 0f;
                UiAnim.Value(c.AnimKey, 0f, 1f, total, v =>
                {
                    // v·total is the elapsed time in seconds, so p stays 0 until the card's delay
                    // has passed and then goes from 0 to 1 over 0.18 s. For k = 2, p reaches 0.5
                    // at 0.16 s.
                    float p = Mathf.Clamp01((v * total - delay) / 0.18f);
                    float e = UiAnim.Curve(Ease.OutCubic, p);
                    c.Group.alpha = e;
                    // A card whose Hover flag is set keeps its position; only its alpha keeps
                    // animating.
                    if (!c.Hover)
                        c.Frame.rectTransform.anchoredPosition = c.BasePos + new Vector2(0, -10) * (1f - e);
                }, Ease.Linear, null);
            }
        }

        /// <summary>
        /// Collapses or expands the card area. A repeated call with the same state does nothing
        /// unless instant is set; an instant call always reapplies the target height at once.
        /// </summary>
        public void SetCollapsed(bool collapsed, bool instant = false)
        {
            if (Collapsed == collapsed && !instant) return;
            Collapsed = collapsed;
            _chevron.IconImage.sprite = IconAtlas.Get(collapsed ? IconAtlas.Icon.ChevronUp : IconAtlas.Icon.ChevronDown);
            // The flyout is hidden immediately on collapse, so it does not hang above a dock that
            // is shrinking.
            if (collapsed) HideFly(instant: true);
            // Коллапс — высотой области карточек вниз к полоске вкладок; область режется маской.
            float from = _areaH, to = collapsed ? 0f : AreaHeight;
            if (instant) { SetAreaHeight(to); return; }
            UiAnim.Value(this, from, to, 0.18f, v => SetAreaHeight(v), Ease.OutCubic, null);
        }

        /// <summary>
        /// Applies one area height to both the masked area and the outer frame, which changes
        /// height upward from its bottom-centre anchor.
        /// </summary>
        private void SetAreaHeight(float h)
        {
            _areaH = h;
            _area.sizeDelta = new Vector2(Width, h);
            // Низ закреплён (anchor bottom-center): панель меняет высоту вверх.
            Root.sizeDelta = new Vector2(Width, StripHeight + 1 + h + (h > 0.5f ? 8f : 0f));
        }

        /// <summary>Текущая видимая высота полоски; над ней встаёт летучая карточка.</summary>
        public float CurrentHeight => Root.sizeDelta.y;

        /// <summary>
        /// A click does nothing until a simulation exists; otherwise it starts placement mode for
        /// the card's type, and Tick then marks that card as selected.
        /// </summary>
        public void CardClick(DockCard c)
        {
            if (_game == null || _game.Sim == null) return;
            _placement.Begin(c.Type);
        }

        // Наведение на карточку — задержка 0.15 с; если летучая карточка уже показана,
        // она переезжает к соседней без новой задержки.
        private DockCard _hover;
        /// <summary>
        /// Time the pointer has spent on the current card, and the last time any card was hovered.
        /// Tick uses the first for the 0.15 s show delay and the second for the 0.12 s hide delay.
        /// </summary>
        private float _hoverTime;
        private float _lastHoverAt;

        public void CardEnter(DockCard c) { _hover = c; }
        /// <summary>
        /// The hovered card is cleared only if the exiting card is still the current one, so an
        /// enter on the next card processed before the previous card's exit is not lost.
        /// </summary>
        public void CardExit(DockCard c) { if (_hover == c) _hover = null; }

        /// <summary>
        /// t must be one of the types listed in Groups; other types have no card, and the
        /// dictionary lookup throws.
        /// </summary>
        public DockCard Card(BuildingType t)
        {
            return _cards[t];
        }

        /// <summary>
        /// Highlights a card from outside the dock, or clears the highlight when given null. It
        /// expands the dock instantly and switches tabs without animation when needed, so the card
        /// is visible at once.
        /// </summary>
        public void Preview(BuildingType? t)
        {
            foreach (var c in _cards.Values) c.SetHover(false);
            _hover = null;
            if (!t.HasValue) return;
            var card = _cards[t.Value];
            int tab = TabOf(t.Value);
            if (Collapsed) SetCollapsed(false, instant: true);
            if (_tab != tab) SelectTab(tab, animate: false);
            card.SetHover(true);
            _hover = card;
            // Setting the hover time past the 0.15 s threshold makes the next Tick show the flyout
            // without waiting.
            _hoverTime = 1f;
            _lastHoverAt = Time.unscaledTime;
        }

        /// <summary>
        /// Linear search over Groups; a type found in no row falls back to tab 0.
        /// </summary>
        public static int TabOf(BuildingType t)
        {
            for (int g = 0; g < Groups.Length; g++)
                for (int k = 0; k < Groups[g].Length; k++)
                    if (Groups[g][k] == t) return g;
            return 0;
        }

        /// <summary>
        /// Exits until a simulation exists. Otherwise it refreshes the card data at most every 0.25
        /// s, updates the selection bars every frame, and advances the hover timing that drives the
        /// flyout.
        /// </summary>
        public void Tick()
        {
            if (_game == null || _game.Sim == null) return;
            if (Time.unscaledTime >= _next)
            {
                _next = Time.unscaledTime + 0.25f;
                Refresh();
            }
            bool placing = _placement != null && _placement.Active;
            for (int i = 0; i < _cardList.Count; i++)
                _cardList[i].SetSelected(placing && _placement.Type == _cardList[i].Type);

            float dt = Time.unscaledDeltaTime;
            if (_hover != null)
            {
                _hoverTime += dt;
                // Refreshed on every hovered frame, so the hide delay below counts from the moment
                // the pointer leaves the last card.
                _lastHoverAt = Time.unscaledTime;
            }
            else
            {
                _hoverTime = 0f;
            }
            // Once the flyout is up, moving to another card glides it to the new card with no new
            // delay. FillFly runs every frame but rebuilds only when its cache key changes, for
            // example when the player's money crosses the price.
            if (_hover != null && _hoverTime >= 0.15f && !Collapsed)
            {
                if (!_flyShown) ShowFly(_hover);
                else if (_flyFor != _hover.Type) GlideFly(_hover);
                FillFly(_hover.Type, false);
                return;
            }
            // Waits 0.12 s after the hover ends before fading out, so the flyout does not blink
            // while the pointer crosses the gap between cards.
            if (_flyShown && Time.unscaledTime - _lastHoverAt > 0.12f)
                HideFly(false);
        }

        /// <summary>
        /// Recounts the player's buildings and money, then updates each card's count label,
        /// affordability state, cost colour and, where possible, its thumbnail.
        /// </summary>
        private void Refresh()
        {
            var sim = _game.Sim;
            System.Array.Clear(_owned, 0, _owned.Length);
            System.Array.Clear(_building, 0, _building.Length);
            int me = _game.PlayerCountry;
            foreach (var b in sim.Buildings)
            {
                // Buildings of other countries and destroyed buildings are skipped; the rest count
                // as owned if completed and as under construction otherwise.
                if (b.Owner.Value != me || b.Destroyed) continue;
                int k = (int)b.Type;
                if (b.Completed) _owned[k]++;
                else _building[k]++;
            }
            double money = sim.Economy(new CountryId(me)).Money;
            foreach (var c in _cards.Values)
            {
                int k = (int)c.Type;
                // Owned 2 and building 1 gives "×2 <color=#FFB547>+1</color>". Building 1 alone
                // gives only the coloured "+1". Both zero gives an empty string, which clears the
                // label.
                string text = (_owned[k] > 0 ? "×" + _owned[k] : "")
                    + (_building[k] > 0 ? (_owned[k] > 0 ? " " : "") + "<color=#FFB547>+" + _building[k] + "</color>" : "");
                // The text is assigned only when it changes, to avoid touching the label on every
                // refresh.
                if (c.Count.text != text) c.Count.text = text;
                bool poor = money < BuildingFacts.Cost(c.Type);
                c.SetPoor(poor);
                c.Cost.color = poor ? UiTheme.Danger : UiTheme.Text;
                // The photo lookup runs only while a card still shows its icon; once a photo is
                // set, ThumbIsIcon is false and the card is not checked again.
                if (c.ThumbIsIcon)
                {
                    var photo = BuildingThumbs.Get(c.Type);
                    if (photo != null)
                    {
                        c.ThumbIsIcon = false;
                        c.Thumb.sprite = photo;
                        // 128x88 fills the whole thumbnail area, while the placeholder icon is
                        // only 48x48.
                        c.Thumb.rectTransform.sizeDelta = new Vector2(128, 88);
                        c.ApplyThumbTint();
                    }
                }
            }
        }

        // ----- Летучая карточка над полосой при наведении. -----

        private UiShape _flyFace;
        private RectTransform _fly;
        private CanvasGroup _flyGroup;
        private UiShape _flyPlate;
        private Image _flyIcon;
        private Image _fMoney;
        private Image _fClock;
        private Image _fEnergy;
        private TextMeshProUGUI _flyTitle;
        private TextMeshProUGUI _flyDesc;
        private TextMeshProUGUI _fCost;
        private TextMeshProUGUI _fDays;
        private TextMeshProUGUI _fPower;
        private TextMeshProUGUI _fPoor;
        private TextMeshProUGUI _pillText;
        private RectTransform _pill;
        /// <summary>
        /// Whether the flyout is logically shown; it turns false before the fade-out ends.
        /// </summary>
        private bool _flyShown;
        /// <summary>
        /// Building type whose data the flyout currently holds; GlideFly is used only when the
        /// hovered card's type differs from it.
        /// </summary>
        private BuildingType _flyFor;
        private Transform _flyParent;
        private RectTransform _flySep;

        /// <summary>
        /// Creates the flyout once and leaves it inactive. Its CanvasGroup blocks no raycasts, so
        /// the card underneath keeps receiving hover while the flyout covers part of the screen.
        /// </summary>
        private void BuildFlyout(Transform parent)
        {
            _flyParent = parent;
            _flyFace = UiFactory.Frame(parent, "DockFlyout", FrameStyle.Tooltip,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 214f), new Vector2(FlyWidth, 200f));
            _fly = UiFactory.Outer(_flyFace);
            _flyGroup = _fly.gameObject.AddComponent<CanvasGroup>();
            _flyGroup.blocksRaycasts = false;
            _flyGroup.interactable = false;

            _flyPlate = UiFactory.Frame(_flyFace.transform, "Plate", FrameStyle.Control,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(36, 36));
            _flyPlate.ChamferTL = _flyPlate.ChamferBR = 7f;
            _flyPlate.raycastTarget = false;
            UiFactory.Place(_flyPlate.rectTransform, 16, 12, 36, 36);
            _flyIcon = UiFactory.Icon(_flyPlate.transform, IconAtlas.Icon.Factory, 24f, UiTheme.Text);
            _flyIcon.rectTransform.anchoredPosition = Vector2.zero;

            _flyTitle = UiFactory.Label(_flyFace.transform, "", 16, UiTheme.Text, TextAlignmentOptions.MidlineLeft, true, true);
            _flyTitle.characterSpacing = 2f;
            _flyTitle.overflowMode = TextOverflowModes.Ellipsis;
            UiFactory.Place(_flyTitle.rectTransform, 60, 10, 160, 22);
            _pill = UiFactory.Pill(_flyFace.transform, out _pillText);

            _flyDesc = UiFactory.Label(_flyFace.transform, "", 13, UiTheme.TextDim, TextAlignmentOptions.TopLeft);
            _flyDesc.textWrappingMode = TextWrappingModes.Normal;

            _fMoney = UiFactory.Icon(_flyFace.transform, IconAtlas.Icon.Money, 14f, new Color32(242, 181, 68, 255));
            _fClock = UiFactory.Icon(_flyFace.transform, IconAtlas.Icon.Clock, 14f, UiTheme.TextDim);
            _fEnergy = UiFactory.Icon(_flyFace.transform, IconAtlas.Icon.Energy, 14f, new Color32(255, 213, 74, 255));
            _fCost = UiFactory.Number(_flyFace.transform, 13, UiTheme.Text, TextAlignmentOptions.MidlineLeft);
            _fDays = UiFactory.Number(_flyFace.transform, 13, UiTheme.Text, TextAlignmentOptions.MidlineLeft);
            _fPower = UiFactory.Number(_flyFace.transform, 13, UiTheme.Good, TextAlignmentOptions.MidlineLeft);
            _fPoor = UiFactory.Label(_flyFace.transform, "", 13, UiTheme.Danger, TextAlignmentOptions.MidlineLeft);
            _flySep = UiFactory.Panel(_flyFace.transform, "Sep", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(288, 1), UiTheme.LineSoft, raycast: false);
            _fly.gameObject.SetActive(false);
        }

        private readonly List<TextMeshProUGUI> _eKey = new List<TextMeshProUGUI>();
        private readonly List<TextMeshProUGUI> _eVal = new List<TextMeshProUGUI>();
        private readonly List<TextMeshProUGUI> _rTxt = new List<TextMeshProUGUI>();
        private readonly List<Image> _rIcon = new List<Image>();

        /// <summary>
        /// Grows the pool of effect label pairs to at least n and never shrinks it; FillFly hides
        /// the pairs it does not need.
        /// </summary>
        private void EnsureEffectPool(int n)
        {
            while (_eKey.Count < n)
            {
                _eKey.Add(UiFactory.Label(_flyFace.transform, "", 13, UiTheme.TextDim, TextAlignmentOptions.MidlineLeft));
                var v = UiFactory.Number(_flyFace.transform, 13, UiTheme.Text, TextAlignmentOptions.MidlineLeft);
                v.overflowMode = TextOverflowModes.Ellipsis;
                _eVal.Add(v);
            }
        }

        /// <summary>
        /// Same grow-only pool for the requirement rows, each an info icon plus a wrapping text
        /// line anchored top-left.
        /// </summary>
        private void EnsureReqPool(int n)
        {
            while (_rTxt.Count < n)
            {
                var ic = UiFactory.Icon(_flyFace.transform, IconAtlas.Icon.Info, 12f, UiTheme.TextMute);
                ic.rectTransform.anchorMin = ic.rectTransform.anchorMax = new Vector2(0f, 1f);
                ic.rectTransform.pivot = new Vector2(0f, 1f);
                _rIcon.Add(ic);
                var t = UiFactory.Label(_flyFace.transform, "", 12, UiTheme.TextDim, TextAlignmentOptions.TopLeft);
                t.textWrappingMode = TextWrappingModes.Normal;
                _rTxt.Add(t);
            }
        }

        private readonly List<InfoRow> _rows = new List<InfoRow>();
        private readonly List<string> _reqs = new List<string>();
        /// <summary>
        /// Cache key of the flyout's last layout. An empty value forces the next unforced FillFly
        /// to rebuild, which is why HideFly clears it.
        /// </summary>
        private string _flyKey = "";

        /// <summary>
        /// Lays out the flyout from top to bottom for type t, with a running y offset from the top:
        /// header, description, effect rows, requirements, separator, cost/days/power line, an
        /// optional shortfall line, and finally the total height.
        /// </summary>
        private void FillFly(BuildingType t, bool force)
        {
            double money = _game.Sim.Economy(new CountryId(_game.PlayerCountry)).Money;
            double cost = BuildingFacts.Cost(t);
            bool poor = money < cost;
            // The key combines the type, the affordability flag and the rounded-up shortfall. Cost
            // 100 and money 37.5 give a shortfall of 63, so the layout is rebuilt whenever the
            // shortfall text would change.
            string key = t + "|" + poor + "|" + (poor ? System.Math.Ceiling(cost - money).ToString() : "");
            if (!force && key == _flyKey) return;
            _flyKey = key;
            UiTheme.Category cat = UiTheme.CategoryOf(t);
            var catColor = UiTheme.CategoryColor(cat);
            _flyPlate.color = new Color(catColor.r, catColor.g, catColor.b, 0.18f);
            _flyPlate.BorderColor = catColor;
            _flyIcon.sprite = IconAtlas.Get(BuildingFacts.IconOf(t));
            _flyIcon.color = catColor;
            _flyTitle.text = BuildingFacts.Name(t);
            UiFactory.SetPill(_pill, _pillText, BuildingFacts.CategoryName(cat), catColor);
            // The pill is right-aligned 16 px from the edge, and the title gets width 240 minus
            // the pill width, so the title ends 4 px before the pill starts.
            UiFactory.Place(_pill, FlyWidth - 16 - _pill.sizeDelta.x, 18, _pill.sizeDelta.x, 22);
            UiFactory.Place(_flyTitle.rectTransform, 60, 10, FlyWidth - 80 - _pill.sizeDelta.x, 22);

            const float pad = 16;
            // Content starts at 58: the 36 px icon plate sits at 12, ends at 48, and a 10 px gap
            // follows.
            float y = 10 + 48;
            _flyDesc.text = BuildingFacts.Description(t);
            // The description is measured at the inner width with an effectively unbounded height,
            // so wrapped text gets exactly the height it needs.
            float dh = _flyDesc.GetPreferredValues(_flyDesc.text, FlyWidth - pad * 2, 10000).y;
            UiFactory.Place(_flyDesc.rectTransform, pad, y, FlyWidth - pad * 2, dh);
            y += dh + 8;

            // Effects and Requirements fill the reused lists _rows and _reqs; the pools are then
            // grown to match, and surplus entries are hidden.
            BuildingFacts.Effects(t, _rows);
            EnsureEffectPool(_rows.Count);
            for (int i = 0; i < _eKey.Count; i++)
            {
                bool show = i < _rows.Count;
                _eKey[i].gameObject.SetActive(show);
                _eVal[i].gameObject.SetActive(show);
                if (!show) continue;
                _eKey[i].text = _rows[i].Key;
                _eVal[i].text = _rows[i].Value;
                UiFactory.Place(_eKey[i].rectTransform, pad, y, 130, 20);
                UiFactory.Place(_eVal[i].rectTransform, 150, y, FlyWidth - 150 - pad, 20);
                y += 21;
            }

            y += 6;
            BuildingFacts.Requirements(t, _reqs);
            EnsureReqPool(_reqs.Count);
            // Иконка перед каждым требованием; текст отступает на её ширину.
            float reqIndent = 18f;
            for (int i = 0; i < _rTxt.Count; i++)
            {
                bool show = i < _reqs.Count;
                _rTxt[i].gameObject.SetActive(show);
                _rIcon[i].gameObject.SetActive(show);
                if (!show) continue;
                _rTxt[i].text = _reqs[i];
                // Each requirement line is at least 16 px high and is measured at the inner width
                // minus the 18 px icon indent; its icon sits 2 px below the line's top.
                float rh = Mathf.Max(16, _rTxt[i].GetPreferredValues(_reqs[i], FlyWidth - pad * 2 - reqIndent, 10000).y);
                UiFactory.Place(_rTxt[i].rectTransform, pad + reqIndent, y, FlyWidth - pad * 2 - reqIndent, rh);
                _rIcon[i].rectTransform.anchoredPosition = new Vector2(pad, -(y + 2));
                y += rh + 3;
            }
            y += 5;

            UiFactory.Place(_flySep, pad, y, FlyWidth - pad * 2, 1);
            y += 9;
            PlaceIcon(_fMoney, pad, y + 3);
            _fCost.text = BuildingFacts.Num(cost) + " млн";
            _fCost.color = poor ? UiTheme.Danger : UiTheme.Text;
            float wc = _fCost.GetPreferredValues(_fCost.text, 200, 20).x;
            UiFactory.Place(_fCost.rectTransform, pad + 18, y, wc + 2, 20);
            // Each stat is an icon, an 18 px offset and its measured text, followed by a 14 px gap
            // before the next icon, so the cost/days/power line packs left to right whatever the
            // number widths are.
            float x = pad + 18 + wc + 14;
            PlaceIcon(_fClock, x, y + 3);
            _fDays.text = BuildingFacts.Num(BuildingFacts.Days(t)) + " дн.";
            float wd = _fDays.GetPreferredValues(_fDays.text, 200, 20).x;
            UiFactory.Place(_fDays.rectTransform, x + 18, y, wd + 2, 20);
            x += 18 + wd + 14;
            double p = BuildingFacts.PowerMw(t);
            // The power stat is shown only for a non-zero value. -50 becomes "−50 МВт" in the
            // warning colour, and +50 becomes "+50 МВт" in the good colour.
            _fEnergy.gameObject.SetActive(p != 0);
            _fPower.gameObject.SetActive(p != 0);
            if (p != 0)
            {
                PlaceIcon(_fEnergy, x, y + 3);
                _fPower.text = (p > 0 ? "+" : "−") + BuildingFacts.Num(System.Math.Abs(p)) + " МВт";
                _fPower.color = p > 0 ? UiTheme.Good : UiTheme.Warn;
                UiFactory.Place(_fPower.rectTransform, x + 18, y, 90, 20);
            }
            y += 24;
            _fPoor.gameObject.SetActive(poor);
            if (poor)
            {
                _fPoor.text = "Не хватает " + BuildingFacts.Num(System.Math.Ceiling(cost - money)) + " млн";
                UiFactory.Place(_fPoor.rectTransform, pad, y, FlyWidth - pad * 2, 20);
                y += 24;
            }
            // The flyout's height is whatever height its contents took, plus 8 px of bottom
            // padding.
            _fly.sizeDelta = new Vector2(FlyWidth, y + 8);
            _flyFor = t;
        }

        /// <summary>
        /// Offsets of -204 + 136·slot match the card centres relative to the dock centre: card 0 is
        /// at 76 - 280 = -204, and the slots go -204, -68, 68, 204. The result is clamped so the
        /// 320-wide flyout stays 8 px inside the screen: on a 1280-unit-wide screen the limit is
        /// 640 - 8 - 160 = 472.
        /// </summary>
        private Vector2 FlyTarget(DockCard c)
        {
            float screenW = Screen.width / UiScale.Current;
            float x = -204f + CardSlot(c) * 136f;
            float limit = screenW * 0.5f - 8f - FlyWidth * 0.5f;
            x = Mathf.Clamp(x, -limit, limit);
            // Vertically, the flyout sits 8 px above the dock's top edge, and the dock itself
            // stands 8 px above the bottom of the screen.
            return new Vector2(x, 8f + CurrentHeight + 8f);
        }

        /// <summary>
        /// Slot of the card within its own tab's row, found by position in _tabCards.
        /// </summary>
        private int CardSlot(DockCard c)
        {
            return _tabCards[TabOf(c.Type)].IndexOf(c);
        }

        /// <summary>
        /// Forces a fresh layout, brings the flyout to the front of its siblings and places it over
        /// the card, then sets alpha to 0 before the slide-in animation starts.
        /// </summary>
        private void ShowFly(DockCard c)
        {
            FillFly(c.Type, true);
            _flyShown = true;
            _fly.gameObject.SetActive(true);
            _fly.SetAsLastSibling();
            _fly.anchoredPosition = FlyTarget(c);
            _flyGroup.alpha = 0f;
            UiAnim.SlideIn(_fly, new Vector2(0f, -6f), 0.15f);
        }

        /// <summary>
        /// Rebuilds the content for the new card at once and animates only the position to the new
        /// card's slot.
        /// </summary>
        private void GlideFly(DockCard c)
        {
            FillFly(c.Type, true);
            UiAnim.Move(_fly, FlyTarget(c), 0.1f, Ease.OutCubic);
        }

        /// <summary>
        /// Marks the flyout hidden and clears the cache key, so the next show lays the flyout out
        /// again. An instant hide stops its animations and deactivates it at once.
        /// </summary>
        private void HideFly(bool instant)
        {
            if (!_flyShown) return;
            _flyShown = false;
            _flyKey = "";
            if (instant)
            {
                UiAnim.Kill(_fly);
                _fly.gameObject.SetActive(false);
                return;
            }
            UiAnim.Alpha(_flyGroup, 0f, 0.1f, Ease.OutCubic, () =>
            {
                // Deactivates only if the flyout was not shown again during the 0.1 s fade, so a
                // quick re-hover does not end up with a hidden flyout.
                if (!_flyShown) _fly.gameObject.SetActive(false);
            });
        }

        public bool FlyoutVisible => _flyShown;
    }
}
