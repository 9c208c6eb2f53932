/*
 * Builds and updates three HUD areas: the tray of incoming proposals, the strike window and the
 * trade window. The tray keeps a text fingerprint of the first four proposals addressed to Me.
 * UpdateTray rebuilds the cards when that fingerprint changes, and otherwise runs the per-card
 * refresh actions stored in _trayCards. Answering a proposal resets the fingerprint to "?", so the
 * next update always rebuilds. The strike window is built once and starts hidden. Its state lives
 * in the _strike*, _hasTarget and _picking fields, and every change goes through
 * RefreshStrikePanel, which clamps the count and decides whether launching is allowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Clipper2Lib;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Frontline.Game
{
    public sealed partial class GameHud : MonoBehaviour
    {
        // ---- proposal tray --------------------------------------------------

        void UpdateTray(bool cheap)
        {
            Simulation sim = game.Sim;
            var sb = new StringBuilder();
            int n = 0;
            foreach (Proposal p in sim.Proposals)
            {
                // Only proposals addressed to the local player count towards the fingerprint.
                if (p.To != Me) continue;
                // The fingerprint covers at most four proposals, the same four that RebuildTray
                // draws. With six incoming proposals it holds only the first four ids, for example
                // "3,5,8,9,".
                if (++n > 4) break;
                sb.Append(p.Id).Append(',');
            }

            string ids = sb.ToString();
            // A changed set of proposals rebuilds every card. The return skips the refresh loop,
            // since RebuildTray already refreshes each card it creates.
            if (ids != _trayIds)
            {
                _trayIds = ids;
                RebuildTray();
                return;
            }

            // Cheap updates only check the fingerprint; the expiry texts and bars are left as they
            // are.
            if (cheap) return;
            foreach (KeyValuePair<Proposal, Action> pair in _trayCards)
                pair.Value();
        }

        string TrayText(Proposal p)
        {
            // Remaining ticks are floored at zero and rounded up in units of 240 ticks, which are
            // shown as days. For example, 500 ticks left gives 500/240 ≈ 2.08, shown as 3; an
            // expired proposal shows 0.
            int days = (int)Math.Ceiling(Math.Max(0L, p.ExpiresTick - game.Sim.Tick) / 240d);
            var text = "истекает через " + days + " дн.";
            // Only a call to arms with a non-negative enemy value gets the "against <country>"
            // prefix.
            if (p.Kind == ProposalKind.CallToArms && p.Enemy.Value >= 0)
                text = "против " + CountryName(p.Enemy) + " · " + text;
            return text;
        }

        static string TrayTitle(ProposalKind k)
        {
            // CallToArms, and any kind not listed here, falls to the default title.
            return k switch
            {
                ProposalKind.Ceasefire => "Предложение перемирия",
                ProposalKind.Peace => "Предложение мира",
                ProposalKind.Alliance => "Предложение союза",
                ProposalKind.TradeAgreement => "Торговое соглашение",
                ProposalKind.NonAggression => "Пакт о ненападении",
                ProposalKind.Marriage => "Предложение брака",
                ProposalKind.Tribute => "Требование дани",
                ProposalKind.Blackmail => "Шантаж",
                _ => "Призыв к оружию",
            };
        }

        static IconAtlas.Icon TrayIcon(ProposalKind k)
        {
            // As with the titles, unlisted kinds fall back to the handshake icon.
            return k switch
            {
                ProposalKind.Ceasefire => IconAtlas.Icon.Truce,
                ProposalKind.Peace => IconAtlas.Icon.Treaty,
                ProposalKind.Alliance => IconAtlas.Icon.Alliance,
                ProposalKind.TradeAgreement => IconAtlas.Icon.Money,
                ProposalKind.NonAggression => IconAtlas.Icon.Shield,
                ProposalKind.Marriage => IconAtlas.Icon.Ring,
                ProposalKind.Tribute => IconAtlas.Icon.Alert,
                ProposalKind.Blackmail => IconAtlas.Icon.Spy,
                _ => IconAtlas.Icon.Handshake,
            };
        }

        void RebuildTray()
        {
            // The children are copied into a list first, so the destroy loop walks a fixed
            // snapshot rather than the live child iterator.
            foreach (Transform child in new List<Transform>(GetChildren(_trayRoot)))
                Destroy(child.gameObject);
            // The refresh actions belong to the destroyed cards, so they are dropped before new
            // cards register their own.
            _trayCards.Clear();

            int i = 0;
            foreach (Proposal p0 in game.Sim.Proposals)
            {
                Proposal p = p0;
                if (p.To != Me) continue;
                if (i >= 4) return; // the 5th and above are not drawn: the tray lists four at most
                var card = UiFactory.Frame(_trayRoot, "Card" + p.Id, FrameStyle.Card, new Vector2(0, 1), new Vector2(0,1), new Vector2(0,1), Vector2.zero, new Vector2(360, 96));
                // Cards stack downward 104 px apart, which is the 96 px height plus an 8 px gap.
                // The third card (i = 2) sits at y = 208.
                UiFactory.Place(UiFactory.Outer(card), 0, i * 104, 360, 96);
                Graphic accent = UiFactory.NewShape(card.transform, "AccentBar");
                accent.color = UiTheme.Accent;
                accent.raycastTarget = false;
                UiFactory.Place(accent.rectTransform, 0, 8, 3, 80);
                Image icon = UiFactory.Icon(card.transform, TrayIcon(p.Kind), 18, UiTheme.Accent);
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0, 1);
                icon.rectTransform.pivot = new Vector2(0, 1);
                icon.rectTransform.anchoredPosition = new Vector2(14, -8);
                TextMeshProUGUI title = UiFactory.Label(card.transform, TrayTitle(p.Kind), 13, UiTheme.Text, TextAlignmentOptions.Left, true, true);
                title.characterSpacing = 2;
                UiFactory.Place(title.rectTransform, 38, 6, 310, 22);

                Graphic chip = UiFactory.NewShape(card.transform, "Chip");
                chip.color = game.map.CountryColor(p.From, 255);
                chip.raycastTarget = false;
                UiFactory.Place(chip.rectTransform, 14, 30, 4, 16);
                TextMeshProUGUI from = UiFactory.Label(card.transform, CountryName(p.From), 13, UiTheme.Text, TextAlignmentOptions.Left);
                from.overflowMode = TextOverflowModes.Ellipsis;
                UiFactory.Place(from.rectTransform, 24, 28, 170, 20);

                TextMeshProUGUI expiry = UiFactory.Label(card.transform, TrayText(p), 12, UiTheme.TextDim, TextAlignmentOptions.Right);
                expiry.overflowMode = TextOverflowModes.Ellipsis;
                UiFactory.Place(expiry.rectTransform, 160, 28, 192, 20);

                Graphic track = UiFactory.NewShape(card.transform, "ExpiryTrack");
                track.color = UiTheme.LineSoft;
                track.raycastTarget = false;
                UiFactory.Place(track.rectTransform, 14, 52, 332, 2);
                Graphic fill = UiFactory.NewShape(card.transform, "ExpiryFill");
                fill.color = UiTheme.Accent;
                fill.raycastTarget = false;
                // The fill starts at the same rectangle as the track. RefreshCard then narrows it
                // to show the time left.
                UiFactory.Place(fill.rectTransform, 14, 52, 332, 2);

                // The tooltip text is built lazily at hover time, so it reflects the proposal's
                // current state.
                Tooltip.Attach(card.gameObject, () => TrayTooltip(p));

                void RefreshCard()
                {
                    // The time left is taken as a fraction of the full expiry span and clamped to
                    // 0–1. With half of ProposalExpiryTicks left, the fill is 332 × 0.5 = 166 px
                    // wide.
                    float remaining = Mathf.Clamp01((p.ExpiresTick - game.Sim.Tick) / (float)Simulation.ProposalExpiryTicks);
                    expiry.text = TrayText(p);
                    fill.rectTransform.sizeDelta = new Vector2(332 * remaining, 2);
                }

                // Buttons share the row at y = 62. A null tip creates the button with no tooltip
                // function.
                void AddButton(string label, ButtonStyle style, IconAtlas.Icon buttonIcon, float x, float width, Action onClick, string tip)
                {
                    TextButtonRef button = UiFactory.TextButton(card.transform, label, style, onClick,
                        tip != null ? () => tip : (Func<string>)null, buttonIcon);
                    UiFactory.Place(button.Background.rectTransform, x, 62, width, 26);
                }

                // Registering the closure lets UpdateTray refresh this card without a rebuild.
                // Calling it at once sets the first expiry text and bar width.
                _trayCards.Add(new KeyValuePair<Proposal, Action>(p, RefreshCard));
                RefreshCard();

                // A peace offer gets a single full-width button that opens the review screen
                // instead of answering directly.
                if (p.Kind == ProposalKind.Peace)
                {
                    AddButton("Рассмотреть", ButtonStyle.Primary, IconAtlas.Icon.Handshake, 14, 332, () => OnTrayReview(p), null);
                }
                else if (p.Kind == ProposalKind.CallToArms)
                {
                    AddButton("Вступить", ButtonStyle.Primary, IconAtlas.Icon.Check, 14, 162, () => OnTrayAnswer(p, true), null);
                    AddButton("Отказаться", ButtonStyle.Neutral, IconAtlas.Icon.Close, 184, 162, () => OnTrayAnswer(p, false), "Союз будет расторгнут");
                }
                else
                {
                    // Tribute and blackmail are demands: they get pay/refuse labels, a Danger
                    // style on refusal, and a tooltip on the refuse button.
                    bool demand = p.Kind == ProposalKind.Blackmail || p.Kind == ProposalKind.Tribute;
                    AddButton(demand ? "Платить" : "Принять", ButtonStyle.Primary, IconAtlas.Icon.Check, 14, 162, () => OnTrayAnswer(p, true), null);
                    AddButton(demand ? "Отказать" : "Отклонить", demand ? ButtonStyle.Danger : ButtonStyle.Neutral, IconAtlas.Icon.Close, 184, 162, () => OnTrayAnswer(p, false),
                        p.Kind == ProposalKind.Blackmail ? "Компромат обнародуют"
                        : p.Kind == ProposalKind.Tribute ? "У них появится повод для войны" : null);
                }

                UiAnim.SlideIn(UiFactory.Outer(card), new Vector2(-24, 0), 0.25f);
                i++;
            }
        }

        /// <summary>
        /// The iterator reads childCount on each step, so it reflects the child list at the moment
        /// it is walked.
        /// </summary>
        static IEnumerable<Transform> GetChildren(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
                yield return t.GetChild(i);
        }

        public void HudAnswerProposal(int id, bool accept)
        {
            game.Sim.AnswerProposal(id, accept);
            game.PumpEvents();
            // No real fingerprint equals "?", so the next UpdateTray rebuilds the tray even if the
            // same four ids are still listed.
            _trayIds = "?";
        }

        void OnTrayAnswer(Proposal p, bool accept)
        {
            HudAnswerProposal(p.Id, accept);
        }

        void OnTrayReview(Proposal p)
        {
            OpenIncomingProposal(p);
        }

        // ---- strike windows -------------------------------------------------

        // The strike window: weapon + count + target + status.

        public bool StrikePanelOpen => _strikeWin != null && _strikeWin.IsOpen;

        double WeaponStock(StrikeWeapon w)
        {
            // Each weapon maps through AirRules.Equipment to an index in the player's stock array.
            // With no simulation the stock reads as 0.
            return game.Sim != null ? game.Sim.Economy(Me).Stock[(int)AirRules.Equipment(w)] : 0;
        }

        int MaxCount()
        {
            // The stock is floored and clamped to 1..60. A stock of 7.8 gives 7, 100 gives 60, and
            // 0 still gives 1; in that last case the stock check in RefreshStrikePanel blocks the
            // launch.
            return Math.Max(1, Math.Min(60, (int)Math.Floor(WeaponStock(_strikeWeapon))));
        }

        void BuildStrikeWindow()
        {
            _strikeWin = UiWindow.Create(_windowsCanvas.transform, "StrikeWindow", IconAtlas.Icon.Strike,
                "Удар", new Vector2(620, 452), CloseStrikePanel, "F5");
            Transform b = _strikeWin.Body;
            string[] names = { "Дроны", "Крылатые ракеты", "Баллистические" };
            IconAtlas.Icon[] icons = { IconAtlas.Icon.Drone, IconAtlas.Icon.Missile, IconAtlas.Icon.Ballistic };
            // The loop index doubles as the StrikeWeapon value, so the names and icons arrays
            // follow the same order as that cast.
            for (int i = 0; i < 3; i++)
            {
                StrikeWeapon w = (StrikeWeapon)i;
                UiShape card = UiFactory.Frame(b, "Weapon " + i, FrameStyle.Control, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(184, 100));
                card.ChamferTL = card.ChamferBR = 6;
                UiFactory.Place(card.rectTransform, i * 204, 0, 184, 100);
                UiInteractive row = MakeRow(card, true);
                row.Normal = UiTheme.Control;
                Button buttonW = card.gameObject.AddComponent<Button>();
                buttonW.transition = Selectable.Transition.None;
                buttonW.targetGraphic = card;
                // Switching weapons clamps the current count to the new weapon's maximum before
                // refreshing.
                buttonW.onClick.AddListener(() => { _strikeWeapon = w; _strikeCount = Math.Min(_strikeCount, MaxCount()); RefreshStrikePanel(); });
                row.Button = buttonW;
                _weaponCards[i] = row;

                _weaponIcon[i] = UiFactory.Icon(card.transform, icons[i], 28, UiTheme.Warn);
                _weaponIcon[i].rectTransform.anchorMin = _weaponIcon[i].rectTransform.anchorMax = new Vector2(0, 1);
                _weaponIcon[i].rectTransform.pivot = new Vector2(0, 1);
                _weaponIcon[i].rectTransform.anchoredPosition = new Vector2(12, -12);
                _weaponName[i] = UiFactory.Label(card.transform, names[i], 13, UiTheme.Text, TextAlignmentOptions.Left, true, true);
                _weaponName[i].characterSpacing = 1;
                _weaponName[i].overflowMode = TextOverflowModes.Ellipsis;
                UiFactory.Place(_weaponName[i].rectTransform, 48, 12, 130, 28);
                // The stock label starts empty and is filled in by RefreshStrikePanel.
                _weaponStock[i] = Txt(card.transform, "", 20, UiTheme.Text, 12, 44, 160, 28, TextAlignmentOptions.Left, true);
                Txt(card.transform, AirRules.RangeKm(w) + " км · " + AirRules.SpeedKmH(w) + " км/ч",
                    11, UiTheme.TextDim, 12, 76, 166, 16, TextAlignmentOptions.Left, true);
            }

            UiFactory.Place(UiFactory.SectionHeader(b, "Количество").rectTransform, 0, 118, 592, 18);
            // The minus button is enabled only above 1, and the plus button only below the current
            // MaxCount.
            _countStep = UiFactory.Stepper(b, 160,
                () => _strikeCount.ToString(),
                () => ChangeCount(-1),
                () => ChangeCount(1),
                () => _strikeCount > 1,
                () => _strikeCount < MaxCount());
            UiFactory.Place(_countStep.Root, 0, 144, 160, 32);
            string[] chipNames = { "1", "3", "6", "12", "МАКС" };
            for (int i = 0; i < 5; i++)
            {
                // The for-loop variable is shared across iterations, so each chip's closure needs
                // its own copy of the index.
                int idx = i;
                _chips[i] = UiFactory.TextButton(b, chipNames[i], ButtonStyle.Neutral, () =>
                {
                    // The fifth chip picks the maximum; the others parse their own label. Either
                    // value is clamped, so "6" with a maximum of 4 sets 4.
                    _strikeCount = Math.Max(1, Math.Min(MaxCount(),
                        idx == 4 ? MaxCount() : int.Parse(chipNames[idx])));
                    RefreshStrikePanel();
                });
                // Chips start at x = 176 and are spaced 58 px apart; the last one is wider to fit
                // its longer label.
                UiFactory.Place(_chips[i].Background.rectTransform, 176 + i * 58, 144, i == 4 ? 70 : 52, 32);
                _chips[i].Label.fontSize = 13;
            }

            UiFactory.Place(UiFactory.SectionHeader(b, "Цель").rectTransform, 0, 192, 592, 18);
            UiShape targetRow = UiFactory.Frame(b, "TargetRow", FrameStyle.Inset, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(592, 60));
            UiFactory.Place(targetRow.rectTransform, 0, 216, 592, 60);
            Image targetIcon = UiFactory.Icon(targetRow.transform, IconAtlas.Icon.Eye, 22, UiTheme.TextDim);
            targetIcon.rectTransform.anchorMin = targetIcon.rectTransform.anchorMax = new Vector2(0, 0.5f);
            targetIcon.rectTransform.anchoredPosition = new Vector2(26, 0);
            _targetName = Txt(targetRow.transform, "", 14, UiTheme.TextMute, 50, 8, 320, 22, TextAlignmentOptions.Left, false);
            _targetSub = Txt(targetRow.transform, "", 12, UiTheme.TextDim, 50, 32, 250, 18, TextAlignmentOptions.Left, false);
            _targetTag = Txt(targetRow.transform, "", 12, UiTheme.Good, 306, 32, 70, 18, TextAlignmentOptions.Left, false);
            UiFactory.Place(UiFactory.TextButton(targetRow.transform, "Выбрать на карте", ButtonStyle.Neutral,
                BeginStrikePick, () => "Щёлкните по зданию, мосту, ЛЭП или дивизии врага", IconAtlas.Icon.Eye)
                .Background.rectTransform, 384, 12, 196, 36);

            var pillRt = UiFactory.Pill(b, out var pillText);
            UiFactory.SetPill(pillRt, pillText, "Выбор цели — щёлкните по карте", UiTheme.Warn);
            UiFactory.Place(pillRt, 0, 284, 330, 22);
            UiPulse.Start(pillRt.GetComponent<UiShape>(),
                new Color(UiTheme.Warn.r, UiTheme.Warn.g, UiTheme.Warn.b, 0.1f),
                new Color(UiTheme.Warn.r, UiTheme.Warn.g, UiTheme.Warn.b, 0.4f), 1.0f);
            // The pulsing pill is kept so RefreshStrikePanel can show it only while picking a
            // target.
            _pickPill = pillRt.gameObject;

            _strikeStatus = Txt(b, "", 13, UiTheme.Warn, 0, 312, 592, 20, TextAlignmentOptions.Left, false);
            // The launch button's tooltip shows _launchReason, which explains why the button is
            // disabled.
            _launchBtn = UiFactory.TextButton(b, "ЗАПУСТИТЬ", ButtonStyle.Danger, OnLaunch,
                () => _launchReason, IconAtlas.Icon.Strike);
            _launchBtn.Label.fontSize = 17;
            UiFactory.Place(_launchBtn.Background.rectTransform, 0, 332, 592, 48);

            // The window starts hidden and is shown by ToggleStrikePanel or SetStrikeTarget.
            _strikeWin.Root.gameObject.SetActive(false);
        }

        public void BeginStrikePick()
        {
            // Entering pick mode clears the previous strike result, so the status line goes blank.
            _picking = true;
            _strikeResult = "";
            RefreshStrikePanel();
        }

        void ChangeCount(int delta)
        {
            _strikeCount = Math.Max(1, Math.Min(MaxCount(), _strikeCount + delta));
            RefreshStrikePanel();
        }

        public void ToggleStrikePanel()
        {
            if (StrikePanelOpen)
            {
                CloseStrikePanel();
                return;
            }

            _strikeWin.Show();
            RefreshStrikePanel();
        }

        public void CloseStrikePanel()
        {
            if (_strikeWin != null)
                _strikeWin.Hide();
            // Closing also leaves pick mode, so a hidden window never keeps the pick pill or flag
            // active.
            _picking = false;
        }

        /// <summary>Start a strike from a panel target.</summary>
        public void SetStrikeTarget(StrikeTarget t, StrikeWeapon weapon, int count)
        {
            // The count is not checked here; RefreshStrikePanel clamps it to the stock-based
            // maximum.
            _strikeTarget = t;
            _hasTarget = true;
            _picking = false;
            _strikeWeapon = weapon;
            _strikeCount = count;
            // The window must be open before the refresh, because RefreshStrikePanel does nothing
            // while it is hidden.
            if (!StrikePanelOpen)
                _strikeWin.Show();
            RefreshStrikePanel();
        }

        public void RefreshStrikePanel()
        {
            // While the window is hidden, state changes are not drawn. ToggleStrikePanel refreshes
            // right after Show to catch up.
            if (_strikeWin == null || !StrikePanelOpen) return;
            Simulation sim = game.Sim;
            _strikeCount = Math.Max(1, Math.Min(MaxCount(), _strikeCount));

            for (int i = 0; i < 3; i++)
            {
                double stock = WeaponStock((StrikeWeapon)i);
                // A fractional stock below one unit counts as none and disables that weapon card.
                bool present = stock >= 1;
                _weaponCards[i].Button.interactable = present;
                _weaponCards[i].Selected = i == (int)_strikeWeapon;
                _weaponCards[i].Fill.BorderWidth = i == (int)_strikeWeapon ? 1.5f : 1;
                SetT(_weaponStock[i], Spaced(stock));
                _weaponStock[i].color = present ? UiTheme.Text : UiTheme.TextMute;
                _weaponName[i].color = present ? UiTheme.Text : UiTheme.TextMute;
                _weaponIcon[i].color = present ? UiTheme.Warn : UiTheme.TextMute;
            }

            _countStep.Refresh();
            int max = MaxCount();
            // The fifth preset is the live maximum. When the maximum equals another preset, for
            // example 6, a count of 6 highlights both "6" and the max chip.
            int[] presets = { 1, 3, 6, 12, max };
            for (int i = 0; i < 5; i++)
            {
                bool on = _strikeCount == presets[i];
                // The style is changed only when the on/off state differs from the current one.
                if ((_chips[i].Style == ButtonStyle.Primary) != on)
                    UiFactory.SetStyle(_chips[i], on ? ButtonStyle.Primary : ButtonStyle.Neutral);
                // Fixed presets above the maximum are disabled; the max chip is always enabled.
                _chips[i].Button.interactable = i == 4 || presets[i] <= max;
            }

            _pickPill.SetActive(_picking);

            string reason = null;
            Point64 p = default;
            Building site = default;
            double km = default;
            bool siteFlag = default;
            // A target needs both the flag and a resolvable position. Otherwise the row shows "no
            // target" and launching is blocked.
            if (_hasTarget && sim.TargetPosition(_strikeTarget, out p))
            {
                SetT(_targetName, TargetName(sim, _strikeTarget));
                _targetName.color = UiTheme.Text;
                // The launch-site distance drives the subtitle. Flight time is FlightHours × 60,
                // printed as whole minutes with invariant formatting.
                if (sim.FindLaunchSite(Me, p, _strikeWeapon, out site, out km, out siteFlag))
                {
                    SetT(_targetSub, "База пуска: " + Math.Round(km) + " км · полёт "
                                                    + (sim.FlightHours(_strikeWeapon, km) * 60).ToString("F0", CultureInfo.InvariantCulture) + " мин");
                    SetT(_targetTag, "в радиусе");
                    _targetTag.color = UiTheme.Good;
                }
                else
                {
                    SetT(_targetSub, "Нет базы в радиусе действия");
                    SetT(_targetTag, "вне радиуса");
                    _targetTag.color = UiTheme.Danger;
                    reason = "Нет базы в радиусе действия";
                }
            }
            else
            {
                SetT(_targetName, "Цель не выбрана");
                _targetName.color = UiTheme.TextMute;
                SetT(_targetSub, "");
                SetT(_targetTag, "");
                reason = "Сначала выберите цель";
            }

            // The stock check runs only when no target problem was found, so only one reason is
            // shown. A stock of 2.5 with a count of 3 blocks the launch.
            if (reason == null && WeaponStock(_strikeWeapon) < _strikeCount)
                reason = "Недостаточно боеприпасов на складе";

            // An empty reason means the launch is allowed; the button is disabled whenever a
            // reason exists.
            _launchReason = reason ?? "";
            _launchBtn.Button.interactable = reason == null;
            SetT(_strikeStatus, _strikeResult);
        }

        // ---- trade window ---------------------------------------------------

        public bool TradeWindowOpen => _tradeWin != null && _tradeWin.IsOpen;

        static string TradeText(TradeResult r)
        {
            // Ok maps to an empty string so the status line goes blank; unlisted results get a
            // generic refusal.
            return r switch
            {
                TradeResult.Ok => "",
                TradeResult.NotAtPeace => "Торговля возможна только в мирное время",
                TradeResult.PoorRelations => "Отношения слишком плохие (ниже " + TradeRules.MinRelation.ToString() + ")",
                TradeResult.NoStock => "У продавца нет свободного запаса",
                TradeResult.NoMoney => "У покупателя не хватает денег",
                _ => "Сделка невозможна",
            };
        }

        void BuildTradeWindow()
        {
            _tradeWin = UiWindow.Create(_windowsCanvas.transform, "TradeWindow", IconAtlas.Icon.Fuel,
                "Торговля", new Vector2(668, 360), CloseTradeWindow, "Esc");
            Transform b = _tradeWin.Body;
            // Segment 0 is oil and segment 1 is fuel, cast straight to TradeGood.
            _tradeSeg = UiFactory.Segmented(b, new[] { "Нефть", "Топливо" }, () => (int)_tradeGood,
                i =>
                {
                    _tradeGood = (TradeGood)i;
                    // The handler uses _tradeStatus, which is created below. This works because
                    // the handler runs only on a later click, after the build has finished.
                    _tradeStatus.text = "";
                    RefreshTradeWindow();
                }, 240);
            UiFactory.Place(_tradeSeg.Root, 0, 0, 240, 34);
            _tradeOwn = Txt(b, "", 13, UiTheme.Text, 252, 0, 388, 34, TextAlignmentOptions.Right, true);
            // The header shows the fixed lot size in tons, formatted with Spaced.
            UiFactory.Place(UiFactory.SectionHeader(b, "Страны · сделка — " + Spaced(TradeRules.LotTons) + " т").rectTransform, 0, 46, TradeWidth, 18);
            _tradeStatus = Txt(b, "", 13, UiTheme.Warn, 0, 0, TradeWidth, 20, TextAlignmentOptions.Left, false);
        }
    }
}
