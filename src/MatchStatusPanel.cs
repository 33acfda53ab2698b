/*
 * Builds and drives the match box in the menu's right column. It holds status and environment
 * lines, labels for room, opponent, progress and vitals, a main queue action button, and buttons
 * for reroll, reroll accept, reroll decline and forfeit. The host window creates it once and then
 * calls RefreshStatus, RefreshMatchInfo and RefreshActionButtons on every refresh tick, each
 * reading the MatchCoordinator passed in. Button handlers use MatchCoordinator.Instance, pass a
 * ClickGuard check, act, then ask the host to RefreshAll so the labels follow the new state at
 * once. A forfeit gate flag is shared by the forfeit handler and RefreshActionButtons, which
 * reopens it once the state is back to idle or queueing.
 */
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>右栏上方：匹配状态、对手信息、进度与操作按钮。</summary>
    public sealed class MatchStatusPanel
    {
        /// <summary>
        /// Inner margin on both sides of the box; labels are the box width minus twice this, so a
        /// 630-wide box gives 582.
        /// </summary>
        private const float BoxPad = 24f;

        /// <summary>
        /// Owning window, used only to request RefreshAll after a button has acted.
        /// </summary>
        private readonly PcsrMenuWindow _host;
        public readonly RectTransform Box;

        private TextMeshProUGUI _lblStatus;
        private TextMeshProUGUI _lblEnv;
        private TextMeshProUGUI _lblRoom;
        private TextMeshProUGUI _lblOpponent;
        private TextMeshProUGUI _lblProgress;
        private TextMeshProUGUI _lblVitals;
        private Button _btnAction;
        private Button _btnReroll;
        private Button _btnRerollAccept;
        private Button _btnRerollDecline;
        private Button _btnForfeit;

        // 本局投降门：确认投降后置位，直到回到大厅/队列才复位。
        // 防止确认弹窗里的按钮被重复点出第二个投降。
        private bool _forfeitSubmitted;

        /// <summary>
        /// Lays out every control in box-local coordinates measured from the top: labels stack at
        /// 54, 108, 132, 158, 184 and 210, the action pill sits at 240, and the reroll row at 296.
        /// The reroll pill and the accept pill share one slot. RefreshActionButtons never shows
        /// both, because reroll is shown only without an opponent vote and accept only with one.
        /// </summary>
        public MatchStatusPanel(PcsrMenuWindow host, RectTransform body, float x, float y, float w, float h)
        {
            _host = host;
            float inner = w - BoxPad * 2f;

            Box = PeakWindowStyle.CreateBox(body, "BoxMatch", CsrLoc.T("win.box.match"), x, y, w, h);
            // Binding the heading to its key lets LocalizedTextBinder.RefreshAll retitle it when
            // the language changes.
            LocalizedTextBinder.BindBoxHeading(Box, "win.box.match");
            _lblStatus = UiKit.CreateText(Box, "LblStatus", "", 19, PeakWindowStyle.TextPrimary, BoxPad, 54f, inner, 52f, true);
            _lblEnv = UiKit.CreateText(Box, "LblEnv", "", 15, PeakWindowStyle.TextMuted, BoxPad, 108f, inner, 22f, false);
            _lblRoom = UiKit.CreateText(Box, "LblRoom", "", 17, PeakWindowStyle.TextMuted, BoxPad, 132f, inner, 24f, false);
            _lblOpponent = UiKit.CreateText(Box, "LblOpponent", "", 17, PeakWindowStyle.TextMuted, BoxPad, 158f, inner, 24f, false);
            _lblProgress = UiKit.CreateText(Box, "LblProgress", "", 17, PeakWindowStyle.TextPrimary, BoxPad, 184f, inner, 24f, false);
            _lblVitals = UiKit.CreateText(Box, "LblVitals", "", 17, PeakWindowStyle.TextMuted, BoxPad, 210f, inner, 24f, false);

            // Not bound to a key, unlike the other pills; RefreshActionButtons rewrites its text
            // from the match state on every refresh.
            _btnAction = PeakWindowStyle.CreatePill(Box, "BtnAction", CsrLoc.T("hud.btn.queue"), BoxPad, 240f, 300f, 42f, 18f);
            _btnAction.onClick.AddListener(OnActionClicked);

            _btnReroll = PeakWindowStyle.CreatePill(Box, "BtnReroll", CsrLoc.T("hud.btn.reroll"), BoxPad, 296f, 232f, 40f, 17f);
            _btnReroll.onClick.AddListener(OnRerollClicked);

            _btnRerollAccept = PeakWindowStyle.CreatePill(Box, "BtnRerollAccept", CsrLoc.T("hud.btn.reroll_accept"), BoxPad, 296f, 232f, 40f, 17f);
            _btnRerollAccept.onClick.AddListener(OnRerollAcceptClicked);
            _btnRerollDecline = PeakWindowStyle.CreatePill(Box, "BtnRerollDecline", CsrLoc.T("hud.btn.reroll_decline"), 268f, 296f, 150f, 40f, 17f);
            _btnRerollDecline.onClick.AddListener(OnRerollDeclineClicked);

            _btnForfeit = PeakWindowStyle.CreatePill(Box, "BtnForfeit", CsrLoc.T("hud.btn.forfeit"), 430f, 296f, 176f, 40f, 16f);
            _btnForfeit.onClick.AddListener(OnForfeitClicked);
            // 投降按钮文字不换行，超长时以省略号截断
            TMP_Text forfeitText = _btnForfeit.GetComponentInChildren<TMP_Text>(true);
            if (forfeitText != null)
            {
                forfeitText.textWrappingMode = TextWrappingModes.NoWrap;
                forfeitText.overflowMode = TextOverflowModes.Ellipsis;
            }

            // These bindings keep the default labels in step with the language, while
            // RefreshActionButtons still overwrites the reroll text with waiting or lock labels
            // when those apply.
            LocalizedTextBinder.BindPill(_btnReroll, "hud.btn.reroll");
            LocalizedTextBinder.BindPill(_btnRerollAccept, "hud.btn.reroll_accept");
            LocalizedTextBinder.BindPill(_btnRerollDecline, "hud.btn.reroll_decline");
            LocalizedTextBinder.BindPill(_btnForfeit, "hud.btn.forfeit");
        }

        /// <summary>
        /// Read fresh on each access, so a handler sees the current coordinator or null; every
        /// handler returns early on null.
        /// </summary>
        private static MatchCoordinator Mc => MatchCoordinator.Instance;

        /// <summary>
        /// One button whose meaning depends on state: while searching or waiting it cancels, after
        /// a finished match it leaves and queues again, otherwise it queues. In-match states reach
        /// the default branch only if the button is clickable, and RefreshActionButtons disables it
        /// there.
        /// </summary>
        private void OnActionClicked()
        {
            if (Mc == null)
                return;
            // A click refused by ClickGuard for this key (1.5 second argument) does nothing, not
            // even a refresh.
            if (!ClickGuard.Allow("match.action", 1.5f))
                return;

            switch (Mc.State)
            {
                case CsMatchState.SearchingLobby:
                case CsMatchState.WaitingOpponent:
                    Mc.LeaveMatch();
                    break;
                case CsMatchState.Finished:
                    // LeaveMatch runs before Queue1v1, so the finished match is left before the
                    // new queue request is made.
                    Mc.LeaveMatch();
                    Mc.Queue1v1();
                    break;
                default:
                    Mc.Queue1v1();
                    break;
            }

            _host.RefreshAll();
        }

        private void OnRerollClicked()
        {
            if (Mc == null)
                return;
            if (!ClickGuard.Allow("match.reroll", 1f))
                return;
            Mc.InitiateRerollVote();
            _host.RefreshAll();
        }

        private void OnRerollAcceptClicked()
        {
            if (Mc == null)
                return;
            // Accept and decline share one ClickGuard key, so an answer of either kind also gates
            // the other for that second.
            if (!ClickGuard.Allow("match.reroll.answer", 1f))
                return;
            Mc.RespondRerollVote(true);
            _host.RefreshAll();
        }

        private void OnRerollDeclineClicked()
        {
            if (Mc == null)
                return;
            if (!ClickGuard.Allow("match.reroll.answer", 1f))
                return;
            Mc.RespondRerollVote(false);
            _host.RefreshAll();
        }

        /// <summary>
        /// The gate is checked twice. This check stops a new prompt after a forfeit has been
        /// confirmed. The check inside the callback stops a prompt that was already open, or a
        /// second prompt opened before the first was confirmed, from forfeiting again.
        /// </summary>
        private void OnForfeitClicked()
        {
            if (Mc == null)
                return;
            if (_forfeitSubmitted)
                return;
            if (!ClickGuard.Allow("match.forfeit", 1f))
                return;

            // 本机先确认，再交给 MatchCoordinator 投降
            PeakCsrPrompt.Confirm(CsrLoc.T("win.prompt.forfeit"), () =>
            {
                if (Mc == null || _forfeitSubmitted)
                    return;
                _forfeitSubmitted = true;
                Mc.ForfeitMatch();
                _host.RefreshAll();
            });
        }

        /// <summary>回到大厅或队列后复位投降门（_forfeitSubmitted）。其余状态一律不动。</summary>
        private void ResetForfeitGateIfNeeded(CsMatchState state)
        {
            if (!_forfeitSubmitted)
                return;
            // 只在回到大厅/队列这种"本局已经收尾"的状态才放行解锁
            if (state == CsMatchState.Idle ||
                state == CsMatchState.SearchingLobby ||
                state == CsMatchState.WaitingOpponent)
            {
                // Finished is not in this list, so after a forfeit the gate stays closed through
                // the result screen until the player queues again or returns to idle.
                _forfeitSubmitted = false;
                // The ClickGuard entry for the forfeit key is reset too, along with the gate.
                ClickGuard.Reset("match.forfeit");
            }
        }

        /// <summary>
        /// The status line uses the coordinator's message, or a not-ready text when mc is null; the
        /// environment line keeps its last text when mc is null.
        /// </summary>
        public void RefreshStatus(MatchCoordinator mc)
        {
            if (_lblStatus != null)
                _lblStatus.text = mc != null ? CsrLoc.T("hud.status", mc.StatusMessage) : CsrLoc.T("status.not_ready");
            if (_lblEnv != null && mc != null)
            {
                var gw = mc.Gateway;
                _lblEnv.text = CsrLoc.T("win.lbl.env", gw.GameVersion, gw.MapSetHash);
            }
        }

        /// <summary>
        /// Each of the four labels is filled in its own UiKit.Safe call and returns early on its
        /// own null checks, so they update independently.
        /// </summary>
        public void RefreshMatchInfo(MatchCoordinator mc)
        {
            UiKit.Safe(() =>
            {
                if (_lblRoom == null || mc == null) return;
                var profile = mc.Profile;
                int selfElo = profile.CurrentElo;
                var session = mc.CurrentSession;
                // Without a session or invite code, the room line shows the player's own tier, Elo
                // and win rate instead of room data, with the tier color variant meant for a light
                // background.
                if (session == null || string.IsNullOrEmpty(session.InviteCode))
                {
                    _lblRoom.text = CsrLoc.T("win.room.none",
                        TierCatalog.GetTierHexColorOnLight(selfElo),
                        TierCatalog.GetTierName(selfElo), selfElo, profile.WinRatePercent);
                }
                else
                {
                    // 地图展示：未解锁时隐藏群系名。
                    if (MapRevealGate.IsRevealed())
                        _lblRoom.text = CsrLoc.T("win.room.info",
                            session.InviteCode,
                            session.LevelIndex.ToString(),
                            UiKit.SafeBiomeLabel(session.LevelIndex),
                            MatchNaming.GetAscentShortName(session.Ascent),
                            session.Seed.ToString());
                    else
                        _lblRoom.text = CsrLoc.T("win.room.blind",
                            session.InviteCode,
                            MatchNaming.GetAscentShortName(session.Ascent));
                }
            });

            UiKit.Safe(() =>
            {
                if (_lblOpponent == null || mc == null) return;
                var session = mc.CurrentSession;
                string name = session != null ? session.OpponentName : "";
                // With no session the opponent defaults to an empty name, Elo 1000 and unverified,
                // so the line shows the placeholder name with the tier name for 1000.
                int elo = session != null ? session.OpponentElo : 1000;
                bool verified = session != null && session.OpponentVerified;
                if (string.IsNullOrEmpty(name))
                    name = CsrLoc.T("win.opponent.placeholder");
                string vMark = verified ? CsrLoc.T("hud.verified.ok") : CsrLoc.T("hud.verified.wait");
                string tierOnly = TierCatalog.GetTierName(elo);
                // 有对手 SteamId 时按其解析显示名；解析为空时退回占位名。
                string oppSteam = session != null ? session.OpponentSteamId : "";
                if (!string.IsNullOrEmpty(oppSteam))
                {
                    name = PcsrDisplayName.Resolve(oppSteam, name);
                    if (string.IsNullOrEmpty(name))
                        name = CsrLoc.T("win.opponent.placeholder");
                }
                _lblOpponent.text = CsrLoc.T("hud.opponent", name, elo, vMark, tierOnly);
            });

            UiKit.Safe(() =>
            {
                if (_lblProgress == null || mc == null) return;
                var session = mc.CurrentSession;
                // Progress fractions are scaled to percent. Self 0.5 and opponent 0.625 give 50.0
                // and 62.5 and a diff of -12.5: the behind color, an empty prefix, and the minus
                // sign coming from ToString. A diff of 12.5 shows as "+12.5" in the other color,
                // and a tie counts as ahead.
                float selfProgress = session != null ? session.SelfProgress * 100f : 0f;
                float oppProgress = session != null ? session.OpponentProgress * 100f : 0f;
                float diff = selfProgress - oppProgress;
                string diffColor = diff >= 0f ? "1E7E45" : "C62828";
                string diffPrefix = diff >= 0f ? "+" : "";
                _lblProgress.text = CsrLoc.T("hud.progress",
                    selfProgress.ToString("F1"), oppProgress.ToString("F1"),
                    diffColor, diffPrefix, diff.ToString("F1"),
                    mc.Profile.WinRatePercent);
            });

            UiKit.Safe(() =>
            {
                if (_lblVitals == null || mc == null) return;
                var session = mc.CurrentSession;
                if (session == null)
                {
                    _lblVitals.text = "";
                }
                else if (session.State == CsMatchState.Finished && session.MatchVoided)
                {
                    // 作废局结算后展示不计分提示。
                    _lblVitals.text = CsrLoc.T("hud.void.notice");
                }
                else if (session.State == CsMatchState.Running)
                {
                    // Health and stamina fractions are rounded to whole percent, so 0.734 shows as
                    // 73; vitals appear only while Running, and the label is cleared otherwise
                    // except for the voided-result notice.
                    int opHp = Mathf.RoundToInt(session.OpponentHealth * 100f);
                    int opSt = Mathf.RoundToInt(session.OpponentStamina * 100f);
                    _lblVitals.text = CsrLoc.T("hud.vitals",
                        opHp, opSt, session.OpponentDown ? CsrLoc.T("hud.state.down") : CsrLoc.T("hud.state.climbing"));
                }
                else
                {
                    _lblVitals.text = "";
                }
            });
        }

        public void RefreshActionButtons(MatchCoordinator mc)
        {
            // 练习进行中隐藏排队、重摇与投降按钮。
            var pr = PeakCSR.Practice.PracticeCoordinator.Instance;
            // Any active practice phase other than Idle or Switching hides all five buttons and
            // returns before the forfeit gate check, so the gate is never reopened during such a
            // phase.
            if (pr != null && pr.IsActive && pr.Phase != PeakCSR.Practice.PracticePhase.Inactive
                && pr.Phase != PeakCSR.Practice.PracticePhase.Switching)
            {
                UiKit.SetActive(_btnAction, false);
                UiKit.SetActive(_btnReroll, false);
                UiKit.SetActive(_btnRerollAccept, false);
                UiKit.SetActive(_btnRerollDecline, false);
                UiKit.SetActive(_btnForfeit, false);
                return;
            }

            UiKit.SetActive(_btnAction, true);
            string actionText;
            bool actionOn = true;

            // A null coordinator is treated as Idle, so the action button offers to queue.
            CsMatchState state = mc != null ? mc.State : CsMatchState.Idle;
            // Runs on every refresh tick, which is how the forfeit gate reopens without its own
            // state event.
            ResetForfeitGateIfNeeded(state);
            bool voided = mc != null && mc.CurrentSession != null && mc.CurrentSession.MatchVoided;
            switch (state)
            {
                case CsMatchState.Idle:
                    actionText = CsrLoc.T("hud.btn.queue");
                    break;
                case CsMatchState.SearchingLobby:
                case CsMatchState.WaitingOpponent:
                    actionText = CsrLoc.T("hud.btn.cancel_queue");
                    break;
                case CsMatchState.Finished:
                    actionText = CsrLoc.T(voided ? "hud.btn.void_requeue" : "hud.btn.queue_next");
                    break;
                // LoadingLevel, Countdown, Running and any other state land here: the action
                // button stays visible but disabled, with the reroll label.
                default:
                    actionText = CsrLoc.T("hud.btn.reroll");
                    actionOn = false;
                    break;
            }

            if (_btnAction != null)
            {
                PeakWindowStyle.SetPillText(_btnAction, actionText);
                _btnAction.interactable = actionOn;
            }

            // 投降按钮：对局进行中（LoadingLevel/Countdown/Running）时显示，其他状态隐藏。
            bool isInMatch = state == CsMatchState.LoadingLevel
                             || state == CsMatchState.Countdown
                             || state == CsMatchState.Running;

            // Reroll controls apply while waiting for an opponent and during the three match
            // phases; forfeit applies only during the match phases.
            bool inMatchQueue = isInMatch || state == CsMatchState.WaitingOpponent;
            bool oppVote = mc != null && mc.CurrentSession != null && mc.CurrentSession.OppRerollVoteActive;
            // Equivalent to inMatchQueue with no opponent vote: the plain reroll pill gives up its
            // slot to accept and decline while the opponent's vote is open.
            bool showRerollButton = inMatchQueue
                && !(oppVote && inMatchQueue);
            bool showForfeitButton = isInMatch;

            UiKit.SetActive(_btnReroll, showRerollButton);
            UiKit.SetActive(_btnRerollAccept, inMatchQueue && oppVote);
            UiKit.SetActive(_btnRerollDecline, inMatchQueue && oppVote);
            UiKit.SetActive(_btnForfeit, showForfeitButton);

            // 重摇投票提示（重摇按钮文案）
            bool myVote = mc != null && mc.CurrentSession != null && mc.CurrentSession.MyRerollVoteActive;
            // Vote time left is rounded up, so 2.1 seconds shows as 3; the unlock time is already
            // whole seconds.
            int remainSec = mc != null ? Mathf.CeilToInt(mc.RerollVoteRemainingSeconds) : 0;
            bool canInit = mc != null && mc.CanInitiateReroll;
            int unlockSec = mc != null ? mc.RerollUnlockRemainingSeconds : 0;

            // Label priority: answer buttons during an opponent vote, then waiting on the player's
            // own vote, then a lock label, else the active reroll label.
            if (inMatchQueue && oppVote)
            {
                if (_btnRerollAccept != null)
                    PeakWindowStyle.SetPillText(_btnRerollAccept, CsrLoc.T("hud.btn.reroll_accept"));
                if (_btnRerollDecline != null)
                    PeakWindowStyle.SetPillText(_btnRerollDecline, CsrLoc.T("hud.btn.reroll_decline"));
            }
            else if (_btnReroll != null)
            {
                if (myVote)
                {
                    PeakWindowStyle.SetPillText(_btnReroll, CsrLoc.T("hud.btn.reroll_waiting", remainSec));
                    _btnReroll.interactable = false;
                }
                else if (!canInit)
                {
                    // A positive unlock time shows a countdown; zero or less while reroll is still
                    // not allowed shows the plain locked label.
                    string lockLabel = unlockSec > 0
                        ? CsrLoc.T("hud.btn.reroll_unlock", unlockSec)
                        : CsrLoc.T("hud.btn.reroll_locked");
                    PeakWindowStyle.SetPillText(_btnReroll, lockLabel);
                    _btnReroll.interactable = false;
                }
                else
                {
                    PeakWindowStyle.SetPillText(_btnReroll, CsrLoc.T("hud.btn.reroll"));
                    _btnReroll.interactable = true;
                }
            }
        }
    }
}
