/*
 * The decoded form of one in-room protocol message. PcsrProtocol.TryDecode fills a PcsrPacket
 * value; PcsrPacketKind says which message it was. Fields a message does not carry keep their
 * default values, and each Has flag tells a field that was sent apart from one that was not.
 * PcsrPacket is a value type, so decoding allocates nothing.
 */
namespace PeakCSR
{
    /// <summary>协议包种类。</summary>
    public enum PcsrPacketKind
    {
        /// <summary>A kind this build does not know; decoded with the SYN/ACK layout.</summary>
        Unknown = 0,
        /// <summary>握手发起 (SYN)。</summary>
        Syn,
        /// <summary>
        /// Same value as Syn: the coordinator answers a handshake (a SYN) with an ACK.
        /// </summary>
        Handshake = Syn,
        /// <summary>握手应答 (ACK)。</summary>
        Ack,
        /// <summary>心跳。</summary>
        Ping,
        /// <summary>登顶宣告 (带用时)。</summary>
        Peak,
        /// <summary>阵亡宣告 (带阵亡数)。</summary>
        Died,
        /// <summary>主动退出对局。</summary>
        Leave,
        /// <summary>投降。</summary>
        Forfeit,
        /// <summary>本局作废。</summary>
        Void,
        /// <summary>换图投票请求 (带提议的 seed/level/route)。</summary>
        VoteReq,
        /// <summary>同意换图 (回带提议的 seed/level/route)。</summary>
        VoteYes,
        /// <summary>拒绝换图。</summary>
        VoteNo,
        /// <summary>旧版换图: 新房间号。新流程不再使用。</summary>
        RerollRoom,
        /// <summary>旧版换图: 已就绪。新流程不再使用。</summary>
        RerollReady
    }

    /// <summary>
    /// 解码后的协议包 (值类型)。
    /// </summary>
    public struct PcsrPacket
    {
        public PcsrPacketKind Kind;
        /// <summary>Rule format from a SYN/ACK; StandardAllPeak when the packet carries none.</summary>
        public PcsrRuleFormat Format;

        // ---- 换图投票 / 旧版换房 ----
        public int Seed;
        public int LevelIndex;
        public int Route;
        public string RoomCode;

        // ---- 对局事件 ----
        public bool HasPeakMs;
        public long PeakMs;
        public int Deaths;

        // ---- 握手 (SYN / ACK) ----
        public bool HasElo;
        public int OpponentElo;
        public string PluginVersion;
        public bool HasRatedFlag;
        public bool RatedFlag;
        public bool HasPingCap;
        public bool HasProtocolVersion;
        public int ProtocolVersion;
        public string MinSupported;
        public bool HasModViolations;
        public string ModViolations;
        public bool HasDirtyRulesFlag;
        public bool DirtyRulesFlag;
    }
}
