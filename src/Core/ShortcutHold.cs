/*
 * Decides whether the restart shortcut is held through a key check the caller supplies, so it
 * works with any struct key type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeglinQuickRestart.Core
{
    /// <summary>
    /// The shortcut-hold decision, independent of the game's Input.
    /// </summary>
    public static class ShortcutHold
    {
        /// <summary>
        /// False when no main key is configured at all. Modifiers left at none are ignored, so an empty
        /// main key must never read as held.
        /// </summary>
        public static bool IsHeld<TKey>(TKey mainKey, IEnumerable<TKey> modifiers, Func<TKey, bool> isKeyHeld)
            where TKey : struct
        {
            if (EqualityComparer<TKey>.Default.Equals(mainKey, default)) { return false; }
            // The main key is checked first, so modifiers are not queried while it is up. With
            // modifiers [default, X], only X must be held, and an empty modifier list always
            // passes.
            return isKeyHeld(mainKey) && modifiers.Where(m => !EqualityComparer<TKey>.Default.Equals(m, default(TKey))).All(isKeyHeld);
        }
    }
}
