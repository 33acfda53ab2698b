/*
 * Harmony postfixes that restyle the mod's rated 1v1 content after the game or mod code has drawn
 * it. LobbyBrowserRowRenderPatch reads each lobby row's fields by reflection and rewrites the
 * row's title and detail from values decoded out of the room's AutoEndMs.
 * LobbyBrowserMapRevealPatch separately masks map fields in the detail string that DescribeEntry
 * returns. MainMenuIntegration adds a CsrSignInjector to the main menu page, which polls
 * TryAttachSign until a sign cloned from a sibling template exists. A CsrSignUpdater on that sign
 * then keeps its label current through RefreshSignLabel, and all of these share the static
 * _signButton. The timer card, race board and boarding pass postfixes call MapRevealMask.MaskAll
 * only for PCSR rooms whose map is not yet revealed, and the first two cache the last raw and
 * masked strings so unchanged refreshes skip the rework.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using Zorro.Core;
using ExitGames.Client.Photon;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Ui;
using RankedPeak.Ui.Menu;
using RankedPeak.Ui.Native;
using RankedPeak.Ui.Overlay;
using RankedPeak.Patches;

namespace PeakCSR
{
    // ============== 大厅 PCSR 标识补丁 ==============

    /// <summary>
    /// 大厅浏览器行渲染补丁。
    /// 在原版填充之后, 把带 CSR 魔法值且兼容的房间改写为:
    ///   标题: 格式 · 档位 · 房主
    ///   细节: "PCSR 1v1 · 积分/非积分 · 无鬼影" + 自定义规则 / 语音标签
    /// </summary>
    [HarmonyPatch(typeof(RaceLobbyBrowser), "FillRow")]
    public static class LobbyBrowserRowRenderPatch
    {
        /// <summary>
        /// Row field handles are resolved once, from the first row type seen, and shared by every
        /// later call. _fieldsResolved marks that the lookup ran and _fieldsMissing that it failed,
        /// so a failed lookup is never retried.
        /// </summary>
        private static FieldInfo _rowTitle;
        private static FieldInfo _rowDetail;
        private static FieldInfo _rowEntry;
        private static bool _fieldsResolved;
        private static bool _fieldsMissing;

        /// <summary>
        /// Runs after the browser fills a row, so it overwrites whatever text the original wrote.
        /// Rows that are not compatible rooms carrying the current magic value keep the original
        /// text unchanged.
        /// </summary>
        public static void Postfix(object row)
        {
            try
            {
                if (row == null) return;
                if (!ResolveFields(row.GetType())) return;
                var entry = _rowEntry.GetValue(row) as RaceLobbyEntry;
                if (entry == null) return;
                if (!RoomMagicCodec.IsCurrentCsrMagicMs(entry.AutoEndMs)) return;
                if (!entry.Compatible) return;

                PcsrRuleFormat format;
                int ascent;
                bool rated;
                // Format, ascent and rated flag are all packed into AutoEndMs. The title uses
                // format and ascent, and the detail uses only the rated flag.
                RoomMagicCodec.ParseMagicAutoEndMs(entry.AutoEndMs, out format, out ascent, out rated);

                // Title and Detail are held as object, so the text is written through reflection
                // in SetPlainText. A null field simply leaves that half of the row untouched.
                var titleObj = _rowTitle.GetValue(row);
                if (titleObj != null) SetPlainText(titleObj, BuildTitle(entry, format, ascent));

                var detailObj = _rowDetail.GetValue(row);
                if (detailObj != null) SetPlainText(detailObj, BuildDetail(rated, entry));
            }
            catch { /* 渲染兜底: 任何异常都静默失败, 不影响大厅 UI */ }
        }

        /// <summary>
        /// 一次性反射 Row 的 Title / Detail / Entry 字段 (instance, public 与 non-public)。
        /// 失败一次后置位跳过, 避免每次刷新都重复反射。
        /// </summary>
        private static bool ResolveFields(Type rowType)
        {
            // Second and later calls return the cached outcome without looking at rowType, so the
            // handles always belong to the first row type passed in.
            if (_fieldsResolved) return !_fieldsMissing;
            // Set before the lookup so that even an exception inside the try counts as the one
            // attempt.
            _fieldsResolved = true;
            try
            {
                _rowTitle = rowType.GetField("Title", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _rowDetail = rowType.GetField("Detail", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _rowEntry = rowType.GetField("Entry", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            catch { /* fall-through */ }
            // A null handle means GetField either found nothing or threw. Both cases disable the
            // patch for the rest of the session with a single warning.
            if (_rowTitle == null || _rowDetail == null || _rowEntry == null)
            {
                _fieldsMissing = true;
                PcsrLog.LogWarning("[PeakCSR] 大厅标识补丁: 未能反射到 Row 字段, PCSR 标识不会显示。");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any enum value other than the two named ones shows the standard short name.
        /// </summary>
        private static string ShortFormatName(PcsrRuleFormat format)
        {
            switch (format)
            {
                case PcsrRuleFormat.HardcoreAscent4: return CsrLoc.T("format.short.hardcore");
                case PcsrRuleFormat.BiomeSprint:     return CsrLoc.T("format.short.sprint");
                default:                             return CsrLoc.T("format.short.standard");
            }
        }

        private static string BuildTitle(RaceLobbyEntry entry, PcsrRuleFormat format, int ascent)
        {
            // A missing host name shows as "?". The title is three parts joined by " · ": short
            // format name, ascent short name, then host.
            string host = string.IsNullOrEmpty(entry.HostName) ? "?" : entry.HostName;
            return ShortFormatName(format) + " · " + MatchNaming.GetAscentShortName(ascent) + " · " + host;
        }

        private static string BuildDetail(bool rated, RaceLobbyEntry entry)
        {
            // Builds rich-text pieces separated by " · ". The bold PCSR 1v1 tag, the rated or
            // unrated label and the no-ghost label always appear, while custom and voice are
            // appended only when set. For example, a rated room with CustomRules 2 and voice off
            // yields four parts.
            var sb = new System.Text.StringBuilder(64);
            sb.Append(PcsrColors.WrapBold("0B5FA5", "PCSR 1v1"));
            sb.Append(" · ");
            sb.Append(rated
                ? PcsrColors.Wrap("1E7E45", CsrLoc.T("browse.pcsr.rated"))
                : PcsrColors.Wrap("8A93A5", CsrLoc.T("browse.pcsr.unrated")));
            sb.Append(" · ");
            sb.Append(CsrLoc.T("browse.pcsr.noghost"));
            // Any positive CustomRules count adds the same single red marker; the count itself is
            // not shown.
            if (entry.CustomRules > 0)
            {
                sb.Append(" · ");
                sb.Append(PcsrColors.Wrap("C62828", CsrLoc.T("browse.pcsr.custom")));
            }
            if (entry.VoiceChat)
            {
                sb.Append(" · ");
                sb.Append(CsrLoc.T("browse.pcsr.voice"));
            }
            return sb.ToString();
        }

        private static void SetPlainText(object textMeshPro, string value)
        {
            // The property is found by name on the runtime type, so any component with a writable
            // text property works. A component without one is silently left alone.
            var prop = textMeshPro.GetType().GetProperty("text");
            if (prop != null && prop.CanWrite) prop.SetValue(textMeshPro, value, null);
        }
    }

    // ============== 主菜单 PCSR 木牌集成 ==============

    /// <summary>
    /// 在主菜单右侧路牌柱追加一块原生 CSR 木牌。
    /// </summary>
    [HarmonyPatch(typeof(MainMenuMainPage), "Start")]
    public static class MainMenuIntegration
    {
        /// <summary>
        /// TryAttachSign looks this name up under the parent, so repeated calls reuse the sign
        /// instead of creating a second copy.
        /// </summary>
        internal const string SignName = "RankedSign_PeakCSR1v1";

        // 路牌柱布局: 锚点 pivot (0.5, 0.5), 木牌左缘固定在 SignEdgeX, 宽度随文字向右延伸。
        internal const float SignEdgeX       = -110f;
        internal const float SignTailOffset  =  100f;
        internal const float SignHeight      =   52f;
        internal const float SignFontSize    =  24f;
        internal const float SignHeadPadding =   70f;  // 左侧固定区 (图标)
        internal const float SignTailPadding =   22f;  // 右侧文字区预留空间
        internal const float MinSignWidth    =  190f;  // 最小宽度 (短文字)
        internal const float MaxSignWidth    =  440f;  // 最大宽度 (长文字)
        /// <summary>
        /// Vertical anchored position of the sign centre, shared by the initial placement and every
        /// width fit.
        /// </summary>
        internal const float SignY           =  262f;

        /// <summary>
        /// The sign button currently on the menu, shared by TryAttachSign, both MonoBehaviours and
        /// RefreshSignLabel. Every refresh path does nothing while it is null.
        /// </summary>
        private static Button _signButton;

        /// <summary>
        /// Adding the injector only when it is absent keeps a single injector even if Start runs
        /// again on the same object. A failure is logged and the menu carries on without the sign.
        /// </summary>
        public static void Postfix(MainMenuMainPage __instance)
        {
            if (__instance == null) return;

            try
            {
                // 挂载注入器组件: 路牌柱模板不是一次生成, 由注入器轮询直到能挂上木牌。
                if (__instance.gameObject.GetComponent<CsrSignInjector>() == null)
                {
                    __instance.gameObject.AddComponent<CsrSignInjector>();
                }
            }
            catch (Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] PCSR 木牌注入器挂载失败: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true once the sign exists and is wired. It returns false while the mast or a
        /// template sign is still absent, which makes the injector try again on the next frame.
        /// </summary>
        internal static bool TryAttachSign()
        {
            Transform mast = FindMast();
            if (mast == null) return false;

            // Signs live under a Buttons child when one exists, otherwise directly under the mast.
            Transform parent = mast.Find("Buttons") ?? mast;
            if (parent == null) return false;

            // 若牌子已存在, 只需重新确保 listener 与文本是新鲜的
            Transform existing = parent.Find(SignName);
            if (existing != null)
            {
                // A sign already present is reactivated, rebound as _signButton and refreshed, so
                // repeated calls never clone a second copy.
                if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
                Button existingBtn = existing.GetComponent<Button>();
                if (existingBtn != null)
                {
                    _signButton = existingBtn;
                    EnsureListener(existingBtn);
                    EnsureUpdater(existing.gameObject);
                    RefreshSignLabel();
                }
                return true;
            }

            // The first sign found among Settings, GhostDuell and LiveRace, in that order, is
            // copied so the new sign inherits the native look, button and icon hierarchy.
            Transform template = parent.Find("RankedSign_Settings")
                              ?? parent.Find("RankedSign_GhostDuell")
                              ?? parent.Find("RankedSign_LiveRace");
            if (template == null) return false;

            GameObject clone = GameObject.Instantiate(template.gameObject, parent);
            clone.name = SignName;
            clone.SetActive(true);
            clone.transform.SetAsLastSibling();

            RectTransform rt = clone.GetComponent<RectTransform>();
            if (rt != null)
            {
                // Anchored to the top-left corner with a centred pivot, so x is the left edge plus
                // half the width. At full width that is -110 + 440 / 2 = 110.
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot     = new Vector2(0.5f, 0.5f);
                rt.localScale = Vector3.one;
                rt.sizeDelta = new Vector2(MaxSignWidth, SignHeight);
                rt.anchoredPosition = new Vector2(SignEdgeX + MaxSignWidth / 2f, SignY);
            }

            // Without a Button on the clone, _signButton keeps its previous value and no click
            // handler is wired.
            Button btn = clone.GetComponent<Button>();
            if (btn != null)
            {
                _signButton = btn;
                EnsureListener(btn);
            }

            EnsureUpdater(clone);
            // Label and width are set right away rather than waiting for the updater's first
            // event.
            RefreshSignLabel();
            PcsrLog.LogInfo("[PeakCSR] 已在主菜单右侧路牌柱追加原生 PCSR 1v1 木牌！");
            return true;
        }

        private static void EnsureListener(Button btn)
        {
            // Clearing first means repeated calls for an existing sign never stack duplicate
            // OnCsrSignClicked handlers.
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(OnCsrSignClicked);
        }

        private static void EnsureUpdater(GameObject sign)
        {
            if (sign.GetComponent<CsrSignUpdater>() == null)
            {
                sign.AddComponent<CsrSignUpdater>();
            }
        }

        private static Transform FindMast()
        {
            // Searches in widening order: an active object with the container name, then a child
            // of the first MainMenuMainPage found, then a sibling of that page. A null result
            // makes the injector keep polling.
            GameObject container = GameObject.Find("RankedSignpostContainer");
            if (container != null) return container.transform;

            MainMenuMainPage page = UnityEngine.Object.FindAnyObjectByType<MainMenuMainPage>();
            if (page == null) return null;

            Transform transform = page.transform.Find("RankedSignpostContainer");
            if (transform != null) return transform;

            if (page.transform.parent != null)
            {
                Transform parentTransform = page.transform.parent.Find("RankedSignpostContainer");
                if (parentTransform != null) return parentTransform;
            }
            return null;
        }

        private static void OnCsrSignClicked()
        {
            PcsrMenuWindow.ShowWindow();
        }

        // ============== 木牌挂载 ==============

        /// <summary>
        /// CSR 木牌挂载器: 路牌柱容器不是一次生成, 因此:
        ///   OnEnable: 启动短轮询 (WaitSeconds 窗口), 逐帧尝试挂载木牌
        ///   LateUpdate: 挂上后的守护期内, 木牌被停用则重新激活
        ///   OnDisable: 停止轮询
        /// </summary>
        internal sealed class CsrSignInjector : MonoBehaviour
        {
            /// <summary>
            /// Polling lasts up to 8 seconds of real time. After a successful attach, the guard
            /// window lasts 5 seconds.
            /// </summary>
            private const float WaitSeconds = 8f;
            private const float GuardSeconds = 5f;
            private Coroutine _routine;
            private float _guardUntil;

            private void OnEnable()
            {
                // Prevents a second coroutine when OnEnable runs while one is still active.
                if (_routine == null)
                {
                    _routine = StartCoroutine(EnsureSignRoutine());
                }
            }

            /// <summary>
            /// Stopping the coroutine on disable means a later re-enable starts a fresh 8-second
            /// window.
            /// </summary>
            private void OnDisable()
            {
                if (_routine != null)
                {
                    StopCoroutine(_routine);
                    _routine = null;
                }
            }

            private IEnumerator EnsureSignRoutine()
            {
                // Real time keeps the deadline moving even when Time.timeScale is zero.
                float deadline = Time.realtimeSinceStartup + WaitSeconds;
                while (Time.realtimeSinceStartup < deadline)
                {
                    bool attached = false;
                    try
                    {
                        // An exception ends the whole attempt instead of retrying each frame.
                        // _routine is cleared so a later OnEnable can start again.
                        attached = TryAttachSign();
                    }
                    catch (Exception e)
                    {
                        PcsrLog.LogWarning("[PeakCSR] PCSR 木牌注入异常: " + e.Message);
                        _routine = null;
                        yield break;
                    }
                    if (attached)
                    {
                        // The guard window starts only on success. After a timeout _guardUntil
                        // stays zero, so LateUpdate does nothing.
                        _guardUntil = Time.realtimeSinceStartup + GuardSeconds;
                        _routine = null;
                        yield break;
                    }
                    // Waits one frame between attempts, so the loop tries about once per frame
                    // until the deadline.
                    yield return null;
                }
                PcsrLog.LogWarning("[PeakCSR] 未找到 RANKED 路牌柱, PCSR 木牌注入跳过 (仍可按 F10 打开面板)。");
                _routine = null;
            }

            private void LateUpdate()
            {
                // Uses the shared static button. Until the guard window ends, any deactivation of
                // that sign is undone in the next LateUpdate.
                if (_signButton == null) return;
                if (Time.realtimeSinceStartup > _guardUntil) return;
                if (!_signButton.gameObject.activeSelf)
                {
                    _signButton.gameObject.SetActive(true);
                }
            }
        }

        internal static void RefreshSignLabel()
        {
            // Default overload, used for events and state changes: refreshes both the text and the
            // icon.
            RefreshSignLabel(true);
        }

        /// <summary>
        /// 刷新木牌文字: 待机时显示档位色与积分, 排队时显示已排队时长。
        /// withIcon=false 跳过档位图标刷新 (排队计时刷新专用)。
        /// </summary>
        internal static void RefreshSignLabel(bool withIcon)
        {
            // Copied to a local so the null check and all later uses refer to the same button.
            Button btn = _signButton;
            if (btn == null) return;

            MatchCoordinator coord = MatchCoordinator.Instance;
            // Without a coordinator or profile the rating defaults to 1000, and the tier key is
            // derived from that default too.
            int rating = 1000;
            PlayerProfileBridge profile = coord != null ? coord.Profile : null;
            if (profile != null) rating = profile.CurrentElo;
            string tierKey = TierCatalog.GetVanillaTierKey(rating);

            string text;
            // Any state other than Idle or Finished shows the queue elapsed time instead of the
            // rating. Otherwise the tier colour and the rating are shown, formatted with N0, so
            // 1234 shows as 1,234 under a culture that groups digits with commas.
            if (coord != null && coord.State != CsMatchState.Idle && coord.State != CsMatchState.Finished)
            {
                text = CsrLoc.T("sign.queuing", CsrFormat.FormatElapsed(coord.QueueElapsedSeconds));
            }
            else
            {
                string tierHex = TierCatalog.GetTierHexColorOnLight(rating);
                text = CsrLoc.T("sign.idle", tierHex, rating.ToString("N0"));
            }

            TextMeshProUGUI label = btn.GetComponentInChildren<TextMeshProUGUI>(true);
            // Text and width are touched only when the string changed, so an unchanged label is
            // never re-measured.
            if (label != null && label.text != text)
            {
                label.text = text;
                FitSignWidth(btn, label);
            }

            // 木牌档位图标与 RANKED 木牌同源 (RankedMenuIcons)。
            if (!withIcon) return;
            // The icon is looked for at Icons/RankedIcon0, under a Hinge child if the sign has
            // one, else directly under the sign. If that path is absent, the icon stays as copied
            // from the template.
            Transform iconTr = (btn.transform.Find("Hinge") ?? btn.transform).Find("Icons/RankedIcon0");
            Image iconImage = iconTr != null ? iconTr.GetComponent<Image>() : null;
            if (iconImage != null)
            {
                iconImage.sprite = RankedPeak.Ui.Menu.RankedMenuIcons.GetTierIcon(tierKey);
                iconImage.color = RankedPeak.Ui.Menu.RankedMenuIcons.GetTierColorOnLight(tierKey);
            }
        }

        /// <summary>
        /// 文字左对齐, 木牌宽度随文字向右扩展并限制在 MinSignWidth..MaxSignWidth;
        /// 文字超过可用宽度时按比例缩小字号。
        /// </summary>
        private static void FitSignWidth(Button btn, TextMeshProUGUI text)
        {
            // Without a RectTransform the method returns before touching the font size or the
            // layout.
            RectTransform rt = btn.transform as RectTransform;
            if (rt == null) return;

            // 1) 先把字号复原到 SignFontSize (可能上次缩过), 再量取文字宽度
            text.fontSize = SignFontSize;
            // Forces a mesh update so preferredWidth reflects the reset font size rather than the
            // last rendered one.
            text.ForceMeshUpdate();
            float textWidth = text.preferredWidth;

            // 2) 若文字宽度超过可用宽度, 等比例缩小字号
            float inkMax = 348f;
            if (textWidth > inkMax && textWidth > 0f)
            {
                // The font is scaled by the overflow ratio. For example, text 435 wide gets 24 *
                // 348 / 435 = 19.2, and its width is then measured again.
                text.fontSize = SignFontSize * inkMax / textWidth;
                text.ForceMeshUpdate();
                textWidth = text.preferredWidth;
            }

            // For example, a 60-wide label wants 70 + 60 + 22 = 152, which is clamped up to 190.
            // Because the left edge stays at -110, the centre moves to -110 + 95 = -15.
            float desired = SignHeadPadding + textWidth + SignTailPadding;
            float width = Mathf.Clamp(desired, MinSignWidth, MaxSignWidth);
            rt.sizeDelta = new Vector2(width, rt.sizeDelta.y);
            rt.anchoredPosition = new Vector2(SignEdgeX + width / 2f, SignY);
        }

        /// <summary>
        /// CSR 木牌刷新器: 评分、对局状态或语言变化时全量刷新,
        /// 排队途中每秒只刷文字 (withIcon=false), 状态切换时补一次全量。
        /// </summary>
        private sealed class CsrSignUpdater : MonoBehaviour
        {
            /// <summary>
            /// Polling interval while queuing. The label itself changes at most once per whole
            /// second because of _shownSeconds.
            /// </summary>
            private const float TickInterval = 0.25f;
            private float _nextTick;
            /// <summary>
            /// -1 marks that no second has been drawn yet, so the next tick redraws.
            /// </summary>
            private int _shownSeconds = -1;
            /// <summary>
            /// The last active state the label was drawn for. A change triggers a full refresh,
            /// including the icon.
            /// </summary>
            private CsMatchState _shownState;

            private void OnEnable()
            {
                // These subscriptions are paired with the ones in OnDisable, so a disabled or
                // destroyed sign leaves no handlers on the static events.
                EventBus.OnRatingChanged += OnFullRefresh;
                EventBus.OnMatchStateChanged += OnFullRefresh;
                CsrLoc.OnLanguageChanged += OnFullRefresh;
                ResetTick();
                // Draws once on enable so the label is current before any event arrives.
                MainMenuIntegration.RefreshSignLabel();
            }

            private void OnDisable()
            {
                EventBus.OnRatingChanged -= OnFullRefresh;
                EventBus.OnMatchStateChanged -= OnFullRefresh;
                CsrLoc.OnLanguageChanged -= OnFullRefresh;
            }

            private void OnFullRefresh()
            {
                ResetTick();
                MainMenuIntegration.RefreshSignLabel();
            }

            private void ResetTick()
            {
                _shownSeconds = -1;
                // Zero lets the very next Update run without waiting out the interval.
                _nextTick = 0f;
            }

            private void Update()
            {
                if (_signButton == null) return;
                // Unscaled time keeps ticking while the game is paused through timeScale.
                if (Time.unscaledTime < _nextTick) return;
                _nextTick = Time.unscaledTime + TickInterval;

                MatchCoordinator coord = MatchCoordinator.Instance;
                CsMatchState state = coord != null ? coord.State : CsMatchState.Idle;
                // Idle 与 Finished 是静态状态, 只靠事件刷新。
                if (state == CsMatchState.Idle || state == CsMatchState.Finished) return;

                // The first tick in a new active state does a full refresh and returns. Later
                // ticks redraw only when the whole-second count moves: 12.3 and then 12.8 seconds
                // both floor to 12, so the second tick skips.
                if (state != _shownState)
                {
                    _shownState = state;
                    _shownSeconds = -1;
                    MainMenuIntegration.RefreshSignLabel();
                    return;
                }

                // coord is non-null here, because a null coordinator yields Idle and has already
                // returned above.
                int secs = Mathf.FloorToInt(coord.QueueElapsedSeconds);
                if (secs == _shownSeconds) return;
                _shownSeconds = secs;
                MainMenuIntegration.RefreshSignLabel(false);
            }
        }
    }

    // ============== 地图区域遮蔽 ==============
    // 规则: 在地图揭晓之前, 比赛地图的生物群系、路线与种子在界面上显示为占位符。

    /// <summary>
    /// 遮蔽字符串: 按词界把生物群系 / 路线 / 种子替换为占位符。
    /// </summary>
    public static class MapRevealMask
    {
        /// <summary>
        /// Scans left to right with ordinal matching and replaces only occurrences bounded on both
        /// sides by a non-word character or a string end. For example, token 12 in "seed 12, 123"
        /// is replaced once; the second match is followed by 3, so it stays.
        /// </summary>
        public static string ReplaceToken(string text, string token, string replacement)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(token)) return text;
            int idx = 0;
            System.Text.StringBuilder sb = null;
            while (true)
            {
                int found = text.IndexOf(token, idx, System.StringComparison.Ordinal);
                if (found < 0) break;
                int end = found + token.Length;
                bool hasLeft = found == 0 || !IsWordChar(text[found - 1]);
                bool hasRight = end >= text.Length || !IsWordChar(text[end]);
                // The builder is created on the first match only; with no match at all, the
                // original string instance is returned.
                if (sb == null) sb = new System.Text.StringBuilder(text.Length + 8);
                if (hasLeft && hasRight)
                {
                    sb.Append(text, idx, found - idx).Append(replacement);
                }
                else
                {
                    // A non-bounded match is copied through unchanged. Searching resumes after it,
                    // so occurrences overlapping it are never considered.
                    sb.Append(text, idx, end - idx);
                }
                idx = end;
            }
            if (sb == null) return text;
            sb.Append(text, idx, text.Length - idx);
            return sb.ToString();
        }

        // 只把 ASCII 字母数字和 _ 当作词的一部分。
        private static bool IsWordChar(char c)
        {
            // Non-ASCII letters count as boundaries, so a token next to one is still replaced.
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
        }

        /// <summary>
        /// 缓存当前比赛的替换词, 比赛字段不变时不重复求值。
        /// </summary>
        private static int _tokLevel = int.MinValue, _tokRoute = int.MinValue, _tokSeed = int.MinValue;
        /// <summary>
        /// Token text derived for the race whose level, route and seed are cached in the fields
        /// above.
        /// </summary>
        private static string _tokBiome, _tokRouteText, _tokSeedText;

        private static void RefreshTokens(RankedPeak.Services.RaceInfo race)
        {
            // The int.MinValue starting keys make the first race always compute its tokens. The
            // cache is shared by every caller of MaskAll.
            if (race.LevelIndex == _tokLevel && race.Route == _tokRoute && race.Seed == _tokSeed) return;
            _tokLevel = race.LevelIndex;
            _tokRoute = race.Route;
            _tokSeed = race.Seed;
            _tokBiome = SafeBiomeLabel(race.LevelIndex);
            // A route or seed of zero or less produces no token, so that part of the text is never
            // replaced. The biome label is always computed and may be empty, which ReplaceToken
            // treats as a no-op.
            _tokRouteText = race.Route > 0 ? SafeRouteName(race.Route, race.LevelIndex) : null;
            _tokSeedText = race.Seed > 0 ? race.Seed.ToString() : null;
        }

        /// <summary>
        /// 遮蔽比赛地图信息。出错时返回原文。
        /// </summary>
        public static string MaskAll(string text, RankedPeak.Services.RaceInfo race)
        {
            // A null race leaves the text unchanged, and an exception in lookup or replacement
            // also returns the original text.
            if (string.IsNullOrEmpty(text) || race == null) return text;
            try
            {
                RefreshTokens(race);
                string result = text;
                // Each replacement runs on the output of the previous one. Runs of the same
                // placeholder are merged afterwards.
                if (_tokSeedText != null) result = ReplaceToken(result, _tokSeedText, MapRevealGate.SeedText);
                result = ReplaceToken(result, _tokBiome, MapRevealGate.HiddenText);
                if (_tokRouteText != null) result = ReplaceToken(result, _tokRouteText, MapRevealGate.RouteText);
                return CollapseAdjacentPlaceholders(result);
            }
            catch { return text; }
        }

        /// <summary>
        /// 先替换计时器的当前地图名与种子, 再按比赛信息遮蔽。
        /// </summary>
        public static string MaskAll(string text, RankedPeak.Timer.RaceTimer timer,
            RankedPeak.Services.RaceInfo race)
        {
            // Replaces the timer's own map name and seed before the race-based pass. Here seed 0
            // is still replaced, whereas the race pass needs a positive seed.
            if (string.IsNullOrEmpty(text) || timer == null) return text;
            try
            {
                string result = ReplaceToken(text, timer.CurrentMapName, MapRevealGate.HiddenText);
                int seed = timer.CurrentSeed;
                if (seed >= 0) result = ReplaceToken(result, seed.ToString(), MapRevealGate.SeedText);
                return MaskAll(result, race);
            }
            catch { return text; }
        }

        // 替换后可能出现相邻重复的占位符, 只折叠相邻的相同占位符。
        private static string CollapseAdjacentPlaceholders(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string[] tokens = { MapRevealGate.HiddenText, MapRevealGate.SeedText, MapRevealGate.RouteText };
            string result = text;
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];
                if (string.IsNullOrEmpty(token)) continue;
                // Matches a placeholder followed by one or more repeats of itself, separated only
                // by spaces, tabs, middle dots, pipes, slashes or commas, and keeps the first. So
                // "P · P / P" collapses to "P"; different placeholders are never merged.
                result = System.Text.RegularExpressions.Regex.Replace(result,
                    "(" + System.Text.RegularExpressions.Regex.Escape(token)
                    + ")(?:[ \\t\\u00B7\\|/,]*\\1)+", "$1");
            }
            return result;
        }

        /// <summary>查不到或出错时返回空字符串。</summary>
        public static string SafeBiomeLabel(int levelIndex)
        {
            try { return RankedPeak.Services.MapCatalog.GetBiomeLabel(levelIndex) ?? string.Empty; }
            catch { return string.Empty; }
        }

        public static string SafeRouteName(int route, int levelIndex)
        {
            // Same fallback as SafeBiomeLabel: a null name or any exception gives an empty string,
            // which ReplaceToken ignores.
            try { return RankedPeak.Services.RunConfigService.GetRouteName(route, levelIndex) ?? string.Empty; }
            catch { return string.Empty; }
        }
    }

    /// <summary>
    /// 计时卡 (NativeTimerPanel._metaLabel) 地图区域动态遮蔽。
    /// 后缀补丁: RefreshContent 每次刷新都会重写文本, 故只能后缀。
    /// 文本、比赛信息与地图名都未变化时直接重放缓存的遮蔽结果。
    /// </summary>
    [HarmonyPatch(typeof(RankedPeak.Ui.NativeTimerPanel), "RefreshContent")]
    public static class TimerPanelMapRevealPatch
    {
        /// <summary>
        /// Accessors to private NativeTimerPanel fields, created on first use and reused for every
        /// panel instance.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<RankedPeak.Ui.NativeTimerPanel,
            TMPro.TextMeshProUGUI> _metaLabel;

        private static HarmonyLib.AccessTools.FieldRef<RankedPeak.Ui.NativeTimerPanel,
            RankedPeak.Timer.RaceTimer> _timerFieldRef;

        /// <summary>
        /// The last raw text, its masked result and the inputs that produced it, shared across all
        /// timer panel instances.
        /// </summary>
        private static string _cachedRaw, _cachedMasked, _cachedMapName;
        private static int _cachedLevel = int.MinValue, _cachedRoute = int.MinValue, _cachedSeed = int.MinValue;

        public static void Postfix(RankedPeak.Ui.NativeTimerPanel __instance)
        {
            try
            {
                if (__instance == null) return;
                // Masking stops once the gate reports the map revealed; from then on the label
                // keeps whatever RefreshContent wrote.
                if (!PcsrLiveRaceGate.IsPcsrRoom()) return;
                if (MapRevealGate.IsRevealed()) return;
                var race = PcsrLiveRaceGate.CurrentRace;
                if (race == null) return;

                var label = MetaLabel(__instance);
                if (label == null) return;
                string raw = label.text;
                if (raw == null) return;

                var timer = Timer(__instance);
                string curMap = null;
                if (timer != null)
                {
                    // Reading the map name is wrapped on its own, so a failing getter only drops
                    // the name from the cache key.
                    try { curMap = timer.CurrentMapName; } catch { }
                }
                // A cache hit needs the same raw text, the same race fields and the same map name,
                // with null and empty treated alike. The stored result is reapplied because
                // RefreshContent has written the raw text again.
                if (string.Equals(raw, _cachedRaw, System.StringComparison.Ordinal)
                    && race.LevelIndex == _cachedLevel
                    && race.Route == _cachedRoute && race.Seed == _cachedSeed
                    && string.Equals(curMap ?? "", _cachedMapName ?? "", System.StringComparison.Ordinal))
                {
                    // Skipped when masking changed nothing, which avoids a needless text
                    // assignment.
                    if (!string.Equals(raw, _cachedMasked, System.StringComparison.Ordinal))
                        label.text = _cachedMasked;
                    return;
                }
                // With a null timer this overload returns raw unchanged, so nothing is masked on
                // that refresh.
                string masked = MapRevealMask.MaskAll(raw, timer, race);
                _cachedRaw = raw;
                _cachedMasked = masked;
                _cachedLevel = race.LevelIndex;
                _cachedRoute = race.Route;
                _cachedSeed = race.Seed;
                _cachedMapName = curMap;
                if (masked != null && !string.Equals(raw, masked, System.StringComparison.Ordinal))
                    label.text = masked;
            }
            catch (System.Exception e)
            {
                // The warning is logged only when DiagOnce.First returns true for this key.
                if (DiagOnce.First("mask.timer"))
                    PcsrLog.LogWarning("[PeakCSR] 计时卡地图遮蔽异常: " + DiagOnce.Describe(e, "mask.timer"));
            }
        }

        private static TMPro.TextMeshProUGUI MetaLabel(RankedPeak.Ui.NativeTimerPanel inst)
        {
            if (_metaLabel == null)
                _metaLabel = HarmonyLib.AccessTools.FieldRefAccess<RankedPeak.Ui.NativeTimerPanel,
                    TMPro.TextMeshProUGUI>("_metaLabel");
            return _metaLabel(inst);
        }

        private static RankedPeak.Timer.RaceTimer Timer(RankedPeak.Ui.NativeTimerPanel inst)
        {
            if (_timerFieldRef == null)
                _timerFieldRef = HarmonyLib.AccessTools.FieldRefAccess<RankedPeak.Ui.NativeTimerPanel,
                    RankedPeak.Timer.RaceTimer>("_timer");
            return _timerFieldRef(inst);
        }
    }

    /// <summary>
    /// Race 面板 (RaceBoardPanel._infoLabel) 地图区域动态遮蔽。
    /// 后缀补丁: RefreshHeader 会给 _infoLabel 赋最终文本, 故在其后改写;
    /// 文本与 race 字段都未变化时直接重放缓存的遮蔽结果。
    /// </summary>
    [HarmonyPatch(typeof(RankedPeak.Ui.Native.RaceBoardPanel), "RefreshHeader")]
    public static class RaceBoardMapRevealPatch
    {
        private static HarmonyLib.AccessTools.FieldRef<RankedPeak.Ui.Native.RaceBoardPanel,
            TMPro.TextMeshProUGUI> _infoLabel;

        private static string _cachedRaw, _cachedMasked;
        private static int _cachedLevel = int.MinValue, _cachedRoute = int.MinValue, _cachedSeed = int.MinValue;

        /// <summary>
        /// The race is the argument passed to RefreshHeader, so the board masks against the race it
        /// just rendered rather than the gate's current race.
        /// </summary>
        public static void Postfix(RankedPeak.Ui.Native.RaceBoardPanel __instance, RankedPeak.Services.RaceInfo race)
        {
            try
            {
                // Casting to object compares against real null, bypassing Unity's overloaded
                // equality for destroyed objects.
                if ((object)__instance == null || race == null) return;
                if (!PcsrLiveRaceGate.IsPcsrRoom()) return;
                if (MapRevealGate.IsRevealed()) return;

                var label = InfoLabel(__instance);
                if (label == null) return;
                string raw = label.text;
                if (raw == null) return;

                int nextLevel = race.LevelIndex;
                int nextRoute = race.Route;
                int nextSeed = race.Seed;
                // Unlike the timer card, the cache key holds no map name, because this MaskAll
                // overload uses only the race fields.
                if (string.Equals(raw, _cachedRaw, System.StringComparison.Ordinal)
                    && nextLevel == _cachedLevel
                    && nextRoute == _cachedRoute && nextSeed == _cachedSeed)
                {
                    if (!string.Equals(raw, _cachedMasked, System.StringComparison.Ordinal))
                        label.text = _cachedMasked;
                    return;
                }

                string masked = MapRevealMask.MaskAll(raw, race);
                _cachedRaw = raw;
                _cachedMasked = masked;
                _cachedLevel = nextLevel;
                _cachedRoute = nextRoute;
                _cachedSeed = nextSeed;
                if (masked != null && !string.Equals(raw, masked, System.StringComparison.Ordinal))
                    label.text = masked;
            }
            catch (System.Exception e)
            {
                if (DiagOnce.First("mask.board"))
                    PcsrLog.LogWarning("[PeakCSR] Race 面板地图遮蔽异常: " + DiagOnce.Describe(e, "mask.board"));
            }
        }

        private static TMPro.TextMeshProUGUI InfoLabel(RankedPeak.Ui.Native.RaceBoardPanel inst)
        {
            if (_infoLabel == null)
                _infoLabel = HarmonyLib.AccessTools.FieldRefAccess<RankedPeak.Ui.Native.RaceBoardPanel,
                    TMPro.TextMeshProUGUI>("_infoLabel");
            return _infoLabel(inst);
        }
    }

    /// <summary>
    /// 登机牌 (BoardingPass.ascentDesc) 地图区域动态遮蔽。
    /// 后缀补丁: ShowRaceInfo 写入文本之后再遮蔽。
    /// </summary>
    [HarmonyPatch(typeof(RankedPeak.Patches.BoardingPassPatch), "ShowRaceInfo")]
    public static class BoardingPassMapRevealPatch
    {
        /// <summary>
        /// Masks on every call, with no caching. The parameter name must match ShowRaceInfo's
        /// boardingPass parameter for Harmony to pass it in.
        /// </summary>
        public static void Postfix(BoardingPass boardingPass)
        {
            try
            {
                if (boardingPass == null) return;
                if (boardingPass.ascentDesc == null) return;
                if (!PcsrLiveRaceGate.IsPcsrRoom()) return;
                if (MapRevealGate.IsRevealed()) return;
                var race = PcsrLiveRaceGate.CurrentRace;
                if (race == null) return;
                // Uses the gate's current race, not any value passed to ShowRaceInfo.
                boardingPass.ascentDesc.text = MapRevealMask.MaskAll(boardingPass.ascentDesc.text, race);
            }
            catch (System.Exception e)
            {
                if (DiagOnce.First("mask.boarding"))
                    PcsrLog.LogWarning("[PeakCSR] 登机牌地图遮蔽异常: " + DiagOnce.Describe(e, "mask.boarding"));
            }
        }
    }

    /// <summary>
    /// 大厅浏览器行细节文 (DescribeEntry) 地图区域动态遮蔽。
    /// 只处理带 CSR 魔法值的积分房; 用后缀改写返回值。
    /// </summary>
    [HarmonyPatch(typeof(RankedPeak.Ui.Native.RaceLobbyBrowser), "DescribeEntry")]
    public static class LobbyBrowserMapRevealPatch
    {
        /// <summary>
        /// Rewrites the string that DescribeEntry returned, using the entry's own level and route.
        /// Unlike MaskAll, it masks no seed and collapses no placeholders.
        /// </summary>
        public static void Postfix(RankedPeak.Services.RaceLobbyEntry entry, ref string __result)
        {
            try
            {
                if (entry == null || string.IsNullOrEmpty(__result)) return;
                if (!RoomMagicCodec.IsCurrentCsrMagicMs(entry.AutoEndMs)) return;   // 非 CSR 魔法的房间不改
                // Unrated CSR rooms keep their map fields visible in the browser.
                if (!IsRated(entry.AutoEndMs)) return;

                string result = __result;
                // 仅替换生物群系 / 路线这两个地图字段, 其它细节保留。
                if (entry.LevelIndex.HasValue)
                {
                    // An unknown level gives an empty label and therefore no replacement.
                    string biome = MapRevealMask.SafeBiomeLabel(entry.LevelIndex.Value);
                    result = MapRevealMask.ReplaceToken(result, biome, MapRevealGate.HiddenText);
                }
                if (entry.Route > 0)
                {
                    // Without a level index, the route name is looked up with -1.
                    string route = MapRevealMask.SafeRouteName(entry.Route, entry.LevelIndex.GetValueOrDefault(-1));
                    result = MapRevealMask.ReplaceToken(result, route, MapRevealGate.RouteText);
                }
                __result = result;
            }
            catch (System.Exception e)
            {
                PcsrLog.LogWarning("[PeakCSR] 大厅浏览器地图遮蔽异常: " + e.Message);
            }
        }

        /// <summary>
        /// Decodes the whole magic value only to read its rated flag; format and ascent are
        /// discarded.
        /// </summary>
        private static bool IsRated(int autoEndMs)
        {
            PcsrRuleFormat format;
            int ascent;
            bool rated;
            RoomMagicCodec.ParseMagicAutoEndMs(autoEndMs, out format, out ascent, out rated);
            return rated;
        }
    }
}
