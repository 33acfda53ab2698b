/*
 * Shows and animates a post-match rating report from a CsrPostMatchData snapshot, and corrects it
 * when an authoritative rating arrives. ShowPostMatchWindow builds a persistent host on first use,
 * and ShowPostMatch then fills the title, subtitle, rating detail, tier bar and split table.
 * Update drives the rating counter and bar every frame while the window is open, using unscaled
 * time. OnAuthoritativeElo, fed by EventBus, rewrites the open snapshot in place and restarts the
 * animation through ApplyAuthoritativeCorrection. Both the static accessors and the event path act
 * only on the single Instance, and only while it is open with data.
 */
using System;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>
    /// Only one live view is expected: Awake overwrites Instance, and the static entry points
    /// always go through it.
    /// </summary>
    public sealed class PostMatchReportView : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still refers to this object.
        /// </summary>
        public static PostMatchReportView Instance { get; private set; }

        /// <summary>
        /// Snapshot that ShowPostMatchWindow displays; when it is null, that method logs a warning
        /// and returns false without creating anything.
        /// </summary>
        public static CsrPostMatchData LastPostMatch { get; set; }

        public bool IsOpen { get { return _postOpen; } }

        private const float BoxPad = 24f;
        private const float EloAnimSeconds = 1.35f;

        private RectTransform _postRoot;
        private PeakWindowStyle.WindowParts _postWindow;
        private TextMeshProUGUI _postTitle;
        private TextMeshProUGUI _postSubtitle;
        private TextMeshProUGUI _postEloBig;
        private TextMeshProUGUI _postEloDetail;
        /// <summary>
        /// Fixed at eight rows, so FillSplitRows shows at most the first eight splits.
        /// </summary>
        private readonly TextMeshProUGUI[] _postSplitRows = new TextMeshProUGUI[8];
        private TextMeshProUGUI _postSplitsEmpty;
        private TextMeshProUGUI _postSplitHeader;
        private TextMeshProUGUI _postTierLabel;
        private bool _postOpen;

        /// <summary>
        /// The snapshot being shown; OnAuthoritativeElo mutates this same object, so the caller's
        /// copy is changed too.
        /// </summary>
        private CsrPostMatchData _postData;
        /// <summary>
        /// Counter animation state: the Time.unscaledTime when it started and the ratings it runs
        /// between.
        /// </summary>
        private float _eloAnimStart;
        private float _eloAnimFrom;
        private float _eloAnimTo;
        private Image _barBackImage;
        private RectTransform _barOldFillRt;
        private RectTransform _barNewFillRt;
        private Image _barNewFillImage;
        /// <summary>
        /// Bar animation state; the From values are always set to 0, so each run grows both fills
        /// from empty.
        /// </summary>
        private float _barAnimStart;
        private float _barFromOld;
        private float _barFromNew;
        private float _barToOld;
        private float _barToNew;
        /// <summary>
        /// True when the old and new ratings fall in tiers with different bounds; it adds the
        /// tier-changed suffix once the bar finishes.
        /// </summary>
        private bool _barCrossedTier;
        /// <summary>
        /// Pixel width of a fully filled bar, taken from the built layout; values of 1 or less make
        /// ApplyBarWidths use a fixed fallback width.
        /// </summary>
        private float _barTotalWidth = 1f;

        private void Awake()
        {
            Instance = this;
            // Paired with the unsubscribe in OnDestroy so a destroyed view is not called back.
            EventBus.OnAuthoritativeEloApplied += OnAuthoritativeElo;
        }

        private void OnDestroy()
        {
            EventBus.OnAuthoritativeEloApplied -= OnAuthoritativeElo;
            // Guard so a second view being destroyed does not clear the Instance of another live
            // view.
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>
        /// Handles the authoritative rating event; it is ignored unless the window is open with
        /// data, and ratings of zero or below are treated as absent.
        /// </summary>
        private void OnAuthoritativeElo(int authElo)
        {
            if (!_postOpen || _postData == null) return;
            if (authElo <= 0) return;
            // A repeat of an already applied value returns here, so duplicate events do not
            // restart the animation.
            if (_postData.CloudSettled && _postData.AuthNewElo == authElo) return;

            // A void match gets no rating rewrite; it only records the settlement and repaints the
            // tier label and bars.
            if (_postData.IsVoid)
            {
                _postData.CloudSettled = true;
                _postData.AuthNewElo = authElo;
                RepaintFromData();
                return;
            }

            // Drift means the authoritative value lies outside the local old..new range, e.g. old
            // 1000, local new 1020, authoritative 1030 is outside [1000,1020]. The value is
            // applied either way; drift only adds a warning and an extra detail line.
            int lo = Mathf.Min(_postData.OldElo, _postData.NewElo);
            int hi = Mathf.Max(_postData.OldElo, _postData.NewElo);
            bool drift = authElo < lo || authElo > hi;
            if (drift)
            {
                PcsrLog.LogWarning("[PeakCSR] 云端权威分 " + authElo + " 落在本局区间 " + _postData.OldElo + ".." + _postData.NewElo
                    + " 之外，判定为算分基点漂移，仍按云端权威分修正战报。");
            }

            // Saves the local estimate before NewElo is overwritten, so the drift line can still
            // show it (1020 and +20 in the example, against 1030).
            _postData.LocalEstimateNewElo = _postData.NewElo;
            _postData.CloudDrift = drift;
            _postData.CloudSettled = true;
            _postData.AuthNewElo = authElo;
            _postData.NewElo = authElo;
            // Recomputed from the authoritative value: 1030 - 1000 gives +30, which the big
            // counter then displays.
            _postData.TotalDelta = authElo - _postData.OldElo;
            // The tier name is replaced only when one was already set; a null NewTier stays null.
            if (_postData.NewTier != null) _postData.NewTier = TierCatalog.GetTierName(authElo);

            PcsrLog.LogInfo("[PeakCSR] 战报已按云端权威分校正: " + _postData.OldElo + " -> " + authElo
                + " (" + (_postData.TotalDelta >= 0 ? "+" : "") + _postData.TotalDelta + ")");
            ApplyAuthoritativeCorrection();
        }

        /// <summary>
        /// Static repaint entry; it does nothing if there is no instance, or it is closed, or it
        /// has no data.
        /// </summary>
        public static void RepaintFromData()
        {
            PostMatchReportView view = Instance;
            if (view == null) return;
            if (!view._postOpen || view._postData == null) return;
            view.ApplyAuthoritativeCorrection();
        }

        /// <summary>
        /// Redraws the rating parts from the current snapshot and restarts both animations; the
        /// split table is left as it is.
        /// </summary>
        private void ApplyAuthoritativeCorrection()
        {
            if (_postData == null) return;

            // The counter runs again from OldElo to the corrected NewElo rather than continuing
            // from the displayed value.
            _eloAnimFrom = _postData.OldElo;
            _eloAnimTo = _postData.NewElo;
            _eloAnimStart = Time.unscaledTime;

            if (_postTierLabel != null)
                _postTierLabel.text = PcsrColors.Wrap(TierCatalog.GetTierHexColorOnLight(_postData.NewElo), _postData.NewTier);

            // Void matches keep the void text written by ShowPostMatch.
            if (_postEloDetail != null && !_postData.IsVoid)
            {
                string baseSign = _postData.BaseDelta >= 0 ? "+" : "";
                string progSign = _postData.ProgressBonus >= 0 ? "+" : "";
                // The floor adjustment column shows a number only for the winner; a loss shows a
                // dash.
                string floorStr = _postData.IWon
                    ? (_postData.FloorAdjust >= 0 ? "+" : "") + _postData.FloorAdjust
                    : "—";
                _postEloDetail.text = CsrLoc.T("post.elo.detail2",
                        _postData.OldElo,
                        _postData.NewElo,
                        baseSign + _postData.BaseDelta,
                        progSign + _postData.ProgressBonus,
                        floorStr,
                        Mathf.RoundToInt(_postData.MyProgress * 100f),
                        Mathf.RoundToInt(_postData.OppProgress * 100f))
                    + "   " + CsrLoc.T("post.elo.auth_suffix", (_postData.TotalDelta >= 0 ? "+" : "") + _postData.TotalDelta);
                // The drift line appears only when drift was flagged and the saved local estimate
                // differs from the applied value.
                if (_postData.CloudDrift && _postData.LocalEstimateNewElo != _postData.NewElo)
                {
                    int localDelta = _postData.LocalEstimateNewElo - _postData.OldElo;
                    _postEloDetail.text += "\n" + CsrLoc.T("post.elo.drift",
                        (localDelta >= 0 ? "+" : "") + localDelta,
                        _postData.LocalEstimateNewElo,
                        _postData.NewElo);
                }
            }

            SetupEloBars(_postData);
        }

        private void Update()
        {
            // Time.unscaledTime is used, so the animation still advances when Time.timeScale is 0.
            if (_postOpen) TickPostMatchAnimation();
        }

        /// <summary>
        /// Returns whether the window ended up open; it is false when there is no snapshot, no
        /// host, or the UI could not be built.
        /// </summary>
        public static bool ShowPostMatchWindow()
        {
            if (LastPostMatch == null)
            {
                PcsrLog.LogWarning("[PeakCSR] 战报快照为空，跳过展示。");
                return false;
            }

            // AddComponent runs Awake at once on the new active object, which sets Instance before
            // the next check.
            if (Instance == null)
            {
                GameObject host = new GameObject("PeakCSR_PostMatchReport");
                // DontDestroyOnLoad keeps the host and its Instance across scene changes, such as
                // returning to the menu.
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent<PostMatchReportView>();
            }

            if (Instance == null)
            {
                PcsrLog.LogWarning("[PeakCSR] 战报宿主创建失败。");
                return false;
            }

            Instance.ShowPostMatch(LastPostMatch);
            // ShowPostMatch returns early without opening when no canvas exists, so this reports
            // that case as false.
            return Instance._postOpen;
        }

        public void ShowPostMatch(CsrPostMatchData data)
        {
            if (data == null) return;
            // A different snapshot object starts unsettled, so a settlement left on it does not
            // carry over; reopening the same object keeps its settlement.
            if (!ReferenceEquals(data, _postData))
            {
                data.CloudSettled = false;
                data.AuthNewElo = 0;
            }
            _postData = data;

            // The UI is built lazily; a second null check covers a missing canvas, in which case
            // nothing is shown.
            if (_postRoot == null) BuildPostMatchUi();
            if (_postRoot == null) return;

            // The previous open state is passed to the sound helper so it can tell a first open
            // from a re-show.
            bool wasOpen = _postOpen;
            _postRoot.gameObject.SetActive(true);
            // Moves the report to the end of its canvas siblings so it draws over them.
            _postRoot.SetAsLastSibling();
            _postOpen = true;
            PcsrSfxUi.Opened(wasOpen);

            NativeUiFactory.EnsureCanvasAlive();
            NativeUiFactory.EnsureTopMost();

            if (_postTitle != null)
            {
                if (data.IsVoid)
                {
                    _postTitle.text = CsrLoc.T("post.title.void");
                    _postTitle.color = PeakWindowStyle.TextMuted;
                }
                else
                {
                    _postTitle.text = data.IWon ? CsrLoc.T("post.title.win") : CsrLoc.T("post.title.loss");
                    _postTitle.color = data.IWon ? PeakWindowStyle.Positive : PeakWindowStyle.Danger;
                }
            }

            if (_postSubtitle != null)
            {
                // The subtitle lists invite code, ascent short name, level, biome and seed, and
                // adds the opponent only when a name is present.
                string sub = CsrLoc.T("post.subtitle", data.InviteCode, MatchNaming.GetAscentShortName(data.Ascent), data.LevelIndex, data.BiomeLabel, data.Seed);
                if (!string.IsNullOrEmpty(data.OpponentName))
                    sub += "   ·   " + CsrLoc.T("report.opponent", data.OpponentName);
                _postSubtitle.text = sub;
            }

            // The counter starts from OldElo on every show.
            _eloAnimFrom = data.OldElo;
            _eloAnimTo = data.NewElo;
            _eloAnimStart = Time.unscaledTime;

            if (_postTierLabel != null)
            {
                _postTierLabel.text = PcsrColors.Wrap(TierCatalog.GetTierHexColorOnLight(data.NewElo), data.NewTier);
            }

            // Three detail variants: void progress only, a settled breakdown with the
            // authoritative suffix, or the local breakdown that may be pending.
            if (_postEloDetail != null)
            {
                if (data.IsVoid)
                {
                    _postEloDetail.text = CsrLoc.T("post.elo.void_detail",
                            data.OldElo,
                            Mathf.RoundToInt(data.MyProgress * 100f),
                            Mathf.RoundToInt(data.OppProgress * 100f));
                }
                else if (data.CloudSettled && data.AuthNewElo > 0)
                {
                    string baseSign = data.BaseDelta >= 0 ? "+" : "";
                    string progSign = data.ProgressBonus >= 0 ? "+" : "";
                    string floorStr = data.IWon
                        ? (data.FloorAdjust >= 0 ? "+" : "") + data.FloorAdjust
                        : "—";
                    _postEloDetail.text = CsrLoc.T("post.elo.detail2",
                            data.OldElo,
                            data.NewElo,
                            baseSign + data.BaseDelta,
                            progSign + data.ProgressBonus,
                            floorStr,
                            Mathf.RoundToInt(data.MyProgress * 100f),
                            Mathf.RoundToInt(data.OppProgress * 100f))
                        + "   " + CsrLoc.T("post.elo.auth_suffix", (data.TotalDelta >= 0 ? "+" : "") + data.TotalDelta);
                    if (data.CloudDrift && data.LocalEstimateNewElo != data.NewElo)
                    {
                        int localDelta = data.LocalEstimateNewElo - data.OldElo;
                        _postEloDetail.text += "\n" + CsrLoc.T("post.elo.drift",
                            (localDelta >= 0 ? "+" : "") + localDelta,
                            data.LocalEstimateNewElo,
                            data.NewElo);
                    }
                }
                else
                {
                    string baseSign = data.BaseDelta >= 0 ? "+" : "";
                    string progSign = data.ProgressBonus >= 0 ? "+" : "";
                    string floorStr = data.IWon
                        ? (data.FloorAdjust >= 0 ? "+" : "") + data.FloorAdjust
                        : "—";
                    string est = CsrLoc.T("post.elo.detail2",
                            data.OldElo,
                            data.NewElo,
                            baseSign + data.BaseDelta,
                            progSign + data.ProgressBonus,
                            floorStr,
                            Mathf.RoundToInt(data.MyProgress * 100f),
                            Mathf.RoundToInt(data.OppProgress * 100f));
                    // The pending line, with the local delta and new rating, is added only for
                    // rated matches.
                    if (data.IsRatedMatch)
                    {
                        est += "\n" + CsrLoc.T("post.elo.pending", (data.TotalDelta >= 0 ? "+" : "") + data.TotalDelta, data.NewElo);
                    }
                    _postEloDetail.text = est;
                }
            }

            SetupEloBars(data);
            // Bars and split table are filled last, after all text, from the same snapshot.
            FillSplitRows(data);
        }

        /// <summary>
        /// Prepares the tier progress bar: the old fill goes to the old rating's progress within
        /// its tier and the new fill to the new rating's, both starting from zero.
        /// </summary>
        private void SetupEloBars(CsrPostMatchData data)
        {
            if (_barOldFillRt == null || _barNewFillRt == null) return;

            int oldMin, oldMax;
            float oldProg = TierCatalog.GetTierProgress01(data.OldElo, out oldMin, out oldMax);

            int newMin, newMax;
            float newProg = TierCatalog.GetTierProgress01(data.NewElo, out newMin, out newMax);

            // A tier change is detected by comparing tier bounds, not names.
            _barCrossedTier = (oldMin != newMin || oldMax != newMax);

            _barFromOld = 0f;
            _barFromNew = 0f;
            _barToOld = oldProg;
            _barToNew = newProg;

            // The new fill has one colour for void, one for a zero or positive total delta and one
            // for a negative total.
            if (_barNewFillImage != null)
            {
                if (data.IsVoid)
                    _barNewFillImage.color = new Color(0.35f, 0.38f, 0.44f, 1f);
                else if (data.TotalDelta >= 0)
                    _barNewFillImage.color = new Color(0.11f, 0.51f, 0.29f, 1f);
                else
                    _barNewFillImage.color = new Color(0.78f, 0.20f, 0.18f, 1f);
            }

            if (_barBackImage != null)
            {
                _barBackImage.color = new Color(0.82f, 0.85f, 0.83f, 1f);
            }

            // The bar timer restarts here; TickPostMatchAnimation measures bar progress from the
            // counter start, so only the counter restart affects the bar's timing.
            _barAnimStart = Time.unscaledTime;
            // Applying 0 collapses both fills at once, so no width from the previous run shows
            // before the first frame.
            ApplyBarWidths(0f);
        }

        /// <summary>
        /// Takes an eased 0..1 value and sets each fill width to its interpolated progress times
        /// the full bar width.
        /// </summary>
        private void ApplyBarWidths(float eased)
        {
            if (_barOldFillRt == null || _barNewFillRt == null) return;

            float total = _barTotalWidth > 1f ? _barTotalWidth : 984f;
            float oldW = Mathf.Lerp(_barFromOld, _barToOld, eased) * total;
            float newW = Mathf.Lerp(_barFromNew, _barToNew, eased) * total;
            SetBarWidth(_barOldFillRt, oldW);
            SetBarWidth(_barNewFillRt, newW);
        }

        private static void SetBarWidth(RectTransform rt, float width)
        {
            Vector2 sz = rt.sizeDelta;
            // Negative widths are clamped to zero.
            sz.x = Mathf.Max(0f, width);
            rt.sizeDelta = sz;
        }

        /// <summary>
        /// Runs one frame of the report animation: the rating counter over EloAnimSeconds, and the
        /// bar over a slightly longer time.
        /// </summary>
        private void TickPostMatchAnimation()
        {
            if (_postData == null) return;

            float elapsed = Time.unscaledTime - _eloAnimStart;

            float t = Mathf.Clamp01(elapsed / EloAnimSeconds);
            // Cubic ease-out: at t=0.5, eased = 1 - 0.5^3 = 0.875, so the counter from 1000 to
            // 1030 shows round(1026.25) = 1026.
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            int displayElo = Mathf.RoundToInt(Mathf.Lerp(
                _eloAnimFrom,
                _eloAnimTo,
                eased));

            if (_postEloBig != null)
            {
                if (_postData.IsVoid)
                {
                    // A void match always shows a zero change next to the counter.
                    _postEloBig.text = PcsrColors.Wrap("2A3441", displayElo.ToString()) + "  " + PcsrColors.Wrap("5A6270", "±0");
                }
                else
                {
                    // The delta shown is the final TotalDelta, not animated; only the rating
                    // number counts up.
                    string sign = _postData.TotalDelta >= 0 ? "+" : "";
                    string deltaHex = _postData.TotalDelta >= 0 ? "1E7E45" : "C62828";
                    _postEloBig.text = PcsrColors.Wrap("2A3441", displayElo.ToString())
                        + "  "
                        + PcsrColors.Wrap(deltaHex, sign + _postData.TotalDelta);
                }
            }

            // 1.35 × 1.15 = 1.5525 seconds, so the bar finishes after the counter.
            const float barDuration = EloAnimSeconds * 1.15f;
            float barT = Mathf.Clamp01(elapsed / barDuration);
            float barEased = 1f - Mathf.Pow(1f - barT, 3f);
            ApplyBarWidths(barEased);

            // Once the bar is complete the tier label is rewritten every frame, with the
            // tier-changed suffix only when a tier boundary was crossed.
            if (barT >= 1f && _postTierLabel != null)
            {
                string tierExtra = _barCrossedTier ? CsrLoc.T("post.tier.changed") : "";
                _postTierLabel.text = PcsrColors.Wrap(TierCatalog.GetTierHexColorOnLight(_postData.NewElo), _postData.NewTier) + tierExtra;
            }
        }

        /// <summary>
        /// Builds the full-screen root, backdrop, window, rating box, bar, split table and three
        /// footer buttons under the shared canvas, then hides the root.
        /// </summary>
        private void BuildPostMatchUi()
        {
            Canvas canvas = NativeUiFactory.GetCanvas();
            if (canvas == null) return;

            GameObject rootObj = new GameObject("PcsrPostRoot", typeof(RectTransform));
            rootObj.transform.SetParent(canvas.transform, false);
            _postRoot = (RectTransform)rootObj.transform;
            _postRoot.anchorMin = Vector2.zero;
            _postRoot.anchorMax = Vector2.one;
            _postRoot.offsetMin = Vector2.zero;
            _postRoot.offsetMax = Vector2.zero;

            PeakWindowStyle.CreateBackdrop(_postRoot, "PostBackdrop");

            // The window is 1240 by 940 with a 78-high title bar; the layout constants below
            // assume these sizes.
            _postWindow = PeakWindowStyle.CreateWindow(_postRoot, "PcsrPost", 1240f, 940f, 78f, CsrLoc.T("app.brand"), "");

            if (_postWindow.Title != null)
            {
                RectTransform titleRt = _postWindow.Title.transform as RectTransform;
                if (titleRt != null) NativeUiFactory.Place(titleRt, 30f, 0f, 1070f, 78f);
                _postWindow.Title.textWrappingMode = TextWrappingModes.NoWrap;
                _postWindow.Title.overflowMode = TextOverflowModes.Overflow;
                _postWindow.Title.alignment = TextAlignmentOptions.Left;
            }

            RectTransform bodyPost = _postWindow.Body;
            // Inner width is 1240 - 52 = 1188, leaving a 26 margin on each side.
            const float innerW = 1240f - 2f * 26f;
            const float headerBlockH = 58f;
            const float eloBoxH = 210f;
            const float gap = 8f;
            // 26 + 58 + 8 + 210 + 8 = 310, placing the splits box one gap below the rating box.
            const float splitsBoxY = 26f + headerBlockH + gap + eloBoxH + gap;
            const float splitsBoxH = 404f;
            const float footerY = 786f;
            const float navBtnW = 240f;
            const float navBtnH = 46f;
            const float navBtnGap = 20f;
            const float navTotalW = navBtnW * 3f + navBtnGap * 2f;
            // Three 240-wide buttons with two 20 gaps take 760, so they start at (1240 - 760) / 2
            // = 240 and are centred.
            float navStartX = (1240f - navTotalW) / 2f;

            _postSubtitle = UiKit.CreateText(bodyPost, "PostSub", "", 17f,
                PeakWindowStyle.TextMuted, 26f, 10f, innerW, BoxPad);
            _postSubtitle.alignment = TextAlignmentOptions.Left;
            _postTitle = UiKit.CreateText(bodyPost, "PostTitle", "", 30f,
                PeakWindowStyle.Positive, 26f, 38f, innerW, 40f);

            RectTransform eloBox = PeakWindowStyle.CreateBox(bodyPost, "PostEloBox", CsrLoc.T("post.box.elo"), 26f, 26f + headerBlockH + gap, innerW, eloBoxH);
            LocalizedTextBinder.BindBoxHeading(eloBox, "post.box.elo");

            // 1188 - 48 = 1140 of usable text width inside each box.
            const float eloTextW = innerW - BoxPad * 2f;

            _postEloBig = UiKit.CreateText(eloBox, "PostEloBig", "", 34f,
                PeakWindowStyle.TextPrimary, BoxPad, 50f, 380f, 46f);
            _postTierLabel = UiKit.CreateText(eloBox, "PostTier", "", BoxPad,
                PeakWindowStyle.Heading, 420f, 54f, eloTextW - 396f, 40f);

            const float barW = eloTextW;
            const float barX = BoxPad;
            const float barY = 104f;
            const float barH = 16f;

            Image barBack = PeakWindowStyle.CreateSurface(eloBox, "EloBarBack", new Color(0.82f, 0.85f, 0.83f, 1f), 8);
            _barBackImage = barBack;
            RectTransform barBackRt = barBack.transform as RectTransform;
            NativeUiFactory.Place(barBackRt, barX, barY, barW, barH);
            // The full bar width is stored for ApplyBarWidths; it is 1140 here.
            _barTotalWidth = Mathf.Max(1f, barW);

            Image barOld = PeakWindowStyle.CreateSurface(eloBox, "EloBarOld", new Color(0.62f, 0.66f, 0.65f, 1f), 8);
            _barOldFillRt = barOld.transform as RectTransform;
            // Both fills start at zero width, inset one pixel top and bottom inside the back, and
            // are drawn over it in creation order.
            NativeUiFactory.Place(_barOldFillRt, barX, barY + 1f, 0f, barH - 2f);

            Image barNew = PeakWindowStyle.CreateSurface(eloBox, "EloBarNew", new Color(0.11f, 0.51f, 0.29f, 0.85f), 8);
            _barNewFillImage = barNew;
            _barNewFillRt = barNew.transform as RectTransform;
            NativeUiFactory.Place(_barNewFillRt, barX, barY + 1f, 0f, barH - 2f);

            UiKit.CreateText(eloBox, "EloFloor", "", 13f,
                PeakWindowStyle.TextMuted, BoxPad, 124f, 120f, 18f);

            _postEloDetail = UiKit.CreateText(eloBox, "PostEloDetail", "", 17f,
                PeakWindowStyle.TextPrimary, BoxPad, 140f, eloTextW, 26f);

            RectTransform spBox = PeakWindowStyle.CreateBox(bodyPost, "PostSplitsBox", CsrLoc.T("post.box.splits"), 26f, splitsBoxY, innerW, splitsBoxH);
            LocalizedTextBinder.BindBoxHeading(spBox, "post.box.splits");

            const float splitsTextW = innerW - BoxPad * 2f;

            _postSplitHeader = UiKit.CreateText(spBox, "SplitHeader", BuildSplitHeader(), 17f,
                PeakWindowStyle.Heading, BoxPad, 50f, splitsTextW, 26f);
            PeakWindowStyle.CreateSeparator(spBox, "SplitSep", BoxPad, 78f, splitsTextW);

            // Rows are 34 high starting at 86, so the eighth row spans 324 to 358 inside the
            // 404-high box.
            for (int i = 0; i < _postSplitRows.Length; i++)
            {
                _postSplitRows[i] = UiKit.CreateText(spBox, "SplitRow" + i, "", 18f,
                    PeakWindowStyle.TextPrimary, BoxPad, 86f + i * 34f, splitsTextW, 34f);
                _postSplitRows[i].textWrappingMode = TextWrappingModes.NoWrap;
            }
            // The empty-state text sits at the first row's position; FillSplitRows shows either it
            // or the rows.
            _postSplitsEmpty = UiKit.CreateText(spBox, "SplitEmpty", CsrLoc.T("post.splits.empty"), 18f,
                PeakWindowStyle.TextMuted, BoxPad, 86f, splitsTextW, 34f);
            LocalizedTextBinder.Bind(_postSplitsEmpty, "post.splits.empty");

            Button close = PeakWindowStyle.CreatePill(bodyPost, "PostClose", CsrLoc.T("post.btn.close"), navStartX, footerY, navBtnW, navBtnH, 18f);
            close.onClick.AddListener(ClosePostMatch);

            Button menu = PeakWindowStyle.CreatePill(bodyPost, "PostMenu", CsrLoc.T("post.btn.menu"), navStartX + navBtnW + navBtnGap, footerY, navBtnW, navBtnH, 18f);
            menu.onClick.AddListener(OnPostMenuClicked);

            Button rematch = PeakWindowStyle.CreatePill(bodyPost, "PostRematch", CsrLoc.T("post.btn.rematch"), navStartX + (navBtnW + navBtnGap) * 2f, footerY, navBtnW, navBtnH, 18f);
            rematch.onClick.AddListener(OnPostRematchClicked);

            LocalizedTextBinder.BindPill(close, "post.btn.close");
            LocalizedTextBinder.BindPill(menu, "post.btn.menu");
            LocalizedTextBinder.BindPill(rematch, "post.btn.rematch");

            // The root stays hidden until ShowPostMatch activates it.
            _postRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Header cells use the same position tags as the rows, so titles and values line up in
        /// columns.
        /// </summary>
        private static string BuildSplitHeader()
        {
            return ColSeg + CsrLoc.T("post.splits.col_seg")
                + ColMySeg + CsrLoc.T("post.splits.col_my_seg")
                + ColOppSeg + CsrLoc.T("post.splits.col_opp_seg")
                + ColSegDelta + CsrLoc.T("post.splits.col_seg_delta")
                + ColMyCum + CsrLoc.T("post.splits.col_my_cum")
                + ColOppCum + CsrLoc.T("post.splits.col_opp_cum")
                + ColCumDelta + CsrLoc.T("post.splits.col_cum_delta");
        }

        /// <summary>
        /// TextMeshPro pos tags place each column at a percentage of the text width.
        /// </summary>
        private const string ColSeg = "<pos=0%>";
        private const string ColMySeg = "<pos=16%>";
        private const string ColOppSeg = "<pos=30%>";
        private const string ColSegDelta = "<pos=44%>";
        private const string ColMyCum = "<pos=57%>";
        private const string ColOppCum = "<pos=71%>";
        private const string ColCumDelta = "<pos=86%>";

        /// <summary>
        /// Fills the split table from data.Splits, hiding unused rows and showing the empty text
        /// when there are no splits.
        /// </summary>
        private void FillSplitRows(CsrPostMatchData data)
        {
            // The column titles are looked up again on every show rather than kept from build
            // time.
            if (_postSplitHeader != null) _postSplitHeader.text = BuildSplitHeader();

            if (data.Splits == null || data.Splits.Count == 0)
            {
                if (_postSplitsEmpty != null) _postSplitsEmpty.gameObject.SetActive(true);
                for (int i = 0; i < _postSplitRows.Length; i++)
                {
                    if (_postSplitRows[i] != null) _postSplitRows[i].gameObject.SetActive(false);
                }
                return;
            }

            if (_postSplitsEmpty != null) _postSplitsEmpty.gameObject.SetActive(false);

            for (int i = 0; i < _postSplitRows.Length; i++)
            {
                if (_postSplitRows[i] == null) continue;
                // Rows past the split count are hidden, so rows from an earlier longer report do
                // not remain.
                if (i >= data.Splits.Count)
                {
                    _postSplitRows[i].gameObject.SetActive(false);
                    continue;
                }

                CsrSplitRow row = data.Splits[i];
                string mySeg = FormatSegmentCell(row.MySegMs, row.MyEstimated, row.MyReached, row.MyFraction);
                string myCum = FormatCumCell(row.MyMs, row.MyEstimated, row.MyReached);
                string oppSeg = FormatSegmentCell(row.OppSegMs, row.OppEstimated, row.OppReached, row.OppFraction);
                string oppCum = FormatCumCell(row.OppMs, row.OppEstimated, row.OppReached);

                string segText, segHex;
                // Segment and cumulative deltas are computed separately from the raw milliseconds.
                BuildDelta(row.MySegMs, row.OppSegMs, out segText, out segHex);
                string cumText, cumHex;
                BuildDelta(row.MyMs, row.OppMs, out cumText, out cumHex);

                _postSplitRows[i].gameObject.SetActive(true);
                _postSplitRows[i].text = (ColSeg + (i + 1) + " " + row.Label)
                    + ColMySeg + mySeg
                    + ColOppSeg + oppSeg
                    + ColSegDelta + PcsrColors.WrapNum(segHex, segText)
                    + ColMyCum + myCum
                    + ColOppCum + oppCum
                    + ColCumDelta + PcsrColors.WrapNum(cumHex, cumText);
            }
        }

        /// <summary>
        /// Formats my time minus theirs; if either is zero or below, it returns a dash with the
        /// neutral hex.
        /// </summary>
        private static void BuildDelta(long mine, long theirs, out string text, out string hex)
        {
            text = "-";
            hex = "5A6270";
            if (mine <= 0 || theirs <= 0) return;

            long d = mine - theirs;
            // Faster than the opponent, e.g. 61000 against 63500 ms gives d = -2500, shown with a
            // minus sign and the gain hex.
            if (d < 0)
            {
                text = "-" + CsrFormat.FormatClockMs(Math.Abs(d));
                hex = "1E7E45";
                return;
            }
            if (d > 0)
            {
                text = "+" + CsrFormat.FormatClockMs(d);
                hex = "C62828";
                return;
            }
            // Equal times show an explicit zero with the neutral hex.
            text = "±0.000";
            hex = "5A6270";
        }

        /// <summary>
        /// A positive time is shown, with a tilde when estimated; otherwise a dash if the point was
        /// not reached, or the missing text if it was reached without a time.
        /// </summary>
        private static string FormatCumCell(long ms, bool estimated, bool reached)
        {
            if (ms > 0) return (estimated ? "~" : "") + CsrFormat.FormatClockMs(ms);
            if (!reached) return "-";
            return CsrLoc.T("post.splits.missing");
        }

        /// <summary>
        /// Like FormatCumCell, except that an unreached segment shows how far the climber got as a
        /// percentage.
        /// </summary>
        private static string FormatSegmentCell(long ms, bool estimated, bool reached, float fraction)
        {
            if (ms > 0) return (estimated ? "~" : "") + CsrFormat.FormatClockMs(ms);
            if (reached) return CsrLoc.T("post.splits.missing");

            // The fraction is clamped to 0..0.99, so an unreached segment never reads 100; 0.996
            // shows 99 and 0.004 rounds to 0, which is shown as unreached.
            float f = fraction;
            if (f < 0f) f = 0f;
            if (f > 0.99f) f = 0.99f;
            int pct = Mathf.RoundToInt(f * 100f);
            if (pct <= 0) return CsrLoc.T("post.splits.unreached");
            return CsrLoc.T("post.splits.stopped", pct);
        }

        /// <summary>
        /// Closes the report first, then asks teardown to return to the menu with true; the menu
        /// button passes false.
        /// </summary>
        private void OnPostRematchClicked()
        {
            ClosePostMatch();
            MatchTeardownService.EnsureInitialized();
            MatchTeardownService.ReturnToMainMenu(true);
        }

        private void OnPostMenuClicked()
        {
            ClosePostMatch();
            MatchTeardownService.EnsureInitialized();
            MatchTeardownService.ReturnToMainMenu(false);
        }

        /// <summary>
        /// Hides the root and clears the open flag, which stops Update's animation and makes later
        /// authoritative events be ignored; the previous state goes to the sound helper.
        /// </summary>
        public void ClosePostMatch()
        {
            bool wasOpen = _postOpen;
            if (_postRoot != null) _postRoot.gameObject.SetActive(false);
            _postOpen = false;
            PcsrSfxUi.Closed(wasOpen);
        }
    }
}
