/*
 * Tracks the setup each run started with, using three Harmony patches and a static store. The Play
 * patch calls RecordPlay into Pending. The GameInit patch moves Pending to _current with the run's
 * seed once a new game loads, and writes it to a file. ForCurrentRun answers by seed from memory,
 * then from that file, then from the game's current class for a run that isn't custom. Order
 * matters: RunStarted does nothing unless a RecordPlay came first. Other patches here feed
 * RunRestarter.Wins from run loads, battle victories and continuing to the core.
 */
using System;
using System.IO;
using System.Linq;
using Battle;
using Cruciball;
using HarmonyLib;
using Peglin.ClassSystem;
using PeglinQuickRestart.Core;
using PeglinUI.LoadoutManager;
using PeglinUI.MainMenu;
using Relics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PeglinQuickRestart;

/// <summary>
/// Remembers what setup each run was started with, and provides that for the run in progress.
///
/// On Play the chosen setup is recorded. When the new run starts it is paired with the seed the
/// run actually uses and also written to a file, so a run continued in a later session can still
/// be restarted with the same setup. A run that isn't custom and has no record falls back to the
/// class and Cruciball level the game currently holds.
/// </summary>
internal static class RunSetup
{
    /// <summary>Kept in BepInEx's config folder.</summary>
    private static readonly string SavePath = Path.Combine(BepInEx.Paths.ConfigPath, "PeglinQuickRestart.lastrun.txt");

    /// <summary>
    /// Shared with RunRestarter.ApplySetup, which reads the same private manager to set the
    /// Cruciball level.
    /// </summary>
    internal static readonly AccessTools.FieldRef<LoadoutManager, CruciballManager> LoadoutCruciballManager =
        AccessTools.FieldRefAccess<LoadoutManager, CruciballManager>("_cruciballManager");

    /// <summary>
    /// Set by RecordPlay and consumed by RunStarted. While it is null, RunStarted leaves the
    /// previous _current as it was.
    /// </summary>
    internal static RunSetupRecord? Pending;

    private static RunSetupRecord? _current;
    /// <summary>
    /// Holds the one seed that neither memory, the file nor the fallback matched, so the file is
    /// not re-read on every lookup for it.
    /// </summary>
    private static string? _unknownSeed;

    /// <summary>
    /// Captures the chosen setup while the game still has it, before the run's seed exists.
    /// </summary>
    internal static void RecordPlay(LoadoutManager loadout)
    {
        // A missing Cruciball manager records level 0.
        CruciballManager? cruciball = LoadoutCruciballManager(loadout);
        var record = new RunSetupRecord
        {
            Class = StaticGameData.chosenClass.ToString(),
            CruciballLevel = cruciball == null ? 0 : cruciball.currentCruciballLevel,
            CustomSeed = loadout.seedInputPopup.hasCustomSeed,
            Seed = loadout.seedInputPopup.hasCustomSeed ? StaticGameData.currentSeed : "",
            CustomLoadout = loadout.hasCustomLoadout,
        };
        // Orbs are stored by GameObject name and relics by effect name. ApplySetup resolves them
        // back through the deck manager and the RelicEffect names.
        if (record.CustomLoadout)
        {
            record.Orbs = loadout.StartingOrbs.Select(orb => orb.name).ToList();
            record.Relics = loadout.StartingRelics.Select(relic => relic.effect.ToString()).ToList();
        }
        Pending = record;
    }

    /// <summary>
    /// Pairs the recorded setup with the run's seed and makes it the record for that run.
    ///
    /// The pairing is also written to disk, so a run continued in a later session can be
    /// restarted with the same setup.
    /// </summary>
    internal static void RunStarted()
    {
        if (Pending is null)
            return;
        // The seed left in StaticGameData by the loading run. ForCurrentRun later matches records
        // against the current seed through IsForRun.
        Pending.RunSeed = StaticGameData.currentSeed;
        _current = Pending;
        // Pending is cleared before the write, so a failed write still leaves this record in
        // memory as _current.
        Pending = null;
        try
        {
            // Overwrites the single file, so only the latest new run's setup survives across
            // sessions.
            File.WriteAllText(SavePath, _current.Serialize());
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Couldn't save the run setup to {SavePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// The setup of the run whose seed is current: the remembered record, the saved one, or for
    /// a run that isn't custom, the class and Cruciball level the game holds now. A seed nothing
    /// answers for is remembered, so it isn't looked up again.
    /// </summary>
    internal static RunSetupRecord? ForCurrentRun()
    {
        string seed = StaticGameData.currentSeed;
        // No current seed means no run to restart, so the cached and saved records are not
        // consulted.
        if (string.IsNullOrEmpty(seed))
            return null;
        if (_current is not null && _current.IsForRun(seed))
            return _current;

        if (seed == _unknownSeed)
            return null; // already looked up, and not known

        // The file holds at most one record, used only when its run matches the current seed. It
        // then becomes _current.
        RunSetupRecord? record = Load();
        if (record is not null && record.IsForRun(seed))
        {
            _current = record;
            return record;
        }

        // A run that isn't custom restarts with the class and Cruciball level the game holds.
        if (StaticGameData.CurrentRunStats is not null && !StaticGameData.CurrentRunStats.isCustomRun)
        {
            // Resources.FindObjectsOfTypeAll also returns inactive objects. The first manager
            // found supplies the level, and when none is found the level is 0.
            CruciballManager? manager = Resources.FindObjectsOfTypeAll<CruciballManager>().FirstOrDefault();
            // Cached with RunSeed set, so later lookups for this seed return it from memory.
            _current = new RunSetupRecord
            {
                Class = StaticGameData.chosenClass.ToString(),
                CruciballLevel = manager == null ? 0 : manager.currentCruciballLevel,
                RunSeed = seed,
            };
            return _current;
        }

        // Only one unknown seed is remembered; a new unknown seed replaces it.
        _unknownSeed = seed;
        return null;
    }

    private static RunSetupRecord? Load()
    {
        try
        {
            // A missing file gives null. Read and parse errors are logged and also give null.
            return File.Exists(SavePath) ? RunSetupRecord.Parse(File.ReadAllText(SavePath)) : null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Couldn't read the run setup from {SavePath}: {ex.Message}");
            return null;
        }
    }

}

/// <summary>
/// Runs before every ConfirmRunConfigAndStartGame, including RunRestarter's direct call, so a
/// restart records again the setup it applied.
/// </summary>
[HarmonyPatch(typeof(PlayButton), nameof(PlayButton.ConfirmRunConfigAndStartGame))]
internal static class RecordSetupOnPlayPatch
{
    private static void Prefix()
    {
        // While a plugin's handler takes restarts over, this run's setup isn't recorded.
        if (QuickRestartApi.Registry.AnyCanHandle())
        {
            // Clearing Pending keeps an older record from being paired with this run when
            // RunStarted runs.
            RunSetup.Pending = null;
            return;
        }

        var loadout = Object.FindObjectOfType<LoadoutManager>();
        if (loadout == null)
        {
            Plugin.Log.LogWarning("Couldn't find the loadout screen when the run started, so this run can't be restarted with the same setup.");
            // Cleared for the same reason: RunStarted must not attach a stale record to this run.
            RunSetup.Pending = null;
            return;
        }
        RunSetup.RecordPlay(loadout);
    }
}

/// <summary>
/// After GameInit.Start, any run that loaded, new or continued, is reported to Wins. Only a new
/// game takes the pending setup.
/// </summary>
[HarmonyPatch(typeof(GameInit), "Start")]
internal static class RecordSeedOnRunStartPatch
{
    /// <summary>
    /// Reads GameInit's private LoadData by field name. A null value skips both steps.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameInit, LoadMapData> LoadData =
        AccessTools.FieldRefAccess<GameInit, LoadMapData>("LoadData");

    private static void Postfix(GameInit __instance)
    {
        LoadMapData loadData = LoadData(__instance);
        if (loadData != null && (loadData.NewGame || loadData.ContinueGame))
            RunRestarter.Wins.RunLoaded();

        if (loadData != null && loadData.NewGame)
            RunSetup.RunStarted();
    }
}

/// <summary>
/// After CompleteVictory, reports to Wins whether the player is alive, whether the node is the
/// final one, and whether the core-win timeline is active. A missing health controller counts as
/// alive.
/// </summary>
[HarmonyPatch(typeof(BattleController), "CompleteVictory")]
internal static class BattleWonPatch
{
    private static readonly AccessTools.FieldRef<BattleController, PlayerHealthController> PlayerHealth =
        AccessTools.FieldRefAccess<BattleController, PlayerHealthController>("_playerHealthController");

    private static void Postfix(BattleController __instance)
    {
        PlayerHealthController health = PlayerHealth(__instance);
        RunRestarter.Wins.BattleWon(
            health == null || health.CurrentHealth > 0f,
            StaticGameData.currentNode != null && StaticGameData.currentNode.isFinalNode,
            __instance.coreWinTimeline != null && __instance.coreWinTimeline.activeSelf);
    }
}

/// <summary>
/// After GoToCoreButtonPressed, tells Wins the player went on to the core.
/// </summary>
[HarmonyPatch(typeof(PostBattleController), "GoToCoreButtonPressed")]
internal static class ContinuedToCorePatch
{
    private static void Postfix()
    {
        RunRestarter.Wins.ContinuedToCore();
    }
}
