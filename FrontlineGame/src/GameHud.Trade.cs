/*
 * Runs the HUD trade window, where the player buys or sells one unit of the selected good with
 * each other country. RebuildTradeRows creates one row per partner and stores a refresh closure
 * for each row in _tradeLive. RefreshTradeWindow rebuilds the rows when the player country or the
 * number of countries has changed, then runs every closure. UpdateTradeUi throttles these
 * refreshes to once every half second while the window is open. DoTrade performs a trade, plays a
 * sound, shows the result and refreshes at once.
 */
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Icon = Frontline.Game.Ui.IconAtlas.Icon;

namespace Frontline.Game
{
    public sealed partial class GameHud
    {
        private void RebuildTradeRows()
        {
            // Rows and their closures are cleared together, so _tradeLive never keeps closures
            // that write to destroyed labels.
            foreach (var row in _tradeRows) Destroy(row);
            _tradeRows.Clear();
            _tradeLive.Clear();
            // Records which country the rows were built for, so RefreshTradeWindow can tell when
            // the player has switched countries and the captured Me is stale.
            _tradeRowsFor = game.PlayerCountry;

            Transform body = _tradeWin.Body;
            // Rows start 72 units down and each step is 66 units (a 60-tall row plus a 6-unit
            // gap). With three partners, y ends at 72 + 3·66 = 270.
            float y = 72f;
            foreach (var partner in game.Sim.World.Countries)
            {
                CountryId other = partner.Id;
                if (other == Me) continue;

                var row = UiFactory.Frame(body, "Trade " + other.Value, FrameStyle.Control,
                    new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(TradeWidth, 60f));
                row.color = UiTheme.Card;
                UiFactory.Place(row.rectTransform, 0f, y, TradeWidth, 60f);
                _tradeRows.Add(row.gameObject);

                var swatch = UiFactory.NewShape(row.transform, "Strip");
                swatch.color = game.map.CountryColor(other, 255);
                swatch.raycastTarget = false;
                UiFactory.Place(swatch.rectTransform, 1f, 8f, 4f, 44f);

                Txt(row.transform, partner.Name, 14f, UiTheme.Text,
                    14f, 8f, 330f, 22f, TextAlignmentOptions.Left);
                TextMeshProUGUI terms = Txt(row.transform, "", 12f, UiTheme.TextDim,
                    14f, 31f, 350f, 18f, TextAlignmentOptions.Left);

                // Buy passes Me as the buyer. Sell swaps the order so the partner buys from us.
                // The second lambda labels the button with the reason CanTrade gives.
                TextButtonRef buy = UiFactory.TextButton(row.transform, "", ButtonStyle.Primary,
                    () => DoTrade(Me, other), () => TradeText(game.Sim.CanTrade(Me, other, _tradeGood, 1)),
                    Icon.Plus);
                UiFactory.Place(buy.Background.rectTransform, 372f, 12f, 128f, 36f);
                TextButtonRef sell = UiFactory.TextButton(row.transform, "", ButtonStyle.Neutral,
                    () => DoTrade(other, Me), () => TradeText(game.Sim.CanTrade(other, Me, _tradeGood, 1)),
                    Icon.Minus);
                UiFactory.Place(sell.Background.rectTransform, 506f, 12f, 128f, 36f);
                buy.Label.fontSize = sell.Label.fontSize = 13f;

                // Captures this iteration's other, terms, buy and sell, and reads game.Sim again
                // on each call so the row follows live state.
                _tradeLive.Add(() =>
                {
                    Simulation sim = game.Sim;
                    bool atPeace = sim.Diplomacy.Status(Me, other) == PairStatus.Peace;
                    double rel = sim.Diplomacy.Relation(Me, other);
                    // Trade is open only at peace with relation at least TradeRules.MinRelation.
                    // Otherwise the terms line turns Danger-coloured.
                    bool willing = atPeace && rel >= TradeRules.MinRelation;
                    SetT(terms, !atPeace ? "нет мира — торговля закрыта"
                        : !willing ? "отношения " + Signed(rel) + " — слишком плохие для торговли (нужно от " + TradeRules.MinRelation.ToString() + ")"
                        : "готова продать " + Spaced(sim.TradeAvailable(other, _tradeGood)) + " т · отношения " + Signed(rel));
                    terms.color = willing ? UiTheme.TextDim : UiTheme.Danger;

                    SetT(buy.Label, "Купить · " + sim.TradePrice(Me, other, _tradeGood).ToString("0.00", RuC));
                    SetT(sell.Label, "Продать · " + sim.TradePrice(other, Me, _tradeGood).ToString("0.00", RuC));
                    // Each button is enabled only when CanTrade allows one unit in that direction.
                    buy.Button.interactable = sim.CanTrade(Me, other, _tradeGood, 1) == TradeResult.Ok;
                    sell.Button.interactable = sim.CanTrade(other, Me, _tradeGood, 1) == TradeResult.Ok;
                });
                y += 66f;
            }

            UiFactory.Place(_tradeStatus.rectTransform, 0f, y + 2f, TradeWidth, 20f);
            // Adds room below the last row for the status line and margins. With y = 270, the
            // height is 366.
            _tradeWin.SetHeight(y + 28f + 40f + 28f);
        }

        private void DoTrade(CountryId buyer, CountryId seller)
        {
            TradeResult result = game.Sim.Trade(buyer, seller, _tradeGood, 1);
            UiSound.Play(result == TradeResult.Ok ? UiSfx.Confirm : UiSfx.Error);
            _tradeStatus.text = TradeText(result);
            // Refreshes immediately so stock and price reflect the trade without waiting for the
            // timer.
            RefreshTradeWindow();
        }

        public void ToggleTradeWindow()
        {
            if (TradeWindowOpen) { CloseTradeWindow(); return; }
            _tradeWin.Show();
            _tradeStatus.text = "";
            RefreshTradeWindow();
        }

        public void CloseTradeWindow()
        {
            if (_tradeWin != null) _tradeWin.Hide();
        }

        private void UpdateTradeUi()
        {
            // Uses unscaled time, so the refresh keeps running when game time is paused or slowed.
            if (!TradeWindowOpen || Time.unscaledTime - _tradeTimer < 0.5f) return;
            _tradeTimer = Time.unscaledTime;
            RefreshTradeWindow();
        }

        private void RefreshTradeWindow()
        {
            if (!TradeWindowOpen) return;
            // Expects one row per country except the player's own. Any mismatch causes a full
            // rebuild.
            if (_tradeRowsFor != game.PlayerCountry
                || _tradeRows.Count != game.Sim.World.Countries.Count - 1) RebuildTradeRows();

            CountryEconomy eco = game.Sim.Economy(Me);
            _tradeSeg.Refresh(false);
            // Shows our stock of the selected good (Crude when selected, otherwise Fuel) and our
            // treasury.
            SetT(_tradeOwn, "у нас "
                + Spaced(_tradeGood == TradeGood.Crude ? eco.Crude : eco.Fuel)
                + " т · казна " + Spaced(eco.Money) + " млн · цены в млн");
            foreach (var refresh in _tradeLive) refresh();
        }
    }
}
