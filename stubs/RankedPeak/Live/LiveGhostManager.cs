// Stand-in for the race add-on's ghost manager (the race add-on the plug-in builds on): in the race
// level it shows each rival that sends a position as a ghost object with a name tag and the item it
// holds; the held item shows only when the ghost is near the local climber.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RankedPeak.Services;
using UnityEngine;

namespace RankedPeak.Live
{
    public class LiveGhostManager : MonoBehaviour
    {
        /// <summary>Held items of ghosts farther than this (metres) are hidden.</summary>
        public const float ItemShowDistance = 30f;

        /// <summary>One ghost in the level.</summary>
        public class GhostView
        {
            public byte Slot;
            public GameObject Root;
            public GameObject ItemObject;
            public GhostNameTag Tag;
            public string ItemName = "";
        }

        public static LiveGhostManager Instance { get; private set; }

        private readonly Dictionary<byte, GhostView> _ghosts = new Dictionary<byte, GhostView>();

        /// <summary>How many ghosts may be shown: every other runner when the race shows ghosts, else none.</summary>
        public int MaxVisible
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                RaceLiveConnection conn = RaceLiveConnection.Instance;
                RaceService svc = RaceService.Instance;
                if (conn == null || svc == null || svc.CurrentRace == null) return 0;
                if (!conn.GhostsVisible) return 0;
                return Mathf.Max(0, svc.CurrentRace.MaxPlayers - 1);
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>Where the ghost of that slot is (null when it has none).</summary>
        public Vector3? PositionOf(byte slot)
        {
            GhostView v;
            if (_ghosts.TryGetValue(slot, out v) && v.Root != null) return v.Root.transform.position;
            RaceLiveConnection conn = RaceLiveConnection.Instance;
            LiveState st;
            if (conn != null && conn.Peers.TryGetValue(slot, out st) && st != null) return st.Position;
            return null;
        }

        private void LateUpdate()
        {
            RaceService svc = RaceService.Instance;
            bool inRaceLevel = svc != null && svc.CurrentRace != null && Character.localCharacter != null
                && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == MapCatalog.GetSceneName(svc.CurrentRace.LevelIndex);
            if (!inRaceLevel)
            {
                if (_ghosts.Count > 0) Clear();
                return;
            }
            Render();
        }

        /// <summary>Places, creates and removes ghost objects from the peers' latest frames.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render()
        {
            RaceLiveConnection conn = RaceLiveConnection.Instance;
            int max = MaxVisible;
            HashSet<byte> keep = new HashSet<byte>();
            if (conn != null && max > 0)
            {
                List<byte> slots = new List<byte>(conn.Peers.Keys);
                slots.Sort();
                foreach (byte slot in slots)
                {
                    if (keep.Count >= max) break;
                    LiveState st = conn.Peers[slot];
                    if (st == null || st.IsSpectator || !st.Position.HasValue) continue;
                    keep.Add(slot);
                    GhostView v = Ensure(slot, st);
                    v.Root.transform.position = st.Position.Value;
                    UpdateItem(v, st);
                }
            }
            List<byte> drop = new List<byte>();
            foreach (byte slot in _ghosts.Keys) if (!keep.Contains(slot)) drop.Add(slot);
            foreach (byte slot in drop) Remove(slot);
        }

        private GhostView Ensure(byte slot, LiveState st)
        {
            GhostView v;
            if (_ghosts.TryGetValue(slot, out v) && v.Root != null) return v;
            v = new GhostView { Slot = slot, Root = new GameObject("Ghost_" + slot) };
            v.Tag = GhostNameTag.Create(v.Root.transform, st.Name);
            _ghosts[slot] = v;
            return v;
        }

        private static void UpdateItem(GhostView v, LiveState st)
        {
            string item = st.Item ?? "";
            if (item != v.ItemName)
            {
                if (v.ItemObject != null) Destroy(v.ItemObject);
                v.ItemObject = null;
                v.ItemName = item;
                if (item.Length > 0)
                {
                    v.ItemObject = new GameObject("GhostItem_" + item);
                    v.ItemObject.transform.SetParent(v.Root.transform, false);
                }
            }
            if (v.ItemObject == null) return;
            Character me = Character.localCharacter;
            bool near = me != null && Vector3.Distance(me.Center, v.Root.transform.position) <= ItemShowDistance;
            if (v.ItemObject.activeSelf != near) v.ItemObject.SetActive(near);
        }

        private void Remove(byte slot)
        {
            GhostView v;
            if (!_ghosts.TryGetValue(slot, out v)) return;
            if (v.Root != null) Destroy(v.Root);
            _ghosts.Remove(slot);
        }

        private void Clear()
        {
            foreach (GhostView v in _ghosts.Values) if (v.Root != null) Destroy(v.Root);
            _ghosts.Clear();
        }
    }
}
