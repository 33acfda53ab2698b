/*
 * Shows the climbing ladder as a scrollable table in one persistent window object, which is
 * created on first request and then reused. ShowWindow creates the host object, and its Awake
 * registers the instance and a language listener. Open builds the widgets once, asks the sync
 * service for a fresh ladder and fills the table. While the window is open, Update polls Refresh
 * twice a second, and Refresh copies the service's entries into a local list only when the entry
 * count, refresh clock or language has changed since the last bind. FillRows maps the scroll
 * list's visible window onto pooled row widgets, and row clicks index back into that same local
 * list.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using RankedPeak.Ui.Native;
using RankedPeak.Services;

namespace PeakCSR;

/// Ladder leaderboard rendered as a table with rank, player, tier, Elo,
/// record and per-mode columns.
public sealed class LadderBoardView : MonoBehaviour
{
    private const float BoxPad = 24f;
    /// <summary>
    /// Height passed to the scroll list for every row.
    /// </summary>
    private const float RowH = 40f;
    /// <summary>
    /// Stored as a float but rounded to 15 when the scroll list is created; it is the row count
    /// handed to the list.
    /// </summary>
    private const float VisibleRows = 15f;

    // Column geometry (absolute pixels from body-left). Window body is 1248
    // wide, so columns reflow comfortably inside 26..1274.
    private const float ColRankX  = 0f;    private const float ColRankW   = 76f;
    /// <summary>
    /// With a flag, the name cell starts at 76+24=100 and is 306 wide, so it still ends at 406,
    /// where Tier begins.
    /// </summary>
    private const float ColNameX  = 76f;   private const float ColNameW   = 330f; // cols up to 406 (+flag inset)
    private const float ColTierX  = 406f;  private const float ColTierW   = 190f;
    /// <summary>
    /// Elo starts 8 pixels after Tier ends at 596; Record at 740 and Modes at 934 follow gaps of 26
    /// and 16.
    /// </summary>
    private const float ColEloX   = 604f;  private const float ColEloW    = 110f;
    private const float ColRecordX= 740f;  private const float ColRecordW = 178f;
    /// <summary>
    /// Modes ends at 934+314=1248, the body width also used for the list and the separator.
    /// </summary>
    private const float ColModesX = 934f;  private const float ColModesW = 314f;
    private const float FlagGap   = 6f;    // gap between flag and name text
    /// <summary>
    /// Shift applied to the name cell when a flag is shown; the 18-pixel flag plus the 6-pixel gap
    /// fill these 24 pixels.
    /// </summary>
    private const float NameInset = 24f;   // name-cell inset when a flag is shown

    /// <summary>
    /// Single live view, set in Awake and cleared in OnDestroy only if it still points at this
    /// object.
    /// </summary>
    private static LadderBoardView? _instance;

    private RectTransform? _root;
    private PeakWindowStyle.WindowParts _window;
    private PcsrScrollList? _list;
    private TextMeshProUGUI? _lblMeta;
    private TextMeshProUGUI? _lblEmpty;
    private TextMeshProUGUI[]? _headerCells;
    /// <summary>
    /// Pooled widgets indexed by row slot, not by data index; FillRows adds the list's first
    /// visible index to map a slot to an entry.
    /// </summary>
    private readonly List<RowWidgets> _rows = new();
    /// <summary>
    /// Snapshot taken in Refresh; FillRows and row clicks both index it, so they agree with what
    /// was last bound even if the service's list changes.
    /// </summary>
    private readonly List<CloudRankEntry> _entries = new();

    private bool _open;
    /// <summary>
    /// Unscaled-time deadline for the next polled Refresh; it starts at 0, so the first Update
    /// after opening refreshes at once.
    /// </summary>
    private float _nextRefresh;

    // Language / dirty tracking so we do not re-fill rows every frame.
    private CsrLanguage _boundLang;
    /// <summary>
    /// When false, the next Refresh skips its unchanged-state check; _boundCount and _boundClock
    /// start at -1, so no real ladder state matches them.
    /// </summary>
    private bool _bound;
    private int _boundCount = -1;
    private long _boundClock = -1L;
    /// <summary>
    /// Starts true so the first Refresh always rebinds and sets the empty label's visibility;
    /// Refresh clears it.
    /// </summary>
    private bool _emptyVisibleDirty = true;

    /// <summary>
    /// Widgets of one row slot; every field may be null, so FillRows checks each one and skips the
    /// slot when Name is missing.
    /// </summary>
    private sealed class RowWidgets
    {
        public TextMeshProUGUI? Rank;
        public Image? Flag;           // flag sprite just left of the name
        public RectTransform? FlagRt;
        public TextMeshProUGUI? Name;
        public RectTransform? NameRt; // to shift name text right of the flag
        public TextMeshProUGUI? Tier;
        public TextMeshProUGUI? Elo;
        public TextMeshProUGUI? Record;
        public TextMeshProUGUI? Modes;
        public Image? Stripe;
    }

    public static void ShowWindow()
    {
        // AddComponent runs Awake immediately, which sets _instance, so the check below finds the
        // new view; DontDestroyOnLoad keeps it across scene loads.
        if (_instance == null)
        {
            var go = new GameObject("PeakCSR_LadderBoard");
            DontDestroyOnLoad(go);
            go.AddComponent<LadderBoardView>();
        }

        if (_instance != null) _instance.Open();
    }

    private void Awake()
    {
        _instance = this;
        // Paired with the unsubscribe in OnDestroy so a destroyed view is not called back.
        CsrLoc.OnLanguageChanged += OnLanguageChanged;
    }

    private void OnDestroy()
    {
        CsrLoc.OnLanguageChanged -= OnLanguageChanged;
        if (_instance == this)
            _instance = null;
    }

    private void OnLanguageChanged()
    {
        // A closed board still picks up a language change when it reopens, through the language
        // comparison in Refresh.
        if (!_open) return;
        LocalizedTextBinder.RefreshAll();
        RefreshHeaderText();
        // Clearing _bound makes the following Refresh rewrite every row in the new language.
        _bound = false;
        Refresh();
    }

    private void Open()
    {
        // The event system and canvas are prepared first; BuildUi returns without building if
        // there is no canvas, and the second null check then leaves the board closed.
        UiKit.EnsureEventSystem();
        NativeUiFactory.GetCanvas();
        if (_root == null) BuildUi();
        if (_root == null) return;

        // Lets the sound helper tell a fresh open from a repeat call made while the board is
        // already open.
        bool wasOpen = _open;
        _root.gameObject.SetActive(true);
        // Puts the board above its sibling windows on the canvas each time it is shown.
        _root.SetAsLastSibling();
        _open = true;
        PcsrSfxUi.Opened(wasOpen);

        NativeUiFactory.EnsureCanvasAlive();
        NativeUiFactory.EnsureTopMost();

        // Opening the board pulls a fresh ladder immediately (rate-limited so
        // reopening spam does not hammer the service).
        if (ClickGuard.Allow("board.refresh", 3f))
        {
            var sync = LadderSyncService.Instance;
            if (sync != null) sync.RefreshLeaderboard(force: true);
        }

        // Binds whatever the service holds now; a forced pull that finishes later is picked up by
        // the polling in Update once the refresh clock changes.
        Refresh();
    }

    private void Close()
    {
        bool wasOpen = _open;
        if (_root != null) _root.gameObject.SetActive(false);
        _open = false;
        PcsrSfxUi.Closed(wasOpen);
    }

    private void Update()
    {
        if (!_open) return;
        if (Input.GetKeyDown(KeyCode.Escape)) Close();
        // Re-check the ladder twice a second while this board is open.
        if (Time.unscaledTime >= _nextRefresh)
        {
            // Unscaled time keeps the polling running while the game's time scale is paused or
            // slowed.
            _nextRefresh = Time.unscaledTime + 0.5f;
            Refresh();
        }
    }

    private void BuildUi()
    {
        var canvas = NativeUiFactory.GetCanvas();
        if (canvas == null) return;

        // Full-screen root stretched over the canvas; the backdrop and the window are its
        // children, so toggling it shows or hides the whole board.
        var go = new GameObject("PcsrBoardRoot", typeof(RectTransform));
        go.transform.SetParent(canvas.transform, false);
        _root = (RectTransform)go.transform;
        _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one;
        _root.offsetMin = Vector2.zero; _root.offsetMax = Vector2.zero;

        PeakWindowStyle.CreateBackdrop(_root, "BoardBackdrop");

        // 1300 by 920 window with an 82-pixel title bar; the body coordinates below assume a
        // usable width of 1248.
        _window = PeakWindowStyle.CreateWindow(_root, "PcsrBoard", MenuLayout.BoardWindowWidth, MenuLayout.BoardWindowHeight,
            MenuLayout.BoardTitleBarHeight, CsrLoc.T("win.board.window.title"), "");

        var title = _window.Title;
        if (title != null)
        {
            var rt = title.transform as RectTransform;
            // The title spans 1110 pixels from x 30, so it ends before the close pill at x 1214.
            if (rt != null) NativeUiFactory.Place(rt, 30f, 0f, 1110f, 82f);
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.overflowMode = TextOverflowModes.Overflow;
            title.alignment = TextAlignmentOptions.Left;
            LocalizedTextBinder.Bind(title, "win.board.window.title");
        }

        var close = PeakWindowStyle.CreatePill(_window.TitleBar, "BoardClose",
            "X", 1214f, 20f, 48f, 42f, 24f);
        UiKit.TintOnBar(close);
        close.onClick.AddListener(Close);

        var body = _window.Body;
        float bodyW = 1248f; // content width usable across the table

        // 1028 pixels wide from x 26, so it ends near the refresh pill placed at x 1048.
        _lblMeta = UiKit.CreateText(body, "BoardLoadedMeta", "",
            17f, PeakWindowStyle.TextMuted, 26f, 8f, bodyW - 220f, 26f);

        var refreshBtn = PeakWindowStyle.CreatePill(body, "BoardRefresh",
            CsrLoc.T("hud.btn.refresh_board"), 1048f, 4f, 200f, 36f, 17f);
        refreshBtn.onClick.AddListener(OnRefreshClicked);
        LocalizedTextBinder.BindPill(refreshBtn, "hud.btn.refresh_board");

        // Header + records (15 rows visible).
        BuildTableHeader(body);
        // The separator at y 72 sits below the header cells (y 42, 28 high) and above the list at
        // y 82.
        PeakWindowStyle.CreateSeparator(body, "BoardHeaderSep", 26f, 72f, bodyW);

        // The row binder builds widgets lazily per slot, and scrolling refills rows from the local
        // snapshot without rereading the service.
        _rows.Clear();
        _bound = false;
        _list = PcsrScrollList.Create(body, "BoardList",
            26f, 82f, bodyW, 726f, RowH, Mathf.RoundToInt(VisibleRows));
        _list.SetRowBinder((idx, rowRt) =>
        {
            EnsureRowWidgets(idx, rowRt);
        });
        _list.SetClickHandler(OnRowClicked);
        _list.SetScrollChangedHandler(FillRows);

        _lblEmpty = UiKit.CreateText(body, "BoardEmptyBig", CsrLoc.T("win.board.empty"),
            20f, PeakWindowStyle.TextMuted, 26f, 96f, bodyW, 30f);
        LocalizedTextBinder.Bind(_lblEmpty, "win.board.empty");

        // Built hidden; Open activates it straight after.
        _root.gameObject.SetActive(false);
    }

    // ---- Row widget construction -----------------------------------------

    private void EnsureRowWidgets(int idx, RectTransform rowRt)
    {
        // Grows the pool up to index idx; a slot that already exists is left alone, so binding the
        // same index again adds nothing.
        while (_rows.Count <= idx)
        {
            var rw = new RowWidgets();

            // Alternating stripe (behind everything).
            var stripe = PeakWindowStyle.CreateSurface(rowRt, "Stripe",
                new Color(0.86f, 0.89f, 0.88f, 1f), 5);
            var stripeRt = (RectTransform)stripe.transform;
            stripeRt.anchorMin = Vector2.zero; stripeRt.anchorMax = Vector2.one;
            stripeRt.offsetMin = Vector2.zero; stripeRt.offsetMax = Vector2.zero;
            stripe.raycastTarget = false;
            rw.Stripe = stripe;

            // Flag sprite, sits immediately left of the player name. Hidden when no country.
            var flagGo = new GameObject("Flag", typeof(RectTransform), typeof(Image));
            flagGo.transform.SetParent(rowRt, false);
            var flag = flagGo.GetComponent<Image>();
            flag.type = Image.Type.Simple;
            flag.color = UnityEngine.Color.white;
            var flagRt = (RectTransform)flag.transform;
            flagRt.anchorMin = new Vector2(0f, 0.5f);
            flagRt.anchorMax = new Vector2(0f, 0.5f);
            flagRt.pivot = new Vector2(0f, 0.5f);
            flagRt.sizeDelta = new Vector2(18f, 18f);
            // Anchored at the left middle of the row at ColNameX, the same x where an unflagged
            // name starts.
            flagRt.anchoredPosition = new Vector2(ColNameX, 0f);
            flag.raycastTarget = false;
            flag.preserveAspect = true;
            // Hidden until FillRows finds a sprite for the entry's country.
            flag.enabled = false;
            rw.Flag = flag;
            rw.FlagRt = flagRt;

            rw.Rank = MakeCell(rowRt, "Rank", ColRankX, ColRankW, right: false, size: 20f);
            rw.Name = MakeCell(rowRt, "Name", ColNameX, ColNameW, right: false, size: 20f);
            // Kept so SetNameInset can move the name cell on every fill without looking it up.
            rw.NameRt = (RectTransform)rw.Name.transform;
            rw.Tier = MakeCell(rowRt, "Tier", ColTierX, ColTierW, right: false, size: 19f);
            // Elo text is centered inside its cell.
            rw.Elo = MakeCell(rowRt, "Elo", ColEloX, ColEloW, TextAlignmentOptions.Center, 21f);
            rw.Record = MakeCell(rowRt, "Record", ColRecordX, ColRecordW, right: false, size: 18f);
            rw.Modes = MakeCell(rowRt, "Modes", ColModesX, ColModesW, right: false, size: 17f);

            _rows.Add(rw);
        }
    }

    /// <summary>
    /// Maps the bool to Right or Left alignment and forwards to the main builder.
    /// </summary>
    private static TextMeshProUGUI MakeCell(RectTransform row, string name,
                                            float x, float w, bool right, float size)
    {
        return MakeCell(row, name, x, w,
            right ? TextAlignmentOptions.Right : TextAlignmentOptions.Left, size);
    }

    private static TextMeshProUGUI MakeCell(RectTransform row, string name,
                                            float x, float w, TextAlignmentOptions alignment, float size)
    {
        var tmp = PeakWindowStyle.CreateText(row, name, "", size,
            PeakWindowStyle.TextPrimary, alignment);
        var rt = (RectTransform)tmp.transform;
        // Anchors span the full row height at the left edge, so the offsets are absolute x from
        // the row start; a cell at x 76 with width 330 covers 76 to 406.
        rt.anchorMin = new Vector2(0f, 0f); rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.offsetMin = new Vector2(x, 0f);
        rt.offsetMax = new Vector2(x + w, 0f);
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        // Long values are cut with an ellipsis inside the fixed column instead of spilling into
        // the next one.
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        tmp.margin = Vector4.zero;
        return tmp;
    }

    // ---- Actions ----------------------------------------------------------

    private void OnRefreshClicked()
    {
        // Uses the same board.refresh guard key as Open, so opening and clicking count against one
        // limit; a refused click returns before the local Refresh too.
        if (!ClickGuard.Allow("board.refresh", 3f)) return;
        var sync = LadderSyncService.Instance;
        if (sync != null) sync.RefreshLeaderboard(force: true);
        Refresh();
    }

    private void OnRowClicked(int dataIndex)
    {
        // The index comes from the scroll list and is checked against the local snapshot, not the
        // service's live list.
        if (dataIndex < 0 || dataIndex >= _entries.Count) return;
        var e = _entries[dataIndex];
        if (e == null || string.IsNullOrEmpty(e.SteamId)) return;
        // Guard against exact duplicate callbacks.
        if (!ClickGuard.Allow("board.podium", e.SteamId, 1f)) return;
        ProfileCardView.ShowProfileByEntry(e);
    }

    // ---- Refresh + fill ---------------------------------------------------

    private void Refresh()
    {
        UiKit.Safe(() =>
        {
            var sync = LadderSyncService.Instance;
            int ladderCount = sync != null && sync.Entries != null ? sync.Entries.Count : 0;
            long ladderClock = sync != null ? sync.LastRefreshedAtMs : 0L;
            // Skips rebinding when nothing shown could have changed; for example, if the service
            // still reports 120 entries with the same clock and language, a half-second poll costs
            // only these comparisons. A new clock with the same count still rebinds.
            if (_bound && ladderCount == _boundCount && ladderClock == _boundClock && CsrLoc.Current == _boundLang
                && !_emptyVisibleDirty)
                return;
            _bound = true;
            _boundCount = ladderCount;
            _boundClock = ladderClock;
            _boundLang = CsrLoc.Current;
            _emptyVisibleDirty = false;

            // Copied, not referenced, so FillRows and clicks work from one snapshot.
            _entries.Clear();
            if (sync != null && sync.Entries != null) _entries.AddRange(sync.Entries);

            if (_lblMeta != null)
                _lblMeta.text = CsrLoc.T("cloud.updated", _entries.Count) + "   " + CsrLoc.T("win.queue.refreshed",
                    sync != null ? CloudLadderClient.FormatRefreshClock(sync.LastRefreshedAtMs) : "--:--:--");

            if (_lblEmpty != null) _lblEmpty.gameObject.SetActive(_entries.Count == 0);

            if (_list == null) return;
            // The item count is set before FillRows so the list's length matches the new snapshot.
            _list.SetItemCount(_entries.Count);
            FillRows();
        });
    }

    private void FillRows()
    {
        // Stays empty if the Steam lookup throws; an empty id never matches, so no row is then
        // marked as the local player.
        string localSteamId = "";
        try { localSteamId = SteamIdentity.GetSteamId64(); } catch { }

        int first = _list != null ? _list.VisibleStartIndex : 0;
        // Slot i shows entry first+i; with VisibleStartIndex 30, slot 0 shows entry 30 and slot 14
        // shows entry 44.
        for (int i = 0; i < _rows.Count; i++)
        {
            var rw = _rows[i];
            int dataIdx = first + i;
            var entry = dataIdx < _entries.Count ? _entries[dataIdx] : null;

            if (rw.Name == null) continue;

            // Stripe: light grey on odd data rows (empty rows are unstriped).
            if (rw.Stripe != null)
            {
                // Parity comes from the data index, so stripes stay with their entries while
                // scrolling; entry 31 is striped whether it lands in slot 0 or slot 5.
                bool stripe = dataIdx < _entries.Count && (dataIdx & 1) == 1;
                if (rw.Stripe.enabled != stripe) rw.Stripe.enabled = stripe;
            }

            // Slots past the end are fully blanked, flag and inset included, because they may
            // still hold values from an earlier, longer bind.
            if (entry == null)
            {
                if (rw.Rank != null) rw.Rank.text = "";
                rw.Name.text = "";
                if (rw.Tier != null) rw.Tier.text = "";
                if (rw.Elo != null) rw.Elo.text = "";
                if (rw.Record != null) rw.Record.text = "";
                if (rw.Modes != null) rw.Modes.text = "";
                if (rw.Flag != null) rw.Flag.enabled = false;
                SetNameInset(rw, withFlag: false);
                continue;
            }

            // One tier colour derived from the Elo is reused for the name, tier and rating so they
            // match.
            string hex = TierCatalog.GetTierHexColorOnLight(entry.Elo);
            string name = entry.DisplayName;
            if (string.IsNullOrEmpty(name)) name = CsrLoc.T("common.anonymous");
            bool isMe = !string.IsNullOrEmpty(localSteamId) && entry.SteamId == localSteamId;
            string tag = isMe ? CsrLoc.T("win.board.you_tag") : "";

            var flagSprite = FlagSprites.Get(entry.Country);
            bool hasFlag = flagSprite != null;
            if (rw.Flag != null)
            {
                rw.Flag.enabled = hasFlag;
                if (hasFlag) rw.Flag.sprite = flagSprite;
            }
            // Must run before FitText so the name is fitted to the narrowed 306-pixel cell when a
            // flag shows.
            SetNameInset(rw, withFlag: hasFlag);
            // Only the plain name is fitted, with room reserved as the tag's length times 2.6,
            // because the tag is appended after colour wrapping and takes no part in fitting.
            string namePlain = UiKit.FitText(rw.Name, name, tag.Length * 2.6f);

            if (rw.Rank != null) rw.Rank.text = "#" + entry.Rank.ToString();
            rw.Name.text = PcsrColors.Wrap(hex, namePlain) + tag;
            if (rw.Tier != null) rw.Tier.text = PcsrColors.Wrap(hex, TierCatalog.GetTierName(entry.Elo));
            if (rw.Elo != null)
            {
                string eloTxt = PcsrColors.WrapNum(hex, entry.Elo.ToString());
                // Underline our own Elo.
                if (isMe) eloTxt = "<u>" + eloTxt + "</u>";
                rw.Elo.text = eloTxt;
            }
            // Overall wins and losses fill the localized record format.
            if (rw.Record != null) rw.Record.text = CsrLoc.T("win.board.record", entry.Wins, entry.Losses);
            if (rw.Modes != null)
            {
                // Arguments go in pairs of wins then losses for All Peak, Hardcore and Sprint, in
                // the order the localized format expects.
                rw.Modes.text = CsrLoc.T("win.board.modes", entry.WinsAllPeak, entry.LossesAllPeak,
                    entry.WinsHardcore, entry.LossesHardcore, entry.WinsSprint, entry.LossesSprint);
            }
        }
    }

    /// Name text starts after the flag (when present) instead of on the cell edge.
    private static void SetNameInset(RowWidgets rw, bool withFlag)
    {
        if (rw.NameRt == null) return;
        // With a flag the cell spans x 100 with width 306, otherwise x 76 with width 330; both end
        // at 406.
        float inset = withFlag ? (ColNameX + NameInset) : ColNameX;
        float w = withFlag ? (ColNameW - NameInset) : ColNameW;
        rw.NameRt.offsetMin = new Vector2(inset, 0f);
        rw.NameRt.offsetMax = new Vector2(inset + w, 0f);
    }

    // ---- Table header -----------------------------------------------------

    private void BuildTableHeader(RectTransform body)
    {
        // Slot order here must match the keys array in RefreshHeaderText, which rewrites the cells
        // by index.
        _headerCells = new TextMeshProUGUI[6];
        _headerCells[0] = MakeHeaderCell(body, "HeadRank", ColRankX, ColRankW, right: false, "win.board.col.rank");
        _headerCells[1] = MakeHeaderCell(body, "HeadPlayer", ColNameX, ColNameW, right: false, "win.board.col.player");
        _headerCells[2] = MakeHeaderCell(body, "HeadTier", ColTierX, ColTierW, right: false, "win.board.col.tier");
        _headerCells[3] = MakeHeaderCell(body, "HeadElo", ColEloX, ColEloW, TextAlignmentOptions.Center, "win.board.col.elo");
        _headerCells[4] = MakeHeaderCell(body, "HeadRecord", ColRecordX, ColRecordW, right: false, "win.board.col.record");
        _headerCells[5] = MakeHeaderCell(body, "HeadModes", ColModesX, ColModesW, right: false, "win.board.col.modes");
    }

    private static TextMeshProUGUI MakeHeaderCell(RectTransform body, string name,
                                                  float x, float w, bool right, string locKey)
    {
        return MakeHeaderCell(body, name, x, w,
            right ? TextAlignmentOptions.Right : TextAlignmentOptions.Left, locKey);
    }

    private static TextMeshProUGUI MakeHeaderCell(RectTransform body, string name,
                                                  float x, float w, TextAlignmentOptions alignment, string locKey)
    {
        var tmp = PeakWindowStyle.CreateText(body, name,
            CsrLoc.T(locKey), 17f, PeakWindowStyle.Heading, alignment);
        // Offset by 26 to match the list's left edge, so each header sits over row cells at the
        // same column x.
        NativeUiFactory.Place((RectTransform)tmp.transform, 26f + x, 42f, w, 28f);
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.margin = Vector4.zero;
        // Bound by key so the shared binder can also rewrite it on language change.
        LocalizedTextBinder.Bind(tmp, locKey);
        return tmp;
    }

    private void RefreshHeaderText()
    {
        if (_headerCells == null) return;
        // Same order as BuildTableHeader; the loop stops at the shorter of the two arrays.
        string[] keys = {
            "win.board.col.rank", "win.board.col.player", "win.board.col.tier",
            "win.board.col.elo", "win.board.col.record", "win.board.col.modes"
        };
        for (int i = 0; i < _headerCells.Length && i < keys.Length; i++)
            if (_headerCells[i] != null) _headerCells[i].text = CsrLoc.T(keys[i]);
    }
}
