/*
 * Plays a new game through the Session's text commands (clicks, drags, keys and frame waits given
 * in screen pixels) and checks that the player's input reaches the simulation. The tests cover a
 * Shift-extended selection marching as a group, a division template saved and queued from the army
 * window with a production weight raised, and an air wing disbanded, formed again and sent on
 * patrol. OnScreen turns a map point into the camera's screen pixels, and At formats a command
 * with invariant-culture numbers, so decimal points don't depend on the locale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Frontline.Core.Sim;
using Frontline.Core.World;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Frontline.Game.Tests
{
    /// <summary>The army job from the player: Shift selection and a group move, the F2 window's templates, production and queue, aviation.</summary>
    public class ArmyJobTests
    {
        const ulong Seed = 14242;

        static Vector2 OnScreen(Point64 p)
        {
            // Map point to a Unity position, then through the camera to screen pixels; the z of
            // the result is dropped.
            Vector3 s = Object.FindFirstObjectByType<CameraController>().WorldToScreen(MapCoords.ToUnity3(p));
            return new Vector2(s.x, s.y);
        }

        /// <summary>
        /// Pixels keep at most one decimal, and TrimEnd drops the trailing space when no keys are
        /// given: At("lclick", (100, 40.5)) gives "lclick 100 40.5".
        /// </summary>
        static string At(string command, Vector2 p, string keys = "") =>
            FormattableString.Invariant($"{command} {p.x:0.#} {p.y:0.#} {keys}").TrimEnd();

        /// <summary>
        /// Children in sibling order.
        /// </summary>
        static IEnumerable<Transform> Children(Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild);

        /// <summary>Left-clicks the centre of a UI object by its screen pixels, as a pointer would reach it.</summary>
        static void ClickAt(GameObject ui) => Session.Run(At("lclick", StandIn.ScreenCenter(ui)));

        [Fact]
        public void ShiftClickAndShiftBoxAddToTheSelectionAndARightClickMarchesTheGroup()
        {
            GameController game = Session.NewGame(Seed);
            CountryId me = new CountryId(game.PlayerCountry);
            Object.FindFirstObjectByType<CameraController>().FitAll();
            // Two frames pass so the fitted view is in place before screen positions are read.
            Session.Run("frames 2");
            // Three own divisions far enough apart on screen that a pick or a small box takes only one.
            var picked = new List<Unit>();
            // A unit is picked only if every other own unit is more than 30 pixels from it on
            // screen, up to three units.
            foreach (Unit u in game.Sim.Units.Where(u => u.Owner == me && !u.Destroyed))
                if (game.Sim.Units.All(o => o == u || o.Owner != me || (OnScreen(o.Position) - OnScreen(u.Position)).magnitude > 30f)
                    && picked.Count < 3) picked.Add(u);
            Assert.Equal(3, picked.Count);
            Vector2 a = OnScreen(picked[0].Position), b = OnScreen(picked[1].Position), c = OnScreen(picked[2].Position);

            // The click selects a, the Shift-click adds b, and a Shift-drag over a 20-pixel box
            // around c adds c.
            Session.Run(At("lclick", a), At("lclick", b, "leftShift"),
                FormattableString.Invariant($"drag {c.x - 10:0.#} {c.y - 10:0.#} {c.x + 10:0.#} {c.y + 10:0.#} leftShift"));
            UnitSelection selection = Object.FindFirstObjectByType<UnitSelection>();
            // The selection must hold the three units in the order they were picked.
            Assert.Equal(picked, selection.Selected);
            Assert.Contains("Выбрано дивизий: 3", Session.Screen());

            // 600,000 units east of the first unit, 6 km at 100,000 units per km.
            var to = new Point64(picked[0].Position.X + 600_000, picked[0].Position.Y);
            // The target is checked to be under the player's control before the right-click.
            Assert.Equal(me, game.Sim.World.Control.OwnerAt(to));
            Session.Run(At("rclick", OnScreen(to)));
            Assert.All(picked, u => Assert.True(u.HasMovementIntent));
        }

        [Fact]
        public void TheArmyWindowSavesATemplateQueuesItAndWeighsProduction()
        {
            GameController game = Session.NewGame(Seed);
            CountryEconomy eco = game.Sim.Economy(new CountryId(game.PlayerCountry));
            Session.Run("key f2", "frames 40", "click Новый");
            // The third battalion stepper (tanks) one up: 4 infantry and 1 tank battalion.
            Transform tanks = Children(GameObject.Find("ArmyWindow/Face/Body/Page 0").transform).Where(t => t.name == "Stepper").ElementAt(2);
            ClickAt(Children(tanks).First(t => t.name == "IconButton Plus").gameObject);
            Session.Run("click Сохранить шаблон", "click Сформировать дивизию", "frames 5");
            Assert.Contains("Дивизия поставлена на обучение", Session.Screen());
            DivisionTraining queued = Assert.Single(eco.Training);
            // Battalion counts by type: four of the first and one of the third, matching the
            // stepper that was raised.
            Assert.Equal(new[] { 4, 0, 1, 0, 0, 0, 0 }, game.Sim.GetTemplate(new CountryId(game.PlayerCountry), queued.TemplateId).Battalions);
            Session.Run("click Обучение", "frames 30");
            Assert.Contains("4 пех · 1 тнк", Session.Screen());

            // The tank line's weight one step up, by the plus in its row of the stock list.
            Session.Run("click Склад и производство", "frames 30");
            double before = eco.Share[(int)EquipmentType.Tank];
            ClickAt(GameObject.Find("Row 2/Stepper/IconButton Plus"));
            // One plus step raises the tank share by exactly 5.
            Assert.Equal(before + 5, eco.Share[(int)EquipmentType.Tank]);
        }

        [Fact]
        public void AWingDisbandedIsFormedAgainAndSentOnPatrolByAMapClick()
        {
            GameController game = Session.NewGame(Seed);
            CountryId me = new CountryId(game.PlayerCountry);
            AirWing fighters = game.Sim.AirWings.First(w => w.Owner == me && w.Type == WingType.Fighter);
            Point64 field = game.Sim.Buildings[fighters.AirfieldId].Position;
            // Centres the camera on the wing's airfield, whose pixel is clicked later for the
            // patrol.
            Object.FindFirstObjectByType<CameraController>().SetView(MapCoords.ToUnity(field), 100f);
            Session.Run("key f2", "frames 40", "click Авиация", "frames 30");
            ClickAt(GameObject.Find("Wing " + fighters.Id));
            // Disband is clicked twice with frames between; afterwards the wing is gone and its 12
            // fighters are listed in stock.
            Session.Run("click Расформировать", "frames 20", "click Расформировать", "frames 20");
            Assert.Null(game.Sim.GetWing(fighters.Id));
            Assert.Contains("На складе: истребители 12", Session.Screen());

            Session.Run("click Создать авиаполк", "frames 5", "click Задача…", "frames 40");
            // The own wing with the highest Id is taken as the one just formed.
            AirWing formed = game.Sim.AirWings.Where(w => w.Owner == me).OrderBy(w => w.Id).Last();
            Assert.Equal((WingType.Fighter, fighters.AirfieldId), (formed.Type, formed.AirfieldId));
            // A click on the airfield's own pixel while the mission prompt is open sets a patrol.
            Session.Run(At("lclick", OnScreen(field)), "frames 40");
            Assert.Equal(AirMission.Patrol, formed.Mission);
            // The screen dump holds escaped newlines, which are turned into real ones before
            // matching.
            Assert.Contains("Задача: патрулирование", Session.Screen().Replace("\\n", "\n"));
        }
    }
}
