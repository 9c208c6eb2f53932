/*
 * Works the menus by clicks, keys and typed text, as a player would, and checks what the screen,
 * save files and settings show afterwards. Shown and Press find a visible UI object and click its
 * centre. Step advances the simulation without frames, so each test can fix the exact tick written
 * into a save. NextScene waits for the controller that a load or a new game brings. RunPlayer
 * starts a separate player process on a data folder, pipes commands to its input and returns its
 * output. Two tests use it to check that a setting survives a restart and to check the soak start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Frontline.Core.Save;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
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

        /// <summary>
        /// The menu root that Shown searches for buttons and rows.
        /// </summary>
        static Transform Menu => MenuSystem.Instance.transform;

        /// <summary>A left click with the mouse at the middle of a UI object.</summary>
        static void Press(GameObject target)
        {
            // Uses the object's screen centre, formatted without culture so the decimal separator
            // is a point.
            Vector2 p = StandIn.ScreenCenter(target);
            Session.Run(FormattableString.Invariant($"lclick {p.x} {p.y}"));
        }

        /// <summary>Frames until the scene was loaded again and its controller runs a game.</summary>
        static GameController NextScene(GameController before)
        {
            // Waits up to ten frames until the controller has changed and has a simulation, then
            // three more frames.
            for (int i = 0; i < 10 && (Session.Game == before || Session.Game == null || Session.Game.Sim == null); i++) Session.Run("frames 1");
            Session.Run("frames 3");
            Assert.NotSame(before, Session.Game);
            return Session.Game;
        }

        static void Step(GameController game, int ticks)
        {
            // Ticks the simulation directly, so ticks advance exactly by the count regardless of
            // speed or pause.
            for (int i = 0; i < ticks; i++) game.Sim.Step();
        }

        static string NewSave(GameController game, string name)
        {
            // Saves into the folder the menus list, so the save pages and Continue can see the
            // file.
            string path = Path.Combine(MenuSystem.SaveDir, name + ".fls");
            game.SaveGame(path);
            return path;
        }

        /// <summary>Runs a player process on a data folder with these input commands; it must end with 0. Returns its screens.</summary>
        static string RunPlayer(string data, string commands, params string[] args)
        {
            // All three streams are redirected: input carries the commands, output returns the
            // screens.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["FRONTLINE_DATA"] = data;
            using Process player = Process.Start(start);
            // Both output streams are drained in the background before the commands are written,
            // so a full pipe cannot stall the process.
            var stdout = player.StandardOutput.ReadToEndAsync();
            var stderr = player.StandardError.ReadToEndAsync();
            // All commands go as one write; they may be separated by newlines.
            player.StandardInput.WriteLine(commands);
            player.StandardInput.Flush();
            // Waits up to 120 seconds for the player to quit, and a nonzero exit code fails the
            // test.
            Assert.True(player.WaitForExit(120_000), "the player did not quit");
            Assert.Equal(0, player.ExitCode);
            return stdout.GetAwaiter().GetResult();
        }

        [Fact]
        public void TheMainMenuShowsItsButtonsAndContinueLoadsTheNewestSave()
        {
            GameController game = Session.NewGame(41, 2);
            // 600 ticks make the save's tick and day distinct, so the loaded game can be matched
            // to it.
            Step(game, 600);
            NewSave(game, "menu-newest");
            MenuSystem.Instance.ShowMain();
            // Forty frames pass before the screen text is read.
            Session.Run("frames 40");
            string screen = Session.Screen();
            foreach (string button in new[] {"Новая игра", "Продолжить", "Загрузить", "Настройки", "Выход"})
                Assert.Contains(button, screen);
            // The Continue entry describes the newest save by country name, day and today's date.
            Assert.Contains(game.Player.Name + " · день 2 · " + DateTime.Now.ToString("dd.MM.yy"), screen);

            Session.Run("click Продолжить");
            GameController loaded = NextScene(game);
            Assert.False(MenuSystem.Instance.MainOpen);
            Assert.Equal(2, loaded.PlayerCountry);
            // The loaded game has the saved tick and player country, so Continue picked this save.
            Assert.Equal(600, loaded.Sim.Tick);
        }

        [Fact]
        public void TheWorldStepMakesTheChosenWorldAndComesBackToThePage()
        {
            GameController game = Session.NewGame(41, 0);
            MenuSystem.Instance.ShowMain();
            Session.Run("frames 40", "click Новая игра", "click 1 · Мир", "click Малая");
            // Clicks the plus of the visible stepper on the world page.
            Press(Shown(Shown(Menu, "Stepper").transform, "IconButton Plus"));
            Session.Run("click Заливы", "click Холодный", "click Мало");
            // The world page has exactly one text field; Single fails if it has none or several.
            Press(MenuSystem.Instance.GetComponentsInChildren<TMP_InputField>().Single().gameObject);
            // The 40 backspaces clear the field before the seed is typed.
            Session.Run("type " + Erase + "4242", "click Создать мир");

            GameController made = NextScene(game);
            WorldGenSettings world = GameSession.NewWorld;
            // A single tuple compares every chosen setting at once: seed, width, number of
            // countries, shape, climate and mountains.
            Assert.Equal((4242UL, 1050L, 4, MapShape.Bays, MapClimate.Cold, 0), (world.Seed, world.WidthKm, world.Countries, world.Shape, world.Climate, world.Mountains));
            Assert.Equal(4242UL, made.map.seed);
            Assert.Equal(4, made.Sim.World.Countries.Count);
            // After the world is made, the main menu stays open on a page that shows Начать.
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
            // The first field takes the country's name and the second the ruler's, as the asserts
            // on the started game show.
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
            // Тяжёлая is read back as difficulty 2.
            Assert.Equal(2, started.Sim.Difficulty);
            Session.Run("frames 3");
            Assert.Contains("Новоземье", Session.Screen());
        }

        [Fact]
        public void TheTopBarPausesAndSetsTheSpeedAndTheGameAutosavesEveryChosenDays()
        {
            GameController game = Session.NewGame(43, 1);
            // The autosave setting is read with 30 as the default and restored in finally, so
            // later tests see the old value.
            int autosave = GameSettings.Get("autosave", 30);
            GameSettings.Set("autosave", 10);
            try
            {
                Session.Run("frames 3");
                Transform bar = TopBar.Instance.transform;
                // Pip5 both unpauses and sets speed 5.
                Press(Shown(bar, "Pip5"));
                Assert.False(game.Paused);
                Assert.Equal(5, game.Speed);
                // 2900 frames at 60 a second are about 48.3 seconds, about 2416 ticks at 50 a
                // second, inside the 2400 to 2430 range.
                Session.Run("frames 2900"); // 10 days at 50 ticks a second
                Assert.InRange(game.Sim.Tick, 2400, 2430);
                Assert.Contains("11 ЯНВ 2030", Session.Screen());
                // Takes the most recently written save in the folder, which must be an autosave.
                string newest = Directory.GetFiles(MenuSystem.SaveDir, "*.fls").OrderByDescending(File.GetLastWriteTimeUtc).First();
                Assert.Matches("autosave-[123]$", Path.GetFileNameWithoutExtension(newest));
                // The autosave was written at tick 2400 or 2401.
                using (var stream = File.OpenRead(newest)) Assert.InRange(SaveGame.ReadMetaOnly(stream).Tick, 2400, 2401);

                Press(Shown(bar, "IconButton Pause"));
                long paused = game.Sim.Tick;
                Session.Run("frames 60");
                Assert.Equal(paused, game.Sim.Tick);
                // The RealTime button leaves the game unpaused at speed 0, and the tick does not
                // move over 60 frames.
                Press(Shown(bar, "IconButton RealTime"));
                Session.Run("frames 60");
                Assert.Equal((false, 0, paused), (game.Paused, game.Speed, game.Sim.Tick));
            }
            finally { GameSettings.Set("autosave", autosave); }
        }

        [Fact]
        public void SavesAreMadeUnderANameOverwrittenWhenConfirmedLoadedFromTheListAndDeleted()
        {
            GameController game = Session.NewGame(47, 1);
            // The save folder is created if missing, and a job5 left by an earlier run is removed
            // so the first save writes a new file.
            string path = Path.Combine(Directory.CreateDirectory(MenuSystem.SaveDir).FullName, "job5.fls");
            File.Delete(path);
            Step(game, 480);
            Session.Run("key escape", "click Сохранить");
            Press(MenuSystem.Instance.GetComponentsInChildren<TMP_InputField>().Single().gameObject);
            Session.Run("type " + Erase + "job5", "click Сохранить");
            // The first save writes the file at tick 480.
            Assert.Equal(480, TickIn(path));

            Step(game, 240);
            // A second save under the same name, which is still in the field, asks to overwrite
            // and leaves the file at 480 until confirmed.
            Session.Run("click Сохранить");
            Assert.Contains("Сохранение «job5» уже существует. Перезаписать его?", Session.Screen());
            Assert.Equal(480, TickIn(path));
            Session.Run("click Перезаписать");
            Assert.Equal(720, TickIn(path));

            // The simulation moves on 240 ticks past the saved 720, so a loaded tick of 720 shows
            // the game came from the file.
            Step(game, 240);
            Session.Run("key escape", "click Загрузить", "click job5", "click job5", "click Загрузить", "frames 15");
            GameController loaded = NextScene(game);
            Assert.Equal(720, loaded.Sim.Tick);

            Session.Run("key escape", "click Загрузить");
            // The trash icon is found inside the row for job5, and Удалить confirms the delete.
            Press(Shown(Shown(Menu, "Slot job5").transform, "IconButton Trash"));
            Session.Run("click Удалить", "frames 15");
            Assert.False(File.Exists(path));
            Assert.DoesNotContain("job5", Session.Screen());
        }

        [Fact]
        public void ABadSaveShowsTheErrorDialogAndAnEmptyNameSavesNothing()
        {
            GameController game = Session.NewGame(47, 1);
            string whole = NewSave(game, "job5-whole");
            string bad = Path.Combine(MenuSystem.SaveDir, "job5-cut.fls");
            // Keeping only the first 3000 bytes of a valid save gives a cut file. The whole file
            // is then deleted, which leaves the cut one as the save Continue finds.
            File.WriteAllBytes(bad, File.ReadAllBytes(whole).Take(3000).ToArray());
            File.Delete(whole);
            MenuSystem.Instance.ShowMain();
            Session.Run("frames 40", "click Продолжить", "frames 3");
            Assert.Contains("Не удалось загрузить: сохранение повреждено или обрезано", Session.Screen());
            // The failed load leaves the running game in place.
            Assert.Same(game, Session.Game);
            Session.Run("click Понятно", "frames 15");
            File.Delete(bad);

            MenuSystem.Instance.Close();
            string[] before = Directory.GetFiles(MenuSystem.SaveDir);
            Session.Run("key escape", "click Сохранить");
            Press(MenuSystem.Instance.GetComponentsInChildren<TMP_InputField>().Single().gameObject);
            // A name of just two spaces writes no file, opens no overwrite dialog and stays on the
            // save page.
            Session.Run("type " + Erase + "  ", "click Сохранить");
            Assert.Equal(before, Directory.GetFiles(MenuSystem.SaveDir));
            Assert.False(ConfirmDialog.IsOpen);
            Assert.Contains("Сохранения", Session.Screen());
        }

        /// <summary>
        /// Reads only the header of a save to get its tick.
        /// </summary>
        static long TickIn(string path)
        {
            using (var stream = File.OpenRead(path)) return SaveGame.ReadMetaOnly(stream).Tick;
        }

        [Fact]
        public void TheSettingsTabsShowTheirRowsAndAChangedValueHoldsInANewPlayer()
        {
            Session.NewGame(59, 0);
            MenuSystem.Instance.ShowMain();
            Session.Run("frames 40", "click Настройки");
            foreach (var (tab, row) in new[] {("Графика", "Пикселизация 3D"), ("Интерфейс", "Масштаб интерфейса"), ("Игра", "Автосохранение"), ("Экран", "Лимит кадров")})
            {
                Session.Run("click " + tab);
                Assert.Contains(row, Session.Screen());
            }
            // The last tab shown is Экран, so a row from the Игра tab must no longer be on screen.
            Assert.DoesNotContain("Автосохранение", Session.Screen());
            Press(Shown(Shown(Menu, "Setting Лимит кадров").transform, "IconButton Plus"));
            // One press of the plus on the frame-limit row shows 30 к/с.
            Assert.Contains("30 к/с", Session.Screen());
            try
            {
                // A restart is a new player process on the same data folder; Выход (Application.Quit) ends it.
                Assert.Contains("30 к/с", RunPlayer(Session.Data, "frames 30\nclick Настройки\nscreen\nkey escape\nframes 30\nclick Выход"));
            }
            finally { GameSettings.Set("fpscap", 0); }
        }

        [Fact]
        public void TheSoakStartRunsTheMatchWithNoMainMenuAndAPauseMenuSettingTakesEffectWithNoPlayerPrefsWritten()
        {
            // A fresh temp folder starts the soak run with no settings or saves.
            string data = Directory.CreateTempSubdirectory("frontline-soak-").FullName;
            // 1119 634 is the minus of the Автосохранение row: every 10 days instead of 30, so 10 days at speed 5 autosave once.
            string screens = RunPlayer(data, "frames 30\nscreen\nkey escape\nclick Настройки\nclick Игра\nlclick 1119 634\nclick Готово\nclick Продолжить\nkey digit5\nframes 2900\nkey escape\nclick Загрузить\nscreen\nquit", "-frontline-soak");
            // Neither captured screen shows the main menu's Новая игра.
            Assert.DoesNotContain("Новая игра", screens);
            Assert.Contains("11 ЯНВ 2030", screens);
            Assert.Contains("autosave-1", screens);
            // The settings change does not create playerprefs.txt in the data folder.
            Assert.False(File.Exists(Path.Combine(data, "playerprefs.txt")));
        }

        [Fact]
        public void EscapeOpensThePauseMenuWhosePagesComeBackToItAndExitToMenuShowsTheMainMenu()
        {
            GameController game = Session.NewGame(53, 1);
            // Speed 2 is set so the pause from Escape can be seen on a running game.
            game.SetSpeed(2);
            Session.Run("key escape");
            Assert.True(game.Paused);
            // The pause header shows the start date and the country name in upper case.
            Assert.Contains("1 ЯНВ 2030 · " + game.Player.Name.ToUpperInvariant(), Session.Screen());
            // Each page is opened from the pause menu, and Escape must bring back the menu with
            // its Выйти в меню button.
            foreach (var (button, shows) in new[] {("Сохранить", "Сохранения"), ("Загрузить", "Загрузка"), ("Настройки", "Готово")})
            {
                Session.Run("click " + button);
                Assert.Contains(shows, Session.Screen());
                Session.Run("key escape");
                Assert.Contains("Выйти в меню", Session.Screen());
            }
            Session.Run("click Продолжить");
            Assert.False(MenuSystem.Instance.Open);
            Assert.False(game.Paused);

            // Exit to menu is confirmed with Выйти, which reloads the scene under the main menu.
            Session.Run("key escape", "click Выйти в меню", "click Выйти");
            GameController menu = NextScene(game);
            Assert.True(MenuSystem.Instance.MainOpen);
            // The menu scene's map has seed 1.
            Assert.Equal(1UL, menu.map.seed);
            Session.Run("frames 40");
            Assert.Contains("Новая игра", Session.Screen());
        }
    }
}
