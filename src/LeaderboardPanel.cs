/*
 * Builds a leaderboard box once, at construction, and fills it on each Refresh from the ladder
 * sync service and the local match profile. The constructor places three podium columns, a
 * personal card, an open-full-board button and an empty-state label at fixed box coordinates.
 * Refresh shows or hides the podium columns, rewrites their texts and stores the entries it shows,
 * so that a click on a column can open that player's profile card through the host window. Refresh
 * can run any number of times and reuses the same widgets each time.
 */
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>
    /// Compact "leaderboard" box for the CSR window: a leaderboard PODIUM in the left/middle
    /// three columns (#1 tallest and centre -> #2 left, #3 right), a compact "My rank" card on
    /// the right, and a button that opens the full leaderboard. The podium/board data is read
    /// from <see cref="LadderSyncService"/> on each <see cref="Refresh"/>.
    /// </summary>
    public sealed class LeaderboardPanel
    {
        /// <summary>
        /// Inset from the box edges on both sides. The usable width is the box width minus twice
        /// this, so a 600px box leaves 552px.
        /// </summary>
        private const float BoxPad = 24f;

        // Podium geometry inside the box (box-interior coords; box y runs down from the TOP):
        // three steps of 104px with 9px gaps fill columns 1-3 (left/middle three thirds);
        // the step heights give #1 the tallest bar, #2 the middle, #3 the shortest. The
        // name/elo labels sit just above each bar; the rank number sits at the bar centre.
        private const float PodiumY = 72f;   // box y (from the top) where the bars start
        /// <summary>
        /// Equals three 104px steps plus two 9px gaps (312 + 18). It also sets the left offset of
        /// the personal card and the width of the empty-state label.
        /// </summary>
        private const float PodiumW = 330f;
        /// <summary>
        /// Total column height. With PodiumY at 72, the columns end at box y 214, just above the
        /// full-board button at y 224.
        /// </summary>
        private const float PodiumH = 142f;
        private const float StepW = 104f;
        private const float NameDrop = 40f;  // player name offset above the bar top
        private const float EloDrop = 19f;   // elo offset above the bar top

        // Rank order by seed/elo: left column = #2, middle = #1 (tallest), right = #3 — so the
        // tallest bar is the centre one and the shortest sits on the right.
        private static readonly float[] StepX = { 113f, 0f, 226f };
        /// <summary>
        /// Indexed by rank minus one, like StepX and StepColors: index 0 (#1) is 88px tall at x
        /// 113, index 1 (#2) is 68px at x 0, and index 2 (#3) is 52px at x 226.
        /// </summary>
        private static readonly float[] StepH = { 88f, 68f, 52f };
        private static readonly Color[] StepColors =
        {
            new Color(0.706f, 0.518f, 0.078f, 1f), // gold
            new Color(0.478f, 0.522f, 0.573f, 1f), // silver
            new Color(0.639f, 0.400f, 0.204f, 1f), // bronze
        };

        /// <summary>
        /// Window that opens profile cards and the full board; this panel only forwards clicks to
        /// it.
        /// </summary>
        private readonly PcsrMenuWindow _host;
        public readonly RectTransform Box;

        private TextMeshProUGUI _lblMeta;
        private TextMeshProUGUI _lblEmpty;
        private TextMeshProUGUI _myRankLine;
        private TextMeshProUGUI _myTierLine;
        private TextMeshProUGUI _myEloLine;
        private TextMeshProUGUI _myRecordLine;

        /// <summary>
        /// Every podium array is indexed by leaderboard rank minus one and is filled once by
        /// BuildPodium.
        /// </summary>
        private readonly GameObject[] _podiumRoots = new GameObject[3];
        private readonly Image[] _podiumCaps = new Image[3];
        private readonly TextMeshProUGUI[] _podiumRanks = new TextMeshProUGUI[3];
        private readonly TextMeshProUGUI[] _podiumNames = new TextMeshProUGUI[3];
        private readonly TextMeshProUGUI[] _podiumElos = new TextMeshProUGUI[3];
        private readonly Button[] _podiumButtons = new Button[3];
        /// <summary>
        /// Entries shown by the last Refresh, read by OnPodiumClicked. A slot is null when the
        /// board has fewer than three players.
        /// </summary>
        private readonly CloudRankEntry[] _podiumEntries = new CloudRankEntry[3];

        public LeaderboardPanel(PcsrMenuWindow host, RectTransform body, float x, float y, float w, float h)
        {
            _host = host;
            // Width between the two side paddings, shared by the meta line, the card and the
            // button.
            float inner = w - BoxPad * 2f;

            Box = PeakWindowStyle.CreateBox(body, "BoxBoard", CsrLoc.T("win.box.board"), x, y, w, h);
            LocalizedTextBinder.BindBoxHeading(Box, "win.box.board");

            // sync status / updated-at line, tucked under the heading.
            _lblMeta = UiKit.CreateText(Box, "LblMeta", "", 15f, PeakWindowStyle.TextMuted,
                BoxPad, 46f, inner, 22f, false);

            UiKit.ShortenBoxHeading(Box, w, 0f);

            BuildPodium();
            BuildMyCard(inner);
            BuildOpenButton(inner, h);

            // Created after the podium, so as a later sibling it draws above the podium area it
            // overlaps.
            _lblEmpty = UiKit.CreateText(Box, "BoardEmpty", CsrLoc.T("win.board.empty"), 15f, PeakWindowStyle.TextMuted,
                BoxPad, 124f, PodiumW, BoxPad, false);
            LocalizedTextBinder.Bind(_lblEmpty, "win.board.empty");
        }

        // ---------------- podium ----------------

        private void BuildPodium()
        {
            for (int i = 0; i < 3; i++)
            {
                // Each column gets its own RectTransform so the bar, cap, labels and hit area can
                // use column-local coordinates.
                GameObject root = new GameObject("Podium" + i, typeof(RectTransform));
                root.transform.SetParent(Box, false);
                RectTransform rt = (RectTransform)root.transform;
                NativeUiFactory.Place(rt, BoxPad + StepX[i], PodiumY, StepW, PodiumH);
                _podiumRoots[i] = root;

                float stepH = StepH[i];
                // Bars are bottom-aligned inside the 142px column. For #1 the bar top is at 142 -
                // 88 = 54, which puts the name at 14 and the elo at 35; for #3 the top is at 90,
                // the name at 50 and the elo at 71.
                float baseY = PodiumH - stepH; // distance of the bar top from the label area top

                // bar
                Image step = PeakWindowStyle.CreateSurface(rt, "Step", StepColors[i], 8);
                NativeUiFactory.Place(step.transform as RectTransform, 0f, baseY, StepW, stepH);
                _podiumRanks[i] = PeakWindowStyle.CreateText(step.transform as RectTransform, "Rank", "",
                    26f, PeakWindowStyle.TextOnBar, TextAlignmentOptions.Center);
                RectTransform rk = (RectTransform)_podiumRanks[i].transform;
                rk.anchorMin = Vector2.zero; rk.anchorMax = Vector2.one;
                // The rank number fills the bar, but its bottom edge is lifted 8px, so it sits
                // slightly above the bar's true centre.
                rk.offsetMin = new Vector2(0f, 8f); rk.offsetMax = Vector2.zero;
                _podiumRanks[i].margin = Vector4.zero;

                // cap on top of the bar, shown when the entry is the local player
                Image cap = PeakWindowStyle.CreateSurface(rt, "Cap", PeakWindowStyle.TextOnBar, 6);
                // The 4px cap starts at the same y as the bar, so when shown it covers the bar's
                // top edge. It starts hidden until Refresh finds the local player.
                NativeUiFactory.Place(cap.transform as RectTransform, 0f, baseY, StepW, 4f);
                cap.gameObject.SetActive(false);
                _podiumCaps[i] = cap;

                // player name + elo stacked just above the bar
                _podiumNames[i] = UiKit.CreateText(rt, "Name", "", 15f, PeakWindowStyle.TextPrimary,
                    0f, baseY - NameDrop, StepW, 22f, false);
                _podiumNames[i].alignment = TextAlignmentOptions.Center;
                // Auto-sizing between 10 and 15 lets long names shrink to fit the 104px width
                // instead of overflowing.
                _podiumNames[i].enableAutoSizing = true;
                _podiumNames[i].fontSizeMin = 10f;
                _podiumNames[i].fontSizeMax = 15f;
                _podiumElos[i] = UiKit.CreateText(rt, "Elo", "", 15f, PeakWindowStyle.TextMuted,
                    0f, baseY - EloDrop, StepW, 20f, false);
                _podiumElos[i].alignment = TextAlignmentOptions.Center;

                // full-step hit area that opens the profile card (transparent)
                Image hit = PeakWindowStyle.CreateSurface(rt, "Hit", new Color(1f, 1f, 1f, 0f), 5);
                // The transparent hit area spans the whole column, labels included. It is the
                // column's last child, so it sits above them and receives the click.
                NativeUiFactory.Place(hit.transform as RectTransform, 0f, 0f, StepW, PodiumH);
                hit.raycastTarget = true;
                Button hb = hit.gameObject.AddComponent<Button>();
                hb.transition = Selectable.Transition.None;
                // A copy of the loop variable is captured. Capturing i directly would give every
                // listener the final value 3, which OnPodiumClicked rejects as out of range.
                int captured = i;
                hb.onClick.AddListener(() => OnPodiumClicked(captured));
                _podiumButtons[i] = hb;
            }
        }

        private void BuildMyCard(float inner)
        {
            float cardX = BoxPad + PodiumW + 12f;
            // The card starts 12px right of the podium and takes the remaining width, with a 150px
            // minimum: a 552px inner width gives 552 - 342 = 210px.
            float cardW = Mathf.Max(150f, inner - PodiumW - 12f);
            Image card = PeakWindowStyle.CreateSurface(Box, "MyCard", PeakWindowStyle.WindowFill, 10);
            NativeUiFactory.Place(card.transform as RectTransform, cardX, PodiumY, cardW, PodiumH);
            RectTransform cr = (RectTransform)card.transform;
            float lineW = cardW - 28f;

            _myRankLine = UiKit.CreateText(cr, "MyRank", "", 16f, PeakWindowStyle.TextMuted, 14f, 12f, lineW, 22f, false);
            _myTierLine = UiKit.CreateText(cr, "MyTier", "", 18f, PeakWindowStyle.TextPrimary, 14f, 40f, lineW, 26f, false);
            _myEloLine = UiKit.CreateText(cr, "MyElo", "", 26f, PeakWindowStyle.TextPrimary, 14f, 72f, lineW, 34f, false);
            _myRecordLine = UiKit.CreateText(cr, "MyRecord", "", 14f, PeakWindowStyle.TextMuted, 14f, 112f, lineW, 20f, false);
        }

        private void BuildOpenButton(float inner, float h)
        {
            float btnY = 224f;
            // The button fills from y 224 to 18px above the box bottom, with a 40px minimum: a
            // 300px box gives 58px.
            float btnH = Mathf.Max(40f, h - btnY - 18f);
            Button b = PeakWindowStyle.CreatePill(Box, "BtnFullBoard", CsrLoc.T("win.board.open_full"), BoxPad, btnY, inner, btnH, 20f);
            b.onClick.AddListener(OnOpenFullClicked);
            LocalizedTextBinder.BindPill(b, "win.board.open_full");
        }

        private void OnPodiumClicked(int index)
        {
            if (index < 0 || index >= _podiumEntries.Length) return;
            CloudRankEntry e = _podiumEntries[index];
            // Clicks on empty slots, or on entries with no Steam id, open nothing.
            if (e == null || string.IsNullOrEmpty(e.SteamId)) return;
            // The player's id is passed to ClickGuard along with the podium key, and the click is
            // dropped whenever the guard refuses it.
            if (!ClickGuard.Allow("board.podium", e.SteamId, 1f)) return;
            _host.OpenProfileCard(e);
        }

        private void OnOpenFullClicked()
        {
            // Its own key: "board.refresh" is the board's open-and-refresh limit, which this click
            // would otherwise use up before the board's opening pull.
            if (!ClickGuard.Allow("board.open_full", 3f)) return;
            _host.OpenFullBoard();
        }

        // ---------------- refresh ----------------

        public void Refresh(MatchCoordinator mc)
        {
            UiKit.Safe(() =>
            {
                LadderSyncService svc = LadderSyncService.Instance;
                // A missing service, missing entries and an empty list all count as zero players.
                int boardCount = svc != null && svc.Entries != null ? svc.Entries.Count : 0;
                // The load is requested on every Refresh while the service exists but holds no
                // entries.
                if (boardCount == 0 && svc != null) svc.EnsureLeaderboardLoaded();

                if (_lblMeta != null)
                {
                    string updated = svc != null ? CloudLadderClient.FormatRefreshClock(svc.LastRefreshedAtMs) : "--:--:--";
                    int pending = svc != null ? svc.PendingReportCount : 0;
                    // Until the sync is Updated, the service's own status text is shown (empty if
                    // null); once Updated, the line reports how many entries the board holds.
                    string st = svc != null && svc.Status.Kind != LadderSyncService.CloudStatusKind.Updated
                        ? (svc.CloudStatus ?? "")
                        : CsrLoc.T("cloud.updated", boardCount);
                    _lblMeta.text = st + "   " + CsrLoc.T("win.queue.refreshed", updated)
                        + (pending > 0 ? "   " + CsrLoc.T("cloud.pending_queue", pending) : "");
                }

                // Shown only when there are no entries, which includes the case where the service
                // is missing.
                if (_lblEmpty != null) _lblEmpty.gameObject.SetActive(boardCount == 0);

                string mine = "";
                // Any failure while reading the Steam id leaves mine empty, so no podium entry is
                // marked as the local player.
                try { mine = SteamIdentity.GetSteamId64(); } catch { /* not on Steam */ }

                // podium = leaderboard ranks 1-3, reading straight down the board.
                for (int i = 0; i < 3; i++)
                {
                    bool hasPlayer = svc != null && svc.Entries != null && i < svc.Entries.Count;
                    // SetActive is called only when the state changes; a rank with no row hides
                    // its column.
                    if (_podiumRoots[i] != null && _podiumRoots[i].activeSelf != hasPlayer) _podiumRoots[i].SetActive(hasPlayer);
                    // Clearing the stored entry keeps OnPodiumClicked from acting on a player from
                    // an earlier Refresh.
                    if (!hasPlayer) { _podiumEntries[i] = null; continue; }

                    CloudRankEntry e = svc.Entries[i];
                    _podiumEntries[i] = e;
                    string color = TierCatalog.GetTierHexColorOnLight(e.Elo);
                    string name = string.IsNullOrEmpty(e.DisplayName) ? CsrLoc.T("common.anonymous") : e.DisplayName;
                    // An empty local id never matches, so entries with a missing SteamId are never
                    // taken as the local player.
                    bool self = !string.IsNullOrEmpty(mine) && e.SteamId == mine;
                    string you = self ? CsrLoc.T("win.board.you_tag") : "";
                    // fit the name, reserving room for the "(you)" tag so it stays visible too.
                    string fitName = UiKit.FitText(_podiumNames[i], name, you.Length * 2.4f);
                    // the cap marks the local player's bar.
                    if (_podiumCaps[i] != null && _podiumCaps[i].gameObject.activeSelf != self) _podiumCaps[i].gameObject.SetActive(self);
                    // Slot index 0 is labelled "#1", following the board order rather than any
                    // rank field on the entry.
                    _podiumRanks[i].text = "#" + (i + 1);
                    _podiumNames[i].text = PcsrColors.Wrap(color, fitName) + you;
                    _podiumElos[i].text = PcsrColors.WrapNum(color, e.Elo.ToString());
                }

                RefreshMyRank(svc);
            });
        }

        private void RefreshMyRank(LadderSyncService svc)
        {
            // Reads the coordinator singleton, not the argument passed to Refresh. When it is
            // null, the card keeps its previous text.
            MatchCoordinator mc = MatchCoordinator.Instance;
            if (mc == null) return;

            // Elo, tier, wins and losses come from the local profile; only the rank comes from the
            // cloud profile.
            int myElo = mc.Profile.CurrentElo;
            string color = TierCatalog.GetTierHexColorOnLight(myElo);
            string tier = TierCatalog.GetTierName(myElo);

            // the rank comes from the cloud profile when known; otherwise a "-" is shown.
            int globalRank = 0;
            CloudProfile profile = svc != null ? svc.MyProfile : null;
            // No cloud profile, or a rank of zero or less, leaves globalRank at 0, which is shown
            // as "-".
            if (profile != null && profile.GlobalRank > 0) globalRank = profile.GlobalRank;

            if (_myRankLine != null)
            {
                string rankVal = globalRank > 0
                    ? PcsrColors.Wrap("0B5FA5", "#" + globalRank)
                    : "-";
                _myRankLine.text = CsrLoc.T("win.board.my_rank", rankVal);
            }
            if (_myTierLine != null) _myTierLine.text = PcsrColors.WrapBold(color, tier);
            // The unit label follows the number at 60% of its font size.
            if (_myEloLine != null) _myEloLine.text = PcsrColors.WrapNum(color, myElo.ToString()) + " <size=60%>" + CsrLoc.T("win.board.elo_unit") + "</size>";
            if (_myRecordLine != null)
                _myRecordLine.text = CsrLoc.T("win.board.record", mc.Profile.Wins, mc.Profile.Losses) + "  ·  " + CsrLoc.T("win.board.my_winrate", mc.Profile.WinRatePercent);
        }
    }
}
