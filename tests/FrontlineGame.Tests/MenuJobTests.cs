using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Frontline.Core.Save;
using Frontline.Core.Sim;
using Frontline.Core.World;
using TMPro;
using UnityEngine;
using Xunit;

namespace Frontline.Game.Tests
{
    /// <summary>The menus worked from the player's input: main menu, new game, time, saves, settings, pause.</summary>
    public class MenuJobTests
    {
        /// <summary>Erases what a text field holds before typing (the fields here take at most 40 characters).</summary>
        static readonly string Erase = new string('\b', 40);

        /// <summary>The shown object of that name under the root.</summary>
        static GameObject Shown(Transform root, string name) =>
            root.GetComponentsInChildren<Transform>().First(t => t.name == name && t.gameObject.activeInHierarchy).gameObject;

        static Transform Menu => MenuSystem.Instance.transform;

        /// <summary>A left click with the mouse at the middle of a UI object.</summary>
        static void Press(GameObject target)
        {
            Vector2 p = StandIn.ScreenCenter(target);
            Session.Run(FormattableString.Invariant($"lclick {p.x} {p.y}"));
        }

        /// <summary>Frames until the scene was loaded again and its controller runs a game.</summary>
        static GameController NextScene(GameController before)
        {
            for (int i = 0; i < 10 && (Session.Game == before || Session.Game == null || Session.Game.Sim == null); i++) Session.Run("frames 1");
            Session.Run("frames 3");
            Assert.NotSame(before, Session.Game);
            return Session.Game;
        }

        static void Step(GameController game, int ticks)
        {
            for (int i = 0; i < ticks; i++) game.Sim.Step();
        }

        static string NewSave(GameController game, string name)
        {
            string path = Path.Combine(MenuSystem.SaveDir, name + ".fls");
            game.SaveGame(path);
            return path;
        }

        [Fact]
        public void TheMainMenuShowsItsButtonsAndContinueLoadsTheNewestSave()
        {
            GameController game = Session.NewGame(41, 2);
            Step(game, 600);
            NewSave(game, "menu-newest");
            MenuSystem.Instance.ShowMain();
            Session.Run("frames 40");
            string screen = Session.Screen();
            foreach (string button in new[] {"Новая игра", "Продолжить", "Загрузить", "Настройки", "Выход"})
                Assert.Contains(button, screen);
            Assert.Contains(game.Player.Name + " · день 2 · " + DateTime.Now.ToString("dd.MM.yy"), screen);

            Session.Run("click Продолжить");
            GameController loaded = NextScene(game);
            Assert.False(MenuSystem.Instance.MainOpen);
            Assert.Equal(2, loaded.PlayerCountry);
            Assert.Equal(600, loaded.Sim.Tick);
        }

        [Fact]
        public void TheWorldStepMakesTheChosenWorldAndComesBackToThePage()
        {
            GameController game = Session.NewGame(41, 0);
            MenuSystem.Instance.ShowMain();
            Session.Run("frames 40", "click Новая игра", "click 1 · Мир", "click Малая");
            Press(Shown(Shown(Menu, "Stepper").transform, "IconButton Plus"));
            Session.Run("click Заливы", "click Холодный", "click Мало");
            Press(MenuSystem.Instance.GetComponentsInChildren<TMP_InputField>().Single().gameObject);
            Session.Run("type " + Erase + "4242", "click Создать мир");

            GameController made = NextScene(game);
            WorldGenSettings world = GameSession.NewWorld;
            Assert.Equal((4242UL, 1050L, 4, MapShape.Bays, MapClimate.Cold, 0), (world.Seed, world.WidthKm, world.Countries, world.Shape, world.Climate, world.Mountains));
            Assert.Equal(4242UL, made.map.seed);
            Assert.Equal(4, made.Sim.World.Countries.Count);
            Assert.True(MenuSystem.Instance.MainOpen);
            Assert.Contains("Начать", Session.Screen());
        }

        [Fact]
        public void TheCountryStepStartsTheMatchWithTheChosenCountryRulerAndRules()
        {
            GameController game = Session.NewGame(41, 0);
            string country = game.Sim.World.Countries[2].Name;
            MenuSystem.Instance.ShowMain();
            Session.Run("frames 40", "click Новая игра", "click 2 · Страна и правитель", "click " + country);
            TMP_InputField[] fields = MenuSystem.Instance.GetComponentsInChildren<TMP_InputField>();
            Press(fields[0].gameObject);
            Session.Run("type " + Erase + "Новоземье");
            Press(fields[1].gameObject);
            Session.Run("type " + Erase + "Ольга", "click Правительница", "click Олигархия", "click Богатые", "click Тяжёлая", "click Начать");

            GameController started = NextScene(game);
            var me = new CountryId(2);
            Assert.Equal(2, started.PlayerCountry);
            Assert.Equal("Новоземье", started.Player.Name);
            Assert.Equal(("Ольга", true), (started.Sim.RulerOf(me).Name, started.Sim.RulerOf(me).Female));
            Assert.Equal(Government.Oligarchy, started.Sim.RealmOf(me).Government);
            Assert.Equal(2, started.Sim.Difficulty);
            Session.Run("frames 3");
            Assert.Contains("Новоземье", Session.Screen());
        }

        [Fact]
        public void TheTopBarPausesAndSetsTheSpeedAndTheGameAutosavesEveryChosenDays()
        {
            GameController game = Session.NewGame(43, 1);
            int autosave = GameSettings.Get("autosave", 30);
            GameSettings.Set("autosave", 10);
            try
            {
                Session.Run("frames 3");
                Transform bar = TopBar_();
                Press(Shown(bar, "Pip5"));
                Assert.False(game.Paused);
                Assert.Equal(5, game.Speed);
                Session.Run("frames 2900"); // 10 days at 50 ticks a second
                Assert.InRange(game.Sim.Tick, 2400, 2430);
                Assert.Contains("11 ЯНВ 2030", Session.Screen());
                string newest = Directory.GetFiles(MenuSystem.SaveDir, "*.fls").OrderByDescending(File.GetLastWriteTimeUtc).First();
                Assert.Matches("autosave-[123]$", Path.GetFileNameWithoutExtension(newest));
                using (var stream = File.OpenRead(newest)) Assert.InRange(SaveGame.ReadMetaOnly(stream).Tick, 2400, 2401);

                Press(Shown(bar, "IconButton Pause"));
                long paused = game.Sim.Tick;
                Session.Run("frames 60");
                Assert.Equal(paused, game.Sim.Tick);
                Press(Shown(bar, "IconButton RealTime"));
                Session.Run("frames 60");
                Assert.Equal((false, 0, paused), (game.Paused, game.Speed, game.Sim.Tick));
            }
            finally { GameSettings.Set("autosave", autosave); }
        }

        static Transform TopBar_() => Frontline.Game.Ui.TopBar.Instance.transform;
    }
}
