/*
 * Maps saved text back to game values. EnumValue reads an enum by name or by number. ResolveAll
 * passes each saved name to a lookup from the caller and sorts the results into Found and Skipped.
 * UseSavedOrbs uses that split to decide whether the saved loadout applies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PeglinQuickRestart.Core
{
    /// <summary>
    /// Found keeps resolved items in input order. Skipped keeps the names that failed, with a null
    /// name stored as "".
    /// </summary>
    public sealed class Resolved<T> where T : class
    {
        public List<T> Found { get; } = new List<T>();
        public List<string> Skipped { get; } = new List<string>();
    }

    public static class SetupResolver
    {
        /// <summary>
        /// The value of a saved enum, looked up by name first and then read as a number. Null when
        /// neither works.
        /// </summary>
        public static int? EnumValue(string saved, IReadOnlyDictionary<string, int> namedValues)
        {
            if (string.IsNullOrEmpty(saved)) { return null; }
            if (namedValues.TryGetValue(saved, out var named)) { return named; }
            // A name match wins over a numeric reading. For example, "-1" and "+2" parse, but " 3"
            // with a space, or an unknown name, gives null.
            return int.TryParse(saved, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : null;
        }

        /// <summary>
        /// Resolve each id through the supplied lookup, keeping only what came back. A lookup that throws
        /// counts as not found.
        /// </summary>
        public static Resolved<T> ResolveAll<T>(IEnumerable<string> names, Func<string, T> lookup) where T : class
        {
            var resolved = new Resolved<T>();
            if (names == null) { return resolved; }
            foreach (var name in names)
            {
                T found;
                // Null or empty names never reach the lookup and go straight to Skipped.
                try { found = string.IsNullOrEmpty(name) ? null : lookup(name); }
                catch (Exception) { found = null; }
                if (found != null) { resolved.Found.Add(found); } else { resolved.Skipped.Add(name ?? ""); }
            }
            return resolved;
        }

        /// <summary>
        /// Restore the recorded loadout only when at least one orb came back.
        /// </summary>
        public static bool UseSavedOrbs<T>(Resolved<T> orbs) where T : class => orbs.Found.Count > 0;
    }
}
