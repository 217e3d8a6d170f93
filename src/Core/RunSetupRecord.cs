/*
 * Holds one run's setup as plain fields and converts it to and from key=value text, one field per
 * line. Serialize writes every field and joins orb and relic names with commas. Parse reads that
 * text back and returns null unless the class, Cruciball level, both flags and the run seed are
 * present and readable. RunSeed ties a record to the run it came from, and IsForRun checks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PeglinQuickRestart.Core
{
    /// <summary>
    /// One replay config: the class, Cruciball level, seed and loadout of a run, with orbs and relics
    /// kept as names.
    /// </summary>
    public sealed class RunSetupRecord
    {
        public string Class = "";
        public int CruciballLevel;
        public bool CustomSeed;
        public string Seed = "";
        public bool CustomLoadout;
        public List<string> Orbs = new List<string>();
        public List<string> Relics = new List<string>();

        // The generated seed of the run the record was captured in.
        public string RunSeed = "";

        /// <summary>Whether this record belongs to the run identified by the given game seed.</summary>
        public bool IsForRun(string currentSeed) => !string.IsNullOrEmpty(RunSeed) && RunSeed == currentSeed;

        public string Serialize()
        {
            var builder = new StringBuilder();
            builder.Append("Class=").Append(Class).Append('\n');
            builder.Append("CruciballLevel=").Append(CruciballLevel).Append('\n');
            // A bool is written as "True" or "False", which bool.TryParse in Parse reads back.
            builder.Append("CustomSeed=").Append(CustomSeed).Append('\n');
            builder.Append("Seed=").Append(Seed).Append('\n');
            builder.Append("CustomLoadout=").Append(CustomLoadout).Append('\n');
            // An empty list writes "Orbs=", and Parse reads that back as an empty list.
            builder.Append("Orbs=").Append(string.Join(",", Orbs)).Append('\n');
            builder.Append("Relics=").Append(string.Join(",", Relics)).Append('\n');
            builder.Append("RunSeed=").Append(RunSeed).Append('\n');
            return builder.ToString();
        }

        /// <summary>Null for anything unreadable or incomplete.</summary>
        public static RunSetupRecord Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            var values = new Dictionary<string, string>();
            foreach (var line in text.Split('\n'))
            {
                var separator = line.IndexOf('=');
                // This skips lines with no '=' and lines that start with '=', such as the empty
                // piece after the final newline.
                if (separator <= 0) continue;
                // Only the first '=' splits the line, so "Seed=a=b" keeps "a=b" as the value. If a
                // key repeats, its last value wins.
                values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }

            if (!values.TryGetValue("Class", out var className) || className.Length == 0) return null;
            if (!values.TryGetValue("CruciballLevel", out var cruciballText) || !int.TryParse(cruciballText, out var cruciball)) return null;
            if (!values.TryGetValue("CustomSeed", out var customSeedText) || !bool.TryParse(customSeedText, out var customSeed)) return null;
            if (!values.TryGetValue("CustomLoadout", out var customLoadoutText) || !bool.TryParse(customLoadoutText, out var customLoadout)) return null;
            if (!values.TryGetValue("RunSeed", out var runSeed) || runSeed.Length == 0) return null;

            // Seed is optional unless CustomSeed is true. When CustomSeed is false, the record
            // stores "" whatever seed was saved.
            values.TryGetValue("Seed", out var seed);
            if (customSeed && string.IsNullOrEmpty(seed)) return null;

            // A missing list reads as empty.
            values.TryGetValue("Orbs", out var orbsText);
            values.TryGetValue("Relics", out var relicsText);

            return new RunSetupRecord
            {
                Class = className,
                CruciballLevel = cruciball,
                CustomSeed = customSeed,
                Seed = customSeed ? seed : "",
                CustomLoadout = customLoadout,
                Orbs = SplitList(orbsText),
                Relics = SplitList(relicsText),
                RunSeed = runSeed,
            };
        }

        private static List<string> SplitList(string value)
        {
            if (string.IsNullOrEmpty(value)) return new List<string>();
            // For example, " a ,,b " becomes [a, b]: empty pieces are dropped and each name is
            // trimmed.
            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).ToList();
        }
    }
}
