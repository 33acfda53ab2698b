/*
 * Wraps a personal-best ledger in named queries per facet, so callers ask for an ascent, sprint or
 * segment value by index instead of building keys. Every member reads the live ledger on each
 * call, so values follow later changes to it and a snapshot does not freeze data. The
 * best-possible-time members hand the segment lookup to BptCalculator, which therefore works from
 * the per-biome segment bests.
 */
namespace PeakCSR
{
    /// <summary>
    /// Read-only view over a <see cref="PersonalBestLedger"/> exposing pb/average lookups by per-facet key rather than
    /// the underlying dictionary.
    /// </summary>
    public sealed class PersonalBestSnapshot
    {
        /// <summary>
        /// A shared instance over its own private empty ledger. Nothing outside can reach that
        /// ledger, so every time, count and timestamp lookup on it returns 0.
        /// </summary>
        public static readonly PersonalBestSnapshot Empty = new PersonalBestSnapshot(new PersonalBestLedger());

        /// <summary>
        /// Held by reference, not copied, which is why the snapshot reflects updates made to the
        /// ledger after construction.
        /// </summary>
        readonly PersonalBestLedger _ledger;

        public PersonalBestSnapshot(PersonalBestLedger ledger)
        {
            // A null ledger is replaced with an empty one, so the members never need a null check
            // and every lookup reads as 0.
            _ledger = ledger ?? new PersonalBestLedger();
        }

        /// <summary>Number of entries in the underlying ledger.</summary>
        public int Count => _ledger.Count;

        /// <summary>Best (lowest) all-peak total ms, or 0 when none is recorded.</summary>
        public long AllPeakMs => _ledger.TimeOrZero(PbKey.AllPeak);

        /// <summary>Best (lowest) time at the supplied ascent level, or 0 when none is recorded.</summary>
        public long AscentMs(int ascent) => _ledger.TimeOrZero(PbKey.Ascent(ascent));

        /// <summary>Best (lowest) sprint-to-biome time, or 0 when the player has not sprinted to that biome.</summary>
        public long SprintMs(int biome) => _ledger.TimeOrZero(PbKey.SprintBiome(biome));

        /// <summary>Best (lowest) single biome-segment time, or 0 when none is recorded.</summary>
        public long SegmentMs(int biome) => _ledger.TimeOrZero(PbKey.BiomeSegment(biome));

        /// <summary>Average time per recorded all-peak finish, or 0 without a finish.</summary>
        public long AvgAllPeakMs => _ledger.AverageOf(PbKey.AllPeak);
        /// <summary>Average time per recorded ascent finish at the supplied level, or 0 when unfinished.</summary>
        public long AvgAscentMs(int ascent) => _ledger.AverageOf(PbKey.Ascent(ascent));
        /// <summary>Average time per recorded sprint finish to the supplied biome, or 0 when unfinished.</summary>
        public long AvgSprintMs(int biome) => _ledger.AverageOf(PbKey.SprintBiome(biome));
        /// <summary>Average time per recorded biome segment traversal ending at the supplied biome, or 0 when unfinished.</summary>
        public long AvgSegmentMs(int biome) => _ledger.AverageOf(PbKey.BiomeSegment(biome));

        /// <summary>Completed-run count at the raw key, or 0 when unset.</summary>
        public int SampleCount(PbKey key) => _ledger.CountOf(key);

        /// <summary>Completed all-peak run count, or zero.</summary>
        public int AllPeakSamples => _ledger.CountOf(PbKey.AllPeak);
        /// <summary>Completed ascent-N run count, or zero.</summary>
        public int AscentSamples(int ascent) => _ledger.CountOf(PbKey.Ascent(ascent));
        /// <summary>Completed sprint-to-biome count, or zero.</summary>
        public int SprintSamples(int biome) => _ledger.CountOf(PbKey.SprintBiome(biome));
        /// <summary>Completed count for a traversal ending at the supplied biome, or zero.</summary>
        public int SegmentSamples(int biome) => _ledger.CountOf(PbKey.BiomeSegment(biome));

        /// <summary>Timestamp in Unix milliseconds captured when the all-peak PB was recorded; 0 when no such PB exists.</summary>
        public long AllPeakAtMs => _ledger.AchievedAtOrZero(PbKey.AllPeak);

        /// <summary>Timestamp in Unix milliseconds for the ascent-level PB; 0 when not yet achieved.</summary>
        public long AscentAtMs(int ascent) => _ledger.AchievedAtOrZero(PbKey.Ascent(ascent));

        /// <summary>Timestamp in Unix milliseconds for the sprint-to-biome PB; 0 when not yet achieved.</summary>
        public long SprintAtMs(int biome) => _ledger.AchievedAtOrZero(PbKey.SprintBiome(biome));

        /// <summary>Timestamp in Unix milliseconds the player reached the segment ending at <paramref name="biome"/>; 0 when not yet recorded.</summary>
        public long SegmentAtMs(int biome) => _ledger.AchievedAtOrZero(PbKey.BiomeSegment(biome));

        /// <summary>
        /// Best possible time computed by <see cref="BptCalculator"/> from the per-biome segment PBs.
        /// </summary>
        public long BestPossibleMs => BptCalculator.ComputeBestPossible(SegmentMs);

        /// <summary>The layer still missing a recorded time as reported by <see cref="BptCalculator"/>, or a negative value when none is missing.</summary>
        public int MissingBptLayer
        {
            get
            {
                // The returned time is discarded and only the out value naming the missing layer
                // is kept, so each read recomputes the whole best-possible time.
                BptCalculator.ComputeBestPossible(SegmentMs, out var missing);
                return missing;
            }
        }

        /// <summary>Label for the layer that is still missing a recorded time, or "" when none is missing.</summary>
        public string DescribeMissingBptLayer(bool chinese)
        {
            var missing = MissingBptLayer;
            // Reading MissingBptLayer runs the calculation once more. A negative value means no
            // layer is missing and yields the empty string.
            return missing >= 0 ? BptCalculator.DescribeLayer(missing, chinese) : "";
        }

        /// <summary>Player-facing summary of the best-possible-time computation, delegated to <see cref="BptCalculator"/> with the per-biome segment times.</summary>
        public string DescribeBptRoute(bool chinese) => BptCalculator.Describe(SegmentMs, chinese);
    }
}
