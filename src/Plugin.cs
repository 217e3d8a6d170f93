/*
 * Binds the mod's settings, applies every Harmony patch in the assembly and creates a hidden
 * object that lasts across scene loads to host the RestartKeyWatcher. The other classes read the
 * static config entries and the static log directly. Awake sets them up in an order that matters:
 * the log first, then the config, then the patches, then the watcher. That way everything the
 * watcher reads already exists when its own Awake runs.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PeglinQuickRestart
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "PeglinQuickRestart";
        public const string Name = "PeglinQuickRestart";
        public const string Version = "1.2.0";

        /// <summary>
        /// Assigned first in Awake, because every other class logs through it; the API registry's
        /// warning callback checks it for null, so it also works before then.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Kept static so the watcher and the run-over screen read the current value every frame,
        /// which means config edits apply at once; HoldSeconds also has a SettingChanged handler in
        /// the watcher.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> RestartKey;
        internal static ConfigEntry<KeyboardShortcut> ControllerRestartButton;
        internal static ConfigEntry<float> HoldSeconds;
        internal static ConfigEntry<bool> ShowHoldProgress;
        internal static ConfigEntry<bool> ShowRestartButton;

        private void Awake()
        {
            Log = Logger;

            RestartKey = Config.Bind("General", "RestartKey", new KeyboardShortcut(KeyCode.X),
                "Hold this key to abandon the current run and start a new one with the same class, Cruciball level and loadout." +
                " A run started with a custom seed restarts on that seed; any other run gets a new random seed.");
            ControllerRestartButton = Config.Bind("General", "ControllerRestartButton", new KeyboardShortcut(KeyCode.JoystickButton8),
                "Controller button to hold for a restart. Default JoystickButton8 is clicking the left stick (L3)" +
                " on Xbox-layout controllers, including PlayStation and other pads when Steam Input is on. Set to None to disable.");
            HoldSeconds = Config.Bind("General", "HoldSeconds", 1.5f,
                "How long to hold the restart key, in real seconds (not affected by game speed or pause).");
            ShowHoldProgress = Config.Bind("General", "ShowHoldProgress", true,
                "Show a countdown at the top of the screen while the restart key is held.");
            ShowRestartButton = Config.Bind("General", "ShowRestartButton", true,
                "Show a Restart button next to End Run on the screen after dying. The restart key works on that screen either way.");

            // Applies every [HarmonyPatch] class in this assembly, which means the two death-check
            // postfixes that attach the Restart button.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            // A hidden driver object that survives scene loads, so the restart keeps working in every scene.
            var driver = new GameObject("PeglinQuickRestart");
            // Keeps the driver out of the hierarchy and out of saved scenes; DontDestroyOnLoad
            // below keeps it from being unloaded when scenes change.
            driver.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(driver);
            // The watcher's Awake runs here and reads HoldSeconds at once, so the config must
            // already be bound.
            driver.AddComponent<RestartKeyWatcher>();

            Log.LogInfo($"{Name} {Version} loaded. Hold {RestartKey.Value} or {ControllerRestartButton.Value} for {HoldSeconds.Value}s to restart the run.");
        }
    }
}
