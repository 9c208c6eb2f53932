/*
 * Runs the match scene frame by frame through StandIn and checks the simulation it drives: clock
 * speed and pause, save and load, mouse orders, and the event log. Each test first calls Running,
 * which starts a new game regardless of the state an earlier test left behind. Frames steps
 * StandIn directly. Scene reloads replace the GameController, so NextScene waits for a new one
 * before the test goes on. The assembly attribute turns off parallel runs because the scene and
 * game state live in statics.
 */
using System;
using System.IO;
using System.Linq;
using Clipper2Lib;
using Frontline.Core.Save;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game;
using UnityEngine;
using Xunit;

// The stand-in and the game keep their state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Frontline.Game.Tests
{
    /// <summary>The match scene run through the stand-in as the player program runs it.</summary>
    public class MatchTests
    {
        /// <summary>
        /// The data folder the session runs on; saves in these tests go under it.
        /// </summary>
        static string Data => Session.Data;

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++) StandIn.Frame();
        }

        /// <summary>
        /// Looked up fresh on each read, because a scene reload replaces the controller.
        /// </summary>
        static GameController Game => UnityEngine.Object.FindFirstObjectByType<GameController>();

        /// <summary>Runs frames until the scene was loaded again and its controller has a game.</summary>
        static GameController NextScene(GameController before)
        {
            // Up to five frames wait for a controller other than the old one, then three more let
            // the new scene settle.
            for (int i = 0; i < 5 && (Game == before || Game == null); i++) StandIn.Frame();
            Frames(3);
            // A load not asked for through the menu brings the main menu up over the game.
            if (MenuSystem.Instance.MainOpen) MenuSystem.Instance.Close();
            // Fails if the load kept the old controller or left it without a simulation.
            Assert.NotSame(before, Game);
            Assert.NotNull(Game.Sim);
            return Game;
        }

        /// <summary>A fresh match for country 1, whatever an earlier test left running.</summary>
        internal static GameController Running()
        {
            // The asserts check that the second argument became the player's country and that this
            // country is human-controlled.
            GameController game = Session.NewGame(3, 1);
            Assert.Equal(1, game.PlayerCountry);
            Assert.True(game.Sim.IsHuman(new CountryId(1)));
            return game;
        }

        [Fact]
        public void TheClockRunsBySpeedAndStopsWhenPausedByItsKeys()
        {
            GameController game = Running();
            // digit1 sets speed 1; over 60 frames the tick count must rise by 9 to 11, and at
            // digit5 by 48 to 51.
            Session.Run("key digit1");
            long t0 = game.Sim.Tick;
            Frames(60); // one second
            long atOne = game.Sim.Tick - t0;
            Session.Run("key digit5");
            long t1 = game.Sim.Tick;
            Frames(60);
            long atFive = game.Sim.Tick - t1;
            Assert.InRange(atOne, 9, 11);
            Assert.InRange(atFive, 48, 51);
            // Space pauses, and 30 further frames must leave the tick unchanged.
            Session.Run("key space");
            Assert.True(game.Paused);
            long paused = game.Sim.Tick;
            Frames(30);
            Assert.Equal(paused, game.Sim.Tick);
        }

        [Fact]
        public void ASavedGameLoadsBackAlike()
        {
            GameController game = Running();
            game.SetSpeed(5);
            Frames(20);
            // Pausing and running five more frames keeps the simulation still while it is saved
            // and the hash, counts and tick are read.
            game.Paused = true;
            Frames(5);
            string path = Path.Combine(Data, "saves", "проверка.fls");
            game.SaveGame(path);
            ulong hash = game.Sim.StateHash();
            string counts = game.ViewCounts();
            long tick = game.Sim.Tick;
            using (FileStream s = File.OpenRead(path))
            {
                // ReadMetaOnly reads just the header, and its name is the file name without the
                // .fls extension.
                SaveMeta meta = SaveGame.ReadMetaOnly(s);
                Assert.Equal("проверка", meta.Name);
                Assert.Equal(tick, meta.Tick);
                Assert.Equal(game.Player.Name, meta.CountryName);
            }

            // LoadGame reloads the scene, so the result has to be read from the controller
            // NextScene returns.
            game.LoadGame(path);
            GameController loaded = NextScene(game);
            Assert.Equal(hash, loaded.Sim.StateHash());
            Assert.Equal(counts, loaded.ViewCounts());
            Assert.Equal(game.PlayerCountry, loaded.PlayerCountry);
            // Once the load is done, GameSession.PendingSim must be empty.
            Assert.Null(GameSession.PendingSim);

            // A file that is no save is refused before the scene goes.
            string bad = Path.Combine(Data, "bad.fls");
            File.WriteAllText(bad, "not a save");
            // The bad file throws at once, and three frames later the same controller is still
            // current, so no reload started.
            Assert.Throws<SaveFormatException>(() => loaded.LoadGame(bad));
            Frames(3);
            Assert.Same(loaded, Game);
        }

        [Fact]
        public void AUnitPickedAndOrderedByMouseMovesThere()
        {
            GameController game = Running();
            CameraController cam = UnityEngine.Object.FindFirstObjectByType<CameraController>();
            CountryId me = new CountryId(game.PlayerCountry);
            Unit unit = null;
            Point64 target = default;
            // Looks for an idle, living unit of the player whose point 600_000 map units east is
            // still the player's ground. The order then stays inside the player's own territory.
            foreach (Unit u in game.Sim.Units.Where(u => u.Owner == me && !u.Destroyed && !u.HasMovementIntent))
            {
                var to = new Point64(u.Position.X + 600_000, u.Position.Y);
                if (game.Sim.World.Control.OwnerAt(to) != me) continue;
                unit = u;
                target = to;
                break;
            }
            Assert.NotNull(unit);
            // Centres on the unit at view height 100 so its screen point can be clicked.
            cam.SetView(MapCoords.ToUnity(unit.Position), 100f);
            Frames(2);
            Vector3 at = cam.WorldToScreen(MapCoords.ToUnity3(unit.Position));
            // A plain click selects the unit, and the selection must hold just this one unit.
            StandIn.Click(new Vector2(at.x, at.y));
            Frames(2);
            UnitSelection selection = UnityEngine.Object.FindFirstObjectByType<UnitSelection>();
            Assert.Equal(new[] { unit }, selection.Selected);
            Vector3 there = cam.WorldToScreen(MapCoords.ToUnity3(target));
            // A click with button 1 on the target gives the move order, which sets the unit's
            // movement intent.
            StandIn.Click(new Vector2(there.x, there.y), 1);
            Frames(2);
            Assert.True(unit.HasMovementIntent);

            game.SetSpeed(5);
            // At speed 5 the loop waits up to 600 frames for the unit to arrive and drop its
            // intent.
            for (int i = 0; i < 600 && unit.HasMovementIntent; i++) StandIn.Frame();
            game.Paused = true;
            Assert.False(unit.HasMovementIntent);
            // Arrival counts if the unit ends within 100_000 of the target.
            Assert.InRange(Frontline.Core.Geometry.Geo.Distance(unit.Position, target), 0, 100_000);
        }

        [Fact]
        public void EventsReachTheLog()
        {
            GameController game = Running();
            CountryId me = new CountryId(game.PlayerCountry);
            // The other country is 0 unless the player is 0, in which case it is 2, so a country
            // never declares war on itself.
            CountryId other = new CountryId(game.PlayerCountry == 0 ? 2 : 0);
            // The log length before the war is kept so only new entries are searched.
            int before = game.EventLog.Count;
            Assert.Equal(DeclareWarResult.Ok, game.Sim.DeclareWar(me, other, true));
            game.SetSpeed(1);
            Frames(10);
            game.Paused = true;
            GameEvent war = game.EventLog.Skip(before).First(e => e.Category == GameEventCategory.War);
            Assert.Contains(game.Sim.World.Countries[other.Value].Name, war.Text);
            Assert.True(game.EventCounts[SimEventType.WarDeclared] >= 1);
            // The war line must also show among the on-screen messages.
            Assert.Contains(war.Text, game.Messages);

            // A foreign power plant under the player's brush goes over with the player named as the capturer, and a
            // division of too few men, destroyed by the next step, keeps its name in its line.
            Building plant = game.Sim.Buildings.First(b => !b.Destroyed && b.Owner != me && b.Owner != other && b.Type == BuildingType.PowerPlant);
            CameraController cam = UnityEngine.Object.FindFirstObjectByType<CameraController>();
            cam.SetView(MapCoords.ToUnity(plant.Position), 100f);
            Frames(1);
            Vector3 at = cam.WorldToScreen(MapCoords.ToUnity3(plant.Position));
            // A ctrl-drag ending 100 pixels right of its start paints the brush over the plant's
            // screen point.
            Session.Run($"drag {at.x - 100:F0} {at.y:F0} {at.x:F0} {at.y:F0} leftCtrl");
            game.Sim.SpawnUnit(me, plant.Position, "Проверочная дивизия", game.Sim.CreateTemplate(me, "Разведка", new[] { 0, 0, 0, 0, 0, 1, 0 }));
            game.SetSpeed(1);
            // Two seconds at speed 1 give the capture and the weak division's loss time to reach
            // the log.
            Frames(120);
            game.Paused = true;
            Assert.Contains(game.EventLog, e => e.Text.StartsWith(game.Player.Name + " захватывает: "));
            Assert.Contains(game.EventLog, e => e.Text == "Проверочная дивизия (" + game.Player.Name + ") уничтожена");
        }
    }
}
