// Stand-in for the race add-on's RaceService (the race add-on the plug-in builds on): the race rooms
// on the race server. Creates, joins, leaves, starts and configures rooms over HTTP, keeps the current
// room's snapshot up to date from the live link's polls (raising RaceUpdated), loads the race level when
// the room leaves the lobby, keeps the Photon room of the race in step with the room's runners, and
// reports finished runs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using RankedPeak.Live;
using RankedPeak.Models;
using RankedPeak.Seeds;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RankedPeak.Services
{
    public class RaceService : MonoBehaviour
    {
        /// <summary>Seconds a runner may stay not ready during a countdown or a running race before leaving.</summary>
        public const float ReadyTimeoutSeconds = 60f;

        public static RaceService Instance { get; private set; }

        /// <summary>Raised on every snapshot of the current room; null when the room is gone.</summary>
        public static event Action<RaceInfo> RaceUpdated;

        public RaceInfo CurrentRace { get; private set; }
        /// <summary>The last room this client saw finished (kept after leaving it).</summary>
        public RaceInfo LastFinishedRace { get; private set; }

        public bool InRace => CurrentRace != null;

        public bool IsHost
        {
            get
            {
                RaceInfo r = CurrentRace;
                return r != null && !string.IsNullOrEmpty(r.HostSteamId) && r.HostSteamId == SteamIdentity.GetSteamId64();
            }
        }

        public RaceParticipant Self => CurrentRace != null ? CurrentRace.Find(SteamIdentity.GetSteamId64()) : null;

        public bool IsSpectator
        {
            get
            {
                RaceParticipant me = Self;
                return me != null && me.IsSpectator;
            }
        }

        /// <summary>Countdown left (server clock carried on by local time); 0 once running; null otherwise.</summary>
        public long? MsUntilStart
        {
            get
            {
                RaceInfo r = CurrentRace;
                if (r == null) return null;
                if (r.Status == "countdown" && r.MsUntilStart.HasValue)
                    return Math.Max(0L, r.MsUntilStart.Value - SinceSnapshotMs());
                if (r.Status == "running" || r.Status == "finished") return 0L;
                return null;
            }
        }

        /// <summary>Race time since the start (server clock carried on by local time); null before the start.</summary>
        public long? RaceElapsedMs
        {
            get
            {
                RaceInfo r = CurrentRace;
                if (r == null || !r.ElapsedMs.HasValue) return null;
                if (r.Status == "running") return r.ElapsedMs.Value + SinceSnapshotMs();
                if (r.Status == "finished") return r.ElapsedMs.Value;
                return null;
            }
        }

        private float _snapshotAt;
        private bool _levelRequested;
        private string _photonRoom;
        private float _notReadySince = -1f;
        private float _nextReadyCheck;
        private bool _opInFlight;
        private bool _raiseGone;

        private void Awake()
        {
            Instance = this;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        private long SinceSnapshotMs()
        {
            return (long)((Time.realtimeSinceStartup - _snapshotAt) * 1000f);
        }

        // ───────────── lobby list ─────────────

        public void FetchLobbies(Action<List<RaceLobbyEntry>> onDone, Action<string> onError)
        {
            StartCoroutine(RaceBackend.Get("/api/races?version=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(MapCatalog.GameVersion ?? ""),
                json =>
                {
                    List<RaceLobbyEntry> list = new List<RaceLobbyEntry>();
                    if (json["races"] is JArray arr)
                        foreach (JToken t in arr)
                        {
                            RaceLobbyEntry e = t.ToObject<RaceLobbyEntry>();
                            if (e != null) list.Add(e);
                        }
                    onDone?.Invoke(list);
                },
                onError));
        }

        // ───────────── room operations ─────────────

        /// <summary>Creates a room hosted by this client and enters it; the local ban list travels with it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateRace(int seed, int levelIndex, int ascent, int route, bool isPublic, bool autoStart,
            int maxPlayers, bool reviveDead, bool secretSeed, int autoEndMs, bool ghostsVisible, bool voiceChat,
            RaceRules customRules, Action<RaceInfo> onCreated, Action<string> onError)
        {
            if (InRace) { RaceBackend.SafeInvoke(onError, "already in a race"); return; }
            if (!MapCatalog.IsValidLevel(levelIndex)) { RaceBackend.SafeInvoke(onError, "unknown level " + levelIndex); return; }
            List<string> bans = new List<string>();
            foreach (RaceBanStore.Entry e in RaceBanStore.Load())
                if (e != null && !string.IsNullOrEmpty(e.SteamId)) bans.Add(e.SteamId);
            JObject body = ConfigBody(seed, levelIndex, ascent, route, isPublic, autoStart, maxPlayers, reviveDead,
                secretSeed, autoEndMs, ghostsVisible, voiceChat, customRules);
            body["steamId"] = SteamIdentity.GetSteamId64();
            body["name"] = PlayerNameSanitizer.Current("Player");
            body["gameVersion"] = MapCatalog.GameVersion;
            body["mapSetHash"] = MapCatalog.CatalogHash;
            body["bans"] = new JArray(bans.ToArray());
            RunRoomOp("/api/races", body, onCreated, onError, "created");
        }

        /// <summary>Joins a room by invite code (as a spectator when its race has already started).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void JoinRace(string inviteCode, Action<RaceInfo> onJoined, Action<string> onError)
        {
            string code = (inviteCode ?? "").Trim().ToUpperInvariant();
            if (code.Length == 0) { RaceBackend.SafeInvoke(onError, "no invite code"); return; }
            if (InRace)
            {
                if (CurrentRace.InviteCode == code) { onJoined?.Invoke(CurrentRace); return; }
                RaceBackend.SafeInvoke(onError, "already in a race");
                return;
            }
            JObject body = new JObject
            {
                ["steamId"] = SteamIdentity.GetSteamId64(),
                ["name"] = PlayerNameSanitizer.Current("Player"),
                ["gameVersion"] = MapCatalog.GameVersion,
                ["mapSetHash"] = MapCatalog.CatalogHash,
            };
            RunRoomOp("/api/races/" + code + "/join", body, onJoined, onError, "joined");
        }

        private void RunRoomOp(string path, JObject body, Action<RaceInfo> onOk, Action<string> onError, string what)
        {
            if (_opInFlight) { RaceBackend.SafeInvoke(onError, "another room operation is in progress"); return; }
            _opInFlight = true;
            StartCoroutine(RaceBackend.Post(path, body,
                json =>
                {
                    _opInFlight = false;
                    RaceInfo race = RaceInfo.FromJson(json["race"]);
                    if (race == null) { RaceBackend.SafeInvoke(onError, "race server sent no room"); return; }
                    if (InRace)
                    {
                        // Entered another room meanwhile: give this one back.
                        PostLeave(race.InviteCode);
                        RaceBackend.SafeInvoke(onError, "already in a race");
                        return;
                    }
                    EnterRace(race);
                    RankedPeakPlugin.Log?.LogInfo(what + " race " + race.InviteCode + " (" + race.Status + ", " + race.Participants.Count + " in room)");
                    onOk?.Invoke(race);
                    RaiseUpdated(race);
                },
                err => { _opInFlight = false; RaceBackend.SafeInvoke(onError, err); }));
        }

        private void EnterRace(RaceInfo race)
        {
            CurrentRace = race;
            _snapshotAt = Time.realtimeSinceStartup;
            _levelRequested = false;
            _notReadySince = -1f;
            ChatLog.Clear();
            RaceLiveConnection.Instance?.Begin(race.InviteCode);
            SyncPhotonRoom(race);
            if (race.Status != "lobby") RequestLevel(race);
        }

        public void LeaveRace()
        {
            RaceInfo r = CurrentRace;
            if (r == null) return;
            PostLeave(r.InviteCode);
            ExitRace("left");
        }

        private void PostLeave(string code)
        {
            StartCoroutine(RaceBackend.Post("/api/races/" + code + "/leave",
                new JObject { ["steamId"] = SteamIdentity.GetSteamId64() }, null,
                err => RankedPeakPlugin.Log?.LogWarning("leave " + code + " not confirmed: " + err)));
        }

        /// <summary>Host only: starts the race (the server runs loading, then the countdown).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartRace(Action<string> onError)
        {
            RaceInfo r = CurrentRace;
            if (r == null) { RaceBackend.SafeInvoke(onError, "not in a race"); return; }
            if (!IsHost) { RaceBackend.SafeInvoke(onError, "only the host can start the race"); return; }
            PostSimple("start", new JObject(), onError);
        }

        /// <summary>Gives up the running race: this runner is out (dnf) but stays in the room.</summary>
        public void Forfeit()
        {
            if (CurrentRace == null) return;
            RankedPeak.Timer.RaceTimer.Instance?.AbortRun();
            PostSimple("forfeit", new JObject(), err => RankedPeakPlugin.Log?.LogWarning("forfeit not confirmed: " + err));
        }

        /// <summary>Host only: lists the room publicly or hides it; onDone gets null on success.</summary>
        public void SetPublic(bool isPublic, Action<string> onDone)
        {
            if (CurrentRace == null) { RaceBackend.SafeInvoke(onDone, "not in a race"); return; }
            PostSimple("public", new JObject { ["isPublic"] = isPublic }, onDone, onDone);
        }

        /// <summary>Host only: removes a participant (and bans them from this host's rooms when ban is set).</summary>
        public void RemoveParticipant(string steamId, string name, bool ban, Action<string> onDone)
        {
            if (CurrentRace == null) { RaceBackend.SafeInvoke(onDone, "not in a race"); return; }
            if (ban) RaceBanStore.Add(steamId, name);
            PostSimple("kick", new JObject { ["target"] = steamId ?? "", ["ban"] = ban }, onDone, onDone);
            if (ban) PushBans();
        }

        /// <summary>Host only: sends the local ban list to the current room.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushBans()
        {
            if (CurrentRace == null || !IsHost) return;
            JArray bans = new JArray();
            foreach (RaceBanStore.Entry e in RaceBanStore.Load())
                if (e != null && !string.IsNullOrEmpty(e.SteamId)) bans.Add(e.SteamId);
            PostSimple("bans", new JObject { ["bans"] = bans }, err => RankedPeakPlugin.Log?.LogWarning("ban push failed: " + err));
        }

        /// <summary>
        /// Host only, in the lobby: changes the room's settings (same order as CreateRace); onDone gets
        /// null once the server took them, or the reason they were refused.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateRaceConfig(int seed, int levelIndex, int ascent, int route, bool isPublic, bool autoStart,
            int maxPlayers, bool reviveDead, bool secretSeed, int autoEndMs, bool ghostsVisible, bool voiceChat,
            RaceRules customRules, Action<string> onDone)
        {
            if (CurrentRace == null) { RaceBackend.SafeInvoke(onDone, "not in a race"); return; }
            if (!IsHost) { RaceBackend.SafeInvoke(onDone, "only the host can change the room"); return; }
            if (!MapCatalog.IsValidLevel(levelIndex)) { RaceBackend.SafeInvoke(onDone, "unknown level " + levelIndex); return; }
            PostSimple("config", ConfigBody(seed, levelIndex, ascent, route, isPublic, autoStart, maxPlayers, reviveDead,
                secretSeed, autoEndMs, ghostsVisible, voiceChat, customRules), onDone, onDone);
        }

        private static JObject ConfigBody(int seed, int levelIndex, int ascent, int route, bool isPublic, bool autoStart,
            int maxPlayers, bool reviveDead, bool secretSeed, int autoEndMs, bool ghostsVisible, bool voiceChat, RaceRules customRules)
        {
            return new JObject
            {
                ["seed"] = seed, ["level"] = levelIndex, ["ascent"] = ascent, ["route"] = route,
                ["isPublic"] = isPublic, ["autoStart"] = autoStart, ["maxPlayers"] = maxPlayers,
                ["reviveDead"] = reviveDead, ["secretSeed"] = secretSeed, ["autoEndMs"] = autoEndMs,
                ["ghostsVisible"] = ghostsVisible, ["voiceChat"] = voiceChat,
                ["customRules"] = new JArray(customRules != null ? customRules.Names.ToArray() : new string[0]),
            };
        }

        /// <summary>POSTs to the current room; onError gets failures, onOk (if given) null on success.</summary>
        private void PostSimple(string action, JObject body, Action<string> onError, Action<string> onOk = null)
        {
            string code = CurrentRace.InviteCode;
            body["steamId"] = SteamIdentity.GetSteamId64();
            StartCoroutine(RaceBackend.Post("/api/races/" + code + "/" + action, body,
                json =>
                {
                    RaceInfo race = RaceInfo.FromJson(json["race"]);
                    if (race != null) ApplySnapshot(race);
                    if (onOk != null) onOk(null);
                },
                err => RaceBackend.SafeInvoke(onError, err)));
        }

        // ───────────── snapshots ─────────────

        /// <summary>Takes a snapshot of the current room (from the live link or an operation's reply).</summary>
        internal void ApplySnapshot(RaceInfo race)
        {
            RaceInfo cur = CurrentRace;
            if (race == null || cur == null || race.InviteCode != cur.InviteCode) return;
            CurrentRace = race;
            _snapshotAt = Time.realtimeSinceStartup;
            if (race.Status == "finished") LastFinishedRace = race;
            if (race.Status != "lobby") RequestLevel(race);
            SyncPhotonRoom(race);
            RaiseUpdated(race);
        }

        /// <summary>The room went away on the server (closed, or this client no longer belongs to it).</summary>
        internal void OnRaceClosed(string why)
        {
            if (CurrentRace == null) return;
            RankedPeakPlugin.Log?.LogWarning("race " + CurrentRace.InviteCode + " closed: " + why);
            ChatLog.AddSystem("The race room was closed.");
            ExitRace(why);
        }

        private void ExitRace(string why)
        {
            RaceInfo old = CurrentRace;
            if (old == null) return;
            if (old.Status == "finished") LastFinishedRace = old;
            CurrentRace = null;
            _levelRequested = false;
            _notReadySince = -1f;
            RaceLiveConnection.Instance?.End();
            SyncPhotonRoom(null);
            RankedPeakPlugin.Log?.LogInfo("out of race " + old.InviteCode + " (" + why + ")");
            // Listeners hear of it on the next frame, as for any reply from the server, so a caller that
            // leaves is never re-entered from inside LeaveRace.
            _raiseGone = true;
        }

        private static void RaiseUpdated(RaceInfo race)
        {
            try { RaceUpdated?.Invoke(race); }
            catch (Exception e) { RankedPeakPlugin.Log?.LogError("RaceUpdated listener failed: " + e); }
        }

        private void RequestLevel(RaceInfo race)
        {
            if (_levelRequested) return;
            _levelRequested = true;
            LoadRaceLevel(race);
        }

        /// <summary>Loads the race's level scene with its seed and route forced on the game.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadRaceLevel(RaceInfo race)
        {
            if (race == null) return;
            SeedService.Instance?.SetRaceSeed(race.Seed);
            RankedGameLauncher.Launch(race.LevelIndex, race.Seed, race.Route);
        }

        /// <summary>The race server removed this client; kind is "kick" or "ban".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnKicked(string kind)
        {
            if (CurrentRace == null) return;
            ChatLog.AddSystem(kind == "ban" ? "You were banned from this race." : "You were removed from this race.");
            ExitRace("kicked (" + kind + ")");
        }

        /// <summary>Leaves the room once the player is back in the main menu after a race.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LeaveWhenBackInMenu()
        {
            RankedGameLauncher.ClearForcedLevel();
            if (InRace) LeaveRace();
        }

        /// <summary>Why this runner is not ready for the race (null when ready).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string NotReadyReason()
        {
            RaceInfo r = CurrentRace;
            if (r == null || IsSpectator) return null;
            RaceParticipant me = Self;
            if (me == null || me.Removed || me.State == "finished" || me.State == "dnf") return null;
            if (SceneManager.GetActiveScene().name != MapCatalog.GetSceneName(r.LevelIndex)) return "race level not loaded";
            if (Character.localCharacter == null) return "no climber in the level";
            return null;
        }

        /// <summary>Uploads and (in a race) reports a finished run (the timer has stored it already).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReportFinish(RunRecord record)
        {
            if (record == null) return;
            RunUploadService.Instance?.Upload(record);
            RaceInfo r = CurrentRace;
            if (r != null && !string.IsNullOrEmpty(record.InviteCode) && record.InviteCode == r.InviteCode)
                PostSimple("finish", new JObject { ["totalMs"] = record.TotalMs },
                    err => RankedPeakPlugin.Log?.LogWarning("finish not confirmed: " + err));
        }

        // ───────────── per frame ─────────────

        private void Update()
        {
            if (_raiseGone)
            {
                _raiseGone = false;
                // Entered another room meanwhile: that room's snapshots speak for themselves.
                if (CurrentRace == null) RaiseUpdated(null);
            }
            RaceInfo r = CurrentRace;
            if (r == null || Time.realtimeSinceStartup < _nextReadyCheck) return;
            _nextReadyCheck = Time.realtimeSinceStartup + 1f;
            if (r.Status != "countdown" && r.Status != "running") { _notReadySince = -1f; return; }
            string reason = NotReadyReason();
            if (reason == null) { _notReadySince = -1f; return; }
            if (_notReadySince < 0f) _notReadySince = Time.realtimeSinceStartup;
            if (Time.realtimeSinceStartup - _notReadySince < ReadyTimeoutSeconds) return;
            RankedPeakPlugin.Log?.LogWarning("not ready for " + ReadyTimeoutSeconds + " s (" + reason + "): leaving race " + r.InviteCode);
            ChatLog.AddSystem("Left the race: " + reason + ".");
            LeaveRace();
        }

        private void OnActiveSceneChanged(Scene from, Scene to)
        {
            if (to.name == "Title" || to.name == "MainMenu") LeaveWhenBackInMenu();
        }

        // ───────────── the race's Photon room ─────────────

        /// <summary>
        /// Runners share a Photon room named by the invite code whose remote players are the room's
        /// other runners; spectators and an offline client stay out of it.
        /// </summary>
        private void SyncPhotonRoom(RaceInfo race)
        {
            try
            {
                bool wanted = race != null && !IsSpectator && !PhotonNetwork.OfflineMode;
                if (!wanted)
                {
                    if (_photonRoom != null && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                        && PhotonNetwork.CurrentRoom.Name == _photonRoom)
                        PhotonNetwork.LeaveRoom(false);
                    _photonRoom = null;
                    return;
                }
                string me = SteamIdentity.GetSteamId64();
                if (_photonRoom != race.InviteCode)
                {
                    if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom(false);
                    PhotonNetwork.AuthValues = new AuthenticationValues(me);
                    PhotonNetwork.NickName = PlayerNameSanitizer.Current("Player");
                    if (!PhotonNetwork.IsConnected) PhotonNetwork.ConnectUsingSettings();
                    RoomOptions options = new RoomOptions
                    {
                        MaxPlayers = race.MaxPlayers, IsVisible = false, IsOpen = true, PublishUserId = true,
                    };
                    PhotonNetwork.JoinOrCreateRoom(race.InviteCode, options, TypedLobby.Default);
                    _photonRoom = race.InviteCode;
                }
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.Name != _photonRoom) return;
                List<KeyValuePair<string, string>> others = new List<KeyValuePair<string, string>>();
                foreach (RaceParticipant p in race.Participants)
                {
                    if (p == null || p.Removed || p.IsSpectator || p.SteamId == me) continue;
                    others.Add(new KeyValuePair<string, string>(p.SteamId, p.PlayerName));
                }
                PhotonNetwork.CurrentRoom.StandInSetRemotePlayers(others);
            }
            catch (Exception e) { RankedPeakPlugin.Log?.LogWarning("race Photon room not kept in step: " + e.Message); }
        }
    }
}
