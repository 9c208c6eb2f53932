/*
 * Builds the diplomacy page of the court screen for the country in `_courtTarget`, and computes
 * the text keys that summarise its diplomacy and intrigue state. DiplomacyKey and IntrigueKey join
 * into one string every value those pages show or use to enable buttons, so any change to one of
 * them changes the key. BuildDiplomacyPage lays out two columns and adds closures to `_courtLive`
 * for the texts it leaves empty at build time. Actions go through Report, CourtDone or Propose,
 * and they share the selection fields `_courtUseHook`, `_marryOwn` and `_marryTheirs` with the
 * key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Frontline.Game.Ui.UiFactory;

namespace Frontline.Game
{
    public sealed partial class GameHud : MonoBehaviour
    {
        /// <summary>
        /// Joins fields with '|', and booleans append as "True" or "False". Along with the state,
        /// it records each availability result (gift tiers, WouldAccept, CanDenounce and so on),
        /// because these set which buttons are enabled even when no visible fact has changed.
        /// </summary>
        string DiplomacyKey(Simulation sim)
        {
            var o = _courtTarget;
            var b = new StringBuilder();
            // _marryOwn и _marryTheirs здесь: иначе список выходцев и список союзников родного
            // двора переносились бы на другую страну с прежними, а не с её настоящими выборами.
            b.Append(Me.Value).Append('>').Append(o.Value).Append('|').Append(sim.Diplomacy.Status(Me, o))
                .Append(sim.Diplomacy.Allied(Me, o)).Append(sim.RealmOf(o).Ruler).Append(sim.RealmOf(o).Government).Append('|');
            // A modifier can be stored with either country as A, so both orders are matched.
            // Modifiers are appended in the order of `sim.Opinions`, so a reorder also changes the
            // key.
            foreach (var m in sim.Opinions)
                if ((m.A == Me && m.B == o) || (m.A == o && m.B == Me)) b.Append(m.Kind).Append(m.Value).Append(',');
            b.Append('|').Append(sim.HasTradeAgreement(Me, o)).Append(sim.HasEmbargo(Me, o))
                .Append(sim.HasEmbargo(o, Me)).Append(sim.Guarantees(Me, o)).Append(sim.Guarantees(o, Me))
                .Append(sim.TributeTo(Me, o) != null).Append(sim.TributeTo(o, Me) != null)
                .Append(sim.HasHook(Me, o)).Append(sim.HasClaim(Me, o)).Append(sim.HasClaim(o, Me))
                .Append(sim.Tick < sim.Diplomacy.NonAggressionUntil(Me, o)).Append('|');
            // One code per gift tier, 0 to 2, matching the three gift buttons. The int cast writes
            // a number rather than the enum name.
            for (int t = 0; t < 3; t++) b.Append((int)sim.CanGift(Me, o, t));
            b.Append(sim.WouldAccept(ProposalKind.Alliance, Me, o))
                .Append(sim.WouldAccept(ProposalKind.TradeAgreement, Me, o))
                .Append(sim.WouldAccept(ProposalKind.NonAggression, Me, o))
                .Append(sim.WouldAccept(ProposalKind.Tribute, Me, o))
                .Append(sim.WouldAccept(ProposalKind.Marriage, Me, o))
                .Append((int)sim.CanDenounce(Me, o))
                .Append((int)sim.CanGuarantee(Me, o))
                .Append(sim.CanDemandTribute(Me, o));
            // The candidate count is included so the key changes when a possible spouse appears or
            // disappears, even if the current selection stays the same.
            b.Append('|').Append(_marryOwn).Append('/').Append(_marryTheirs).Append('|').Append(MarriageOwn(sim).Count)
                .Append('|').Append(_courtUseHook).Append('|').Append(_courtMsg);
            return b.ToString();
        }

        // Экран разбит на две колонки: слева всё про саму страну — кто правит, из чего
        // складываются отношения, что нас связывает; справа только то, что можно сделать
        // прямо сейчас.
        void BuildDiplomacyPage(Simulation sim, RectTransform page)
        {
            // Read once, so every closure built below refers to this target even if `_courtTarget`
            // changes later.
            var o = _courtTarget;
            var their = sim.World.Countries[o.Value];
            // CountryChips returns the y at which the content below the chips starts.
            var chipY = CountryChips(sim, page);

            // ---- Левая колонка: страна ----
            float y = RulerCard(sim, page, o, 0, chipY, CourtColW);

            // The lambda picks the label by priority: an alliance beats war, war beats truce, and
            // otherwise the relation's own label is used. The threshold in the tooltip is rounded
            // once at build time, unlike the bar itself.
            y = CourtBar(page, 0, y, CourtColW, "Отношения",
                () => (CourtLevel(sim.Diplomacy.Relation(Me, o)),
                    sim.Diplomacy.Allied(Me, o) ? UiTheme.Good
                        : sim.Diplomacy.Status(Me, o) == PairStatus.War ? UiTheme.Danger : UiTheme.Text,
                    sim.Diplomacy.Allied(Me, o) ? "военный союз"
                        : sim.Diplomacy.Status(Me, o) == PairStatus.War ? "война"
                        : sim.Diplomacy.Status(Me, o) == PairStatus.Truce ? "перемирие"
                        : LabelOf(sim.Diplomacy.Relation(Me, o)).ToLowerInvariant()),
                "От −100 до +100. Для союза нужно " + System.Math.Round(sim.AllianceThreshold(Me, o))
                    + " (умелый дипломат и брак между дворами снижают порог).");
            // Created empty; the closure in `_courtLive` fills it with the current opinion state.
            var state = Txt(page, "", 12, UiTheme.TextDim, 0, y, CourtColW, 18, TextAlignmentOptions.MidlineLeft);
            _courtLive.Add(() => state.text = RealmText.OpinionState(sim.Diplomacy.Relation(Me, o)) + ".");
            y += 24;

            y = CourtHeader(page, "Из чего складываются отношения", 0, y, CourtColW);
            // The row for the base relation has its value written only by the live closure.
            var baseValue = OpinionRow(page, y, "Память о прошлом (войны, договоры, союзы)", "");
            _courtLive.Add(() => baseValue.text = Signed(sim.Diplomacy.BaseRelation(Me, o)));
            y += 22;
            // At most seven modifier rows are drawn. Later matching modifiers are skipped here but
            // still counted in DiplomacyKey.
            int shown = 0;
            foreach (var m in sim.Opinions)
                if ((m.A == Me && m.B == o) || (m.A == o && m.B == Me))
                    if (shown < 7)
                    {
                        // Each row's closure captures its own modifier so Timed can keep showing
                        // that modifier's remaining time.
                        var mod = m;
                        var left = Txt(page, "", 11, UiTheme.TextMute, 250, y, 130, 20, TextAlignmentOptions.MidlineRight);
                        _courtLive.Add(() => left.text = Timed(sim, mod));
                        // The value and its colour are set once: green for zero or above, the
                        // danger colour below zero. Only the time text on the left is live.
                        OpinionRow(page, y, RealmText.OpinionName(m.Kind), Signed(m.Value)).color = m.Value >= 0 ? UiTheme.Good : UiTheme.Danger;
                        y += 22;
                        shown++;
                    }
            y += 6;

            var facts = new List<string>();
            var status = sim.Diplomacy.Status(Me, o);
            if (status == PairStatus.War) facts.Add("Идёт война");
            if (status == PairStatus.Truce) facts.Add("Перемирие");
            if (sim.Diplomacy.Allied(Me, o)) facts.Add("Военный союз");
            // The pact appears only while the current tick is before its end tick, the same test
            // DiplomacyKey uses.
            if (sim.Tick < sim.Diplomacy.NonAggressionUntil(Me, o))
                facts.Add("Пакт о ненападении до " + DateText(sim.Diplomacy.NonAggressionUntil(Me, o)));
            if (sim.HasTradeAgreement(Me, o)) facts.Add("Торговое соглашение: налоги +4 %, скидка 10 % в торговле");
            if (sim.HasEmbargo(Me, o)) facts.Add("Мы ввели эмбарго");
            if (sim.HasEmbargo(o, Me)) facts.Add("Они ввели эмбарго против нас");
            if (sim.Guarantees(Me, o)) facts.Add("Мы гарантируем их независимость");
            if (sim.Guarantees(o, Me)) facts.Add("Они гарантируют нашу независимость");
            var tribute = sim.TributeTo(Me, o);
            var payback = sim.TributeTo(o, Me);
            if (tribute != null) facts.Add("Платят нам дань: " + Money1(tribute.AmountPerDay) + " млн в день до " + DateText(tribute.UntilTick));
            if (payback != null) facts.Add("Мы платим дань: " + Money1(payback.AmountPerDay) + " млн в день до " + DateText(payback.UntilTick));
            if (sim.DynasticTie(Me, o)) facts.Add("Дворы связаны браком");
            if (sim.HasHook(Me, o)) facts.Add("У нас есть рычаг на их правителя");
            if (sim.HasClaim(Me, o)) facts.Add("У нас есть повод для войны");
            if (sim.HasClaim(o, Me)) facts.Add("У них есть повод для войны с нами");

            y = CourtHeader(page, "Что нас связывает", 0, y, CourtColW);
            if (facts.Count == 0)
                Txt(page, "Ничего, кроме общей границы на карте мира", 13, UiTheme.TextMute, 0, y, CourtColW, 20, TextAlignmentOptions.MidlineLeft);
            // Each fact takes 20 units. The loop stops once y reaches 544, which keeps the list
            // clear of the message line at 562, so any facts beyond that point are not drawn.
            for (int i = 0; i < facts.Count && y < 544; i++, y += 20)
                Txt(page, "· " + facts[i], 13, UiTheme.Text, 0, y, CourtColW, 20, TextAlignmentOptions.MidlineLeft);

            // The message spans the full width CourtW at a fixed y, so it does not move with the
            // length of the left column.
            if (_courtMsg.Length > 0)
                Txt(page, _courtMsg, 13, UiTheme.Warn, 0, 562, CourtW, 20, TextAlignmentOptions.MidlineLeft);

            // ---- Правая колонка: действия ----
            float x = CourtRightX, w = CourtColW;
            // The actions column starts at y 44. Its rows stack by taking the returned `ay` from
            // each Diplomatic call.
            float ay = CourtHeader(page, "Действия", x, 44, w);
            // Only plain peace enables the alliance offer; war and truce both disable it.
            var atPeace = status == PairStatus.Peace;

            // Without a hook there is no toggle, and `_courtUseHook` is cleared so a choice made
            // for another target does not carry over.
            bool hook = sim.HasHook(Me, o);
            if (hook)
            {
                // The toggle sits at the right end of the "Actions" header row, at the same y of
                // 44.
                Place(UiFactory.Toggle(page, () => _courtUseHook, value => _courtUseHook = value).Track.rectTransform, x + w - 44, 44, 44, 20);
                Txt(page, "Пустить в ход рычаг", 12, UiTheme.Accent, x + w - 200, 43, 150, 20, TextAlignmentOptions.MidlineRight);
            }
            else _courtUseHook = false;

            // Подарок: три размера, отношения на два года.
            {
                // The gift card is 42 high, and `ay` later advances by 46 to leave a 4-unit gap.
                var gift = UiFactory.Frame(page, "Gift", FrameStyle.Control, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(w, 42));
                gift.color = UiTheme.Card;
                gift.raycastTarget = false;
                Place(gift.rectTransform, x, ay, w, 42);
                var icon = UiFactory.Icon(gift.transform, IconAtlas.Icon.Gift, 18, UiTheme.TextDim);
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0, 0.5f);
                icon.rectTransform.pivot = new Vector2(0, 0.5f);
                icon.rectTransform.anchoredPosition = new Vector2(10, 0);
                Txt(gift.transform, "Подарок", 13, UiTheme.Text, 38, 3, 150, 20);
                Txt(gift.transform, "отношения на два года", 11, UiTheme.TextDim, 38, 21, 180, 18);
                // `t` copies `tier` because a for-loop variable is shared by all iterations.
                // Closures capturing `tier` would see 3 after the loop ends.
                for (int tier = 0; tier < 3; tier++)
                {
                    int t = tier;
                    // `can` is computed at build time and is used both for `interactable` and for
                    // the tooltip reason given by Unavailable.
                    var can = sim.CanGift(Me, o, tier);
                    var b = UiFactory.TextButton(gift.transform, IntrigueRules.GiftAmounts[tier] + " млн",
                        ButtonStyle.Neutral, () => { Report(sim.SendGift(Me, o, t)); RefreshCourt(); },
                        () => Unavailable(can, () => Rich(sim.TradeRank(Me, o))));
                    b.Button.interactable = can == ActionResult.Ok;
                    // Buttons are 86 wide and spaced 92 apart: tier 0 starts at w−276 and tier 2
                    // at w−92, so the last one ends 6 units from the right edge.
                    Place(b.Background.rectTransform, w - 276 + t * 92, 6, 86, 30);
                }
                ay += 46;
                // With an agreement in place the row offers cancelling it; otherwise it offers a
                // proposal, enabled by CanOfferTradeAgreement.
                if (sim.HasTradeAgreement(Me, o))
                    ay = Diplomatic(page, x, w, ay, IconAtlas.Icon.Money, "Торговое соглашение",
                        "действует", null, UiTheme.Text, "Расторгнуть", ButtonStyle.Warn, true, () =>
                        {
                            sim.CancelTradeAgreement(Me, o);
                            CourtDone(true, "Торговое соглашение расторгнуто.");
                        }, "Отношения −10");
                else ay = Diplomatic(page, x, w, ay, IconAtlas.Icon.Money, "Торговое соглашение",
                    "налоги +4 % обеим, скидка в торговле, отношения +10",
                    Pending(ProposalKind.TradeAgreement), Mark(ProposalKind.TradeAgreement), "Предложить", ButtonStyle.Primary,
                    sim.CanOfferTradeAgreement(Me, o), () => Propose(ProposalKind.TradeAgreement, "trade"),
                    "Нужны отношения от +10. Не больше 3 соглашений дают прибавку к налогам.");
                // The pending mark is passed only when an offer is possible; otherwise null is
                // passed.
                ay = Diplomatic(page, x, w, ay, IconAtlas.Icon.Shield, "Пакт о ненападении",
                    "два года без войны между нами",
                    sim.CanOfferNonAggression(Me, o) ? Pending(ProposalKind.NonAggression) : null, Mark(ProposalKind.NonAggression), "Предложить", ButtonStyle.Primary,
                    sim.CanOfferNonAggression(Me, o), () => Propose(ProposalKind.NonAggression, "pact"),
                    "Нарушивший пакт получает −100 к отношениям и вражду остальных стран. Нужны отношения от −10.");
                // The alliance row is hidden once the countries are allied. While at war or truce
                // it is shown disabled, with no pending mark.
                if (!sim.Diplomacy.Allied(Me, o))
                    ay = Diplomatic(page, x, w, ay, IconAtlas.Icon.Treaty, "Военный союз",
                        "нужны отношения от " + System.Math.Round(sim.AllianceThreshold(Me, o)),
                        atPeace ? Pending(ProposalKind.Alliance) : null, Mark(ProposalKind.Alliance), "Предложить", ButtonStyle.Primary,
                        atPeace, () => Propose(ProposalKind.Alliance, "alliance"), "Союзники вступают в войны друг друга.");
                // The guarantee row switches between revoking an existing guarantee and granting a
                // new one.
                if (sim.Guarantees(Me, o))
                    ay = Diplomatic(page, x, w, ay, IconAtlas.Icon.ShieldRadar,
                        "Гарантии независимости", "мы обещали вступить в войну за них", null, UiTheme.Text, "Отозвать",
                        ButtonStyle.Warn, true, () =>
                        {
                            sim.RevokeGuarantee(Me, o);
                            CourtDone(true, "Гарантии сняты. Отношения ухудшились.");
                        }, "Отношения −10");
                else
                    ay = Diplomatic(page, x, w, ay, IconAtlas.Icon.ShieldRadar,
                        "Гарантии независимости", "вступим в войну против того, кто на них нападёт; отношения +15",
                        null, UiTheme.Text, "Дать", ButtonStyle.Neutral, sim.CanGuarantee(Me, o) == ActionResult.Ok, () =>
                        {
                            sim.Guarantee(Me, o);
                            CourtDone(true, "Вы обещали " + their.Name + " помощь при нападении.");
                        }, "Нужны неотрицательные отношения. Отказ выполнить обещание стоит 20 отношений.");
                // Lifting an embargo is always enabled, while imposing one depends on CanEmbargo
                // returning Ok.
                if (sim.HasEmbargo(Me, o))
                    ay = Diplomatic(page, x, w, ay, IconAtlas.Icon.Lock, "Эмбарго",
                        "мы не торгуем с ними", null, UiTheme.Text, "Снять", ButtonStyle.Neutral, true, () =>
                        { sim.LiftEmbargo(Me, o); CourtDone(true, "Эмбарго снято."); }, null);
                else
                    ay = Diplomatic(page, x, w, ay, IconAtlas.Icon.Lock, "Эмбарго",
                        "никакой торговли, их налоги −3 %, отношения " + IntrigueRules.EmbargoOpinion,
                        null, UiTheme.Text, "Ввести", ButtonStyle.Warn, sim.CanEmbargo(Me, o) == ActionResult.Ok, () =>
                        {
                            sim.Embargo(Me, o);
                            CourtDone(true, "Эмбарго введено. Отношения ухудшились.");
                        }, "Торговое соглашение будет расторгнуто.");
                // The tooltip text depends on the reason: a cooldown gets its own message, and any
                // other refusal shows the text about allies.
                ay = Diplomatic(page, x, w, ay, IconAtlas.Icon.Voice,
                    "Публично осудить", "отношения " + IntrigueRules.DenounceOpinion + " на год; их враги станут к нам теплее", null,
                    UiTheme.Text, "Осудить", ButtonStyle.Warn, sim.CanDenounce(Me, o) == ActionResult.Ok, () =>
                    {
                        sim.Denounce(Me, o);
                        CourtDone(true, their.Name + " осуждён. Их друзья стали к нам теплее.");
                    }, sim.CanDenounce(Me, o) == ActionResult.Cooldown ? "Мы уже осуждали их в этом году" : "Союзников не осуждают.");
                // The tribute row shows its pending mark only when CanDemandTribute allows the
                // demand, the same pattern as the pact row.
                ay = Diplomatic(page, x, w, ay, IconAtlas.Icon.Money, "Потребовать дань",
                    "15 % их дохода в течение года; отказ даст нам повод для войны",
                    sim.CanDemandTribute(Me, o) ? Pending(ProposalKind.Tribute) : null,
                    Mark(ProposalKind.Tribute), "Потребовать", ButtonStyle.Neutral, sim.CanDemandTribute(Me, o),
                    () => Propose(ProposalKind.Tribute, "tribute"),
                    "Соглашаются, когда наша армия в " + IntrigueRules.TributeStrengthRatio + " раза сильнее их армии вместе с союзниками. Отношения " + IntrigueRules.TributeOpinion + ".");

                // If the remembered spouse is no longer a candidate, the first candidate is
                // chosen, or −1 when the list is empty.
                var own = MarriageOwn(sim);
                if (!own.Contains(_marryOwn)) _marryOwn = own.Count > 0 ? own[0] : -1;
                // Their candidates depend on our chosen spouse, so this must come after
                // `_marryOwn` is settled. It is then checked against the new list in the same way.
                var theirs = MarriageTheirs(sim, _marryOwn);
                if (!theirs.Contains(_marryTheirs)) _marryTheirs = theirs.Count > 0 ? theirs[0] : -1;
                var marry = UiFactory.Frame(page, "Marriage", FrameStyle.Control, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(0, 1), Vector2.zero, new Vector2(w, 102));
                marry.color = UiTheme.Card;
                marry.raycastTarget = false;
                Place(marry.rectTransform, x, ay, w, 102);
                var icon2 = UiFactory.Icon(marry.transform, IconAtlas.Icon.Ring, 18, UiTheme.TextDim);
                icon2.rectTransform.anchorMin = icon2.rectTransform.anchorMax = new Vector2(0, 1);
                icon2.rectTransform.pivot = new Vector2(0, 1);
                icon2.rectTransform.anchoredPosition = new Vector2(10, -8);
                Txt(marry.transform, "Династический брак", 13, UiTheme.Text, 38, 3, 200, 20);
                // The pending mark is drawn only when both courts have at least one candidate.
                if (own.Count > 0 && theirs.Count > 0)
                    Txt(marry.transform, Pending(ProposalKind.Marriage), 11, Mark(ProposalKind.Marriage), 230, 3, 110, 20, TextAlignmentOptions.MidlineRight).fontStyle = FontStyles.Bold;
                Txt(marry.transform, "наш двор", 11, UiTheme.TextDim, 10, 30, 70, 30, TextAlignmentOptions.MidlineLeft);
                Txt(marry.transform, "их двор", 11, UiTheme.TextDim, 10, 64, 70, 30, TextAlignmentOptions.MidlineLeft);
                // The arrows are enabled only with more than one candidate. Cycle moves the
                // selected index through the list in the given direction by ref.
                var spouse = UiFactory.Stepper(marry.transform, 250, () => Label(own, _marryOwn),
                    () => Cycle(ref _marryOwn, own, true), () => Cycle(ref _marryOwn, own, false),
                    () => own.Count > 1, () => own.Count > 1);
                Place(spouse.Root, 82, 30, 250, 30);
                var partner = UiFactory.Stepper(marry.transform, 250, () => Label(theirs, _marryTheirs),
                    () => Cycle(ref _marryTheirs, theirs, true), () => Cycle(ref _marryTheirs, theirs, false),
                    () => theirs.Count > 1, () => theirs.Count > 1);
                Place(partner.Root, 82, 64, 250, 30);
                // Both steppers are refreshed once after placement so they show the labels
                // selected above.
                spouse.Refresh(false);
                partner.Refresh(false);
                var arrange = UiFactory.TextButton(marry.transform, "Сватать", ButtonStyle.Primary,
                    () => Report(sim.ProposeMarriage(Me, _marryOwn, o, _marryTheirs)),
                    () => "Слева наш жених или невеста, справа — их. Избранник переезжает к нашему двору. "
                        + "Отношения +20, порог союза ниже на 15, пока оба живы. "
                        + "Нужны неотрицательные отношения.");
                // A −1 on either side means there is no candidate, which disables the proposal.
                arrange.Button.interactable = _marryOwn >= 0 && _marryTheirs >= 0;
                Place(arrange.Background.rectTransform, w - 132, 47, 126, 30);
            }
        }

        /// <summary>
        /// Draws the label at x 0 and the value right-aligned in an 80-wide box at x 394. It
        /// returns the value text so callers can recolour it or update it live.
        /// </summary>
        TextMeshProUGUI OpinionRow(Transform page, float y, string label, string value)
        {
            Txt(page, label, 13, UiTheme.TextDim, 0, y, 290, 20);
            return Txt(page, value, 13, UiTheme.Text, 394, y, 80, 20, TextAlignmentOptions.MidlineRight, true);
        }

        /// <summary>
        /// Works like DiplomacyKey for the intrigue page: spy funding, counter-intelligence, our
        /// scheme against the target, each scheme kind's start result, our secrets and schemes, and
        /// counts of hooks and claims.
        /// </summary>
        string IntrigueKey(Simulation sim)
        {
            var o = _courtTarget;
            var b = new System.Text.StringBuilder();
            b.Append(Me.Value).Append('>').Append(o.Value).Append('|').Append(sim.SpyFunding(Me, o)).Append(sim.CounterIntel(Me))
                .Append('|');
            var mine = sim.SchemeAgainst(Me, o);
            // −1 stands for having no scheme against this target.
            b.Append(mine == null ? -1 : mine.Id).Append('|');
            // One numeric result per scheme kind, from 0 up to `IntrigueRules.SchemeKinds`.
            for (int k = 0; k < IntrigueRules.SchemeKinds; k++) b.Append((int)sim.CanStartScheme(Me, o, (SchemeKind)k));
            b.Append('|');
            // Each secret we hold is recorded with 'd' once demanded and 'f' otherwise, so making
            // a demand changes the key.
            foreach (var sc in sim.Secrets) if (sc.Holder == Me) b.Append(sc.Id).Append(sc.Demanded ? 'd' : 'f').Append(',');
            foreach (var sc in sim.Schemes) if (sc.Owner == Me) b.Append('s').Append(sc.Id);
            // Hooks and claims are only counted, not listed. The claims count includes those held
            // by us and those held against us.
            int hooks = 0, claims = 0;
            foreach (var h in sim.Hooks) if (h.Holder == Me) hooks++;
            foreach (var cl in sim.Claims) if (cl.Holder == Me || cl.Target == Me) claims++;
            // The court message comes last, so a new message alone is enough to change the key.
            return b.Append('|').Append(hooks).Append('|').Append(claims).Append('|').Append(_courtMsg).ToString();
        }
    }
}
