/*
 * Builds the rules section of the menu window and keeps it in step with the MatchCoordinator and
 * PracticeCoordinator singletons. The constructor places every control at fixed offsets inside a
 * padded box and wires each click to a handler. Each handler writes the player's choice onto a
 * coordinator (format, ascent, rated flag, invite join, private room, practice start or stop) and
 * then asks the host window to refresh. RefreshSelection and RefreshPracticeButton read the
 * coordinators back to set highlight, visibility, interactability and label text. The panel keeps
 * no match state of its own, only references to its widgets.
 */
using System;
using PeakCSR.Practice;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PeakCSR;

public sealed class RulesetPanel
{
    /// <summary>
    /// Applied on both sides, so the inner width iw is the box width minus 48.
    /// </summary>
    const float BoxPad = 24f;

    /// <summary>
    /// The host is told to run RefreshAll after a settings change and RefreshDynamic after room or
    /// practice actions.
    /// </summary>
    readonly PcsrMenuWindow _host;
    public readonly RectTransform Box;
    Button _btnStandard, _btnHardcore, _btnSprint;
    Button _btnAscentMinus, _btnAscentPlus;
    TextMeshProUGUI _lblAscent, _lblMultiplier;
    Button _btnRated, _btnPractice;
    TMP_InputField _inputInvite;

    public RulesetPanel(PcsrMenuWindow host, RectTransform body, float x, float y, float w, float h)
    {
        _host = host;
        float iw = w - BoxPad * 2;
        Box = PeakWindowStyle.CreateBox(body, "BoxRules", CsrLoc.T("win.box.ruleset"), x, y, w, h);
        LocalizedTextBinder.BindBoxHeading(Box, "win.box.ruleset");

        UiKit.CreateText(Box, "LblFormat", CsrLoc.T("win.lbl.format"), 20, PeakWindowStyle.Heading,
            BoxPad, 56, iw, 26, false);
        // Find looks the label up by name, so this string must match the name passed to CreateText
        // just above.
        LocalizedTextBinder.Bind(Box.transform.Find("LblFormat").GetComponent<TMP_Text>(), "win.lbl.format");
        const float formatGap = 10f;
        // Three equal buttons share the inner width with two gaps between them; for w = 600, iw =
        // 552, each button is (552 - 20) / 3 ≈ 177.33 wide and they start at x 24, 211.33 and
        // 398.67.
        float formatBtnW = (iw - formatGap * 2) / 3f;
        float formatRowY = 86f;
        const float formatBtnH = 40f;
        _btnStandard = PeakWindowStyle.CreatePill(Box, "BtnStandard", CsrLoc.T("hud.format.standard"),
            BoxPad, formatRowY, formatBtnW, formatBtnH, 17);
        _btnStandard.onClick.AddListener(OnStandardClicked);
        _btnHardcore = PeakWindowStyle.CreatePill(Box, "BtnHardcore", CsrLoc.T("hud.format.hardcore"),
            BoxPad + formatBtnW + formatGap, formatRowY, formatBtnW, formatBtnH, 17);
        _btnHardcore.onClick.AddListener(OnHardcoreClicked);
        _btnSprint = PeakWindowStyle.CreatePill(Box, "BtnSprint", CsrLoc.T("hud.format.sprint"),
            BoxPad + (formatBtnW + formatGap) * 2, formatRowY, formatBtnW, formatBtnH, 17);
        _btnSprint.onClick.AddListener(OnSprintClicked);
        LocalizedTextBinder.BindPill(_btnStandard, "hud.format.standard");
        LocalizedTextBinder.BindPill(_btnHardcore, "hud.format.hardcore");
        LocalizedTextBinder.BindPill(_btnSprint, "hud.format.sprint");

        UiKit.CreateText(Box, "LblAscentCaption", CsrLoc.T("win.lbl.ascent"), 20, PeakWindowStyle.Heading,
            BoxPad, 142, iw, 26, false);
        LocalizedTextBinder.Bind(Box.transform.Find("LblAscentCaption").GetComponent<TMP_Text>(), "win.lbl.ascent");
        _btnAscentMinus = PeakWindowStyle.CreatePill(Box, "BtnAscentMinus", "-",
            BoxPad, 172, 44, 40, 22);
        _btnAscentMinus.onClick.AddListener(OnAscentMinus);
        // The label sits between the minus pill (x 24 to 68) and the plus pill (from x 220);
        // auto-sizing between 14 and 19 lets long ascent names fit into the 130 width.
        _lblAscent = UiKit.CreateText(Box, "LblAscent", "",
            19, PeakWindowStyle.TextPrimary, BoxPad + 54, 172, 130, 40, false);
        _lblAscent.enableAutoSizing = true;
        _lblAscent.fontSizeMin = 14;
        _lblAscent.fontSizeMax = 19;
        _btnAscentPlus = PeakWindowStyle.CreatePill(Box, "BtnAscentPlus", "+",
            BoxPad + 196, 172, 44, 40, 22);
        _btnAscentPlus.onClick.AddListener(OnAscentPlus);
        // The label fills the rest of the row, from offset 252 to the end of the inner width.
        _lblMultiplier = UiKit.CreateText(Box, "LblMult", "",
            18, PeakWindowStyle.TextMuted, BoxPad + 252, 172, iw - 252, 40, false);

        const float rated_w = 240f;
        _btnRated = PeakWindowStyle.CreatePill(Box, "BtnRated", CsrLoc.T("hud.invite.rated"),
            BoxPad, 228, rated_w, 40, 18);
        _btnRated.onClick.AddListener(OnRatedToggled);
        LocalizedTextBinder.BindPill(_btnRated, "hud.invite.rated");

        UiKit.CreateText(Box, "LblInvite", CsrLoc.T("win.lbl.invite"), 20, PeakWindowStyle.Heading,
            BoxPad, 280, iw, 26, false);
        LocalizedTextBinder.Bind(Box.transform.Find("LblInvite").GetComponent<TMP_Text>(), "win.lbl.invite");
        _inputInvite = PeakWindowStyle.CreateInputField(Box, "InputInvite", "", BoxPad, 310, 200, 40, 19);
        UiKit.ConfigurePlainInput(_inputInvite, 12, true);
        float invRowY = 310;
        const float joinHostGap = 10f, inputW = 200f, inputX = BoxPad;
        // Join and host split the width left after the 200-wide input and two gaps; for iw = 552
        // each is (552 - 200 - 20) / 2 = 166, so join starts at x 234 and host at x 410.
        float btnW = (iw - inputW - joinHostGap * 2) / 2f;
        float joinX = inputX + inputW + joinHostGap;
        var btnJoin = PeakWindowStyle.CreatePill(Box, "BtnJoin", CsrLoc.T("hud.invite.join"), joinX, invRowY, btnW, 40, 17);
        btnJoin.onClick.AddListener(OnJoinClicked);
        var btnHost = PeakWindowStyle.CreatePill(Box, "BtnHost", CsrLoc.T("hud.invite.host"), joinX + btnW + joinHostGap, invRowY, btnW, 40, 17);
        btnHost.onClick.AddListener(OnHostClicked);
        LocalizedTextBinder.BindPill(btnJoin, "hud.invite.join");
        LocalizedTextBinder.BindPill(btnHost, "hud.invite.host");
        float practiceX = BoxPad + rated_w + 12f;
        // The practice button shares the rated pill's row and takes the width left after the
        // 240-wide pill and a 12 gap.
        _btnPractice = PeakWindowStyle.CreatePill(Box, "BtnPractice", CsrLoc.T("practice.btn.start"),
            practiceX, 228, iw - rated_w - 12f, 40, 18);
        _btnPractice.onClick.AddListener(OnPracticeClicked);
        // Sets the practice button's first visibility and label, because RefreshSelection is not
        // run here.
        RefreshPracticeButton();
    }

    /// <summary>
    /// Reads the singleton again on every access, so each handler checks for null but still asks
    /// the host to refresh.
    /// </summary>
    static MatchCoordinator Mc => MatchCoordinator.Instance;

    void OnStandardClicked()
    {
        if (Mc != null) Mc.SelectedFormat = PcsrRuleFormat.StandardAllPeak;
        _host.RefreshAll();
    }

    void OnHardcoreClicked()
    {
        if (Mc != null) Mc.SelectedFormat = PcsrRuleFormat.HardcoreAscent4;
        _host.RefreshAll();
    }

    void OnSprintClicked()
    {
        if (Mc != null) Mc.SelectedFormat = PcsrRuleFormat.BiomeSprint;
        _host.RefreshAll();
    }

    void StepAscent(int delta)
    {
        if (Mc == null) return;
        // For example, ascent 3 plus 1 gives 4, which is stored only if AscentBounds accepts 4 for
        // the current format; otherwise the value stays the same but the refresh still runs.
        int next = Mc.SelectedAscent + delta;
        if (AscentBounds.IsInRange(Mc.SelectedFormat, next))
            Mc.SelectedAscent = next;
        _host.RefreshAll();
    }

    void OnAscentMinus() => StepAscent(-1);
    void OnAscentPlus() => StepAscent(1);

    void OnRatedToggled()
    {
        if (Mc != null) Mc.IsRatedMatch = !Mc.IsRatedMatch;
        _host.RefreshAll();
    }

    void OnJoinClicked()
    {
        if (Mc != null && _inputInvite != null) Mc.JoinByInviteCode(_inputInvite.text);
        // Joining changes room state, not settings, so only the dynamic part of the window is
        // refreshed.
        _host.RefreshDynamic();
    }

    void OnHostClicked()
    {
        if (Mc != null) Mc.CreatePrivate1v1Room();
        _host.RefreshDynamic();
    }

    void OnPracticeClicked()
    {
        var coord = PracticeCoordinator.Instance;
        if (coord == null || Mc == null) return;
        // The same button toggles practice: it stops a running session or starts a new one.
        if (coord.IsActive)
            coord.StopPractice();
        else
        {
            // A new session may start only from Idle or Finished; in any other state the handler
            // returns without refreshing.
            if (Mc.State != CsMatchState.Idle && Mc.State != CsMatchState.Finished) return;
            coord.StartPractice(Mc.SelectedFormat, Mc.SelectedAscent);
        }

        _host.RefreshDynamic();
    }

    public void RefreshSelection()
    {
        if (Mc == null) return;

        PeakWindowStyle.SetPillSelected(_btnStandard, Mc.SelectedFormat == PcsrRuleFormat.StandardAllPeak);
        PeakWindowStyle.SetPillSelected(_btnHardcore, Mc.SelectedFormat == PcsrRuleFormat.HardcoreAscent4);
        PeakWindowStyle.SetPillSelected(_btnSprint, Mc.SelectedFormat == PcsrRuleFormat.BiomeSprint);
        PeakWindowStyle.SetPillSelected(_btnRated, Mc.IsRatedMatch);

        // The ascent steppers are hidden unless the state is Idle, while the format and rated
        // pills stay visible but can be clicked only in Idle or Finished.
        bool canAdjust = Mc.State == CsMatchState.Idle;
        UiKit.SetActive(_btnAscentMinus, canAdjust);
        UiKit.SetActive(_btnAscentPlus, canAdjust);
        UiKit.SetActive(_lblAscent, true);
        UiKit.SetActive(_lblMultiplier, true);
        bool canPickFormat = canAdjust || Mc.State == CsMatchState.Finished;
        if (_btnStandard != null) _btnStandard.interactable = canPickFormat;
        if (_btnHardcore != null) _btnHardcore.interactable = canPickFormat;
        if (_btnSprint != null) _btnSprint.interactable = canPickFormat;
        if (_btnRated != null) _btnRated.interactable = canPickFormat;

        // The minus pill is disabled at the format's minimum and the plus pill at its maximum, so
        // the buttons match the range check in StepAscent.
        AscentBounds.GetRange(Mc.SelectedFormat, out int minA, out int maxA);
        _btnAscentMinus.interactable = canAdjust && Mc.SelectedAscent > minA;
        _btnAscentPlus.interactable = canAdjust && Mc.SelectedAscent < maxA;
        if (_lblAscent != null)
            _lblAscent.text = MatchNaming.GetAscentDisplayName(Mc.SelectedAscent);
        if (_lblMultiplier != null)
        {
            double mult = EloEngine.GetModeMultiplier(Mc.SelectedFormat, Mc.SelectedAscent);
            // The multiplier is shown with two decimals, for example 1.5 becomes "1.50".
            _lblMultiplier.text = CsrLoc.T("win.lbl.mult2", mult.ToString("F2"));
        }

        // A filled or hollow circle marker plus the rated or unrated string replaces the pill's
        // text on every refresh.
        PeakWindowStyle.SetPillText(_btnRated, Mc.IsRatedMatch
            ? "● " + CsrLoc.T("hud.invite.rated")
            : "○ " + CsrLoc.T("hud.invite.unrated"));

        RefreshPracticeButton();
    }

    public void RefreshPracticeButton()
    {
        if (_btnPractice == null) return;
        var coord = PracticeCoordinator.Instance;
        bool active = coord != null && coord.IsActive;
        // The button is visible while practice is running or when the match is unrated; with no
        // coordinator and no active practice it is hidden.
        bool show = active || (Mc != null && !Mc.IsRatedMatch);
        UiKit.SetActive(_btnPractice, show);
        PeakWindowStyle.SetPillText(_btnPractice, CsrLoc.T(active ? "practice.btn.stop" : "practice.btn.start"));
        if (active)
        {
            // While a session runs the button shows the stop label and the selected style, and it
            // cannot be clicked during the Switching phase.
            _btnPractice.interactable = coord.Phase != PracticePhase.Switching;
            PeakWindowStyle.SetPillSelected(_btnPractice, true);
        }
        else
        {
            // When no session runs, the button can be clicked only in Idle or Finished, or when
            // there is no coordinator, which matches the start guard in OnPracticeClicked.
            bool startBlocked = Mc != null && Mc.State != CsMatchState.Idle && Mc.State != CsMatchState.Finished;
            _btnPractice.interactable = !startBlocked;
            PeakWindowStyle.SetPillSelected(_btnPractice, false);
        }
    }
}
