/*
 * Keeps one best-time record per composite key and decides when a new run replaces it. Times are
 * gated by category floors (five minutes for all-peak and ascent, one minute for sprint and
 * segment) and a six-hour ceiling. Finish counts and summed durations travel with the best time:
 * UpsertIfBetter adds to them, MergeStat replaces them when the cloud count is larger, Restore
 * loads them unchecked, and MergeFromScanned merges them key by key. Stored entries are the
 * callers' own instances, so later edits to those objects change the ledger.
 */
using System.Collections.Generic;

namespace PeakCSR
{
    /// <summary>
    /// Personal-best ledger. Keys are composite (Category + SubKey) so the four distinct facets don't collide.
    /// </summary>
    public sealed class PersonalBestLedger
    {
        readonly Dictionary<PbKey, PersonalBest> _map = new Dictionary<PbKey, PersonalBest>();

        /// <summary>
        /// Absolute floor for any recorded time; anything under one minute is treated as corrupt.
        /// </summary>
        public const long MinPlausibleMs = 60L * 1000L;

        /// <summary>
        /// A recorded all-peak total below five minutes is rejected as corrupt.
        /// </summary>
        public const long MinAllPeakMs = 5L * 60L * 1000L;

        /// <summary>
        /// An ascent PB below five minutes is rejected, the same floor as <see cref="MinAllPeakMs"/>.
        /// </summary>
        public const long MinAscentPbMs = 5L * 60L * 1000L;

        /// <summary>
        /// A sprint or segment time below this floor is rejected; it equals <see cref="MinPlausibleMs"/>.
        /// </summary>
        public const long MinSprintPbMs = MinPlausibleMs;

        /// <summary>
        /// A recorded time above this ceiling is treated as corrupt. Six hours is far above any
        /// legitimate run.
        /// </summary>
        public const long MaxPlausibleMs = 6L * 60L * 60L * 1000L;

        public int Count => _map.Count;
        /// <summary>
        /// A read-only view of the live dictionary, not a copy. It reflects later changes, and only
        /// this class can add or remove entries.
        /// </summary>
        public IReadOnlyDictionary<PbKey, PersonalBest> All => _map;

        public bool TryGet(PbKey key, out PersonalBest pb) => _map.TryGetValue(key, out pb);

        /// <summary>
        /// A missing key and a null entry both read as 0, which stands for no time recorded.
        /// </summary>
        public long TimeOrZero(PbKey key)
            => _map.TryGetValue(key, out var pb) && pb != null ? pb.TimeMs : 0L;

        public long AchievedAtOrZero(PbKey key)
            => _map.TryGetValue(key, out var pb) && pb != null ? pb.AchievedAtMs : 0L;

        /// <summary>True when the time lies inside [<see cref="MinPlausibleMs"/>, <see cref="MaxPlausibleMs"/>].</summary>
        public static bool IsPlausible(long timeMs) => timeMs >= MinPlausibleMs && timeMs <= MaxPlausibleMs;

        /// <summary>
        /// Per-category floor: an all-peak or ascent PB has a higher minimum than a sprint or segment PB.
        /// </summary>
        public static long MinTimeFor(PbCategory category) => category switch
        {
            PbCategory.AllPeak => MinAllPeakMs,
            PbCategory.Ascent => MinAscentPbMs,
            _ => MinSprintPbMs,
        };

        /// <summary>
        /// Category-aware plausibility check: the time must lie between the category's floor and <see cref="MaxPlausibleMs"/>.</summary>
        /// <param name="key">PB key the candidate targets.</param>
        /// <param name="timeMs">Candidate time in milliseconds.</param>
        /// <returns><c>true</c> when the candidate sits within the category's [min, max] window.</returns>
        public static bool IsRunTimePlausible(PbKey key, long timeMs) =>
            timeMs >= MinTimeFor(key.Category) && timeMs <= MaxPlausibleMs;

        /// <summary>Same check as <see cref="IsRunTimePlausible"/>.</summary>
        public static bool IsPlausible(PbKey key, long timeMs) =>
            timeMs >= MinTimeFor(key.Category) && timeMs <= MaxPlausibleMs;

        /// <summary>
        /// Upsert <paramref name="candidate"/> if it improves the existing PB at its key.
        /// </summary>
        public bool UpsertIfBetter(PersonalBest candidate)
        {
            if (candidate == null || !candidate.IsValid) return false;
            // The floor depends on the key's category: a 4-minute (240000 ms) run is rejected for
            // all-peak or ascent keys but accepted for a sprint or segment key.
            if (!IsPlausible(candidate.Key, candidate.TimeMs)) return false;

            _map.TryGetValue(candidate.Key, out var existing);

            // Finish counts and totals accumulate whether or not the time improves.
            var safeAdd = candidate.Finishes > 0 && candidate.TotalMs > 0;
            // A candidate adds its counts only if both its finishes and its total are positive.
            // Example: an existing 3 finishes totalling 2100000 ms plus a candidate with 1 finish
            // and 540000 ms gives 4 finishes and 2640000 ms.
            var mergedFinishes = (existing?.Finishes ?? 0) + (safeAdd ? candidate.Finishes : 0);
            var mergedTotalMs = (existing?.TotalMs ?? 0L) + (safeAdd ? candidate.TotalMs : 0L);

            // An entry with no time, such as one created by MergeStat, is replaced by the first
            // plausible timed candidate, which takes over the merged counts.
            if (existing == null || existing.TimeMs <= 0 || candidate.TimeMs < existing.TimeMs)
            {
                candidate.Finishes = mergedFinishes;
                candidate.TotalMs = mergedTotalMs;
                // The candidate instance itself becomes the stored entry, which is why its
                // Finishes and TotalMs were just overwritten with the merged totals.
                _map[candidate.Key] = candidate;
                return true;
            }

            // A slower or equal time leaves the best time untouched but still records the run's
            // counts. The false return means only that no new best was set.
            existing.Finishes = mergedFinishes;
            existing.TotalMs = mergedTotalMs;
            return false;
        }

        /// <summary>Completed-run count recorded at <paramref name="key"/>, or 0 when unset.</summary>
        public int CountOf(PbKey key)
            => _map.TryGetValue(key, out var pb) && pb != null ? pb.Finishes : 0;

        /// <summary>Total duration accumulated at <paramref name="key"/>; 0 when unset.</summary>
        public long TotalMsOf(PbKey key)
            => _map.TryGetValue(key, out var pb) && pb != null ? pb.TotalMs : 0L;

        /// <summary>Mean dwell per recorded finish at <paramref name="key"/>; 0 when no finish has been recorded.</summary>
        public long AverageOf(PbKey key)
            => _map.TryGetValue(key, out var pb) && pb != null && pb.Finishes > 0 ? pb.TotalMs / pb.Finishes : 0L;

        /// <summary>
        /// Merge a cloud-reported finish count and total into the entry at
        /// <paramref name="key"/>. Empty values are ignored; a missing entry is
        /// created without a time; an existing entry takes the pair only when
        /// the cloud reports more finishes than are held locally.
        /// </summary>
        /// <returns><c>true</c> only when the entry's finishes and totalMs
        /// were set.</returns>
        public bool MergeStat(PbKey key, int finishes, long totalMs)
        {
            // Zero or negative finishes or totals are ignored.
            if (finishes <= 0 || totalMs <= 0) return false;

            if (!_map.TryGetValue(key, out var existing) || existing == null)
            {
                // A stats-only entry has TimeMs 0, so IsValid stays false until a timed run
                // arrives.
                _map[key] = new PersonalBest { Key = key, TimeMs = 0, Finishes = finishes, TotalMs = totalMs };
                return true;
            }

            // Cloud values replace rather than add. Local 5 finishes against a cloud 7 takes the
            // cloud's 7 and its total; a cloud 4 against local 5 changes nothing.
            if (existing.Finishes >= finishes) return false;
            existing.Finishes = finishes;
            existing.TotalMs = totalMs;
            return true;
        }

        /// <summary>Load a saved entry verbatim — seeded init, not upsert-if-better.</summary>
        public void Restore(PersonalBest pb)
        {
            // There is no plausibility check or comparison. An entry is kept if it has a positive
            // time or at least one finish, and it overwrites whatever sits at its key.
            if (pb == null || (!pb.IsValid && pb.Finishes <= 0)) return;
            _map[pb.Key] = pb;
        }

        /// <summary>
        /// Fold a scanner-produced ledger into this one. Per key, the faster valid time wins together with its run
        /// details, and the higher finish count wins the totals regardless of which side supplies them.
        /// </summary>
        public void MergeFromScanned(PersonalBestLedger scanned)
        {
            if (scanned == null) return;
            foreach (var kv in scanned._map)
            {
                var incoming = kv.Value;
                if (incoming == null) continue;

                if (!_map.TryGetValue(kv.Key, out var existing) || existing == null)
                {
                    // Keys new to this ledger take the scanned instance itself, which is then
                    // shared between both ledgers.
                    _map[kv.Key] = incoming;
                    continue;
                }

                // A valid incoming time wins if the local entry has no valid time or a slower one.
                // The run details are copied with it so they describe the same run.
                if (incoming.IsValid && (!existing.IsValid || incoming.TimeMs < existing.TimeMs))
                {
                    existing.TimeMs = incoming.TimeMs;
                    existing.LevelIndex = incoming.LevelIndex;
                    existing.Seed = incoming.Seed;
                    existing.Ascent = incoming.Ascent;
                    existing.Format = incoming.Format;
                    existing.AchievedAtMs = incoming.AchievedAtMs;
                }
                // Finishes and total are taken as a pair from whichever side has more finishes,
                // independently of which side had the faster time.
                if (incoming.Finishes > existing.Finishes)
                {
                    existing.Finishes = incoming.Finishes;
                    existing.TotalMs = incoming.TotalMs;
                }
            }
        }

        public void Clear() => _map.Clear();
    }
}
