using System;
using System.Collections.Generic;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;

namespace Frontline.Game
{
    /// <summary>Small builders and texts shared by the court, budget and tray parts.</summary>
    public sealed partial class GameHud
    {
        /// <summary>One borrow or repay click moves the debt by this many millions, as the buttons say.</summary>
        const double BudgetStep = 50d;

        /// <summary>
        /// One diplomatic action row on the court page: icon, title, a note under it, an optional
        /// forecast in <paramref name="markColor"/> and the action button. Returns the y under it.
        /// </summary>
        float Diplomatic(Transform page, float x, float w, float y, IconAtlas.Icon icon, string title, string note,
            string pending, Color markColor, string button, ButtonStyle style, bool enabled, Action onClick, string tip)
        {
            var row = UiFactory.Frame(page, title, FrameStyle.Control, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(w, 42));
            row.color = UiTheme.Card;
            row.raycastTarget = false;
            UiFactory.Place(row.rectTransform, x, y, w, 42);
            var glyph = UiFactory.Icon(row.transform, icon, 18, UiTheme.TextDim);
            glyph.rectTransform.anchorMin = glyph.rectTransform.anchorMax = new Vector2(0, 0.5f);
            glyph.rectTransform.pivot = new Vector2(0, 0.5f);
            glyph.rectTransform.anchoredPosition = new Vector2(10, 0);
            Txt(row.transform, title, 13, UiTheme.Text, 38, 3, 190, 20);
            Txt(row.transform, note, 11, UiTheme.TextDim, 38, 21, w - 176, 18);
            if (pending != null)
                Txt(row.transform, pending, 11, markColor, w - 244, 3, 110, 20, TextAlignmentOptions.MidlineRight, bold: true);
            var b = UiFactory.TextButton(row.transform, button, style, onClick, tip != null ? () => tip : (Func<string>)null);
            b.Button.interactable = enabled;
            UiFactory.Place(b.Background.rectTransform, w - 132, 6, 126, 30);
            return y + 46;
        }

        /// <summary>How the court target would answer an offer of this kind, as the row shows it.</summary>
        string Pending(ProposalKind kind)
        {
            var sim = game.Sim;
            if (sim.IsHuman(_courtTarget)) return "решит игрок";
            if (sim.WouldAccept(kind, Me, _courtTarget)) return "согласятся";
            return _courtUseHook ? "примут: рычаг" : "откажут";
        }

        /// <summary>Colour of the forecast from <see cref="Pending"/>.</summary>
        Color Mark(ProposalKind kind)
        {
            var sim = game.Sim;
            if (sim.IsHuman(_courtTarget)) return UiTheme.TextDim;
            return sim.WouldAccept(kind, Me, _courtTarget) || _courtUseHook ? UiTheme.Good : UiTheme.Danger;
        }

        /// <summary>Offers a pact of this kind to the court target, spending the hook when it is set.</summary>
        void Propose(ProposalKind kind, string what)
        {
            var sim = game.Sim;
            var o = _courtTarget;
            if (kind == ProposalKind.Alliance)
            {
                var a = sim.ProposeAlliance(Me, o, _courtUseHook);
                Debug.Log("Court: " + what + " -> " + a);
                CourtDone(a == AllianceAnswer.Accepted || a == AllianceAnswer.Pending,
                    a == AllianceAnswer.Accepted ? "Союз заключён" : a == AllianceAnswer.Pending ? "Предложение отправлено"
                    : a == AllianceAnswer.LowRelations ? "Они отказались" : "Сейчас это невозможно");
                return;
            }
            PactAnswer r = kind switch
            {
                ProposalKind.TradeAgreement => sim.ProposeTradeAgreement(Me, o, _courtUseHook),
                ProposalKind.NonAggression => sim.ProposeNonAggression(Me, o, _courtUseHook),
                ProposalKind.Tribute => sim.DemandTribute(Me, o, _courtUseHook),
                _ => PactAnswer.NotPossible,
            };
            Debug.Log("Court: " + what + " -> " + r);
            Report(r);
        }

        /// <summary>Steps a marriage choice through its candidate list, wrapping at both ends.</summary>
        void Cycle(ref int selected, List<int> list, bool back)
        {
            if (list.Count == 0) return;
            int at = list.IndexOf(selected);
            selected = list[(at + (back ? -1 : 1) + list.Count) % list.Count];
            RefreshCourt();
        }

        /// <summary>A marriage candidate as the stepper shows them: name and age.</summary>
        string Label(List<int> people, int id) => people.Count == 0 || id < 0 ? "нет кандидатов"
            : RealmText.PersonName(game.Sim, id) + ", " + RealmText.Years(game.Sim.AgeOf(game.Sim.Person(id)));

        /// <summary>Reports a court action's result and rebuilds the page.</summary>
        void Report(ActionResult r) => CourtDone(r == ActionResult.Ok, Unavailable(r, () => ""));

        void Report(PactAnswer a) => CourtDone(a == PactAnswer.Accepted || a == PactAnswer.Pending, PactText(a));

        /// <summary>Why an action is refused, or the <paramref name="otherwise"/> text when it is allowed.</summary>
        static string Unavailable(ActionResult r, Func<string> otherwise) => r switch
        {
            ActionResult.Ok => otherwise(),
            ActionResult.NoMoney => "Не хватает денег",
            ActionResult.Cooldown => "Слишком рано: прошлый раз был недавно",
            ActionResult.AtWar => "Во время войны это невозможно",
            _ => "Сейчас это невозможно",
        };

        /// <summary>The target's place among the countries by wealth, 1 being the richest.</summary>
        static string Rich(int rank) => "По богатству они " + rank + "-е в мире";

        /// <summary>A budget line: label with a tooltip at the left, the returned value at the right.</summary>
        TextMeshProUGUI Income(Transform parent, string label, float y, string tip)
        {
            var l = Txt(parent, label, 14, UiTheme.Text, 0, y, 330, 22);
            l.raycastTarget = true;
            Tooltip.Attach(l.gameObject, () => tip);
            return Txt(parent, "", 14, UiTheme.Text, 332, y, 200, 22, TextAlignmentOptions.MidlineRight, true);
        }

        /// <summary>Time an opinion modifier has left; permanent ones say so.</summary>
        static string Timed(Simulation sim, OpinionMod mod) =>
            mod.ExpiresTick == 0 ? "бессрочно" : "ещё " + Days(mod.ExpiresTick - sim.Tick) + " дн.";

        /// <summary>One word for an opinion of −100…100.</summary>
        static string LabelOf(double opinion) =>
            opinion >= 60 ? "Дружба" : opinion >= 20 ? "Симпатия" : opinion > -20 ? "Нейтралитет" : opinion > -50 ? "Неприязнь" : "Вражда";

        /// <summary>An opinion of −100…100 as the 0…1 fill of a court bar.</summary>
        static float CourtLevel(double opinion) => Mathf.Clamp01((float)((opinion + 100) / 200));

        /// <summary>What answering a tray proposal means.</summary>
        string TrayTooltip(Proposal p)
        {
            string from = CountryName(p.From);
            return TrayTitle(p.Kind) + " от " + from + ".\n" + p.Kind switch
            {
                ProposalKind.Ceasefire => "Бои прекращаются; мир заключают отдельным договором.",
                ProposalKind.Peace => "Откройте договор, чтобы увидеть условия.",
                ProposalKind.Alliance => "Союзники вступают в войны друг друга.",
                ProposalKind.TradeAgreement => "Налоги +4 % обеим, скидка в торговле, отношения +10.",
                ProposalKind.NonAggression => "Два года без войны между нами.",
                ProposalKind.Marriage => RealmText.PersonName(game.Sim, p.Arg1) + " и " + RealmText.PersonName(game.Sim, p.Arg2)
                    + ": отношения +20, порог союза ниже на 15.",
                ProposalKind.Tribute => "Платить 15 % дохода год; отказ даст им повод для войны.",
                ProposalKind.Blackmail => "Плата за молчание; отказ — и компромат обнародуют.",
                _ => "Вступить в войну против " + CountryName(p.Enemy) + "; отказ расторгнет союз.",
            };
        }
    }
}
