/*
 * The game every test plays: booted once per test run with the plug-in loaded through the mod
 * loader, its record file in a fresh folder. The plug-in, the API and the game keep static state,
 * so the tests run one at a time, and each job test starts from a fresh main menu and puts the
 * settings, keys and API registrations back when it ends.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Loading;
using Peglin.ClassSystem;
using PeglinQuickRestart.Example;
using Relics;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeglinQuickRestart.Tests
{
    internal static class Game
    {
        /// <summary>What the mod loader and the plug-in logged while the game started.</summary>
        internal static readonly string StartLog;

        private static BaseUnityPlugin Plugin;

        static Game()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "PeglinQuickRestartTests", Guid.NewGuid().ToString("N"));
            StartLog = Logged(() => Plugin = Player.StartGame());
        }

        internal static string RecordFile => Path.Combine(Paths.ConfigPath, "PeglinQuickRestart.lastrun.txt");

        /// <summary>A setting as an edit of the plug-in's settings reaches it.</summary>
        internal static ConfigEntry<T> Setting<T>(string key) => Plugin.Config.Bind("General", key, default(T), "");

        /// <summary>Everything written to standard output while the action runs.</summary>
        internal static string Logged(Action action)
        {
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>Waits out any restart, then loads a fresh main menu.</summary>
        internal static void MainMenu()
        {
            Player.Until(() => !QuickRestartApi.IsRestarting && !PeglinSceneLoader.Instance.isLoading);
            PeglinSceneLoader.Instance.LoadScene(PeglinSceneLoader.Scene.MainMenu, LoadSceneMode.Single, false, 0f);
            Assert.True(Player.Until(() => Player.Loaded("MainMenu")));
        }

        internal static GameInit NewRun(Class chosen, int level, string seed = null, string[] orbs = null, RelicEffect[] relics = null)
        {
            MainMenu();
            Player.PlayRun(chosen, level, seed, orbs, relics);
            Assert.Equal("Run", SceneManager.GetActiveScene().name);
            return UnityEngine.Object.FindObjectOfType<GameInit>();
        }

        internal static bool Shows(string text) => string.Join("\n", EngineLoop.Drawn).Contains(text);

        internal static void ResetAll()
        {
            EngineLoop.KeysDown.Clear();
            QuickRestartApi.RemoveAll("test");
            Setting<KeyboardShortcut>("RestartKey").Value = new KeyboardShortcut(KeyCode.X);
            Setting<KeyboardShortcut>("ControllerRestartButton").Value = new KeyboardShortcut(KeyCode.JoystickButton8);
            Setting<float>("HoldSeconds").Value = 1.5f;
            Setting<bool>("ShowHoldProgress").Value = true;
            Setting<bool>("ShowRestartButton").Value = true;
        }
    }
}
