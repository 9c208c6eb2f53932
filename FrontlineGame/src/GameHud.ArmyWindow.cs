/*
 * Builds the army command window, a four-tab window whose pages are all created up front and
 * hidden, along with small layout helpers for invisible containers, text labels, list rows and
 * empty-state placeholders. BuildArmyWindow creates the window, tab strip and page containers,
 * then fills the templates page and the stock page. The templates page holds the template list, a
 * seven-row battalion editor, a composition bar, and stat, equipment and cost readouts. The stock
 * page holds headline tiles and a scrolling list of fourteen equipment rows. Steppers, tooltips
 * and buttons read the draft fields (_draftCounts, _draftName, _draftTemplateId) and the
 * simulation's economy through closures, so they are evaluated each time the widget asks. Most
 * readouts start empty and are kept in fields so that later updates can set their text.
 */
namespace Frontline.Game
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Frontline.Core.Sim;
    using Frontline.Game.Ui;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public sealed partial class GameHud : MonoBehaviour
    {
        // ----- construction helpers -----
        static RectTransform Transparent(Transform parent, string name, float x, float y, float w, float h)
        {
            // The panel is anchored and pivoted at the parent's top-left corner and filled with a
            // fully transparent colour, so it acts only as a layout container.
            var panel = UiFactory.Panel(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, new Vector2(w, h), new Color(0f, 0f, 0f, 0f));
            // Without this, the invisible panel would still be hit by UI raycasts and could
            // swallow clicks meant for what lies beneath it.
            panel.GetComponent<UiShape>().raycastTarget = false;
            UiFactory.Place(panel, x, y, w, h);
            return panel;
        }

        /// <summary>
        /// Mono labels come from UiFactory.Number, which takes no text, so the string is assigned
        /// afterwards. Every label truncates with an ellipsis rather than spilling past its w by h
        /// box.
        /// </summary>
        static TextMeshProUGUI Txt(Transform parent, string text, float size, Color color, float x, float y,
            float w, float h, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, bool mono = false, bool bold = false)
        {
            var t = mono ? UiFactory.Number(parent, size, color, align) : UiFactory.Label(parent, text, size, color, align);
            if (mono) t.text = text;
            if (bold) t.fontStyle = FontStyles.Bold;
            t.overflowMode = TextOverflowModes.Ellipsis;
            UiFactory.Place(t.rectTransform, x, y, w, h);
            return t;
        }

        /// <summary>
        /// Assigns only when the string changes, so pushing the same value every frame doesn't make
        /// TextMeshPro rebuild the text.
        /// </summary>
        static void SetT(TextMeshProUGUI t, string s)
        { if (t.text != s) t.text = s; }

        // ----- list rows -----
        static UiInteractive MakeRow(UiShape row, bool selectable)
        {
            // The row shape itself is the fill that UiInteractive recolours, using theme colours
            // for each state. HasSelected comes from the argument, so non-selectable rows never
            // take the selected fill or accent border.
            var it = row.gameObject.AddComponent<UiInteractive>();
            it.Fill = row; it.Normal = UiTheme.Card;
            it.Hover = UiTheme.ControlHover; it.Press = UiTheme.ControlPress;
            it.SelectedFill = UiTheme.ControlHover; it.HasSelected = selectable;
            it.BorderNormal = UiTheme.Line; it.BorderHover = UiTheme.LineBright; it.BorderSelected = UiTheme.Accent;
            it.NoScale = true;
            return it;
        }

        /// <summary>A list <b>row</b> -- a flat field, bordered like the rest of the window.</summary>
        static UiShape ListRow(RectTransform content, string name, float height)
        {
            // The row has zero width and a fixed height. Setting both min and preferred height on
            // the LayoutElement stops a layout group from squeezing it below that height.
            var row = UiFactory.Frame(content, name, FrameStyle.Control, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, 1f), Vector2.zero, new Vector2(0f, height));
            row.ChamferTL = row.ChamferBR = 6f;
            row.color = UiTheme.Card;
            var le = row.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = height; le.minHeight = height;
            return row;
        }

        static void ClearChildren(RectTransform rt)
        {
            // Object.Destroy takes effect at the end of the frame, so childCount does not drop
            // during the loop. The old children also remain until then, even if new ones are added
            // in the same frame.
            for (int i = rt.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(rt.GetChild(i).gameObject);
        }

        static void EmptyState(Transform parent, IconAtlas.Icon icon, string title, string hint, float x, float y, float w, out GameObject root)
        {
            // The box is 120 units tall. The 48-unit glyph sits at its top, the title starts at 58
            // (just under the glyph), and the optional hint at 84. A null hint simply omits the
            // second line.
            var box = Transparent(parent, "Empty", x, y, w, 120f);
            var glyph = UiFactory.Icon(box, icon, 48f, UiTheme.TextMute);
            // An empty state wants the glyph centred at the top.
            var gr = glyph.rectTransform;
            // With anchor and pivot both at top-centre, a zero anchored position puts the glyph's
            // top edge flush with the box top, centred horizontally.
            gr.anchorMin = gr.anchorMax = new Vector2(0.5f, 1f); gr.pivot = new Vector2(0.5f, 1f);
            gr.anchoredPosition = new Vector2(0f, 0f);
            Txt(box, title, 16f, UiTheme.TextMute, 0f, 58f, w, 24f, TextAlignmentOptions.Center);
            if (hint != null) Txt(box, hint, 13f, UiTheme.TextMute, 0f, 84f, w, 20f, TextAlignmentOptions.Center);
            // The placeholder is returned inactive; the caller decides when to show it.
            root = box.gameObject; root.SetActive(false);
        }

        // =====================================================================
        //  Army command window
        // =====================================================================
        void BuildArmyWindow(Transform canvas)
        {
            // The window is parented to _windowsCanvas and uses CloseArmyWindow as its close
            // callback.
            _armyWin = UiWindow.Create(_windowsCanvas.transform, "ArmyWindow", IconAtlas.Icon.Army, "Армия", new Vector2(1120f, 660f), CloseArmyWindow, "F2");
            var body = _armyWin.Body;
            var tabNames = new[] { "Шаблоны", "Склад и производство", "Обучение", "Авиация" };
            var tabIcon = new[] { IconAtlas.Icon.Division, IconAtlas.Icon.Equipment, IconAtlas.Icon.Calendar, IconAtlas.Icon.Fighter };
            // The strip spans the full 1092-unit body width, and SetArmyTab is called when a tab
            // is chosen.
            _armyTabsRef = UiFactory.Tabs(body, tabNames, 0f, 0f, 1092f, 36f, SetArmyTab);
            // The bound of 4 matches the four names and icons; _armyPages must have at least four
            // slots.
            for (int i = 0; i < 4; i++)
            {
                // A glyph leading each tab, left of the centred label.
                var glyph = UiFactory.Icon(_armyTabsRef.Tabs[i].Background.transform, tabIcon[i], 16f, UiTheme.TextDim);
                glyph.rectTransform.anchorMin = glyph.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                // The offset grows with label length so the glyph clears the centred text. For
                // "Обучение" (8 characters) it is -(8 × 3.6 + 18) = -46.8 units from the tab
                // centre.
                glyph.rectTransform.anchoredPosition = new Vector2(-(tabNames[i].Length * 3.6f + 18f), 0f);
                // Pages start at y 46, below the 36-unit strip plus a 10-unit gap. All four share
                // the same rectangle and stack on top of each other.
                _armyPages[i] = Transparent(body, "Page " + i, 0f, 46f, 1092f, 546f);
            }
            BuildTemplatesTab(_armyPages[0]);
            BuildStockTab(_armyPages[1]);
            BuildTrainingTab(_armyPages[2]);
            BuildAviationTab(_armyPages[3]);
            // The window is built hidden.
            _armyWin.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Sums battalions of every type. The increment steppers compare this total against
        /// ArmyRules.MaxBattalions, so the cap applies to all types together.
        /// </summary>
        int DraftTotal()
        {
            int s = 0;
            foreach (var c in _draftCounts) s += c;
            return s;
        }

        void BuildTemplatesTab(RectTransform page)
        {
            // ---- Left: templates ----
            var list = UiFactory.SectionHeader(page, "Шаблоны");
            UiFactory.Place(list.rectTransform, 0f, 0f, 260f, 18f);
            // The template list sits below its 18-unit header and is 470 tall, leaving room for
            // the button row at y 506.
            _tplContent = UiFactory.ScrollList(page, new Vector2(260f, 470f));
            UiFactory.Place(UiFactory.ScrollRoot(_tplContent), 0f, 26f, 260f, 470f);

            var add = UiFactory.TextButton(page, "Новый", ButtonStyle.Neutral, OnNewTemplate, null, IconAtlas.Icon.Plus);
            UiFactory.Place(add.Background.rectTransform, 0f, 506f, 82f, 36f);
            var copy = UiFactory.TextButton(page, "Копировать", ButtonStyle.Neutral, OnCopyTemplate, null, null);
            UiFactory.Place(copy.Background.rectTransform, 86f, 506f, 92f, 36f);
            _deleteBtn = UiFactory.TextButton(page, "Удалить", ButtonStyle.Danger, AskDeleteTemplate, null, null);
            UiFactory.Place(_deleteBtn.Background.rectTransform, 182f, 506f, 78f, 36f);
            // The three buttons are 78–92 units wide, so their labels are shrunk to 13 to fit.
            foreach (var b in new[] { add, copy, _deleteBtn }) b.Label.fontSize = 13f;

            // ---- Middle: editor ----
            const float ex = 276f, ew = 470f;
            // The field reads and writes _draftName directly through the getter and setter
            // closures.
            _nameField = UiFactory.InputField(page, ew, "Название шаблона", () => _draftName, v => _draftName = v, false, false, 40);
            UiFactory.Place(_nameField.GetComponent<RectTransform>(), ex, 0f, ew, 36f);

            var sec = UiFactory.SectionHeader(page, "Батальоны");
            UiFactory.Place(sec.rectTransform, ex, 48f, 380f, 18f);
            // Pill hands back its text through the out parameter into _capText, which serves as
            // the readout for the battalion total.
            _capPill = UiFactory.Pill(page, out _capText);

            // 7 rows: plate + icon + name + spec + stepper
            for (int i = 0; i < 7; i++)
            {
                // Copying i matters: a C# for-loop variable is shared across iterations, so
                // closures capturing i would all see 7 after the loop.
                int t = i;
                // Rows are 52 apart: row 0 at 74, row 6 at 386. The last separator falls at 386 +
                // 49 = 435, just above the composition bar at 446.
                float ry = 74f + i * 52f;
                var plate = UiFactory.Frame(page, "BatPlate" + i, FrameStyle.Inset, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(0f, 1f), Vector2.zero, new Vector2(32f, 32f));
                UiFactory.Place(plate.rectTransform, ex, ry + 8f, 32f, 32f);
                var ico = UiFactory.Icon(plate.transform, UnitIcons.Battalion[i], 20f, BattalionColors[i]);
                ico.rectTransform.anchoredPosition = Vector2.zero;
                Txt(page, BattalionNames[i], 14f, UiTheme.Text, ex + 42f, ry + 5f, 240f, 20f);
                // Casting the index assumes BattalionType values 0–6 line up with BattalionNames,
                // BattalionColors and UnitIcons.Battalion.
                var spec = ArmyRules.Battalion((BattalionType)i);
                var sp = new StringBuilder().Append(spec.Men).Append(" чел.");
                // Only equipment with a nonzero requirement is listed. The "0.##" format prints
                // whole amounts without decimals and fractions to at most two places, using RuC.
                for (int e = 0; e < 14; e++) if (spec.Equip[e] > 0) sp.Append(" · ").Append(EquipmentShort[e]).Append(' ')
                    .Append(spec.Equip[e].ToString("0.##", RuC));
                Txt(page, sp.ToString(), 12f, UiTheme.TextDim, ex + 42f, ry + 25f, 270f, 18f);

                // Minus is enabled only while this type's count is above zero; plus only while the
                // total across all seven types is below MaxBattalions.
                _batSteppers[i] = UiFactory.Stepper(page, 150f, () => _draftCounts[t].ToString(),
                    () => OnBattalion(t, -1), () => OnBattalion(t, +1),
                    () => _draftCounts[t] > 0, () => DraftTotal() < ArmyRules.MaxBattalions);
                // The stepper is right-aligned in the editor column: 276 + 470 - 150 = 596.
                UiFactory.Place(_batSteppers[i].Root, ex + ew - 150f, ry + 8f, 150f, 32f);

                var rule = UiFactory.Panel(page, "Line", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero,
                    Vector2.zero, UiTheme.LineSoft);
                UiFactory.Place(rule, ex, ry + 49f, ew, 1f);
            }

            // ---- composition bar + save + form ----
            var comp = UiFactory.Frame(page, "Composition", FrameStyle.Inset, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, 1f), Vector2.zero, new Vector2(ew, 10f));
            // The bar has no border, so the coloured segments fill all of its 10-unit height.
            comp.BorderWidth = 0f;
            UiFactory.Place(comp.rectTransform, ex, 446f, ew, 10f);
            for (int i = 0; i < 7; i++)
            {
                int t = i;
                var seg = UiFactory.NewShape(comp.transform, "Seg" + i);
                seg.color = BattalionColors[i];
                // The tooltip closure reads the live count each time it is shown.
                Tooltip.Attach(seg.gameObject, () => BattalionNames[t] + ": " + _draftCounts[t], null);
                _compSegs[i] = seg;
            }
            _saveBtn = UiFactory.TextButton(page, "Сохранить шаблон", ButtonStyle.Primary, OnSaveTemplate, null, IconAtlas.Icon.Save);
            UiFactory.Place(_saveBtn.Background.rectTransform, ex, 470f, 230f, 40f);

            // The form button's tooltip is built by FormTooltip each time it opens. The button
            // fills the rest of the row: 470 - 238 = 232 units.
            _formBtn = UiFactory.TextButton(page, "Сформировать дивизию", ButtonStyle.Primary, OnFormDivision, () => FormTooltip(), IconAtlas.Icon.Plus);
            UiFactory.Place(_formBtn.Background.rectTransform, ex + 238f, 470f, ew - 238f, 40f);

            _statusText = Txt(page, "", 13f, UiTheme.Good, ex, 520f, ew, 22f);
            // The CanvasGroup gives the status line one alpha that can fade the whole text.
            _statusGroup = _statusText.gameObject.AddComponent<CanvasGroup>();

            // ---- Right: characteristics derived from the draft ----
            const float rx = ex + ew + 16f, rw = 330f;
            var ch = UiFactory.SectionHeader(page, "Характеристики");
            UiFactory.Place(ch.rectTransform, rx, 0f, rw, 18f);
            for (int i = 0; i < 8; i++)
            {
                float ry = 26f + i * 24f;
                Txt(page, StatNames[i], 13f, UiTheme.TextDim, rx, ry, 124f, 22f);
                // Values are right-aligned in a 76-unit slot after the 124-unit name. The bar sits
                // flush with the column's right edge at rx + 206.
                _statVal[i] = Txt(page, "", 13f, UiTheme.Text, rx + 124f, ry, 76f, 22f, TextAlignmentOptions.MidlineRight, true);
                _statBar[i] = UiFactory.Bar(page, 124f, 4f);
                UiFactory.Place(_statBar[i].Root, rx + rw - 124f, ry + 9f, 124f, 4f);
            }
            var need = UiFactory.SectionHeader(page, "Техника на дивизию");
            UiFactory.Place(need.rectTransform, rx, 226f, rw, 18f);
            // Only x positions are set for these fourteen rows: each name and value is placed at y
            // 0, and the icons keep just their anchor and pivot.
            for (int i = 0; i < 14; i++)
            {
                _needIcon[i] = UiFactory.Icon(page, UnitIcons.Equipment[i], 16f, UiTheme.TextDim);
                _needIcon[i].rectTransform.anchorMin = _needIcon[i].rectTransform.anchorMax = new Vector2(0f, 1f);
                _needIcon[i].rectTransform.pivot = new Vector2(0f, 0.5f);
                _needName[i] = Txt(page, EquipmentNames[i], 13f, UiTheme.Text, rx + 24f, 0f, 190f, 22f);
                _needVal[i] = Txt(page, "", 13f, UiTheme.Text, rx + rw - 116f, 0f, 116f, 22f, TextAlignmentOptions.MidlineRight, true);
            }
            // The four cost rows sit 22 apart from 456, so the last one ends at 544, inside the
            // 546-unit page.
            const float costTop = 430f;
            var cc = UiFactory.SectionHeader(page, "Стоимость");
            UiFactory.Place(cc.rectTransform, rx, costTop, rw, 18f);
            var costIcons = new[] { IconAtlas.Icon.Production, IconAtlas.Icon.Money, IconAtlas.Icon.Manpower, IconAtlas.Icon.Clock };
            var costCol = new Color[] { new Color32(185, 196, 208, 255), new Color32(242, 181, 68, 255), new Color32(168, 199, 232, 255), UiTheme.TextDim };
            for (int i = 0; i < 4; i++)
            {
                float ry = costTop + 26f + i * 22f;
                var ico = UiFactory.Icon(page, costIcons[i], 16f, costCol[i]);
                ico.rectTransform.anchorMin = ico.rectTransform.anchorMax = new Vector2(0f, 1f);
                ico.rectTransform.pivot = new Vector2(0f, 0.5f);
                // The y value is negative because the icon is anchored at the page top. Adding 11
                // centres it in its 22-unit row.
                ico.rectTransform.anchoredPosition = new Vector2(rx, -(ry + 11f));
                _costVal[i] = Txt(page, "", 13f, UiTheme.Text, rx + 24f, ry, rw - 24f, 22f, TextAlignmentOptions.MidlineLeft, true);
            }
        }

        string FormTooltip()
        {
            // The draft's stats are recomputed from _draftCounts on every call. Production and
            // money are shown to one decimal place at most.
            var stats = ArmyRules.Compute(_draftCounts);
            return "Стоимость: " + stats.ProductionCost.ToString("0.#", RuC) + " ед. производства, "
                 + stats.MoneyCost.ToString("0.#", RuC) + " млн, " + Spaced(stats.Men) + " чел.\n"
                 + "Обучение " + ArmyRules.DivisionTrainingDays + " дн.";
        }

        void AskDeleteTemplate()
        {
            // A negative id means the draft has no saved template, so there is nothing to delete
            // and no dialog is shown.
            if (_draftTemplateId < 0) return;
            var tpl = game.Sim.GetTemplate(Me, _draftTemplateId);
            // If the template lookup returns null, the dialog names the draft instead.
            ConfirmDialog.Show("Удалить шаблон", "Шаблон «" + (tpl != null ? tpl.Name : _draftName) + "» будет удалён.",
                "Удалить", ButtonStyle.Danger, OnDeleteTemplate, true, IconAtlas.Icon.Trash);
        }

        /// <summary>Test/automation hook: the same call a stepper click makes.</summary>
        public void ChangeDraftBattalion(int type, int delta) { OnBattalion(type, delta); }

        double ShareOf(int type)
        {
            // Share is indexed by equipment type. Without a simulation every weight reads 0, so
            // the minus button is disabled and plus stays enabled.
            if (game.Sim != null) return game.Sim.Economy(Me).Share[type];
            return 0.0;
        }

        // =====================================================================
        //  Stockpile & production
        // =====================================================================
        void BuildStockTab(RectTransform page)
        {
            // Headline tiles.
            var icons = new[] { IconAtlas.Icon.Production, IconAtlas.Icon.Money, IconAtlas.Icon.Equipment };
            var labels = new[] { "Производство", "Расход на выпуск", "Линий в работе" };
            var vals = new TextMeshProUGUI[3];
            // Three 354-unit tiles at a 369-unit pitch start at 0, 369 and 738; the last ends at
            // 1092.
            for (int i = 0; i < 3; i++)
            {
                var tile = UiFactory.Frame(page, "Tile" + i, FrameStyle.Inset, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(0f, 1f), Vector2.zero, new Vector2(354f, 56f));
                UiFactory.Place(tile.rectTransform, i * 369f, 0f, 354f, 56f);
                var g = UiFactory.Icon(tile.transform, icons[i], 22f,
                    i == 1 ? (Color)new Color32(242, 181, 68, 255) : UiTheme.TextDim);
                g.rectTransform.anchorMin = g.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                g.rectTransform.anchoredPosition = new Vector2(26f, 0f);
                Txt(tile.transform, labels[i], 12f, UiTheme.TextDim, 52f, 6f, 290f, 16f);
                vals[i] = Txt(tile.transform, "", 18f, UiTheme.Text, 52f, 24f, 290f, 26f, TextAlignmentOptions.MidlineLeft, true);
                if (i == 2) Tooltip.Attach(tile.gameObject, () => "Сколько видов техники сейчас выпускается. Производство делится между ними пропорционально весам", null);
            }
            _tileProd = vals[0]; _tileSpend = vals[1]; _tileShare = vals[2];

            // Column header.
            var content = UiFactory.ScrollList(page, new Vector2(1092f, 476f));
            // The list starts at y 70, below the 56-unit tiles plus a 14-unit gap.
            UiFactory.Place(UiFactory.ScrollRoot(content), 0f, 70f, 1092f, 476f);
            var head = Transparent(content, "Head", 0f, 0f, 0f, 24f);
            // The header has zero width and is sized entirely by the list's layout via
            // preferredHeight.
            head.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;
            string[] cols = { "Техника", "На складе", "Нехватка", "Выпуск/день", "Вес и доля", "Цена ед." };
            // These x offsets line up headers with row cells. cx[4] also anchors the weight
            // stepper, the percentage text and the share bar.
            float[] cx = { 40f, 290f, 400f, 520f, 650f, 900f };
            for (int i = 0; i < cols.Length; i++)
            {
                var c = Txt(head, cols[i].ToUpperInvariant(), 11f, UiTheme.TextMute, cx[i], 2f, 200f, 20f);
                c.font = UiTheme.Header; c.characterSpacing = 2f;
            }

            // Section breaks between the three equipment groups.
            var groupName = new[] { "Наземная техника", "Ударные средства", "Авиация" };
            // Headers go before index 0 (ground, 0–5), 6 (strike, 6–9) and 10 (aviation, 10–13).
            // The nextGroup < 3 guard stops reads past groupAt once all three headers are placed.
            var groupAt = new[] { 0, 6, 10 };
            int nextGroup = 0;
            for (int e = 0; e < 14; e++)
            {
                if (nextGroup < 3 && e == groupAt[nextGroup])
                {
                    var side = Transparent(content, "Group", 0f, 0f, 0f, 30f);
                    side.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
                    var head2 = UiFactory.SectionHeader(side, groupName[nextGroup]);
                    UiFactory.Place(head2.rectTransform, 0f, 10f, 700f, 18f);
                    nextGroup++;
                }

                int t = e;
                var row = UiFactory.NewShape(content, "Row " + e);
                // Even rows get a faint white tint for striping. Odd rows are transparent but
                // still exist as a surface for hover highlighting.
                row.color = e % 2 == 0 ? new Color(1f, 1f, 1f, 0.012f) : new Color(0f, 0f, 0f, 0f);
                var le = row.gameObject.AddComponent<LayoutElement>();
                le.preferredHeight = 40f; le.minHeight = 40f;
                var it = row.gameObject.AddComponent<UiInteractive>();
                it.Fill = row; it.Normal = row.color;
                // Hover uses the theme hover colour at 35% alpha so text stays readable; press
                // reuses it and borders stay invisible.
                it.Hover = new Color(UiTheme.ControlHover.r, UiTheme.ControlHover.g, UiTheme.ControlHover.b, 0.35f);
                it.Press = it.Hover; it.BorderNormal = it.BorderHover = new Color(0f, 0f, 0f, 0f);
                it.NoScale = true;

                var ico = UiFactory.Icon(row.transform, UnitIcons.Equipment[e], 18f, UiTheme.TextDim);
                ico.rectTransform.anchorMin = ico.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                ico.rectTransform.anchoredPosition = new Vector2(23f, 0f);
                Txt(row.transform, EquipmentNames[e], 14f, UiTheme.Text, cx[0], 0f, 250f, 40f);
                _stStock[e] = Txt(row.transform, "", 14f, UiTheme.Text, cx[1], 0f, 110f, 40f, TextAlignmentOptions.MidlineLeft, true);
                _stMissing[e] = Txt(row.transform, "", 14f, UiTheme.TextMute, cx[2], 0f, 120f, 40f, TextAlignmentOptions.MidlineLeft, true);
                _stOutput[e] = Txt(row.transform, "", 14f, UiTheme.Text, cx[3], 0f, 120f, 40f, TextAlignmentOptions.MidlineLeft, true);

                // Weight stepper + share bar + derived percentage.
                _stShare[e] = UiFactory.Stepper(row.transform, 150f, () => Math.Round(ShareOf(t)).ToString(CultureInfo.InvariantCulture),
                    () => OnShare(t, -5.0), () => OnShare(t, +5.0),
                    () => ShareOf(t) > 0.5, () => ShareOf(t) < 99.5);
                UiFactory.Place(_stShare[e].Root, cx[4], 2f, 150f, 32f);
                Tooltip.Attach(_stShare[e].Root.gameObject, () => "Вес линии: производство делится между линиями пропорционально весам", null);
                _stSharePct[e] = Txt(row.transform, "", 14f, UiTheme.Text, cx[4] + 160f, 0f, 70f, 40f, TextAlignmentOptions.MidlineLeft, true);
                _stShareBar[e] = UiFactory.NewShape(row.transform, "ShareBar");
                _stShareBar[e].color = UiTheme.Accent; _stShareBar[e].raycastTarget = false;
                // The share bar starts 1 unit wide at y 36, under the stepper, and ignores
                // raycasts so it never blocks the row's hover.
                UiFactory.Place(_stShareBar[e].rectTransform, cx[4], 36f, 1f, 3f);

                _stCost[e] = Txt(row.transform, "", 12f, UiTheme.TextDim, cx[5], 0f, 190f, 40f, TextAlignmentOptions.MidlineLeft, true);
            }
        }
    }
}
