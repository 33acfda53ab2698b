// Stand-in for the race add-on's rival placement markers (the race add-on the plug-in builds on): when
// a rival's live frames report that it placed something in the level, a marker appears where its ghost
// stands.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RankedPeak.Live
{
    public class GhostPlacements : MonoBehaviour
    {
        public static GhostPlacements Instance { get; private set; }

        private readonly List<GameObject> _markers = new List<GameObject>();

        private void Awake()
        {
            Instance = this;
        }

        internal void PeerPlaced(byte slot, int count)
        {
            for (int i = 0; i < count; i++) OnPlaced(slot);
        }

        /// <summary>Shows one placement of the rival in that slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlaced(byte slot)
        {
            LiveGhostManager ghosts = LiveGhostManager.Instance;
            Vector3? at = ghosts != null ? ghosts.PositionOf(slot) : null;
            if (!at.HasValue) return;
            GameObject marker = new GameObject("Placement_" + slot + "_" + _markers.Count);
            marker.transform.position = at.Value;
            _markers.Add(marker);
        }

        private void Update()
        {
            // Markers belong to the level they were placed in.
            _markers.RemoveAll(m => m == null);
        }
    }
}
