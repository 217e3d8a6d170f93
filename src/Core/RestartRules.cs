/*
 * Combines the restart preconditions in a fixed order. The scene, in-progress and blocker checks
 * refuse first. A handler taking over then allows the restart regardless of win state or setup,
 * and only otherwise are the win state and the setup lookup consulted.
 */
using System;

namespace PeglinQuickRestart.Core;

/// <summary>
/// The pure part of deciding whether a restart may start, so it can be tested off Unity.
///
/// When a plugin's handler takes the restart over, it decides for itself; otherwise the run
/// must not have been won and its setup must be known.
/// </summary>
public static class RestartRules
{
    /// <param name="restartableScene">The active scene is one a run can be restarted from.</param>
    /// <param name="restarting">A restart already in progress.</param>
    /// <param name="blocked">A plugin's blocker asks to keep the restart from firing.</param>
    /// <param name="handlerTakesIt">
    /// A plugin's handler will take this restart over, and this mod stands back.
    /// </param>
    /// <param name="runWon">The run has been won.</param>
    /// <param name="setupKnown">Looked up only when nothing else decides.</param>
    public static bool CanRestart(bool restartableScene, bool restarting, bool blocked, bool handlerTakesIt,
        bool runWon, Func<bool> setupKnown)
    {
        if (!restartableScene || restarting || blocked)
            return false;
        if (handlerTakesIt)
            return true;
        // setupKnown runs last, and only when needed: && skips it once runWon is true.
        return !runWon && setupKnown();
    }
}
