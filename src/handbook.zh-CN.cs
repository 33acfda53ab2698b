/*
 * Maps string keys to display text in one of two languages and tracks which language is active.
 * Callers read text through T, which picks the table for the current language, falls back across
 * both tables and finally echoes the key. Its params overload fills composite-format placeholders
 * such as {0} and returns the raw template if formatting fails. The active language lives in one
 * static field that changes by three routes: Initialize sets it silently, ToggleLanguage flips it
 * by hand, and FollowVanillaLanguage ties it to the language reported by
 * RankedPeak.Localization.Loc through a subscribed handler. Every change except the one made by
 * Initialize goes through the Current setter, which raises OnLanguageChanged so screens can
 * rebuild their text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>
    /// 界面文本（简体中文 / 英文）与语言切换。
    /// </summary>
    public static class CsrLoc
    {
        /// <summary>
        /// Active language, read by every T call to choose a table. It starts as ZhCn, the same
        /// value Initialize picks by default, so lookups made before Initialize runs already return
        /// Chinese text. Initialize is the one place in this class that writes the field directly.
        /// ToggleLanguage and the host-language handler both assign through Current, so their
        /// changes reach OnLanguageChanged listeners.
        /// </summary>
        private static CsrLanguage _current = CsrLanguage.ZhCn;
        /// <summary>
        /// When true, the handler copies language changes reported by RankedPeak.Localization.Loc
        /// into Current; when false, the handler returns at once. FollowVanillaLanguage is the only
        /// place that sets it and ToggleLanguage the only place that clears it. Initialize leaves
        /// it untouched, so a manual toggle stays in force until FollowVanillaLanguage is called
        /// again. It starts false, so after Initialize the host language is ignored until following
        /// is switched on.
        /// </summary>
        private static bool _followVanilla = false;

        /// <summary>
        /// Raised with no arguments after the active language has changed, so listeners read
        /// Current or call T again to rebuild their text. It is invoked synchronously inside the
        /// Current setter, on whatever thread assigned it. If a listener throws, the new language
        /// stays stored, later listeners in the invocation list are skipped, and the exception
        /// travels back to whoever assigned Current. Initialize never raises it.
        /// </summary>
        public static event Action OnLanguageChanged;

        /// <summary>
        /// Public read and write access to the active language. Reading is a plain field read.
        /// Writing stores the value and raises OnLanguageChanged only when it differs from what is
        /// already active, so assigning the current language again does nothing and causes no
        /// redraw.
        /// </summary>
        public static CsrLanguage Current
        {
            // Returns the backing field with no validation or fallback: whatever value was last
            // stored, by this setter or directly by Initialize, is what comes back.
            get { return _current; }
            // Any CsrLanguage value is accepted. T treats every value except ZhCn as English, so a
            // value other than ZhCn or EnUs stored here still reads from the English table.
            set
            {
                // This comparison suppresses redundant notifications. Example: Current is EnUs and
                // the host reports a non-Chinese language, so the handler assigns EnUs again. The
                // comparison is false, nothing is stored, and OnLanguageChanged stays silent, so
                // listeners do not rebuild text for a change that did not happen.
                if (_current != value)
                {
                    // The field is updated before the event fires, so a listener that calls T or
                    // reads Current from inside its handler already sees the new language and
                    // picks the new table.
                    _current = value;
                    // The null-conditional call does nothing when no listener is attached, and it
                    // reads the delegate field once. Because this call sits inside the setter,
                    // listener exceptions surface wherever Current was assigned. They reach the
                    // caller of ToggleLanguage, but the catch in OnVanillaLanguageChanged swallows
                    // them when the change came from the host side.
                    OnLanguageChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Sets the starting language and hooks the host language source. preferChinese true
        /// selects ZhCn and false selects EnUs. The choice is written straight into the field,
        /// bypassing Current, so OnLanguageChanged is not raised even when the language actually
        /// changes; text built from T before this call stays in the old language until its owner
        /// refreshes it. The follow flag is not touched here. Each call adds one more subscription
        /// to the host event, so the handler then runs once per subscription on each host change.
        /// Repeated runs still end in the same language, because the setter ignores a value that is
        /// already active.
        /// </summary>
        public static void Initialize(bool preferChinese = true)
        {
            // Example: Initialize(false) while the field still holds its starting ZhCn stores
            // EnUs. The next T("hud.btn.queue") returns "Queue PCSR 1v1 Live Ranked", but no
            // listener is told of the switch.
            _current = preferChinese ? CsrLanguage.ZhCn : CsrLanguage.EnUs;
            // The language has already been stored on the line above, so it is in place even if
            // the subscription below throws. Only the hook to the host event is lost in that case,
            // and FollowVanillaLanguage then has no later host events to react to.
            try
            {
                // Subscribing alone changes nothing visible: the handler returns immediately while
                // _followVanilla is false. The subscription only takes effect once
                // FollowVanillaLanguage switches following on.
                RankedPeak.Localization.Loc.LanguageChanged += OnVanillaLanguageChanged;
            }
            catch
            {
                // 联动失败不影响独立语言状态
            }
        }

        /// <summary>
        /// Switches language by hand and stops following the host. ZhCn becomes EnUs, and any other
        /// value, EnUs included, becomes ZhCn. Starting from either supported language, two calls
        /// in a row therefore land back where they began.
        /// </summary>
        public static void ToggleLanguage()
        {
            // The flag is cleared before the switch so that a later host-language change cannot
            // undo the manual choice. Example: while following a host set to simplified Chinese,
            // Current is ZhCn. ToggleLanguage makes it EnUs, and when the host later moves to
            // traditional Chinese the handler returns early, so English stays.
            _followVanilla = false;
            // Assigned through Current so listeners are told. The computed value differs from the
            // old one in every case, so OnLanguageChanged is raised on every call. A listener
            // exception therefore propagates out of ToggleLanguage, after the flag has already
            // been cleared and the new language stored.
            Current = _current == CsrLanguage.ZhCn ? CsrLanguage.EnUs : CsrLanguage.ZhCn;
        }

        /// <summary>
        /// Ties the language to the host's setting and applies it straight away rather than waiting
        /// for the next host event. Calling it again is harmless: the flag is already true, and the
        /// sync re-reads the same host value, which the Current setter ignores when unchanged.
        /// </summary>
        public static void FollowVanillaLanguage()
        {
            // Must come before the call below, because the handler returns at once while the flag
            // is false; reversing the two lines would make this method apply nothing until a later
            // host event.
            _followVanilla = true;
            // The immediate sync makes the language match the host now. If reading the host
            // language throws, the handler's catch keeps the previous language while the flag
            // stays true, so the next host event that arrives still gets its chance to apply.
            OnVanillaLanguageChanged();
        }

        /// <summary>
        /// Translates the host language into one of the two supported languages. It runs from two
        /// callers: the host's LanguageChanged event, once Initialize has subscribed it, and
        /// FollowVanillaLanguage directly. It writes only through Current, so OnLanguageChanged
        /// fires just when the mapped value differs from the active one.
        /// </summary>
        private static void OnVanillaLanguageChanged()
        {
            // Gate for both callers: while following is off, host changes are ignored and the
            // manual or initial choice stands. FollowVanillaLanguage sets the flag just before
            // calling, so its own call always passes this check.
            if (!_followVanilla) return;
            // The try wraps both the read of the host language and the assignment to Current. An
            // exception from either, including one thrown by an OnLanguageChanged listener during
            // the assignment, stops here and never reaches the host's event dispatch or the caller
            // of FollowVanillaLanguage.
            try
            {
                // Read fresh on every run instead of being taken from event arguments, so the same
                // method serves the event path and the direct call from FollowVanillaLanguage and
                // always uses the host's value at the moment it runs.
                var lang = RankedPeak.Localization.Loc.Current;
                // Simplified and traditional Chinese both map to the single Chinese table this
                // class holds. There is no separate traditional table, so a host set to ZhTw gets
                // the simplified strings.
                if (lang == RankedPeak.Localization.ModLanguage.ZhCn || lang == RankedPeak.Localization.ModLanguage.ZhTw)
                {
                    // Example: the host reports ZhTw while Current is EnUs. The setter sees a
                    // difference, stores ZhCn and raises OnLanguageChanged, and the next T call
                    // reads the Chinese table.
                    Current = CsrLanguage.ZhCn;
                }
                else
                {
                    // Every other host language, including any not named in the condition above,
                    // falls through to English, the only other table.
                    Current = CsrLanguage.EnUs;
                }
            }
            catch
            {
                // 联动失败不影响独立语言状态
            }
        }

        /// <summary>查表取文本；键不存在时依次回退中文表、英文表，再原样返回键名。</summary>
        public static string T(string key)
        {
            // Null and empty keys return an empty string. This also keeps the TryGetValue calls
            // below from receiving a null key, for which Dictionary throws ArgumentNullException.
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // Any language value other than ZhCn selects the English table. Both tables are built
            // with an ordinal comparer, so a key matches only with exactly the same characters and
            // case: "HUD.status" does not find "hud.status" and ends up returned as itself.
            Dictionary<string, string> table = _current == CsrLanguage.ZhCn ? ZhStrings : EnStrings;
            // One out variable shared by the three lookups below; each successful TryGetValue
            // returns as soon as it fills it.
            string text;
            // Normal path, where the key exists in the active table. Example: Current is EnUs and
            // the key is "hud.status"; this returns "Status: {0}" with the placeholder still
            // literal, for the params overload or the caller to fill.
            if (table.TryGetValue(key, out text)) return text;
            // The second try is the Chinese table whatever the active language is. When Current is
            // ZhCn this repeats the first lookup and misses again. When Current is EnUs, a key
            // present only in the Chinese table still shows Chinese text instead of the raw key.
            if (ZhStrings.TryGetValue(key, out text)) return text;
            // The last table tried. It matters only when the active table was Chinese and the key
            // exists in the English table alone; otherwise this lookup repeats one already made.
            if (EnStrings.TryGetValue(key, out text)) return text;
            // Returning the key itself means a missing entry shows on screen as its dotted key
            // name instead of blank text or an exception. Example: T("post.btn.share"), with no
            // such entry in either table, returns "post.btn.share".
            return key;
        }

        /// <summary>
        /// Looks up a template and fills its composite-format placeholders with args. A call that
        /// passes only a key binds to the one-argument overload instead, so that text never goes
        /// through string.Format. Every failure path here returns readable text rather than
        /// throwing.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            // Goes through the full fallback chain first. A missing key yields the key string
            // itself, which normally has no braces and so formats to itself unchanged.
            string template = T(key);
            // Null covers an explicit T(key, null) call, which binds args to null rather than
            // wrapping it in an array. In both cases the template comes back with its placeholders
            // still literal, for example "Status: {0}".
            if (args == null || args.Length == 0) return template;
            // string.Format throws FormatException when the template names an index that args does
            // not supply, or when it holds an unmatched brace. The try turns that into a fallback
            // rather than an exception in the caller's UI code.
            try
            {
                // Placeholders may appear in any order and may repeat, and arguments past the
                // highest index are ignored. Example: "status.searching" in English with ("Full
                // Peak", "01:23") gives "Searching [Full Peak] 1v1 lobbies... (Elapsed 01:23)".
                // "hud.opponent" places {3} before {2}, so args[3] lands inside the parentheses
                // and args[2] after them. "post.elo.void_detail" uses {0} twice, so one value
                // prints as both the before and the after rating.
                return string.Format(template, args);
            }
            catch
            {
                // The unformatted template is returned as is. Example: "hud.opponent" references
                // {3}, so calling it with only three arguments throws inside string.Format, and
                // the player sees "Opponent: {0} ({1} ELO · {3}) {2}" with no values filled in.
                return template;
            }
        }

        /// <summary>
        /// Passes the hex colour and the literal "{0}" to PcsrColors.Wrap and returns the result
        /// unchanged. The "{0}" is handed over unformatted, so filling it is left to a later format
        /// call such as T(key, args).
        /// </summary>
        private static string C(string hex) => PcsrColors.Wrap(hex, "{0}");
        /// <summary>
        /// Same shape as C but goes through PcsrColors.WrapNum, the wrapper the tables use around
        /// numeric fields such as ELO and win counts. The two tables below are static readonly
        /// fields initialised after the fields above, in textual order, and the collection
        /// initializer adds each entry with Dictionary.Add. A key written twice in one table, or an
        /// exception from a PcsrColors call while an entry is built, makes the type initializer
        /// fail, after which every member of CsrLoc throws TypeInitializationException. Their
        /// values carry {n} placeholders and inline size tags, which T(key, args) fills and passes
        /// on unchanged.
        /// </summary>
        private static string CB(string hex) => PcsrColors.WrapNum(hex, "{0}");

        // ---------------------------------------------------------------
        // ZhStrings：简体中文表。
        // ---------------------------------------------------------------
        private static readonly Dictionary<string, string> ZhStrings = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // ---- 通用 ----
            {"app.brand", "PeakCSR"},
            {"hud.format.standard", "全山标准"},
            {"hud.format.hardcore", "高难天阶"},
            {"hud.format.sprint", "单群系冲刺 (0.22x)"},

            // ---- HUD / 贴牌 / 状态 ----
            {"hud.invite.join", "加入房间"},
            {"hud.invite.host", "创建私密房"},
            {"hud.invite.rated", "计分赛"},
            {"hud.invite.unrated", "练习模式(不计分)"},
            {"hud.status", "当前状态: {0}"},
            {"hud.seed.hidden", "已隐藏 (盲打)"},
            {"hud.opponent", "对手: {0} ({1} ELO · {3}) {2}"},
            {"hud.verified.ok", PcsrColors.Wrap("55E673", "[PCSR 已校验]")},
            {"hud.verified.wait", PcsrColors.Wrap("FFD933", "[握手中...]")},
            {"hud.progress", "攀爬进度: 我方 {0}%  vs  对手 {1}%  (" + PcsrColors.Wrap("{2}", "{3}{4}%") + ")   |   我方胜率: {5}%"},
            {"hud.vitals", "对手状态: 体力 {0}%  |  耐力 {1}%  {2}"},
            {"hud.state.down", PcsrColors.Wrap("FF4444", "[已晕倒/濒死]")},
            {"hud.state.climbing", "[攀爬中]"},
            {"hud.btn.queue", "开始匹配 PCSR 1v1 排位"},
            {"hud.btn.cancel_queue", "取消匹配 / 离开房间"},
            {"hud.btn.forfeit", "投降认输 (-ELO)"},
            {"hud.btn.reroll", "发起投票换图 (30s)"},
            {"hud.btn.reroll_waiting", "等待对手同意换图 ({0}s)..."},
            {"hud.btn.reroll_unlock", "换图将在 {0}s 后解锁"},
            {"hud.btn.reroll_locked", "双方进图后可换图"},
            {"hud.btn.reroll_accept", "✓ 同意换图"},
            {"hud.btn.reroll_decline", "✕ 拒绝换图"},
            {"hud.btn.queue_next", "继续匹配下一局"},
            {"hud.btn.void_requeue", "重新匹配下一局"},
            {"hud.void.notice", "本局已作废：双方均不加减分、不计胜负。"},
            {"sign.queuing", PcsrColors.Wrap("FF6B2B", "PCSR 1v1") + "  <size=80%>• 匹配中 ({0})</size>"},
            {"sign.idle", PcsrColors.Wrap("{0}", "PCSR 1v1") + "  <size=82%>• {1} ELO</size>"},
            {"win.opponent.placeholder", "等待中..."},

            // ---- 通用占位 ----
            {"common.anonymous", "匿名玩家"},

            // ---- 段位名 ----
            {"tier.sherpa", "夏尔巴"},
            {"tier.alpinist", "登山家"},
            {"tier.climber", "攀岩者"},
            {"tier.hiker", "徒步者"},
            {"tier.scout", "侦察兵"},
            {"tier.tenderfoot", "初学者"},
            {"tier.short.sherpa", "夏尔巴"},
            {"tier.short.alpinist", "登山家"},
            {"tier.short.climber", "攀岩者"},
            {"tier.short.hiker", "徒步者"},
            {"tier.short.scout", "侦察兵"},
            {"tier.short.tenderfoot", "初学者"},

            // ---- 赛制与排位面板 ----
            {"ascent.name.tenderfoot", "菜鸟新人"},
            {"ascent.name.peak", "标准顶峰"},
            {"ascent.name.numbered", "天阶 {0}"},
            {"ascent.short.tenderfoot", "菜鸟新人"},
            {"ascent.short.peak", "顶峰"},
            {"ascent.short.numbered", "天阶{0}"},

            {"format.standard.full", "全山标准局 ({0})"},
            {"format.hardcore.full", "高难天阶局 ({0})"},
            {"format.sprint.full", "单群系冲刺局 ({0})"},
            {"format.short.standard", "全山标准"},
            {"format.short.hardcore", "高难天阶"},
            {"format.short.sprint", "单群系"},

            {"browse.pcsr.rated", "计分"},
            {"browse.pcsr.unrated", "不计分"},
            {"browse.pcsr.noghost", "无幽灵"},
            {"browse.pcsr.custom", "自定义规则"},
            {"browse.pcsr.voice", "语音"},

            // ---- status ----
            {"status.ready", "准备就绪（选择赛制并开始匹配，或使用房间码约战）"},
            {"status.not_ready", "RaceService 尚未就绪，请先进入主菜单。"},
            {"status.searching", "正在搜索 [{0}] 1v1 排位房间... (已匹配 {1})"},
            {"status.found_joining", "已找到 PCSR 1v1 房间 [{0}]，正在加入..."},
            {"status.joining_code", "正在通过邀请码加入房间 [{0}]..."},
            {"status.code_empty", "请先输入有效的房间邀请码！"},
            {"status.creating", "正在创建 PCSR 1v1 房间..."},
            {"status.creating_private", "正在创建好友私密 1v1 房间 (不计分)..."},
            {"status.waiting_opp", "房间 [{0}] 等待对手加入 (1/2) · 已匹配 {1}"},
            {"status.error", "匹配出错: {0}"},
            {"status.kick_vanilla", "已移出长时间未能完成 PCSR 握手的玩家 [{0}]，继续等待排位对手..."},
            {"status.host_not_pcsr", "该房间的房主未安装 PCSR（或房间不是排位房），已自动退出。请重新匹配。"},
            {"status.legacy_room_skipped", "该房间由旧版 PeakCSR 创建，与原生房间无法区分，已退出。请双方更新到同一版本后重新匹配。"},
            {"status.non_pcsr_room_skipped", "该房间不是 PeakCSR 排位房，已自动退出。请使用 PCSR 面板匹配。"},
            {"status.start_needs_session", "无法开赛：本机没有进行中的 PCSR 会话。请从 PCSR 面板重新匹配，而不是直接开始房间。"},
            {"status.verified_starting", "对手已通过校验 ({0} ELO)！正在发起同步开赛..."},
            {"status.matched_starting", "已匹配对手 {0} ({1} ELO)！即将开始..."},
            {"status.ruleset_mismatch", "赛制不一致，已退出房间 (房主: {0} / 本地: {1})。"},
            {"status.version_plugin_block", "无法开赛：双方模组版本不一致 (对手: {0} / 本机: {1})。请升级到同一版本后重新匹配。"},
            {"status.version_protocol_block", "无法开赛：双方通信协议不一致 (对手: {0} / 本机: {1})。这是模组内部格式差异，旧版本客户端需升级。"},
            {"status.version_outdated_block", "无法联机：本模组版本过旧，请更新到 {0} 或更高版本。"},
            {"status.version_unknown_block", "无法开赛：对手未上报模组版本，无法确认版本一致。请双方都升级到 {0} 后重新匹配。"},
            {"status.mod_block", "无法开始匹配：检测到不在白名单的模组 {0}。请关闭这些模组后重试，或改用私密房/练习模式（不计分）。"},
            {"status.mod_opponent_block", "无法开赛：对手端存在未授权模组 {0}。本局不能计入排位，请要求对手关闭模组后重新匹配。"},
            {"status.version_below_min_block", "无法开赛：本机模组版本 {1} 低于云端最低要求 {0}，请更新后重新匹配。"},
            {"status.env_mismatch", "发现对手房间但游戏内容不一致，无法加入。本机 版本 {0} · 地图集 {1}，请与对方核对游戏版本及地图类模组。"},
            {"status.kick_disabled", "PCSR 排位房内已关闭【移除玩家 / 拉黑】功能。请改用退出房间来结束本局。"},
            {"status.start_needs_opponent", "无法开赛：房间里目前只有 1 人，请等待对手加入后再开始。"},
            {"status.start_blocked_outside_pcsr", "无法开始：PCSR 匹配正在进行中，请先结束或取消当前匹配。"},
            {"win.lbl.env", "环境: 版本 {0} · 地图集 {1}"},
            {"status.closed", "房间已关闭。"},
            {"status.loading_island", "正在加载海岛地图，等待双方选手苏醒就绪..."},
            {"status.countdown", "同步倒计时开赛: {0} 秒"},
            {"status.running", "PCSR 1v1 激战中 vs {0} ({1} ELO)"},
            {"status.reroll_sent", "已向对手发起换图投票，等待对方回应 (30秒超时)..."},
            {"status.reroll_declined", "对手拒绝了换图投票，比赛继续进行！"},
            {"status.reroll_timeout", "换图投票已超时 (30秒)，比赛继续进行！"},
            {"status.reroll_passed", "双方同意换图！本局作废，3 秒后回主菜单重新开局..."},
            {"status.win.peak", "胜利！你率先登顶完赛，用时 {0}s！"},
            {"status.loss.peak", "落败！对手 [{0}] 率先登顶完赛（用时 {1}s）。"},
            {"status.loss.dnf", "落败！你在攀登途中阵亡 / 超时未完赛 (DNF)。"},
            {"status.opp_finished_wait", "对手已登顶完赛！房间将在 30 秒后自动关闭，本局即将结算..."},
            {"status.win.opp_dnf", "胜利！对手 [{0}] 阵亡或投降认输 (DNF)！"},
            {"status.loss.forfeit", "落败！你主动投降认输。"},
            {"status.loss.quit", "落败！你退出了对局。"},
            {"status.reconnecting", "连接中断，正在重连并核对对局状态... ({0}s) 本局暂不结算。"},
            {"status.void_disconnect", "无法确认对局结果（{0}），本局已作废：双方均不扣分、不计胜负。"},
            {"status.void_opp_dc", "对手 [{0}] 连接中断，无法确认结果，本局已作废：双方均不计分。"},
            {"status.ghost_room_skipped", "该房间已经开始对局（可能是掉线残留），已自动退出，请重新匹配。"},
            {"status.blocked_foreign_race", "检测到本机仍停留在原版实时竞速的房间里，已退出并返回主菜单，请重新匹配。"},
            {"status.blocked_spectating", "你正在观战别人的对局，观战状态下不能参赛。请先退出观战再匹配。"},
            {"status.blocked_in_match", "你已有一局正在进行中，不能重复发起匹配。"},
            {"chat.intruder_ignored", "[PCSR] 检测到有第三方试图加入本局，已忽略其握手。"},
            {"status.blocked_foreign_scene", "你还在原版模式的地图里，无法开始 PCSR 匹配。请先退出当前对局回到主菜单，再重新点匹配。"},
            {"status.room_config_locked", "PCSR 对局房间的配置已锁定，无法修改自动开始/自动结束与地图设置。"},
            {"status.void_map_mismatch", "双方加载的地图不一致，本局无法比较成绩，双方均不计分。"},
            {"status.void_ghost_start", "对手从未真正连入对局（幽灵开赛），本局已作废，请重新匹配。"},
            {"status.loading_stuck", "加载超过 {0} 秒仍未进入地图，正在自动重试加入房间..."},
            {"status.reroll_locked_flow", "换图流程进行中，暂时不能更改赛制、取消匹配或投降。"},
            {"status.reroll_mismatch_requeue", "这次匹配到的不是原对手，已退回队列重新搜索..."},
            {"status.converge_failed_requeue", "合并房间失败 ({0})，已回到匹配队列重新搜房。"},
            {"status.leaving", "正在离开当前房间，请稍候..."},
            {"status.void_left_map", "已离开对局地图，本局无法继续，双方均不计分"},
            {"status.void_reroll_rematch", "双方约定换图重开，本局作废不计分，正在回主菜单重新匹配"},
            {"status.win.opp_died", "对手 [{0}] 已阵亡，本局判胜"},
            {"status.win.opp_left", "对手 [{0}] 已结束本局并离开，本局判胜"},
            {"status.start_countdown", "双方已就绪！{0} 秒后开始载入地图...  vs {1}"},
            {"status.waiting_host_start", "双方已就绪，等待房主发起地图载入..."},
            {"status.converging", "检测到空房重复创建，正在合并到房间 [{0}]..."},

            // ---- chat ----
            {"chat.start_countdown", PcsrColors.Wrap("55E673", "[PCSR] 双方已就绪，{0} 秒后开始载入地图！")},
            {"chat.match.countdown", PcsrColors.Wrap("FFD933", "[PCSR] 比赛即将开始：{0}...")},
            {"chat.tips", PcsrColors.Wrap("FFD933", "[PCSR] Tips:") + " {0}"},

            // ---- PB 突破 / 开发者 ----
            {"toast.pb.title", "新纪录！"},
            {"handbook.set.sec.dev", "开发者设置"},
            {"handbook.set.dev.hint", "输入开发者密码可解锁调试区域。"},
            {"handbook.set.dev.pass", "开发者密码"},
            {"handbook.set.dev.pass.desc", "解锁后本次会话内保持有效，重开游戏需重新输入。"},
            {"handbook.set.dev.submit", "解锁"},
            {"handbook.set.dev.ok", "已解锁开发者功能"},
            {"handbook.set.dev.bad", "密码不正确"},
            {"handbook.set.dev.preview", "PB 条预览（只读，不写台账）"},
            {"handbook.set.dev.pb.allpeak", "全山标准 PB"},
            {"handbook.set.dev.pb.ascent", "天阶 PB"},
            {"handbook.set.dev.pb.sprint", "冲刺 PB"},
            {"handbook.set.dev.pb.segment", "赛段 PB"},
            {"toast.pb.ascent", "天阶 {0}"},
            {"toast.pb.sprint", "冲刺 · {0}"},
            {"toast.pb.segment", "赛段 · {0}"},

            // ---- chat ----
            {"chat.converge", PcsrColors.Wrap("FFD933", "[PCSR] 检测到双方各自建房，正在自动合并到同一个房间 [{0}]...")},
            {"chat.reroll.req_recv", PcsrColors.Wrap("FFD933", "[PCSR] 对手 [{0}] 请求重新随机换图，30秒内按 F10 打开面板可同意或拒绝！")},
            {"chat.reroll.req_sent", PcsrColors.Wrap("55E673", "[PCSR] 已发起换图投票，等待对手在 30 秒内回应...")},
            {"chat.reroll.accepted", PcsrColors.Wrap("55E673", "[PCSR] 双方同意换图！本局作废不计分，3 秒后回主菜单并沿用当前赛制重新匹配。")},
            {"chat.reroll.declined", PcsrColors.Wrap("FF6666", "[PCSR] 换图投票被拒绝，继续当前比赛！")},
            {"chat.reroll.timeout", PcsrColors.Wrap("FFD933", "[PCSR] 换图投票超时（30秒），继续当前比赛！")},
            {"chat.reroll.mismatch_requeue", PcsrColors.Wrap("FFD933", "[PCSR] 换图重开时匹配到的不是原对手，已退出该房间并重新搜索。")},
            {"chat.reroll.too_early", PcsrColors.Wrap("FFD933", "[PCSR] 开局 15 秒内不能换图，还需等待 {0} 秒。")},
            {"chat.reroll.not_running", PcsrColors.Wrap("FFD933", "[PCSR] 只有双方进入地图后才能发起换图投票。")},
            {"chat.forfeit.opp", PcsrColors.Wrap("55E673", "[PCSR] 对手 [{0}] 已主动投降认输，你获得了本局胜利！")},
            {"chat.forfeit.self", PcsrColors.Wrap("FF6666", "[PCSR] 你已主动投降认输。")},
            {"chat.void.announced", PcsrColors.Wrap("FFCC66", "[PCSR] 对局连接中断，本局作废，双方均不计分。")},
            {"chat.void.recovered", PcsrColors.Wrap("55E673", "[PCSR] 连接已恢复，对局继续进行。")},
            {"chat.race_retired_by_server", PcsrColors.Wrap("FFCC66", "[PCSR] 服务端提前收尾了本场竞速（双方可能都被记为未完赛）。本机成绩已保留，胜负照常按协议判定。")},
            {"chat.void.ghost_start", PcsrColors.Wrap("FFCC66", "[PCSR] 对手从未真正进入对局，本局作废，双方均不计分。")},
            {"chat.match.start", PcsrColors.Wrap("55E673", "[PCSR] 比赛开始！GLHF！")},
            {"chat.match.self_peak", PcsrColors.Wrap("55E673", "[PCSR] 你已登顶完赛！用时 {0}，正在等待对手结束后结算...")},
            {"chat.match.opp_peak", PcsrColors.Wrap("FF6666", "[PCSR] 对手 [{0}] 已登顶完赛（用时 {1}），本局判负。")},
            {"chat.match.self_dnf", PcsrColors.Wrap("FF6666", "[PCSR] 你已阵亡，本局判负 (DNF)。")},
            {"chat.match.opp_dnf", PcsrColors.Wrap("55E673", "[PCSR] 对手 [{0}] 已阵亡，本局判胜！")},
            {"chat.match.self_timeout", PcsrColors.Wrap("FFCC66", "[PCSR] 未能在时限内完赛，本局判负 (DNF)。")},
            {"chat.match.opp_dc", PcsrColors.Wrap("FFCC66", "[PCSR] 对手 [{0}] 已掉线，本局作废，双方均不计分。")},
            {"chat.match.room_closing", PcsrColors.Wrap("FFD933", "[PCSR] 本局已结束，房间将在 {0} 秒后自动关闭。")},
            {"chat.match.settled", PcsrColors.Wrap("55E673", "[PCSR] 云端结算完成：当前 {0} ELO ({1})")},
            {"status.void_peak_tie", "双方几乎同时登顶，无法分辨先后，本局作废不计分"},
            {"status.network_retrying", "开赛请求遇到网络抖动，{0} 秒后自动重试..."},
            {"status.start_retrying", "开赛未生效，正在重新握手并重试 (第 {0}/{1} 次)..."},
            {"status.start_failed", "多次开赛均未生效 (网络或房间异常)，已退出房间，请重新匹配。"},

            // ---- 练习模式（离线单人跑图 + 后台匹配）----
            {"practice.btn.start", "开始练习"},
            {"practice.btn.stop", "结束练习"},
            {"practice.status.preparing", "正在启动离线练习局 [{0}]..."},
            {"practice.status.running", "练习中 [{0}] · 后台寻找对手"},
            {"practice.status.match_found_countdown", "匹配到 [{0}]！{1} 秒后返回主菜单接续排位..."},
            {"practice.status.switching", "正在返回主菜单并恢复在线连接..."},
            {"practice.status.validating", "正在确认对手房间是否仍可加入..."},
            {"practice.status.finished", "练习局已结束（本局不计分）"},
            {"practice.status.launch_rejected", "练习启动被拒绝（可能已有其它对局在进行）"},
            {"practice.status.launch_failed", "练习启动失败: {0}"},
            {"practice.status.switch_timeout", "接续排位超时，已回到待机"},
            {"practice.status.reconnect_failed", "恢复在线连接失败: {0}"},
            {"practice.status.handoff_failed", "接续排位失败: {0}"},
            {"practice.err.no_invite_code", "缺少房间号"},
            {"practice.err.ranked_unavailable", "排位链路不可用"},
            {"practice.err.launcher_unavailable", "练习启动器不可用"},
            {"practice.err.race_service_unavailable", "RaceService 尚未就绪"},
            {"practice.err.not_in_menu", "尚未回到主菜单"},
            {"practice.err.reconnect_exception", "重连请求异常: {0}"},
            {"practice.err.reconnect_rejected", "重连请求被拒绝"},
            {"practice.err.reconnect_timeout", "重连超时"},
            {"practice.err.network_failed", "网络连接失败"},
            {"practice.err.no_coroutine_host", "缺少协程宿主"},
            {"practice.err.load_screen_unavailable", "LoadingScreenHandler 不可用"},
            {"practice.err.load_airport_failed", "加载机场失败: {0}"},
            {"practice.err.airport_timeout", "等待机场场景超时"},
            {"practice.err.map_ready_timeout", "等待练习地图就绪超时"},
            {"practice.err.scene_name_unresolved", "无法解析地图场景名"},
            {"practice.err.direct_load_failed", "直连载图失败: {0}"},
            {"practice.status.handoff_join_failed", "匹配已失效: {0}"},
            {"practice.status.handoff_timeout", "接续排位超时，正在回到练习模式"},
            {"practice.status.handoff_retrying", "对手房间已失效，正在重新开始练习模式 (第 {0} 次)"},
            {"practice.status.candidate_stale", "对手房间已在匹配过程中结束，正在重新寻找..."},
            {"practice.chat.started", PcsrColors.Wrap("55E673", "[PCSR] 练习模式已开始（{0}），后台正在寻找对手...")},
            {"practice.chat.match_found", PcsrColors.Wrap("FFD933", "[PCSR] 匹配成功！{0} 秒后返回主菜单接续排位...")},
            {"practice.chat.error", PcsrColors.Wrap("FF6666", "[PCSR] 练习模式: {0}")},
            {"practice.chat.handoff_retry", PcsrColors.Wrap("FFD933", "[PCSR] 接续排位失败（{0}），已重新开始练习模式。")},
            {"practice.ingame.clock", "练习 {0} · 已匹配 {1}"},
            {"practice.hud.title", "练习模式"},
            {"practice.hud.note", "离线单人 · 不计分"},
            {"practice.hud.matched_found", "已找到对手"},
            {"practice.hud.clock_caption", "已匹配时长"},
            {"practice.hud.ruleset", "{0}"},
            {"practice.hud.phase.preparing", "正在启动离线练习局…"},
            {"practice.hud.phase.running", "后台寻找对手中…"},
            {"practice.hud.phase.match_found", "已找到对手，即将返回主菜单"},
            {"practice.hud.phase.switching", "正在返回主菜单并重连…"},
            {"practice.hud.found_host", "对手 {0} · 即将返回主菜单"},

            {"chat.rated.mismatch", PcsrColors.Wrap("FFD933", "[PCSR] 双方计分设置不一致，本局按不计分处理。")},
            {"chat.custom_rules.unrated", PcsrColors.Wrap("FFD933", "[PCSR] 本局房间带有自定义规则 ({0})，已强制改为不计分。对局仍正常进行，胜负照常显示，双方 ELO 均不变动。")},
            {"chat.custom_rules.opp_dirty", PcsrColors.Wrap("FFD933", "[PCSR] 对手报告本局房间带有自定义规则，已强制改为不计分。对局仍正常进行，双方 ELO 均不变动。")},
            {"status.custom_rules_unrated", "房间带自定义规则，本局不计分 (胜负照常显示)"},
            {"status.void_no_score", "本局作废，不计分"},
            {"status.room_hijacked_void", "检测到对局房间被第三方占用，本局已作废。"},
            // 赛中离房 = 判负，高亮为「对手主动离开」（深绿 1E7E45）
            {"chat.leave.opp", PcsrColors.Wrap("1E7E45", "[PCSR] 对手 {0} 主动退出对局，本局判你获胜。")},

            // ---- 赛后结算面板文本 ----
            {"post.elo.auth_suffix", "| 云端核验总分 {0}"},
            {"post.elo.drift", "| 算分基点漂移: 本地预估 {0} -> {1}，以云端权威 {2} 为准"},
            {"report.detail.estimated", "(明细为本地预估)"},

            // 防刷分提示
            {"antiboost.unrated", "好友练习模式 (不计 ELO)"},
            {"antiboost.self", "检测到自建小号对局 (本次不计 ELO)"},
            {"antiboost.gap", "双方分差过大 (>650)，ELO 结算权重降低"},
            {"antiboost.limit", "防刷分触发：30分钟内同对手超过3局 (0 ELO)"},
            {"antiboost.half", "短时间重复匹配同对手：本局 ELO 权重减半"},

            // ---- RankedWindow 窗口 / 面板 ----
            {"win.subtitle", "PCSR 1v1 实时排位中心"},
            {"win.box.ruleset", "赛制与房间"},
            {"win.box.match", "对局状态与实时队列"},
            {"win.box.board", "全服实时天梯"},
            {"win.box.queue", "实时匹配情况"},
            {"win.box.history", "我的历史战绩"},
            {"win.board.col.rank", "名次"},
            {"win.board.col.player", "选手"},
            {"win.board.col.tier", "段位"},
            {"win.board.col.elo", "ELO"},
            {"win.board.col.record", "总战绩"},
            {"win.board.col.modes", "全山标准 / 高难天阶 / 单群系冲刺"},
            {"win.board.record", "{0}W / {1}L"},
            {"win.board.modes", "全山 {0}-{1}   天阶 {2}-{3}   冲刺 {4}-{5}"},
            // --- 实时匹配队列（三赛制拆分 + 天阶细分）---
            {"win.queue.refreshed", "最近刷新 {0}"},
            {"win.queue.no_data", "尚未获取到云端队列数据"},
            {"win.queue.empty", "当前没有玩家在玩 PCSR"},
            {"win.queue.local_only", "云端不可达 · 仅显示本机状态"},
            {"win.queue.detail.row", "{0}   共 {1} 人 · 匹配中 {2} · 激战中 {3}"},
            // --- 汇总区 ---
            {"win.queue.total", "正在玩 PCSR {0} 人   ·   匹配中 {1}   ·   激战中 {2}"},
            {"win.queue.mine_queuing", "我正在排队: {0}   已匹配 {1}"},
            {"win.queue.mine_idle", "当前赛制: {0}   （未在排队）"},
            {"win.queue.mode.std", "全山标准"},
            {"win.queue.mode.asc", "高难天阶"},
            {"win.queue.mode.spr", "单群系冲刺"},
            {"win.queue.cell", "共 {0} 人 · 匹配中 {1} · 激战中 {2}"},
            // --- view 切换 + 详情态 ---
            {"win.queue.view.detail", "天阶明细"},
            {"win.queue.view.summary", "汇总"},
            {"win.queue.detail.empty_all", "当前没有玩家在排队"},
            {"win.history.loading", "正在获取历史战绩..."},
            {"win.history.empty", "还没有云端历史战绩记录"},
            // --- 历史战绩筛选 + 计数 ---
            {"hud.map.hidden", "已隐藏地图"},
            {"hud.mask.seed", "已隐藏 (盲打)"},
            {"hud.mask.route", "已隐藏路线"},
            {"win.history.filter.empty", "当前筛选条件下没有对局"},
            {"win.history.count_filtered", "筛选 {0} / 共 {1} 局 · 点击查看战报"},
            {"win.history.win", "胜"},
            {"win.history.loss", "负"},
            {"win.history.void", "作废"},
            {"hud.btn.refresh_history", "刷新战绩"},
            {"win.lbl.mult2", "ELO 倍率 {0}x"},

            // ---- 玩家档案 ----
            {"profile.window.title", "玩家档案"},
            {"profile.title", "{0} 的资料卡"},
            {"profile.meta", "全服排名 {0}   |   " + PcsrColors.WrapNum("{1}", "{2}") + "   |   当前分数 " + PcsrColors.WrapNum("0B5FA5", "{3}") + " ELO   |   历史最高分 " + PcsrColors.WrapNum("{4}", "{5}") + " ELO"},
            {"profile.body", "总战绩: " + PcsrColors.WrapNum("1E7E45", "{0}胜") + " " + PcsrColors.WrapNum("C62828", "{1}负") + "   胜率 {2}%   当前连胜 " + PcsrColors.WrapNum("{3}", "{4}") + "   最长连胜 " + PcsrColors.WrapNum("1E7E45", "{5}") + "   累计 {6} 局"},
            {"profile.modes", PcsrColors.WrapBold("0B5FA5", "全山标准") + "  {0} 局  " + PcsrColors.Wrap("8A93A5", "({1}W-{2}L · {3}%)") + "\n" + PcsrColors.WrapBold("7B4BC4", "高难天阶") + "  {4} 局  " + PcsrColors.Wrap("8A93A5", "({5}W-{6}L · {7}%)") + "\n" + PcsrColors.WrapBold("C06A00", "单群系冲刺") + "  {8} 局  " + PcsrColors.Wrap("8A93A5", "({9}W-{10}L · {11}%)")},
            {"profile.favorite", "最爱群系: {0}   最讨厌群系: {1}\n最常玩难度: {2}   最常玩模式: {3}"},
            {"profile.biome.label", "最爱群系（可自选）"},
            {"profile.disliked.label", "最讨厌群系（可自选）"},
            {"profile.disliked.conflict", "最讨厌群系不能与最爱群系相同，已保留原选择。"},
            {"profile.pref.saved", "偏好已保存并同步到云端天梯。"},
            // ---- 档案 Tab 与 PB/平均切换 ----
            {"profile.tab.overview", "概览"},
            {"profile.tab.bests", "最佳时间"},
            {"profile.tab.prefs", "偏好设置"},
            {"profile.pb.allpeak", "全山标准 PB"},
            {"profile.pb.bpt", "最佳可能时间"},
            {"profile.pb.ascent7", "天阶 7 PB"},
            {"profile.pb.ascent8", "天阶 8 PB"},
            {"profile.pb.unset", PcsrColors.Wrap("8A93A5", "未达成")},
            {"profile.pb.table_header", "群系"},
            {"profile.pb.col_sprint", "冲刺 PB"},
            {"profile.pb.col_segment", "赛段 PB"},
            // 多胜局 → 平均模式
            {"profile.pb.col_at", "达成时间"},
            {"profile.pb.mode.best", "最佳"},
            {"profile.pb.mode.avg", "平均"},
            {"profile.avg.time", "平均完赛时间"},
            {"profile.avg.allpeak", "全山标准平均时间"},
            {"profile.avg.ascent7", "天阶 7 平均时间"},
            {"profile.avg.ascent8", "天阶 8 平均时间"},
            {"profile.avg.samples", "完赛次数 {0}"},
            // 赛段平均列
            {"profile.avg.runs", "完成次数 {0}"},
            {"profile.avg.runs_col", "完赛次数"},
            {"profile.pb.col_segment_avg", "平均赛段时间"},
            {"profile.pb.at_unset", "--"},
            {"profile.pb.at", "达成于 {0}"},
            {"profile.bpt.route", "最优路线: {0}"},
            {"profile.bpt.missing", "缺 {0}"},
            // 国籍
            {"profile.country.label", "国籍"},
            {"profile.country.unset", "未设置"},
            {"profile.country.saved", "国籍已保存"},
            // ---- 战报回看窗口 ----
            {"report.window.title", "历史战报回看"},
            {"report.box.splits", "赛段用时对比"},
            {"report.splits.missing", "该局分段未存档（本地与云端都没有记录），下方仅显示结算信息。"},
            {"report.used_time", "用时 {0}"},
            {"report.progress", "进度 {0}% vs {1}%"},
            {"report.opponent", "对手 {0}"},
            {"report.opponent_unknown", "(未知对手)"},
            {"report.settled_at", "结算于 {0}"},
            {"report.rated_extra", "倍率 {0}x   ·   对手分 {1}"},
            {"report.detail.total_only", "总分 {0} → {1}   |   该局算分明细未存档, 仅云端总分可用"},
            {"report.source.local", "数据来源: 本机战报归档（完整分段）"},
            {"report.source.cloud", "数据来源: 云端战报分段"},
            {"report.source.history", "数据来源: 云端历史记录（该局分段未存档）"},
            {"profile.no_data", "暂无数据"},

            {"profile.nick.label", "PCSR 昵称"},
            {"profile.nick.hint", "2~16 个字符，可用中英文/数字/空格/_ - .·，留空则显示 Steam 昵称；每 24 小时可改一次。"},
            {"profile.nick.save", "保存昵称"},
            {"profile.nick.saved", "昵称已更新并同步到云端天梯。"},
            {"profile.nick.failed", "昵称保存失败: {0}"},
            {"profile.nick.offline", "当前离线或未连接云端，无法修改昵称。"},
            {"profile.no_steam", "未获取到 SteamID，无法打开云端档案。"},
            {"profile.steam_only", "还没有云端档案，先打一局排位吧。"},

            // ---- ELO breakdown efficiency overlay (additions) ----
            {"win.btn.profile", "我的档案"},
            {"post.elo.detail2", "赛前 {0}  ->  当前 {1}   |   基础变动: {2}   |   进度补偿: {3}   |   保底修正: {4}   |   我方进度: {5}% vs 对手: {6}%"},
            {"post.elo.pending", "本地预估 {0} {1}，等待云端核验中"},
            {"post.tier.changed", "   <size=70%>" + PcsrColors.Wrap("1E7E45", "(段位变动)") + "</size>"},
            {"post.splits.missing", "未记录"},
            {"post.splits.unreached", "未到达"},
            {"post.splits.stopped", "止步 {0}%"},

            // ---- RankedWindow 窗口 / 面板（additions） ----
            {"win.lbl.format", "赛制选择"},
            {"win.lbl.ascent", "天阶难度"},
            {"win.lbl.invite", "好友房间码"},
            {"win.room.none", "当前未在房间中   |   我的段位: " + PcsrColors.WrapNum("{0}", "{1}") + " ({2} ELO · 胜率 {3}%)"},
            {"win.room.info", "房间: {0}   |   地图: #{1} ({2})   |   难度: {3}   |   种子: {4}"},
            {"win.room.blind", "房间: {0}   |   难度: {1}"},
            {"win.board.open_full", "查看完整天梯榜"},
            {"win.board.window.title", "全服实时天梯榜"},
            {"win.board.my_rank", "我的排名 {0}"},
            {"win.board.elo_unit", "ELO"},
            {"win.board.my_winrate", "胜率 {0}%"},
            {"win.history.count_scroll", "共 {0} 局 · 可滚动 · 点击查看战报"},
            {"win.history.col.verdict", "胜负"},
            {"win.history.col.mode", "难度 · 群系"},
            {"win.history.col.opponent", "对手"},
            {"win.history.col.delta", "分差"},
            {"win.history.col.elo", "ELO"},
            {"win.history.col.time", "时间"},
            {"win.history.elo_chart", "ELO 走势"},
            {"win.history.chart_range", "最高 {0} · 最低 {1} · 波动 {2}{3} 分"},
            {"win.history.chart_empty", "局数不足，打完两局就能看到走势"},
            // 档案 PB 拉取态
            {"profile.pb.source", "数据来自云同步"},
            {"profile.pb.source.loading", "正在从云端拉取..."},
            {"profile.pb.source.failed", "PB 拉取失败（不影响战绩）"},
            {"profile.pb.source.empty", "云端暂无该玩家的 PB 记录"},
            {"win.board.empty", "暂无云端天梯数据（点击刷新重试）"},
            {"win.board.you_tag", PcsrColors.Wrap("1B8449", " [我]")},
            {"win.btn.help", "PCSR 手册"},

            // ---- 帮助文档弹窗 ----
            {"handbook.window.title", "PCSR 手册"},
            {"handbook.tab.quick", "快速开始"},
            {"handbook.tab.rules", "赛制与规则"},
            {"handbook.tab.settings", "模组设置"},
            {"handbook.tab.about", "关于 PCSR"},
            {"handbook.footer.cloud.online", "云端已连接"},
            {"handbook.footer.cloud.unconfigured", "云端未配置"},
            {"handbook.footer.cloud.outdated", "有新版本可用"},
            {"handbook.footer.cloud.blocked", "需要更新模组"},
            {"handbook.footer.cloud.unknown", "云端状态未知"},
            {"handbook.footer.version", "PeakCSR v{0}"},
            {"handbook.footer.env", "游戏 {0} · 地图集 {1}"},
            {"handbook.footer.env.unknown", "游戏 -- · 地图集 --"},
            {"handbook.quick.step1", "1. 打开排位中心\n点击主菜单右侧路牌柱顶部的「PCSR 1v1」木牌，或随时按下快捷键 F10 即可打开/收起排位中心。"},
            {"handbook.quick.step2", "2. 挑选赛制与开始匹配\n在左上角「赛制设置」中选择模式（全山标准 / 高难天阶 / 单群系冲刺）与天阶难度，确认开启「● 计分赛」后，点击右上角「开始匹配 PCSR 1v1 排位」即可自动搜房或建房。"},
            {"handbook.quick.step3", "3. 边练边排，告别干等\n等待对手太无聊？将计分开关切换为「○ 练习模式(不计分)」，点击旁边的开始练习即可进入离线单人跑图！在你练习期间，后台会自动帮你盯紧排位大厅——一旦发现匹配对手，屏幕将倒计时 3 秒并自动带你切回线上完成握手开赛，并恢复计分赛设定。"},
            {"handbook.quick.step4", "4. 好友切磋与赛中换图\n• 好友约战：可点击「创建私密房」生成专属房间码发给好友，或输入房间码点击「加入房间」（私密房默认不计分，放心切磋）。\n• 投票换图：在跑图途中按 F10 打开面板点击「发起换图投票」，对方在 30 秒内同意后，本局作废不计分，3 秒后双方回到主菜单并沿用当前赛制重新匹配（优先撞回原对手）。投票与重开期间不能改赛制、取消匹配或投降。"},
            {"handbook.quick.step5", "5. 个人档案与常用热键\n• 点击标题栏「我的档案」可设置 PCSR 专属昵称、国籍旗帜、最爱/最讨厌群系，并查看全赛段 PB 与全山理论极限时间（BPT）。\n• 常用热键：F10 开关排位面板 ｜ Esc 关闭当前弹窗 ｜ Ctrl + F9 开关独立实时日志窗口。"},
            {"handbook.rules.modes.title", "一、三大核心赛制与难度倍率"},
            {"handbook.rules.modes.body", "• 全山标准：从海岸一路攀登至顶峰的完整速通对抗。支持菜鸟新人与标准顶峰难度。\n• 高难天阶：在天阶 1 到天阶 8 的严苛词条下挑战全山登顶！难度越高 ELO 结算倍率越高，获胜保底分同步提升。\n• 单群系冲刺：随机抽取单个群系赛段进行短途爆发冲刺，节奏极快，结算倍率按全山的 0.22x 折算；若随机到火山/雾沼路线，倍率额外乘 1.80x（即 0.396x）。\n  小提示：天阶 8 的冲刺局不会抽到火山/熔炉/雾沼/城塞，因为该路线没有出口篝火、而顶峰在天阶 8 必须走天底；天阶 4~7 若抽到该路线，顶峰会保底生成一支信号棒供收尾完赛。"},
            {"handbook.rules.mult.col1", "难度"},
            {"handbook.rules.mult.col2", "ELO 倍率"},
            {"handbook.rules.mult.sprint", "单群系冲刺"},
            {"handbook.rules.mult.sprint_summit", "单群系冲刺（火山/雾沼）"},
            {"handbook.rules.fair.title", "二、核心对局法则（盲打 + 一命胜负）"},
            {"handbook.rules.fair.body", "• 盲打与隐私保护：结算前全程隐藏地图编号、群系名称与种子；跑图期间隐藏对手的 3D 幽灵模型、道具栏与额外体力条，杜绝背板与跟跑。\n• 一命通关：排位全程禁止复活！对手阵亡、点击投降或按 Esc 主动退回主菜单，你将立即获胜；若双方登顶时间差在 16ms（一帧采样分辨力）以内，则判为同时登顶平局，本局作废不扣分。\n• 断线保护观察窗：赛中若遇网络波动掉线，系统将冻结胜负判定并开启 30 秒重连观察窗；超时无法恢复则判为作废局，双方均不扣分。"},
            {"handbook.rules.elo.title", "三、零和 ELO、进度补偿与段位体系"},
            {"handbook.rules.elo.body", "• 原版分数继承：首次游玩 PCSR 时，会根据你原版 PEAK RANKED 的历史 ELO 自动软折算初始种子分（但限制在 850 ~ 1500 分），前 10 局为定级赛，分数波动会更大。\n• 攀爬进度补偿：不止看输赢！胜方登顶时领先对手越远加分越多，进度差达 25% 即满（全山 +6 分、单群系 +2 分）；败方只要爬升超过 30% 即可按完成度与高度差享受惜败减免！"},
            {"handbook.rules.tiers.caption", "六大段位（含三级小段细分）："},
            {"handbook.rules.tiers.col1", "段位"},
            {"handbook.rules.tiers.col2", "分数门槛"},
            {"handbook.rules.tiers.col3", "小段细分"},
            {"handbook.rules.tiers.range", "{0} - {1}"},
            {"handbook.rules.tiers.top", "{0}+"},
            {"handbook.rules.tiers.nodiv", "不细分"},
            {"handbook.rules.tiers.div", "I {0}+ / II {1}+ / III {2}+"},
            {"handbook.rules.record.title", "四、全维度 PB 台账与赛后分段对比"},
            {"handbook.rules.record.body", "• 全维度 PB 记录：自动追踪全山标准、天阶 7 / 天阶 8 PB、单群系冲刺，以及全山途中每一段的净用时，支持最佳与平均切换展示，全部精确到毫秒并记录达成日期。破纪录时还有横幅提醒。\n• 最佳时间推算：把你的历史最快赛段按山体分层组合，算出理论上的全山极限时间（BPT）和当前最优路线。\n• 赛后分段对比：胜负落定后立刻弹出战报，逐赛段并列双方单段用时、累计用时与差值。配合进度条动画与 ELO 数字滚动，一眼看清这局是怎么赢、又输在了哪里。"},
            {"handbook.rules.anti.title", "五、公平竞赛与防刷分机制"},
            {"handbook.rules.anti.body", "• 防刷分保护：30 分钟内与同一对手交手第 3 局积分权重减半，第 4 局起不结算 ELO；双方分差超过 650 分时权重同样减半。\n• 恶性漏洞封堵：排位局已针对破坏速通平衡的两大恶性物理漏洞实施了拦截，触发漏洞或篡改客户端将直接作废本局并记入云端处罚台账。"},
            {"handbook.set.sec.regular", "常规"},
            {"handbook.set.sec.cloud", "云端接入点"},
            {"handbook.set.sec.advanced", "高级 · 诊断"},
            {"handbook.set.endpoint.title", "接入点"},
            {"handbook.set.endpoint.desc", "决定模组网络请求走哪个后端。改完立即生效，不用重启游戏或模组。"},
            {"handbook.set.endpoint.auto", "自动（推荐）"},
            {"handbook.set.endpoint.direct", "直连 Cloudflare"},
            {"handbook.set.endpoint.legacy", "旧版自建隧道"},
            {"handbook.set.endpoint.note", "自动（推荐）= 优先使用模组官方优先中转（国内可直连），中转不可达时自动切换到 Cloudflare 官方直连。直连 Cloudflare = 只走官方后端，国内裸连会超时，需要自备代理。旧版自建隧道 = 早期自建节点，仅作高级备用，已不保证可用。"},
            {"handbook.set.sec.advanced.hint", "以下选项仅用于排查问题，正常游玩建议保持默认。"},
            {"handbook.set.lang.title", "界面语言"},
            {"handbook.set.lang.desc", "启动游戏时默认使用的界面语言。游戏内仍可点标题栏按钮随时热切换中英文。"},
            {"handbook.set.lang.on", "简体中文"},
            {"handbook.set.lang.off", "English"},
            {"handbook.set.menukey.title", "排位中心快捷键"},
            {"handbook.set.menukey.desc", "按下此键开关 PCSR 排位中心，默认为 F10。"},
            {"handbook.set.sfx.title", "启用 PCSR 音效"},
            {"handbook.set.sfx.desc", "倒计时、胜负、投票、PB 突破与按钮点击音效的总开关。"},
            {"handbook.set.vol.title", "音效音量"},
            {"handbook.set.vol.desc", "PCSR 音效的音量系数，与游戏本体音效滑条相乘。"},
            {"handbook.set.toggle.on", "开启"},
            {"handbook.set.toggle.off", "关闭"},
            {"handbook.set.key.capture", "请按键…"},
            {"handbook.set.streamer.title", "主播模式"},
            {"handbook.set.streamer.desc", "游戏内 HUD 里对手的 ID 一律替换成随机化名。只影响本地显示，不改战绩与上报。"},
            {"hud.alias.opponent", "童子军"},
            {"handbook.about.why.title", "为什么诞生了 PeakCSR？"},
            {"handbook.about.why.body", "原版 PEAK RANKED 为《PEAK》带来了极佳的计时与联机框架，但它的排位模式（Ghost Duel）只是异步挑战历史幽灵录像，而真正支持同屏对抗的实时赛（Live Race）却是不计分的娱乐房。\n受 MCSR（Minecraft Speedrunning Ranked）启发，PeakCSR 将同种子实时 1v1 同步竞速 + 一命通关博弈 + 零和 ELO 全服天梯深度结合，只为还原最纯粹、最心跳加速的速通竞技体验！"},
            {"handbook.about.data.title", "数据安全与游玩建议"},
            {"handbook.about.data.body", "• 离线容错不丢分：所有赛后战报与个人最佳纪录均具备本地归档与待补传队列。即使结算瞬间遇到网络波动，恢复连接后也会在后台自动补传同步。\n• 网络环境建议：模组默认使用官方优先中转，玩家无需自备代理即可直连云端，中转不可达时自动切换到 Cloudflare 官方直连。若两条通道都异常，可稍后重试或开启游戏加速器。"},
            {"handbook.about.credit.title", "制作、依赖与致谢"},
            {"handbook.about.credit.body", "• 模组开发：OBSANEX\n• 特别致谢：感谢 @RidgeTester 为模组反馈并测试出了大量 Bug，没有这些反馈就没有现在的稳定性。\n• 感谢 @KestrelRunner 开发的 PEAK RANKED 提供极其出色的底层 Live Race 联机同步与原生 UI 基础设施\n• 感谢 MCSR（Minecraft Speedrunning Ranked）社区带来的赛制灵感。\n• 运行依赖：BepInEx 5.4.75301 ｜ PEAK RANKED 1.6.0（Live Race 联机服务与原生 UI 组件）\n• 素材授权：国旗图标基于 Twemoji 开源图形构建（遵循 CC-BY 4.0 协议）；音效来源与权利归属见下方免责声明。\n• 开源协议：GNU AGPL-3.0。本模组完全免费，请勿重新打包或出售，也请勿将本模组或其素材用于任何商业用途。"},
            {"common.copy", "复制"},
            {"handbook.about.portal.title", "社区、门户与反馈"},
            {"handbook.about.portal.body", "问题、建议与 Bug 反馈都欢迎，GitHub 提 Issue 或加 QQ 群都可以；反作弊细则见仓库 docs/PCSR_ANTI_CHEAT.md。\n以下链接点击后可直接用系统浏览器打开；若无法唤起浏览器，请点旁边的复制再手动粘贴。"},
            {"handbook.about.portal.site", "打开 PeakCSR 天梯网站门户"},
            {"handbook.about.portal.github", "打开 GitHub 仓库"},
            {"handbook.about.portal.afdian", "打开爱发电主页"},
            {"handbook.about.portal.qq", "复制 QQ 群号"},
            {"handbook.about.portal.qq_hint", "QQ 交流群：123456789"},
            {"handbook.about.portal.qq_qr", "扫描下方二维码可直接加入 PCSR 交流群："},
            {"handbook.about.sponsor.title", "赞助支持"},
            {"handbook.about.sponsor.body", "PeakCSR 是完全免费的开源项目，不做任何付费解锁，也不会因为停止赞助而减少功能。\n如果这个模组给你带来了更好的游戏竞速体验，欢迎通过下方渠道请作者喝杯奶茶——捐款纯属自愿，不影响任何游戏内容。"},
            {"handbook.about.sponsor.afdian", "爱发电（推荐，可留言）"},
            {"handbook.about.sponsor.wechat", "微信支付收款码（扫码即可，金额随意）"},
            {"handbook.about.sponsor.missing", "（二维码资源缺失）"},
            {"handbook.about.notice.title", "免责声明"},
            {"handbook.about.notice.affiliation", "PeakCSR 是一个独立的附加模组，与 KestrelRunner（《PEAK RANKED》作者）及 Landfall 均无隶属或背书关系。底层 Live Race（实时竞速）基础设施的全部功劳归 KestrelRunner 所有。"},
            {"handbook.about.notice.sfx", "本模组中所有倒计时、对局事件及界面音效均取自《Minecraft（Java 版）》，版权归 Mojang Synergies AB / Microsoft 所有。\n这些音效在本免费、非商业的同人作品中使用，其权利仍归原权利人所有。本模组仅将其原样打包用于模组内播放，不主张任何所有权。\n如您是权利人且对此有疑问，请提交 Issue 或直接联系我，我会尽快处理。"},

            // ---- 统一确认弹窗 ----
            {"win.btn.ok", "知道了"},
            {"win.btn.confirm", "确认"},
            {"win.btn.cancel", "取消"},
            {"win.prompt.forfeit", "确认投降？本局将判负并扣除 ELO。"},

            // ---- 刷新 + 云端状态 + 赛后 + 档案昵称 ----
            {"hud.btn.refresh_board", "刷新榜单"},
            {"cloud.unconfigured", "未配置云端天梯 URL（仅本地签名存档生效）"},
            {"cloud.loading", "正在同步全服天梯数据..."},
            {"cloud.updated", "已同步全服天梯 ({0} 名选手)"},
            {"cloud.pending", "战报已签名上报，等待对手战报或原版后端交叉核验..."},
            {"cloud.pending_queue", "[{0} 局待云端核验]"},
            {"cloud.unreachable", PcsrColors.Wrap("FFD933", "[PCSR] 云端天梯暂时不可达：本局分数已在本机生效，稍后会自动补传。")},
            {"cloud.settled", "云端权威校验通过 ({1})！最新 ELO: {0}"},
            {"cloud.voided", "本局已作废，云端分数未变动: {0}"},
            {"cloud.error", "云端连接提示: {0}"},
            {"post.title.win", "PCSR 1v1 排位胜利！"},
            {"post.title.loss", "PCSR 1v1 排位落败"},
            {"post.title.void", "PCSR 1v1 对局作废"},
            {"post.subtitle", "房间 {0}  ·  {1}  ·  地图 #{2} ({3})  ·  种子 {4}"},
            {"post.elo.void_detail", "赛前 {0} -> 当前 {0} | 本局作废: 双方均不加减分, 不计胜负 | 我方进度: {1}% vs 对手: {2}%"},
            {"custom_rules.desc.custom", "自定义规则 x{0}"},
            {"custom_rules.desc.revive", "复活已开启"},
            {"custom_rules.opp_reported", "对手报告规则非原版"},
            {"post.box.elo", "ELO 积分结算与段位进度"},
            {"post.box.splits", "赛段用时对比 (Splits Comparison)"},
            {"post.splits.col_seg", "赛段"},
            {"post.splits.col_my_seg", "我方单段"},
            {"post.splits.col_opp_seg", "对方单段"},
            {"post.splits.col_seg_delta", "单段差值"},
            {"post.splits.col_my_cum", "我方累计"},
            {"post.splits.col_opp_cum", "对方累计"},
            {"post.splits.col_cum_delta", "累计差值"},
            {"post.splits.empty", "本局无分段营火打卡记录（或提前结束）"},
            {"post.btn.close", "关闭战报"},
            {"post.btn.rematch", "再来一局 (继续匹配)"},
            {"post.btn.menu", "返回主菜单"},
        };

        // ---------------------------------------------------------------
        // EnStrings：与中文表 1:1 对应的英文版（键集相同）。
        // ---------------------------------------------------------------
        private static readonly Dictionary<string, string> EnStrings = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // ---- General ----
            {"app.brand", "PeakCSR"},
            {"hud.format.standard", "Full Peak"},
            {"hud.format.hardcore", "Hardcore Ascent"},
            {"hud.format.sprint", "Biome Sprint (0.22x)"},

            // ---- HUD / Board / Status ----
            {"hud.invite.join", "Join Code"},
            {"hud.invite.host", "Create Private"},
            {"hud.invite.rated", "Rated"},
            {"hud.invite.unrated", "Unrated"},
            {"hud.status", "Status: {0}"},
            {"hud.seed.hidden", "HIDDEN (Blind)"},
            {"hud.opponent", "Opponent: {0} ({1} ELO · {3}) {2}"},
            {"hud.verified.ok", PcsrColors.Wrap("55E673", "[PCSR Verified]")},
            {"hud.verified.wait", PcsrColors.Wrap("FFD933", "[Handshaking...]")},
            {"hud.progress", "Climb Progress: You {0}%  vs  Rival {1}%  (" + PcsrColors.Wrap("{2}", "{3}{4}%") + ")   |   Win Rate: {5}%"},
            {"hud.vitals", "Rival Vitals: Health {0}%  |  Stamina {1}%  {2}"},
            {"hud.state.down", PcsrColors.Wrap("FF4444", "[PASSED OUT]")},
            {"hud.state.climbing", "[Climbing]"},
            {"hud.btn.queue", "Queue PCSR 1v1 Live Ranked"},
            {"hud.btn.cancel_queue", "Cancel Queue / Leave Room"},
            {"hud.btn.forfeit", "Forfeit (-ELO)"},
            {"hud.btn.reroll", "Vote Reroll Map (30s)"},
            {"hud.btn.reroll_waiting", "Waiting Opponent Vote ({0}s)..."},
            {"hud.btn.reroll_unlock", "Reroll unlocks in {0}s"},
            {"hud.btn.reroll_locked", "Reroll after race starts"},
            {"hud.btn.reroll_accept", "✓ Agree Reroll"},
            {"hud.btn.reroll_decline", "✕ Decline"},
            {"hud.btn.queue_next", "Queue Next 1v1"},
            {"hud.btn.void_requeue", "Queue Next 1v1"},
            {"hud.void.notice", "This match is VOID: no ELO change, no W/L for either side."},
            {"sign.queuing", PcsrColors.Wrap("FF6B2B", "PCSR 1v1") + "  <size=80%>• QUEUING ({0})</size>"},
            {"sign.idle", PcsrColors.Wrap("{0}", "PCSR 1v1") + "  <size=82%>• {1} ELO</size>"},
            {"win.opponent.placeholder", "Waiting..."},

            // ---- Common ----
            {"common.anonymous", "Anonymous"},

            // ---- Tiers ----
            {"tier.sherpa", "SHERPA"},
            {"tier.alpinist", "ALPINIST"},
            {"tier.climber", "CLIMBER"},
            {"tier.hiker", "HIKER"},
            {"tier.scout", "SCOUT"},
            {"tier.tenderfoot", "TENDERFOOT"},
            {"tier.short.sherpa", "SHERPA"},
            {"tier.short.alpinist", "ALPINIST"},
            {"tier.short.climber", "CLIMBER"},
            {"tier.short.hiker", "HIKER"},
            {"tier.short.scout", "SCOUT"},
            {"tier.short.tenderfoot", "TENDERFOOT"},

            // ---- Ranked window: ruleset ----
            {"ascent.name.tenderfoot", "Tenderfoot"},
            {"ascent.name.peak", "Standard Peak"},
            {"ascent.name.numbered", "Ascent {0}"},
            {"ascent.short.tenderfoot", "Tenderfoot"},
            {"ascent.short.peak", "Peak"},
            {"ascent.short.numbered", "Ascent {0}"},

            {"format.standard.full", "Standard Full Peak ({0})"},
            {"format.hardcore.full", "Hardcore Peak ({0})"},
            {"format.sprint.full", "Biome Sprint ({0})"},
            {"format.short.standard", "Full Peak"},
            {"format.short.hardcore", "Hardcore"},
            {"format.short.sprint", "Sprint"},

            {"browse.pcsr.rated", "RATED"},
            {"browse.pcsr.unrated", "UNRATED"},
            {"browse.pcsr.noghost", "No ghost"},
            {"browse.pcsr.custom", "Custom rules"},
            {"browse.pcsr.voice", "Voice"},

            // ---- Status text ----
            {"status.ready", "Ready - pick a ruleset and queue up"},
            {"status.not_ready", "RaceService not ready, enter Main Menu first."},
            {"status.searching", "Searching [{0}] 1v1 lobbies... (Elapsed {1})"},
            {"status.found_joining", "Found PCSR 1v1 lobby [{0}], joining..."},
            {"status.joining_code", "Joining room [{0}] via invite code..."},
            {"status.code_empty", "Please enter a valid room invite code!"},
            {"status.creating", "Creating PCSR 1v1 room..."},
            {"status.creating_private", "Creating private 1v1 room (unrated)..."},
            {"status.waiting_opp", "Room [{0}] waiting for opponent (1/2) · {1}"},
            {"status.error", "Matchmaking error: {0}"},
            {"status.kick_vanilla", "Removed non-PeakCSR player [{0}]. Waiting for ranked opponent..."},
            {"status.host_not_pcsr", "The room host is not running PeakCSR (or this is not a ranked room). Left the room automatically; please queue again."},
            {"status.legacy_room_skipped", "This room was created by an older PeakCSR version and cannot be told apart from a vanilla room. Left the room; please update both clients and queue again."},
            {"status.non_pcsr_room_skipped", "This is not a PeakCSR ranked room. Left the room automatically; please queue from the PeakCSR panel."},
            {"status.start_needs_session", "Cannot start: no active PeakCSR session. Please queue from the PeakCSR panel instead of starting the room directly."},
            {"status.verified_starting", "Opponent verified ({0} ELO)! Launching synchronized 1v1..."},
            {"status.matched_starting", "Matched vs {0} ({1} ELO)! Starting..."},
            {"status.ruleset_mismatch", "Ruleset mismatch, left the room (host: {0} / local: {1})."},
            {"status.version_plugin_block", "Cannot start: mod versions differ (opponent: {0} / local: {1}). Update to the same version and requeue."},
            {"status.version_protocol_block", "Cannot start: wire protocol differs (opponent: {0} / local: {1}). The old client must be updated."},
            {"status.version_outdated_block", "Cannot connect: this mod is outdated. Please update to {0} or newer."},
            {"status.version_unknown_block", "Cannot start: opponent did not report a mod version, compatibility unconfirmed. Both sides must update to {0} and requeue."},
            {"status.mod_block", "Cannot queue: unallowed mods detected ({0}). Disable them and retry, or use a private room / practice mode (unrated)."},
            {"status.mod_opponent_block", "Cannot start: the opponent has unallowed mods ({0}). This match cannot be ranked; ask them to disable them and requeue."},
            {"status.version_below_min_block", "Cannot start: your mod version {1} is below the cloud minimum {0}. Please update and requeue."},
            {"status.env_mismatch", "Opponent lobby found but game content differs. Local ver {0} · mapset {1}."},
            {"status.kick_disabled", "Removing players / banning is disabled inside PeakCSR ranked rooms. Leave the room to end the match."},
            {"status.start_needs_opponent", "Cannot start: only 1 player in the room. Wait for an opponent to join."},
            {"status.start_blocked_outside_pcsr", "Cannot start: a PeakCSR match is in progress. Finish or cancel it first."},
            {"win.lbl.env", "Env: ver {0} · mapset {1}"},
            {"status.closed", "Match closed."},
            {"status.loading_island", "Loading island & waiting for both runners to wake up..."},
            {"status.countdown", "Synchronized countdown: {0}s"},
            {"status.running", "LIVE 1v1 RUNNING vs {0} ({1} ELO)"},
            {"status.reroll_sent", "Map reroll vote sent! Waiting for opponent (30s)..."},
            {"status.reroll_declined", "Opponent declined map reroll. Keep climbing!"},
            {"status.reroll_timeout", "Map reroll vote timed out (30s). Keep climbing!"},
            {"status.reroll_passed", "Vote passed! This match is voided and restarts from the main menu in 3s..."},
            {"status.win.peak", "VICTORY! You reached the peak first in {0}s!"},
            {"status.loss.peak", "DEFEAT! {0} reached the peak first ({1}s)."},
            {"status.loss.dnf", "DEFEAT! You died / timed out (DNF)."},
            {"status.opp_finished_wait", "Opponent finished! Room auto-ends in ~30s, settling..."},
            {"status.win.opp_dnf", "VICTORY! Opponent [{0}] died / forfeited (DNF)!"},
            {"status.loss.forfeit", "DEFEAT! You forfeited the match."},
            {"status.loss.quit", "DEFEAT! You left the match."},
            {"status.reconnecting", "Connection lost, reconnecting & verifying match state... ({0}s) Not settled yet."},
            {"status.void_disconnect", "Match result unverifiable ({0}). This match is VOID: no ELO change, no W/L."},
            {"status.void_opp_dc", "Opponent [{0}] disconnected. Result unverifiable - this match is VOID for both sides."},
            {"status.ghost_room_skipped", "That room is already in progress (likely a disconnected leftover). Left it automatically - please queue again."},
            {"status.blocked_foreign_race", "You were still inside a vanilla live-race room. Left it and returned to the main menu - please queue again."},
            {"status.blocked_spectating", "You are spectating another match, so you cannot compete. Leave spectating first, then queue again."},
            {"status.blocked_in_match", "You already have a match in progress - cannot start another one."},
            {"chat.intruder_ignored", "[PCSR] A third party tried to join this match. Handshake ignored."},
            {"status.blocked_foreign_scene", "You are still inside a vanilla map, so PeakCSR matchmaking cannot start. Leave the current run and return to the main menu, then queue again."},
            {"status.room_config_locked", "This PeakCSR room is locked: auto-start/auto-end and map settings cannot be changed."},
            {"status.void_map_mismatch", "The two clients loaded different maps, so times cannot be compared. This match is VOID for both sides."},
            {"status.void_ghost_start", "Opponent never actually joined the race (ghost start). Match voided - please queue again."},
            {"status.loading_stuck", "Still not in the map after {0}s, auto-retrying room join..."},
            {"status.reroll_locked_flow", "Map reroll in progress. Changing ruleset, cancelling or forfeiting is temporarily disabled."},
            {"status.reroll_mismatch_requeue", "Matched someone else during reroll. Left that room and searching again..."},
            {"status.converge_failed_requeue", "Failed to converge rooms ({0}), returned to the matchmaking queue."},
            {"status.leaving", "Leaving current room, please wait..."},
            {"status.void_left_map", "You already left the match map - the race cannot continue, no ELO change for either side"},
            {"status.void_reroll_rematch", "Both players agreed on a map reroll; this match is voided and a rematch starts from the main menu"},
            {"status.win.opp_died", "Opponent [{0}] died - you win this match"},
            {"status.win.opp_left", "Opponent [{0}] finished and left - you win this match"},
            {"status.start_countdown", "Both ready! Loading the map in {0}s...  vs {1}"},
            {"status.waiting_host_start", "Both ready, waiting for host to load the map..."},
            {"status.converging", "Duplicate empty rooms detected, merging into [{0}]..."},

            // ---- Chat lines ----
            {"chat.start_countdown", PcsrColors.Wrap("55E673", "[PCSR] Both players ready. Loading the map in {0}s!")},
            {"chat.match.countdown", PcsrColors.Wrap("FFD933", "[PCSR] Race starting in {0}...")},
            {"chat.tips", PcsrColors.Wrap("FFD933", "[PCSR] Tip:") + " {0}"},

            // ---- PB toast / developer settings ----
            {"toast.pb.title", "NEW PB!"},
            {"handbook.set.sec.dev", "Developer"},
            {"handbook.set.dev.hint", "Enter the developer password to unlock the debug area."},
            {"handbook.set.dev.pass", "Developer password"},
            {"handbook.set.dev.pass.desc", "Stays unlocked for this session; you will need to re-enter it after restarting the game."},
            {"handbook.set.dev.submit", "Unlock"},
            {"handbook.set.dev.ok", "Developer tools unlocked"},
            {"handbook.set.dev.bad", "Incorrect password"},
            {"handbook.set.dev.preview", "PB toast preview (read-only, does not touch the ledger)"},
            {"handbook.set.dev.pb.allpeak", "Full-peak PB"},
            {"handbook.set.dev.pb.ascent", "Ascent PB"},
            {"handbook.set.dev.pb.sprint", "Sprint PB"},
            {"handbook.set.dev.pb.segment", "Segment PB"},
            {"toast.pb.ascent", "Ascent {0}"},
            {"toast.pb.sprint", "Sprint · {0}"},
            {"toast.pb.segment", "Seg · {0}"},

            {"chat.converge", PcsrColors.Wrap("FFD933", "[PCSR] Both sides created a room, auto-merging into [{0}]...")},
            {"chat.reroll.req_recv", PcsrColors.Wrap("FFD933", "[PCSR] Opponent [{0}] requested a map reroll. Press F10 within 30s to accept/decline!")},
            {"chat.reroll.req_sent", PcsrColors.Wrap("55E673", "[PCSR] Map reroll vote sent. Waiting 30s for opponent...")},
            {"chat.reroll.accepted", PcsrColors.Wrap("55E673", "[PCSR] Map reroll agreed! Match voided (unrated), returning to the main menu in 3s to rematch with the same ruleset.")},
            {"chat.reroll.declined", PcsrColors.Wrap("FF6666", "[PCSR] Map reroll declined. Keep climbing!")},
            {"chat.reroll.timeout", PcsrColors.Wrap("FFD933", "[PCSR] Map reroll vote timed out (30s). Keep climbing!")},
            {"chat.reroll.mismatch_requeue", PcsrColors.Wrap("FFD933", "[PCSR] Reroll rematch found a different opponent. Left that room and searching again.")},
            {"chat.reroll.too_early", PcsrColors.Wrap("FFD933", "[PCSR] Reroll is locked for the first 15s. {0}s remaining.")},
            {"chat.reroll.not_running", PcsrColors.Wrap("FFD933", "[PCSR] Reroll is only available once both players are in the map.")},
            {"chat.forfeit.opp", PcsrColors.Wrap("55E673", "[PCSR] Opponent [{0}] forfeited the match! Victory!")},
            {"chat.forfeit.self", PcsrColors.Wrap("FF6666", "[PCSR] You forfeited the match.")},
            {"chat.void.announced", PcsrColors.Wrap("FFCC66", "[PCSR] Connection lost. This match is VOID - no ELO change for either side.")},
            {"chat.void.recovered", PcsrColors.Wrap("55E673", "[PCSR] Connection recovered. The race continues.")},
            {"chat.race_retired_by_server", PcsrColors.Wrap("FFCC66", "[PCSR] The server ended this race early (both sides may be marked unfinished). Your local run is preserved; the result is still decided by the PCSR protocol.")},
            {"chat.void.ghost_start", PcsrColors.Wrap("FFCC66", "[PCSR] Opponent never actually entered the race. Match VOID - no ELO change.")},
            {"chat.match.start", PcsrColors.Wrap("55E673", "[PCSR] Race started! GLHF!")},
            {"chat.match.self_peak", PcsrColors.Wrap("55E673", "[PCSR] You reached the peak in {0}! Waiting for the opponent to finish...")},
            {"chat.match.opp_peak", PcsrColors.Wrap("FF6666", "[PCSR] Opponent [{0}] reached the peak in {1}. You lost this match.")},
            {"chat.match.self_dnf", PcsrColors.Wrap("FF6666", "[PCSR] You died. This match is a loss (DNF).")},
            {"chat.match.opp_dnf", PcsrColors.Wrap("55E673", "[PCSR] Opponent [{0}] died. You win!")},
            {"chat.match.self_timeout", PcsrColors.Wrap("FFCC66", "[PCSR] You did not finish in time. This match is a loss (DNF).")},
            {"chat.match.opp_dc", PcsrColors.Wrap("FFCC66", "[PCSR] Opponent [{0}] disconnected. This match is VOID - no ELO change.")},
            {"chat.match.room_closing", PcsrColors.Wrap("FFD933", "[PCSR] Match over. The room will close in {0}s.")},
            {"chat.match.settled", PcsrColors.Wrap("55E673", "[PCSR] Cloud settlement done: {0} ELO ({1})")},
            {"status.void_peak_tie", "Both players peaked almost simultaneously; result cannot be determined, match voided"},
            {"status.network_retrying", "Race start hit a network hiccup, auto-retrying in {0}s..."},
            {"status.start_retrying", "Race start did not take effect, re-handshaking and retrying ({0}/{1})..."},
            {"status.start_failed", "Race start failed repeatedly (network or room issue). Left the room - please queue again."},

            // ---- Practice mode (offline solo run + background matching) ----
            {"practice.btn.start", "Start Practice"},
            {"practice.btn.stop", "Stop Practice"},
            {"practice.status.preparing", "Starting offline practice run [{0}]..."},
            {"practice.status.running", "Practicing [{0}] - watching for opponents"},
            {"practice.status.match_found_countdown", "Opponent [{0}] found! Returning to main menu in {1}s..."},
            {"practice.status.switching", "Returning to main menu and restoring online connection..."},
            {"practice.status.validating", "Checking whether the opponent room is still joinable..."},
            {"practice.status.finished", "Practice run finished (not rated)"},
            {"practice.status.launch_rejected", "Practice launch refused (another match may be active)"},
            {"practice.status.launch_failed", "Practice launch failed: {0}"},
            {"practice.status.switch_timeout", "Handoff timed out, back to idle"},
            {"practice.status.reconnect_failed", "Failed to restore online connection: {0}"},
            {"practice.status.handoff_failed", "Handoff to ranked failed: {0}"},
            {"practice.err.no_invite_code", "Missing room code"},
            {"practice.err.ranked_unavailable", "Ranked pipeline unavailable"},
            {"practice.err.launcher_unavailable", "Practice launcher unavailable"},
            {"practice.err.race_service_unavailable", "RaceService not ready yet"},
            {"practice.err.not_in_menu", "Not back in the main menu yet"},
            {"practice.err.reconnect_exception", "Reconnect request failed: {0}"},
            {"practice.err.reconnect_rejected", "Reconnect request rejected"},
            {"practice.err.reconnect_timeout", "Reconnect timed out"},
            {"practice.err.network_failed", "Network connection failed"},
            {"practice.err.no_coroutine_host", "No coroutine host available"},
            {"practice.err.load_screen_unavailable", "LoadingScreenHandler unavailable"},
            {"practice.err.load_airport_failed", "Failed to load the airport: {0}"},
            {"practice.err.airport_timeout", "Timed out waiting for the airport scene"},
            {"practice.err.map_ready_timeout", "Timed out waiting for the practice map to be ready"},
            {"practice.err.scene_name_unresolved", "Could not resolve the map scene name"},
            {"practice.err.direct_load_failed", "Direct scene load failed: {0}"},
            {"practice.status.handoff_join_failed", "Match no longer available: {0}"},
            {"practice.status.handoff_timeout", "Handoff timed out, returning to practice mode"},
            {"practice.status.handoff_retrying", "Opponent room expired - restarting practice mode (attempt {0})"},
            {"practice.status.candidate_stale", "Opponent room ended during matching, searching again..."},
            {"practice.chat.started", PcsrColors.Wrap("55E673", "[PCSR] Practice mode started ({0}), watching for opponents...")},
            {"practice.chat.match_found", PcsrColors.Wrap("FFD933", "[PCSR] Match found! Returning to main menu in {0}s...")},
            {"practice.chat.error", PcsrColors.Wrap("FF6666", "[PCSR] Practice mode: {0}")},
            {"practice.chat.handoff_retry", PcsrColors.Wrap("FFD933", "[PCSR] Ranked handoff failed ({0}) - practice mode restarted.")},
            {"practice.ingame.clock", "Practice {0} - matched {1}"},
            {"practice.hud.title", "PRACTICE MODE"},
            {"practice.hud.note", "offline solo · not rated"},
            {"practice.hud.matched_found", "opponent found"},
            {"practice.hud.clock_caption", "matched for"},
            {"practice.hud.ruleset", "{0}"},
            {"practice.hud.phase.preparing", "Starting offline practice run…"},
            {"practice.hud.phase.running", "Searching for opponents…"},
            {"practice.hud.phase.match_found", "Opponent found - returning to menu"},
            {"practice.hud.phase.switching", "Returning to menu & reconnecting…"},
            {"practice.hud.found_host", "Opponent {0} - returning to menu"},

            {"chat.rated.mismatch", PcsrColors.Wrap("FFD933", "[PCSR] Rated settings mismatch - this match will not affect ELO.")},
            {"chat.custom_rules.unrated", PcsrColors.Wrap("FFD933", "[PCSR] This room carries custom rules ({0}) - the match has been forced to unrated. It still plays out normally with a normal result, but neither side's ELO will change.")},
            {"chat.custom_rules.opp_dirty", PcsrColors.Wrap("FFD933", "[PCSR] Opponent reports this room carries custom rules - the match has been forced to unrated. It still plays out normally, but neither side's ELO will change.")},
            {"status.custom_rules_unrated", "Room has custom rules - this match is unrated (result still shown)"},
            {"status.void_no_score", "This match is void - no rating change"},
            {"status.room_hijacked_void", "The match room was taken over by a third party. This match has been voided."},
            {"chat.leave.opp", PcsrColors.Wrap("1E7E45", "[PCSR] Opponent {0} left the match voluntarily - you win.")},

            // ---- Report text ----
            {"post.elo.auth_suffix", "| Cloud verified total {0}"},
            {"post.elo.drift", "| Rating base drift: local estimate {0} -> {1}, cloud authoritative {2} applied"},
            {"report.detail.estimated", "(breakdown is local estimate)"},

            {"antiboost.unrated", "Unrated Private Match (0 ELO)"},
            {"antiboost.self", "Self-match detected (0 ELO change)"},
            {"antiboost.gap", "Extreme ELO gap (>650), rating weight reduced"},
            {"antiboost.limit", "Anti-boost triggered: >3 matches vs same opponent in 30m (0 ELO)"},
            {"antiboost.half", "Repeated opponent (3rd match in 30m): 50% ELO weight"},

            // ---- Ranked window ----
            {"win.subtitle", "PCSR 1v1 Live Ranked Hub"},
            {"win.box.ruleset", "Ruleset & Room"},
            {"win.box.match", "Match State & Live Queue"},
            {"win.box.board", "Global Live Ladder"},
            {"win.box.queue", "Live Matchmaking"},
            {"win.box.history", "My Match History"},
            {"win.board.col.rank", "RANK"},
            {"win.board.col.player", "PLAYER"},
            {"win.board.col.tier", "TIER"},
            {"win.board.col.elo", "ELO"},
            {"win.board.col.record", "W/L"},
            {"win.board.col.modes", "PEAK / ASC / SPR"},
            {"win.board.record", "{0}W / {1}L"},
            {"win.board.modes", "Peak {0}-{1}   Asc {2}-{3}   Spr {4}-{5}"},
            // --- Live queue (per-mode split + ascent detail) ---
            {"win.queue.refreshed", "Refreshed {0}"},
            {"win.queue.no_data", "Cloud queue data not received yet"},
            {"win.queue.empty", "No one is playing PCSR right now"},
            {"win.queue.local_only", "Cloud unreachable · showing local state only"},
            {"win.queue.detail.row", "{0}   {1}p · {2} queued · {3} racing"},
            // --- summary strip ---
            {"win.queue.total", "{0} playing PCSR   ·   Queued {1}   ·   Racing {2}"},
            {"win.queue.mine_queuing", "Queuing: {0}   elapsed {1}"},
            {"win.queue.mine_idle", "Current mode: {0}   (not queuing)"},
            {"win.queue.mode.std", "Full Peak"},
            {"win.queue.mode.asc", "Hardcore"},
            {"win.queue.mode.spr", "Biome Sprint"},
            {"win.queue.cell", "{0}p · {1} queued · {2} racing"},
            // --- view toggle + detail state ---
            {"win.queue.view.detail", "By Ascent"},
            {"win.queue.view.summary", "Summary"},
            {"win.queue.detail.empty_all", "No one is queuing right now"},
            {"win.history.loading", "Loading match history..."},
            {"win.history.empty", "No cloud match history yet"},
            // --- history filter + count ---
            {"hud.map.hidden", "Hidden Map"},
            {"hud.mask.seed", "HIDDEN (Blind)"},
            {"hud.mask.route", "Hidden Route"},
            {"win.history.filter.empty", "No matches under the current filter"},
            {"win.history.count_filtered", "{0} of {1} matches · click for report"},
            {"win.history.win", "WIN"},
            {"win.history.loss", "LOSS"},
            {"win.history.void", "VOID"},
            {"hud.btn.refresh_history", "Refresh History"},
            {"win.lbl.mult2", "ELO Mult {0}x"},

            // ---- Player profile ----
            {"profile.window.title", "Player Profile"},
            {"profile.title", "{0}'s Profile"},
            {"profile.meta", "Global rank {0}   |   " + PcsrColors.WrapNum("{1}", "{2}") + "   |   Current " + PcsrColors.WrapNum("0B5FA5", "{3}") + " ELO   |   Best " + PcsrColors.WrapNum("{4}", "{5}") + " ELO"},
            {"profile.body", "Record: " + PcsrColors.WrapNum("1E7E45", "{0}W") + " " + PcsrColors.WrapNum("C62828", "{1}L") + "   WR {2}%   Streak " + PcsrColors.WrapNum("{3}", "{4}") + "   Best streak " + PcsrColors.WrapNum("1E7E45", "{5}") + "   Games {6}"},
            {"profile.modes", PcsrColors.WrapBold("0B5FA5", "Full Peak") + "  {0} games  " + PcsrColors.Wrap("8A93A5", "({1}W-{2}L · {3}%)") + "\n" + PcsrColors.WrapBold("7B4BC4", "Hardcore") + "  {4} games  " + PcsrColors.Wrap("8A93A5", "({5}W-{6}L · {7}%)") + "\n" + PcsrColors.WrapBold("C06A00", "Biome Sprint") + "  {8} games  " + PcsrColors.Wrap("8A93A5", "({9}W-{10}L · {11}%)")},
            {"profile.favorite", "Fav biome: {0}   Least fav: {1}\nFav difficulty: {2}   Fav mode: {3}"},
            {"profile.biome.label", "Favorite Biome"},
            {"profile.disliked.label", "Least Favorite Biome"},
            {"profile.disliked.conflict", "Least favorite cannot equal favorite; previous choice kept."},
            {"profile.pref.saved", "Preferences saved and synced to the ladder."},
            // ---- Profile tabs & PB/avg toggle ----
            {"profile.tab.overview", "Overview"},
            {"profile.tab.bests", "Best Times"},
            {"profile.tab.prefs", "Preferences"},
            {"profile.pb.allpeak", "Standard Full-Peak PB"},
            {"profile.pb.bpt", "Best Possible Time"},
            {"profile.pb.ascent7", "Ascent 7 PB"},
            {"profile.pb.ascent8", "Ascent 8 PB"},
            {"profile.pb.unset", PcsrColors.Wrap("8A93A5", "not set")},
            {"profile.pb.table_header", "BIOME"},
            {"profile.pb.col_sprint", "SPRINT PB"},
            {"profile.pb.col_segment", "SEGMENT PB"},
            // Multi-win → average mode
            {"profile.pb.col_at", "SET AT"},
            {"profile.pb.mode.best", "BEST"},
            {"profile.pb.mode.avg", "AVG"},
            {"profile.avg.time", "AVG TIME"},
            {"profile.avg.allpeak", "Full-Peak Avg"},
            {"profile.avg.ascent7", "Ascent 7 Avg"},
            {"profile.avg.ascent8", "Ascent 8 Avg"},
            {"profile.avg.samples", "{0} finishes"},
            // Segment-average column
            {"profile.avg.runs", "{0} runs"},
            {"profile.avg.runs_col", "FINISHES"},
            {"profile.pb.col_segment_avg", "AVG SEGMENT"},
            {"profile.pb.at_unset", "--"},
            {"profile.pb.at", "set {0}"},
            {"profile.bpt.route", "Best route: {0}"},
            {"profile.bpt.missing", "missing {0}"},
            // Country
            {"profile.country.label", "Country"},
            {"profile.country.unset", "Not set"},
            {"profile.country.saved", "Country saved"},
            // ---- Match report replay window ----
            {"report.window.title", "Match Report Replay"},
            {"report.box.splits", "Splits Comparison"},
            {"report.splits.missing", "No splits archived for this match (neither local nor cloud); settlement info only."},
            {"report.used_time", "Time {0}"},
            {"report.progress", "Progress {0}% vs {1}%"},
            {"report.opponent", "vs {0}"},
            {"report.opponent_unknown", "(unknown opponent)"},
            {"report.settled_at", "Settled {0}"},
            {"report.rated_extra", "Mult {0}x   ·   Opp ELO {1}"},
            {"report.detail.total_only", "Total {0} -> {1}   |   ELO breakdown was not archived; cloud total only"},
            {"report.source.local", "Source: local report archive (full splits)"},
            {"report.source.cloud", "Source: cloud match splits"},
            {"report.source.history", "Source: cloud history (no splits archived for this match)"},
            {"profile.no_data", "No data yet"},

            {"profile.nick.label", "PCSR Nickname"},
            {"profile.nick.hint", "2-16 chars: letters, digits, spaces, _ - . ·. Leave empty to use your Steam name. Editable once per 24h."},
            {"profile.nick.save", "Save Nickname"},
            {"profile.nick.saved", "Nickname updated and synced to the ladder."},
            {"profile.nick.failed", "Failed to save nickname: {0}"},
            {"profile.nick.offline", "Offline or cloud not reachable, nickname unchanged."},
            {"profile.no_steam", "SteamID unavailable, cannot open cloud profile."},
            {"profile.steam_only", "No cloud profile yet. Play one ranked match first."},

            // ---- ELO breakdown efficiency overlay (additions) ----
            {"win.btn.profile", "My Profile"},
            {"post.elo.detail2", "Before {0}  ->  After {1}   |   Base: {2}   |   Bonus: {3}   |   Win Floor: {4}   |   Progress: {5}% vs {6}%"},
            {"post.elo.pending", "Local estimate {0} {1}, pending cloud verification"},
            {"post.tier.changed", "   <size=70%>" + PcsrColors.Wrap("1E7E45", "(tier changed)") + "</size>"},
            {"post.splits.stopped", "Stopped at {0}%"},
            {"post.splits.missing", "not recorded"},
            {"post.splits.unreached", "unreached"},

            // ---- Ranked window panels (additions) ----
            {"win.lbl.format", "Ruleset"},
            {"win.lbl.ascent", "Difficulty"},
            {"win.lbl.invite", "Friend Invite Code"},
            {"win.room.none", "Not in a room   |   My Rank: " + PcsrColors.WrapNum("{0}", "{1}") + " ({2} ELO · WR {3}%)"},
            {"win.room.info", "Room: {0}   |   Map: #{1} ({2})   |   Diff: {3}   |   Seed: {4}"},
            {"win.room.blind", "Room: {0}   |   Diff: {1}"},
            {"win.board.open_full", "View Full Ladder"},
            {"win.board.window.title", "Global Live Ladder"},
            {"win.board.my_rank", "My rank {0}"},
            {"win.board.elo_unit", "ELO"},
            {"win.board.my_winrate", "WR {0}%"},
            {"win.history.count_scroll", "{0} matches total · scrollable · click for report"},
            {"win.history.col.verdict", "RESULT"},
            {"win.history.col.mode", "MODE · BIOME"},
            {"win.history.col.opponent", "OPPONENT"},
            {"win.history.col.delta", "DELTA"},
            {"win.history.col.elo", "ELO"},
            {"win.history.col.time", "TIME"},
            {"win.history.elo_chart", "ELO Trend"},
            {"win.history.chart_range", "High {0} · Low {1} · Swing {2}{3}"},
            {"win.history.chart_empty", "Play two matches to see your ELO trend"},
            // Profile PB fetch state
            {"profile.pb.source", "synced from cloud"},
            {"profile.pb.source.loading", "loading from cloud..."},
            {"profile.pb.source.failed", "PB fetch failed (record unaffected)"},
            {"profile.pb.source.empty", "no PB record in cloud yet"},
            {"win.board.empty", "No cloud ladder data yet (press refresh)"},
            {"win.board.you_tag", PcsrColors.Wrap("1B8449", " [YOU]")},
            {"win.btn.help", "PCSR Handbook"},

            // ---- Handbook popup ----
            {"handbook.window.title", "PCSR Handbook"},
            {"handbook.tab.quick", "Getting Started"},
            {"handbook.tab.rules", "Rules & Modes"},
            {"handbook.tab.settings", "Settings"},
            {"handbook.tab.about", "About PCSR"},
            {"handbook.footer.cloud.online", "Cloud connected"},
            {"handbook.footer.cloud.unconfigured", "Cloud not configured"},
            {"handbook.footer.cloud.outdated", "Update available"},
            {"handbook.footer.cloud.blocked", "Update required"},
            {"handbook.footer.cloud.unknown", "Cloud status unknown"},
            {"handbook.footer.version", "PeakCSR v{0}"},
            {"handbook.footer.env", "Game {0} · Mapset {1}"},
            {"handbook.footer.env.unknown", "Game -- · Mapset --"},
            {"handbook.quick.step1", "1. Open the Ranked Hub\nClick the \"PCSR 1v1\" sign at the top of the signpost on the right side of the main menu, or press F10 anytime to open / close the Ranked Hub."},
            {"handbook.quick.step2", "2. Pick a ruleset and start matching\nIn the \"Ruleset\" box at the top left, choose a mode (Full Peak / Hardcore Ascent / Biome Sprint) and ascent level. Confirm \"● Rated\" is on, then click \"Queue PCSR 1v1 Live Ranked\" at the top right to search for or create a room automatically."},
            {"handbook.quick.step3", "3. Practice while queuing - no more waiting idle\nBored of waiting for an opponent? Flip the rated switch to \"○ Practice (unrated)\" and click Start Practice to drop into an offline solo run! In the background we keep watching the ranked lobby - once an opponent is found, a 3-second countdown appears and you are taken back online to complete the handshake and start the ranked match, with your rated setting restored."},
            {"handbook.quick.step4", "4. Friend duels and in-match map reroll\n• Friend duel: click \"Create Private\" to generate a room code and share it, or type a code and click \"Join\". Private rooms are unrated by default - duel freely.\n• Map reroll: while running, press F10 and click \"Vote Reroll Map\". If your opponent agrees within 30 seconds, the match is voided (no ELO) and after 3 seconds both players return to the main menu and auto re-queue with the same ruleset, preferring the original opponent. Ruleset switching, cancelling and forfeiting are locked during this flow."},
            {"handbook.quick.step5", "5. Profile and hotkeys\n• Click \"My Profile\" in the title bar to set your PCSR nickname, country flag, favorite / least favorite biome, and view per-segment PBs plus your theoretical full-peak best time (BPT).\n• Hotkeys: F10 toggle the ranked window | Esc close the current popup | Ctrl + F9 toggle the standalone live log window."},
            {"handbook.rules.modes.title", "1. Three core modes and ELO multipliers"},
            {"handbook.rules.modes.body", "• Full Peak: a complete summit speedrun from the shore to the top. Supports Tenderfoot and Standard Peak difficulty.\n• Hardcore Ascent: take on the full peak under the punishing modifiers of Ascent 1 through 8! The higher the difficulty, the higher the ELO multiplier and the win floor.\n• Biome Sprint: a single random biome segment for a short, explosive dash. Settlement multiplier is 0.22x of Full Peak; when the Caldera / Gloom route is rolled, an extra 1.80x applies (i.e. 0.396x).\n  Note: Ascent 8 sprints never roll Caldera / Kiln / Gloom / Citadel, because that route has no exit campfire while the peak is locked behind the Nadir at Ascent 8. On Ascent 4-7 that route always spawns one flare at the peak so the run can still be finished."},
            {"handbook.rules.mult.col1", "Difficulty"},
            {"handbook.rules.mult.col2", "ELO Mult"},
            {"handbook.rules.mult.sprint", "Biome Sprint"},
            {"handbook.rules.mult.sprint_summit", "Biome Sprint (Caldera/Gloom)"},
            {"handbook.rules.fair.title", "2. Core match rules (blind run + sudden death)"},
            {"handbook.rules.fair.body", "• Blind run and privacy: until the result is settled, map number, biome name and seed are fully hidden; during the run the opponent's 3D ghost model, hotbar and extra stamina bar are hidden as well, so no memorising the seed and no following the route.\n• Sudden death: no revives in ranked at all! If your opponent dies, clicks forfeit, or presses Esc to return to the main menu, you win immediately. If both peak within 16ms (one frame of sampling resolution) of each other, it counts as a simultaneous peak tie and the match is voided with no rating change.\n• Disconnect grace window: if the connection drops mid-match, the verdict is frozen and a 30-second reconnect window opens; if it is not restored in time, the match is voided and neither side loses rating."},
            {"handbook.rules.elo.title", "3. Zero-sum ELO, progress compensation and tiers"},
            {"handbook.rules.elo.body", "• Vanilla score inheritance: on your first PCSR match, your PEAK RANKED historical ELO is soft-converted into a starting seed score (clamped to 850 - 1500). Your first 10 matches are placements, where rating swings are larger.\n• Progress compensation: it is not only about winning or losing! The further ahead the winner peaks, the larger the bonus, maxing out at a 25% progress gap (+6 on full-peak, +2 on biome sprint); if the loser climbed past 30% they get a near-miss discount based on completion and height difference!"},
            {"handbook.rules.tiers.caption", "Six tiers (with three subdivisions each):"},
            {"handbook.rules.tiers.col1", "Tier"},
            {"handbook.rules.tiers.col2", "Threshold"},
            {"handbook.rules.tiers.col3", "Subdivisions"},
            {"handbook.rules.tiers.range", "{0} - {1}"},
            {"handbook.rules.tiers.top", "{0}+"},
            {"handbook.rules.tiers.nodiv", "no subdivisions"},
            {"handbook.rules.tiers.div", "I {0}+ / II {1}+ / III {2}+"},
            {"handbook.rules.record.title", "4. Full PB tracking and post-match split comparison"},
            {"handbook.rules.record.body", "• Full PB tracking: best times for standard full-peak, Ascent 7 / Ascent 8 PB, single-biome sprints, and every segment along the climb - switchable between best and average, all timed to the millisecond and stamped with the date achieved. Breaking one also pops a banner.\n• Best-time projection: your fastest segments are stacked layer by layer to work out the theoretical full-peak limit (BPT) and the current best route.\n• Post-match split comparison: a report appears the instant the result is settled, listing each segment's time for both players side by side along with cumulative times and deltas. With progress-bar animation and a rolling ELO counter, you can see at a glance how the match was won and where it slipped away."},
            {"handbook.rules.anti.title", "5. Fair play and anti-boosting"},
            {"handbook.rules.anti.body", "• Anti-boosting: the 3rd match against the same opponent within 30 minutes has half rating weight, and from the 4th match on no ELO is settled at all; when the rating gap exceeds 650 the weight is also halved.\n• Malicious exploit blocking: two physics exploits that break speedrun balance are blocked in ranked. Triggering an exploit or tampering with the client voids the match and is recorded in the cloud penalty ledger."},
            {"handbook.set.sec.regular", "General"},
            {"handbook.set.sec.cloud", "Cloud endpoint"},
            {"handbook.set.sec.advanced", "Advanced · Diagnostics"},
            {"handbook.set.endpoint.title", "Endpoint"},
            {"handbook.set.endpoint.desc", "Which backend the mod talks to. Takes effect immediately, no restart needed."},
            {"handbook.set.endpoint.auto", "Auto (recommended)"},
            {"handbook.set.endpoint.direct", "Direct Cloudflare"},
            {"handbook.set.endpoint.legacy", "Legacy self-hosted tunnel"},
            {"handbook.set.endpoint.note", "Auto (recommended) = prefers the official priority relay (directly reachable in mainland China) and falls back to the official Cloudflare endpoint automatically. Direct Cloudflare = official backend only; bare connections from mainland China time out, a proxy is required. Legacy self-hosted tunnel = the early self-run node, kept as an advanced fallback and no longer guaranteed to work."},
            {"handbook.set.sec.advanced.hint", "The options below are for troubleshooting only. Keep the defaults for normal play."},
            {"handbook.set.lang.title", "UI language"},
            {"handbook.set.lang.desc", "Default UI language at game launch. You can still hot-swap Chinese / English from the title bar anytime in-game."},
            {"handbook.set.lang.on", "简体中文"},
            {"handbook.set.lang.off", "English"},
            {"handbook.set.menukey.title", "Ranked hub hotkey"},
            {"handbook.set.menukey.desc", "Press this key to toggle the PCSR Ranked Hub. Default is F10."},
            {"handbook.set.sfx.title", "Enable PCSR sound effects"},
            {"handbook.set.sfx.desc", "Master switch for countdown, win/loss, vote, PB break and button click sounds."},
            {"handbook.set.vol.title", "SFX volume"},
            {"handbook.set.vol.desc", "Volume multiplier for PCSR sounds, applied on top of the game's own SFX slider."},
            {"handbook.set.toggle.on", "On"},
            {"handbook.set.toggle.off", "Off"},
            {"handbook.set.key.capture", "Press a key..."},
            {"handbook.set.streamer.title", "Streamer mode"},
            {"handbook.set.streamer.desc", "Replace opponents' IDs in the in-game HUD with a randomized alias. Local display only; ratings and uploads are untouched."},
            {"hud.alias.opponent", "Scout"},
            {"handbook.about.why.title", "Why was PeakCSR made?"},
            {"handbook.about.why.body", "PEAK RANKED gave PEAK an excellent timing and networking framework, but its ranked mode (Ghost Duel) is only an asynchronous race against recorded ghosts, while the real head-to-head Live Race is an unrated casual lobby.\nInspired by MCSR (Minecraft Speedrunning Ranked), PeakCSR fuses same-seed live 1v1 racing, sudden-death mind games and a zero-sum ELO global ladder into one experience - to restore the purest, most heart-pounding speedrun competition!"},
            {"handbook.about.data.title", "Data safety and play tips"},
            {"handbook.about.data.body", "• Offline-safe, no lost rating: every match report and personal best has a local archive and a pending-upload queue. Even if the network hiccups at settlement, it is re-submitted in the background once the connection recovers.\n• Network advice: the mod uses the official priority relay by default, so no proxy is required to reach the cloud; if the relay is unreachable it switches to the official Cloudflare endpoint automatically. If both channels misbehave, retry later or enable a game accelerator."},
            {"handbook.about.credit.title", "Credits, Dependencies & Thanks"},
            {"handbook.about.credit.body", "• Mod author: OBSANEX\n• Special thanks: @RidgeTester for reporting and testing a large number of bugs, without which the mod would not be this stable.\n• Thanks to @KestrelRunner's PEAK RANKED for the outstanding Live Race networking and native UI foundation.\n• Thanks to the MCSR (Minecraft Speedrunning Ranked) community for the ruleset inspiration.\n• Runtime dependencies: BepInEx 5.4.75301 | PEAK RANKED 1.6.0 (Live Race networking and native UI components)\n• Assets: country flags are built from Twemoji open-source graphics (CC-BY 4.0); sound sourcing and ownership are covered by the disclaimer below.\n• License: GNU AGPL-3.0. This mod is completely free - do not repack or resell it, and do not use the mod or its assets commercially."},
            {"common.copy", "Copy"},
            {"handbook.about.portal.title", "Community, Portal & Feedback"},
            {"handbook.about.portal.body", "Questions, suggestions and bug reports are all welcome - open an issue on GitHub or join the QQ group. Anti-cheat details live in the repo at docs/PCSR_ANTI_CHEAT.md.\nClick any link below to open it in your system browser; if the browser does not open, hit Copy and paste it manually."},
            {"handbook.about.portal.site", "Open the PeakCSR Ladder portal"},
            {"handbook.about.portal.github", "Open the GitHub repository"},
            {"handbook.about.portal.afdian", "Open the Afdian page"},
            {"handbook.about.portal.qq", "Copy QQ group ID"},
            {"handbook.about.portal.qq_hint", "QQ group: 123456789"},
            {"handbook.about.portal.qq_qr", "Scan the QR code below to join the PCSR community group:"},
            {"handbook.about.sponsor.title", "Support the project"},
            {"handbook.about.sponsor.body", "PeakCSR is a completely free open-source project with no paid unlocks, and nothing is gated behind donations.\nIf this mod made your ranked climbs more fun, you are welcome to buy the author a coffee through the channels below - donations are entirely voluntary and never affect gameplay."},
            {"handbook.about.sponsor.afdian", "Afdian (recommended, leave a note)"},
            {"handbook.about.sponsor.wechat", "WeChat Pay QR code (scan to pay any amount)"},
            {"handbook.about.sponsor.missing", "(QR code resource missing)"},
            {"handbook.about.notice.title", "Disclaimer"},
            {"handbook.about.notice.affiliation", "PeakCSR is an independent add-on mod and is not affiliated with or endorsed by KestrelRunner (author of PEAK RANKED) or Landfall. All credit for the underlying Live Race infrastructure belongs to KestrelRunner."},
            {"handbook.about.notice.sfx", "All countdown, match event, and UI sounds in this mod are sourced from Minecraft (Java Edition), © Mojang Synergies AB / Microsoft.\nThey are used in this free, non-commercial fan work and remain the property of their respective rights holders.\nThis mod only redistributes them as-is for in-mod playback; no ownership is claimed.\nIf you are a rights holder and have concerns, please open an issue or contact me directly and I will address it promptly."},

            // ---- Confirm modals ----
            {"win.btn.ok", "Got it"},
            {"win.btn.confirm", "Confirm"},
            {"win.btn.cancel", "Cancel"},
            {"win.prompt.forfeit", "Forfeit this match? You will lose ELO."},

            // ---- Refresh / cloud / report / nickname ----
            {"hud.btn.refresh_board", "Refresh"},
            {"cloud.unconfigured", "Cloud API URL not set (Using local signed ELO)"},
            {"cloud.loading", "Syncing global leaderboard..."},
            {"cloud.updated", "Global leaderboard synced ({0} players)"},
            {"cloud.pending", "Signed report sent, awaiting consensus / upstream verify..."},
            {"cloud.pending_queue", "[{0} match(es) awaiting cloud verify]"},
            {"cloud.unreachable", PcsrColors.Wrap("FFD933", "[PCSR] Cloud ladder unreachable: this match's ELO is local-only and will be auto-resubmitted later.")},
            {"cloud.settled", "Cloud verified ({1})! New ELO: {0}"},
            {"cloud.voided", "Match voided. Cloud ELO unchanged: {0}"},
            {"cloud.error", "Cloud notice: {0}"},
            {"post.title.win", "PCSR 1v1 VICTORY!"},
            {"post.title.loss", "PCSR 1v1 DEFEAT"},
            {"post.title.void", "PCSR 1v1 MATCH VOID"},
            {"post.subtitle", "Room {0}  ·  {1}  ·  Map #{2} ({3})  ·  Seed {4}"},
            {"post.elo.void_detail", "Before {0} -> Now {0} | MATCH VOID: no ELO change, no W/L | My progress: {1}% vs Opponent: {2}%"},
            {"custom_rules.desc.custom", "Custom rules x{0}"},
            {"custom_rules.desc.revive", "Revive enabled"},
            {"custom_rules.opp_reported", "Opponent reported non-vanilla rules"},
            {"post.box.elo", "ELO Rating Settlement & Tier Progress"},
            {"post.box.splits", "Splits Comparison"},
            {"post.splits.col_seg", "SEGMENT"},
            {"post.splits.col_my_seg", "YOUR SEG"},
            {"post.splits.col_opp_seg", "RIVAL SEG"},
            {"post.splits.col_seg_delta", "SEG Δ"},
            {"post.splits.col_my_cum", "YOUR CUM"},
            {"post.splits.col_opp_cum", "RIVAL CUM"},
            {"post.splits.col_cum_delta", "CUM Δ"},
            {"post.splits.empty", "No campfire split records in this match"},
            {"post.btn.close", "Close Report"},
            {"post.btn.rematch", "Queue Next 1v1"},
            {"post.btn.menu", "Return to Menu"},
        };
    }
}
