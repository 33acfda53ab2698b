// Stand-in for the race add-on's TimerOverlay (centre-screen race notices): shows the
// start countdown and, while the player's own run is timed, an idle warning once no control key
// has been pressed for IdleWarnSeconds (ControlInputDetected is the per-frame input probe).
using System.Runtime.CompilerServices;
using RankedPeak.Live;
using RankedPeak.Services;
using RankedPeak.Timer;
using RankedPeak.Ui.Native;
using RankedPeak.Ui.Overlay;
using TMPro;
using UnityEngine;

namespace RankedPeak.Ui
{
    public sealed class TimerOverlay : MonoBehaviour
    {
        public const string PanelName = "RankedPeak_TimerOverlay";
        public const float IdleWarnSeconds = 60f;

        /// <summary>Keys that steer the climber; a press of any of them counts as activity.</summary>
        private static readonly KeyCode[] ControlKeys =
        {
            KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Space, KeyCode.LeftShift,
            KeyCode.LeftControl, KeyCode.E, KeyCode.Q, KeyCode.F, KeyCode.R,
            KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow,
            KeyCode.Mouse0, KeyCode.Mouse1,
        };

        private float _lastInputAt;
        private RectTransform _root;
        private TextMeshProUGUI _label;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            float now = Time.unscaledTime;
            if (ControlInputDetected()) _lastInputAt = now;

            RaceService svc = RaceService.Instance;
            RaceInfo race = svc != null && svc.InRace ? svc.CurrentRace : null;
            RaceTimer timer = RaceTimer.Instance;
            string text = null;

            if (race != null && race.Status == "countdown")
            {
                long? ms = svc.MsUntilStart;
                text = ms.HasValue && ms.Value > 0
                    ? "Race starts in " + Mathf.CeilToInt(ms.Value / 1000f)
                    : "GO!";
                _lastInputAt = now;
            }
            else if (timer != null && timer.State == TimerState.Running && !Watching(svc))
            {
                float idle = now - _lastInputAt;
                if (idle >= IdleWarnSeconds) text = "No input for " + Mathf.FloorToInt(idle) + " s - keep climbing!";
            }
            else
            {
                _lastInputAt = now;
            }

            if (text == null)
            {
                HudCard.SetVisible(_root, false);
                return;
            }
            if (_root == null)
            {
                _root = HudCard.Create(PanelName, new Vector2(0.5f, 1f), new Vector2(0f, 140f), new Vector2(560f, 64f));
                _label = HudCard.Label(_root, "TimerOverlayText", 12f, 6f, 536f, 52f, 28f, HudCard.Text, TextAlignmentOptions.Center);
            }
            HudCard.SetVisible(_root, true);
            _label.text = text;
        }

        private void OnDestroy()
        {
            if (_root != null) Destroy(_root.gameObject);
        }

        private static bool Watching(RaceService svc)
        {
            if (svc != null && svc.IsSpectator) return true;
            SpectatorService spec = SpectatorService.Instance;
            return spec != null && spec.Active;
        }

        /// <summary>True when any control key is held or pressed this frame (text typing does not count).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ControlInputDetected()
        {
            if (ModalGuard.TextInputActive) return false;
            for (int i = 0; i < ControlKeys.Length; i++)
                if (Input.GetKey(ControlKeys[i]) || Input.GetKeyDown(ControlKeys[i])) return true;
            return false;
        }
    }
}
