/*
 * The rules under src/Core that the jobs rest on, each group through its public surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeglinQuickRestart.Core;
using Xunit;

namespace PeglinQuickRestart.Tests
{
    /// <summary>
    /// Each fact drives one Core type through its public members only and checks results, the order
    /// in which delegates are called, and the exact log lines. Nothing here needs the game.
    /// </summary>
    public sealed class CoreTests
    {
        /// <summary>
        /// A shared delegate that always throws with the message "boom", so the logged text can be
        /// compared word for word.
        /// </summary>
        private static readonly Func<int> Throws = () => throw new InvalidOperationException("boom");

        [Fact]
        public void CallbackRegistryKeepsOrderOnReplaceAndReportsEachThrowingEntryOnce()
        {
            var log = new List<string>();
            // The log collects every message the registry reports; the expected strings below show
            // the first argument is the wording those messages use.
            var registry = new CallbackRegistry<Func<int>>("test callback", log.Add);
            registry.Set("a", () => 1);
            registry.Set("b", () => 2);
            // Replacing "a" keeps it ahead of "b" in the snapshot, so entries stay in the order of
            // their first registration.
            registry.Set("a", Throws);
            // An empty GUID is refused and never enters the snapshot; the refusal is the first of
            // the two log lines counted below.
            registry.Set("", () => 3);
            var entries = registry.Snapshot();
            Assert.Equal(new[] { "a", "b" }, entries.Select(e => e.Guid));
            // A throwing entry yields the fallback -1 on each call, but only its first throw is
            // logged. That gives two lines in all: one for the empty GUID, one for the throw.
            Assert.Equal(-1, registry.Call(entries[0], f => f(), -1));
            Assert.Equal(-1, registry.Call(entries[0], f => f(), -1));
            Assert.Equal(2, registry.Call(entries[1], f => f(), -1));
            Assert.Equal(2, log.Count);
            Assert.StartsWith("Ignored a test callback", log[0]);
            Assert.Equal("The test callback from a threw and is being ignored: InvalidOperationException: boom", log[1]);

            // Setting "a" again to a throwing delegate counts as a fresh entry, so its first throw
            // is logged once more, bringing the count to three.
            registry.Set("a", Throws);
            registry.Call(registry.Snapshot()[0], f => f(), -1);
            Assert.Equal(3, log.Count);

            // A null delegate removes an entry just as Remove does, which leaves the registry
            // empty.
            registry.Set("a", null);
            registry.Remove("b");
            Assert.Equal(0, registry.Count);
        }

        [Fact]
        public void RestartRegistryLetsTheFirstBlockerOrHandlerDecide()
        {
            var asked = new List<string>();
            var registry = new RestartRegistry(null);
            registry.SetBlocker("a", () => { asked.Add("a"); return false; });
            registry.SetBlocker("b", () => { asked.Add("b"); return true; });
            registry.SetBlocker("c", () => { asked.Add("c"); return true; });
            // Blockers are asked in registration order and asking stops at the first true: "a"
            // answers false, "b" blocks, and "c" is never called.
            Assert.True(registry.IsBlocked());
            Assert.Equal(new[] { "a", "b" }, asked);

            registry.RegisterHandler("x", () => false, () => asked.Add("x"));
            registry.RegisterHandler("y", () => true, () => asked.Add("y"));
            registry.RegisterHandler("z", () => true, () => asked.Add("z"));
            // TryHandle skips "x", whose check is false, runs only "y", and stops there, so "z"
            // never adds itself.
            Assert.True(registry.TryHandle());
            Assert.Equal("y", asked.Last());

            // A handler whose restart throws has still taken it; a null delegate removes a handler.
            registry.RegisterHandler("y", () => true, () => throw new InvalidOperationException());
            Assert.True(registry.TryHandle());
            // After "y" is removed by its null restart and "z" by RemoveAll, only "x" is left, and
            // its check answers false.
            registry.RegisterHandler("y", () => true, null);
            registry.RemoveAll("z");
            Assert.False(registry.AnyCanHandle());
        }

        [Fact]
        public void RestartRegistryGivesNoAnswerToACallbackAskingBackAndTellsEveryListener()
        {
            var registry = new RestartRegistry(null);
            // Each check asks the registry back from inside a callback, and the nested query
            // answers false. So blocker "a" sees no handler and blocks, while handler "h" sees no
            // block and declines. Neither loops forever.
            registry.SetBlocker("a", () => !registry.AnyCanHandle());
            registry.RegisterHandler("h", () => registry.IsBlocked(), () => { });
            Assert.True(registry.IsBlocked());
            Assert.False(registry.AnyCanHandle());

            var heard = new List<string>();
            // The throwing listener doesn't stop the one after it; "b" still hears the key passed
            // to NotifyRestart.
            registry.SetListener("a", _ => throw new InvalidOperationException());
            registry.SetListener("b", heard.Add);
            registry.NotifyRestart("key");
            Assert.Equal(new[] { "key" }, heard);
        }

        [Fact]
        public void HoldTimerFiresOnceForEachContinuousAllowedHold()
        {
            var timer = new HoldTimer(1f);
            // With a one-second limit, 0.6s is still charging. The release then drops that time,
            // so it takes 0.6 + 0.6 = 1.2s for the second frame to fire.
            Assert.False(timer.Update(true, 0.6f));
            Assert.True(timer.Charging);
            timer.Update(false, 0.1f);
            Assert.False(timer.Update(true, 0.6f));
            Assert.True(timer.Update(true, 0.6f));
            // Holding on after firing never fires again, and Progress stays full at 1 until the
            // key is released.
            Assert.False(timer.Update(true, 5f));
            Assert.False(timer.Charging);
            Assert.Equal(1f, timer.Progress);

            timer.Update(false, 0f);
            timer.Update(true, 0.9f);
            // When the middle argument is false, the hold isn't allowed: the 0.9s built up is
            // dropped to 0 and nothing fires.
            Assert.False(timer.Update(true, false, 0.1f));
            Assert.Equal(0f, timer.Held);
            // A negative frame time leaves Held at 0 rather than taking it below.
            timer.Update(true, -5f);
            Assert.Equal(0f, timer.Held);

            // A negative hold time fires on the first held frame, even with no time elapsed.
            Assert.True(new HoldTimer(-1f).Update(true, 0f));
        }

        [Fact]
        public void RestartRulesRefuseFirstThenLetAHandlerDecideThenAskWinAndSetup()
        {
            // "unasked" throws if called, so each case that passes it must be decided by the first
            // five arguments alone. A false first argument, or a true second or third, refuses.
            // With a true fourth argument, the fifth gives the answer. Only when the fourth and
            // fifth are both false is the last delegate consulted, and its result returned.
            Func<bool> unasked = () => throw new InvalidOperationException("asked");
            Assert.False(RestartRules.CanRestart(false, false, false, true, false, unasked));
            Assert.False(RestartRules.CanRestart(true, true, false, true, false, unasked));
            Assert.False(RestartRules.CanRestart(true, false, true, true, false, unasked));
            Assert.True(RestartRules.CanRestart(true, false, false, true, true, unasked));
            Assert.False(RestartRules.CanRestart(true, false, false, false, true, unasked));
            Assert.False(RestartRules.CanRestart(true, false, false, false, false, () => false));
            Assert.True(RestartRules.CanRestart(true, false, false, false, false, () => true));
        }

        /// <summary>
        /// The seed holds an '=' of its own, so a round trip only succeeds if each line's value is
        /// read whole, past the first '='.
        /// </summary>
        private static readonly RunSetupRecord Full = new RunSetupRecord
        {
            Class = "Mage", CruciballLevel = 7, CustomSeed = true, Seed = "a=b", CustomLoadout = true,
            Orbs = { "FireOrb", "IceOrb" }, Relics = { "OLD_MAP" }, RunSeed = "RUN1",
        };

        [Fact]
        public void RunSetupRecordRoundTripsAndMatchesOnlyItsRun()
        {
            var back = RunSetupRecord.Parse(Full.Serialize());
            Assert.Equal(Full.Serialize(), back.Serialize());
            Assert.True(back.IsForRun("RUN1"));
            Assert.False(back.IsForRun("RUN2"));
            // A default record matches no run, not even the empty seed.
            Assert.False(new RunSetupRecord().IsForRun(""));
            Assert.Null(RunSetupRecord.Parse(""));

            // Because CustomSeed is False, the stored seed comes back empty. Orb names are trimmed
            // and empty ones dropped, and the missing Relics line gives an empty list.
            var plain = RunSetupRecord.Parse("Class=Mage\nCruciballLevel=1\nCustomSeed=False\nSeed=kept\nCustomLoadout=False\nOrbs= a ,,b \nRunSeed=R\n");
            Assert.Equal("", plain.Seed);
            Assert.Equal(new[] { "a", "b" }, plain.Orbs);
            Assert.Empty(plain.Relics);
        }

        /// <summary>
        /// Each case blanks or removes one line of Full's text, and any of these makes Parse return
        /// null. Seed may be empty only when CustomSeed is false, and Full's is true.
        /// </summary>
        [Theory]
        [InlineData("Class=Mage", "")]
        [InlineData("Class=Mage", "Class=")]
        [InlineData("CruciballLevel=7", "CruciballLevel=seven")]
        [InlineData("CustomSeed=True", "CustomSeed=yes")]
        [InlineData("CustomLoadout=True", "")]
        [InlineData("RunSeed=RUN1", "RunSeed=")]
        [InlineData("Seed=a=b", "Seed=")]
        public void RunSetupRecordParseRefusesWhatIsMissingOrUnreadable(string line, string replacement)
        {
            Assert.Null(RunSetupRecord.Parse(Full.Serialize().Replace(line, replacement)));
        }

        [Fact]
        public void SetupResolverReadsNamesBeforeNumbersAndSkipsWhatItCannotFind()
        {
            var names = new Dictionary<string, int> { ["Mage"] = 2, ["5"] = 9 };
            // Names are looked up before numbers are read, so "5" gives 9, not 5. "-1", which is
            // no name, is read as the number -1.
            Assert.Equal(2, SetupResolver.EnumValue("Mage", names));
            Assert.Equal(9, SetupResolver.EnumValue("5", names));
            Assert.Equal(-1, SetupResolver.EnumValue("-1", names));
            // A leading space makes the text unreadable, so the result is null.
            Assert.Null(SetupResolver.EnumValue(" 3", names));
            Assert.Null(SetupResolver.EnumValue("", names));

            // The resolver throws for "bad" and returns null for names longer than one letter.
            // Found keeps the input order as B then A. Skipped lists "gone", the null name as "",
            // and "bad", so a throw counts as a skip.
            var resolved = SetupResolver.ResolveAll(new[] { "b", "gone", null, "bad", "a" },
                name => name == "bad" ? throw new InvalidOperationException() : name.Length == 1 ? name.ToUpper() : null);
            Assert.Equal(new[] { "B", "A" }, resolved.Found);
            Assert.Equal(new[] { "gone", "", "bad" }, resolved.Skipped);
            Assert.True(SetupResolver.UseSavedOrbs(resolved));
            // A null list resolves to nothing found, and then the saved orbs aren't used.
            Assert.False(SetupResolver.UseSavedOrbs(SetupResolver.ResolveAll<string>(null, name => name)));
        }

        [Fact]
        public void ShortcutIsHeldOnlyWithItsMainKeyAndEveryModifierDown()
        {
            var down = new HashSet<int> { 1, 2 };
            var asked = new List<int>();
            bool IsDown(int key)
            {
                asked.Add(key);
                return down.Contains(key);
            }

            // A main key of 0 means no shortcut, so IsHeld answers false without asking. Main key
            // 3, being up, ends the second call before modifier 1 is asked, leaving only 3 in
            // "asked".
            Assert.False(ShortcutHold.IsHeld(0, new[] { 1 }, IsDown));
            Assert.False(ShortcutHold.IsHeld(3, new[] { 1 }, IsDown));
            Assert.Equal(new[] { 3 }, asked);
            // Modifier 0 is left out of the check, so 1 and 2 being down is enough.
            Assert.True(ShortcutHold.IsHeld(1, new[] { 0, 2 }, IsDown));
            Assert.False(ShortcutHold.IsHeld(1, new[] { 3 }, IsDown));
        }

        [Fact]
        public void WinGateHoldsAWinByALivingPlayerUntilTheRunGoesOn()
        {
            var gate = new WinGate();
            // A win counts only when the first argument is true and at least one of the other two
            // is; neither of these calls qualifies.
            gate.BattleWon(false, true, true);
            gate.BattleWon(true, false, false);
            Assert.False(gate.Blocks(false));

            gate.BattleWon(true, false, true);
            // A later call that doesn't qualify leaves the earlier win standing. Passing true to
            // Blocks lifts the block.
            gate.BattleWon(true, false, false);
            Assert.True(gate.Blocks(false));
            Assert.False(gate.Blocks(true));
            gate.ContinuedToCore();
            Assert.False(gate.Won);

            // ContinuedToCore and RunLoaded each clear a win.
            gate.BattleWon(true, true, false);
            Assert.True(gate.Won);
            gate.RunLoaded();
            Assert.False(gate.Won);
        }
    }
}
