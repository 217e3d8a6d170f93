/*
 * Fixed text tags that mark whether a restart came from a key, a button or the api.
 */
namespace PeglinQuickRestart.Core {
    /// <summary>
    /// Where a restart came from.
    /// </summary>
    public static class RestartSources
    {
        public const string Key = "key";
        public const string Button = "button";
        public const string Api = "api";
    }
}
