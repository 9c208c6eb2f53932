using System;
using System.IO;
using UnityPlayer;

namespace Frontline.Game.Tests
{
    /// <summary>The game started once per test run as the player program starts it, and driven by its input commands.</summary>
    static class Session
    {
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "frontline-game-tests-" + Environment.ProcessId);
        static bool _booted;

        public static void Boot()
        {
            if (_booted) return;
            _booted = true;
            Environment.SetEnvironmentVariable("FRONTLINE_DATA", Data);
            Player.Boot();
        }

        /// <summary>Runs the player's command lines (frames, key, click, type, mouse, lclick, rclick, drag, scroll).</summary>
        public static void Run(params string[] lines)
        {
            Boot();
            foreach (string line in lines) Player.Run(line);
        }

        /// <summary>The texts the UI shows now, as the player's screen command prints them.</summary>
        public static string Screen() => Player.Screen();

        public static GameController Game => UnityEngine.Object.FindFirstObjectByType<GameController>();

        /// <summary>
        /// A fresh match of the given world seed and country, loaded through the game's own NewGame, with the main
        /// menu that such a load brings up closed again and the clock paused.
        /// </summary>
        public static GameController NewGame(ulong seed = 3, int country = 1)
        {
            Boot();
            GameController before = Game;
            GameController.NewGame(seed, country);
            for (int i = 0; i < 10 && (Game == before || Game == null || Game.Sim == null); i++) Player.Run("frames 1");
            Player.Run("frames 5");
            if (MenuSystem.Instance.MainOpen) MenuSystem.Instance.Close();
            Game.Paused = true;
            return Game;
        }
    }
}
