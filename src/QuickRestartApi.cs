/*
 * Gives other mods a static front for the restart. Handler, blocker and listener registration,
 * each keyed by the caller's guid, go to one shared RestartRegistry. Status queries and restart
 * requests go to RunRestarter.Instance. RequestRestart sends the request through the active death
 * screen when there is one, so that screen's buttons lock the same way they would for a key hold.
 */
using System;
using PeglinQuickRestart.Core;
using UnityEngine;

namespace PeglinQuickRestart
{
    /// <summary>
    /// Public API for other mods.
    /// </summary>
    public static class QuickRestartApi
    {
        /// <summary>
        /// Constant contract number, so callers can check which API they are compiled against.
        /// </summary>
        public static int ApiVersion => 1;

        /// <summary>
        /// The single registry shared with the key watcher and the run-over screen, which both call
        /// IsBlocked on it each frame; its warnings go to the plugin log and are dropped while the
        /// log is still null.
        /// </summary>
        internal static readonly RestartRegistry Registry = new RestartRegistry(
            message => Plugin.Log?.LogWarning(message));

        /// <summary>
        /// Take over the restart. <paramref name="canHandle"/> decides whether this run's restart is handled by
        /// <paramref name="restart"/> or left to the default behaviour.
        /// Unregister with <see cref="RemoveAll"/>.
        /// </summary>
        public static void RegisterRestartHandler(string guid, Func<bool> canHandle, Action restart) =>
            Registry.RegisterHandler(guid, canHandle, restart);

        /// <summary>
        /// Make the restart do nothing while <paramref name="block"/> returns true. Pass null to remove the blocker.
        /// </summary>
        public static void SetRestartBlocker(string guid, Func<bool> block) => Registry.SetBlocker(guid, block);

        /// <summary>
        /// Called with a trigger name ("key", "button" or "api") when a restart is accepted.
        /// Pass null to remove the listener.
        /// </summary>
        public static void SetRestartListener(string guid, Action<string> listener) => Registry.SetListener(guid, listener);

        /// <summary>
        /// True if a restart can be started right now.
        /// </summary>
        public static bool CanRestart => RunRestarter.Instance != null && RunRestarter.Instance.CanRestartNow();

        /// <summary>
        /// True while a restart is in progress.
        /// </summary>
        public static bool IsRestarting => RunRestarter.Instance != null && RunRestarter.Instance.Busy;

        /// <summary>
        /// Start the restart as if the player had held its key. <paramref name="guid"/> identifies the requesting mod
        /// in logs. Returns true if a restart was started (or handed off to the run-over screen).
        /// </summary>
        public static bool RequestRestart(string guid)
        {
            var restarter = RunRestarter.Instance;
            // Returns false without logging when no restarter exists yet or a restart isn't
            // possible in the current place.
            if (restarter == null || !restarter.CanRestartHere()) return false;

            Plugin.Log.LogInfo($"Restart requested by {(string.IsNullOrEmpty(guid) ? "another mod" : guid)}.");
            // If a death screen is active, its Press runs so that its buttons lock and its state
            // is tracked; Press returns false if that screen is already leaving.
            var runOver = RunOverScreen.Current;
            // Both Handled and Started count as success; only NotStarted gives false.
            return runOver != null ? runOver.Press(RestartSources.Api) : restarter.Request(null, RestartSources.Api) != RestartResult.NotStarted;
        }

        /// <summary>
        /// Removes what this guid registered through the calls above.
        /// </summary>
        public static void RemoveAll(string guid) => Registry.RemoveAll(guid);
    }
}
