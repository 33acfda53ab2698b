/*
 * Rewrites opponent names shown in race overlays, replacing them with ladder nicknames and, in
 * streamer mode inside a PCSR room, with fixed aliases. Nicknames come from PcsrDisplayName
 * lookups keyed by Steam ID, and missing ones are requested from the ladder sync service. An alias
 * is a localized prefix plus a four-digit number hashed from the room invite code and a per-player
 * seed. The name-to-ID map, the display-name cache and the local name are rebuilt at most once per
 * frame. Three Harmony patches send the HUD row names, ghost name tags and race board rows through
 * these helpers, and they always leave the local player's name unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PeakCSR;

internal static class HudAlias
{
    private const string PrefixKey = "hud.alias.opponent";
    /// <summary>
    /// Alias numbers are the hash modulo 10000 and are always printed with four digits.
    /// </summary>
    private const int AliasNumbers = 10000;

    /// <summary>
    /// Maps each seed to its alias for the current room only. The table is cleared whenever the
    /// room key changes.
    /// </summary>
    private static readonly Dictionary<string, string> _aliases = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Maps raw player names to Steam IDs for the current race and is rebuilt once per frame by
    /// EnsureMap. An empty value means the participant had no ID.
    /// </summary>
    private static readonly Dictionary<string, string> _nameToSteamId = new Dictionary<string, string>(StringComparer.Ordinal);
    private static string _roomKey;
    /// <summary>
    /// Frame stamps start at int.MinValue, so the first call always rebuilds its cache.
    /// </summary>
    private static int _mapFrame = int.MinValue;
    private static int _selfFrame = int.MinValue;
    private static string _selfName;

    // ── 昵称缓存：按 Steam ID 缓存显示名，Steam ID 只用于内部映射 ──
    private static readonly Dictionary<string, string> _displayCache = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// The display cache is keyed on both the frame and the race object reference, so a different
    /// race within the same frame still forces a rebuild.
    /// </summary>
    private static int _displayFrame = int.MinValue;
    private static RankedPeak.Services.RaceInfo _displayRace;
    /// <summary>
    /// Steam IDs that have already been sent a profile request. Entries are only ever added, so
    /// each ID is requested at most once.
    /// </summary>
    private static readonly HashSet<string> _nickRequested = new HashSet<string>(StringComparer.Ordinal);

    public static bool Enabled
    {
        get
        {
            try
            {
                Plugin plugin = Plugin.Instance;
                // If the plugin is missing, streamer mode is off, or reading the setting throws,
                // no aliases are used.
                return plugin != null && plugin.StreamerMode != null && plugin.StreamerMode.Value;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>仅在开启主播模式且处于 PCSR 房时使用化名。</summary>
    public static bool ShouldAlias()
    {
        return Enabled && PcsrLiveRaceGate.IsPcsrRoom();
    }

    public static string ForPlayer(RankedPeak.Services.RaceInfo race, string name)
    {
        // The seed is the Steam ID when the name maps to one. Otherwise it is the name prefixed
        // with name:, which keeps name seeds apart from ID seeds and still gives an unknown name a
        // stable alias.
        string seed = SteamIdOf(name);
        if (seed.Length == 0)
        {
            seed = "name:" + name;
        }
        return ForSeed(race, seed);
    }

    /// <summary>在同一房间内为每个种子分配固定的化名。</summary>
    private static string ForSeed(RankedPeak.Services.RaceInfo race, string seed)
    {
        // A null or empty invite code becomes -, so races without a code share one alias table.
        string roomKey = race != null ? race.InviteCode : "";
        if (roomKey == null)
        {
            roomKey = "";
        }
        if (roomKey.Length == 0)
        {
            roomKey = "-";
        }
        // Changing rooms drops all aliases. The hash also includes the room key, so the same
        // player gets different numbers in different rooms.
        if (!string.Equals(roomKey, _roomKey, StringComparison.Ordinal))
        {
            _roomKey = roomKey;
            _aliases.Clear();
        }

        string existing;
        if (_aliases.TryGetValue(seed, out existing))
        {
            return existing;
        }

        string built = BuildAlias(roomKey + "|" + seed);
        _aliases[seed] = built;
        return built;
    }

    private static string BuildAlias(string key)
    {
        // FNV-1a：同一房间内同一种子总得到同一编号。
        uint hash = 2166136261u;
        for (int i = 0; i < key.Length; i++)
        {
            hash ^= key[i];
            hash *= 16777619u;
        }

        // For example, a hash of 123456789 gives 123456789 % 10000 = 6789, shown as prefix#6789. A
        // remainder of 42 prints as prefix#0042 because of D4.
        int number = (int)(hash % AliasNumbers);
        string prefix = CsrLoc.T(PrefixKey);
        if (string.IsNullOrEmpty(prefix))
        {
            // 兜底：只有本地化缺失才会走到这里。
            prefix = "Scout";
        }
        return prefix + "#" + number.ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>名字→SteamID本房间映射，仅供内部使用，不可外泄到 UI。</summary>
    private static string SteamIdOf(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "";
        }

        // The direct lookup handles raw names. The loop below handles names already replaced by a
        // nickname, by comparing each ID's nickname, so an alias still keys on the Steam ID after
        // a nickname has been substituted.
        EnsureMap();
        string steamId;
        if (_nameToSteamId.TryGetValue(name, out steamId))
        {
            return steamId;
        }
        foreach (KeyValuePair<string, string> entry in _nameToSteamId)
        {
            if (entry.Value.Length == 0)
            {
                continue;
            }
            if (string.Equals(PcsrDisplayName.Lookup(entry.Value), name, StringComparison.Ordinal))
            {
                return entry.Value;
            }
        }
        return "";
    }

    private static void EnsureMap()
    {
        int frame = Time.frameCount;
        // Rebuilt at most once per frame. Repeated calls in the same frame reuse the map even if
        // the race has changed.
        if (frame == _mapFrame)
        {
            return;
        }
        _mapFrame = frame;

        // Cleared before the race is read, so a missing race or an exception leaves the map empty
        // rather than stale.
        _nameToSteamId.Clear();
        try
        {
            RankedPeak.Services.RaceInfo race = PcsrLiveRaceGate.CurrentRace;
            if (race == null)
            {
                return;
            }
            // 用索引遍历，避免在每帧调用的路径里反复分配枚举器。
            List<RankedPeak.Services.RaceParticipant> participants = race.Participants;
            for (int i = 0; i < participants.Count; i++)
            {
                RankedPeak.Services.RaceParticipant p = participants[i];
                if (p == null || string.IsNullOrEmpty(p.PlayerName))
                {
                    continue;
                }
                // When two participants share a name, the first one keeps the mapping.
                if (!_nameToSteamId.ContainsKey(p.PlayerName))
                {
                    _nameToSteamId[p.PlayerName] = p.SteamId ?? "";
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>名字是否属于本机（名字为空时保守地视为本机）。</summary>
    public static bool IsSelfName(string name)
    {
        // An empty name counts as the local player, so callers never rename or alias it. If the
        // local name cannot be found, no name matches.
        if (string.IsNullOrEmpty(name))
        {
            return true;
        }
        string self = SelfName();
        return self.Length > 0 && string.Equals(name, self, StringComparison.Ordinal);
    }

    /// <summary>参赛者是否为本机：先用房间层的身份判定，失败时再按名字比对。</summary>
    public static bool IsSelfParticipant(RankedPeak.Services.RaceParticipant p)
    {
        if (p == null)
        {
            return false;
        }
        try
        {
            // An exception in the room-level check falls through to the name comparison.
            if (PcsrLiveRaceGate.IsSelf(p))
            {
                return true;
            }
        }
        catch
        {
        }
        return IsSelfName(p.PlayerName);
    }

    private static void EnsureDisplayCache()
    {
        int frame = Time.frameCount;
        RankedPeak.Services.RaceInfo race = PcsrLiveRaceGate.CurrentRace;
        if (frame == _displayFrame && ReferenceEquals(race, _displayRace))
        {
            return;
        }
        _displayFrame = frame;
        _displayRace = race;

        // Participants without a Steam ID are skipped, and the first entry for each ID wins. A
        // missing nickname triggers a one-time profile request, and the raw player name is cached
        // until a later rebuild finds a nickname.
        _displayCache.Clear();
        if (race == null)
        {
            return;
        }
        try
        {
            List<RankedPeak.Services.RaceParticipant> participants = race.Participants;
            for (int i = 0; i < participants.Count; i++)
            {
                RankedPeak.Services.RaceParticipant p = participants[i];
                if (p == null)
                {
                    continue;
                }
                string sid = p.SteamId ?? "";
                if (sid.Length == 0 || _displayCache.ContainsKey(sid))
                {
                    continue;
                }
                string nick = PcsrDisplayName.Lookup(sid);
                if (nick.Length == 0)
                {
                    EnsureNickname(sid);
                }
                _displayCache[sid] = nick.Length > 0 ? nick : (p.PlayerName ?? "");
            }
        }
        catch
        {
        }
    }

    public static string PreferredName(RankedPeak.Services.RaceParticipant p)
    {
        if (p == null)
        {
            return "";
        }
        string fallback = p.PlayerName ?? "";
        string sid = p.SteamId ?? "";
        if (sid.Length == 0)
        {
            // Without a Steam ID no nickname can be looked up, so the raw name is returned.
            return fallback;
        }
        EnsureDisplayCache();
        string nick;
        if (_displayCache.TryGetValue(sid, out nick) && !string.IsNullOrEmpty(nick))
        {
            return nick;
        }
        return fallback;
    }

    public static string SelfNickname()
    {
        string sid = "";
        try
        {
            sid = RankedPeak.Services.SteamIdentity.GetSteamId64() ?? "";
        }
        catch
        {
        }
        // Returns empty while no nickname is known. Unlike EnsureNickname, each such call sends
        // the profile request again.
        if (sid.Length == 0)
        {
            return "";
        }
        string nick = PcsrDisplayName.Lookup(sid);
        if (!string.IsNullOrEmpty(nick))
        {
            return nick;
        }
        // Ask ladder service for own profile nick (async). May lag until response cached.
        try
        {
            LadderSyncService sync = LadderSyncService.Instance;
            if (sync != null)
            {
                sync.RequestProfile(sid, null);
            }
        }
        catch
        {
        }
        return "";
    }

    /// <summary>依次按本机昵称、Steam ID 昵称、房间名单解析显示名。</summary>
    public static string DisplayNameFor(string name, string steamIdHint)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }
        if (IsSelfName(name))
        {
            string own = SelfNickname();
            return string.IsNullOrEmpty(own) ? name : own;
        }
        if (!string.IsNullOrEmpty(steamIdHint))
        {
            // The request is deduplicated, so the lookup can still be empty on early calls. In
            // that case the roster match in ForDisplayName is used, and it returns the name
            // unchanged when nothing matches.
            EnsureNickname(steamIdHint);
            string n = PcsrDisplayName.Lookup(steamIdHint);
            if (!string.IsNullOrEmpty(n))
            {
                return n;
            }
        }
        return ForDisplayName(name);
    }

    /// <summary>按 Steam ID 请求昵称；每个 Steam ID 只请求一次，与主播模式无关。</summary>
    public static void EnsureNickname(string steamId)
    {
        if (string.IsNullOrEmpty(steamId))
        {
            return;
        }
        // HashSet.Add returns false for an ID that is already present, so repeated calls return
        // here.
        if (!_nickRequested.Add(steamId))
        {
            return;
        }
        try
        {
            LadderSyncService sync = LadderSyncService.Instance;
            if (sync == null)
            {
                return;
            }
            sync.RequestProfile(steamId, null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the nickname of the opponent whose raw name or nickname equals the input, so passing
    /// an already replaced name gives it back unchanged. Spectators and the local player are never
    /// matched. No match, or an exception, returns the input.
    /// </summary>
    public static string ForDisplayName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }
        try
        {
            RankedPeak.Services.RaceInfo race = PcsrLiveRaceGate.CurrentRace;
            if (race == null)
            {
                return name;
            }
            List<RankedPeak.Services.RaceParticipant> participants = race.Participants;
            for (int i = 0; i < participants.Count; i++)
            {
                RankedPeak.Services.RaceParticipant p = participants[i];
                if (p != null && !p.IsSpectator && !IsSelfParticipant(p))
                {
                    EnsureNickname(p.SteamId);
                    string nick = PreferredName(p);
                    if (string.Equals(nick, name, StringComparison.Ordinal))
                    {
                        return nick;
                    }
                    if (!string.IsNullOrEmpty(p.PlayerName) &&
                        string.Equals(p.PlayerName, name, StringComparison.Ordinal))
                    {
                        return nick;
                    }
                }
            }
        }
        catch
        {
        }
        return name;
    }

    private static string SelfName()
    {
        // The value is cached per frame. The sanitizer's current name is tried first, and the
        // roster entry flagged as self is the fallback. An empty result is also cached for the
        // rest of that frame.
        int frame = Time.frameCount;
        if (frame == _selfFrame)
        {
            return _selfName;
        }
        _selfFrame = frame;

        string name = "";
        try
        {
            name = RankedPeak.Services.PlayerNameSanitizer.Current("") ?? "";
        }
        catch
        {
        }
        if (name.Length == 0)
        {
            try
            {
                RankedPeak.Services.RaceInfo race = PcsrLiveRaceGate.CurrentRace;
                if (race != null)
                {
                    List<RankedPeak.Services.RaceParticipant> participants = race.Participants;
                    for (int i = 0; i < participants.Count; i++)
                    {
                        RankedPeak.Services.RaceParticipant p = participants[i];
                        if (p != null && PcsrLiveRaceGate.IsSelf(p))
                        {
                            name = p.PlayerName ?? "";
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }
        _selfName = name;
        return name;
    }

    /// <summary>在一段文本里把对手原名替换为昵称，主播模式下再替换为化名。</summary>
    public static string MaskText(string text, RankedPeak.Services.RaceInfo race)
    {
        // For each opponent, the raw name is first replaced by the nickname and then, in streamer
        // mode, the nickname by the room alias. Doing the raw-to-nickname step first lets the
        // alias pass catch both forms. Names shorter than two characters are never replaced.
        if (string.IsNullOrEmpty(text) || race == null)
        {
            return text;
        }
        string result = text;
        try
        {
            bool alias = ShouldAlias();
            List<RankedPeak.Services.RaceParticipant> participants = race.Participants;
            for (int i = 0; i < participants.Count; i++)
            {
                RankedPeak.Services.RaceParticipant p = participants[i];
                if (p == null || p.IsSpectator || IsSelfParticipant(p))
                {
                    continue;
                }
                EnsureNickname(p.SteamId);
                string rawName = p.PlayerName;
                string nick = PreferredName(p);
                if (!string.IsNullOrEmpty(rawName) && rawName.Length >= 2 &&
                    !string.Equals(rawName, nick, StringComparison.Ordinal) &&
                    !string.IsNullOrEmpty(nick))
                {
                    result = MapRevealMask.ReplaceToken(result, rawName, nick);
                }
                if (alias && !string.IsNullOrEmpty(nick) && nick.Length >= 2)
                {
                    // The alias seed is the Steam ID, or the nickname when the ID is null.
                    result = MapRevealMask.ReplaceToken(result, nick, ForSeed(race, p.SteamId ?? nick));
                }
            }
        }
        catch
        {
            // Any exception returns the original text and discards any partial replacements.
            return text;
        }
        return result;
    }
}

/// <summary>替换 HUD 进度条的选手名字。</summary>
[HarmonyPatch(typeof(RankedPeak.Ui.RaceHudOverlay), "ShortName")]
public static class RaceHudAliasPatch
{
    /// <summary>
    /// Runs before ShortName and rewrites its argument. An opponent's name becomes its display name
    /// and then, in streamer mode, its fixed alias. ForPlayer resolves the Steam ID from that
    /// nickname through the reverse lookup in SteamIdOf, so the alias stays tied to the same
    /// player.
    /// </summary>
    public static void Prefix(ref string name)
    {
        try
        {
            if (!PcsrLiveRaceGate.IsPcsrRoom())
            {
                return;
            }
            if (!HudAlias.IsSelfName(name))
            {
                name = HudAlias.ForDisplayName(name);
            }
            if (!HudAlias.ShouldAlias())
            {
                return;
            }
            if (HudAlias.IsSelfName(name))
            {
                return;
            }
            name = HudAlias.ForPlayer(PcsrLiveRaceGate.CurrentRace, name);
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("streamer.hudname"))
            {
                PcsrLog.LogWarning("[PeakCSR] HUD 行名替换异常: " + DiagOnce.Describe(ex, "streamer.hudname"));
            }
        }
    }
}

/// <summary>替换对手幽灵头顶的名牌。</summary>
[HarmonyPatch(typeof(RankedPeak.Live.GhostNameTag), "Create")]
public static class GhostNameTagAliasPatch
{
    /// <summary>
    /// Applies the same sequence as the HUD row patch to the name passed to the ghost tag's Create.
    /// </summary>
    public static void Prefix(ref string name)
    {
        try
        {
            if (!PcsrLiveRaceGate.IsPcsrRoom())
            {
                return;
            }
            if (!HudAlias.IsSelfName(name))
            {
                name = HudAlias.ForDisplayName(name);
            }
            if (!HudAlias.ShouldAlias())
            {
                return;
            }
            if (HudAlias.IsSelfName(name))
            {
                return;
            }
            name = HudAlias.ForPlayer(PcsrLiveRaceGate.CurrentRace, name);
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("streamer.ghostname"))
            {
                PcsrLog.LogWarning("[PeakCSR] 幽灵名牌替换异常: " + DiagOnce.Describe(ex, "streamer.ghostname"));
            }
        }
    }
}

/// <summary>替换排名面板各行开头的选手名字。</summary>
[HarmonyPatch(typeof(RankedPeak.Ui.Native.RaceBoardPanel), "RefreshRows")]
public static class RaceBoardNamePatch
{
    /// <summary>
    /// Reflection handles cached across calls. The row fields are resolved from the first non-null
    /// row's type and reused for every later row and refresh.
    /// </summary>
    private static FieldInfo _steamIdField;
    private static FieldInfo _nameField;
    private static FieldInfo _rowsField;

    /// <summary>
    /// Runs after RefreshRows has filled in the row texts. It reads the private _rows collection
    /// and rewrites only rows whose text begins with the matching participant's raw name.
    /// </summary>
    public static void Postfix(RankedPeak.Ui.Native.RaceBoardPanel __instance)
    {
        try
        {
            if (__instance == null)
            {
                return;
            }
            if (!PcsrLiveRaceGate.IsPcsrRoom())
            {
                return;
            }

            if (_rowsField == null)
            {
                _rowsField = AccessTools.Field(typeof(RankedPeak.Ui.Native.RaceBoardPanel), "_rows");
            }
            if (_rowsField == null)
            {
                return;
            }
            System.Collections.IEnumerable rows = _rowsField.GetValue(__instance) as System.Collections.IEnumerable;
            if (rows == null)
            {
                return;
            }

            foreach (object row in rows)
            {
                if (row == null)
                {
                    continue;
                }
                if (_steamIdField == null)
                {
                    _steamIdField = AccessTools.Field(row.GetType(), "SteamId");
                }
                if (_nameField == null)
                {
                    _nameField = AccessTools.Field(row.GetType(), "Name");
                }
                if (_steamIdField == null || _nameField == null)
                {
                    // Missing fields end the whole pass, not just this row.
                    return;
                }

                string steamId = _steamIdField.GetValue(row) as string;
                TMPro.TextMeshProUGUI nameText = _nameField.GetValue(row) as TMPro.TextMeshProUGUI;
                if (nameText == null)
                {
                    continue;
                }

                string raw = nameText.text;
                if (string.IsNullOrEmpty(raw))
                {
                    continue;
                }

                string replaced = ReplaceLeadingName(raw, steamId);
                // A null result means no change, so the text is written only when it actually
                // differs.
                if (replaced != null && !string.Equals(raw, replaced, StringComparison.Ordinal))
                {
                    nameText.text = replaced;
                }
            }
        }
        catch (Exception ex)
        {
            if (DiagOnce.First("streamer.boardname"))
            {
                PcsrLog.LogWarning("[PeakCSR] 排名面板名字替换异常: " + DiagOnce.Describe(ex, "streamer.boardname"));
            }
        }
    }

    private static string ReplaceLeadingName(string raw, string steamId)
    {
        // The participant is matched by the row's Steam ID. With no ID, no race or no match, the
        // row is left unchanged.
        RankedPeak.Services.RaceParticipant match = null;
        try
        {
            RankedPeak.Services.RaceInfo race = PcsrLiveRaceGate.CurrentRace;
            if (race != null && !string.IsNullOrEmpty(steamId))
            {
                // 按索引遍历，避免每次刷新行都分配一个枚举器。
                List<RankedPeak.Services.RaceParticipant> participants = race.Participants;
                for (int i = 0; i < participants.Count; i++)
                {
                    if (participants[i] != null && string.Equals(participants[i].SteamId, steamId, StringComparison.Ordinal))
                    {
                        match = participants[i];
                        break;
                    }
                }
            }
        }
        catch
        {
        }

        string orig = match != null ? (match.PlayerName ?? "") : "";
        if (orig.Length == 0)
        {
            return null;
        }
        // Only a leading raw name is replaced and the text after it is kept. For example,
        // PlayerOne 3:21 with the display name Rival becomes Rival 3:21.
        if (!raw.StartsWith(orig, StringComparison.Ordinal))
        {
            return null;
        }
        string repl = HudAlias.DisplayNameFor(orig, steamId);
        // 主播模式下对手名再换成固定化名 (also when the opponent has no nickname yet).
        if (HudAlias.ShouldAlias() && !HudAlias.IsSelfName(orig))
        {
            repl = HudAlias.ForPlayer(PcsrLiveRaceGate.CurrentRace, orig);
        }
        if (string.IsNullOrEmpty(repl) || string.Equals(repl, orig, StringComparison.Ordinal))
        {
            return null;
        }
        // orig.Length is the length of the prefix already confirmed by StartsWith, so Substring
        // stays in range.
        return repl + raw.Substring(orig.Length);
    }
}
