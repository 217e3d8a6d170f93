/*
 * One test for each job the plug-in offers, played through the game as a player would, then the
 * cases those jobs rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Battle;
using BepInEx.Configuration;
using HarmonyLib;
using Peglin.ClassSystem;
using PeglinQuickRestart.Core;
using PeglinQuickRestart.Example;
using PeglinUI;
using PeglinUI.MainMenu;
using Relics;
using Scenarios;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace PeglinQuickRestart.Tests
{
    /// <summary>
    /// Every fact plays the booted game frame by frame through Player and EngineLoop. Dispose runs
    /// after each fact, so the next one starts with default keys and settings and no "test"
    /// registrations.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// A custom starting loadout used by several facts. Both names must be orbs the game knows.
        /// </summary>
        private static readonly string[] Orbs = { "FireOrb", "BombOrb" };

        public void Dispose() => Game.ResetAll();

        [Fact]
        public void LoadingBindsSettingsPatchesAndKeepsTheWatcher()
        {
            // The start line names both default shortcuts and the hold time, and those must agree
            // with the setting defaults read next.
            Assert.Contains("PeglinQuickRestart 1.2.0 loaded. Hold X or JoystickButton8 for 1.5s to restart the run.", Game.StartLog);
            Assert.Equal(KeyCode.X, Game.Setting<KeyboardShortcut>("RestartKey").Value.MainKey);
            Assert.Equal(KeyCode.JoystickButton8, Game.Setting<KeyboardShortcut>("ControllerRestartButton").Value.MainKey);
            Assert.Equal(1.5f, Game.Setting<float>("HoldSeconds").Value);
            Assert.True(Game.Setting<bool>("ShowHoldProgress").Value && Game.Setting<bool>("ShowRestartButton").Value);
            // Assert.Subset takes the superset first, so every method listed here must be among
            // those Harmony has patched. Other patches may exist besides.
            Assert.Subset(Harmony.GetAllPatchedMethods().Select(m => m.Name).ToHashSet(), new HashSet<string>
            {
                "CheckForDeathAndUpdateBar", "CheckForDeath", "CompleteVictory", "GoToCoreButtonPressed", "Start", "ConfirmRunConfigAndStartGame",
            });

            Game.MainMenu();
            // FindObjectsOfTypeAll also finds hidden objects. After a new main menu has loaded,
            // exactly one watcher must remain, still hidden and kept across loads.
            var watcher = Resources.FindObjectsOfTypeAll<MonoBehaviour>().Single(b => b.GetType().Name == "RestartKeyWatcher");
            Assert.Equal(HideFlags.HideAndDontSave, watcher.gameObject.hideFlags);
        }

        [Fact]
        public void HoldingTheKeyRestartsWithTheSameSetup()
        {
            // Unity's overloaded comparison makes a destroyed GameInit equal null. So "run !=
            // null" means the run wasn't restarted.
            var run = Game.NewRun(Class.Ranger, 2);
            var seed = StaticGameData.currentSeed;

            // A release starts the hold over.
            Player.Hold(KeyCode.X, 1f);
            // Two 1s holds would pass the 1.5s limit together, but the release between them starts
            // over, so there is no restart.
            Player.Hold(KeyCode.X, 1f);
            Assert.True(run != null);

            // A stall counts a tenth of a second, not its length.
            EngineLoop.KeysDown.Add(KeyCode.X);
            // With the 5s stall counted as 0.1s, plus 1.2s of waiting, the total is 1.3s. That is
            // still under 1.5s, so the restart must begin within the next 0.5s.
            EngineLoop.RunFrame(5f);
            Player.Wait(1.2f);
            Assert.True(run != null);

            Assert.True(Player.Until(() => QuickRestartApi.IsRestarting, 0.5f));
            Assert.True(Player.UntilNewRun(run, 10f));
            Assert.Equal((Class.Ranger, 2), (StaticGameData.chosenClass, Object.FindObjectOfType<Cruciball.CruciballManager>().currentCruciballLevel));
            // No custom seed was chosen, so the restarted run gets a new seed while class and
            // Cruciball level carry over.
            Assert.NotEqual(seed, StaticGameData.currentSeed);
        }

        [Fact]
        public void ScreenShowsCountdownThenRestarting()
        {
            var run = Game.NewRun(Class.Warrior, 0);
            EngineLoop.KeysDown.Add(KeyCode.X);
            Player.Wait(0.5f);
            // After 0.5s of the 1.5s hold, the countdown shows the remaining 1.0s.
            Assert.True(Game.Shows("Hold to restart run: 1.0s"));

            Assert.True(Player.Until(() => Game.Shows("Restarting run..."), 1.1f));
            EngineLoop.KeysDown.Clear();
            Assert.True(Player.UntilNewRun(run, 10f));
            Assert.False(Game.Shows("Restarting run..."));
        }

        [Fact]
        public void RestartButtonOnBattleDeathRestartsWithTheSameSetup()
        {
            var run = Game.NewRun(Class.Mage, 1, "BUTTON1", Orbs, new[] { RelicEffect.SHARP_ROCK });
            var setup = Player.RunSetup();
            var heard = new List<string>();
            QuickRestartApi.SetRestartListener("test", heard.Add);
            var health = Object.FindObjectOfType<PlayerHealthController>();
            health.CurrentHealth = 0f;
            // The second death check must not add a second Restart button; exactly two buttons are
            // expected.
            health.CheckForDeathAndUpdateBar();
            health.CheckForDeathAndUpdateBar();
            Player.Frame();

            var buttons = health.GameOverObj.GetComponentsInChildren<Button>();
            Assert.Equal(2, buttons.Length);
            var (endRun, restart) = (buttons[0], buttons[1]);
            // The added button has its own label, carries no controller mapping, sits to the left,
            // and is linked both ways for navigation with the end-run button.
            Assert.Equal("Restart", restart.gameObject.GetComponentsInChildren<TMP_Text>().Single().text);
            Assert.Empty(restart.gameObject.GetComponentsInChildren<PeglinUI.ControllerSupport.MapButtonToInput>());
            Assert.Equal(-230f, ((RectTransform)restart.transform).anchoredPosition.x);
            Assert.Same(restart, endRun.navigation.selectOnLeft);
            Assert.Same(endRun, restart.navigation.selectOnRight);

            Game.Setting<bool>("ShowRestartButton").Value = false;
            Player.Frame();
            Assert.False(restart.gameObject.activeSelf);
            // Hiding the button puts the end-run button's navigation back to Automatic, and the
            // change applies on the next frame.
            Assert.Equal(Navigation.Mode.Automatic, endRun.navigation.mode);
            Game.Setting<bool>("ShowRestartButton").Value = true;
            Player.Frame();
            Assert.True(restart.gameObject.activeSelf);

            restart.onClick.Invoke();
            // One click disables both buttons, so the death screen can't be used twice. The
            // listener hears "button" once.
            Assert.False(endRun.interactable || restart.interactable);
            Assert.True(Player.UntilNewRun(run, 10f));
            Assert.Equal(setup, Player.RunSetup());
            Assert.Equal(new[] { "button" }, heard);
        }

        [Fact]
        public void HoldingTheKeyOnTheOtherDeathScreenGoesThroughTheRunSummary()
        {
            var run = Game.NewRun(Class.Warrior, 5, "DEATH2");
            var death = Object.FindObjectOfType<NonBattleDeathHandler>();
            Object.FindObjectOfType<PlayerHealthController>().CurrentHealth = 0f;
            death.CheckForDeath();
            Assert.Equal(2, death.gameOverObject.GetComponentsInChildren<Button>().Length);

            EngineLoop.KeysDown.Add(KeyCode.X);
            // On this death screen the key restarts by way of the RunSummary scene. The new run
            // keeps seed DEATH2 and the class's default orbs.
            Assert.True(Player.Until(() => Player.Loaded("RunSummary"), 10f));
            Assert.True(Player.UntilNewRun(run, 10f));
            Assert.Equal("Warrior, Cruciball 5, seed DEATH2, orbs [StoneOrb, StoneOrb], relics []", Player.RunSetup());
        }

        [Fact]
        public void RecordFileCarriesTheSetupToARunContinuedLater()
        {
            Game.NewRun(Class.Mage, 3, "CONTINUE1", Orbs, new[] { RelicEffect.OLD_MAP });
            var setup = Player.RunSetup();
            var record = RunSetupRecord.Parse(File.ReadAllText(Game.RecordFile));
            // Starting the run writes the record file. The chosen seed appears both as the custom
            // seed and as the run's own seed.
            Assert.Equal(("Mage", 3, "CONTINUE1", "CONTINUE1"), (record.Class, record.CruciballLevel, record.Seed, record.RunSeed));
            Assert.Equal(Orbs, record.Orbs);
            Assert.Equal(new[] { "OLD_MAP" }, record.Relics);
            // The first run's file and save are kept, because starting the next run replaces them.
            var (file, save) = (File.ReadAllText(Game.RecordFile), SaveManager.Saved);

            // Another run, then the first continued as a later session would, from its save and the file.
            Game.NewRun(Class.Warrior, 0);
            ContinueLater(file, save);
            var run = Object.FindObjectOfType<GameInit>();

            // 1.6s is past the 1.5s default, so the continued run restarts with the first run's
            // setup taken from the restored file.
            Player.Hold(KeyCode.X, 1.6f);
            Assert.True(Player.UntilNewRun(run, 10f));
            Assert.Equal(setup, Player.RunSetup());
        }

        [Fact]
        public void SavedSetupThatNoLongerFitsSkipsUnknownOrbsAndStopsOnALockedClass()
        {
            // The save names Warrior, but the restarted run is Ranger. Since the save's seed
            // matches the record's RunSeed, the class comes from the record. The unknown orb is
            // logged and left out.
            ContinueLater(new RunSetupRecord { Class = "Ranger", CustomLoadout = true, Orbs = { "IceOrb", "GoldOrb" }, RunSeed = "OLD1" });
            var log = Game.Logged(() => Assert.True(QuickRestartApi.RequestRestart("test")));
            var run = Object.FindObjectOfType<GameInit>();
            log += Game.Logged(() => Assert.True(Player.UntilNewRun(run, 10f)));
            Assert.Contains("Starting orb GoldOrb isn't known to the game; restarting without it.", log);
            Assert.Equal(Class.Ranger, StaticGameData.chosenClass);
            Assert.Equal(new[] { "IceOrb" }, StaticGameData.startingOrbs);

            // A class that can't be chosen stops the restart with a message on the main menu
            // instead of starting a run.
            ContinueLater(new RunSetupRecord { Class = "Alchemist", RunSeed = "OLD2" });
            Assert.True(QuickRestartApi.RequestRestart("test"));
            Assert.True(Player.Until(() => Game.Shows("Restart stopped: Alchemist isn't available"), 10f));
            Assert.True(Player.Loaded("MainMenu"));
        }

        /// <summary>
        /// The save's seed is set to the record's RunSeed so that the record is read as belonging
        /// to this run.
        /// </summary>
        private static void ContinueLater(RunSetupRecord record) =>
            ContinueLater(record.Serialize(), new SavedRun { seed = record.RunSeed, chosenClass = Class.Warrior, isCustomRun = true });

        /// <summary>Continues a run from the main menu as a later session would, with this record file and save.</summary>
        private static void ContinueLater(string recordFile, SavedRun save)
        {
            // The file and save must both be in place before the menu loads and Continue is
            // pressed.
            File.WriteAllText(Game.RecordFile, recordFile);
            SaveManager.Saved = save;
            Game.MainMenu();
            Object.FindObjectOfType<PlayButton>().ContinueRun();
            Assert.True(Player.Until(() => Player.Loaded("Run")));
        }

        [Fact]
        public void RunWithoutRecordRestartsFromTheGameUnlessItIsCustom()
        {
            // The handler claims restarts only while the run starts; it is turned off afterwards,
            // so the key's restart goes through the plug-in itself.
            var handling = true;
            QuickRestartApi.RegisterRestartHandler("test", () => handling, () => { });
            var run = Game.NewRun(Class.Mage, 4);
            handling = false;
            Player.Hold(KeyCode.X, 1.6f);
            Assert.True(Player.UntilNewRun(run, 10f));
            // With no record, a run without custom choices restarts with the class and Cruciball
            // level the game itself holds.
            Assert.Equal((Class.Mage, 4), (StaticGameData.chosenClass, Object.FindObjectOfType<Cruciball.CruciballManager>().currentCruciballLevel));

            handling = true;
            run = Game.NewRun(Class.Mage, 4, "UNRECORDED");
            handling = false;
            // A custom seed with no record can't be rebuilt. Restart is refused, a message is
            // shown, and it is gone 4s later with the run untouched.
            Assert.False(QuickRestartApi.CanRestart);
            Player.Hold(KeyCode.X, 1.6f);
            Assert.True(Game.Shows("Can't restart: this run's custom setup isn't known"));
            Player.Wait(4f);
            Assert.Empty(EngineLoop.Drawn);
            Assert.True(run != null);
        }

        [Fact]
        public void WonRunIsLeftAloneUntilItGoesOn()
        {
            var run = Game.NewRun(Class.Warrior, 0);
            var battle = Object.FindObjectOfType<BattleController>();
            var health = Object.FindObjectOfType<PlayerHealthController>();
            StaticGameData.currentNode.isFinalNode = true;
            // A final-node win by a dead player doesn't hold the run, so restart stays available.
            health.CurrentHealth = 0f;
            battle.CompleteVictory();
            Assert.True(QuickRestartApi.CanRestart);

            health.CurrentHealth = 50f;
            battle.CompleteVictory();
            // A final-node win with health left refuses both the API and the key until the run
            // goes on to the core.
            Assert.False(QuickRestartApi.CanRestart || QuickRestartApi.RequestRestart("test"));
            Player.Hold(KeyCode.X, 1.6f);
            Assert.True(run != null);

            Object.FindObjectOfType<PostBattleController>().GoToCoreButtonPressed();
            Assert.True(QuickRestartApi.CanRestart);

            StaticGameData.currentNode.isFinalNode = true;
            battle.CompleteVictory();
            // Abandoning after such a win and starting a new run clears the win.
            Object.FindObjectOfType<PauseMenu>().AbandonRun();
            Game.NewRun(Class.Warrior, 0);
            Assert.True(QuickRestartApi.CanRestart);
        }

        [Fact]
        public void OtherModsCanBlockTakeOverAndWatchRestarts()
        {
            Assert.Equal(1, QuickRestartApi.ApiVersion);
            var heard = new List<string>();
            QuickRestartApi.SetRestartListener("test", heard.Add);
            var run = Game.NewRun(Class.Ranger, 0);

            QuickRestartApi.SetRestartBlocker("test", () => true);
            Assert.False(QuickRestartApi.CanRestart || QuickRestartApi.RequestRestart("test"));
            EngineLoop.KeysDown.Add(KeyCode.X);
            // The blocker resets the hold, so only the 0.5s after it is removed counts, well short
            // of 1.5s, and the run survives.
            Player.Wait(1.4f);
            QuickRestartApi.SetRestartBlocker("test", null);
            Player.Wait(0.5f);
            Assert.True(run != null);
            EngineLoop.KeysDown.Clear();

            var handled = 0;
            QuickRestartApi.RegisterRestartHandler("test", () => true, () => handled++);
            Assert.True(QuickRestartApi.RequestRestart("test"));
            // The handler runs once and takes the restart, leaving the run in place; the listener
            // still hears the request.
            Assert.Equal(1, handled);
            Assert.True(run != null);

            var log = Game.Logged(() =>
            {
                QuickRestartApi.RegisterRestartHandler("test", () => throw new InvalidOperationException("bad"), () => { });
                QuickRestartApi.SetRestartBlocker("test", () => throw new InvalidOperationException("bad"));
                // CanRestart is asked twice, but each throwing callback is logged once. With both
                // ignored, the plug-in restarts the run itself.
                Assert.True(QuickRestartApi.CanRestart && QuickRestartApi.CanRestart);
                Assert.True(QuickRestartApi.RequestRestart("test"));
            });
            Assert.Single(log.Split('\n'), line => line.Contains("restart blocker from test threw"));
            Assert.Single(log.Split('\n'), line => line.Contains("restart handler from test threw"));
            Assert.True(QuickRestartApi.IsRestarting);
            Assert.True(Player.UntilNewRun(run, 10f));
            // One "api" for the restart the handler took, one for the plug-in's own.
            Assert.Equal(new[] { "api", "api" }, heard);
        }

        [Fact]
        public void ApiRequestOnADeathScreenGoesThroughItsButtonsAndABlockerHidesRestart()
        {
            var run = Game.NewRun(Class.Mage, 0);
            var health = Object.FindObjectOfType<PlayerHealthController>();
            health.CurrentHealth = 0f;
            health.CheckForDeathAndUpdateBar();
            Player.Frame();
            // The true argument includes inactive buttons, so the Restart button can still be
            // found while hidden.
            var buttons = health.GameOverObj.GetComponentsInChildren<Button>(true);

            QuickRestartApi.SetRestartBlocker("test", () => true);
            Player.Frame();
            Assert.False(buttons[1].gameObject.activeSelf);
            QuickRestartApi.SetRestartBlocker("test", null);

            Assert.True(QuickRestartApi.RequestRestart("test"));
            // An API request on the death screen goes through its buttons and disables them both;
            // a second request during the restart is refused.
            Assert.False(buttons[0].interactable || buttons[1].interactable);
            Assert.False(QuickRestartApi.RequestRestart("test"));
            Assert.True(Player.UntilNewRun(run, 10f));
        }

        [Fact]
        public void SettingsApplyAtOnce()
        {
            var run = Game.NewRun(Class.Warrior, 0);
            // KeyCode.None turns off the keyboard shortcut only; the controller button is still
            // used next.
            Game.Setting<KeyboardShortcut>("RestartKey").Value = new KeyboardShortcut(KeyCode.None);
            Player.Hold(KeyCode.X, 1.6f);
            Assert.True(run != null);

            Game.Setting<bool>("ShowHoldProgress").Value = false;
            EngineLoop.KeysDown.Add(KeyCode.JoystickButton8);
            Player.Wait(1f);
            Assert.False(Game.Shows("Hold to restart"));

            // Changing the hold time starts the hold over: the 1s already held doesn't count
            // against the new 1s limit. There is no restart after 0.9s, and it follows within 0.2s
            // more.
            Game.Setting<float>("HoldSeconds").Value = 1f;
            Player.Wait(0.9f);
            Assert.False(QuickRestartApi.IsRestarting);
            Assert.True(Player.Until(() => QuickRestartApi.IsRestarting, 0.2f));
        }
    }
}
