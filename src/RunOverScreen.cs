/*
 * Adds a Restart button to the game-over screen and tracks its state. The End Run button is found
 * by the method its click calls, not by its name or label. The Restart button is a stripped copy
 * of End Run, placed to its left and wired to Press, which is also the entry point for the key
 * watcher and the API. Refresh runs every frame: it shows or hides the copy according to the
 * config and the mod blockers, fixes up controller navigation and unlocks the buttons once a
 * restart or a hand-off ends. _leaving locks the Restart button, _restarting waits for the
 * restarter to stop being busy, _handedOffAt times a hand-off to another mod, and _endRunPressed
 * keeps everything locked once End Run has been clicked.
 */
using System.Linq;
using Battle;
using HarmonyLib;
using PeglinUI.ControllerSupport;
using PeglinUI.UIUtils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PeglinQuickRestart
{
    internal sealed class RunOverScreen : MonoBehaviour
    {
        private const string ButtonName = "PeglinQuickRestart_RestartButton";
        private const string EndRunMethod = "FadeInAndLoadRunSummary";

        /// <summary>
        /// The most recently initialised screen; Current returns it only while it is active and
        /// enabled, so a hidden or destroyed screen is never pressed.
        /// </summary>
        private static RunOverScreen _current;

        private Button _endRun;
        private RectTransform _endRunRect;
        private Vector2 _endRunHome;
        /// <summary>
        /// Saved so that hiding the Restart button gives End Run back its original navigation.
        /// </summary>
        private Navigation _endRunNavigation;
        private Button _restart;
        private RectTransform _restartRect;
        /// <summary>
        /// End Run's width with its x scale applied, for example a width of 200 at scale 0.8 gives
        /// 160; used to place the copy.
        /// </summary>
        private float _width;

        private bool _shown;

        private bool _leaving;
        /// <summary>
        /// Negative means no hand-off is pending.
        /// </summary>
        private float _handedOffAt = -1f;
        private bool _restarting;
        private bool _endRunPressed;

        // How long after a hand-off, with no scene loading, the buttons stay locked.
        private const float HandOffGrace = 3f;

        internal bool Leaving => _leaving;

        internal static RunOverScreen Current =>
            _current != null && _current.isActiveAndEnabled ? _current : null;

        // Called when a game over screen is about to appear. Does nothing for a screen it doesn't recognise.
        internal static void AttachTo(GameObject gameOver)
        {
            // The death checks call this from postfixes, possibly many times; inactive objects and
            // objects that already carry this component are skipped, so each screen gets only one
            // copy.
            if (gameOver == null || !gameOver.activeInHierarchy || gameOver.GetComponent<RunOverScreen>() != null) return;

            try
            {
                // Failures are logged and not thrown, since this runs inside a postfix on the
                // game's own death check.
                var endRun = gameOver.GetComponentsInChildren<Button>().FirstOrDefault(IsEndRun);
                if (endRun == null)
                {
                    Plugin.Log.LogWarning("Run-over screen layout not recognised (no End Run button); the Restart button wasn't added.");
                    return;
                }
                gameOver.AddComponent<RunOverScreen>().Init(endRun);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Couldn't add the Restart button to the run-over screen: {e}");
            }
        }

        // Matched by what the button does rather than by its name or label.
        private static bool IsEndRun(Button button)
        {
            for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
            {
                // Only persistent (inspector-set) listeners are visible here; listeners added at
                // runtime don't count.
                if (button.onClick.GetPersistentMethodName(i) == EndRunMethod) return true;
            }
            return false;
        }

        private void Init(Button endRun)
        {
            _endRun = endRun;
            _endRunRect = (RectTransform)endRun.transform;
            _endRunHome = _endRunRect.anchoredPosition;
            _endRunNavigation = endRun.navigation;
            _width = _endRunRect.rect.width * _endRunRect.localScale.x;

            // Marks the screen as leaving for good; _endRunPressed stops the hand-off grace period
            // from unlocking the buttons again.
            _endRun.onClick.AddListener(() =>
            {
                _leaving = true;
                _endRunPressed = true;
            });

            _restart = CopyEndRun(endRun);
            _restartRect = (RectTransform)_restart.transform;

            // Starts hidden with _shown false, so the Refresh below calls Layout(true) when the
            // button is enabled and not blocked.
            _restart.gameObject.SetActive(false);
            _current = this;
            Refresh();
        }

        // A copy of End Run's own button: the game's controller navigation and sprite platform styling pick it up,
        // and it changes along with the game.
        private Button CopyEndRun(Button endRun)
        {
            // Cloning under an inactive holder keeps the copy inactive, so its components don't
            // run Awake or OnEnable before they are stripped below.
            var holder = new GameObject("PeglinQuickRestart_Holder");
            holder.SetActive(false);
            try
            {
                var copy = Object.Instantiate(endRun.gameObject, holder.transform, false);
                copy.name = ButtonName;

                // These helper components and the input mappers are removed at once with
                // DestroyImmediate, so none of them acts on the copy.
                foreach (var component in copy.GetComponentsInChildren<SetObjSelectedOnEnable>(true).Cast<Component>()
                    .Concat(copy.GetComponentsInChildren<EnsureButtonSelectable>(true)))
                {
                    Object.DestroyImmediate(component);
                }
                foreach (var mapper in copy.GetComponentsInChildren<MapButtonToInput>(true))
                {
                    Object.DestroyImmediate(mapper);
                }
                // Localize components are found by type name and removed before the label is set;
                // the list is built first so the loop doesn't destroy items in the collection it
                // is reading.
                foreach (var localize in copy.GetComponentsInChildren<MonoBehaviour>(true)
                    .Where(s => s != null && s.GetType().Name == "Localize").ToList())
                {
                    Object.DestroyImmediate(localize);
                }
                foreach (var text in copy.GetComponentsInChildren<TMP_Text>(true))
                {
                    text.text = "Restart";
                }

                var restartButton = copy.GetComponent<Button>();
                // A new event drops every persistent listener copied from End Run, including its
                // call to FadeInAndLoadRunSummary, so the copy only ever calls Press.
                restartButton.onClick = new Button.ButtonClickedEvent();
                restartButton.onClick.AddListener(() => Press(Core.RestartSources.Button));

                // Moved next to End Run with worldPositionStays false, so it keeps its local
                // layout values and sits just after End Run among the siblings.
                copy.transform.SetParent(endRun.transform.parent, false);
                copy.transform.SetSiblingIndex(endRun.transform.GetSiblingIndex() + 1);
                return restartButton;
            }
            finally
            {
                // Runs on both success and failure; on success the copy has already left the
                // holder, and Destroy takes effect at the end of the frame.
                Object.Destroy(holder);
            }
        }

        private void Update()
        {
            Refresh();
        }

        private void Refresh()
        {
            if (_endRun == null || _restart == null) return;

            // Once the restarter is no longer busy, the restart is over: unlock the buttons.
            if (_restarting)
            {
                // The restart is over once the restarter is idle or gone; End Run, locked in
                // Press, is unlocked here.
                if (RunRestarter.Instance == null || !RunRestarter.Instance.Busy)
                {
                    _restarting = false;
                    _leaving = false;
                    _endRun.interactable = true;
                }
            }

            // While a scene is loading after a hand-off, keep the buttons locked.
            if (_handedOffAt >= 0f && Loading.PeglinSceneLoader.Instance != null && Loading.PeglinSceneLoader.Instance.isLoading)
            {
                // While the scene loader is busy the timestamp keeps moving forward, so the grace
                // period only counts from when loading stops.
                _handedOffAt = Time.unscaledTime;
            }
            // Example: a hand-off at t=10 with no loading and no End Run click unlocks the buttons
            // once t passes 13.
            if (_handedOffAt >= 0f && !_endRunPressed && Time.unscaledTime - _handedOffAt > HandOffGrace)
            {
                // Nothing followed the hand-off: give the buttons back.
                _handedOffAt = -1f;
                _leaving = false;
            }

            var show = Plugin.ShowRestartButton.Value && !QuickRestartApi.Registry.IsBlocked();
            if (show != _shown)
            {
                _shown = show;
                // Layout runs only when visibility changes, so navigation and selection aren't
                // reset every frame.
                Layout(show);
            }

            // Set every frame, so any change to _leaving shows up on the next Update.
            _restart.interactable = !_leaving;
        }

        private void Layout(bool show)
        {
            // If the button about to be hidden holds controller focus, focus moves to End Run so
            // it doesn't stay on an inactive object.
            if (!show && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == _restart.gameObject)
            {
                EventSystem.current.SetSelectedGameObject(_endRun.gameObject);
            }

            _restart.gameObject.SetActive(show);
            if (!show)
            {
                _endRun.navigation = _endRunNavigation;
                return;
            }

            // The copy shares End Run's rect settings, so shifting by 1.15 widths (184 units when
            // the width is 160) leaves a gap of 0.15 widths to End Run's left.
            _restartRect.anchoredPosition = _endRunHome - new Vector2(_width * 1.15f, 0f);
            // Explicit navigation in all four directions makes each button lead to the other.
            _endRun.navigation = PointingAt(_restart);
            _restart.navigation = PointingAt(_endRun);
        }

        private static Navigation PointingAt(Selectable other) => new Navigation
        {
            mode = Navigation.Mode.Explicit,
            selectOnLeft = other,
            selectOnRight = other,
            selectOnUp = other,
            selectOnDown = other,
        };

        internal bool Press(string source)
        {
            // A second press while leaving changes nothing and reports failure.
            if (_leaving || RunRestarter.Instance == null) return false;

            // Locks before the request so that another press in the same frame is turned away by
            // the check above.
            _leaving = true;
            _restart.interactable = false;

            var result = RunRestarter.Instance.Request(_endRun, source);
            switch (result)
            {
                // Another mod's handler took the restart; the grace timer now decides when the
                // buttons come back.
                case RestartResult.Handled:
                    _handedOffAt = Time.unscaledTime;
                    return true;
                case RestartResult.Started:
                    // The restarter is running: End Run stays locked until Refresh sees the
                    // restarter is no longer busy.
                    _endRun.interactable = false;
                    _restarting = true;
                    return true;
                default:
                    // NotStarted: give the buttons back.
                    _leaving = false;
                    _restart.interactable = true;
                    return false;
            }
        }
    }
}
