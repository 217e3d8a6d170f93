/*
 * Polls the restart key and controller button every frame and feeds a HoldTimer with real elapsed
 * time, capped per frame. On the frame the timer reports a finished hold, the restart goes to the
 * death screen's Press when that screen is active, or straight to the RunRestarter otherwise.
 * OnGUI then shows a "Restarting" message, the restarter's notice or the hold countdown, in that
 * order of priority.
 */
using UnityEngine;

namespace PeglinQuickRestart
{
    internal partial class RestartKeyWatcher : MonoBehaviour
    {
        // A genuine frame is well under this even while loading a scene; anything longer is a stall, not a hold.
        private const float MaxHoldStep = 0.1f;

        /// <summary>
        /// Replaced as a whole when HoldSeconds changes, so a hold in progress starts over from
        /// zero.
        /// </summary>
        private Core.HoldTimer _hold;
        private RunRestarter _restarter;
        private GUIStyle _style;
        private System.EventHandler _holdSecondsChanged;

        private void Awake()
        {
            _hold = new Core.HoldTimer(Plugin.HoldSeconds.Value);
            // The delegate is stored so that OnDestroy removes the very same instance; otherwise
            // the static config entry would keep calling into a destroyed watcher.
            _holdSecondsChanged = (_, __) => _hold = new Core.HoldTimer(Plugin.HoldSeconds.Value);
            Plugin.HoldSeconds.SettingChanged += _holdSecondsChanged;

            _restarter = new RunRestarter(this);
        }

        private void OnDestroy()
        {
            if (_holdSecondsChanged != null) Plugin.HoldSeconds.SettingChanged -= _holdSecondsChanged;
        }

        private void Update()
        {
            var held = IsHeld(Plugin.RestartKey.Value) || IsHeld(Plugin.ControllerRestartButton.Value);
            // The timer only charges while no restart is running, a restart is possible here and
            // no mod blocks it; the raw held state is passed as well.
            var charging = held && !_restarter.Busy && _restarter.CanRestartHere() && !QuickRestartApi.Registry.IsBlocked();
            // Capping the frame time at MaxHoldStep means a 2-second hitch adds only 0.1s, so with
            // the default 1.5s hold no single stall can complete it.
            if (!_hold.Update(held, charging, Mathf.Min(Time.unscaledDeltaTime, MaxHoldStep))) return;

            // On the game over screen the restart goes through its button, so the screen's state gets updated as well.
            var runOver = RunOverScreen.Current;
            if (runOver != null) runOver.Press(Core.RestartSources.Key);
            else _restarter.Request(null, Core.RestartSources.Key);
        }

        private static bool IsPadButton(KeyCode key) =>
            key >= KeyCode.JoystickButton0 && key <= KeyCode.Joystick8Button19;

        private void OnGUI()
        {
            var text = _restarter.Busy ? "Restarting run..." : _restarter.Notice;
            if (text == null && Plugin.ShowHoldProgress.Value && _hold.Charging)
            {
                // Shows the time left, for example HoldSeconds 1.5 and Held 0.4 give "1.1s"; Max
                // keeps it from going below zero.
                text = $"Hold to restart run: {Mathf.Max(0f, _hold.HoldSeconds - _hold.Held):0.0}s";
            }
            if (text == null) return;

            // OnGUI can run several times a frame, so the style is cached and only rebuilt when
            // the skin's box font changes.
            if (_style == null || _style.font != GUI.skin.box.font)
            {
                _style = new GUIStyle(GUI.skin.box) { fontSize = 30, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            }

            var content = new GUIContent(text);
            var size = _style.CalcSize(content);
            // The box is at least 520x52 and otherwise the text size plus padding, centred
            // horizontally 20 pixels from the top.
            var width = Mathf.Max(520f, size.x + 80f);
            var height = Mathf.Max(52f, size.y + 20f);
            GUI.Box(new Rect((Screen.width - width) / 2f, 20f, width, height), text, _style);
        }
    }
}
