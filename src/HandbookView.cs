/*
 * Builds and drives a modal handbook window on the shared native canvas, with four tab pages, a
 * footer status strip and an in-window key rebinding mode. ShowWindow creates one persistent
 * instance, and Open builds the window shell once, then shows it on top. A page is built only when
 * its tab is first selected. Pages are torn down and rebuilt when the language changes or the
 * developer unlock state changes. Each page lays out its content in a scrollable flow whose
 * content height is fixed after layout. Settings controls write straight into the plugin's config
 * entries, and key capture takes over Update until a key, Delete/Backspace or Escape ends it.
 */
using System.Collections.Generic;
using System.Collections;
using BepInEx.Configuration;
using RankedPeak.Ui.Native;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using NC = RankedPeak.Ui.Native.NativeUiFactory;
using PW = RankedPeak.Ui.Native.PeakWindowStyle;

namespace PeakCSR
{
    /// <summary>
    /// PeakCSR 站点页面：游戏内教学、规则说明、设置与关于。
    ///
    /// 结构 —— 参考"怪物图鉴"的站点页面模式：一张居中的窗口卡片，
    /// 顶部紫色标题栏 + 胶囊页签，下方是可滚动的页面内容。分区内容用
    /// PcsrSettingsFlow 垂直排版，滚动交给 PeakWindowStyle.ScrollArea。
    /// </summary>
    public sealed class HandbookView : MonoBehaviour
    {
        /// <summary>
        /// Window geometry in canvas units; the tab, close button and footer positions below are
        /// hand-placed against these sizes.
        /// </summary>
        private const float WinW = 1280f, WinH = 920f, TitleH = 74f;
        private const float BodyPad = 26f;
        private const float BodyW = WinW - BodyPad * 2f;                 // 1228
        private const float FooterH = 30f;
        private const float FlowPadX = 18f;
        /// <summary>
        /// Worked value: 920 - 74 - 26 - 30 - 10 = 780, used both as the visible scroll height and
        /// as the minimum content height in EndFlow.
        /// </summary>
        private const float ViewH = WinH - TitleH - BodyPad - FooterH - 10f; // 可滚动窗口高度
        private const float ScrollSensitivity = 18f;

        /// <summary>
        /// Assigned in Awake, so it refers to the most recently created component; ShowWindow and
        /// IsAnyOpen both go through it.
        /// </summary>
        private static HandbookView _instance;
        private RectTransform _root;
        private PW.WindowParts _window;
        /// <summary>
        /// Indexed by (int)Tab, so the Tab enum order is also the page slot order; _pageBuilt marks
        /// which slots hold a finished page.
        /// </summary>
        private readonly GameObject[] _pages = new GameObject[4];
        private readonly bool[] _pageBuilt = new bool[4];   // false = 延后建置，首次 SetTab 时展开
        /// <summary>
        /// _built means the window shell exists and _open means it is shown; Open clears _built
        /// when the shell was destroyed underneath it.
        /// </summary>
        private bool _built;
        private bool _open;
        // 窗口关闭时切换了语言：下次打开时重建分页
        private bool _pagesDirty;
        private Tab _tab = Tab.Quick;

        // ---- 开发者密码解锁（高级）----------------------------------------
        private static bool _devUnlocked;                                 // 会话内有效
        /// <summary>
        /// Compared against the trimmed text the player commits in the developer section.
        /// </summary>
        private const string DevPassword = "<dev-password>";
        /// <summary>
        /// Result message from the last password attempt; only the locked developer view displays
        /// it.
        /// </summary>
        private string _devMessage;

        // ---- 关于页固定地址 ----------------------------------------------
        private const string PortalSiteUrl = "https://pcsr.example";
        private const string GitHubUrl = "https://git.example/pcsr";
        private const string AfdianUrl = "https://sponsor.example/a/creator";
        private const string QqGroupId = "123456789";

        public bool IsOpen => _open;

        // ---- 顶部页签 -----------------------------------------------------
        private Button _tabQuick, _tabRules, _tabSettings, _tabAbout;
        /// <summary>
        /// Values 0 to 3 double as indices into _pages and _pageBuilt, and EnsurePage builds the
        /// About page for any in-range index not matched earlier, so a new tab needs its own case
        /// there and larger arrays.
        /// </summary>
        private enum Tab { Quick, Rules, Settings, About }

        // ---- 底栏：云端状态 / 版本 / 环境 ----------------------------------
        private Image _cloudDot;
        private TextMeshProUGUI _lblCloud, _lblVersion, _lblEnv;

        // ---- 设置：按键录制 ------------------------------------------------
        private ConfigEntry<KeyCode> _captureEntry;
        private TextMeshProUGUI _captureLabel;
        /// <summary>
        /// Filled on the first capture tick with every key code a capture may assign, then reused;
        /// it is static, so all instances share it.
        /// </summary>
        private static readonly List<KeyCode> _capturable = new List<KeyCode>();
        /// <summary>
        /// True only between BeginCapture and CancelCapture; static so other code can check it
        /// without a reference to the window.
        /// </summary>
        public static bool IsCapturingKey { get; private set; }

        /// <summary>本窗口是否处于开启状态。</summary>
        public static bool IsAnyOpen => _instance != null && _instance._open;

        // ===================================================================
        // 生命周期
        // ===================================================================

        private void Awake()
        {
            // ShowWindow relies on this assignment happening inside AddComponent.
            _instance = this;

            // 语言切换 → 标题/页签/分页正文/底栏的文案一起刷新
            CsrLoc.OnLanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Capture ends first so the static IsCapturingKey flag is not left true after the
        /// component is gone; unsubscribing keeps the static event from calling into a destroyed
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            CancelCapture();
            CsrLoc.OnLanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged()
        {
            // Before the first build there is nothing to refresh; BuildUi reads the current
            // language anyway.
            if (!_built) return;

            if (!_open)
            {
                // 窗口没开：下次打开时再建分页
                _pagesDirty = true;
                // Tab labels are updated right away, but page bodies wait for Open, which rebuilds
                // dirty pages and always refreshes the footer.
                RefreshTabLabels();
                return;
            }

            // Open path: rebuild the current page, refresh the footer and labels, re-apply
            // selected styling, and let SetTab re-activate only the current page.
            RebuildPages();
            RefreshFooter();
            RefreshTabLabels();
            SetTabStyle();
            SetTab(_tab);
        }

        // ===================================================================
        // 公开入口
        // ===================================================================

        /// <summary>打开教学窗口。</summary>
        public static void ShowWindow()
        {
            // Created on the first call; the object survives scene loads, so later calls reuse the
            // same instance.
            if (_instance == null)
            {
                var go = new GameObject("PeakCSR_Handbook");
                DontDestroyOnLoad(go);
                go.AddComponent<HandbookView>();
            }
            // AddComponent runs Awake immediately, which assigns _instance, so this line never
            // sees null after the branch.
            _instance.Open();
        }

        public void Open()
        {
            UiKit.EnsureEventSystem();
            RankedPeak.Ui.Native.NativeUiFactory.GetCanvas();

            // Captured before _open is set, so the open sound hook receives the previous state.
            bool wasOpen = _open;

            // 场景切换后 Canvas 会被销毁，但 _built 仍为 true；_root 会变成 null。
            // 不处理就是空引用，菜单会完全打不开。
            if (_built && _root == null) _built = false;
            if (!_built) BuildUi();
            // BuildUi returns early when there is no canvas, leaving _root null and _built false,
            // so the next Open tries again.
            if (_root == null) return;

            _root.gameObject.SetActive(true);
            // Moves the handbook root to the end of the canvas's children, so it draws above
            // siblings added after it was built.
            _root.SetAsLastSibling();
            _open = true;
            PcsrSfxUi.Opened(wasOpen);
            NC.EnsureCanvasAlive();
            NC.EnsureTopMost();

            // 窗口关着时切了语言的话，这里把正文追上
            if (_pagesDirty)
            {
                // Only the current page is rebuilt; the others stay destroyed until they are
                // selected.
                RebuildPages();
                _pagesDirty = false;
            }

            RefreshFooter();
            // SetTab builds the current page if needed and applies tab styling, so reopening
            // always lands on the last selected tab.
            SetTab(_tab);
        }

        public void Close()
        {
            CancelCapture();  // 关闭时解除录键状态
            bool wasOpen = _open;
            // _root is null after a canvas loss; the flag still clears, so IsAnyOpen reports
            // closed.
            if (_root != null) _root.gameObject.SetActive(false);
            _open = false;
            PcsrSfxUi.Closed(wasOpen);
        }

        private void Update()
        {
            if (!_open) return;
            // While a key is being captured every press goes to the capture, so Escape cancels the
            // capture instead of closing the window.
            if (_captureEntry != null)
            {
                TickKeyCapture();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        // ===================================================================
        // 构建
        // ===================================================================

        private void BuildUi()
        {
            // Without a canvas nothing is built and _built stays false.
            Canvas canvas = NC.GetCanvas();
            if (canvas == null) return;

            // The root stretches over the whole canvas with zero offsets; the backdrop and window
            // are its children, so hiding the root hides everything.
            var rootGo = new GameObject("PcsrHandbookRoot", typeof(RectTransform));
            rootGo.transform.SetParent(canvas.transform, false);
            _root = (RectTransform)rootGo.transform;
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;

            // 全屏蒙层：吸收点击防止穿透到底层游戏交互
            PW.CreateBackdrop(_root, "HandbookBackdrop");

            _window = PW.CreateWindow(_root, "PcsrHandbook", WinW, WinH, TitleH,
                CsrLoc.T("handbook.window.title"), string.Empty);

            // 标题靠左缩窄，给顶栏上的胶囊页签让出空间
            if (_window.Title != null)
            {
                var titleRt = _window.Title.transform as RectTransform;
                // The title gets a 200-wide area at the left of the title bar, before the first
                // tab at x 250; longer text overflows instead of wrapping.
                if (titleRt != null) NC.Place(titleRt, FooterH, 0f, 200f, TitleH);
                _window.Title.textWrappingMode = TextWrappingModes.NoWrap;
                _window.Title.overflowMode = TextOverflowModes.Overflow;
                _window.Title.alignment = TextAlignmentOptions.Left;
                LocalizedTextBinder.Bind(_window.Title, "handbook.window.title");
            }
            BuildTabs();

            // The close pill at x 1204 and 46 wide ends at 1250, inside the 1280-wide window.
            var closeBtn = PW.CreatePill(_window.TitleBar, "HandbookCloseX",
                "X", 1204f, 18f, 46f, 40f, 24f);
            UiKit.TintOnBar(closeBtn);

            closeBtn.onClick.AddListener(() => Close());
            // Builds only the page for the current _tab; after a canvas loss the old page objects
            // compare as null, so DestroyPage just clears their flags.
            RebuildPages();

            BuildFooter();

            _built = true;
            // The shell is left hidden; Open activates it right after BuildUi returns.
            _root.gameObject.SetActive(false);
        }

        // ---- 页签 ----------------------------------------------------------
        private void BuildTabs()
        {
            // 页签挂在标题栏上，标题右侧依次排开
            _tabQuick = PW.CreatePill(_window.TitleBar, "TabQuick",
                CsrLoc.T("handbook.tab.quick"), 250f, 17f, 150f, 40f, 18f);
            // Tabs are 158 apart (150 wide plus an 8 gap), at x 250, 408, 566 and 724.
            _tabQuick.onClick.AddListener(() => SetTab(Tab.Quick));
            LocalizedTextBinder.BindPill(_tabQuick, "handbook.tab.quick");

            _tabRules = PW.CreatePill(_window.TitleBar, "TabRules",
                CsrLoc.T("handbook.tab.rules"), 408f, 17f, 150f, 40f, 18f);
            _tabRules.onClick.AddListener(() => SetTab(Tab.Rules));
            LocalizedTextBinder.BindPill(_tabRules, "handbook.tab.rules");

            _tabSettings = PW.CreatePill(_window.TitleBar, "TabSettings",
                CsrLoc.T("handbook.tab.settings"), 566f, 17f, 150f, 40f, 18f);
            _tabSettings.onClick.AddListener(() => SetTab(Tab.Settings));
            LocalizedTextBinder.BindPill(_tabSettings, "handbook.tab.settings");

            _tabAbout = PW.CreatePill(_window.TitleBar, "TabAbout",
                CsrLoc.T("handbook.tab.about"), 724f, 17f, 150f, 40f, 18f);
            _tabAbout.onClick.AddListener(() => SetTab(Tab.About));
            LocalizedTextBinder.BindPill(_tabAbout, "handbook.tab.about");

            // 页签在标题栏上，按标题栏配色着色
            UiKit.TintOnBar(_tabQuick);
            UiKit.TintOnBar(_tabRules);
            UiKit.TintOnBar(_tabSettings);
            UiKit.TintOnBar(_tabAbout);
        }

        /// <summary>只刷新页签的文案，不动当前选中态</summary>
        private void RefreshTabLabels()
        {
            // Called both from a language change while the window is closed and from one while it
            // is open.
            PW.SetPillText(_tabQuick, CsrLoc.T("handbook.tab.quick"));
            PW.SetPillText(_tabRules, CsrLoc.T("handbook.tab.rules"));
            PW.SetPillText(_tabSettings, CsrLoc.T("handbook.tab.settings"));
            PW.SetPillText(_tabAbout, CsrLoc.T("handbook.tab.about"));
        }

        /// <summary>重建页面：销毁所有分页，只立即重建当前页（其余延后到切换时）。</summary>
        private void RebuildPages()
        {
            // Body is missing until the window exists; returning leaves pages and flags untouched.
            if (_window.Body == null) return;
            for (int i = 0; i < _pages.Length; i++)
                DestroyPage(i);
            // The other slots keep their cleared flags until SetTab selects them.
            EnsurePage((int)_tab);
        }

        /// <summary>销毁单个分页并标记为未建置</summary>
        private void DestroyPage(int index)
        {
            // The flag is cleared first, so EnsurePage rebuilds the slot even when the object is
            // already gone.
            _pageBuilt[index] = false;
            if (_pages[index] != null)
            {
                // Destroy takes effect only at the end of the frame, so deactivating first keeps
                // the old page from rendering or taking input beside its replacement.
                _pages[index].SetActive(false);
                Destroy(_pages[index]);
                _pages[index] = null;
            }
        }

        /// <summary>若该页尚未建置则立即建构。返回 true 表示本次新建。</summary>
        private bool EnsurePage(int index)
        {
            // Out-of-range indices are ignored and report no new build.
            if (index < 0 || index >= _pages.Length) return false;
            // A flagged page whose object was destroyed, for example with the canvas, falls
            // through and is rebuilt.
            if (_pageBuilt[index] && _pages[index] != null) return false;
            // Removes a leftover object that is not flagged as built, so a slot never holds two
            // pages.
            if (_pages[index] != null) DestroyPage(index);
            switch ((Tab)index)
            {
                case Tab.Quick:      _pages[index] = NewPage("PageQuick");      BuildQuickPage(_pages[index]); break;
                case Tab.Rules:      _pages[index] = NewPage("PageRules");      BuildRulesPage(_pages[index]); break;
                case Tab.Settings:   _pages[index] = NewPage("PageSettings");   BuildSettingsPage(_pages[index]); break;
                // The default branch covers Tab.About and any other in-range index.
                default:             _pages[index] = NewPage("PageAbout");      BuildAboutPage(_pages[index]); break;
            }
            // The flag is set only after the builder returns; if a builder throws, the slot stays
            // unflagged and the next EnsurePage destroys the partial page and retries.
            _pageBuilt[index] = true;
            return true;
        }

        /// <summary>
        /// 页面容器：铺满窗口正文区。
        /// </summary>
        private GameObject NewPage(string name)
        {
            // Every page fills the same body area; SetTab keeps exactly one of them active.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_window.Body, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt.gameObject;
        }

        /// <summary>
        /// 滚动容器 + PcsrSettingsFlow：分区内容的可滚动排版层。
        /// </summary>
        private PcsrSettingsFlow BeginFlow(GameObject page, out PW.ScrollArea area)
        {
            var pageRt = (RectTransform)page.transform;
            // The scroll area starts at the top-left of the page and is BodyW (1228) wide and
            // ViewH (780) tall; the flow fills its Content with FlowPadX padding on each side.
            area = PW.CreateScrollArea(pageRt, "Scroll", 0f, 0f, BodyW, ViewH, 10f);
            return new PcsrSettingsFlow(area.Content, area.ContentWidth, FlowPadX);
        }

        /// <summary>收尾：按实际排到的高度收缩 Content（给滚动条算可滚动范围）。</summary>
        private static void EndFlow(PW.ScrollArea area, PcsrSettingsFlow flow)
        {
            if (area.Content == null || flow == null) return;
            // Content is never shorter than the viewport: a flow height of 500 gives max(524, 780)
            // = 780, while 1200 gives 1224, leaving 444 units to scroll.
            area.Content.sizeDelta = new Vector2(0f, Mathf.Max(flow.Height + 24f, ViewH));
            if (area.Scroll != null) area.Scroll.scrollSensitivity = ScrollSensitivity;
        }

        private static IEnumerator ResetScrollNextFrame(ScrollRect scroll)
        {
            // Waits one frame so the reset happens after the build frame; if the scroll was
            // destroyed in between, the null check skips it.
            yield return null;
            if (scroll != null) scroll.verticalNormalizedPosition = 1f;
        }

        // ---- 分区一：快速上手 ----------------------------------------------
        private void BuildQuickPage(GameObject page)
        {
            var flow = BeginFlow(page, out PW.ScrollArea scroll);

            // Five step paragraphs in order; the last one, like the last paragraph of the other
            // text pages, passes FooterH as an extra trailing argument.
            flow.Paragraph(CsrLoc.T("handbook.quick.step1"), 19f);
            flow.Paragraph(CsrLoc.T("handbook.quick.step2"), 19f);
            flow.Paragraph(CsrLoc.T("handbook.quick.step3"), 19f);
            flow.Paragraph(CsrLoc.T("handbook.quick.step4"), 19f);
            flow.Paragraph(CsrLoc.T("handbook.quick.step5"), 19f, null, FooterH);

            EndFlow(scroll, flow);
        }

        // ---- 分区二：规则说明（比赛模式 + 难度倍率 + 公平 + ELO + 段位 + 纪录 + 防耍赖）----
        private void BuildRulesPage(GameObject page)
        {
            var flow = BeginFlow(page, out PW.ScrollArea scroll);

            // —— 比赛模式 ——
            flow.Paragraph(CsrLoc.T("handbook.rules.modes.title"), 22f, PW.Heading, 12f, true);
            flow.Paragraph(CsrLoc.T("handbook.rules.modes.body"), 19f);
            // —— 难度倍率一览 ——
            flow.AppendTableHeader(new[]
            {
                CsrLoc.T("handbook.rules.mult.col1"), CsrLoc.T("handbook.rules.mult.col2")
            });
            // Ten rows, one for each difficulty from -1 to 8, each showing the StandardAllPeak
            // multiplier to two decimals with an x suffix.
            for (int diff = -1; diff <= 8; diff++)
            {
                string name = MatchNaming.GetAscentDisplayName(diff);
                double m = EloEngine.GetModeMultiplier(PcsrRuleFormat.StandardAllPeak, diff);
                flow.AppendTableRow(new[] { name, m.ToString("F2") + "x" });
            }
            // The two sprint rows use BiomeSprint with difficulty 0; the second row also passes an
            // extra argument of 4.
            int noAscent = 0;
            flow.AppendTableRow(new[] { CsrLoc.T("handbook.rules.mult.sprint"),
                EloEngine.GetModeMultiplier(PcsrRuleFormat.BiomeSprint, noAscent).ToString("F2") + "x" });
            flow.AppendTableRow(new[] { CsrLoc.T("handbook.rules.mult.sprint_summit"),
                EloEngine.GetModeMultiplier(PcsrRuleFormat.BiomeSprint, noAscent,
                    4).ToString("F2") + "x" });
            flow.Gap(12f);

            flow.Paragraph(CsrLoc.T("handbook.rules.fair.title"), 22f, PW.Heading, 12f, true);
            flow.Paragraph(CsrLoc.T("handbook.rules.fair.body"), 19f);

            // —— ELO 分数说明 ——
            flow.Paragraph(CsrLoc.T("handbook.rules.elo.title"), 22f, PW.Heading, 12f, true);
            flow.Paragraph(CsrLoc.T("handbook.rules.elo.body"), 19f);

            // —— 段位分数一览 ——
            flow.Paragraph(CsrLoc.T("handbook.rules.tiers.caption"), 19f, PW.Heading, 12f, true);
            flow.AppendTierHeader();
            AppendTierRows(flow);
            flow.Gap(12f);

            // —— 纪录规则 ——
            flow.Paragraph(CsrLoc.T("handbook.rules.record.title"), 22f, PW.Heading, 12f, true);
            flow.Paragraph(CsrLoc.T("handbook.rules.record.body"), 19f);

            // —— 防耍赖 ——
            flow.Paragraph(CsrLoc.T("handbook.rules.anti.title"), 22f, PW.Heading, 12f, true);
            flow.Paragraph(CsrLoc.T("handbook.rules.anti.body"), 19f, null, FooterH);

            EndFlow(scroll, flow);
        }

        /// <summary>段位分数一览：每档一行三列（段位名 | 分数区间 | 小段分界）</summary>
        private static void AppendTierRows(PcsrSettingsFlow flow)
        {
            // Floors in descending order; the order matters because each band's upper bound comes
            // from the previous entry.
            int[] floors = { 2000, 1500, 1200, 900, 600, 0 };
            for (int i = 0; i < floors.Length; i++)
            {
                int floor = floors[i];
                // 返回 TierDef 值类型；未命中时跳过
                TierCatalog.TierDef t = TierCatalog.GetDef(floor);
                // GetDef returns a struct, so a miss can't show up as null; a Floor different from
                // the requested one marks a miss and the row is skipped.
                if (t.Floor != floor) continue;

                string tierCell = PcsrColors.WrapBold(t.LightHex,
                    TierCatalog.GetTierBaseName(floor));
                // A tier without divisions gets the top label with its floor and the no-division
                // text instead of a range.
                if (t.NoDivision)
                {
                    flow.AppendTableRow3(tierCell,
                        CsrLoc.T("handbook.rules.tiers.top", floor),
                        CsrLoc.T("handbook.rules.tiers.nodiv"));
                }
                else
                {
                    // The upper bound is the next-higher floor minus one, and the first entry uses
                    // floor + 199: floor 1500 gives 1999, floor 0 gives 599, and floor 2000 gives
                    // 2199 if it has divisions.
                    int bandTop = i == 0 ? floor + 199 : floors[i - 1] - 1;
                    string band = CsrLoc.T("handbook.rules.tiers.range", floor, bandTop);
                    // The division cell lists the tier floor and the second and third division
                    // floors from the definition.
                    string div = CsrLoc.T("handbook.rules.tiers.div",
                        t.Floor, t.Div2Floor, t.Div3Floor);
                    flow.AppendTableRow3(tierCell, band, div);
                }
            }
        }

        // ---- 分区三：设置 --------------------------------------------------
        private void BuildSettingsPage(GameObject page)
        {
            var flow = BeginFlow(page, out PW.ScrollArea scroll);
            // Plugin may be null; each group checks it inside its builder, so the cards and their
            // headings are still laid out without it.
            Plugin plugin = Plugin.Instance;

            // 常规设置
            flow.Advance(BuildSettingGroup(flow, CsrLoc.T("handbook.set.sec.regular"), g =>
            {
                // Without a plugin, the regular group keeps only its heading.
                if (plugin == null) return;

                // Option 0 is the Chinese choice: the getter maps PreferChineseUi true to 0 and
                // false to 1, and the setter maps it back.
                g.Choice(CsrLoc.T("handbook.set.lang.title"), CsrLoc.T("handbook.set.lang.desc"),
                    new[] { CsrLoc.T("handbook.set.lang.on"), CsrLoc.T("handbook.set.lang.off") },
                    () => plugin.PreferChineseUi.Value ? 0 : 1, i =>
                    {
                        plugin.PreferChineseUi.Value = i == 0;
                        // Both the stored preference and the live CsrLoc language are set, so they
                        // agree.
                        CsrLoc.Current = i == 0 ? CsrLanguage.ZhCn : CsrLanguage.EnUs;
                    }, 130f);

                // BeginCapture is passed as the key row's callback; it receives the config entry
                // and the label to rewrite while waiting for a key.
                g.Key(CsrLoc.T("handbook.set.menukey.title"), CsrLoc.T("handbook.set.menukey.desc"),
                    plugin.ToggleMenuKey, BeginCapture);

                g.Toggle(CsrLoc.T("handbook.set.streamer.title"), CsrLoc.T("handbook.set.streamer.desc"),
                    () => plugin.StreamerMode.Value, v => plugin.StreamerMode.Value = v);

                g.Toggle(CsrLoc.T("handbook.set.sfx.title"), CsrLoc.T("handbook.set.sfx.desc"),
                    () => plugin.EnableSfx.Value, v => plugin.EnableSfx.Value = v);

                g.Slider(CsrLoc.T("handbook.set.vol.title"), CsrLoc.T("handbook.set.vol.desc"),
                    () => plugin.SfxVolume.Value, v => plugin.SfxVolume.Value = v);
            }));

            // 云端连接
            flow.Advance(BuildSettingGroup(flow, CsrLoc.T("handbook.set.sec.cloud"), g =>
            {
                // The note comes before the plugin check, so it still appears when the endpoint
                // choice can't be shown.
                g.Note(CsrLoc.T("handbook.set.endpoint.note"), 17f, PW.TextMuted, 14f);

                if (plugin == null) return;

                g.Choice(CsrLoc.T("handbook.set.endpoint.title"), CsrLoc.T("handbook.set.endpoint.desc"),
                    new[]
                    {
                        CsrLoc.T("handbook.set.endpoint.auto"),
                        CsrLoc.T("handbook.set.endpoint.direct"),
                        CsrLoc.T("handbook.set.endpoint.legacy"),
                    },
                    () => plugin.CloudEndpointMode.Value,
                    i =>
                    {
                        // 防止连点反复切换接入点
                        if (!ClickGuard.Allow("handbook.endpoint", 1.5f)) return;
                        // The choice index is stored directly as the endpoint mode, in the order
                        // of the option list: 0 auto, 1 direct, 2 legacy.
                        plugin.CloudEndpointMode.Value = i;
                        // 通道状态复位，新链从首位开始尝试
                        CloudLadderClient.ResetChannelState();
                        // 接入点换了可能对应另一个云端档案：重置服务状态并刷新各项数据
                        var svc = LadderSyncService.Instance;
                        if (svc != null)
                        {
                            // The service state is reset before the forced refreshes, so they run
                            // against the newly chosen endpoint.
                            svc.ResetForEndpointSwitch();
                            svc.RefreshLeaderboard(true);
                            svc.RefreshHistory(true);
                            svc.SyncMyCloudProfile();
                            svc.RefreshVersionCheck(true);
                        }
                        // The log line runs even when there is no sync service and only the
                        // channel reset took effect.
                        PcsrLog.LogInfo("[PeakCSR] 云端接入点已切换: " + DescribeActiveBase());
                    }, 150f);

                // Passes DescribeActiveBase as a delegate rather than its result, so the line can
                // be re-evaluated and show the endpoint after a switch.
                g.InfoLineRefreshable("", DescribeActiveBase);
            }));

            // 开发者（高级，密码解锁；可动态刷新）
            flow.Advance(BuildSettingGroup(flow, CsrLoc.T("handbook.set.sec.dev"), BuildDevGroup));

            // Called once all three groups exist, so a single pass covers every control on the
            // page.
            flow.RefreshAll();

            EndFlow(scroll, flow);
        }

        /// <summary>
        /// 开发者分区：密码解锁后提供个人最佳纪录提示的预览入口。
        ///
        /// 四个预览按钮分别对应四类纪录：全程攀登、攀升、生物群落冲刺、
        /// 生物群落片段。入口放在这里，正常玩家看不到。
        /// </summary>
        private void BuildDevGroup(PcsrSettingsFlow g)
        {
            // The static unlock flag decides which variant is built; OnDevPasswordCommit rebuilds
            // the page to switch between them.
            if (!_devUnlocked)
            {
                g.Note(CsrLoc.T("handbook.set.dev.hint"), 17f, PW.TextMuted, 14f);
                g.TextField(CsrLoc.T("handbook.set.dev.pass"), CsrLoc.T("handbook.set.dev.pass.desc"),
                    32, OnDevPasswordCommit);
                // After an attempt, the rebuilt locked view shows the result under the field; the
                // unlocked branch never shows it.
                if (!string.IsNullOrEmpty(_devMessage)) g.Note(_devMessage, 16f, PW.TextMuted, 12f);
                return;
            }

            g.Note(CsrLoc.T("handbook.set.dev.preview"), 17f, PW.Heading, 12f);
            g.ActionButton(CsrLoc.T("handbook.set.dev.pb.allpeak"),
                () => PbBreakToast.ShowPreview(PbCategory.AllPeak), 260f);
            g.ActionButton(CsrLoc.T("handbook.set.dev.pb.ascent"),
                () => PbBreakToast.ShowPreview(PbCategory.Ascent), 260f);
            g.ActionButton(CsrLoc.T("handbook.set.dev.pb.sprint"),
                () => PbBreakToast.ShowPreview(PbCategory.SprintBiome), 260f);
            g.ActionButton(CsrLoc.T("handbook.set.dev.pb.segment"),
                () => PbBreakToast.ShowPreview(PbCategory.BiomeSegment), 260f);
        }

        /// <summary>开发者密码提交</summary>
        private void OnDevPasswordCommit(string value)
        {
            // Null input fails and surrounding whitespace is ignored; a wrong entry sets the flag
            // back to false even if the session was already unlocked.
            bool ok = value != null && value.Trim() == DevPassword;
            _devUnlocked = ok;
            _devMessage = CsrLoc.T(ok ? "handbook.set.dev.ok" : "handbook.set.dev.bad");
            PcsrSfx.Play(PcsrSfxId.UiClick);
            // 解锁态要改整个分区：整页重建更干净（密码框与错误提示一起消失）
            DestroyPage((int)Tab.Settings);
            // The settings page was just destroyed, so SetTab rebuilds it with the new unlock
            // state and scrolls it to the top on the next frame.
            SetTab(Tab.Settings);
        }

        private static string DescribeActiveBase()
        {
            // 显示全链：当前接入点 + 完整备选链
            try
            {
                // An exception while reading the service returns "-", and so does an empty active
                // address.
                var svc = LadderSyncService.Instance;
                string active = svc != null ? svc.ActiveEndpointUrl() : "";
                if (string.IsNullOrEmpty(active)) return "-";
                var chain = svc != null ? svc.EndpointChain() : null;
                // With more than one entry, a second line lists the whole chain joined by arrows;
                // a single-entry or missing chain shows only the active address.
                if (chain != null && chain.Count > 1)
                    return active + "\n" + string.Join(" → ", chain.ToArray());
                return active;
            }
            catch { return "-"; }
        }

        private const float GroupPadX = 22f;
        private const float GroupTopPad = 16f;
        private const float GroupBottomPad = 18f;
        private const float GroupGap = 16f;

        /// <summary>
        /// 一个设置分区：先建卡片与子 flow，执行 build 排出控件后按内容高度
        /// 收缩卡片。返回该分区占用的高度（含分区间距）。
        /// </summary>
        private static float BuildSettingGroup(PcsrSettingsFlow flow, string title, Action<PcsrSettingsFlow> build)
        {
            // The card spans the flow width minus side padding on both sides and starts at the
            // flow's current height.
            float cardW = flow.Width - flow.SidePadValue * 2f;
            float top = flow.Height;
            // The rounded top offset gives each group's card a different name; 200 is only a
            // starting height, replaced by ResizeCard below.
            RectTransform card = UiKit.CreateCard(flow.Host, "SetCard" + Mathf.RoundToInt(top),
                "", flow.SidePadValue, top, cardW, 200f);
            PcsrSettingsFlow inner = flow.CreateSubFlow(card, cardW, GroupPadX);
            var head = UiKit.CreateText(card, "SetGroupHead", title, 22f, PW.Heading,
                GroupPadX, GroupTopPad, cardW - 44f, 30f, false);
            head.fontStyle = FontStyles.Bold;
            // Controls start 56 down, below the 30-high heading placed 16 from the top.
            inner.Advance(56f);
            build(inner);
            // Example: controls reaching an inner height of 300 give 318, the card is resized to
            // 312 tall, and the caller advances 334 including the 16 gap.
            float height = inner.Height + GroupBottomPad;
            UiKit.ResizeCard(card, cardW - 6f, height - 6f);
            return height + GroupGap;
        }

        // ---- 分区四：介绍说明 ----------------------------------------------
        private void BuildAboutPage(GameObject page)
        {
            var flow = BeginFlow(page, out PW.ScrollArea scroll);

            flow.Paragraph(CsrLoc.T("handbook.about.why.title"), 22f, PW.Heading, 12f, true);
            flow.Paragraph(CsrLoc.T("handbook.about.why.body"), 19f);

            flow.Paragraph(CsrLoc.T("handbook.about.data.title"), 22f, PW.Heading, 12f, true);
            flow.Paragraph(CsrLoc.T("handbook.about.data.body"), 19f);

            flow.Paragraph(CsrLoc.T("handbook.about.credit.title"), 22f, PW.Heading, 12f, true);
            flow.Paragraph(CsrLoc.T("handbook.about.credit.body"), 19f);

            // ------ 门户站 / GitHub / 社群 QQ 群 ------
            flow.Paragraph(CsrLoc.T("handbook.about.portal.title"), 22f, PW.Heading, 12f, true);
            flow.Paragraph(CsrLoc.T("handbook.about.portal.body"), 19f);

            // The sponsorship link also appears again in the sponsor section below.
            flow.LinkRow(CsrLoc.T("handbook.about.portal.site"), PortalSiteUrl);
            flow.LinkRow(CsrLoc.T("handbook.about.portal.github"), GitHubUrl);
            flow.LinkRow(CsrLoc.T("handbook.about.portal.afdian"), AfdianUrl);
            // The group number is shown as text, copied by the button below, and followed by its
            // QR image.
            flow.InfoLine(CsrLoc.T("handbook.about.portal.qq_hint"), QqGroupId);
            flow.ActionButton(CsrLoc.T("handbook.about.portal.qq"),
                () => PcsrSettingsFlow.CopyToClipboard(QqGroupId), 260f);
            flow.Note(CsrLoc.T("handbook.about.portal.qq_qr"), 17f, PW.TextMuted, 10f);

            // 社群 QQ 群二维码（缺失时显示提示）
            ShowQr(flow, "PeakCSR.qr.qq-group", 300f,
                CsrLoc.T("handbook.about.sponsor.missing"));

            flow.Paragraph(CsrLoc.T("handbook.about.sponsor.title"), 22f, PW.Heading, 12f, true);
            flow.Paragraph(CsrLoc.T("handbook.about.sponsor.body"), 19f);
            flow.LinkRow(CsrLoc.T("handbook.about.sponsor.afdian"), AfdianUrl);
            flow.Note(CsrLoc.T("handbook.about.sponsor.wechat"), 17f, PW.TextMuted, 10f);

            // 微信收款码
            ShowQr(flow, "PeakCSR.qr.wechat-pay", 380f,
                CsrLoc.T("handbook.about.sponsor.missing"));

            flow.Paragraph(CsrLoc.T("handbook.about.notice.title"), 22f, PW.Heading, 12f, true);
            flow.Paragraph(CsrLoc.T("handbook.about.notice.affiliation"), 19f);
            flow.Paragraph(CsrLoc.T("handbook.about.notice.sfx"), 19f, null, FooterH);

            EndFlow(scroll, flow);
        }

        // ---- 二维码 --------------------------------------------------------

        /// <summary>
        /// 按资源名取二维码图；取不到时显示缺失提示。
        /// </summary>
        private static void ShowQr(PcsrSettingsFlow flow, string resName, float maxHeight, string missingHint)
        {
            // The sprite may be missing; ImageBlock reports whether it placed an image.
            Sprite sprite = QrSprites.Get(resName);

            // When no image is placed, the hint note takes its place.
            if (!flow.ImageBlock(sprite, maxHeight, 18f))
            {
                flow.Note(missingHint, 16f, PW.TextMuted, 12f);
            }
        }

        // ---- 页签切换 ------------------------------------------------------
        /// <summary>切换页签；首次构建的页面滚回顶部</summary>
        private void SetTab(Tab tab)
        {
            // _tab is stored before EnsurePage, so rebuilds and later opens target this tab.
            _tab = tab;
            // True only when this call built the page, and only then is the scroll position reset.
            bool wasFirstBuild = EnsurePage((int)tab);
            // Exactly one page ends up active; unbuilt slots are null and skipped.
            for (int i = 0; i < _pages.Length; i++)
                if (_pages[i] != null) _pages[i].SetActive(i == (int)tab);
            SetTabStyle();
            // 首次构建的页面下一帧再把滚动位置复位到顶部
            if (wasFirstBuild && _pages[(int)tab] != null)
            {
                // Inactive children are included in the search; the coroutine runs on the
                // ScrollRect, which needs the page active, and the loop above has already
                // activated it.
                var scroll = _pages[(int)tab].GetComponentInChildren<ScrollRect>(true);
                if (scroll != null) scroll.StartCoroutine(ResetScrollNextFrame(scroll));
            }
        }

        /// <summary>页签的"选中"态样式（紫色高亮 / 半透明文字）</summary>
        private void SetTabStyle()
        {
            ApplyTabStyle(_tabQuick, _tab == Tab.Quick);
            ApplyTabStyle(_tabRules, _tab == Tab.Rules);
            ApplyTabStyle(_tabSettings, _tab == Tab.Settings);
            ApplyTabStyle(_tabAbout, _tab == Tab.About);
        }

        private static void ApplyTabStyle(Button pill, bool selected)
        {
            if (pill == null) return;
            // Selected pills get a solid purple fill with bold white text; the others get a
            // 0.18-alpha white fill with 0.82-alpha white text.
            var img = pill.GetComponent<Image>();
            if (img != null)
                img.color = selected
                    ? new Color(0.38f, 0.20f, 0.72f, 1f)
                    : new Color(1f, 1f, 1f, 0.18f);
            var txt = pill.GetComponentInChildren<TextMeshProUGUI>(true);
            if (txt != null)
            {
                txt.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
                txt.color = selected ? Color.white : new Color(1f, 1f, 1f, 0.82f);
            }
        }

        // ===================================================================
        // 底栏：云端状态 / 版本号 / 运行环境
        // ===================================================================

        private void BuildFooter()
        {
            // The footer row sits at y 796 in the body, below the 780-high scroll area placed at y
            // 0, and spans the same 1228 width.
            float baseX = BodyPad;
            float baseY = 796f;   // 正文区底部
            float w = BodyW;
            float rowH = 26f;

            // 云端状态指示点 + 文案（靠左下）
            float dotX = baseX;
            // The 11-square dot at y 805 is centred in the 26-high row; its color comes from the
            // same checks as the status text.
            _cloudDot = PW.CreateSurface(_window.Body, "CloudDot", CloudStatusColor(), 6);
            NC.Place((RectTransform)_cloudDot.transform, dotX, baseY + 9f, 11f, 11f);

            // The label starts 18 to the right of the dot, at x 44.
            _lblCloud = UiKit.CreateText(_window.Body, "CloudLabel",
                CloudStatusText(), 15f,
                PW.TextMuted, /*x*/ dotX + 18f, /*y*/ baseY, /*w*/ 300f, rowH);

            // 版本号（居中；整行走本地化键）
            _lblVersion = PW.CreateText(_window.Body, "VersionLabel",
                CsrLoc.T("handbook.footer.version", PluginInfo.PLUGIN_VERSION), 15f,
                PW.TextMuted, TextAlignmentOptions.Center);
            // The version text spans the full row and is centred; the cloud label covers the left
            // end and the 460-wide environment label starts at x 794.
            NC.Place((RectTransform)_lblVersion.transform, baseX, baseY, w, rowH);

            // 运行环境：游戏版本 + 地图集哈希，靠右对齐
            _lblEnv = UiKit.CreateTextRight(_window.Body, "EnvLabel",
                EnvText(), 15f,
                PW.TextMuted, /*x*/ baseX + w - 460f, /*y*/ baseY, /*w*/ 460f, rowH);
        }

        /// <summary>
        /// The footer labels are built once with the shell; this rewrites their text and the dot
        /// color on every Open and on language changes while the window is open.
        /// </summary>
        private void RefreshFooter()
        {
            if (_lblCloud != null) _lblCloud.text = CloudStatusText();
            if (_cloudDot != null) _cloudDot.color = CloudStatusColor();
            if (_lblVersion != null) _lblVersion.text = CsrLoc.T("handbook.footer.version", PluginInfo.PLUGIN_VERSION);
            if (_lblEnv != null) _lblEnv.text = EnvText();
        }

        /// <summary>云端状态文案：未配置 / 未知 / 已封禁 / 需更新 / 在线</summary>
        private static string CloudStatusText()
        {
            // Checked in priority order: no service or no cloud config, unknown version info,
            // blocked, update available, then online; a blocked client with an update shows
            // blocked.
            var svc = LadderSyncService.Instance;
            if (svc == null || !svc.IsCloudConfigured())
                return CsrLoc.T("handbook.footer.cloud.unconfigured");
            VersionCheckInfo info = svc.VersionInfo;
            if (info == null || !info.Known) return CsrLoc.T("handbook.footer.cloud.unknown");
            if (info.IsBlocked) return CsrLoc.T("handbook.footer.cloud.blocked");
            if (info.HasUpdate) return CsrLoc.T("handbook.footer.cloud.outdated");
            return CsrLoc.T("handbook.footer.cloud.online");
        }

        /// <summary>云端状态指示点颜色（灰 = 未配置或未知 / 红 = 已封禁 / 黄 = 需更新 / 绿 = 在线）</summary>
        private static Color CloudStatusColor()
        {
            // Uses the same order as CloudStatusText, so dot and text always agree; unconfigured
            // and unknown share the grey.
            var svc = LadderSyncService.Instance;
            if (svc == null || !svc.IsCloudConfigured())
                return new Color(0.60f, 0.64f, 0.69f);
            VersionCheckInfo info = svc.VersionInfo;
            if (info == null || !info.Known) return new Color(0.60f, 0.64f, 0.69f);
            if (info.IsBlocked) return new Color(0.78f, 0.18f, 0.18f);
            if (info.HasUpdate) return new Color(0.85f, 0.66f, 0.10f);
            return new Color(0.12f, 0.55f, 0.29f);
        }

        private static string EnvText()
        {
            var mc = MatchCoordinator.Instance;
            IRankedPeakGateway gw = mc != null ? mc.Gateway : null;
            if (gw == null) return CsrLoc.T("handbook.footer.env.unknown");

            // A missing game version or map hash is shown as "--".
            string gameVer = string.IsNullOrEmpty(gw.GameVersion) ? "--" : gw.GameVersion;
            string mapShort = gw.MapSetHash ?? "";
            // Longer hashes are cut to their first 8 characters; a null hash becomes empty and
            // then "--".
            if (mapShort.Length > 8) mapShort = mapShort.Substring(0, 8);
            if (string.IsNullOrEmpty(mapShort)) mapShort = "--";

            return CsrLoc.T("handbook.footer.env", gameVer, mapShort);
        }

        // ===================================================================
        // 设置-按键录制
        // ===================================================================

        private void BeginCapture(ConfigEntry<KeyCode> entry, TextMeshProUGUI label)
        {
            // A null entry leaves capture off; otherwise the entry and label are kept until
            // CancelCapture.
            if (entry == null) return;
            _captureEntry = entry;
            _captureLabel = label;
            IsCapturingKey = true;
            // The label shows the capture prompt until a key is taken or capture is cancelled.
            if (label != null) label.text = CsrLoc.T("handbook.set.key.capture");
        }

        private void CancelCapture()
        {
            // Restores the label to the entry's current key, which after a successful capture is
            // the newly assigned one.
            if (_captureEntry != null && _captureLabel != null)
                _captureLabel.text = PcsrSettingsFlow.DescribeKey(_captureEntry.Value);
            _captureEntry = null;
            _captureLabel = null;
            IsCapturingKey = false;
        }

        private void TickKeyCapture()
        {
            // Escape, Delete and Backspace are checked before the general list, which excludes
            // them, so none of them can become the bound key.
            if (Input.GetKeyDown(KeyCode.Escape)) { CancelCapture(); return; }   // Esc 取消
            // Delete or Backspace unbinds by storing KeyCode.None, then ends capture.
            if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace))
            {
                if (_captureEntry != null) _captureEntry.Value = KeyCode.None;   // 清除
                CancelCapture();
                return;
            }
            EnsureCapturableKeys();
            for (int i = 0; i < _capturable.Count; i++)
            {
                // The first listed key pressed this frame wins; when several go down together, the
                // one earliest in KeyCode value order is taken.
                if (!Input.GetKeyDown(_capturable[i])) continue;
                if (_captureEntry != null) _captureEntry.Value = _capturable[i];
                CancelCapture();
                return;
            }
        }

        private static void EnsureCapturableKeys()
        {
            // Built once for the process; a non-empty list is reused as is.
            if (_capturable.Count > 0) return;
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                if (k == KeyCode.None || k == KeyCode.Escape || k == KeyCode.Backspace || k == KeyCode.Delete)
                    continue;
                // Every code whose name starts with Joystick is skipped, so controller buttons
                // can't be captured here.
                if (k.ToString().StartsWith("Joystick", StringComparison.Ordinal)) continue;
                _capturable.Add(k);
            }
        }
    }
}
