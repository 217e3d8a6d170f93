/*
 * The host's part, done as the engine, the mod loader and a player would: starts the game, loads
 * the plug-in through the mod loader, runs frames, holds keys and picks a run's setup on the
 * character select screen. The example plays through it, and so do the tests.
 */
using System;
using System.Linq;
using BepInEx;
using Cruciball;
using Loading;
using Peglin.ClassSystem;
using PeglinUI.LoadoutManager;
using PeglinUI.MainMenu;
using PeglinUI.MainMenu.Cruciball;
using Relics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PeglinQuickRestart.Example
{
    public static class Player
    {
        public const float FrameSeconds = 1f / 60f;

        private static string _screen = "";

        /// <summary>Boots the game, loads the plug-in as the mod loader does, and waits for the main menu.</summary>
        public static BaseUnityPlugin StartGame()
        {
            PeglinSceneLoader.Boot();
            var plugin = PluginLoader.LoadPlugins(typeof(Plugin).Assembly).Single();
            Until(() => Loaded("MainMenu"));
            return plugin;
        }

        /// <summary>One frame; prints what the screen shows each time it changes.</summary>
        public static void Frame()
        {
            EngineLoop.RunFrame(FrameSeconds);
            var screen = string.Join(" | ", EngineLoop.Drawn);
            if (screen != _screen) Console.WriteLine("[screen] " + (screen.Length == 0 ? "(nothing)" : screen));
            _screen = screen;
        }

        /// <summary>Runs frames until done, for at most the given seconds; true once done.</summary>
        public static bool Until(Func<bool> done, float seconds = 60f)
        {
            for (var waited = 0f; waited < seconds; waited += FrameSeconds)
            {
                if (done()) return true;
                Frame();
            }
            return done();
        }

        public static void Wait(float seconds) => Until(() => false, seconds);

        public static bool Loaded(string scene) =>
            !PeglinSceneLoader.Instance.isLoading && SceneManager.GetActiveScene().name == scene;

        /// <summary>Holds a key or button down for the given seconds, then lets go.</summary>
        public static void Hold(KeyCode key, float seconds)
        {
            EngineLoop.KeysDown.Add(key);
            Wait(seconds);
            EngineLoop.KeysDown.Remove(key);
            Frame();
        }

        /// <summary>
        /// From the main menu: opens character select, picks the class, the Cruciball level, a custom
        /// seed and loadout where given, presses Play and waits for the run.
        /// </summary>
        public static void PlayRun(Class chosen, int cruciballLevel, string customSeed = null, string[] orbs = null, RelicEffect[] relics = null)
        {
            Object.FindObjectOfType<PlayButton>().MovetoCharacterSelect();
            var loadout = Object.FindObjectOfType<LoadoutManager>();
            var classes = loadout.characterSelectController.gameObject;
            Until(() => classes.GetComponentsInChildren<SelectableCharacter>().Length > 0);
            classes.GetComponentsInChildren<SelectableCharacter>().First(c => c.characterClass == chosen)
                .gameObject.GetComponent<Button>().onClick.Invoke();
            Object.FindObjectOfType<CruciballManager>().SetRunCruciballLevelAndClass(cruciballLevel, chosen);
            if (customSeed != null)
            {
                loadout.seedInputPopup.hasCustomSeed = true;
                StaticGameData.currentSeed = customSeed;
            }
            if (orbs != null)
            {
                loadout.hasCustomLoadout = true;
                loadout.StartingOrbs.Clear();
                loadout.StartingOrbs.AddRange(orbs.Select(Object.FindObjectOfType<DeckManager>().GetOrbPrefabFromName));
                loadout.StartingRelics.Clear();
                loadout.StartingRelics.AddRange(relics.Select(Object.FindObjectOfType<RelicManager>().GetRelicForEffectFromAllData));
            }
            Object.FindObjectOfType<CruciballLevelSelector>().playButton.onClick.Invoke();
            Until(() => Loaded("Run"));
        }

        /// <summary>Waits until the given run is gone and a new one has loaded; true if one did.</summary>
        public static bool UntilNewRun(GameInit previous, float seconds = 60f) =>
            Until(() => previous == null && Loaded("Run"), seconds);

        /// <summary>The run's class, Cruciball level, seed, starting orbs and relics.</summary>
        public static string RunSetup() =>
            $"{StaticGameData.chosenClass}, Cruciball {Object.FindObjectOfType<CruciballManager>().currentCruciballLevel}, " +
            $"seed {StaticGameData.currentSeed}, orbs [{string.Join(", ", StaticGameData.startingOrbs)}], " +
            $"relics [{string.Join(", ", StaticGameData.startingRelics)}]";
    }
}
