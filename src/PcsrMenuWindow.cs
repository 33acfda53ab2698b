/*
 * Hosts the main menu as one persistent MonoBehaviour. The static ShowWindow and ToggleWindow
 * create it on first use, and Open builds the UI lazily under the native canvas, rebuilding it
 * when that canvas was destroyed. BuildUi creates five panels that are refreshed together: Update
 * polls every 0.2 seconds of unscaled time while open, and RefreshAll also updates the rules
 * selection and drains pending ladder reports. Match-state events close the window once per entry
 * into a game or active practice, and language events relabel bound texts. Open and Close report
 * visibility to the presence service and play UI sounds.
 */
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>
    /// PeakCSR 主窗口：左栏规则 / 实时队列 / 排行榜，右栏匹配状态 / 历史记录。
    /// 公开入口 ShowWindow / ToggleWindow。
    /// </summary>
    public class PcsrMenuWindow : MonoBehaviour
    {
        // ---- 常量 ----
        private const float RefreshInterval = 0.2f;

        // ---- 几何常量：单一真源 MenuLayout，改布局只改那里 ----
        private const float WindowWidth = MenuLayout.WindowWidth;
        private const float WindowHeight = MenuLayout.WindowHeight;
        private const float TitleBarHeight = MenuLayout.TitleBarHeight;
        private const float ColGap = MenuLayout.ColGap;
        private const float LeftX = MenuLayout.LeftX;
        private const float LeftW = MenuLayout.LeftW;
        private const float RightX = MenuLayout.RightX;
        private const float RightW = MenuLayout.RightW;
        private const float Row1Y = MenuLayout.Row1Y;
        private const float Row1H = MenuLayout.Row1H;
        private const float Row2Y = MenuLayout.Row2Y;
        private const float Row2H = MenuLayout.Row2H;
        private const float Row3Y = MenuLayout.Row3Y;
        private const float Row3H = MenuLayout.Row3H;
        private const float Row3W = MenuLayout.Row3W;
        private const float HistoryH = MenuLayout.HistoryH;

        // ---- 单例与状态 ----
        private static PcsrMenuWindow _instance;
        private RectTransform _root;
        private PeakWindowStyle.WindowParts _window;
        private RectTransform _body;
        /// <summary>
        /// True once BuildUi has completed; Open clears it when _root has gone missing, so the UI
        /// is built again.
        /// </summary>
        private bool _built;
        private bool _open;
        /// <summary>
        /// Unscaled time at which Update next refreshes dynamic content.
        /// </summary>
        private float _nextRefresh;

        // ---- 子面板 ----
        private RulesetPanel _rulesPanel;
        private MatchStatusPanel _statusPanel;
        private LiveQueuePanel _queuePanel;
        private MatchHistoryPanel _historyPanel;
        private LeaderboardPanel _boardPanel;

        // ---- 标题带控件 ----
        private TextMeshProUGUI _langBtnLabel;
        private Button _langBtn;

        // ---- 自动收窗闩锁：每轮进入对局只自动关闭一次，离开对局后复位 ----
        private bool _autoClosedForThisMatch;

        public static PcsrMenuWindow Instance => _instance;

        public bool IsOpen => _open;

        // ---- 生命周期 ----

        private void Awake()
        {
            // AddComponent runs Awake at once on an active object, so ShowWindow can use _instance
            // right after adding the component.
            _instance = this;
            // These subscriptions are removed in OnDestroy, so a destroyed window receives neither
            // event.
            EventBus.OnMatchStateChanged += OnMatchStateChanged;
            CsrLoc.OnLanguageChanged += OnLanguageChanged;
        }

        private void OnDestroy()
        {
            EventBus.OnMatchStateChanged -= OnMatchStateChanged;
            CsrLoc.OnLanguageChanged -= OnLanguageChanged;
        }

        private void OnMatchStateChanged()
        {
            // 进入对局（或练习进行中）时收起菜单窗口；离开后重置闩锁，下一轮可再次触发一次。
            if (!_open)
                return;
            var mc = MatchCoordinator.Instance;
            var pr = PeakCSR.Practice.PracticeCoordinator.Instance;
            bool enterGame =
                (pr != null && pr.IsActive && pr.Phase != PeakCSR.Practice.PracticePhase.Inactive
                 && pr.Phase != PeakCSR.Practice.PracticePhase.Switching)
                || (mc != null && mc.IsInGamePhase);
            // Outside a game phase and outside active practice the latch clears, so the next entry
            // closes the window again.
            if (!enterGame)
            {
                _autoClosedForThisMatch = false;
                return;
            }
            // Already closed once for this entry, so a window reopened mid-match stays open
            // through later state events.
            if (_autoClosedForThisMatch)
                return;
            _autoClosedForThisMatch = true;
            Close();
        }

        private void OnLanguageChanged()
        {
            // Nothing to relabel before BuildUi; texts created later read the current language
            // when they are made.
            if (!_built) return;
            LocalizedTextBinder.RefreshAll();
            if (_window.Subtitle != null)
                _window.Subtitle.text = CsrLoc.T("win.subtitle");
            if (_langBtnLabel != null)
                _langBtnLabel.text = CsrLoc.Current == CsrLanguage.ZhCn ? "中文 / EN" : "EN / 中文";
            // 窗口打开时立即刷新各面板文案。
            if (_open)
                RefreshAll();
        }

        // ---- 外部入口 ----

        public static void ShowWindow()
        {
            if (_instance == null)
            {
                var go = new GameObject("PeakCSR_MenuWindow");
                DontDestroyOnLoad(go);
                go.AddComponent<PcsrMenuWindow>();
            }
            _instance.Open();
        }

        public static void ToggleWindow()
        {
            if (_instance == null)
            {
                // With no instance yet, toggling always opens.
                ShowWindow();
                return;
            }
            if (_instance._open)
                _instance.Close();
            else
                _instance.Open();
        }

        // ---- 打开 / 关闭 ----

        public void Open()
        {
            UiKit.EnsureEventSystem();
            NativeUiFactory.GetCanvas();
            var presence = CloudPresenceService.Instance;
            if (presence != null)
                presence.SetPanelOpen(true);
            // Opening an already open window still runs the full path and refresh; the previous
            // state goes to the sound call.
            var wasOpen = _open;
            // 场景 Canvas 被销毁后 _root 会变成 Unity 的“假 null”。
            // '== null' 能识别假 null，据此强制重建，否则下方 SetActive 会抛 MissingReferenceException 打断打开。
            if (_built && _root == null)
                _built = false;
            if (!_built)
                BuildUi();
            // BuildUi leaves _root null when there is no canvas; Open then stops without marking
            // the window open.
            if (_root == null)
                return;

            _root.gameObject.SetActive(true);
            // Moved to the last sibling so it draws above the canvas's other children.
            _root.SetAsLastSibling();
            _open = true;
            PcsrSfxUi.Opened(wasOpen);
            NativeUiFactory.EnsureCanvasAlive();
            NativeUiFactory.EnsureTopMost();
            RefreshAll();
        }

        public void Close()
        {
            var wasOpen = _open;
            // Works on a window that was never built: only the flag, the sound and the presence
            // state change.
            if (_root != null)
                _root.gameObject.SetActive(false);
            _open = false;
            PcsrSfxUi.Closed(wasOpen);
            var presence = CloudPresenceService.Instance;
            if (presence != null)
                presence.SetPanelOpen(false);
        }

        public void Toggle()
        {
            if (_open) Close();
            else Open();
        }

        // ---- 每帧轮询 ----

        private void Update()
        {
            if (!_open) return;
            // 使用手册打开时 Esc 交给手册处理，菜单不重复关闭。
            if (!HandbookView.IsAnyOpen && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            // 按固定间隔刷新动态内容。
            if (Time.unscaledTime < _nextRefresh)
                return;
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            RefreshDynamic();
        }

        /// <summary>
        /// 搭建整窗：背景、窗体、标题栏按钮与各卡片面板。建成后默认隐藏。
        /// </summary>
        private void BuildUi()
        {
            var canvas = NativeUiFactory.GetCanvas();
            if (canvas == null)
                return;

            // The root's anchors stretch over the whole canvas with zero offsets.
            var rootGo = new GameObject("PcsrMenuRoot", typeof(RectTransform));
            rootGo.transform.SetParent(canvas.transform, false);
            _root = (RectTransform)rootGo.transform;
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;

            // 使用游戏原生窗口样式。
            PeakWindowStyle.CreateBackdrop(_root, "Backdrop");
            _window = PeakWindowStyle.CreateWindow(
                _root, "PcsrWindow", WindowWidth, WindowHeight, TitleBarHeight,
                CsrLoc.T("app.brand"), CsrLoc.T("win.subtitle"));
            _body = _window.Body;
            BuildTitleBar();

            // The left column holds rules, queue and leaderboard; the right column holds match
            // status and a history box tall enough to reach the bottom of row three.
            _rulesPanel = new RulesetPanel(this, _body, LeftX, Row1Y, LeftW, Row1H);
            _statusPanel = new MatchStatusPanel(this, _body, RightX, Row1Y, RightW, Row1H);
            _queuePanel = new LiveQueuePanel(this, _body, LeftX, Row2Y, LeftW, Row2H);
            _historyPanel = new MatchHistoryPanel(this, _body, RightX, Row2Y, RightW, HistoryH);
            _boardPanel = new LeaderboardPanel(this, _body, LeftX, Row3Y, Row3W, Row3H);

            _built = true;
            // The UI is built hidden; Open activates it.
            _root.gameObject.SetActive(false);
        }

        private void BuildTitleBar()
        {
            // Title bar pills use fixed x positions: close at 1214, help at 1024, profile at 834.
            var btnClose = PeakWindowStyle.CreatePill(
                _window.TitleBar, "BtnClose", "X", 1214f, 20f, 48f, 42f, 24f);
            UiKit.TintOnBar(btnClose);
            btnClose.onClick.AddListener(Close);

            var btnHelp = PeakWindowStyle.CreatePill(
                _window.TitleBar, "BtnHelp", CsrLoc.T("win.btn.help"), 1024f, 20f, 178f, 42f, 19f);
            UiKit.TintOnBar(btnHelp);
            btnHelp.onClick.AddListener(OnHelpClicked);
            LocalizedTextBinder.BindPill(btnHelp, "win.btn.help");

            // 「我的资料」入口：打开本人资料卡。
            var btnProfile = PeakWindowStyle.CreatePill(
                _window.TitleBar, "BtnProfile", CsrLoc.T("win.btn.profile"), 834f, 20f, 178f, 42f, 19f);
            UiKit.TintOnBar(btnProfile);
            btnProfile.onClick.AddListener(OnMyProfileClicked);
            LocalizedTextBinder.BindPill(btnProfile, "win.btn.profile");

            var btnLang = PeakWindowStyle.CreatePill(_window.TitleBar, "BtnLang", CsrLoc.Current == CsrLanguage.ZhCn ? "中文 / EN" : "EN / 中文", Row2H, 20f, 110f, 42f, 19f);
            UiKit.TintOnBar(btnLang);
            btnLang.onClick.AddListener(OnLangClicked);
            _langBtn = btnLang;
            // The label is kept so OnLanguageChanged can rewrite it; this button is not bound to a
            // localized key.
            _langBtnLabel = btnLang.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        private void OnLangClicked()
        {
            CsrLoc.ToggleLanguage();
        }

        private void OnHelpClicked()
        {
            HandbookView.ShowWindow();
        }

        private void OnMyProfileClicked()
        {
            // 节流：频繁点击不能反复拉取资料。
            if (!ClickGuard.Allow("menu.myprofile", 1.0f))
                return;
            ProfileCardView.ShowMyProfile();
        }

        /// <summary>排行榜点选行 → 资料卡详情。</summary>
        internal void OpenProfileCard(CloudRankEntry entry)
        {
            ProfileCardView.ShowProfileByEntry(entry);
        }

        /// <summary>
        /// Panels call this after a button acts. Beyond the timed refresh, it updates the rules
        /// selection and asks LadderSyncService to drain pending reports.
        /// </summary>
        public void RefreshAll()
        {
            RefreshSelection();
            RefreshDynamic();
            var ladder = LadderSyncService.Instance;
            if (ladder != null)
                ladder.DrainPendingReports();
        }

        private void RefreshSelection()
        {
            if (_rulesPanel != null)
                _rulesPanel.RefreshSelection();
        }

        /// <summary>
        /// Runs every 0.2 seconds while open; each panel is skipped until it exists, and the status
        /// panel receives three separate refresh calls per pass.
        /// </summary>
        public void RefreshDynamic()
        {
            var mc = MatchCoordinator.Instance;
            if (_rulesPanel != null)
                _rulesPanel.RefreshPracticeButton();
            if (_statusPanel != null)
                _statusPanel.RefreshStatus(mc);
            if (_queuePanel != null)
                _queuePanel.Refresh(mc);
            if (_statusPanel != null)
                _statusPanel.RefreshMatchInfo(mc);
            if (_statusPanel != null)
                _statusPanel.RefreshActionButtons(mc);
            if (_historyPanel != null)
                _historyPanel.Refresh(mc);
            if (_boardPanel != null)
                _boardPanel.Refresh(mc);
        }

        // 排行榜点「查看全部」：独立排行窗（LadderBoardView）。
        internal void OpenFullBoard()
        {
            LadderBoardView.ShowWindow();
        }

        // 历史记录点选行 → 复盘详情（HistoryReportView）。
        internal void OpenHistoryReport(CsrHistoryEntry entry)
        {
            HistoryReportView.Show(entry);
        }
    }
}
