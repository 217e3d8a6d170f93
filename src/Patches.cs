/*
 * Postfixes on the battle and non-battle death checks hand each game-over object to
 * RunOverScreen.AttachTo, which skips inactive objects and objects that already have a Restart
 * button, so it can run on every check.
 */
using Battle;
using HarmonyLib;
using Scenarios;

namespace PeglinQuickRestart
{
    [HarmonyPatch(typeof(PlayerHealthController), nameof(PlayerHealthController.CheckForDeathAndUpdateBar))]
    internal static class BattleDeathPatch
    {
        private static void Postfix(PlayerHealthController __instance) => RunOverScreen.AttachTo(__instance.GameOverObj);
    }

    [HarmonyPatch(typeof(NonBattleDeathHandler), nameof(NonBattleDeathHandler.CheckForDeath))]
    internal static class OtherDeathPatch
    {
        private static void Postfix(NonBattleDeathHandler __instance) => RunOverScreen.AttachTo(__instance.gameOverObject);
    }
}
