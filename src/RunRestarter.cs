/*
 * Performs a same-setup restart as a coroutine on the host MonoBehaviour. Request guards against
 * re-entry, and Decide consults the plugin registry, the win gate and the recorded setup before
 * starting Restart. Restart leaves the run, either by pressing the end-run button and waiting for
 * the summary or by abandoning it, then waits for the main menu, opens character select, applies
 * the record through ApplySetup and presses Play. Busy spans the coroutine, and each wait is
 * capped by a timeout that calls Fail, leaving a short message readable through Notice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Battle;
using Cruciball;
using HarmonyLib;
using Loading;
using Peglin.ClassSystem;
using PeglinQuickRestart.Core;
using PeglinUI;
using PeglinUI.LoadoutManager;
using PeglinUI.MainMenu;
using PeglinUI.MainMenu.Cruciball;
using PeglinUI.RunSummary;
using Relics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PeglinQuickRestart;

/// <summary>
/// Tears down the current run and starts a new one with the same setup the player chose:
/// class, Cruciball level, seed, and starting orbs/relics if they were customising their loadout.
///
/// The teardown goes through the game's own flow. From the run-ending screen its end-run button
/// is pressed and then the run summary's LoadMainMenu; otherwise the pause menu's AbandonRun is
/// used, or the same steps written out when there is no pause menu. Then we drive the new-game
/// screen: make sure the class is right, apply the loadout and seed, and press the real Play
/// button so the game's own flow starts the run.
///
/// If anything we expected is missing we stop and log rather than guess, so a game update degrades
/// to "button does nothing" instead of "starts the wrong run".
/// </summary>
internal sealed class RunRestarter
{
    /// <summary>
    /// Static so the Harmony patches on run load, battle victory and continuing to the core can
    /// feed it without a restarter instance.
    /// </summary>
    internal static readonly WinGate Wins = new();

    /// <summary>
    /// Field references to private game members, resolved by name once when the class is first
    /// used. ClassesLoaded tells when the class buttons exist, and the deck and relic managers
    /// resolve stored orb and relic names.
    /// </summary>
    private static readonly AccessTools.FieldRef<CharacterSelectController, List<SelectableCharacter>> AvailableCharacters =
        AccessTools.FieldRefAccess<CharacterSelectController, List<SelectableCharacter>>("_availableCharacters");
    private static readonly AccessTools.FieldRef<CharacterSelectController, bool> ClassesLoaded =
        AccessTools.FieldRefAccess<CharacterSelectController, bool>("_classesLoaded");
    private static readonly AccessTools.FieldRef<LoadoutManager, DeckManager> LoadoutDeckManager =
        AccessTools.FieldRefAccess<LoadoutManager, DeckManager>("_deckManager");
    private static readonly AccessTools.FieldRef<LoadoutManager, RelicManager> LoadoutRelicManager =
        AccessTools.FieldRefAccess<LoadoutManager, RelicManager>("_relicManager");
    /// <summary>
    /// ChangeClass is private, so it is found by reflection using its SelectableCharacter overload
    /// and invoked with a one-element argument array.
    /// </summary>
    private static readonly MethodInfo ChangeClass =
        AccessTools.Method(typeof(CharacterSelectController), "ChangeClass", [typeof(SelectableCharacter)]);

    /// <summary>
    /// Built once from Enum.GetNames. A stored class or relic name maps to its integer value, which
    /// ApplySetup compares against characterClass cast to int.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> ClassNames = EnumNames(typeof(Class));
    private static readonly IReadOnlyDictionary<string, int> RelicNames = EnumNames(typeof(RelicEffect));

    private const string MainMenuScene = "MainMenu";
    /// <summary>
    /// All waits sum Time.unscaledDeltaTime, so they still advance and time out while the game's
    /// time scale is zero.
    /// </summary>
    private const float SceneLoadTimeout = 30f;
    private const float MenuTimeout = 10f;
    private const float NoticeSeconds = 4f;

    private readonly MonoBehaviour _host;

    /// <summary>
    /// The notice text and the unscaled time it expires at. Show sets both, so a newer message
    /// replaces an older one.
    /// </summary>
    private string? _notice;
    private float _noticeUntil;
    private bool _requesting;

    internal RunRestarter(MonoBehaviour host)
    {
        _host = host;
        // Instance always points at the most recently constructed restarter; this constructor is
        // its only setter.
        Instance = this;
    }

    internal static RunRestarter? Instance { get; private set; }

    internal bool Busy { get; private set; }

    internal string? Notice => Time.unscaledTime < _noticeUntil ? _notice : null;

    // A scene whose loader has finished loading; the main menu has no run to restart.
    internal bool InRestartableScene()
    {
        // FindObjectOfType returns null when no loader exists. No loader, a loader still loading,
        // and the main menu all count as not restartable.
        var loader = Object.FindObjectOfType<PeglinSceneLoader>();
        return loader != null && !loader.isLoading && SceneManager.GetActiveScene().name != MainMenuScene;
    }

    // Whether this scene offers a restart at all, given whether the run has been won and
    // whether a plugin's handler would take the restart over.
    internal bool CanRestartHere() => InRestartableScene() && !Wins.Blocks(QuickRestartApi.Registry.AnyCanHandle());

    internal bool CanRestartNow()
    {
        // A run-over screen that is already leaving counts as a restart in progress, alongside
        // Busy and an active Request.
        RunOverScreen? runOver = RunOverScreen.Current;
        bool restarting = Busy || _requesting || (runOver != null && runOver.Leaving);
        // The setup lookup is passed as a lambda, so RunSetup.ForCurrentRun runs only when no
        // earlier rule decides.
        return RestartRules.CanRestart(InRestartableScene(), restarting, QuickRestartApi.Registry.IsBlocked(),
            QuickRestartApi.Registry.AnyCanHandle(), Wins.Won,
            () => RunSetup.ForCurrentRun() is not null);
    }

    /// <summary>
    /// Restarts the current run, from an in-run hold or hotkey or from the run-ending screen's.
    ///
    /// Listeners are told once a restart was started or handed to another plugin.
    /// </summary>
    /// <returns>Which of the three outcomes happened, for the caller's log line.</returns>
    internal RestartResult Request(Button? endRun, string source)
    {
        // One attempt at a time: a callback reached while deciding could otherwise ask for
        // another restart before this one has set Busy.
        if (_requesting)
            return RestartResult.NotStarted;
        // Cleared in finally, so a throw from Decide or from NotifyRestart does not leave every
        // later request refused.
        _requesting = true;
        try
        {
            // Unity's StartCoroutine runs Restart up to its first yield before returning. By the
            // time listeners are told of a Started result, Busy is already set and any end-run
            // button has been pressed.
            RestartResult result = Decide(endRun);
            if (result != RestartResult.NotStarted)
                QuickRestartApi.Registry.NotifyRestart(source);
            return result;
        }
        finally
        {
            _requesting = false;
        }
    }

    private RestartResult Decide(Button? endRun)
    {
        if (Busy || !InRestartableScene())
            return RestartResult.NotStarted;

        // A plugin's blocker keeps the restart from firing while it asks to.
        if (QuickRestartApi.Registry.IsBlocked())
            return RestartResult.NotStarted;

        // A plugin with a screen of its own takes the restart over; this mod then stays out,
        // since starting its own restart as well would race two teardowns.
        if (QuickRestartApi.Registry.TryHandle())
        {
            Plugin.Log.LogInfo("Restart handed to another mod's restart handler.");
            return RestartResult.Handled;
        }

        // Once the run has been won, the game's own buttons finish it. No notice is shown.
        if (Wins.Blocks(anotherModHandles: false))
        {
            Plugin.Log.LogInfo(
                "Restart ignored: the run has been won, so the game's own buttons finish it.");
            return RestartResult.NotStarted;
        }

        // Null when no seed is current or when nothing recorded answers for it. In that case the
        // notice below is shown.
        RunSetupRecord? setup = RunSetup.ForCurrentRun();
        if (setup is null)
        {
            Show("Can't restart: this run's custom setup isn't known");
            Plugin.Log.LogWarning("Can't restart: no run in progress, or a custom run started before the mod was installed.");
            return RestartResult.NotStarted;
        }

        _host.StartCoroutine(Restart(setup, endRun));
        return RestartResult.Started;
    }

    private IEnumerator Restart(RunSetupRecord setup, Button? endRun)
    {
        // Set inside the iterator, so it becomes true on the coroutine's first step. The finally
        // clears it when the coroutine completes or exits through yield break.
        Busy = true;
        try
        {
            Plugin.Log.LogInfo($"Restarting run: {setup.Class}, Cruciball {setup.CruciballLevel}, "
                + (setup.CustomSeed ? "seed " + setup.Seed : "random seed") + (setup.CustomLoadout ? ", custom loadout" : "") + ".");

            // waited is reused across phases. It is reset after the summary so the main-menu wait
            // gets its own 30 seconds; the abandon path starts that wait from zero anyway.
            float waited = 0f;
            if (endRun != null)
            {
                // Hands the teardown to the game's own button. The loop below polls once per frame
                // until a RunSummary exists and the scene loader has finished.
                endRun.onClick.Invoke();

                RunSummary? summary = null;
                while (summary == null)
                {
                    waited += Time.unscaledDeltaTime;
                    if (waited > SceneLoadTimeout)
                    {
                        Fail("the run summary didn't load");
                        yield break;
                    }
                    yield return null;

                    var loader = Object.FindObjectOfType<PeglinSceneLoader>();
                    // The summary is searched only when the loader is not loading, so one found
                    // mid-transition is not used.
                    summary = loader != null && !loader.isLoading ? Object.FindObjectOfType<RunSummary>() : null;
                }

                // Give the run summary one frame before leaving it.
                yield return null;
                summary.LoadMainMenu();
                waited = 0f;
            }
            else
            {
                // No end-run button means the run is still in progress, so it is abandoned the way
                // the pause menu does it.
                AbandonRun();
            }

            // The Play button belongs to the main menu, so wait until it has loaded.
            PeglinSceneLoader loaderNow = Object.FindObjectOfType<PeglinSceneLoader>();
            // Loops while the loader is missing, still loading, or another scene is active. The
            // loader is looked up afresh each frame rather than kept from before the wait.
            while (loaderNow == null || loaderNow.isLoading
                || SceneManager.GetActiveScene().name != MainMenuScene)
            {
                waited += Time.unscaledDeltaTime;
                if (waited > SceneLoadTimeout)
                {
                    Fail("the main menu didn't load");
                    yield break;
                }
                yield return null;
                loaderNow = Object.FindObjectOfType<PeglinSceneLoader>();
            }

            var play = Object.FindObjectOfType<PlayButton>();
            if (play == null)
            {
                Fail("couldn't find the Play button");
                yield break;
            }
            // Open the new-game screen, then wait for it and its contents.
            play.MovetoCharacterSelect();

            // The screen-opening wait restarts from zero and uses the shorter 10-second
            // MenuTimeout.
            waited = 0f;
            LoadoutManager? loadout;
            CharacterSelectController? characters;
            CruciballLevelSelector? cruciballSelector;
            while (true)
            {
                // All three are re-found every frame, since they only become findable after the
                // character-select screen opens.
                loadout = Object.FindObjectOfType<LoadoutManager>();
                characters = loadout != null ? loadout.characterSelectController : null;
                cruciballSelector = Object.FindObjectOfType<CruciballLevelSelector>();
                // Both are needed: the screen open, and its class buttons loaded.
                if (play._characterSelectGroup.gameObject.activeInHierarchy
                    && loadout != null
                    && characters != null
                    && ClassesLoaded(characters)
                    && cruciballSelector != null)
                    break;

                waited += Time.unscaledDeltaTime;
                if (waited > MenuTimeout)
                {
                    Fail("the character select screen didn't open");
                    yield break;
                }
                yield return null;
            }

            // One more frame so the selector can catch up.
            yield return null;

            // The ! operators rely on the loop above breaking only once loadout and characters
            // were non-null.
            string? missing = ApplySetup(setup, loadout!, characters!);
            if (missing is not null)
            {
                Fail(missing);
                yield break;
            }

            // Prefer the Cruciball selector's own Play button; without one, reload the
            // manager and start the run directly.
            if (cruciballSelector!.playButton != null
                && cruciballSelector.playButton.onClick.GetPersistentEventCount() > 0)
            {
                // GetPersistentEventCount counts only listeners wired in the Unity inspector. A
                // button with nothing but runtime listeners therefore takes the direct path below.
                cruciballSelector.playButton.onClick.Invoke();
            }
            else
            {
                loadout!.SetupDataForNewGame();
                // This call also triggers RecordSetupOnPlayPatch, so the restarted run's setup is
                // recorded again, just as with a manual Play.
                play.ConfirmRunConfigAndStartGame();
            }
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>The game menu's AbandonRun: the boss-streak pref, then the abandon.</summary>
    private static void AbandonRun()
    {
        // The pause menu's own AbandonRun is preferred. The steps below repeat it only when no
        // PauseMenu object exists.
        var pauseMenu = Object.FindObjectOfType<PauseMenu>();
        if (pauseMenu != null)
        {
            pauseMenu.AbandonRun();
            return;
        }

        // No pause menu to ask: reset the boss streak unless the boss was reached, unpause,
        // delete the save and load the main menu.
        if (!StaticGameData.hasReachedBoss)
            PlayerPrefs.SetInt(GameInit.BOSS_STREAK_PREF_STRING, 0);
        if (PauseMenu.Paused)
        {
            PauseMenu.Paused = false;
            // Raising the event with false lets anything listening to the pause state see the
            // unpause.
            PauseMenu.OnPauseToggled?.Invoke(false);
        }
        SaveManager.RequestDelete();
        // Returns without waiting. Restart then polls until the main menu is the active, fully
        // loaded scene.
        PeglinSceneLoader.Instance.LoadScene(PeglinSceneLoader.Scene.MainMenu, LoadSceneMode.Single, false, 0.5f);
    }

    /// <summary>Applies the class, Cruciball level, loadout and seed to the new-game screen.</summary>
    /// <returns>A message to abort with, or null once the setup is in place.</returns>
    private static string? ApplySetup(RunSetupRecord setup, LoadoutManager loadout, CharacterSelectController characters)
    {
        // Maps the stored class name to its enum value, then picks the first available character
        // with that class. The result is null when the name is unknown, the list is null, or no
        // button matches.
        SelectableCharacter? target = SetupResolver.EnumValue(setup.Class, ClassNames) is { } value
            ? AvailableCharacters(characters)?.FirstOrDefault(c => c != null && (int)c.characterClass == value)
            : null;

        // An unknown class is logged rather than treated as fatal. The screen keeps its current
        // class, and the recorded Cruciball level is not applied.
        if (target == null)
        {
            Plugin.Log.LogWarning(
                $"Class {setup.Class} isn't known to the game; restarting as {characters.currentlySelectedClass} "
                + "with that class's own Cruciball level.");
        }
        else
        {
            Class wanted = target.characterClass;
            // A locked class aborts the restart, and this text becomes the Fail reason.
            if (!target.IsUnlocked)
                return setup.Class + " isn't available";

            // Checked twice: ChangeClass runs only when the class differs, and the second check
            // catches a call that did not take effect.
            if (characters.currentlySelectedClass != wanted)
                ChangeClass.Invoke(characters, [target]);
            if (characters.currentlySelectedClass != wanted)
                return "couldn't select " + setup.Class;

            // The level is changed only when it differs from the recorded one. A missing manager
            // skips this step without aborting.
            CruciballManager? cruciball = RunSetup.LoadoutCruciballManager(loadout);
            if (cruciball != null && cruciball.currentCruciballLevel != setup.CruciballLevel)
                cruciball.SetRunCruciballLevelAndClass(setup.CruciballLevel, wanted);
        }

        if (setup.CustomLoadout)
        {
            // Each missing orb or relic is skipped rather than restarted without: a game
            // update that renames one orb shouldn't cost the rest of what was chosen.
            DeckManager? deck = LoadoutDeckManager(loadout);
            RelicManager? relics = LoadoutRelicManager(loadout);
            // ResolveAll splits the stored names into Found objects and Skipped names. Orbs are
            // looked up through the loadout's deck manager, relics through FindRelic.
            Resolved<GameObject> orbs = SetupResolver.ResolveAll(
                setup.Orbs, name => deck == null ? null : deck.GetOrbPrefabFromName(name));
            Resolved<Relic> startingRelics = SetupResolver.ResolveAll(
                setup.Relics, name => FindRelic(relics, name));
            foreach (string name in orbs.Skipped)
                Plugin.Log.LogWarning($"Starting orb {name} isn't known to the game; restarting without it.");
            foreach (string name in startingRelics.Skipped)
                Plugin.Log.LogWarning($"Starting relic {name} isn't known to the game; restarting without it.");
            // Set even when every orb and relic was skipped.
            loadout.hasCustomLoadout = true;
            // The starting orbs are replaced only when UseSavedOrbs accepts the found list;
            // otherwise the screen's current orbs stay.
            if (SetupResolver.UseSavedOrbs(orbs))
            {
                loadout.StartingOrbs.Clear();
                loadout.StartingOrbs.AddRange(orbs.Found);
            }
            else if (setup.Orbs.Count > 0)
            {
                Plugin.Log.LogWarning("None of the starting orbs could be found; using the class's own starting orbs.");
            }
            // Relics are always replaced, so an empty Found list starts the run with no starting
            // relics.
            loadout.StartingRelics.Clear();
            loadout.StartingRelics.AddRange(startingRelics.Found);
        }
        // The seed is applied on every path, including an unknown class. A record without a custom
        // seed clears the current seed.
        loadout.seedInputPopup.hasCustomSeed = setup.CustomSeed;
        StaticGameData.currentSeed = setup.CustomSeed ? setup.Seed : string.Empty;
        return null;
    }

    private static Relic? FindRelic(RelicManager? relics, string name)
    {
        // Unknown names and RelicEffect.NONE both resolve to no relic.
        if (relics == null || SetupResolver.EnumValue(name, RelicNames) is not { } value || value == (int)RelicEffect.NONE)
            return null;
        return relics.GetRelicForEffectFromAllData((RelicEffect)value);
    }

    /// <summary>
    /// Maps each enum name to its Convert.ToInt32 value. GetNames returns each name once, so
    /// ToDictionary sees no duplicate keys.
    /// </summary>
    private static IReadOnlyDictionary<string, int> EnumNames(Type enumType)
        => Enum.GetNames(enumType).ToDictionary(name => name, name => Convert.ToInt32(Enum.Parse(enumType, name)));

    /// <summary>
    /// Called from Restart just before each yield break. It puts the reason on screen through Show
    /// and also logs it.
    /// </summary>
    private void Fail(string reason)
    {
        Busy = false;
        Show("Restart stopped: " + reason);
        Plugin.Log.LogWarning($"Restart stopped: {reason}.");
    }

    private void Show(string message)
    {
        _notice = message;
        _noticeUntil = Time.unscaledTime + NoticeSeconds;
    }
}
