/*
 * Shows a gold personal-best card on its own screen-space overlay Canvas, one record at a time.
 * The static entry points create a single persistent host component and pass each batch to
 * Enqueue. Enqueue keeps only improvements, sorts them and queues them. Advance dequeues a record,
 * builds the card hierarchy if needed, fills in its text and parks it invisible in the Waiting
 * phase. Update then drives Waiting → SlideIn → Hold → SlideOut → Advance on unscaled time. The
 * Canvas and card references are shared state that a scene change can destroy, so ResetRefs and a
 * timed build retry keep the queue alive across that.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR;

/// <summary>
/// The "personal best broken" toast — a compact gold panel that rises into
/// place near the top of the screen, holds, then slides on up out of view.
/// Styled to match the ranked rating change window: a framed dark surface with
/// a top sheen and a warm bottom underline, drawn with Unity UI on its own
/// Canvas at a very high sorting order so it reads above the game's overlays.
/// </summary>
public sealed class PbBreakToast : MonoBehaviour
{
    private const string RootName = "PcsrPbToastRoot";
    private const string CanvasName = "PeakCSR_PbToastCanvas";
    /// <summary>
    /// 32767 is the largest 16-bit signed value, so another canvas can at best tie this order; that
    /// is why the shadow check in ReassertOnTopIfShadowed tests for &gt;= rather than &gt;.
    /// </summary>
    private const int CanvasOrder = 32767;
    /// <summary>
    /// Used by EnqueueAll when the caller gives no delay; ShowPreview passes 0 instead.
    /// </summary>
    public const float DefaultStartDelaySeconds = 6f;

    // ---------- geometry ----------
    private const float CardWidth = 800f;
    /// <summary>
    /// ResolveLayout picks every *En geometry value whenever the language is anything other than
    /// ZhCn.
    /// </summary>
    private const float CardWidthEn = 950f;
    private const float CardHeight = 140f;
    private const float TopInset = 6f;
    /// <summary>
    /// Slide-in starts from 160 units below the top edge, where the card is hidden only by alpha 0.
    /// Slide-out ends at -HiddenY, which puts the card's top 160 above the screen, past its 140
    /// height.
    /// </summary>
    private const float HiddenY = 160f;
    private const float BadgeSize = 90f;
    private const float BadgeX = 25f;
    private const float TextLeft = 145f;
    private const float BadgeGlyphYOffset = -8f;
    private const int EdgeRadius = 16;
    private const int FillRadius = 14;
    private const int BadgeRadius = 12;
    private const float TimeColumnRatio = 0.3f;
    /// <summary>
    /// Fraction of the usable row width at which the value label starts. For ZhCn: contentWidth =
    /// 800 - 145 - 18 = 637, so the label starts at 143 + 637 × 0.3 = 334.1. For EN: 950 - 163 =
    /// 787, so it starts at 143 + 787 × 0.435 ≈ 485.3.
    /// </summary>
    private const float TimeColumnRatioEn = 0.435f;
    /// <summary>
    /// TextMeshPro pos tag inserted between the time and the gain, so the gain starts at a fixed
    /// share of the value label's width whatever the time string's length.
    /// </summary>
    private const string ColValueGain = "<pos=45%>";
    private const string ColValueGainEn = "<pos=42.5%>";
    private const float TitleSize = 34f;
    private const float NameSize = 26f;
    private const float ValueSize = 34f;
    private const float LeftColumnWidth = 185f;
    /// <summary>
    /// Width of the title and name labels; SetFittedText truncates their text to this width minus
    /// 2.
    /// </summary>
    private const float LeftColumnWidthEn = 330f;

    // ---------- timing ----------
    private const float SlideInSeconds = 0.26f;
    private const float HoldSeconds = 4.8f;
    private const float SlideOutSeconds = 0.2f;
    private const float BuildRetryInterval = 0.25f;
    /// <summary>
    /// Cap on how much one frame may add to _waited. A 6 s start delay therefore needs at least 60
    /// frames, however long any single frame takes.
    /// </summary>
    private const float MaxWaitedStep = 0.1f;
    /// <summary>
    /// The shadow scan runs only while the card is sliding or holding, at most once per this
    /// interval.
    /// </summary>
    private const float OrderCheckInterval = 0.5f;

    // ---------- styling ----------
    static readonly Color EdgeColor = new(0.78f, 0.64f, 0.32f, 0.78f);
    static readonly Color FillColor = new(0.055f, 0.068f, 0.085f, 0.97f);
    static readonly Color SheenColor = new(1.00f, 0.94f, 0.80f, 0.035f);
    static readonly Color BadgeRing = new(0.95f, 0.76f, 0.34f, 0.38f);
    static readonly Color BadgeFill = new(0.95f, 0.76f, 0.34f, 0.12f);
    static readonly Color BadgeGlyph = new(1.00f, 0.84f, 0.40f);
    static readonly Color TitleColor = new(1.00f, 0.84f, 0.40f);
    static readonly Color NameColor = new(0.74f, 0.80f, 0.88f);
    static readonly Color TimeColor = new(0.97f, 0.97f, 0.98f);
    static readonly Color GainColor = new(0.42f, 0.90f, 0.58f);
    static readonly Color UnderlineColor = new(0.72f, 0.77f, 0.84f, 0.14f);
    static readonly Color AccentLineColor = new(0.95f, 0.76f, 0.34f, 0.55f);

    /// <summary>
    /// Set by Awake and cleared by OnDestroy only if it still points at the dying component, so a
    /// newer instance is never cleared by an older one.
    /// </summary>
    private static PbBreakToast _instance;
    /// <summary>
    /// Lives on its own DontDestroyOnLoad root rather than under the host, so OnDestroy must
    /// destroy it explicitly.
    /// </summary>
    private Canvas _canvas;

    private RectTransform _card;
    private CanvasGroup _group;
    private TextMeshProUGUI _titleLabel;
    private TextMeshProUGUI _nameLabel;
    private TextMeshProUGUI _valueLabel;
    /// <summary>
    /// True once Build has created the card hierarchy; ResetRefs clears it to force a rebuild.
    /// </summary>
    private bool _built;

    // Card width and the column geometry all derive from CsrLoc.Current (the EN
    // copy is noticeably wider), so the Build* passes read resolved layout.
    private float _cardWidth = CardWidth;
    private float _leftColumnWidth = LeftColumnWidth;
    private float _timeColumnRatio = TimeColumnRatio;
    private string _colValueGain = ColValueGain;

    /// <summary>
    /// Runs only from Build, so a language change alters the geometry only when the card is next
    /// rebuilt.
    /// </summary>
    private void ResolveLayout()
    {
        bool en = CsrLoc.Current != CsrLanguage.ZhCn;
        _cardWidth = en ? CardWidthEn : CardWidth;
        _leftColumnWidth = en ? LeftColumnWidthEn : LeftColumnWidth;
        _timeColumnRatio = en ? TimeColumnRatioEn : TimeColumnRatio;
        _colValueGain = en ? ColValueGainEn : ColValueGain;
    }

    /// <summary>One eased slide: drift in, hold, retract. Driven by
    /// unscaled time, so a pause-on-focus can't stall it mid-flight.</summary>
    private enum Phase { Idle, Waiting, SlideIn, Hold, SlideOut }

    private Phase _phase = Phase.Idle;
    private float _phaseStartedAt;
    private PbBreakage _current;
    /// <summary>
    /// Not readonly, because RequeueFront replaces the whole queue after a failed build.
    /// </summary>
    private Queue<PbBreakage> _queue = new();
    /// <summary>Unscaled time before which <see cref="Advance"/> stays idle
    /// (waiting out a transient build failure).</summary>
    private float _nextBuildTryAt;

    /// <summary>Start delay (seconds) of the current batch — see
    /// <see cref="EnqueueAll"/>. <see cref="_waited"/> accumulates unscaled
    /// time, capped per frame.</summary>
    private float _startDelay;
    private float _waited;
    /// <summary>Z-order worry check cadence (unscaled seconds).</summary>
    private float _nextOrderCheckAt;
    /// <summary>
    /// Reset in Advance for every card, so each record plays the sound exactly once, when it starts
    /// sliding in.
    /// </summary>
    private bool _sfxPlayed;

    /// <summary>
    /// RRGGBB only; the alpha channel is dropped, which suits the colour tags written in ApplyText.
    /// </summary>
    static string HexOf(Color c) => ColorUtility.ToHtmlStringRGB(c);

    /// <summary>Ensure there is somewhere for the toast to live. Only valid on
    /// the main thread.</summary>
    public static void Ensure()
    {
        // When a host has to be created, AddComponent runs Awake at once and Awake already sets
        // _instance; the assignment below sets the same value.
        if (_instance != null)
        {
            return;
        }

        var host = new GameObject("PeakCSR_PbToast");
        DontDestroyOnLoad(host);
        _instance = host.AddComponent<PbBreakToast>();
    }

    /// <summary>Preview one prebuilt breakage: slide it in for real.</summary>
    public static void ShowPreview(PbCategory category)
    {
        Ensure();
        if (_instance == null)
        {
            return;
        }

        // Zero delay, but it still only starts at once if the toast is Idle with an empty queue;
        // otherwise the preview waits behind the running batch.
        _instance.Enqueue(new List<PbBreakage> { BuildPreview(category) }, 0f);
    }

    private static PbBreakage BuildPreview(PbCategory category)
    {
        // Base values serve the AllPeak default. BiomeIndex -1 falls outside PcsrBiomes, so
        // BiomeName would return an empty name.
        var p = new PbBreakage
        {
            OldTimeMs = 9_452_000L,
            NewTimeMs = 9_422_675L,
            BiomeIndex = -1,
            Ascent = 0,
        };

        // Each non-default category overrides the key, its index or ascent, and both sample times.
        switch (category)
        {
            case PbCategory.Ascent:
                p.Key = PbKey.Ascent(7);
                p.Ascent = 7;
                p.OldTimeMs = 1_945_300L;
                p.NewTimeMs = 1_938_240L;
                break;
            case PbCategory.SprintBiome:
                p.Key = PbKey.SprintBiome(2);
                p.BiomeIndex = 2;
                p.OldTimeMs = 612_400L;
                p.NewTimeMs = 608_910L;
                break;
            case PbCategory.BiomeSegment:
                p.Key = PbKey.BiomeSegment(4);
                p.BiomeIndex = 4;
                p.OldTimeMs = 1_184_300L;
                p.NewTimeMs = 1_172_960L;
                break;
            default:
                p.Key = PbKey.AllPeak;
                break;
        }

        return p;
    }

    /// <summary>Enqueue every improvement in the batch and start the run.
    /// <paramref name="startDelaySeconds"/> holds the FIRST card that long;
    /// the cards after it follow without delay.</summary>
    public static void EnqueueAll(List<PbBreakage> items, float startDelaySeconds = DefaultStartDelaySeconds)
    {
        // A null or empty batch returns before any host object is created.
        if (items == null || items.Count == 0)
        {
            return;
        }

        Ensure();
        if (_instance == null)
        {
            return;
        }

        _instance.Enqueue(items, startDelaySeconds);
    }

    private void Awake()
    {
        _instance = this;
    }

    /// <summary>
    /// The Canvas is a separate root object, so it must be destroyed here, or it would outlive the
    /// host.
    /// </summary>
    private void OnDestroy()
    {
        if (ReferenceEquals(_instance, this))
        {
            _instance = null;
        }

        if (_canvas != null)
        {
            Destroy(_canvas.gameObject);
            _canvas = null;
        }
    }

    /// <summary>
    /// Entries whose IsImprovement is false are dropped. If none remain, the queue is untouched and
    /// the delay argument is ignored.
    /// </summary>
    private void Enqueue(List<PbBreakage> items, float startDelaySeconds)
    {
        // Order: All-Peak first, then the rest by gain desc.
        var ordered = new List<PbBreakage>(items.Count);
        foreach (var p in items)
        {
            if (p.IsImprovement)
            {
                ordered.Add(p);
            }
        }

        if (ordered.Count == 0)
        {
            return;
        }

        // List.Sort is not stable, so records that compare equal may come out in either order.
        ordered.Sort(CompareBreakage);

        foreach (var p in ordered)
        {
            _queue.Enqueue(p);
        }

        // The run starts here only when Idle and the queue held nothing before this batch.
        // Otherwise the records join the running batch and its current _startDelay applies, which
        // StartCurrent has already zeroed once a card has started. The argument passed here is
        // dropped.
        if (_phase != Phase.Idle || _queue.Count != ordered.Count)
        {
            return;
        }

        // Negative delays are clamped to 0.
        _startDelay = Mathf.Max(0f, startDelaySeconds);
        _waited = 0f;
        Advance();
    }

    /// <summary>
    /// AllPeak records sort ahead of every other category. Within each group, larger GainMs comes
    /// first: gains 3000 and 7000 order as 7000, 3000.
    /// </summary>
    private static int CompareBreakage(PbBreakage a, PbBreakage b)
    {
        bool aAll = a.Key.Category == PbCategory.AllPeak;
        bool bAll = b.Key.Category == PbCategory.AllPeak;
        if (aAll != bAll)
        {
            return aAll ? -1 : 1;
        }

        return b.GainMs.CompareTo(a.GainMs);
    }

    private void Advance()
    {
        // An empty queue ends the batch: the phase goes Idle and the card is hidden but kept for
        // reuse.
        if (_queue.Count == 0)
        {
            _phase = Phase.Idle;
            if (_card != null)
            {
                _card.gameObject.SetActive(false);
            }

            return;
        }

        EnsureHost();
        if (_canvas == null)
        {
            // The queue is left intact; the Idle branch of Update retries once _nextBuildTryAt has
            // passed.
            _phase = Phase.Idle;
            return;
        }

        // The scene change killed the Canvas (and maybe the whole graph).
        if (_card == null || _card.parent != _canvas.transform)
        {
            ResetRefs();
        }

        var next = _queue.Dequeue();

        // On a failed build the record goes back to the front, ahead of the rest of the batch, and
        // Update retries after BuildRetryInterval.
        if (!_built && !Build())
        {
            _queue = RequeueFront(_queue, next);
            _phase = Phase.Idle;
            _nextBuildTryAt = Time.unscaledTime + BuildRetryInterval;
            return;
        }

        _current = next;
        _sfxPlayed = false;
        // Safe to dereference: either _built was true with a live card, or Build just assigned
        // one.
        _card!.gameObject.SetActive(true);
        _card.SetAsLastSibling();
        // Text is set while the card is still hidden, so it is ready before the slide begins.
        ApplyText(_current);

        // Park the card hidden; Update starts the slide once the start delay
        // has run out.
        ApplyY(HiddenY);
        SetAlpha(0f);
        // Waiting counts _waited up to _startDelay. With a delay of 0, StartCurrent runs on the
        // very next Update.
        _phase = Phase.Waiting;
        _phaseStartedAt = Time.unscaledTime;
        _waited = 0f;
    }

    private void StartCurrent()
    {
        _startDelay = 0f; // later cards in the batch start right away
        // If the card vanished during the wait, the phase goes Idle and the next queued record is
        // tried after BuildRetryInterval.
        if (_card == null)
        {
            _phase = Phase.Idle;
            _nextBuildTryAt = Time.unscaledTime + BuildRetryInterval;
            return;
        }

        // Bounce the Canvas off/on and re-assert its sorting order so it lands
        // above any overlay Canvas created since it was built.
        if (_canvas != null)
        {
            _canvas.gameObject.SetActive(false);
            _canvas.gameObject.SetActive(true);
            // Set after the toggle, the same sequence ReassertOnTopIfShadowed uses.
            _canvas.sortingOrder = CanvasOrder;
        }

        _card.SetAsLastSibling();
        ApplyY(HiddenY);
        SetAlpha(0f);
        _phase = Phase.SlideIn;
        _phaseStartedAt = Time.unscaledTime;
        // The SFX plays HERE, once the card actually starts to show — not in
        // ApplyText, which runs while the card is still parked during the
        // start delay.
        if (!_sfxPlayed)
        {
            _sfxPlayed = true;
            PcsrSfx.Play(PcsrSfxId.PbBreak, 1f, 1f);
        }
    }

    /// <summary>
    /// Drains src completely and returns a new queue with head first. For example, [B, C] with head
    /// A gives [A, B, C], and src is left empty.
    /// </summary>
    private static Queue<PbBreakage> RequeueFront(Queue<PbBreakage> src, PbBreakage head)
    {
        var tail = new List<PbBreakage>(src.Count);
        while (src.Count > 0)
        {
            tail.Add(src.Dequeue());
        }

        var n = new Queue<PbBreakage>(tail.Count + 1);
        n.Enqueue(head);
        for (int i = 0; i < tail.Count; i++)
        {
            n.Enqueue(tail[i]);
        }

        return n;
    }

    private void Update()
    {
        // Idle with records still queued happens only after a build failure; Advance is retried
        // once the retry time is reached.
        if (_phase == Phase.Idle)
        {
            // A transient build failure (scene load mid-queue) parks the queue
            // until this fires again — a stranded batch beats a lost one.
            if (_queue.Count > 0 && Time.unscaledTime >= _nextBuildTryAt)
            {
                Advance();
            }

            return;
        }

        // Hold the card back until the start delay has passed. Each frame's
        // step is capped so a single long hitch can't skip the wait.
        if (_phase == Phase.Waiting)
        {
            _waited += Mathf.Min(Time.unscaledDeltaTime, MaxWaitedStep);
            if (_waited >= _startDelay)
            {
                StartCurrent();
            }

            return;
        }

        // Z-order worry check — other overlay Canvases sort on their own
        // sortingOrder and can outrank ours with no hook, so re-check on a
        // fixed cadence while the card is up.
        if (Time.unscaledTime >= _nextOrderCheckAt)
        {
            _nextOrderCheckAt = Time.unscaledTime + OrderCheckInterval;
            ReassertOnTopIfShadowed();
        }

        float elapsed = Time.unscaledTime - _phaseStartedAt;
        switch (_phase)
        {
            case Phase.SlideIn:
            {
                // Alpha reaches 1 at t = 0.625 (1 / 1.6), about 0.16 s into the 0.26 s slide. At t
                // = 0.5, EaseOutCubic gives 0.875, so the inset is 160 - 154 × 0.875 = 25.25.
                float t = Mathf.Clamp01(elapsed / SlideInSeconds);
                float e = EaseOutCubic(t);
                ApplyY(Mathf.Lerp(HiddenY, TopInset, e));
                SetAlpha(Mathf.Clamp01(t * 1.6f));
                if (t >= 1f)
                {
                    EnterPhase(Phase.Hold);
                }

                break;
            }

            case Phase.Hold:
                // Position and alpha are re-applied every frame of the hold, pinning the card at
                // its final state.
                ApplyY(TopInset);
                SetAlpha(1f);
                if (elapsed >= HoldSeconds)
                {
                    EnterPhase(Phase.SlideOut);
                }

                break;

            case Phase.SlideOut:
            {
                // Moves from inset 6 to -160, above the top edge, while alpha falls linearly to 0.
                // At the end, Advance shows the next record or hides the card.
                float t = Mathf.Clamp01(elapsed / SlideOutSeconds);
                ApplyY(Mathf.Lerp(TopInset, -HiddenY, EaseInCubic(t)));
                SetAlpha(1f - t);
                if (t >= 1f)
                {
                    _phase = Phase.Idle;
                    Advance();
                }

                break;
            }
        }
    }

    private void EnterPhase(Phase next)
    {
        _phase = next;
        _phaseStartedAt = Time.unscaledTime;
    }

    /// <summary>
    /// Fast start and gentle landing: 0 maps to 0, 1 maps to 1, and 0.5 maps to 0.875. EaseInCubic
    /// mirrors it, with 0.5 mapping to 0.125.
    /// </summary>
    private static float EaseOutCubic(float t)
    {
        float u = 1f - t;
        return 1f - u * u * u;
    }

    private static float EaseInCubic(float t) => t * t * t;

    /// <summary>
    /// A positive inset moves the card down from the Canvas top; a negative one lifts it above the
    /// top edge.
    /// </summary>
    private void ApplyY(float inset)
    {
        if (_card == null)
        {
            return;
        }

        // Pivot/anchor top-center: the inset is measured down from the Canvas
        // top edge.
        _card.anchoredPosition = new Vector2(0f, -inset);
    }

    /// <summary>
    /// The CanvasGroup fades the whole card hierarchy together. Before Build there is no group, and
    /// the call does nothing.
    /// </summary>
    private void SetAlpha(float a)
    {
        if (_group != null)
        {
            _group.alpha = a;
        }
    }

    /// <summary>Walk overlay canvases; if another enabled canvas sorts at or
    /// above our order, bump and restart the toast canvas so the PB row is not
    /// hidden.</summary>
    private void ReassertOnTopIfShadowed()
    {
        if (_canvas == null || !_canvas.isActiveAndEnabled)
        {
            return;
        }

        bool shadowed = false;
        try
        {
            // Each run visits every loaded Canvas, and OrderCheckInterval limits that to twice a
            // second. Any exception during the scan skips this round.
            foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (c == null || c == _canvas || !c.isActiveAndEnabled) continue;
                if (c.renderMode != RenderMode.ScreenSpaceOverlay) continue;
                if (c.sortingOrder >= CanvasOrder)
                {
                    shadowed = true;
                    break;
                }
            }
        }
        catch
        {
            return;
        }

        if (!shadowed)
        {
            return;
        }

        _canvas.sortingOrder = CanvasOrder;
        _canvas.gameObject.SetActive(false);
        _canvas.gameObject.SetActive(true);
        if (_card != null)
        {
            _card.SetAsLastSibling();
        }
    }

    // ---------- construction ----------
    private void EnsureHost()
    {
        if (_canvas == null)
        {
            var go = new GameObject(CanvasName);
            DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = CanvasOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            ResetRefs();
            return;
        }

        // An existing Canvas that was deactivated is switched back on rather than recreated.
        if (!_canvas.gameObject.activeSelf)
        {
            _canvas.gameObject.SetActive(true);
        }
    }

    /// <summary>Forget Unity references that are gone — scene transition kills
    /// the Canvas, but the toast object itself can survive, so a plain
    /// "create if null" would keep pointing at the corpse.</summary>
    private void ResetRefs()
    {
        _built = false;
        _card = null;
        _group = null;
        _titleLabel = null;
        _nameLabel = null;
        _valueLabel = null;
    }

    /// <summary>
    /// Returns false only when no Canvas is available. The hierarchy is Edge → Fill, and Fill holds
    /// the sheen, badge, labels and bottom lines. Edge is drawn at full size; Fill is offset by 2
    /// and 4 units smaller in each dimension.
    /// </summary>
    private bool Build()
    {
        EnsureHost();
        if (_canvas == null)
        {
            return false;
        }

        ResolveLayout();
        var root = new GameObject(RootName, typeof(RectTransform));
        root.transform.SetParent(_canvas.transform, false);
        _card = (RectTransform)root.transform;
        // Top-center: both anchors on the top edge, pivot at center-top.
        _card.anchorMin = new Vector2(0.5f, 1f);
        _card.anchorMax = new Vector2(0.5f, 1f);
        _card.pivot = new Vector2(0.5f, 1f);
        _card.sizeDelta = new Vector2(_cardWidth, CardHeight);
        _card.anchoredPosition = new Vector2(0f, -HiddenY);
        _group = root.AddComponent<CanvasGroup>();
        _group.alpha = 0f;
        _group.blocksRaycasts = false;
        _group.interactable = false;

        // ---------- layers (rating-window recipe) ----------
        var edge = PeakWindowStyle.CreateSurface(_card, "Edge", EdgeColor, EdgeRadius);
        NativeUiFactory.Place(edge.rectTransform, 0f, 0f, _cardWidth, CardHeight);
        var fill = PeakWindowStyle.CreateSurface(edge.transform, "Fill", FillColor, FillRadius);
        NativeUiFactory.Place(fill.rectTransform, 2f, 2f, _cardWidth - 4f, CardHeight - 4f);
        var sheen = PeakWindowStyle.CreateSurface(fill.transform, "Sheen", SheenColor, BadgeRadius);
        NativeUiFactory.Place(sheen.rectTransform, 2f, 2f, _cardWidth - 8f, 34f);

        // ---------- left badge ----------
        var badgeRing = PeakWindowStyle.CreateSurface(fill.transform, "BadgeRing", BadgeRing, FillRadius);
        NativeUiFactory.Place(badgeRing.rectTransform, 21f, 21f, BadgeSize + 4f, BadgeSize + 4f);
        var badge = PeakWindowStyle.CreateSurface(badgeRing.transform, "Badge", BadgeFill, BadgeRadius);
        NativeUiFactory.Place(badge.rectTransform, 2f, 2f, BadgeSize, BadgeSize);
        var badgeText = UiKit.CreateText(badge.rectTransform, "Star", "★", 52f, BadgeGlyph, 0f, BadgeGlyphYOffset, BadgeSize, BadgeSize, false);
        badgeText.alignment = TextAlignmentOptions.Center;
        badgeText.fontStyle = FontStyles.Bold;
        badgeText.margin = Vector4.zero;

        // ---------- text ----------
        // Columns clamp to the resolved card width (the EN copy is wider).
        const float textRight = 18f;
        const float textX = 143f;
        // Usable row width for the value column and the underline: 637 for ZhCn (800 - 145 - 18)
        // and 787 for EN.
        float contentWidth = _cardWidth - TextLeft - textRight; // usable row width
        _titleLabel = UiKit.CreateText(fill.rectTransform, "Title", "", TitleSize, TitleColor,
            textX, 18f, _leftColumnWidth, 48f, false);
        _titleLabel.alignment = TextAlignmentOptions.Left;
        _titleLabel.fontStyle = FontStyles.Bold;
        // Rich text is off for title and name, so localized strings show literally and
        // SetFittedText measures plain characters.
        _titleLabel.richText = false;
        _titleLabel.overflowMode = TextOverflowModes.Overflow;
        _titleLabel.textWrappingMode = TextWrappingModes.NoWrap;
        _titleLabel.margin = Vector4.zero;

        _nameLabel = UiKit.CreateText(fill.rectTransform, "Name", "", NameSize, NameColor,
            textX, 66f, _leftColumnWidth, 40f, false);
        _nameLabel.alignment = TextAlignmentOptions.Left;
        _nameLabel.fontStyle = FontStyles.Normal;
        _nameLabel.richText = false;
        _nameLabel.overflowMode = TextOverflowModes.Overflow;
        _nameLabel.textWrappingMode = TextWrappingModes.NoWrap;
        _nameLabel.margin = Vector4.zero;

        // ---------- NEW | -gain (right of time) ----------
        float gainOriginX = textX + contentWidth * _timeColumnRatio;
        float rightEdge = _cardWidth - 20f;
        _valueLabel = UiKit.CreateText(fill.rectTransform, "Value", "", ValueSize, TimeColor,
            gainOriginX, 42f, Mathf.Max(120f, rightEdge - gainOriginX), 52f, false);
        _valueLabel.alignment = TextAlignmentOptions.Left;
        _valueLabel.fontStyle = FontStyles.Normal;
        // richText is left as it is here, unlike the other labels, because ApplyText writes colour
        // and pos tags into this label.
        _valueLabel.overflowMode = TextOverflowModes.Overflow;
        _valueLabel.textWrappingMode = TextWrappingModes.NoWrap;
        _valueLabel.margin = Vector4.zero;

        // ---------- decorative underline + accent (bottom) ----------
        var underline = PeakWindowStyle.CreateSurface(fill.transform, "Underline", UnderlineColor, 0);
        // The underline spans the full content width; the accent line covers only its first 84
        // units.
        NativeUiFactory.Place(underline.rectTransform, textX, 118f, contentWidth, 2f);
        var accentLine = PeakWindowStyle.CreateSurface(fill.transform, "AccentLine", AccentLineColor, 0);
        NativeUiFactory.Place(accentLine.rectTransform, textX, 118f, 84f, 2f);

        // Shown by Advance() when a card is presented.
        root.SetActive(false);

        _built = true;
        return true;
    }

    /// <summary>
    /// Title and name are shrunk to fit. The value line is not, and may overflow its rect.
    /// </summary>
    private void ApplyText(PbBreakage item)
    {
        SetFittedText(_titleLabel, CsrLoc.T("toast.pb.title"));
        SetFittedText(_nameLabel, DescribeKey(item.Key, item.BiomeIndex, item.Ascent));
        if (_valueLabel != null)
        {
            // New time in soft white, "▲ -gain" in green — column aligned.
            string num = PcsrColors.WrapNum(HexOf(TimeColor), CsrFormat.FormatClockMs(item.NewTimeMs));
            string gain = PcsrColors.Wrap(HexOf(GainColor), "▲ -" + CsrFormat.FormatClockMs(item.GainMs));
            // Result is coloured time, then the pos tag, then "▲ -" and the coloured gain, so the
            // gain always starts at the same column.
            _valueLabel.text = num + _colValueGain + gain;
        }
    }

    /// <summary>Set a single-line label, shrinking the text with an ellipsis
    /// until it fits its rect, so nothing ever flows outside the card. Runs
    /// once per toast push, not per frame.</summary>
    private static void SetFittedText(TMP_Text label, string value)
    {
        if (label == null)
        {
            return;
        }

        string v = value ?? "";
        label.text = v;
        if (v.Length == 0)
        {
            return;
        }

        // Leave a little slack at the rect edge.
        float max = label.rectTransform.sizeDelta.x - 2f;
        // Zero width and height ask TextMeshPro for the unconstrained size. A label with no usable
        // width keeps its full text.
        if (max <= 0f || label.GetPreferredValues(v, 0f, 0f).x <= max)
        {
            return;
        }

        int lo = 0;
        int hi = v.Length;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            string candidate = v.Substring(0, mid) + "…";
            if (label.GetPreferredValues(candidate, 0f, 0f).x <= max)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }

        label.text = v.Substring(0, lo) + "…";
    }

    /// <summary>
    /// Uses the same ZhCn test as ResolveLayout. An unrecognised category falls through to
    /// key.ToString().
    /// </summary>
    private static string DescribeKey(PbKey key, int biomeIndex, int ascent)
    {
        bool zh = CsrLoc.Current == CsrLanguage.ZhCn;
        switch (key.Category)
        {
            case PbCategory.AllPeak:
                return CsrLoc.T("profile.pb.allpeak");
            case PbCategory.Ascent:
                return CsrLoc.T("toast.pb.ascent", ascent);
            case PbCategory.SprintBiome:
                return CsrLoc.T("toast.pb.sprint", BiomeName(biomeIndex, zh));
            case PbCategory.BiomeSegment:
                return CsrLoc.T("toast.pb.segment", BiomeName(biomeIndex, zh));
        }

        return key.ToString();
    }

    /// <summary>
    /// Any out-of-range index, including the preview's -1, or any exception gives an empty name,
    /// which is then passed into the localized format.
    /// </summary>
    private static string BiomeName(int biomeIndex, bool zh)
    {
        try
        {
            if (biomeIndex >= 0 && biomeIndex < PcsrBiomes.All.Length)
            {
                var b = PcsrBiomes.All[biomeIndex];
                return zh ? b.Zh : b.En;
            }
        }
        catch
        {
        }

        return "";
    }
}
