/*
 * Keeps one won flag per run. BattleWon sets it, ContinuedToCore or RunLoaded clear it, and Blocks
 * reads it.
 */
namespace PeglinQuickRestart.Core
{
    /// <summary>
    /// Restart decision after a battle: once the run has been won, a restart is blocked unless another
    /// mod handles it.
    /// </summary>
    public sealed class WinGate
    {
        bool _won;

        /// <summary>Whether this run has been won.</summary>
        public bool Won => _won;

        /// <summary>
        /// Record a win: the player is alive and the battle was the final node or the core win was shown.
        /// </summary>
        public void BattleWon(bool playerAlive, bool finalNode, bool coreWinShown)
        {
            // A battle won with the player dead leaves the flag unchanged. A battle that is not a
            // win never clears an earlier win.
            if (playerAlive && (finalNode || coreWinShown)) { _won = true; }
        }

        /// <summary>
        /// Going on to the core ends the blocked state, so restarts work again.
        /// </summary>
        public void ContinuedToCore() => _won = false;

        public void RunLoaded() => _won = false;

        /// <param name="anotherModHandles">Whether another mod handles the restart itself.</param>
        public bool Blocks(bool anotherModHandles) => _won && !anotherModHandles;
    }
}
