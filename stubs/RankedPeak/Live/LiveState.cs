// Stand-in for the race add-on's live peer state (the race add-on the plug-in builds on): the latest
// live frame one other participant sent, as this client last saw it.
using UnityEngine;

namespace RankedPeak.Live
{
    public class LiveState
    {
        public byte Slot;
        public string SteamId = "";
        public string Name = "";
        /// <summary>The peer's race time in its last frame.</summary>
        public long TimeMs;
        /// <summary>Time.realtimeSinceStartup when a new frame of this peer arrived.</summary>
        public float ReceivedAt;
        /// <summary>The peer's frame counter at ReceivedAt.</summary>
        public long FrameSeq;
        public bool IsSpectator;
        /// <summary>Ghost position, when the peer sends one.</summary>
        public Vector3? Position;
        public string Item = "";
        public int Placed;
    }
}
