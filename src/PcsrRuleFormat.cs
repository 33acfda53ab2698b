/*
 * Names the ranked rule formats. The integer value is what travels on the wire (handshake token),
 * in the room's magic AutoEndMs, in the cloud reports and in the local files, so only three values
 * exist: 0 full peak, 1 hardcore ascent, 2 biome sprint. StandardAllPeak, FullPeak, StandardV4 and
 * SingleLeg are four names for format 0 used by different parts of the code.
 */
namespace PeakCSR
{
    /// <summary>
    /// 排位赛制。数值即协议/存档口径: 0 = 全山标准, 1 = 高难天阶, 2 = 单群系冲刺。
    /// </summary>
    public enum PcsrRuleFormat
    {
        /// <summary>全山标准 (从海岸到顶峰的完整速通)。Format 0.</summary>
        StandardAllPeak = 0,
        /// <summary>Same value as StandardAllPeak; the name the rating rules use for format 0.</summary>
        FullPeak = StandardAllPeak,
        /// <summary>Same value as StandardAllPeak; the queue statistics name for format 0.</summary>
        StandardV4 = StandardAllPeak,
        /// <summary>Same value as StandardAllPeak; one complete climb, the name the PB ledger uses.</summary>
        SingleLeg = StandardAllPeak,
        /// <summary>高难天阶 (天阶 1..8)。Format 1.</summary>
        HardcoreAscent4 = 1,
        /// <summary>单群系冲刺 (随机一条群系路线)。Format 2.</summary>
        BiomeSprint = 2
    }
}
