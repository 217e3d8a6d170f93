/*
 * Names the three outcomes a restart attempt can have.
 */
namespace PeglinQuickRestart
{
    /// <summary>
    /// Outcome of a restart attempt.
    /// </summary>
    internal enum RestartResult
    {
        NotStarted,

        Handled,

        Started,
    }
}
