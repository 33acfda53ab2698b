/*
 * Shows a queue card on a shared native UI canvas while the practice coordinator is in one of four
 * queue phases, and hides it in every other phase. Update throttles two jobs on unscaled time:
 * every 0.4 s it moves the card below the named timer panel, and every 0.1 s it copies the
 * coordinator's ruleset, status, elapsed time and note into the labels. Build creates the widgets
 * once. If the shared canvas is torn down, ResetRefs clears every reference so the next Update
 * builds the card again. While a match is found or switching, the accent, clock, status and dot
 * turn gold.
 */
using System;
using RankedPeak.Ui.Native;
using PeakCSR;
using PeakCSR.Practice;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR;

/// <summary>
/// Native practice HUD: a rounded dark card with a soft accent edge, a glowing
/// status dot, and a clock. Deliberately minimal — surfaces the phase, queue
/// elapsed time, and a phase-matched status line.
/// </summary>
public sealed class PracticeHud : MonoBehaviour
{
    /// <summary>
    /// Card size in pixels. The fill is inset 1 px on each side, so it is 338x110, and most labels
    /// are CardWidth - 60 = 280 px wide.
    /// </summary>
    private const float CardWidth = 340f;
    private const float CardHeight = 112f;
    /// <summary>
    /// Seconds between content refreshes, so labels and the dot pulse change in steps of about a
    /// tenth of a second.
    /// </summary>
    private const float RefreshInterval = 0.1f;

    /// <summary>Layout is re-measured less often than content.</summary>
    private const float LayoutInterval = 0.4f;
    /// <summary>Distance from the top-left corner of the screen to the timer
    /// panel's edge (pixels), and the gap we keep below it.</summary>
    private const float BaseLeft = 10f;
    private const float BaseTop = 10f;
    private const float GapBelowTimer = 8f;
    /// <summary>Name of RankedPeak's timer panel object.</summary>
    private const string TimerPanelName = "RankedPeak_TimerPanel";
    /// <summary>Used until the timer panel is alive.</summary>
    private const float FallbackTimerHeight = 120f;

    /// <summary>
    /// The background alpha of 0.88 lets the scene show faintly through the card.
    /// </summary>
    private static readonly Color CardBg = new Color(0.05f, 0.06f, 0.08f, 0.88f);
    private static readonly Color CardEdge = new Color(1f, 1f, 1f, 0.07f);
    private static readonly Color Accent = new Color(0.45f, 0.72f, 1f);
    private static readonly Color Gold = new Color(1f, 0.82f, 0.25f);
    private static readonly Color TextPrimary = new Color(0.95f, 0.96f, 0.98f);
    private static readonly Color TextMuted = new Color(0.62f, 0.66f, 0.72f);

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at this component.
    /// </summary>
    private static PracticeHud _instance;

    private RectTransform _panel;
    private Image _accentBar;
    private Image _dot;
    private TMP_Text _titleLabel;
    private TMP_Text _rulesetLabel;
    private TMP_Text _statusLabel;
    private TMP_Text _clockCaption;
    private TMP_Text _clockLabel;
    private TMP_Text _captionLabel;
    /// <summary>
    /// Both timestamps start at 0, so the first Update after Build runs layout and content at once.
    /// They use unscaled time so a zero time scale does not freeze the card.
    /// </summary>
    private float _nextRefresh;
    private float _nextLayout;
    /// <summary>
    /// Starts at the fallback, giving a top of 10 + 120 + 8 = 138, which matches the starting
    /// position set in Build.
    /// </summary>
    private float _lastTimerHeight = FallbackTimerHeight;
    private bool _built;

    /// <summary>Keeps the found host's name across the brief Switching
    /// phase so the final status line still names the host.</summary>
    private string _lastFoundHost = "";

    /// <summary>Creates the singleton HUD root (survives scene changes).</summary>
    public static void Ensure()
    {
        // Repeated calls do nothing once a live instance exists.
        if (_instance != null)
        {
            return;
        }

        GameObject go = new("PeakCSR_PracticeHud");
        // Keeps this component across scene loads. The card itself lives on the shared canvas,
        // which may not survive, and Update handles that case.
        UnityEngine.Object.DontDestroyOnLoad(go);
        _instance = go.AddComponent<PracticeHud>();
    }

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this)
        {
            _instance = null;
        }
    }

    private void Update()
    {
        PracticeCoordinator pc = PracticeCoordinator.Instance;
        // Any other phase, or no coordinator, hides the card but keeps it built.
        if (pc == null || (pc.Phase != PracticePhase.Preparing &&
            pc.Phase != PracticePhase.Running && pc.Phase != PracticePhase.MatchFound &&
            pc.Phase != PracticePhase.Switching))
        {
            // Keep the panel alive but hidden: avoids rebuilding/leaking a canvas
            // every time practice is re-entered.
            if (_built && _panel != null)
            {
                _panel.gameObject.SetActive(false);
            }

            return;
        }

        NativeUiFactory.EnsureCanvasAlive();

        // The shared canvas can be torn down and rebuilt (scene reload, canvas
        // destroyed); when that happens our cached references are Unity-dead
        // (`_panel == null`) while the C# object still exists. Detect destroyed
        // references explicitly and rebuild.
        if (_built)
        {
            // A panel that still exists but has lost its parent is also treated as gone, so it is
            // rebuilt on a live canvas.
            if (_panel == null || _panel.parent == null)
            {
                ResetRefs();
            }
        }

        // Build fails only when there is no canvas, and it is retried on the next frame.
        if (!_built && !Build())
        {
            return;
        }

        if (_panel != null)
        {
            _panel.gameObject.SetActive(true);
        }

        float now = Time.unscaledTime;
        // Layout runs before the content throttle check, so position updates are not skipped on
        // frames that do not refresh content.
        if (now >= _nextLayout)
        {
            _nextLayout = now + LayoutInterval;
            ApplyFollowPosition();
        }

        if (now < _nextRefresh)
        {
            return;
        }

        _nextRefresh = now + RefreshInterval;
        UpdateContent(pc);
    }

    /// <summary>Drops every destroyed-Unity reference so the next Update()
    /// rebuilds the full HUD against the freshly rebuilt shared canvas.</summary>
    private void ResetRefs()
    {
        _built = false;
        _panel = null;
        _accentBar = null;
        _dot = null;
        _titleLabel = null;
        _rulesetLabel = null;
        _statusLabel = null;
        _clockCaption = null;
        _clockLabel = null;
        _captionLabel = null;
    }

    /// <summary>Anchor the panel below the timer panel, using the timer
    /// panel's height (or the last known one).</summary>
    private void ApplyFollowPosition()
    {
        if (_panel == null)
        {
            return;
        }

        // Zero stands for "not found". The check below then keeps the last known height instead of
        // collapsing the gap.
        float timerHeight = 0f;
        try
        {
            // Finds an active object by name, looked up only on the 0.4 s layout tick.
            GameObject go = GameObject.Find(TimerPanelName);
            if (go != null && go.activeInHierarchy)
            {
                RectTransform rect = go.transform as RectTransform;
                if (rect != null)
                {
                    timerHeight = rect.sizeDelta.y;
                }
            }
        }
        catch
        {
            // Couldn't resolve the panel — fall through with fallback height.
        }

        // Heights of 1 px or less are ignored, so a hidden or zero-height timer panel does not
        // pull the card up over it.
        if (timerHeight > 1f)
        {
            _lastTimerHeight = timerHeight;
        }

        // Example: a timer height of 90 gives top = 10 + 90 + 8 = 108, so the card sits at (10,
        // -108). With a top-left anchor, moving down is negative y.
        float top = BaseTop + _lastTimerHeight + GapBelowTimer;
        _panel.anchoredPosition = new Vector2(BaseLeft, -top);
    }

    private void UpdateContent(PracticeCoordinator pc)
    {
        // Gold highlight covers both post-match phases.
        bool highlight = pc.Phase == PracticePhase.MatchFound ||
                         pc.Phase == PracticePhase.Switching;

        // Remember the found host while Switching, so the final status line
        // still names it.
        if (pc.Phase == PracticePhase.MatchFound)
        {
            string host = pc.FoundHostName;
            // An empty host name never overwrites one already stored.
            if (!string.IsNullOrEmpty(host))
            {
                _lastFoundHost = host;
            }
        }
        else if (pc.Phase == PracticePhase.Running || pc.Phase == PracticePhase.Preparing)
        {
            // Cleared when queuing starts or resumes, so a new search cannot show an earlier
            // match's host.
            _lastFoundHost = "";
        }

        if (_rulesetLabel != null)
        {
            // A null display name becomes an empty argument.
            _rulesetLabel.text = CsrLoc.T("practice.hud.ruleset", pc.Ruleset.DisplayName ?? "");
        }

        if (_statusLabel != null)
        {
            _statusLabel.text = ResolvePhaseText(pc);
            _statusLabel.color = highlight ? Gold : TextMuted;
        }

        if (_clockCaption != null)
        {
            _clockCaption.text = CsrLoc.T("practice.hud.clock_caption");
            _clockCaption.color = TextMuted;
        }

        if (_clockLabel != null)
        {
            _clockLabel.text = CsrFormat.FormatElapsed(pc.QueueElapsedSeconds);
            _clockLabel.color = highlight ? Gold : TextPrimary;
        }

        if (_captionLabel != null)
        {
            _captionLabel.text = CsrLoc.T(highlight ? "practice.hud.matched_found" : "practice.hud.note");
            _captionLabel.color = TextMuted;
        }

        if (_accentBar != null)
        {
            _accentBar.color = highlight ? Gold : Accent;
        }

        if (_dot != null)
        {
            // Alpha swings between 0.45 and 1.0. Example: sin = 0 gives 0.45 and |sin| = 1 gives
            // 1.0, with one full swing about every 1.43 s (π / 2.2). In the highlight phases the
            // dot stays solid.
            float pulse = highlight
                ? 1f
                : 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 2.2f));
            Color dotColor = highlight ? Gold : Accent;
            dotColor.a = pulse;
            _dot.color = dotColor;
        }
    }

    private string ResolvePhaseText(PracticeCoordinator pc)
    {
        // A non-empty coordinator message always overrides the phase text.
        string status = pc.StatusMessage;
        if (!string.IsNullOrEmpty(status))
        {
            return status;
        }

        switch (pc.Phase)
        {
            case PracticePhase.Preparing:
                return CsrLoc.T("practice.hud.phase.preparing");
            case PracticePhase.MatchFound:
                // Falls back to a generic label when no host name is known.
                string name = _lastFoundHost.Length > 0
                    ? _lastFoundHost
                    : CsrLoc.T("practice.hud.phase.match_found");
                // The host name, or the generic match-found text when none is stored, is passed as
                // the argument of the found-host line.
                return CsrLoc.T("practice.hud.found_host", name);
            case PracticePhase.Switching:
                return CsrLoc.T("practice.hud.phase.switching");
            default:
                return CsrLoc.T("practice.hud.phase.running");
        }
    }

    private bool Build()
    {
        NativeUiFactory.EnsureCanvasAlive();
        Canvas canvas = NativeUiFactory.GetCanvas();
        if (canvas == null)
        {
            return false;
        }

        // The root is created with a RectTransform so the cast on the next lines holds.
        GameObject rootGo = new("PracticeHudRoot", typeof(RectTransform));
        rootGo.transform.SetParent(canvas.transform, false);
        _panel = (RectTransform)rootGo.transform;
        // Anchor and pivot both at the top-left corner, so anchoredPosition is measured from the
        // screen's top-left corner.
        _panel.anchorMin = new Vector2(0f, 1f);
        _panel.anchorMax = new Vector2(0f, 1f);
        _panel.pivot = new Vector2(0f, 1f);
        _panel.sizeDelta = new Vector2(CardWidth, CardHeight);
        // 138 equals BaseTop + FallbackTimerHeight + GapBelowTimer. ApplyFollowPosition at the end
        // of Build replaces it.
        _panel.anchoredPosition = new Vector2(BaseLeft, -138f);

        // Soft edge, filled inset for a hairline rim.
        Image edge = PeakWindowStyle.CreateSurface(_panel, "Edge", CardEdge, 10);
        RectTransform edgeRect = (RectTransform)edge.transform;
        NativeUiFactory.Place(edgeRect, 0f, 0f, CardWidth, CardHeight);

        // The fill is a child of the edge, inset by 1 px, so only a 1 px rim of the edge colour
        // shows around it.
        Image fill = PeakWindowStyle.CreateSurface(edgeRect, "Fill", CardBg, 10);
        RectTransform fillRect = (RectTransform)fill.transform;
        NativeUiFactory.Place(fillRect, 1f, 1f, CardWidth - 2f, CardHeight - 2f);

        // Accent bar, status dot and labels sit on the edge, drawn above the fill.
        _accentBar = PeakWindowStyle.CreateSurface(edgeRect, "Accent", Accent, 3);
        // Bar height is 112 - 26 = 86 px.
        NativeUiFactory.Place(_accentBar.transform as RectTransform, 9f, 12f, 4f, CardHeight - 26f);

        _dot = PeakWindowStyle.CreateSurface(edgeRect, "Dot", Accent, 5);
        NativeUiFactory.Place(_dot.transform as RectTransform, 23f, 18f, 8f, 8f);

        // The title is set once and never refreshed, and it does not get the ellipsis and height
        // treatment the other labels get.
        _titleLabel = UiKit.CreateText(edgeRect, "LblTitle",
            CsrLoc.T("practice.hud.title"),
            14f, TextPrimary, 38f, 9f, 150f, 20f, alignTop: false);
        _titleLabel.fontStyle = FontStyles.Bold;

        _rulesetLabel = UiKit.CreateText(edgeRect, "LblRuleset",
            CsrLoc.T("practice.hud.ruleset", ""),
            12f, TextMuted, 38f, 30f, CardWidth - 60f, 20f, alignTop: false);
        ApplyAlwaysDraw(_rulesetLabel);

        _statusLabel = UiKit.CreateText(edgeRect, "LblStatus",
            CsrLoc.T("practice.hud.phase.running"),
            12f, TextMuted, 38f, 50f, CardWidth - 60f, 20f, alignTop: false);
        ApplyAlwaysDraw(_statusLabel);

        // The clock column starts at x = 340 - 118 = 222 and is 104 px wide, so its right edge is
        // at 326, 14 px in from the card edge.
        _clockCaption = UiKit.CreateTextRight(edgeRect, "LblClockCaption",
            CsrLoc.T("practice.hud.clock_caption"),
            11f, TextMuted, CardWidth - 118f, 74f, 104f, 18f);
        ApplyAlwaysDraw(_clockCaption);

        _captionLabel = UiKit.CreateTextRight(edgeRect, "LblCaption",
            CsrLoc.T("practice.hud.note"),
            11f, TextMuted, 38f, 93f, CardWidth - 60f, 18f);
        ApplyAlwaysDraw(_captionLabel);

        _clockLabel = UiKit.CreateTextRight(edgeRect, "LblClock",
            CsrFormat.FormatElapsed(0),
            22f, TextPrimary, CardWidth - 118f, 58f, 104f, 32f);
        ApplyAlwaysDraw(_clockLabel);

        _built = true;
        // Positions the card at once, without waiting for the first layout tick.
        ApplyFollowPosition();
        return true;
    }

    /// <summary>Single-line label with ellipsis overflow, and a height that
    /// fits its font size so glyph rows are never clipped.</summary>
    private static void ApplyAlwaysDraw(TMP_Text label)
    {
        if (label == null)
        {
            return;
        }

        label.overflowMode = TextOverflowModes.Ellipsis;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        RectTransform rect = label.transform as RectTransform;
        if (rect == null)
        {
            return;
        }

        // Example: font size 22 gives 33, raising the clock from 32 to 33. Font sizes 12 and 11
        // give 18 and 16.5, so the 20 px floor applies and the 18 px labels grow to 20.
        float minH = Mathf.Max(20f, label.fontSize * 1.5f);
        if (rect.sizeDelta.y < minH)
        {
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, minH);
        }
    }
}
