/*
 * Turns the shared rules into rating arithmetic: ascent and format multipliers, minimum win and
 * loss deltas, K-factor, soft-reset seed, progress compensation and the final delta. Callers
 * compute the pieces with the helpers here and pass them to ComputeDelta, which applies the Elo
 * expectation and enforces the floors. All figures come from RatingRules.Instance. Rounding goes
 * through JsRound, so halves round toward positive infinity.
 */
using System;

namespace PeakCSR
{
    public static class EloEngine
    {
        /// <summary>
        /// BiomeSprint routes at or above this number get the summit-route factor.
        /// </summary>
        public const int SummitRouteMin = 4;

        private static readonly RatingRules R = RatingRules.Instance;

        public static int MinSeedElo => R.Seed.Min;
        public static int MaxSeedElo => R.Seed.Max;
        public static int PlacementMatchesCount => R.PlacementMatches;
        public static int EloClampMin => R.Elo.ClampMin;
        public static int EloClampMax => R.Elo.ClampMax;

        private static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        private static float Clamp01(float v) { return v < 0f ? 0f : v > 1f ? 1f : v; }

        public static double GetAscentMultiplier(int ascent)
        {
            // Pins ascent to -1..8. Ascent -1 uses TenderfootMultiplier, and the others index
            // AscentMultipliers. It falls back to 1.0 when the array is missing or too short.
            int a = Clamp(ascent, -1, 8);
            if (a < 0) return R.TenderfootMultiplier;
            double[] mults = R.AscentMultipliers;
            if (mults == null || a >= mults.Length) return 1.0;
            return mults[a];
        }

        public static double GetModeMultiplier(PcsrRuleFormat format, int ascent)
        {
            return GetModeMultiplier(format, ascent, 0);
        }

        public static double GetModeMultiplier(PcsrRuleFormat format, int ascent, int route)
        {
            double ascentMultiplier = GetAscentMultiplier(ascent);
            if (format == PcsrRuleFormat.BiomeSprint)
            {
                double factor = R.BiomeSprintFactor;
                if (route >= SummitRouteMin) factor *= R.BiomeSprintSummitRouteFactor;
                // Rounds the product to two decimals, with halves going away from zero.
                return Math.Round(factor * ascentMultiplier, 2, MidpointRounding.AwayFromZero);
            }
            return ascentMultiplier;
        }

        // 云端 _minWinDelta：平滑下限 = 基础下限 × Ascent，结果至少为 1。
        // BiomeSprint 用 floor；FullPeak 用 round。
        public static int GetMinWinDelta(PcsrRuleFormat format, int ascent, int currentElo)
        {
            double ascentMultiplier = GetAscentMultiplier(ascent);
            double smoothed = (format == PcsrRuleFormat.BiomeSprint ? R.WinFloorSection.BiomeSprint : R.WinFloorSection.FullPeak) * ascentMultiplier;
            int result = format == PcsrRuleFormat.BiomeSprint
                ? (int)Math.Floor(smoothed)
                : (int)Math.Round(smoothed, MidpointRounding.AwayFromZero);

            // At or above the high-rating threshold the win floor cannot exceed WinCap. The result
            // is then raised to at least 1.
            if (currentElo >= R.HighFloor.Threshold) result = Math.Min(result, R.HighFloor.WinCap);
            return Math.Max(1, result);
        }

        // 云端 _minLoseDelta：不乘 Ascent —— 平滑下限不含 Ascent/Anti-boost 系数。
        public static int GetMinLoseDelta(PcsrRuleFormat format)
        {
            int loseFloor = format == PcsrRuleFormat.BiomeSprint ? R.LoseFloorSection.BiomeSprint : R.LoseFloorSection.FullPeak;
            return Math.Max(1, loseFloor);
        }

        /// <summary>Off-peak inactive: never force loss-floor penalty.</summary>
        public static int ScaleMinLoseDelta(int minLoseDelta, double antiBoostWeight)
        {
            // Written as a negated comparison so that a NaN weight also gives 0. For example,
            // floor 6 with weight 0.5 gives 3, and floor 4 with weight 0.1 rounds to 0 and is
            // raised to 1.
            if (!(antiBoostWeight > 0.01)) return 0;
            int scaled = JsRound(minLoseDelta * antiBoostWeight);
            return Math.Max(1, scaled);
        }

        // 与云端 kFactor：前 R.PlacementMatches 场为定级 K；
        // 当前分 ≥ HighFloor.Threshold 后用高分 K，其余用常规 K。
        public static int GetBaseKFactor(int totalGames, int currentElo)
        {
            if (totalGames < R.PlacementMatches) return R.K.Placement;
            return currentElo >= R.HighFloor.Threshold ? R.K.HighElo : R.K.Regular;
        }

        // S = clamp(round(VanillaBase + (V - VanillaBase) × VanillaWeight), Seed.Min, Seed.Max)；V 为原版分数。
        public static int ComputeSoftResetSeedElo(int vanillaElo)
        {
            // For example, with weight 0.5, a vanilla score 200 above VanillaBase seeds 100 above
            // it, and the result is then clamped into Seed.Min..Seed.Max.
            int seed = (int)Math.Round(R.Seed.VanillaBase + (vanillaElo - R.Seed.VanillaBase) * R.Seed.VanillaWeight, MidpointRounding.AwayFromZero);
            if (seed < R.Seed.Min) seed = R.Seed.Min;
            if (seed > R.Seed.Max) seed = R.Seed.Max;
            return seed;
        }

        // 对齐云端 progressModifier：antiBoostWeight 不超过 0.01 时直接为 0；结果乘 antiBoostWeight 后再按局帽钳制。
        public static int ComputeProgressModifier(
            double actualScore,
            float selfProgress01,
            float oppProgress01,
            PcsrRuleFormat format,
            int ascent,
            bool isPlacement,
            double antiBoostWeight)
        {
            // Compensation is never added to a match that anti-boost has neutralised.
            if (antiBoostWeight <= 0.01) return 0;

            float self = Clamp01(selfProgress01);
            float opponent = Clamp01(oppProgress01);
            // The difference is positive when this player climbed further than the opponent.
            float diff = self - opponent;

            RatingRules.ProgressCompensation P = R.Progress;
            double formatScale = format == PcsrRuleFormat.BiomeSprint ? P.SprintScale : 1.0;
            if (ascent < 0) formatScale *= P.TenderfootScale;

            double bonus = 0.0;
            // A winner's bonus grows linearly with the lead and reaches leadMax at leadCapDiff,
            // which defaults to 0.25 if unset. For example, a lead of 0.125 with cap 0.25 gives
            // half of leadMax. Trailing winners get 0.
            if (actualScore > 0.75)
            {
                double leadMax = format == PcsrRuleFormat.BiomeSprint ? P.LeadBonus.BiomeSprint : P.LeadBonus.FullPeak;
                double leadCapDiff = P.LeadCapDiff > 0 ? P.LeadCapDiff : 0.25;
                bonus = Clamp01((float)(Math.Max(0.0, (double)diff) / leadCapDiff)) * leadMax;
            }
            else if (actualScore < 0.25)
            {
                double completionRelief = isPlacement ? P.CompletionRelief.Placement : P.CompletionRelief.Regular;
                double relief = Clamp01((float)((self - P.CompletionStart) / P.CompletionSpan)) * completionRelief;
                double gapTerm = diff * (isPlacement ? P.GapTerm.Placement : P.GapTerm.Regular);
                bonus = (relief + gapTerm) * formatScale;
            }

            // The weight is applied before rounding, and the result is capped symmetrically at
            // plus or minus cap.
            int result = JsRound(bonus * antiBoostWeight);
            int cap = isPlacement ? P.Cap.Placement : P.Cap.Regular;
            return Math.Max(-cap, Math.Min(cap, result));
        }

        public static int ComputeDelta(
            int myElo,
            int opponentElo,
            double actualScore,
            int kFactor,
            double weightFactor,
            double antiBoostWeight,
            int minWinDelta,
            int minLoseDelta,
            int progressBonus,
            out int baseDeltaOut)
        {
            // Standard Elo expectation. Equal ratings give 0.5, and an opponent ScaleDenominator
            // points higher gives 1/11, about 0.09.
            double expectedScore = 1.0 / (1.0 + Math.Pow(10.0, (opponentElo - myElo) / R.Elo.ScaleDenominator));

            // For example, K 32 on a win against an equal opponent gives JsRound(32 × 0.5 ×
            // weightFactor), which is 16 at weight 1.
            int baseDelta = JsRound(kFactor * (actualScore - expectedScore) * weightFactor);
    
            // With an active weight, a win gets at least minWinDelta. A loss that rounded to zero
            // or above, such as a loss against a far stronger player, becomes -1, so a loss never
            // raises the rating.
            if (antiBoostWeight > 0.01) 
            {
                if (actualScore > 0.75) 
                {
                    baseDelta = Math.Max(baseDelta, minWinDelta);
                } 
                else if (actualScore < 0.25 && baseDelta >= 0) 
                {
                    baseDelta = -1; 
                }
            }
            // Reports the delta before the progress bonus is added.
            baseDeltaOut = baseDelta;

            int totalDelta = baseDelta + progressBonus;

            // The floors are applied again after the bonus, because relief can lift a loss toward
            // zero or above. For example, base -2 plus bonus 3 gives +1, which becomes -4 when
            // minLoseDelta is 4. A minLoseDelta of 0 skips the loss floor.
            if (antiBoostWeight > 0.01) 
            {
                if (actualScore > 0.75) 
                {
                    totalDelta = Math.Max(totalDelta, minWinDelta);
                } 
                else if (actualScore < 0.25 && minLoseDelta > 0 && totalDelta > -minLoseDelta)
                {
                    totalDelta = -minLoseDelta;
                }
            }
            return totalDelta;
        }

        /// <summary>
        /// Implements floor(x + 0.5), so 2.5 becomes 3 and -2.5 becomes -2. This differs from
        /// Math.Round's default banker's rounding.
        /// </summary>
        private static int JsRound(double value) { return (int)Math.Floor(value + 0.5); }
    }
}
