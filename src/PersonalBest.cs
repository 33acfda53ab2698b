/*
 * Defines the keys and records for personal-best times. A PbKey pairs a category with an integer
 * sub-key and compares by both, so ascent 2 and sprint biome 2 stay separate entries. PbBreakage
 * describes one change of a best time. PersonalBest holds a key's best time with its run details,
 * plus a finish count and a summed duration used for averages.
 */
namespace PeakCSR
{
    public enum PbCategory
    {
        AllPeak = 0,
        Ascent = 1,
        SprintBiome = 2,
        BiomeSegment = 3,
    }

    /// <summary>
    /// Composite key. For Ascent / SprintBiome / BiomeSegment, SubKey holds the index; for AllPeak it is always 0. Two
    /// distinct categories with the same SubKey must not collide, hence the composite.
    /// </summary>
    public struct PbKey : System.IEquatable<PbKey>
    {
        public PbCategory Category;
        public int SubKey;

        public PbKey(PbCategory category, int subKey)
        {
            Category = category;
            SubKey = subKey;
        }

        public static PbKey AllPeak => new PbKey(PbCategory.AllPeak, 0);
        public static PbKey Ascent(int ascent) => new PbKey(PbCategory.Ascent, ascent);
        public static PbKey SprintBiome(int biome) => new PbKey(PbCategory.SprintBiome, biome);
        public static PbKey BiomeSegment(int biome) => new PbKey(PbCategory.BiomeSegment, biome);

        public bool Equals(PbKey other) => Category == other.Category && SubKey == other.SubKey;
        public override bool Equals(object obj) => obj is PbKey other && Equals(other);
        /// <summary>
        /// Category fills the upper bits and only the low 16 bits of SubKey are used, so sub-keys
        /// differing by 65536 share a hash; Equals still tells them apart.
        /// </summary>
        public override int GetHashCode() => ((int)Category << 16) ^ (SubKey & 0xffff);
        public override string ToString() => ((int)Category) + ":" + SubKey;
    }

    /// <summary>
    /// Change of a personal best at one key: previous and new time plus the biome and ascent it belongs to.
    /// </summary>
    public struct PbBreakage
    {
        public PbKey Key;
        public long OldTimeMs;
        public long NewTimeMs;
        public int BiomeIndex;
        public int Ascent;

        /// <summary>
        /// Both times must be positive, so a first-ever time (old 0) is not an improvement. An old
        /// time of 600000 and a new one of 540000 gives a gain of 60000 ms.
        /// </summary>
        public bool IsImprovement => OldTimeMs > 0 && NewTimeMs > 0 && NewTimeMs < OldTimeMs;

        public long GainMs => IsImprovement ? OldTimeMs - NewTimeMs : 0L;
    }

    /// <summary>
    /// A single personal-best entry:
    ///   Category=AllPeak,      SubKey = 0
    ///   Category=Ascent,       SubKey = ascent level
    ///   Category=SprintBiome,  SubKey = biome index (PcsrBiomes)
    ///   Category=BiomeSegment, SubKey = biome index (PcsrBiomes)
    ///
    /// Alongside the time, the run's level, seed, ascent, format and timestamp are kept.
    /// </summary>
    public sealed class PersonalBest
    {
        public PbKey Key;
        public long TimeMs;
        public int LevelIndex;
        public int Seed;
        public int Ascent;
        public PcsrRuleFormat Format;
        public long AchievedAtMs;

        /// <summary>Completed runs recorded for this key.</summary>
        public int Finishes;

        /// <summary>Sum of durations across <see cref="Finishes"/> runs.</summary>
        public long TotalMs;

        /// <summary>
        /// Integer division truncates: 3 finishes totalling 1000 ms average 333 ms. With no
        /// finishes the result is 0 rather than a division by zero.
        /// </summary>
        public long AverageMs => Finishes > 0 ? TotalMs / Finishes : 0;
        public bool IsValid => TimeMs > 0;
    }
}
