#if DLL_BUILD
using System.Collections.Generic;

namespace PeakCSR
{
    /// <summary>云端公开排队/对局热度快照。</summary>
    public sealed class PresenceSnapshot
    {
        public int Online;
        public int Waiting;
        public int Active;
        public long RefreshedAtMs;
        public bool Empty;
        public readonly List<PresenceFormatRow> Formats = new List<PresenceFormatRow>();
        public readonly List<PresenceCellRow> Cells = new List<PresenceCellRow>();
    }

    public sealed class PresenceFormatRow
    {
        public int Format;
        public int Waiting;
        public int Active;
        public int Players;
    }

    public sealed class PresenceCellRow
    {
        public int Format;
        public int Ascent;
        public int Waiting;
        public int Active;
        public int Players;
    }
}
#endif
