// Stand-in for the race add-on's LiveChatOverlay (race chat): a card at the bottom-left
// of the shared canvas ("RankedPeak_LiveChat") while the player is in a race, showing the last chat
// log lines, with a line input ("LiveChatInput") and a send button ("LiveChatSend"). Return or T
// starts typing (TypingActive), Escape cancels, submitting sends through the live connection.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using RankedPeak.Live;
using RankedPeak.Services;
using RankedPeak.Ui.Native;
using RankedPeak.Ui.Overlay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui
{
    public sealed class LiveChatOverlay : MonoBehaviour
    {
        public const string PanelName = "RankedPeak_LiveChat";
        private const int MaxLines = 8;
        private const float Width = 520f;
        private const float Height = 250f;

        /// <summary>True while the player is typing a chat line (chat has the keyboard).</summary>
        public static bool TypingActive { get; private set; }

        private RectTransform _root;
        private TextMeshProUGUI _lines;
        private TMP_InputField _input;
        private bool _dirty = true;

        private void OnEnable()
        {
            ChatLog.Changed += MarkDirty;
        }

        private void OnDisable()
        {
            ChatLog.Changed -= MarkDirty;
            EndTyping();
        }

        private void OnDestroy()
        {
            if (_root != null) Destroy(_root.gameObject);
        }

        private void MarkDirty()
        {
            _dirty = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            RaceService svc = RaceService.Instance;
            if (svc == null || !svc.InRace)
            {
                if (TypingActive) EndTyping();
                HudCard.SetVisible(_root, false);
                return;
            }
            if (_root == null) Build();
            HudCard.SetVisible(_root, true);

            if (!TypingActive)
            {
                if (!ModalGuard.AnyOpen && !ModalGuard.CapturingKey
                    && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.T)))
                    BeginTyping();
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                _input.text = "";
                EndTyping();
            }

            if (_dirty) Redraw();
        }

        private void Build()
        {
            _root = HudCard.Create(PanelName, new Vector2(0f, 0f), new Vector2(10f, 10f), new Vector2(Width, Height));
            _lines = HudCard.Label(_root, "LiveChatLines", 12f, 8f, Width - 24f, Height - 66f, 16f, HudCard.Text);
            _lines.alignment = TextAlignmentOptions.BottomLeft;
            _input = PeakWindowStyle.CreateInputField(_root, "LiveChatInput", "Return: chat", 12f, Height - 50f, Width - 124f, 40f, 16f);
            _input.onEndEdit.AddListener(Submit);
            Button send = PeakWindowStyle.CreatePill(_root, "LiveChatSend", "Send", Width - 104f, Height - 50f, 92f, 40f, 16f);
            send.onClick.AddListener(() => Submit(_input.text));
            _dirty = true;
        }

        private void BeginTyping()
        {
            TypingActive = true;
            ModalGuard.TextInputActive = true;
        }

        private void EndTyping()
        {
            if (!TypingActive) return;
            TypingActive = false;
            ModalGuard.TextInputActive = false;
        }

        /// <summary>Sends the typed line (if any) and leaves typing mode.</summary>
        private void Submit(string text)
        {
            string body = (text ?? "").Trim();
            if (body.Length > 0)
            {
                RaceLiveConnection conn = RaceLiveConnection.Instance;
                bool sent = conn != null && conn.SendChat(body);
                if (!sent) ChatLog.AddSystem("Chat not sent: not connected to the race.");
            }
            if (_input != null && _input.text.Length > 0) _input.text = "";
            EndTyping();
            _dirty = true;
        }

        private void Redraw()
        {
            _dirty = false;
            if (_lines == null) return;
            IReadOnlyList<ChatEntry> log = ChatLog.Lines;
            var sb = new StringBuilder();
            int count = log != null ? log.Count : 0;
            for (int i = Mathf.Max(0, count - MaxLines); i < count; i++)
            {
                ChatEntry e = log[i];
                if (e == null) continue;
                if (sb.Length > 0) sb.Append('\n');
                if (e.Kind == ChatEntryKind.Chat) sb.Append(string.IsNullOrEmpty(e.Name) ? "?" : e.Name).Append(": ").Append(e.Body);
                else sb.Append("* ").Append(e.Body);
            }
            _lines.text = sb.ToString();
        }
    }
}
