// Stand-in for the race add-on's RaceRules model (the race add-on the plug-in builds on): the custom
// rule switches a race host turned on, by name; an empty set is a vanilla race.
using System.Collections.Generic;

namespace RankedPeak.Models
{
    public class RaceRules
    {
        /// <summary>Names of the custom rules in force (for example "no-items").</summary>
        public List<string> Names = new List<string>();

        public int Count => Names != null ? Names.Count : 0;

        public RaceRules() { }

        public RaceRules(IEnumerable<string> names)
        {
            if (names == null) return;
            foreach (string n in names)
                if (!string.IsNullOrEmpty(n) && !Names.Contains(n)) Names.Add(n);
        }
    }
}
