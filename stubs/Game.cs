/*
 * Stand-in for the game that the plug-in mods, written for this project from what the plug-in calls.
 * Its scene loader builds each screen in code when that scene loads (there are no scene files): the
 * main menu with its character select screen, the run with its two game-over screens, and the run
 * summary. Class, orb and relic names are placeholders, and one class is locked.
 * PeglinSceneLoader.Boot starts the game as its first scene would; the methods the plug-in patches
 * are kept from being inlined.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Battle;
using Cruciball;
using Loading;
using Peglin.ClassSystem;
using PeglinUI;
using PeglinUI.ControllerSupport;
using PeglinUI.LoadoutManager;
using PeglinUI.MainMenu;
using PeglinUI.MainMenu.Cruciball;
using PeglinUI.UIUtils;
using Relics;
using Scenarios;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Loadout = PeglinUI.LoadoutManager.LoadoutManager;
using Summary = PeglinUI.RunSummary.RunSummary;

/// <summary>The run in progress, as the game keeps it between scenes.</summary>
public static class StaticGameData
{
    public static Class chosenClass;
    public static string currentSeed = "";
    public static RunStats CurrentRunStats;
    public static MapNode currentNode;
    public static bool hasReachedBoss;
    /// <summary>The run's starting orbs by name and its starting relics, from the loadout screen.</summary>
    public static List<string> startingOrbs = new List<string>();
    public static List<RelicEffect> startingRelics = new List<RelicEffect>();
}

public class RunStats
{
    public bool isCustomRun;
}

public class MapNode
{
    public bool isFinalNode;
}

public class LoadMapData
{
    public bool NewGame;
    public bool ContinueGame;
}

/// <summary>The one save slot: the run to continue, kept until the run ends.</summary>
public static class SaveManager
{
    public static SavedRun Saved;

    public static void RequestDelete() => Saved = null;
}

public class SavedRun
{
    public string seed;
    public Class chosenClass;
    public bool isCustomRun;
}

public class GameInit : MonoBehaviour
{
    public const string BOSS_STREAK_PREF_STRING = "BossStreak";

    /// <summary>How the next run scene loads: set by the main menu before it loads that scene.</summary>
    internal static LoadMapData Next = new LoadMapData();

    private LoadMapData LoadData;

    private void Awake() => LoadData = Next;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        StaticGameData.currentNode = new MapNode();
        if (!LoadData.NewGame) return;
        StaticGameData.hasReachedBoss = false;
        SaveManager.Saved = new SavedRun
        {
            seed = StaticGameData.currentSeed,
            chosenClass = StaticGameData.chosenClass,
            isCustomRun = StaticGameData.CurrentRunStats.isCustomRun,
        };
    }
}

public class DeckManager : MonoBehaviour
{
    private readonly List<GameObject> _orbPrefabs = new List<GameObject>();

    private void Awake()
    {
        foreach (var name in new[] { "StoneOrb", "FireOrb", "IceOrb", "BombOrb" })
        {
            var orb = PeglinSceneLoader.Child(transform, name);
            orb.SetActive(false);
            _orbPrefabs.Add(orb);
        }
    }

    public GameObject GetOrbPrefabFromName(string name) => _orbPrefabs.FirstOrDefault(orb => orb.name == name);
}

namespace Peglin.ClassSystem
{
    public enum Class { Warrior, Ranger, Mage, Alchemist }
}

namespace Relics
{
    public enum RelicEffect { NONE, LUCKY_COIN, SHARP_ROCK, OLD_MAP }

    public class Relic
    {
        public RelicEffect effect;
    }

    public class RelicManager : MonoBehaviour
    {
        private readonly List<Relic> _allRelics = Enum.GetValues(typeof(RelicEffect)).Cast<RelicEffect>()
            .Where(effect => effect != RelicEffect.NONE).Select(effect => new Relic { effect = effect }).ToList();

        public Relic GetRelicForEffectFromAllData(RelicEffect effect) => _allRelics.FirstOrDefault(relic => relic.effect == effect);
    }
}

namespace Cruciball
{
    /// <summary>The Cruciball level of the next run; it lives on the scene loader, so it lasts across scenes.</summary>
    public class CruciballManager : MonoBehaviour
    {
        public int currentCruciballLevel;

        public void SetRunCruciballLevelAndClass(int level, Class chosenClass) => currentCruciballLevel = level;
    }
}

namespace Loading
{
    public class PeglinSceneLoader : MonoBehaviour
    {
        public enum Scene { MainMenu, Run, RunSummary }

        public static PeglinSceneLoader Instance { get; private set; }

        public bool isLoading;

        /// <summary>Starts the game: the kept loader with the game's lasting parts, then the main menu.</summary>
        public static void Boot()
        {
            var root = new GameObject("PeglinSceneLoader");
            DontDestroyOnLoad(root);
            root.AddComponent<CruciballManager>();
            root.AddComponent<EventSystem>();
            root.AddComponent<PeglinSceneLoader>().LoadScene(Scene.MainMenu, LoadSceneMode.Single, false, 0f);
        }

        internal static GameObject Child(Transform parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child;
        }

        private void Awake() => Instance = this;

        /// <summary>Fades out for fadeSeconds, swaps the scene, then with fadeIn fades in as long; one load at a time.</summary>
        public void LoadScene(Scene scene, LoadSceneMode mode, bool fadeIn, float fadeSeconds)
        {
            if (isLoading) return;
            isLoading = true;
            StartCoroutine(Load(scene, mode, fadeIn, fadeSeconds));
        }

        private IEnumerator Load(Scene scene, LoadSceneMode mode, bool fadeIn, float fadeSeconds)
        {
            var faded = 0f;
            do
            {
                yield return null;
                faded += Time.unscaledDeltaTime;
            } while (faded < fadeSeconds);
            SceneManager.LoadScene(scene.ToString(), mode);
            Build(scene);
            for (faded = 0f; fadeIn && faded < fadeSeconds; faded += Time.unscaledDeltaTime) yield return null;
            isLoading = false;
        }

        private static void Build(Scene scene)
        {
            var root = new GameObject(scene.ToString());
            switch (scene)
            {
                case Scene.MainMenu:
                    root.AddComponent<PlayButton>();
                    break;
                case Scene.Run:
                    root.AddComponent<GameInit>();
                    root.AddComponent<PauseMenu>();
                    root.AddComponent<PostBattleController>();
                    root.AddComponent<BattleController>();
                    root.AddComponent<NonBattleDeathHandler>();
                    break;
                default:
                    root.AddComponent<Summary>();
                    break;
            }
        }
    }
}

namespace PeglinUI
{
    public class PauseMenu : MonoBehaviour
    {
        public static bool Paused;
        public static Action<bool> OnPauseToggled;

        public void AbandonRun()
        {
            if (!StaticGameData.hasReachedBoss) PlayerPrefs.SetInt(GameInit.BOSS_STREAK_PREF_STRING, 0);
            Paused = false;
            OnPauseToggled?.Invoke(false);
            SaveManager.RequestDelete();
            PeglinSceneLoader.Instance.LoadScene(PeglinSceneLoader.Scene.MainMenu, LoadSceneMode.Single, false, 0.5f);
        }
    }
}

namespace PeglinUI.UIUtils
{
    /// <summary>Gives its button the controller focus when the button first shows.</summary>
    public class SetObjSelectedOnEnable : MonoBehaviour
    {
        private void Start()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    /// <summary>A controller helper of the game's buttons; it does nothing here.</summary>
    public class EnsureButtonSelectable : MonoBehaviour
    {
    }
}

namespace PeglinUI.ControllerSupport
{
    /// <summary>A controller helper of the game's buttons; it does nothing here.</summary>
    public class MapButtonToInput : MonoBehaviour
    {
    }
}

namespace PeglinUI.MainMenu.Cruciball
{
    public class CruciballLevelSelector : MonoBehaviour
    {
        public Button playButton;
    }
}

namespace PeglinUI.LoadoutManager
{
    /// <summary>The character select screen: class, Cruciball level, seed and starting loadout.</summary>
    public class LoadoutManager : MonoBehaviour
    {
        public CharacterSelectController characterSelectController;
        public SeedInputPopup seedInputPopup;
        public bool hasCustomLoadout;
        public List<GameObject> StartingOrbs = new List<GameObject>();
        public List<Relic> StartingRelics = new List<Relic>();

        private CruciballManager _cruciballManager;
        private DeckManager _deckManager;
        private RelicManager _relicManager;

        private void Awake()
        {
            _cruciballManager = Resources.FindObjectsOfTypeAll<CruciballManager>().FirstOrDefault();
            _deckManager = gameObject.AddComponent<DeckManager>();
            _relicManager = gameObject.AddComponent<RelicManager>();
            characterSelectController = PeglinSceneLoader.Child(transform, "Classes").AddComponent<CharacterSelectController>();
            seedInputPopup = PeglinSceneLoader.Child(transform, "SeedInput").AddComponent<SeedInputPopup>();
            StartingOrbs.Add(_deckManager.GetOrbPrefabFromName("StoneOrb"));
            StartingOrbs.Add(_deckManager.GetOrbPrefabFromName("StoneOrb"));
        }

        public void SetupDataForNewGame()
        {
            StaticGameData.startingOrbs = StartingOrbs.Select(orb => orb.name).ToList();
            StaticGameData.startingRelics = StartingRelics.Select(relic => relic.effect).ToList();
        }
    }

    public class CharacterSelectController : MonoBehaviour
    {
        public Class currentlySelectedClass;

        private readonly List<SelectableCharacter> _availableCharacters = new List<SelectableCharacter>();
        private bool _classesLoaded;

        /// <summary>The class buttons load on the screen's first frame.</summary>
        private void Start()
        {
            foreach (Class characterClass in Enum.GetValues(typeof(Class)))
            {
                var character = PeglinSceneLoader.Child(transform, characterClass.ToString()).AddComponent<SelectableCharacter>();
                character.characterClass = characterClass;
                character.gameObject.AddComponent<Button>().onClick.AddListener(() => ChangeClass(character));
                _availableCharacters.Add(character);
            }
            currentlySelectedClass = StaticGameData.chosenClass;
            _classesLoaded = true;
        }

        private void ChangeClass(SelectableCharacter character)
        {
            if (!character.IsUnlocked) return;
            currentlySelectedClass = StaticGameData.chosenClass = character.characterClass;
        }
    }

    public class SelectableCharacter : MonoBehaviour
    {
        public Class characterClass;

        public bool IsUnlocked => characterClass != Class.Alchemist;
    }

    public class SeedInputPopup : MonoBehaviour
    {
        /// <summary>Set with the seed typed into StaticGameData.currentSeed.</summary>
        public bool hasCustomSeed;
    }
}

namespace PeglinUI.MainMenu
{
    public class PlayButton : MonoBehaviour
    {
        public Transform _characterSelectGroup;

        private Loadout _loadout;

        /// <summary>Builds the character select screen, closed, with its Play button set up as in the editor.</summary>
        private void Awake()
        {
            var group = PeglinSceneLoader.Child(transform, "CharacterSelect");
            group.SetActive(false);
            _characterSelectGroup = group.transform;
            _loadout = group.AddComponent<Loadout>();
            var selector = PeglinSceneLoader.Child(_characterSelectGroup, "Cruciball").AddComponent<CruciballLevelSelector>();
            selector.playButton = PeglinSceneLoader.Child(selector.transform, "Play").AddComponent<Button>();
            selector.playButton.onClick.AddPersistentListener(_loadout, nameof(Loadout.SetupDataForNewGame));
            selector.playButton.onClick.AddPersistentListener(this, nameof(ConfirmRunConfigAndStartGame));
        }

        public void MovetoCharacterSelect() => _characterSelectGroup.gameObject.SetActive(true);

        /// <summary>A run on the custom seed, else on a new random one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConfirmRunConfigAndStartGame()
        {
            if (!_loadout.seedInputPopup.hasCustomSeed) StaticGameData.currentSeed = Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
            StaticGameData.CurrentRunStats = new RunStats { isCustomRun = _loadout.seedInputPopup.hasCustomSeed || _loadout.hasCustomLoadout };
            LoadRun(new LoadMapData { NewGame = true });
        }

        /// <summary>Continues the saved run, if there is one.</summary>
        public void ContinueRun()
        {
            var saved = SaveManager.Saved;
            if (saved == null) return;
            StaticGameData.currentSeed = saved.seed;
            StaticGameData.chosenClass = saved.chosenClass;
            StaticGameData.CurrentRunStats = new RunStats { isCustomRun = saved.isCustomRun };
            LoadRun(new LoadMapData { ContinueGame = true });
        }

        private static void LoadRun(LoadMapData loadData)
        {
            GameInit.Next = loadData;
            PeglinSceneLoader.Instance.LoadScene(PeglinSceneLoader.Scene.Run, LoadSceneMode.Single, true, 0.5f);
        }
    }
}

namespace PeglinUI.RunSummary
{
    public class RunSummary : MonoBehaviour
    {
        public void LoadMainMenu() =>
            PeglinSceneLoader.Instance.LoadScene(PeglinSceneLoader.Scene.MainMenu, LoadSceneMode.Single, true, 0.5f);
    }
}

namespace Battle
{
    /// <summary>A game-over screen: hidden until the player dies, with its End Run button.</summary>
    public class GameOverScreen : MonoBehaviour
    {
        internal static GameObject Build(Transform parent, string name)
        {
            var screen = PeglinSceneLoader.Child(parent, name);
            screen.SetActive(false);
            var owner = screen.AddComponent<GameOverScreen>();
            var endRun = PeglinSceneLoader.Child(PeglinSceneLoader.Child(screen.transform, "Buttons").transform, "EndRunButton");
            var rect = endRun.AddComponent<RectTransform>();
            rect.anchoredPosition = new Vector2(0f, -300f);
            rect.rect = new Rect(-100f, -30f, 200f, 60f);
            endRun.AddComponent<Button>().onClick.AddPersistentListener(owner, nameof(FadeInAndLoadRunSummary));
            endRun.AddComponent<SetObjSelectedOnEnable>();
            endRun.AddComponent<EnsureButtonSelectable>();
            endRun.AddComponent<MapButtonToInput>();
            PeglinSceneLoader.Child(endRun.transform, "Label").AddComponent<TMP_Text>().text = "End Run";
            return screen;
        }

        /// <summary>The run is over: its save goes, and the run summary loads.</summary>
        public void FadeInAndLoadRunSummary()
        {
            SaveManager.RequestDelete();
            PeglinSceneLoader.Instance.LoadScene(PeglinSceneLoader.Scene.RunSummary, LoadSceneMode.Single, true, 0.5f);
        }
    }

    public class PlayerHealthController : MonoBehaviour
    {
        public GameObject GameOverObj;

        public float CurrentHealth { get; set; } = 100f;

        private void Awake() => GameOverObj = GameOverScreen.Build(transform, "BattleGameOver");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckForDeathAndUpdateBar()
        {
            if (CurrentHealth <= 0f) GameOverObj.SetActive(true);
        }
    }

    public class BattleController : MonoBehaviour
    {
        /// <summary>Shown when the final battle is won.</summary>
        public GameObject coreWinTimeline;

        private PlayerHealthController _playerHealthController;

        private void Awake()
        {
            _playerHealthController = gameObject.AddComponent<PlayerHealthController>();
            coreWinTimeline = PeglinSceneLoader.Child(transform, "CoreWinTimeline");
            coreWinTimeline.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompleteVictory()
        {
            if (!StaticGameData.currentNode.isFinalNode) return;
            StaticGameData.hasReachedBoss = true;
            coreWinTimeline.SetActive(true);
        }
    }

    public class PostBattleController : MonoBehaviour
    {
        /// <summary>After the final battle: on to the core, the next stretch of the map.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GoToCoreButtonPressed() => StaticGameData.currentNode = new MapNode();
    }
}

namespace Scenarios
{
    /// <summary>Death away from battle, on the map or in an event.</summary>
    public class NonBattleDeathHandler : MonoBehaviour
    {
        public GameObject gameOverObject;

        private PlayerHealthController _health;

        private void Awake()
        {
            _health = gameObject.GetComponent<PlayerHealthController>();
            gameOverObject = GameOverScreen.Build(transform, "GameOver");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckForDeath()
        {
            if (_health.CurrentHealth <= 0f) gameOverObject.SetActive(true);
        }
    }
}
