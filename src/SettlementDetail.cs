/*
 * The breakdown of one settled match's rating change, built by PlayerProfileBridge and shown in
 * the post-match report: old and new rating and tier, the base Elo delta, the progress
 * compensation, the floor correction, the win floor and the mode multiplier used, the anti-boost
 * weight and note, and whether the match was a placement or a void.
 */
namespace PeakCSR
{
    /// <summary>单局 ELO 结算明细。</summary>
    public sealed class SettlementDetail
    {
        public int OldElo;
        public int NewElo;
        /// <summary>本局实际落地的分数变化 (New - Old)。</summary>
        public int TotalDelta;
        /// <summary>Elo 期望算出的基础变化 (含胜负保底)。</summary>
        public int BaseDelta;
        /// <summary>攀爬进度补偿。</summary>
        public int ProgressBonus;
        /// <summary>保底修正: 实际变化中基础变化与进度补偿解释不了的部分。</summary>
        public int FloorAdjust;
        /// <summary>本局的获胜保底分。</summary>
        public int MinWinDelta;
        /// <summary>赛制/难度倍率。</summary>
        public double ModeMultiplier;
        /// <summary>防刷分权重 (0..1)。</summary>
        public double AntiBoostWeight;
        /// <summary>定级赛。</summary>
        public bool IsPlacement;
        public string OldTierFull;
        public string NewTierFull;
        /// <summary>防刷分提示 (作废局为作废原因)。</summary>
        public string AntiBoostNote;
        /// <summary>作废局: 不改分。</summary>
        public bool Void;
    }
}
