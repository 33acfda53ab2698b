/*
 * Holds the rating constants. Newtonsoft.Json deserializes them once from an embedded JSON
 * resource, and they are shared through a lazily created Instance that EloEngine and
 * AntiBoostPolicy read into static fields. Each section maps onto a nested class. Fields without
 * JsonProperty bind by their own names, which Newtonsoft matches case-insensitively, so the JSON
 * keys must match those names apart from case.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace PeakCSR
{
    // 共享计分规则：从嵌入资源快照反序列化。
    public sealed class RatingRules
    {
        public EloSection Elo;
        public double[] AscentMultipliers;
        public double TenderfootMultiplier;
        public double BiomeSprintFactor;
        public double BiomeSprintSummitRouteFactor;
        public int PlacementMatches;

        /// <summary>
        /// These attributes map JSON keys whose names differ from the field names. Both floor
        /// sections share the WinFloor shape.
        /// </summary>
        [JsonProperty("kFactors")] public KFactors K;
        [JsonProperty("minWinDelta")] public WinFloor WinFloorSection;
        [JsonProperty("minLoseDelta")] public WinFloor LoseFloorSection;
        [JsonProperty("highEloFloor")] public HighEloFloor HighFloor;
        [JsonProperty("progressCompensation")] public ProgressCompensation Progress;
        [JsonProperty("antiBoost")] public AntiBoostSection AntiBoost;
        [JsonProperty("seedElo")] public SeedEloSection Seed;

        private static RatingRules _instance;
        /// <summary>
        /// The first access loads the resource, and later accesses return the same object, so the
        /// rules stay fixed for the life of the process.
        /// </summary>
        public static RatingRules Instance { get { if (_instance == null) _instance = LoadEmbedded(); return _instance; } }

        private static RatingRules LoadEmbedded()
        {
            // The name must equal the assembly's manifest resource name. If the resource is
            // missing, the throw surfaces on first use of Instance, which includes the static
            // initialisers of classes that read it into a static field.
            using (Stream stream = typeof(RatingRules).Assembly.GetManifestResourceStream("PeakCSR.rating-rules.json"))
            {
                if (stream == null) throw new InvalidOperationException("Embedded resource 'PeakCSR.rating-rules.json' not found");
                using (StreamReader r = new StreamReader(stream))
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<RatingRules>(r.ReadToEnd());
            }
        }

        public sealed class EloSection { public double ScaleDenominator; public int ClampMin; public int ClampMax; }
        public sealed class KFactors { public int Placement; public int Regular; public int HighElo; }
        public sealed class WinFloor { public int FullPeak; public int BiomeSprint; }
        public sealed class HighEloFloor { public int Threshold; public int WinCap; }
        public sealed class ProgressCompensation
        {
            public double SprintScale;
            public double TenderfootScale;
            public FormatRange LeadBonus;
            public double LeadCapDiff;
            public Range CompletionRelief;
            public double CompletionStart;
            public double CompletionSpan;
            public Range GapTerm;
            public CapRange Cap;
            /// <summary>
            /// Each Range holds one value for placement games and one for later games.
            /// </summary>
            public sealed class Range { public double Placement; public double Regular; }
            public sealed class FormatRange { public double FullPeak; public double BiomeSprint; }
            public sealed class CapRange { public int Placement; public int Regular; }
        }
        public sealed class AntiBoostSection
        {
            public int GapThreshold;
            public double GapWeight;
            public int WindowMinutes;
            public int MaxRecentAgainstSameOpponent;
            public double RepeatWeight;
        }
        public sealed class SeedEloSection { public int Min; public int Max; public int VanillaBase; public double VanillaWeight; }
    }
}
