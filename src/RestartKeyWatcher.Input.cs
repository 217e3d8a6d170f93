/*
 * The key-reading part of RestartKeyWatcher: a configured shortcut is held when the engine reports
 * its main key and every modifier down.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PeglinQuickRestart
{
    internal partial class RestartKeyWatcher
    {
        private static bool IsHeld(KeyboardShortcut shortcut) =>
            Core.ShortcutHold.IsHeld(shortcut.MainKey, shortcut.Modifiers, Input.GetKey);
    }
}
