/*
 * Modal prompts on the shared native canvas, built from the race add-on's window style like the
 * plug-in's other windows: a full-screen backdrop that swallows clicks, a small window with a
 * title, the message and one or two pills. Info shows a message with an OK pill; Confirm shows a
 * question with confirm and cancel pills and runs its callback only on confirm. Only one prompt
 * exists at a time, so a new prompt replaces the one on screen. Cancel, OK and Escape close the
 * prompt without running anything. All object names start with "Pcsr", so the plug-in's click
 * sound plays on these pills.
 */
using System;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>统一弹窗：Info（提示 + 知道了）/ Confirm（确认 + 取消）。同一时刻只有一个。</summary>
    public sealed class PeakCsrPrompt : MonoBehaviour
    {
        private const float WinW = 640f;
        private const float WinH = 300f;
        private const float TitleH = 64f;
        private const float PadX = 30f;
        private const float BtnW = 200f;
        private const float BtnH = 44f;

        private static PeakCsrPrompt _current;

        /// <summary>确认回调；Info 弹窗为 null。</summary>
        private Action _onConfirm;

        /// <summary>提示弹窗：标题 + 正文 + 「知道了」。</summary>
        public static void Info(string title, string text)
        {
            Show(title, text, null, false);
        }

        /// <summary>确认弹窗：点「确认」才执行 onConfirm；取消 / Esc 直接关闭。</summary>
        public static void Confirm(string text, Action onConfirm)
        {
            Show(CsrLoc.T("app.brand"), text, onConfirm, true);
        }

        private static void Show(string title, string text, Action onConfirm, bool isConfirm)
        {
            // 同一时刻只保留一个弹窗：新弹窗顶掉旧的（旧的确认回调随之作废）。
            CloseCurrent();
            UiKit.EnsureEventSystem();
            Canvas canvas = NativeUiFactory.GetCanvas();
            if (canvas == null)
            {
                PcsrLog.LogWarning("[PeakCSR] 无可用画布，弹窗未显示: " + text);
                return;
            }

            var rootGo = new GameObject("PcsrPromptRoot", typeof(RectTransform));
            rootGo.transform.SetParent(canvas.transform, false);
            var root = (RectTransform)rootGo.transform;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            var prompt = rootGo.AddComponent<PeakCsrPrompt>();
            prompt._onConfirm = onConfirm;
            _current = prompt;

            // 全屏蒙层吸收点击，弹窗期间点不到下面的窗口。
            PeakWindowStyle.CreateBackdrop(root, "PcsrPromptBackdrop");
            var window = PeakWindowStyle.CreateWindow(root, "PcsrPromptWindow", WinW, WinH, TitleH, title ?? "", "");
            RectTransform body = window.Body;
            float bodyH = WinH - TitleH;
            float innerW = WinW - PadX * 2f;
            float btnY = bodyH - 24f - BtnH;

            var msg = UiKit.CreateText(body, "PcsrPromptText", text ?? "", 20f, PeakWindowStyle.TextPrimary,
                PadX, 20f, innerW, btnY - 32f, true);
            msg.overflowMode = TextOverflowModes.Ellipsis;

            if (isConfirm)
            {
                // Confirm on the left, cancel on the right, centred as a pair with a 20 gap.
                float x0 = (WinW - BtnW * 2f - 20f) * 0.5f;
                Button ok = PeakWindowStyle.CreatePill(body, "PcsrPromptConfirm", CsrLoc.T("win.btn.confirm"),
                    x0, btnY, BtnW, BtnH, 19f);
                ok.onClick.AddListener(prompt.OnConfirmClicked);
                PeakWindowStyle.SetPillSelected(ok, true);
                Button cancel = PeakWindowStyle.CreatePill(body, "PcsrPromptCancel", CsrLoc.T("win.btn.cancel"),
                    x0 + BtnW + 20f, btnY, BtnW, BtnH, 19f);
                cancel.onClick.AddListener(prompt.Close);
            }
            else
            {
                Button ok = PeakWindowStyle.CreatePill(body, "PcsrPromptOk", CsrLoc.T("win.btn.ok"),
                    (WinW - BtnW) * 0.5f, btnY, BtnW, BtnH, 19f);
                ok.onClick.AddListener(prompt.Close);
            }

            // 画在画布最上层，盖住已打开的菜单 / 资料卡。
            root.SetAsLastSibling();
            NativeUiFactory.EnsureCanvasAlive();
            NativeUiFactory.EnsureTopMost();
        }

        private static void CloseCurrent()
        {
            if (_current != null) _current.Close();
            _current = null;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        private void OnDestroy()
        {
            if (_current == this) _current = null;
        }

        private void OnConfirmClicked()
        {
            // 先关窗再执行，回调里再弹新窗也不会被这里关掉。
            Action cb = _onConfirm;
            Close();
            if (cb == null) return;
            try
            {
                cb();
            }
            catch (Exception ex)
            {
                PcsrLog.LogError("[PeakCSR] 确认弹窗回调异常: " + ex);
            }
        }

        private void Close()
        {
            _onConfirm = null;
            if (_current == this) _current = null;
            // The component lives on the prompt root, so this removes the whole prompt.
            if (gameObject != null) Destroy(gameObject);
        }
    }
}
