/*
 * Builds a profile window on the shared canvas the first time it is needed and shows it as a modal
 * card with three tab pages. The overview page shows rating, record and preferred areas. The bests
 * page has summary cards and a per-biome table that switches between best and average times. The
 * preferences page appears only for the local player. The static entry points create the host
 * object. ShowProfileCard or OpenMyProfile then render whatever data is already available, ask
 * LadderSyncService for fresh data, and re-render from callbacks only while the same id is still
 * open. EventBus events drive PB refreshes, and a per-id fetch state picks the source hint. Editor
 * changes are written to MatchCoordinator's profile and pushed to the ladder.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using RankedPeak.Ui.Native;
using RankedPeak.Services;

namespace PeakCSR
{
    /// <summary>
    /// Only one instance is expected: Awake stores itself in the static slot, and Ensure creates it
    /// on a DontDestroyOnLoad object so it survives scene loads. Every UI reference below stays
    /// null until BuildProfileUi runs, which is why each method null-checks the labels and controls
    /// it touches.
    /// </summary>
    public sealed class ProfileCardView : MonoBehaviour
    {
        /// <summary>
        /// Static slot read by Instance and Ensure; assigned only in Awake.
        /// </summary>
        private static ProfileCardView _instance;

        /// <summary>
        /// Member order must match the indices of _tabPages: SetTab shows page i when i equals the
        /// cast tab value, so Overview, Bests and Prefs line up with the pages stored at 0, 1 and 2
        /// in BuildProfileUi.
        /// </summary>
        private enum Tab
        {
            Overview,
            Bests,
            Prefs
        }

        // PB cloud pull state; the UI distinguishes a finished zero-PB ladder from still loading or a failed fetch.
        private enum PbSourceState
        {
            Loading,
            Ok,
            Failed
        }

        /// <summary>
        /// Id whose data the card currently shows, reset to empty on close. Callbacks and event
        /// handlers compare against it to drop results meant for a card that was since switched or
        /// closed.
        /// </summary>
        private string _profileSteamId = "";
        private RectTransform _profileRoot;
        private PeakWindowStyle.WindowParts _profileWindow;
        /// <summary>
        /// True only between a successful open and CloseProfileCard; gates the network callbacks
        /// and PB event handlers.
        /// </summary>
        private bool _profileOpen;
        /// <summary>
        /// True when the shown id equals the local id. It gates every editor handler and makes
        /// RenderPbSource skip the fetch-state hint.
        /// </summary>
        private bool _profileIsSelf;
        /// <summary>
        /// Set while a nickname push is in flight. It blocks a second save click and keeps the save
        /// button disabled when ShowSelfEditors re-enables the editors.
        /// </summary>
        private bool _profileNickBusy;
        private Tab _tab = Tab.Overview;
        /// <summary>
        /// Indexed by Tab value and filled once by BuildProfileUi.
        /// </summary>
        private GameObject[] _tabPages = new GameObject[3];
        private Button _tabOverview;
        private Button _tabBests;
        private Button _tabPrefs;
        private TextMeshProUGUI _profileTitle;
        private TextMeshProUGUI _profileMeta;
        private TextMeshProUGUI _profileBody;
        private TextMeshProUGUI _profileModes;
        private TextMeshProUGUI _profileFav;
        private TextMeshProUGUI _lblAllPeakPb;
        private TextMeshProUGUI _lblAllPeakAt;
        private TextMeshProUGUI _lblAllPeakAvg;
        private TextMeshProUGUI _lblBpt;
        private TextMeshProUGUI _lblBptRoute;
        private TextMeshProUGUI _lblAscent7;
        private TextMeshProUGUI _lblAscent7At;
        private TextMeshProUGUI _lblAscent8;
        private TextMeshProUGUI _lblAscent8At;
        private TextMeshProUGUI _lblModesHeader;
        private TextMeshProUGUI _lblAllPeakCaption;
        private TextMeshProUGUI _lblBptCaption;
        private TextMeshProUGUI _lblAscent7Caption;
        private TextMeshProUGUI _lblAscent8Caption;
        private Button _btnModeBest;
        private Button _btnModeAvg;
        /// <summary>
        /// False shows best times, true shows averages; every open resets it to false.
        /// </summary>
        private bool _showAverages;
        /// <summary>
        /// Pool of exactly PbMaxRows labels created once; FillPbRows shows the first rows and hides
        /// the rest.
        /// </summary>
        private readonly List<TextMeshProUGUI> _pbRows = new List<TextMeshProUGUI>();
        // Distinguish a finished zero-PB ladder from a still-loading or failed cloud pull.
        private readonly Dictionary<string, PbSourceState> _pbSourceStates = new Dictionary<string, PbSourceState>(StringComparer.Ordinal);
        private TextMeshProUGUI _lblPbTableHeader;
        private TextMeshProUGUI _lblPbSource;

        private TextMeshProUGUI _profileNickLabel;
        private TextMeshProUGUI _profileNickHint;
        private TMP_InputField _profileNickInput;
        private Button _profileNickSave;

        private TextMeshProUGUI _profileBiomeLabel;
        /// <summary>
        /// Index -1 is used throughout as "nothing selected".
        /// </summary>
        private PcsrDropdown _profileBiomeDropdown;

        private TextMeshProUGUI _profileDislikedLabel;
        private PcsrDropdown _profileDislikedDropdown;

        private TextMeshProUGUI _profileCountryLabel;
        private PcsrDropdown _profileCountryDropdown;

        private TextMeshProUGUI _profilePrefHint;

        // Shared column x-positions for the PB table. Header and rows use the same
        // columns, anchored by x inside a 788px wide tab on the 840px window.
        private const float PbColSprint = 120f;
        private const float PbColSprintAt = 240f;
        private const float PbColSegment = 400f;
        private const float PbColSegmentAt = 520f;
        /// <summary>
        /// Also used as the inner width of every page and as the divisor in PbColumn, so changing
        /// it moves both the layout and the table's percent positions.
        /// </summary>
        private const float PbInner = 788f;
        /// <summary>
        /// Upper bound on table rows: FillPbRows only walks the pooled rows, so trackable biomes
        /// past this count are never drawn.
        /// </summary>
        private const int PbMaxRows = 11;
        /// <summary>
        /// Also reused as the title's x offset in BuildProfileUi, just as PbColSprintAt and
        /// PbColSegment are reused as tab x positions and dropdown widths; changing these constants
        /// shifts those controls too.
        /// </summary>
        private const float PbRowHeight = 30f;
        private const float StatCardHeight = 116f;

        /// <summary>
        /// Null until Ensure or an Awake has run.
        /// </summary>
        public static ProfileCardView Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Subscribes to three static events. OnDestroy removes exactly the same handlers; without
        /// that, the static events would keep calling into a destroyed component.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            CsrLoc.OnLanguageChanged += OnLanguageChanged;
            EventBus.OnPbsUpdated += OnPbsUpdated;
            EventBus.OnPbsFetchCompleted += OnPbsFetchCompleted;
        }

        private void OnDestroy()
        {
            CsrLoc.OnLanguageChanged -= OnLanguageChanged;
            EventBus.OnPbsUpdated -= OnPbsUpdated;
            EventBus.OnPbsFetchCompleted -= OnPbsFetchCompleted;
        }

        // Local apply or background cloud pull, either way refresh the Bests tab of the open card on its steam id.
        private void OnPbsUpdated(string steamId)
        {
            // Three guards in order: the card is built and open, the event is for the shown id,
            // and the Bests page is visible. Other tabs catch up later because switching to Bests
            // calls RefreshBests.
            if (!_profileOpen || _profileRoot == null)
            {
                return;
            }
            if (!string.Equals(steamId, _profileSteamId, StringComparison.Ordinal))
            {
                return;
            }
            if (_tab != Tab.Bests)
            {
                return;
            }
            RefreshBests();
        }

        // Fires on every pull result, so the source hint reflects a failed fetch instead of staying stuck on the loading line.
        private void OnPbsFetchCompleted(string steamId, bool ok)
        {
            // An empty id can never match a card, so it is ignored. For any other id the state is
            // recorded even when the card is closed or shows someone else, so a later open of that
            // id starts from Ok rather than Loading.
            if (string.IsNullOrEmpty(steamId))
            {
                return;
            }
            _pbSourceStates[steamId] = ok ? PbSourceState.Ok : PbSourceState.Failed;
            if (!_profileOpen || _profileRoot == null)
            {
                return;
            }
            if (!string.Equals(steamId, _profileSteamId, StringComparison.Ordinal))
            {
                return;
            }
            if (_tab == Tab.Bests)
            {
                RefreshBests();
            }
        }

        public bool IsOpen
        {
            get { return _profileOpen; }
        }

        /// <summary>
        /// RenderProfile and RefreshBests bake localized strings into label text, so a language
        /// switch must rebuild the dropdown options and redraw an open card. The redraw uses only
        /// the cached cloud profile and makes no network request.
        /// </summary>
        private void OnLanguageChanged()
        {
            // The dropdowns outlive the open card, so their options are replaced even while the
            // card is closed.
            if (_profileBiomeDropdown != null)
            {
                _profileBiomeDropdown.SetOptions(PcsrBiomes.Labels(CsrLoc.Current == CsrLanguage.ZhCn));
            }
            if (_profileDislikedDropdown != null)
            {
                _profileDislikedDropdown.SetOptions(PcsrBiomes.Labels(CsrLoc.Current == CsrLanguage.ZhCn));
            }
            if (_profileCountryDropdown != null)
            {
                _profileCountryDropdown.SetOptions(PcsrCountries.Labels(CsrLoc.Current == CsrLanguage.ZhCn, CsrLoc.T("profile.country.unset")));
            }
            if (_profileOpen && _profileRoot != null && _profileSteamId != "")
            {
                LadderSyncService sync = LadderSyncService.Instance;
                CloudProfile cached = sync != null ? sync.CachedProfile(_profileSteamId) : null;
                if (cached != null)
                {
                    RenderProfile(_profileSteamId, cached);
                }
                RefreshBests();
            }
        }

        /// <summary>
        /// Opens the card for any rank entry. Ensure guarantees _instance first; Unity runs Awake
        /// inside AddComponent, so the slot is set before the call below.
        /// </summary>
        public static void ShowProfileByEntry(CloudRankEntry entry)
        {
            Ensure();
            _instance.ShowProfileCard(entry);
        }

        /// <summary>
        /// Opens the local player's card through the same lazily created instance.
        /// </summary>
        public static void ShowMyProfile()
        {
            Ensure();
            _instance.OpenMyProfile();
        }

        /// <summary>
        /// Creates the host object only once; later calls do nothing while the instance is alive.
        /// </summary>
        private static void Ensure()
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("PeakCSR_ProfileCard");
                DontDestroyOnLoad(go);
                go.AddComponent<ProfileCardView>();
            }
        }

        /// <summary>
        /// Shows another player's card at once from the rank entry, then refines it. The full
        /// profile arrives through RequestProfile, and PBs arrive through the EventBus handlers
        /// after PullPbs.
        /// </summary>
        private void ShowProfileCard(CloudRankEntry entry)
        {
            if (_profileRoot == null)
            {
                BuildProfileUi();
            }
            // Checked again because BuildProfileUi returns without creating a root when no canvas
            // is available.
            if (_profileRoot == null)
            {
                return;
            }

            // Captured before the flag changes, so the sound call can tell a fresh open from a
            // switch on an already open card.
            bool wasOpen = _profileOpen;
            _profileRoot.gameObject.SetActive(true);
            // Moves the root last among the canvas children so it draws above them.
            _profileRoot.SetAsLastSibling();
            _profileOpen = true;
            PcsrSfxUi.Opened(wasOpen);
            NativeUiFactory.EnsureCanvasAlive();
            NativeUiFactory.EnsureTopMost();
            _showAverages = false;
            // Reset to Loading unless an earlier pull for this id already succeeded; a failed pull shows loading again while it retries.
            PbSourceState priorState;
            if (!_pbSourceStates.TryGetValue(entry.SteamId, out priorState) || priorState == PbSourceState.Failed)
            {
                _pbSourceStates[entry.SteamId] = PbSourceState.Loading;
            }
            // RenderProfile must run before RefreshBests: it sets _profileSteamId, and
            // RefreshBests reads the snapshot for that id.
            RenderProfile(entry.SteamId, CloudProfile.FromEntry(entry));
            RefreshBests();
            SetTab(Tab.Overview);

            LadderSyncService sync = LadderSyncService.Instance;
            if (sync != null)
            {
                // The reply may land after the card was closed or moved to another id; the open
                // flag and id check drop such stale results.
                sync.RequestProfile(entry.SteamId, delegate(CloudProfile p)
                {
                    if (p != null && _profileOpen && _profileSteamId == p.SteamId)
                    {
                        RenderProfile(p.SteamId, p);
                    }
                });
                sync.PullPbs(entry.SteamId);
            }
        }

        /// <summary>
        /// Fills every overview label and the editor visibility from one CloudProfile. Apart from
        /// OpenMyProfile and CloseProfileCard, it is the only place that sets _profileSteamId. A
        /// null profile changes nothing.
        /// </summary>
        private void RenderProfile(string steamId, CloudProfile p)
        {
            if (p == null)
            {
                return;
            }

            _profileSteamId = steamId;

            string tierColor = TierCatalog.GetTierHexColorOnLight(p.Elo);
            string tierName = TierCatalog.GetTierName(p.Elo);
            string name = p.DisplayName;
            if (string.IsNullOrEmpty(name))
            {
                name = CsrLoc.T("common.anonymous");
            }

            // Any exception from the id lookup leaves the local id empty, so the card is then
            // treated as someone else's and the editors stay hidden.
            string localSteamId = "";
            try { localSteamId = SteamIdentity.GetSteamId64(); } catch { }
            bool isSelf = !string.IsNullOrEmpty(localSteamId) && steamId == localSteamId;
            _profileIsSelf = isSelf;
            ShowSelfEditors(isSelf);

            // A focused input is left alone, so a late profile reply does not overwrite a nickname
            // being typed.
            if (isSelf && _profileNickInput != null && !_profileNickInput.isFocused)
            {
                _profileNickInput.text = p.Nickname ?? "";
            }
            // An open dropdown is not reset under the user. Out-of-range map indices become -1: a
            // stored FavoriteMap of 99, when PcsrBiomes.Count is smaller, shows no selection.
            if (_profileBiomeDropdown != null && !_profileBiomeDropdown.IsOpen)
            {
                int bi = (p.FavoriteMap >= 0 && p.FavoriteMap < PcsrBiomes.Count) ? p.FavoriteMap : -1;
                _profileBiomeDropdown.SetValue(bi, false);
            }
            if (_profileCountryDropdown != null)
            {
                _profileCountryDropdown.SetValue(PcsrCountries.ToDropdownIndex(p.Country), false);
            }
            if (_profileDislikedDropdown != null && !_profileDislikedDropdown.IsOpen)
            {
                int di = (p.DislikedMap >= 0 && p.DislikedMap < PcsrBiomes.Count) ? p.DislikedMap : -1;
                _profileDislikedDropdown.SetValue(di, false);
            }

            if (_profileTitle != null)
            {
                _profileTitle.text = CsrLoc.T("profile.title", name);
            }
            if (_profileMeta != null)
            {
                // A positive rank such as 12 shows as "#12"; zero or a negative rank shows "-".
                string rank = p.GlobalRank > 0 ? "#" + p.GlobalRank : "-";
                string peakColor = TierCatalog.GetTierHexColorOnLight(p.PeakElo);
                // Arguments go in a fixed order: rank, current tier color, tier name, rating, peak
                // color, peak rating. The localized template decides how they are laid out.
                _profileMeta.text = CsrLoc.T("profile.meta", rank, tierColor, tierName, p.Elo, peakColor, p.PeakElo);
            }
            if (_profileBody != null)
            {
                // The streak color is chosen by sign: positive, negative and zero streaks each get
                // their own color.
                string streakColor = p.Streak > 0 ? "1E7E45" : (p.Streak < 0 ? "C62828" : "5A6270");
                int bestStreak = p.BestStreak;
                // On the local card the larger of the cloud and local best streak is shown; cloud
                // 4 and local 6 displays 6.
                if (isSelf)
                {
                    MatchCoordinator coordinator = MatchCoordinator.Instance;
                    if (coordinator != null && coordinator.Profile.BestStreak > bestStreak)
                    {
                        bestStreak = coordinator.Profile.BestStreak;
                    }
                }
                _profileBody.text = CsrLoc.T("profile.body", p.Wins, p.Losses, p.WinRatePercent, streakColor, p.Streak, bestStreak, p.TotalGames);
            }
            if (_profileModes != null)
            {
                // The mode indices 0, 1 and 2 passed to ModeWinRatePercent pair with AllPeak,
                // Hardcore and Sprint. Each mode supplies games played (wins plus losses), wins,
                // losses and rate.
                _profileModes.text = CsrLoc.T("profile.modes",
                    p.WinsAllPeak + p.LossesAllPeak, p.WinsAllPeak, p.LossesAllPeak, p.ModeWinRatePercent(0),
                    p.WinsHardcore + p.LossesHardcore, p.WinsHardcore, p.LossesHardcore, p.ModeWinRatePercent(1),
                    p.WinsSprint + p.LossesSprint, p.WinsSprint, p.LossesSprint, p.ModeWinRatePercent(2));
            }
            if (_profileFav != null)
            {
                _profileFav.text = BuildFavoriteLine(p, isSelf);
            }
        }

        /// <summary>
        /// Builds the favorite and disliked line shared by RenderProfile and RefreshPrefPreview. A
        /// map index outside 0..PcsrBiomes.Count-1 reads as no data. On the local card,
        /// MatchCoordinator's values replace the cloud ones only when set: ascent above -900,
        /// format at or above zero. For example, cloud ascent 3 with local -999 still shows 3.
        /// </summary>
        private static string BuildFavoriteLine(CloudProfile p, bool isSelf)
        {
            bool zh = CsrLoc.Current == CsrLanguage.ZhCn;
            string fav = p.FavoriteMap >= 0 && p.FavoriteMap < PcsrBiomes.Count ? PcsrBiomes.Label(p.FavoriteMap, zh) : CsrLoc.T("profile.no_data");
            string dis = p.DislikedMap >= 0 && p.DislikedMap < PcsrBiomes.Count ? PcsrBiomes.Label(p.DislikedMap, zh) : CsrLoc.T("profile.no_data");
            int rawAscent = p.FavoriteAscent;
            int rawFormat = p.FavoriteFormat;
            if (isSelf)
            {
                MatchCoordinator me = MatchCoordinator.Instance;
                if (me != null)
                {
                    if (me.Profile.FavoriteAscent > -900)
                    {
                        rawAscent = me.Profile.FavoriteAscent;
                    }
                    if (me.Profile.FavoriteFormat >= 0)
                    {
                        rawFormat = me.Profile.FavoriteFormat;
                    }
                }
            }
            // Ascent values at or below -900 mean unset; the -999 fallback used elsewhere falls
            // into this range.
            string ascent = rawAscent > -900 ? MatchNaming.GetAscentDisplayName(rawAscent) : CsrLoc.T("profile.no_data");
            string format = rawFormat >= 0 ? MatchNaming.GetFormatDisplayName((PcsrRuleFormat)rawFormat, 0) : CsrLoc.T("profile.no_data");
            return CsrLoc.T("profile.favorite",
                PcsrColors.WrapBold("0B5FA5", fav),
                PcsrColors.WrapBold("C62828", dis),
                PcsrColors.WrapBold("5A6270", ascent),
                PcsrColors.WrapBold("5A6270", format));
        }

        /// <summary>
        /// Redraws the whole Bests page from the snapshot for the current id. The order is source
        /// hint, captions and pills, summary cards, then the table. Without a PersonalBestService
        /// it returns early and every label keeps its previous text.
        /// </summary>
        private void RefreshBests()
        {
            PersonalBestService svc = PersonalBestService.Instance;
            if (svc == null)
            {
                return;
            }
            bool zh = CsrLoc.Current == CsrLanguage.ZhCn;
            PersonalBestSnapshot pb = svc.SnapshotFor(_profileSteamId);
            if (_lblPbSource != null)
            {
                _lblPbSource.text = RenderPbSource(pb);
            }
            RefreshCaptionTexts();
            RefreshModesHeader();

            long allPeakMs = pb.AllPeakMs;
            long avgAllPeak = pb.AvgAllPeakMs;
            if (_lblAllPeakPb != null)
            {
                // In average mode the big number shows the average and the achieved-at line is
                // hidden. The samples line takes its place, because both labels share the same
                // spot in the box.
                long display = _showAverages ? avgAllPeak : allPeakMs;
                // Zero or negative times show the unset text instead of a clock.
                _lblAllPeakPb.text = display > 0 ? PcsrColors.WrapNum("B8860B", CsrFormat.FormatClockMs(display)) : CsrLoc.T("profile.pb.unset");
            }
            if (_lblAllPeakAt != null)
            {
                _lblAllPeakAt.text = FormatAchievedAt(allPeakMs, pb.AllPeakAtMs);
                UiKit.SetActive(_lblAllPeakAt, !_showAverages);
            }
            if (_lblAllPeakAvg != null)
            {
                _lblAllPeakAvg.text = FormatSamples(pb.AllPeakSamples, true);
                UiKit.SetActive(_lblAllPeakAvg, _showAverages);
            }

            // The best possible time has no average variant; it shows the same value in both
            // modes.
            long bpt = pb.BestPossibleMs;
            if (_lblBpt != null)
            {
                _lblBpt.text = bpt > 0 ? PcsrColors.WrapNum("1E7E45", CsrFormat.FormatClockMs(bpt)) : CsrLoc.T("profile.pb.unset");
            }
            if (_lblBptRoute != null)
            {
                if (bpt > 0)
                {
                    string route = pb.DescribeBptRoute(zh);
                    // An empty route string clears the label instead of showing a template with an
                    // empty slot.
                    _lblBptRoute.text = string.IsNullOrEmpty(route) ? "" : CsrLoc.T("profile.bpt.route", route);
                }
                else
                {
                    // No best possible time yet, so the hint names the layer that is still missing.
                    string missing = pb.DescribeMissingBptLayer(zh);
                    _lblBptRoute.text = string.IsNullOrEmpty(missing) ? "" : CsrLoc.T("profile.bpt.missing", missing);
                }
            }

            // The ascent numbers 7 and 8 must match the two ascent cards built on the Bests page
            // and the ascent7 and ascent8 caption keys.
            long a7 = pb.AscentMs(7);
            long a8 = pb.AscentMs(8);
            long avg7 = pb.AvgAscentMs(7);
            long avg8 = pb.AvgAscentMs(8);
            if (_lblAscent7 != null)
            {
                _lblAscent7.text = FormatPb(_showAverages ? avg7 : a7);
            }
            if (_lblAscent8 != null)
            {
                _lblAscent8.text = FormatPb(_showAverages ? avg8 : a8);
            }
            if (_lblAscent7At != null)
            {
                // In average mode the small line under each ascent card shows the run count; in
                // best mode it shows when the record was set.
                _lblAscent7At.text = _showAverages ? FormatRuns(pb.AscentSamples(7)) : FormatAchievedAt(a7, pb.AscentAtMs(7));
            }
            if (_lblAscent8At != null)
            {
                _lblAscent8At.text = _showAverages ? FormatRuns(pb.AscentSamples(8)) : FormatAchievedAt(a8, pb.AscentAtMs(8));
            }

            FillPbRows();
        }

        // Hint that says whether ``pb`` reflects the cloud ladder, is still loading, failed to fetch, or was never recorded, so the viewer does not mistake a failed pull for "no PBs".
        private string RenderPbSource(PersonalBestSnapshot pb)
        {
            // The order of checks matters. The local card always shows the plain source line
            // whatever the fetch state. A missing entry counts as Loading, and only an Ok pull
            // reaches the count check, so "empty" always means a finished pull with zero records.
            if (_profileIsSelf)
            {
                return CsrLoc.T("profile.pb.source");
            }
            PbSourceState state;
            if (!_pbSourceStates.TryGetValue(_profileSteamId, out state))
            {
                state = PbSourceState.Loading;
            }
            if (state == PbSourceState.Loading)
            {
                return CsrLoc.T("profile.pb.source.loading");
            }
            if (state == PbSourceState.Failed)
            {
                return CsrLoc.T("profile.pb.source.failed");
            }
            if (pb == null || pb.Count <= 0)
            {
                return CsrLoc.T("profile.pb.source.empty");
            }
            return CsrLoc.T("profile.pb.source");
        }

        /// <summary>
        /// Only the all-peak and ascent captions switch between best and average keys; the
        /// best-possible caption stays the same.
        /// </summary>
        private void RefreshCaptionTexts()
        {
            if (_lblAllPeakCaption != null)
            {
                _lblAllPeakCaption.text = CsrLoc.T(_showAverages ? "profile.avg.allpeak" : "profile.pb.allpeak");
            }
            if (_lblBptCaption != null)
            {
                _lblBptCaption.text = CsrLoc.T("profile.pb.bpt");
            }
            if (_lblAscent7Caption != null)
            {
                _lblAscent7Caption.text = CsrLoc.T(_showAverages ? "profile.avg.ascent7" : "profile.pb.ascent7");
            }
            if (_lblAscent8Caption != null)
            {
                _lblAscent8Caption.text = CsrLoc.T(_showAverages ? "profile.avg.ascent8" : "profile.pb.ascent8");
            }
        }

        private void RefreshModesHeader()
        {
            if (_lblModesHeader != null)
            {
                // In average mode both time columns show averages and both secondary columns show
                // run counts instead of achieved-at dates.
                if (_showAverages)
                {
                    _lblModesHeader.text = BuildTableHeader(CsrLoc.T("profile.avg.time"), CsrLoc.T("profile.pb.col_segment_avg"), CsrLoc.T("profile.avg.runs_col"), CsrLoc.T("profile.avg.runs_col"));
                }
                else
                {
                    _lblModesHeader.text = BuildTableHeader(CsrLoc.T("profile.pb.col_sprint"), CsrLoc.T("profile.pb.col_segment"), CsrLoc.T("profile.pb.col_at"), CsrLoc.T("profile.pb.col_at"));
                }
            }
            // The pill labels are reapplied on each refresh, which also picks up a language
            // change, and then the pills are restyled so exactly one looks selected.
            SetPillText(_btnModeBest, CsrLoc.T("profile.pb.mode.best"));
            SetPillText(_btnModeAvg, CsrLoc.T("profile.pb.mode.avg"));
            ApplyModeButtonStyle(_btnModeBest, !_showAverages);
            ApplyModeButtonStyle(_btnModeAvg, _showAverages);
        }

        // A PB toggle's label is a child text, so it is set directly.
        private static void SetPillText(Button pill, string text)
        {
            if (pill == null)
            {
                return;
            }
            TextMeshProUGUI lbl = pill.GetComponentInChildren<TextMeshProUGUI>(true);
            if (lbl != null)
            {
                lbl.text = text;
            }
        }

        /// <summary>
        /// The parameter order is sprint, segment, sprint-at, segment-at, but the columns are
        /// emitted as sprint, sprint-at, segment, segment-at, the same order FillPbRows uses for
        /// each row.
        /// </summary>
        private string BuildTableHeader(string sprintCol, string segmentCol, string sprintAtCol, string segmentAtCol)
        {
            return CsrLoc.T("profile.pb.table_header")
                 + PbColumn(PbColSprint, sprintCol) + PbColumn(PbColSprintAt, sprintAtCol)
                 + PbColumn(PbColSegment, segmentCol) + PbColumn(PbColSegmentAt, segmentAtCol);
        }

        /// <summary>
        /// Prepends the hash sign that ColorUtility expects; text that fails to parse falls back to
        /// white.
        /// </summary>
        private static Color HexColor(string hex)
        {
            Color c;
            return ColorUtility.TryParseHtmlString("#" + hex, out c) ? c : Color.white;
        }

        /// <summary>
        /// Turning off the Selectable transition stops the button's own state tinting from
        /// overriding the color set here. When targetGraphic is not an Image, the Image on the pill
        /// itself is used.
        /// </summary>
        private static void ApplyModeButtonStyle(Button pill, bool selected)
        {
            if (pill == null)
            {
                return;
            }
            Image img = pill.targetGraphic as Image;
            if (img == null)
            {
                img = pill.GetComponent<Image>();
            }
            if (img != null)
            {
                pill.transition = Selectable.Transition.None;
                img.color = selected ? HexColor("0B5FA5") : PeakWindowStyle.PillIdle;
            }
            TextMeshProUGUI lbl = pill.GetComponentInChildren<TextMeshProUGUI>(true);
            if (lbl != null)
            {
                lbl.color = selected ? Color.white : new Color(0.97f, 0.98f, 1f, 1f);
                lbl.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
            }
        }

        /// <summary>
        /// The flag is stored even when the Bests controls are not built yet, and the next render
        /// uses it. Captions and pills are refreshed before RefreshBests, so they update even if
        /// RefreshBests returns early for lack of a service. An exception during the redraw is
        /// logged with the mode instead of escaping the click handler.
        /// </summary>
        private void SetShowAverages(bool show)
        {
            _showAverages = show;
            bool pbControlsPresent = _lblModesHeader != null || _btnModeBest != null || _btnModeAvg != null;
            if (!pbControlsPresent)
            {
                return;
            }
            RefreshCaptionTexts();
            RefreshModesHeader();
            try { RefreshBests(); }
            catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] PB 视图刷新失败 (" + (show ? "avg" : "best") + "): " + ex.Message); }
        }

        // Fills one row per trackable biome; rows beyond that are hidden.
        private void FillPbRows()
        {
            PersonalBestService svc = PersonalBestService.Instance;
            if (svc == null)
            {
                return;
            }
            PersonalBestSnapshot pb = svc.SnapshotFor(_profileSteamId);
            bool zh = CsrLoc.Current == CsrLanguage.ZhCn;
            int[] playable = BptCalculator.TrackableBiomes();
            // Row i shows trackable biome playable[i]. With 11 pooled rows and 8 trackable biomes,
            // rows 8 to 10 are hidden and their text cleared, so nothing stale shows after a
            // change.
            for (int i = 0; i < _pbRows.Count; i++)
            {
                TextMeshProUGUI row = _pbRows[i];
                if (row == null)
                {
                    continue;
                }
                if (i >= playable.Length)
                {
                    UiKit.SetActive(row, false);
                    row.text = string.Empty;
                    continue;
                }
                UiKit.SetActive(row, true);

                int biome = playable[i];
                string name = PcsrBiomes.Label(biome, zh);
                long sprint = pb.SprintMs(biome);
                long segment = pb.SegmentMs(biome);
                int sprintSamples = pb.SprintSamples(biome);
                int segmentSamples = pb.SegmentSamples(biome);

                // Each row is the biome name followed by four <pos> cells in the header's column
                // order.
                row.text = PcsrColors.Wrap("0B5FA5", name);
                if (_showAverages)
                {
                    row.text += PbColumn(PbColSprint, FormatAverage(pb.AvgSprintMs(biome), sprintSamples))
                              + PbColumn(PbColSprintAt, FormatSamples(sprintSamples))
                              + PbColumn(PbColSegment, FormatAverage(pb.AvgSegmentMs(biome), segmentSamples))
                              + PbColumn(PbColSegmentAt, FormatSamples(segmentSamples));
                }
                else
                {
                    row.text += PbColumn(PbColSprint, FormatPb(sprint))
                              + PbColumn(PbColSprintAt, FormatAtCell(sprint, pb.SprintAtMs(biome)))
                              + PbColumn(PbColSegment, FormatPb(segment))
                              + PbColumn(PbColSegmentAt, FormatAtCell(segment, pb.SegmentAtMs(biome)));
                }
            }
        }

        /// <summary>
        /// A time of zero or less shows the dash placeholder.
        /// </summary>
        private static string FormatPb(long ms)
        {
            return ms > 0 ? PcsrColors.WrapNum("1E7E45", CsrFormat.FormatClockMs(ms)) : PcsrColors.Wrap("8A93A5", "--:--.---");
        }

        /// <summary>
        /// Both a positive average and at least one sample are needed; otherwise the dash
        /// placeholder shows.
        /// </summary>
        private static string FormatAverage(long avgMs, int samples)
        {
            return avgMs > 0 && samples > 0 ? PcsrColors.WrapNum("1E7E45", CsrFormat.FormatClockMs(avgMs)) : PcsrColors.Wrap("8A93A5", "--:--.---");
        }

        /// <summary>
        /// A count of zero or less shows the unset text. With withSuffix the count goes through the
        /// localized samples template, otherwise it appears as a bare number.
        /// </summary>
        private static string FormatSamples(int samples, bool withSuffix = false)
        {
            if (samples <= 0)
            {
                return PcsrColors.Wrap("8A93A5", CsrLoc.T("profile.pb.at_unset"));
            }
            string text = withSuffix ? CsrLoc.T("profile.avg.samples", samples) : samples.ToString();
            return PcsrColors.Wrap("8A93A5", text);
        }

        /// <summary>
        /// Shows the localized run count, or the unset text when there are no runs.
        /// </summary>
        private static string FormatRuns(int samples)
        {
            return samples <= 0 ? PcsrColors.Wrap("8A93A5", CsrLoc.T("profile.pb.at_unset")) : PcsrColors.Wrap("8A93A5", CsrLoc.T("profile.avg.runs", samples));
        }

        /// <summary>
        /// A table cell always shows something: the unset text when there is no record or the date
        /// formats to empty.
        /// </summary>
        private static string FormatAtCell(long pbMs, long atMs)
        {
            if (pbMs <= 0)
            {
                return PcsrColors.Wrap("8A93A5", CsrLoc.T("profile.pb.at_unset"));
            }
            string s = CsrFormat.FormatAchievedAt(atMs);
            return PcsrColors.Wrap("8A93A5", string.IsNullOrEmpty(s) ? CsrLoc.T("profile.pb.at_unset") : s);
        }

        /// <summary>
        /// The card variant returns an empty string instead, so the line under a card simply stays
        /// blank when there is no record or no date.
        /// </summary>
        private static string FormatAchievedAt(long pbMs, long atMs)
        {
            if (pbMs <= 0)
            {
                return "";
            }
            string s = CsrFormat.FormatAchievedAt(atMs);
            return string.IsNullOrEmpty(s) ? "" : PcsrColors.WrapNum("8A93A5", CsrLoc.T("profile.pb.at", s));
        }

        // TMP <pos> uses percent of the text container (the row is ~PbInner wide).
        private static string PbColumn(float x, string text)
        {
            int pct = Mathf.Clamp(Mathf.RoundToInt((x / PbInner) * 100f), 0, 99);
            return "<pos=" + pct + "%>" + text;
        }

        /// <summary>
        /// Works only on the local card and only with a MatchCoordinator. It stores the favorite
        /// locally, pushes the preferences with the shorter PushProfile overload, then re-reads
        /// DislikedMap after SetFavoriteMap so the disliked dropdown shows what the profile now
        /// holds.
        /// </summary>
        private void OnBiomeChanged(int biomeIndex)
        {
            if (!_profileIsSelf)
            {
                return;
            }
            MatchCoordinator me = MatchCoordinator.Instance;
            if (me == null)
            {
                return;
            }
            me.Profile.SetFavoriteMap(biomeIndex);
            LadderSyncService sync = LadderSyncService.Instance;
            if (sync != null)
            {
                sync.PushProfile(biomeIndex, me.Profile.DislikedMap, me.Profile.FavoriteAscent, me.Profile.FavoriteFormat, "", true, null);
            }
            if (_profileDislikedDropdown != null)
            {
                _profileDislikedDropdown.SetValue(me.Profile.DislikedMap, false);
            }
            RefreshPrefPreview();
        }

        /// <summary>
        /// Maps the dropdown index to a country code, stores it locally and pushes it with the
        /// other preferences. The hint is set directly because the favorite line built by
        /// RefreshPrefPreview shows no country.
        /// </summary>
        private void OnCountryChanged(int dropdownIndex)
        {
            if (!_profileIsSelf)
            {
                return;
            }
            MatchCoordinator me = MatchCoordinator.Instance;
            if (me == null)
            {
                return;
            }
            string code = PcsrCountries.FromDropdownIndex(dropdownIndex);
            me.Profile.Country = code;
            LadderSyncService sync = LadderSyncService.Instance;
            if (sync != null)
            {
                sync.PushProfile(me.Profile.FavoriteMap, me.Profile.DislikedMap, me.Profile.FavoriteAscent, me.Profile.FavoriteFormat, code, "", true, null);
            }
            if (_profilePrefHint != null)
            {
                _profilePrefHint.text = CsrLoc.T("profile.country.saved");
            }
        }

        /// <summary>
        /// When SetDislikedMap refuses the choice, the dropdown snaps back to the stored value, the
        /// conflict hint shows, and nothing is pushed.
        /// </summary>
        private void OnDislikedChanged(int biomeIndex)
        {
            if (!_profileIsSelf)
            {
                return;
            }
            MatchCoordinator me = MatchCoordinator.Instance;
            if (me == null)
            {
                return;
            }
            if (!me.Profile.SetDislikedMap(biomeIndex))
            {
                if (_profileDislikedDropdown != null)
                {
                    _profileDislikedDropdown.SetValue(me.Profile.DislikedMap, false);
                }
                if (_profilePrefHint != null)
                {
                    _profilePrefHint.text = CsrLoc.T("profile.disliked.conflict");
                }
                return;
            }
            LadderSyncService sync = LadderSyncService.Instance;
            if (sync != null)
            {
                sync.PushProfile(me.Profile.FavoriteMap, biomeIndex, me.Profile.FavoriteAscent, me.Profile.FavoriteFormat, "", true, null);
            }
            RefreshPrefPreview();
        }

        /// <summary>
        /// Redraws only the favorite line from local preferences, using a throwaway CloudProfile
        /// that carries the four preference fields. The other overview labels keep their last cloud
        /// values until the next RenderProfile.
        /// </summary>
        private void RefreshPrefPreview()
        {
            MatchCoordinator me = MatchCoordinator.Instance;
            if (me == null || _profileFav == null)
            {
                return;
            }
            CloudProfile preview = new CloudProfile();
            preview.FavoriteMap = me.Profile.FavoriteMap;
            preview.DislikedMap = me.Profile.DislikedMap;
            preview.FavoriteAscent = me.Profile.FavoriteAscent;
            preview.FavoriteFormat = me.Profile.FavoriteFormat;
            _profileFav.text = BuildFavoriteLine(preview, true);
            if (_profilePrefHint != null)
            {
                _profilePrefHint.text = CsrLoc.T("profile.pref.saved");
            }
        }

        /// <summary>
        /// Builds the whole window once and leaves it hidden. With no canvas it returns before
        /// creating anything, so _profileRoot stays null and callers bail out.
        /// </summary>
        private void BuildProfileUi()
        {
            Canvas canvas = NativeUiFactory.GetCanvas();
            if (canvas == null)
            {
                return;
            }

            GameObject rootGo = new GameObject("PcsrProfileRoot", typeof(RectTransform));
            rootGo.transform.SetParent(canvas.transform, false);
            _profileRoot = (RectTransform)rootGo.transform;
            // Anchored to stretch over the full canvas with zero offsets, so the backdrop covers
            // the screen behind the 840 by 760 window.
            _profileRoot.anchorMin = Vector2.zero;
            _profileRoot.anchorMax = Vector2.one;
            _profileRoot.offsetMin = Vector2.zero;
            _profileRoot.offsetMax = Vector2.zero;
            PeakWindowStyle.CreateBackdrop(_profileRoot, "ProfileBackdrop");

            _profileWindow = PeakWindowStyle.CreateWindow(_profileRoot, "PcsrProfile", 840f, 760f, 74f, CsrLoc.T("profile.window.title"), "");
            TextMeshProUGUI title = _profileWindow.Title;
            if (title != null)
            {
                RectTransform titleRt = title.transform as RectTransform;
                if (titleRt != null)
                {
                    NativeUiFactory.Place(titleRt, PbRowHeight, 0f, 200f, 74f);
                }
                title.textWrappingMode = TextWrappingModes.NoWrap;
                title.overflowMode = TextOverflowModes.Overflow;
                title.alignment = TextAlignmentOptions.Left;
                LocalizedTextBinder.Bind(title, "profile.window.title");
            }

            // The tab pills reuse PbColSprintAt (240) and PbColSegment (400) as their x positions,
            // next to a literal 560 for the third tab.
            _tabOverview = PeakWindowStyle.CreatePill(_profileWindow.TitleBar, "TabOverview", CsrLoc.T("profile.tab.overview"), PbColSprintAt, 17f, 150f, 40f, 18f);
            _tabOverview.onClick.AddListener(delegate { SetTab(Tab.Overview); });
            _tabBests = PeakWindowStyle.CreatePill(_profileWindow.TitleBar, "TabBests", CsrLoc.T("profile.tab.bests"), PbColSegment, 17f, 150f, 40f, 18f);
            _tabBests.onClick.AddListener(delegate { SetTab(Tab.Bests); });
            _tabPrefs = PeakWindowStyle.CreatePill(_profileWindow.TitleBar, "TabPrefs", CsrLoc.T("profile.tab.prefs"), 560f, 17f, 150f, 40f, 18f);
            _tabPrefs.onClick.AddListener(delegate { SetTab(Tab.Prefs); });
            LocalizedTextBinder.BindPill(_tabOverview, "profile.tab.overview");
            LocalizedTextBinder.BindPill(_tabBests, "profile.tab.bests");
            LocalizedTextBinder.BindPill(_tabPrefs, "profile.tab.prefs");
            UiKit.TintOnBar(_tabOverview);
            UiKit.TintOnBar(_tabBests);
            UiKit.TintOnBar(_tabPrefs);

            // X close button in the title bar, aligned with the window's top-right inset.
            Button btnClose = PeakWindowStyle.CreatePill(_profileWindow.TitleBar, "ProfCloseX", "X", 800f - 8f - 34f, 18f, 46f, 40f, 24f);
            UiKit.TintOnBar(btnClose);
            btnClose.onClick.AddListener(CloseProfileCard);

            RectTransform body = _profileWindow.Body;
            float inner = PbInner;
            // The page order here must match the Tab enum values that SetTab uses as indices.
            _tabPages[0] = BuildOverviewPage(body, inner, 760f, 74f);
            _tabPages[1] = BuildBestsPage(body, inner, 760f, 74f);
            _tabPages[2] = BuildPrefsPage(body, inner, 760f, 74f);

            _profileRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Stacks the overview labels at fixed y offsets: name at 8, meta at 58, a separator at 92,
        /// the record at 104, a separator at 142, the mode block from 154 (132 tall, wrapping), a
        /// separator at 292, and the favorite line at 304.
        /// </summary>
        private GameObject BuildOverviewPage(RectTransform body, float inner, float w, float titleH)
        {
            GameObject page = NewPage(body, "PageOverview", titleH);
            RectTransform p = (RectTransform)page.transform;

            _profileTitle = UiKit.CreateText(p, "ProfName", "", 34f, PeakWindowStyle.Heading, 26f, 8f, inner, 44f, false);
            _profileMeta = UiKit.CreateText(p, "ProfMeta", "", 22f, PeakWindowStyle.TextPrimary, 26f, 58f, inner, 30f, false);
            PeakWindowStyle.CreateSeparator(p, "ProfSep1", 26f, 88f + 4f, inner);
            _profileBody = UiKit.CreateText(p, "ProfBody", "", 22f, PeakWindowStyle.TextPrimary, 26f, 88f + 16f, inner, 32f, false);
            PeakWindowStyle.CreateSeparator(p, "ProfSep2", 26f, 88f + 54f, inner);
            _profileModes = UiKit.CreateText(p, "ProfModes", "", 21f, PeakWindowStyle.TextPrimary, 26f, 88f + 66f, inner, 132f, true);
            PeakWindowStyle.CreateSeparator(p, "ProfSep3", 26f, 292f, inner);
            _profileFav = UiKit.CreateText(p, "ProfFav", "", 21f, PeakWindowStyle.TextMuted, 26f, 304f, inner, 84f, true);
            return page;
        }

        /// <summary>
        /// Builds the summary box, three stat cards and the pooled table at fixed positions. Each
        /// card is (788 - 24) / 3, about 254.7 wide, with 12 px gaps. The cards start at x 26,
        /// 292.7 and 559.3, and the last one ends at 814, which equals 26 + PbInner.
        /// </summary>
        private GameObject BuildBestsPage(RectTransform body, float inner, float w, float titleH)
        {
            GameObject page = NewPage(body, "PageBests", titleH);
            RectTransform p = (RectTransform)page.transform;

            RectTransform allPeakBox = PeakWindowStyle.CreateBox(p, "AllPeakBox", "", 26f, 8f, inner, 114f);
            _lblAllPeakCaption = UiKit.CreateText(allPeakBox, "AllPeakLabel", CsrLoc.T("profile.pb.allpeak"), 32f, PeakWindowStyle.Heading, 24f, 18f, 320f, 60f, false);
            // The achieved-at and samples labels share the same spot at y 90; RefreshBests shows
            // only one at a time.
            _lblAllPeakAt = UiKit.CreateText(allPeakBox, "AllPeakAt", "", 13f, PeakWindowStyle.TextMuted, 24f, 90f, (inner - 48f) * 0.55f, 20f, false);
            _lblAllPeakAt.alignment = TextAlignmentOptions.Left;
            _lblAllPeakAvg = UiKit.CreateTextRight(allPeakBox, "AllPeakAvg", "", 14f, PeakWindowStyle.TextMuted, 24f, 90f, inner - 48f, 20f);
            _lblAllPeakAvg.alignment = TextAlignmentOptions.Right;
            _lblAllPeakPb = UiKit.CreateTextRight(allPeakBox, "AllPeakVal", "", 54f, PeakWindowStyle.TextPrimary, 24f, 14f, inner - 48f, 72f);
            _lblAllPeakPb.alignment = TextAlignmentOptions.Right;

            float cardW = (inner - 24f) / 3f;
            _lblBpt = BuildStatCard(p, "BptBox", "profile.pb.bpt", 26f, 134f, cardW, out _lblBptRoute, out _lblBptCaption);
            TextMeshProUGUI asc7Hint;
            _lblAscent7 = BuildStatCard(p, "Asc7Box", "profile.pb.ascent7", 26f + cardW + 12f, 134f, cardW, out asc7Hint, out _lblAscent7Caption);
            TextMeshProUGUI asc8Hint;
            _lblAscent8 = BuildStatCard(p, "Asc8Box", "profile.pb.ascent8", 26f + (cardW + 12f) * 2f, 134f, cardW, out asc8Hint, out _lblAscent8Caption);
            // The stock hints of the ascent cards are hidden and replaced by single-line labels at
            // the same y, which RefreshBests fills with dates or run counts.
            UiKit.SetActive(asc7Hint, false);
            UiKit.SetActive(asc8Hint, false);
            _lblAscent7At = BuildStatCardAt(p, "Asc7Box", cardW, "Asc7At", PeakWindowStyle.TextMuted);
            _lblAscent8At = BuildStatCardAt(p, "Asc8Box", cardW, "Asc8At", PeakWindowStyle.TextMuted);
            ConfigureBptRouteHint(_lblBptRoute, cardW);

            float headerY = 258f;
            float rightEdge = 26f + inner;
            float pillY = headerY + 3f;
            _lblPbTableHeader = UiKit.CreateText(p, "PbTableHeader", BuildTableHeader(CsrLoc.T("profile.pb.col_sprint"), CsrLoc.T("profile.pb.col_segment"), CsrLoc.T("profile.pb.col_at"), CsrLoc.T("profile.pb.col_at")), 17f, PeakWindowStyle.Heading, 26f, headerY, inner, PbRowHeight, false);
            _lblPbTableHeader.textWrappingMode = TextWrappingModes.NoWrap;
            _lblPbTableHeader.overflowMode = TextOverflowModes.Overflow;
            // Aliased on purpose: RefreshModesHeader writes through _lblModesHeader, which is this
            // same header label.
            _lblModesHeader = _lblPbTableHeader;

            // The two 72 px pills sit right-aligned with a 6 px gap: best at x 664, average at x
            // 742, ending at the page's right edge of 814.
            _btnModeBest = PeakWindowStyle.CreatePill(p, "PbModeBest", CsrLoc.T("profile.pb.mode.best"), rightEdge - 144f - 6f, pillY, 72f, 26f, 14f);
            _btnModeBest.onClick.AddListener(delegate { SetShowAverages(false); });
            _btnModeAvg = PeakWindowStyle.CreatePill(p, "PbModeAvg", CsrLoc.T("profile.pb.mode.avg"), rightEdge - 72f, pillY, 72f, 26f, 14f);
            _btnModeAvg.onClick.AddListener(delegate { SetShowAverages(true); });

            // Right-aligned in the last 240 px below the table. Rows start at y 302, and 11 rows
            // of 30 end at 632, just above this label at 644.
            _lblPbSource = UiKit.CreateTextRight(p, "PbSource", CsrLoc.T("profile.pb.source"), 13f, PeakWindowStyle.TextMuted, 26f + (inner - PbColSprintAt), 644f, PbColSprintAt, 20f);
            PeakWindowStyle.CreateSeparator(p, "PbTableSep", 26f, headerY + 36f, inner);

            // Cleared first so the pool always holds exactly PbMaxRows labels that belong to this
            // page.
            _pbRows.Clear();
            float rowsY = headerY + 44f;
            for (int i = 0; i < PbMaxRows; i++)
            {
                TextMeshProUGUI row = UiKit.CreateText(p, "PbRow" + i, "", 17f, PeakWindowStyle.TextPrimary, 26f, rowsY + i * PbRowHeight, inner, PbRowHeight, false);
                row.textWrappingMode = TextWrappingModes.NoWrap;
                row.overflowMode = TextOverflowModes.Overflow;
                row.margin = Vector4.zero;
                UiKit.SetActive(row, false);
                _pbRows.Add(row);
            }
            return page;
        }

        /// <summary>
        /// Returns the value label and hands out the hint label and the box heading. The heading is
        /// whatever FindBoxHeading finds as the box's first child.
        /// </summary>
        private static TextMeshProUGUI BuildStatCard(RectTransform parent, string name, string locKey, float x, float y, float w, out TextMeshProUGUI hint, out TextMeshProUGUI caption)
        {
            RectTransform box = PeakWindowStyle.CreateBox(parent, name, CsrLoc.T(locKey), x, y, w, StatCardHeight);
            caption = FindBoxHeading(box);
            TextMeshProUGUI value = UiKit.CreateText(box, name + "Val", "", 26f, PeakWindowStyle.TextPrimary, 20f, 44f, w - 40f, 34f, false);
            hint = UiKit.CreateText(box, name + "Hint", "", 13f, PeakWindowStyle.TextMuted, 20f, 74f, w - 40f, 34f, true);
            return value;
        }

        /// <summary>
        /// Returns null when the box has no children or its first child has no TextMeshProUGUI;
        /// callers null-check the caption before use.
        /// </summary>
        private static TextMeshProUGUI FindBoxHeading(Transform box)
        {
            if (box == null || box.childCount == 0)
            {
                return null;
            }
            return box.GetChild(0).GetComponent<TextMeshProUGUI>();
        }

        /// <summary>
        /// Finds the card by name under the page, so boxName must equal the name given to
        /// BuildStatCard. It returns null if no such box exists, and RefreshBests skips null
        /// labels.
        /// </summary>
        private static TextMeshProUGUI BuildStatCardAt(RectTransform parent, string boxName, float cardW, string labelName, Color color)
        {
            RectTransform box = parent.Find(boxName) as RectTransform;
            if (box == null)
            {
                return null;
            }
            return UiKit.CreateText(box, labelName, "", 13f, color, 20f, 74f, cardW - 40f, 18f, false);
        }

        /// <summary>
        /// Makes the best-possible route hint wrap inside a 34 px box and end in an ellipsis when
        /// it runs longer.
        /// </summary>
        private static void ConfigureBptRouteHint(TextMeshProUGUI hint, float cardWidth)
        {
            if (hint == null)
            {
                return;
            }
            hint.textWrappingMode = TextWrappingModes.Normal;
            hint.overflowMode = TextOverflowModes.Ellipsis;
            hint.fontSize = 12f;
            RectTransform rt = hint.transform as RectTransform;
            if (rt != null)
            {
                rt.sizeDelta = new Vector2(cardWidth - 40f, 34f);
            }
        }

        /// <summary>
        /// Builds the nickname row and then three label and dropdown columns at x 26, 280 and 534,
        /// each PbColSprintAt (240) wide. The biome dropdowns start at -1 and the country dropdown
        /// at index 0.
        /// </summary>
        private GameObject BuildPrefsPage(RectTransform body, float inner, float w, float titleH)
        {
            GameObject page = NewPage(body, "PagePrefs", titleH);
            RectTransform p = (RectTransform)page.transform;

            _profileNickLabel = UiKit.CreateText(p, "ProfNickLabel", CsrLoc.T("profile.nick.label"), 20f, PeakWindowStyle.Heading, 26f, 8f, inner, 28f, false);
            LocalizedTextBinder.Bind(_profileNickLabel, "profile.nick.label");
            _profileNickInput = PeakWindowStyle.CreateInputField(p, "ProfNickInput", "", 26f, 40f, 380f, 42f, 18f);
            UiKit.ConfigurePlainInput(_profileNickInput, 16, false);
            _profileNickSave = PeakWindowStyle.CreatePill(p, "ProfNickSave", CsrLoc.T("profile.nick.save"), 418f, 40f, 150f, 42f, 17f);
            _profileNickSave.onClick.AddListener(OnSaveNicknameClicked);
            LocalizedTextBinder.BindPill(_profileNickSave, "profile.nick.save");
            _profileNickHint = UiKit.CreateText(p, "ProfNickHint", CsrLoc.T("profile.nick.hint"), 15f, PeakWindowStyle.TextMuted, 26f, 88f, inner, 36f, true);
            LocalizedTextBinder.Bind(_profileNickHint, "profile.nick.hint");
            PeakWindowStyle.CreateSeparator(p, "PrefSep", 26f, 130f, inner);

            _profileBiomeLabel = UiKit.CreateText(p, "ProfBiomeLabel", CsrLoc.T("profile.biome.label"), 20f, PeakWindowStyle.Heading, 26f, 142f, PbColSprintAt, 28f, false);
            LocalizedTextBinder.Bind(_profileBiomeLabel, "profile.biome.label");
            _profileBiomeDropdown = PcsrDropdown.Create(p, "ProfBiomeDropdown", 26f, 174f, PbColSprintAt, 42f, PcsrBiomes.Labels(CsrLoc.Current == CsrLanguage.ZhCn), -1, 17f);
            _profileBiomeDropdown.OnValueChanged = OnBiomeChanged;
            _profileBiomeDropdown.SetValue(-1, false);

            _profileDislikedLabel = UiKit.CreateText(p, "ProfDislikedLabel", CsrLoc.T("profile.disliked.label"), 20f, PeakWindowStyle.Heading, 280f, 142f, PbColSprintAt, 28f, false);
            LocalizedTextBinder.Bind(_profileDislikedLabel, "profile.disliked.label");
            _profileDislikedDropdown = PcsrDropdown.Create(p, "ProfDislikedDropdown", 280f, 174f, PbColSprintAt, 42f, PcsrBiomes.Labels(CsrLoc.Current == CsrLanguage.ZhCn), -1, 17f);
            _profileDislikedDropdown.OnValueChanged = OnDislikedChanged;
            _profileDislikedDropdown.SetValue(-1, false);

            _profileCountryLabel = UiKit.CreateText(p, "ProfCountryLabel", CsrLoc.T("profile.country.label"), 20f, PeakWindowStyle.Heading, 534f, 142f, PbColSprintAt, 28f, false);
            LocalizedTextBinder.Bind(_profileCountryLabel, "profile.country.label");
            _profileCountryDropdown = PcsrDropdown.Create(p, "ProfCountryDropdown", 534f, 174f, PbColSprintAt, 42f, PcsrCountries.Labels(CsrLoc.Current == CsrLanguage.ZhCn, CsrLoc.T("profile.country.unset")), 0, 17f);
            _profileCountryDropdown.OnValueChanged = OnCountryChanged;
            _profileCountryDropdown.SetValue(0, false);

            _profilePrefHint = UiKit.CreateText(p, "ProfPrefHint", "", 15f, PeakWindowStyle.TextMuted, 26f, 232f, inner, 40f, true);
            return page;
        }

        /// <summary>
        /// Each page stretches to fill the window body, so all pages overlap; SetTab keeps only one
        /// active.
        /// </summary>
        private static GameObject NewPage(RectTransform body, string name, float titleH)
        {
            GameObject page = new GameObject(name, typeof(RectTransform));
            page.transform.SetParent(body, false);
            RectTransform rt = (RectTransform)page.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return page;
        }

        /// <summary>
        /// Activates only the page whose index equals the tab. Entering Bests always redraws it,
        /// because PB events are ignored while another tab is showing.
        /// </summary>
        private void SetTab(Tab tab)
        {
            _tab = tab;
            for (int i = 0; i < _tabPages.Length; i++)
            {
                if (_tabPages[i] != null)
                {
                    _tabPages[i].SetActive(i == (int)tab);
                }
            }
            ApplyTabStyle(_tabOverview, tab == Tab.Overview);
            ApplyTabStyle(_tabBests, tab == Tab.Bests);
            ApplyTabStyle(_tabPrefs, tab == Tab.Prefs);
            if (tab == Tab.Bests)
            {
                RefreshBests();
            }
        }

        /// <summary>
        /// The selected tab gets a solid fill with a bold white label; the others keep a
        /// translucent fill and a dimmer label.
        /// </summary>
        private static void ApplyTabStyle(Button pill, bool selected)
        {
            if (pill == null)
            {
                return;
            }
            Image img = pill.GetComponent<Image>();
            if (img != null)
            {
                img.color = selected ? new Color(0.38f, 0.2f, 0.72f, 1f) : new Color(1f, 1f, 1f, 0.18f);
            }
            TextMeshProUGUI lbl = pill.GetComponentInChildren<TextMeshProUGUI>(true);
            if (lbl != null)
            {
                lbl.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
                lbl.color = selected ? Color.white : new Color(1f, 1f, 1f, 0.82f);
            }
        }

        /// <summary>
        /// Needs a local id and a sync service, otherwise it shows a prompt and leaves the card
        /// closed. It sets the self flag and the id directly, without going through RenderProfile,
        /// so PB refreshes and editor handlers work even before any profile has arrived.
        /// </summary>
        private void OpenMyProfile()
        {
            string steamId = "";
            try { steamId = SteamIdentity.GetSteamId64(); } catch { }
            if (string.IsNullOrEmpty(steamId))
            {
                PeakCsrPrompt.Info(CsrLoc.T("profile.window.title"), CsrLoc.T("profile.no_steam"));
                return;
            }
            LadderSyncService sync = LadderSyncService.Instance;
            if (sync == null)
            {
                PeakCsrPrompt.Info(CsrLoc.T("profile.window.title"), CsrLoc.T("profile.steam_only"));
                return;
            }
            if (_profileRoot == null)
            {
                BuildProfileUi();
            }
            if (_profileRoot == null)
            {
                return;
            }

            _profileRoot.gameObject.SetActive(true);
            _profileRoot.SetAsLastSibling();
            _profileOpen = true;
            _profileIsSelf = true;
            _profileSteamId = steamId;
            _showAverages = false;
            NativeUiFactory.EnsureCanvasAlive();
            NativeUiFactory.EnsureTopMost();
            SetTab(Tab.Overview);

            // With a cached profile the card renders at once, and the editors are forced on
            // whatever RenderProfile's own self check decided. Without a cache, the editors stay
            // hidden and a loading state shows until the RequestMyProfile callback reveals them.
            CloudProfile cached = sync.CachedProfile(steamId);
            if (cached != null)
            {
                RenderProfile(steamId, cached);
                ShowSelfEditors(true);
            }
            else
            {
                ShowSelfEditors(false);
                RenderSelfLoading();
            }
            RefreshBests();

            sync.RequestMyProfile(delegate(CloudProfile p)
            {
                if (p != null && _profileOpen && _profileSteamId == p.SteamId)
                {
                    RenderProfile(p.SteamId, p);
                    ShowSelfEditors(true);
                }
            });
            sync.SyncPendingPbs();
            sync.PullPbs(steamId);
        }

        /// <summary>
        /// Hides or shows the Prefs tab pill and every editor control. If the editors are hidden
        /// while Prefs is the active tab, the card drops back to Overview so no empty page stays
        /// up.
        /// </summary>
        private void ShowSelfEditors(bool enabled)
        {
            if (_tabPrefs != null)
            {
                _tabPrefs.gameObject.SetActive(enabled);
            }
            if (!enabled && _tab == Tab.Prefs)
            {
                SetTab(Tab.Overview);
            }
            UiKit.SetActive(_profileNickLabel, enabled);
            UiKit.SetActive(_profileNickInput, enabled);
            UiKit.SetActive(_profileNickSave, enabled);
            UiKit.SetActive(_profileNickHint, enabled);
            UiKit.SetActive(_profileBiomeLabel, enabled);
            UiKit.SetActive(_profileBiomeDropdown, enabled);
            UiKit.SetActive(_profileDislikedLabel, enabled);
            UiKit.SetActive(_profileDislikedDropdown, enabled);
            UiKit.SetActive(_profileCountryLabel, enabled);
            UiKit.SetActive(_profileCountryDropdown, enabled);
            if (enabled && _profileNickSave != null)
            {
                // Re-enabling the editors never re-enables save while a nickname push is still
                // running.
                _profileNickSave.interactable = !_profileNickBusy;
            }
        }

        /// <summary>
        /// Clears the overview labels and shows the loading text; the nickname input is cleared
        /// only when it is not focused.
        /// </summary>
        private void RenderSelfLoading()
        {
            if (_profileTitle != null)
            {
                _profileTitle.text = CsrLoc.T("profile.window.title");
            }
            if (_profileMeta != null)
            {
                _profileMeta.text = CsrLoc.T("cloud.loading");
            }
            if (_profileBody != null)
            {
                _profileBody.text = "";
            }
            if (_profileModes != null)
            {
                _profileModes.text = "";
            }
            if (_profileFav != null)
            {
                _profileFav.text = "";
            }
            if (_profileNickInput != null && !_profileNickInput.isFocused)
            {
                _profileNickInput.text = "";
            }
        }

        private void OnSaveNicknameClicked()
        {
            if (!_profileIsSelf || _profileNickBusy)
            {
                return;
            }
            string steamId = "";
            try { steamId = SteamIdentity.GetSteamId64(); } catch { }
            if (string.IsNullOrEmpty(steamId))
            {
                PeakCsrPrompt.Info(CsrLoc.T("profile.window.title"), CsrLoc.T("profile.no_steam"));
                return;
            }
            LadderSyncService sync = LadderSyncService.Instance;
            if (sync == null || !sync.IsCloudConfigured())
            {
                PeakCsrPrompt.Info(CsrLoc.T("profile.window.title"), CsrLoc.T("profile.nick.offline"));
                return;
            }

            string raw = _profileNickInput != null ? _profileNickInput.text : "";
            string nick = NicknamePolicy.Sanitize(raw);
            // Empty input is allowed through as an empty nickname. Only non-empty input that
            // sanitizes to nothing is rejected.
            if (!string.IsNullOrEmpty(raw) && string.IsNullOrEmpty(nick))
            {
                PeakCsrPrompt.Info(CsrLoc.T("profile.nick.label"), CsrLoc.T("profile.nick.failed", "invalid"));
                return;
            }

            _profileNickBusy = true;
            if (_profileNickSave != null)
            {
                _profileNickSave.interactable = false;
            }

            // The push carries all current preferences along with the nickname. Without a
            // MatchCoordinator it sends -1 maps, ascent -999 (below the -900 unset threshold),
            // format -1 and an empty country.
            MatchCoordinator me = MatchCoordinator.Instance;
            int favMap = me != null ? me.Profile.FavoriteMap : -1;
            int disMap = me != null ? me.Profile.DislikedMap : -1;
            int favAscent = me != null ? me.Profile.FavoriteAscent : -999;
            int favFormat = me != null ? me.Profile.FavoriteFormat : -1;
            string country = me != null ? me.Profile.Country : "";
            sync.PushProfile(favMap, disMap, favAscent, favFormat, country, nick, false, delegate(bool ok, string err)
            {
                // The busy flag and button are restored before the result is shown, on success and
                // on failure alike. On success the menu window is refreshed as well.
                _profileNickBusy = false;
                if (_profileNickSave != null)
                {
                    _profileNickSave.interactable = true;
                }
                if (ok)
                {
                    PeakCsrPrompt.Info(CsrLoc.T("profile.nick.label"), CsrLoc.T("profile.nick.saved"));
                    PcsrMenuWindow menu = PcsrMenuWindow.Instance;
                    if (menu != null)
                    {
                        menu.RefreshAll();
                    }
                    return;
                }
                PeakCsrPrompt.Info(CsrLoc.T("profile.nick.label"), CsrLoc.T("profile.nick.failed", DescribeProfileError(err)));
            });
        }

        /// <summary>
        /// Maps two known server messages to short localized text and passes any other message
        /// through; null or empty gives "unknown". The text after the cooldown prefix is inserted
        /// verbatim, so "Nickname cooldown:5" becomes "cooldown, retry in 5h".
        /// </summary>
        private static string DescribeProfileError(string err)
        {
            if (string.IsNullOrEmpty(err))
            {
                return "unknown";
            }
            if (err.StartsWith("Nickname cooldown:", StringComparison.Ordinal))
            {
                string hours = err.Substring("Nickname cooldown:".Length);
                if (CsrLoc.Current != CsrLanguage.ZhCn)
                {
                    return "cooldown, retry in " + hours + "h";
                }
                return "昵称 " + hours + " 小时后再试";
            }
            if (err == "Nickname already taken")
            {
                if (CsrLoc.Current != CsrLanguage.ZhCn)
                {
                    return "nickname already taken";
                }
                return "该昵称已被占用";
            }
            return err;
        }

        /// <summary>
        /// Closes any dropdown popups first, then hides the card. The cached PB snapshot is dropped
        /// only for another player's id. The open flag and id are reset, so late callbacks and PB
        /// events find no match and do nothing. Fetch states stay recorded.
        /// </summary>
        public void CloseProfileCard()
        {
            if (_profileBiomeDropdown != null)
            {
                _profileBiomeDropdown.Close();
            }
            if (_profileDislikedDropdown != null)
            {
                _profileDislikedDropdown.Close();
            }
            if (_profileCountryDropdown != null)
            {
                _profileCountryDropdown.Close();
            }
            bool wasOpen = _profileOpen;
            if (_profileRoot != null)
            {
                _profileRoot.gameObject.SetActive(false);
            }
            PersonalBestService svc = PersonalBestService.Instance;
            if (svc != null && !_profileIsSelf)
            {
                svc.ForgetRemote(_profileSteamId);
            }
            _profileOpen = false;
            _profileSteamId = "";
            PcsrSfxUi.Closed(wasOpen);
        }
    }
}
