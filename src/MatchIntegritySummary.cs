/*
 * Integrity telemetry of one local run, attached to the cloud match report as its "integrity"
 * block. It holds the game and wall-clock durations and their ratio, tick and frame counters of
 * suspicious physics, stamina, status, speed, teleport, flight and time-scale readings, event
 * counters (force-win, warp, item spawn, console, revive), the census hash of the run's objects,
 * the exploit kinds and foreign item names seen, the time-scale range, and an overall verdict
 * (Suspicious, Blocking, Reason). Present is false when nothing was collected, and then no block
 * is sent.
 */
namespace PeakCSR
{
    /// <summary>本局完整性摘要 (随战报上报)。</summary>
    public sealed class MatchIntegritySummary
    {
        /// <summary>有采集数据; false 时战报不带 integrity 字段。</summary>
        public bool Present;
        /// <summary>摘要格式版本。</summary>
        public int Version;

        // ---- 时钟 ----
        public long GameElapsedMs;
        public long RealElapsedMs;
        /// <summary>游戏时钟 / 墙钟。</summary>
        public double ClockRatio;

        // ---- 采样计数 ----
        public int SampleCount;
        public int FlaggedTicks;
        public int TotalTicks;
        public int StaminaNoDrainTicks;
        public int StaminaOverMaxTicks;
        public int StatusFrozenTicks;
        public int SpeedModTicks;
        public int SpeedImpossibleTicks;
        public int TeleportTicks;
        public int FlightTicks;
        public int KinematicTicks;
        public int TimeScaleTicks;
        public int ClockMismatchTicks;
        public int GroundedNoGroundTicks;

        // ---- 事件计数 ----
        public int ForceWinEvents;
        public int WarpEvents;
        public int WarpRpcEvents;
        public int ItemSpawnEvents;
        public int ConsoleEvents;
        public int ReviveEvents;

        // ---- 场景普查 ----
        public string CensusHash;
        public int CensusCount;
        public int MissingAnchors;
        public int GuardedCommands;

        // ---- 证据样本 ----
        public string[] ExploitKinds;
        public string[] ForeignItemSamples;

        // ---- 时间缩放 ----
        public float MinTimeScale;
        public float MaxTimeScale;
        public int TimeScaleFrames;
        public int PausedFrames;

        // ---- 结论 ----
        public bool Suspicious;
        public bool Blocking;
        public string Reason;
    }
}
