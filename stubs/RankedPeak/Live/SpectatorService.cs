// Stand-in for the race add-on's spectator mode (the race add-on the plug-in builds on): a participant
// who joined a race that had already started watches it from the race level. A camera rig follows one
// racer's ghost (Tab moves to the next racer, Backspace lets go for a free view, Escape leaves to the
// main menu), and a hint line names the racer being watched.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RankedPeak.Services;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RankedPeak.Live
{
    public class SpectatorService : MonoBehaviour
    {
        public static SpectatorService Instance { get; private set; }

        /// <summary>Name of the racer being followed.</summary>
        public string FollowName { get; private set; }
        public string FollowSteamId { get; private set; } = "";

        /// <summary>The hint line as last computed (what the overlay shows).</summary>
        public string CurrentHint { get; private set; } = "";

        private bool _attached;
        private Transform _rig;
        private float _pitch = 20f;
        private float _yaw;
        private int _followSlot = -1;
        // The viewer let go of the racer (Backspace) and looks around freely until Tab.
        private bool _freeCamera;

        public bool Attached => _attached;

        /// <summary>Watching: a spectator of the current race standing in its level.</summary>
        public bool Active
        {
            get
            {
                RaceService svc = RaceService.Instance;
                if (svc == null || svc.CurrentRace == null || !svc.IsSpectator) return false;
                return SceneManager.GetActiveScene().name == MapCatalog.GetSceneName(svc.CurrentRace.LevelIndex);
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (!Active)
            {
                if (_rig != null || _attached) StopWatching();
                return;
            }
            EnsureRig();
            if (!_freeCamera && (!_attached || !StillThere(_followSlot))) JumpToSlot(NextSlot(_followSlot));
            if (Input.GetKeyDown(KeyCode.Tab)) { _freeCamera = false; JumpToSlot(NextSlot(_followSlot)); }
            if (Input.GetKeyDown(KeyCode.Backspace)) { _freeCamera = true; _attached = false; }
            if (Input.GetKeyDown(KeyCode.Escape)) { LeaveToMainMenu(); return; }
            DriveCamera();
            CurrentHint = HintText();
        }

        private void EnsureRig()
        {
            if (_rig != null) return;
            GameObject go = new GameObject("SpectatorRig");
            _rig = go.transform;
            Character me = Character.localCharacter;
            if (me != null) _rig.position = me.Center + new Vector3(0f, 4f, -9f);
        }

        /// <summary>Keeps the rig behind the followed racer's ghost.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DriveCamera()
        {
            if (_rig == null || !_attached || _followSlot < 0) return;
            LiveGhostManager ghosts = LiveGhostManager.Instance;
            Vector3? pos = ghosts != null ? ghosts.PositionOf((byte)_followSlot) : null;
            if (!pos.HasValue) return;
            _rig.position = pos.Value + Quaternion.Euler(_pitch, _yaw, 0f) * new Vector3(0f, 4f, -9f);
        }

        /// <summary>Follows the racer in that slot (nothing when the slot holds no racer).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void JumpToSlot(int slot)
        {
            RaceLiveConnection conn = RaceLiveConnection.Instance;
            LiveState st;
            if (conn == null || slot < 0 || slot > 255 || !conn.Peers.TryGetValue((byte)slot, out st) || st == null || st.IsSpectator)
            {
                _attached = false;
                return;
            }
            _followSlot = slot;
            FollowSteamId = st.SteamId ?? "";
            FollowName = st.Name ?? "";
            _attached = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string HintText()
        {
            if (!_attached || string.IsNullOrEmpty(FollowName)) return "Free camera (Tab: follow a racer)";
            return "Watching " + FollowName + " (Tab: next racer, Esc: leave)";
        }

        /// <summary>Lets go of the followed racer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopWatching()
        {
            _attached = false;
            _freeCamera = false;
            _followSlot = -1;
            FollowSteamId = "";
            FollowName = null;
            CurrentHint = "";
            if (_rig != null) Destroy(_rig.gameObject);
            _rig = null;
        }

        /// <summary>Stops watching, leaves the race and goes back to the main menu.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LeaveToMainMenu()
        {
            StopWatching();
            RaceService.Instance?.LeaveRace();
            SceneManager.LoadScene("Title");
        }

        private static bool StillThere(int slot)
        {
            RaceLiveConnection conn = RaceLiveConnection.Instance;
            return conn != null && slot >= 0 && slot <= 255 && conn.Peers.ContainsKey((byte)slot);
        }

        private static int NextSlot(int after)
        {
            RaceLiveConnection conn = RaceLiveConnection.Instance;
            if (conn == null) return -1;
            List<int> racers = new List<int>();
            foreach (KeyValuePair<byte, LiveState> kv in conn.Peers)
                if (kv.Value != null && !kv.Value.IsSpectator) racers.Add(kv.Key);
            if (racers.Count == 0) return -1;
            racers.Sort();
            foreach (int s in racers) if (s > after) return s;
            return racers[0];
        }
    }
}
