/*
 * Holds player counts from the latest queue refresh: overall totals, waiting and active counts per
 * format, and sparse cells per format and ascent. Cells are keyed by CellKey and store only
 * non-zero counts, and OccupiedAscents walks a format's ascent range to find cells with anyone
 * waiting or racing. ResetToSelf replaces the numbers with local figures and marks the data as not
 * from the cloud.
 */
using System.Collections.Generic;

namespace PeakCSR
{
    public class CsrQueueStats
    {
        public int OnlinePlayers;
        public int WaitingPlayers;
        public int ActivePlayers;
        public int StdPlayers;
        public int AscPlayers;
        public int SprPlayers;
        public int StdWaiting;
        public int AscWaiting;
        public int SprWaiting;
        public int StdActive;
        public int AscActive;
        public int SprActive;
        // 各档"自己挑的难度 → 在排/比赛人数"格子, key = CellKey(fmt,ascent)。
        // 没在排/比赛的格子不入表 (这里查不到即 0)。
        private readonly Dictionary<int, int> _cellWaiting = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _cellActive = new Dictionary<int, int>();
        public float UpdatedAt;
        // 云端人数刷新时刻 (UTC 毫秒)。RefreshedClock 由它格式化出显示用的时分秒。
        public long RefreshedAtUtcMs;
        public bool HasData;
        public bool FromCloud;

        // ---------------------------------------------- 细分格子
        public static int CellKey(PcsrRuleFormat format, int ascent)
        {
            // Formats that AscentBounds does not know share rank 0 with the first format. Keys
            // stay distinct per format only while the encoded ascent is below 100; for example,
            // rank 2 gives 200 plus the encoded ascent.
            int rank = AscentBounds.FormatIndex(format);
            if (rank < 0) rank = 0;
            return rank * 100 + RoomMagicCodec.EncodeAscent(ascent);
        }

        public void SetCell(PcsrRuleFormat format, int ascent, int waiting, int active)
        {
            int key = CellKey(format, ascent);
            // A count of zero or less removes the cell, so lookups return 0 and OccupiedAscents
            // skips it.
            if (waiting > 0) _cellWaiting[key] = waiting; else _cellWaiting.Remove(key);
            if (active > 0) _cellActive[key] = active; else _cellActive.Remove(key);
        }
        public int CellWaiting(PcsrRuleFormat format, int ascent)
        {
            int v; return _cellWaiting.TryGetValue(CellKey(format, ascent), out v) ? v : 0;
        }
        public int CellActive(PcsrRuleFormat format, int ascent)
        {
            int v; return _cellActive.TryGetValue(CellKey(format, ascent), out v) ? v : 0;
        }
        public int CellPlayers(PcsrRuleFormat format, int ascent)
        {
            return CellWaiting(format, ascent) + CellActive(format, ascent);
        }
        public void ClearCells()
        {
            _cellWaiting.Clear();
            _cellActive.Clear();
        }

        // 该档有人在排/比赛的 ascent 集合 (升序), 拿去派发自己的队列。
        public List<int> OccupiedAscents(PcsrRuleFormat format)
        {
            List<int> list = new List<int>();
            // Unknown formats get an empty list instead of being clamped to rank 0 as CellKey
            // does.
            if (AscentBounds.FormatIndex(format) < 0) return list;
            int min, max;
            AscentBounds.GetRange(format, out min, out max);
            // Both ends of the range are inclusive.
            for (int ascent = min; ascent <= max; ascent++)
            {
                if (CellPlayers(format, ascent) > 0) list.Add(ascent);
            }
            return list;
        }

        /// <summary>云端人数刷新时刻的本机时分秒 (HH:mm:ss)。</summary>
        public string RefreshedClock
        {
            get { return CloudLadderClient.FormatRefreshClock(RefreshedAtUtcMs); }
        }

        public void ResetToSelf(int online, int waiting, int active)
        {
            OnlinePlayers = online;
            WaitingPlayers = waiting;
            ActivePlayers = active;
            // HasData, UpdatedAt and RefreshedAtUtcMs keep their previous values.
            StdPlayers = AscPlayers = SprPlayers = 0;
            StdWaiting = AscWaiting = SprWaiting = 0;
            StdActive = AscActive = SprActive = 0;
            ClearCells();
            FromCloud = false;
        }
    }
}
