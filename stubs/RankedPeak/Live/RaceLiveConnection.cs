// Stand-in for the race add-on's live race link (the race add-on the plug-in builds on): while this
// client is in a race room it posts the local live frame to the race server every quarter second and
// gets back the room's snapshot, the chat lines since the last one it saw and the race clock. It keeps
// the other participants' live states by slot and relays chat both ways, its own lines in the order written.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using RankedPeak.Services;
using UnityEngine;

namespace RankedPeak.Live
{
    public class RaceLiveConnection : MonoBehaviour
    {
        public const float PollSeconds = 0.25f;
        /// <summary>The link counts as connected while a poll succeeded within this many seconds.</summary>
        public const float ConnectedWindowSeconds = 3f;

        public static RaceLiveConnection Instance { get; private set; }

        /// <summary>Every chat line that arrives from the race room (own lines come back with Mine set).</summary>
        public static event Action<ChatEntry> ChatEntryReceived;

        private string _code;
        private long _lastSeq;
        private float _lastOkAt = -1f;
        private float _nextPoll;
        private bool _inFlight;
        private int _generation;
        private readonly Dictionary<byte, LiveState> _peers = new Dictionary<byte, LiveState>();
        private readonly Dictionary<byte, string> _peerSteamIds = new Dictionary<byte, string>();
        private readonly Queue<KeyValuePair<string, JObject>> _outgoingChat = new Queue<KeyValuePair<string, JObject>>();
        private bool _sendingChat;

        /// <summary>The link is wanted (this client is in a race room).</summary>
        public bool IsActive => _code != null;

        public bool IsConnected => _code != null && _lastOkAt >= 0f && Time.realtimeSinceStartup - _lastOkAt < ConnectedWindowSeconds;

        /// <summary>This client's slot in the room (-1 when unknown).</summary>
        public int MySlot { get; private set; } = -1;

        public IReadOnlyDictionary<byte, LiveState> Peers => _peers;
        public IReadOnlyDictionary<byte, string> PeerSteamIds => _peerSteamIds;

        /// <summary>Whether rivals' ghosts are shown in this race.</summary>
        public bool GhostsVisible
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                RaceService svc = RaceService.Instance;
                RaceInfo race = svc != null ? svc.CurrentRace : null;
                return race != null && race.GhostsVisible;
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        internal void Begin(string inviteCode)
        {
            _generation++;
            _code = inviteCode;
            _lastSeq = 0;
            _lastOkAt = -1f;
            _nextPoll = 0f;
            _inFlight = false;
            MySlot = -1;
            _peers.Clear();
            _peerSteamIds.Clear();
        }

        internal void End()
        {
            _generation++;
            _code = null;
            _inFlight = false;
            MySlot = -1;
            _peers.Clear();
            _peerSteamIds.Clear();
        }

        /// <summary>Sends a chat line to the race room; false when the link is down.</summary>
        public bool SendChat(string body)
        {
            if (string.IsNullOrEmpty(body) || !IsConnected) return false;
            JObject req = new JObject { ["steamId"] = SteamIdentity.GetSteamId64(), ["body"] = body };
            _outgoingChat.Enqueue(new KeyValuePair<string, JObject>(_code, req));
            if (!_sendingChat) StartCoroutine(SendQueuedChat());
            return true;
        }

        /// <summary>Lines go out one after another in the order they were written, as over one link.</summary>
        private IEnumerator SendQueuedChat()
        {
            _sendingChat = true;
            while (_outgoingChat.Count > 0)
            {
                KeyValuePair<string, JObject> line = _outgoingChat.Dequeue();
                yield return RaceBackend.Post("/api/races/" + line.Key + "/chat", line.Value, null,
                    err => RankedPeakPlugin.Log?.LogWarning("chat line not delivered: " + err));
            }
            _sendingChat = false;
        }

        private void Update()
        {
            if (_code == null || _inFlight || Time.realtimeSinceStartup < _nextPoll) return;
            _nextPoll = Time.realtimeSinceStartup + PollSeconds;
            _inFlight = true;
            StartCoroutine(Poll(_generation, _code));
        }

        private bool SendGhostFields()
        {
            RaceService svc = RaceService.Instance;
            return GhostsVisible && svc != null && !svc.IsSpectator;
        }

        private IEnumerator Poll(int generation, string code)
        {
            LiveFrame frame = LiveFrame.SampleLocal(SendGhostFields());
            JObject body = new JObject
            {
                ["steamId"] = SteamIdentity.GetSteamId64(),
                ["since"] = _lastSeq,
                ["frame"] = JObject.FromObject(frame),
            };
            yield return RaceBackend.Post("/api/races/" + code + "/live", body,
                json => { if (generation == _generation) OnLive(json); },
                err => { if (generation == _generation) OnLiveError(err); });
            if (generation == _generation) _inFlight = false;
        }

        private void OnLive(JObject json)
        {
            _lastOkAt = Time.realtimeSinceStartup;
            string me = SteamIdentity.GetSteamId64();
            RaceInfo race = RaceInfo.FromJson(json["race"]);
            if (race != null) UpdatePeers(race, me);

            if (json["chat"] is JArray lines)
            {
                foreach (JToken t in lines)
                {
                    long seq = (long?)t["seq"] ?? 0L;
                    if (seq <= _lastSeq) continue;
                    _lastSeq = seq;
                    string sid = (string)t["steamId"] ?? "";
                    ChatEntry entry = new ChatEntry
                    {
                        Seq = seq,
                        Body = (string)t["body"] ?? "",
                        SteamId = sid,
                        Name = (string)t["name"] ?? "",
                        Kind = (string)t["kind"] == "system" ? ChatEntryKind.System : ChatEntryKind.Chat,
                        Mine = sid.Length > 0 && sid == me,
                    };
                    ChatLog.Add(entry);
                    try { ChatEntryReceived?.Invoke(entry); }
                    catch (Exception e) { RankedPeakPlugin.Log?.LogError("chat listener failed: " + e); }
                }
            }

            RaceService svc = RaceService.Instance;
            if (svc == null) return;
            if (race != null) svc.ApplySnapshot(race);
            string kicked = (string)json["kicked"];
            if (!string.IsNullOrEmpty(kicked)) svc.OnKicked(kicked);
        }

        private void OnLiveError(string err)
        {
            // The room is gone, or this client no longer belongs to it.
            if (err != null && (err.Contains("HTTP 404") || err.Contains("HTTP 410")))
                RaceService.Instance?.OnRaceClosed(err);
        }

        private void UpdatePeers(RaceInfo race, string me)
        {
            float now = Time.realtimeSinceStartup;
            HashSet<byte> seen = new HashSet<byte>();
            foreach (RaceParticipant p in race.Participants)
            {
                if (p == null || p.Slot < 0 || p.Slot > 255) continue;
                byte slot = (byte)p.Slot;
                if (p.SteamId == me)
                {
                    MySlot = p.Slot;
                    continue;
                }
                if (p.Removed) continue;
                seen.Add(slot);
                LiveState st;
                if (!_peers.TryGetValue(slot, out st))
                {
                    st = new LiveState { Slot = slot, FrameSeq = -1 };
                    _peers[slot] = st;
                }
                if (p.FrameSeq != st.FrameSeq)
                {
                    st.FrameSeq = p.FrameSeq;
                    st.ReceivedAt = now;
                }
                st.SteamId = p.SteamId;
                st.Name = p.PlayerName;
                st.IsSpectator = p.IsSpectator;
                st.TimeMs = p.LiveTimeMs ?? 0L;
                st.Position = p.X.HasValue && p.Y.HasValue && p.Z.HasValue ? new Vector3(p.X.Value, p.Y.Value, p.Z.Value) : (Vector3?)null;
                st.Item = p.Item ?? "";
                if (p.Placed > st.Placed)
                {
                    int before = st.Placed;
                    st.Placed = p.Placed;
                    GhostPlacements.Instance?.PeerPlaced(slot, p.Placed - before);
                }
                _peerSteamIds[slot] = p.SteamId;
            }
            List<byte> gone = new List<byte>();
            foreach (byte slot in _peers.Keys) if (!seen.Contains(slot)) gone.Add(slot);
            foreach (byte slot in gone)
            {
                _peers.Remove(slot);
                _peerSteamIds.Remove(slot);
            }
        }
    }
}
