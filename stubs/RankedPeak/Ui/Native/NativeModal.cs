// Stand-in for the race add-on's modal window base (its UI helpers): a full-screen root on the
// shared canvas holding a backdrop and one PeakWindowStyle window; showing/hiding it keeps
// ModalGuard's open count, and Escape closes it.
using UnityEngine;
using UnityEngine.UI;

namespace RankedPeak.Ui.Native
{
    public abstract class NativeModal : MonoBehaviour
    {
        protected PeakWindowStyle.WindowParts Window;
        private bool _shown;

        /// <summary>Creates the modal's root (named rootName, stretched over the shared canvas) with component T on it, hidden.</summary>
        protected static T CreateRoot<T>(string rootName) where T : NativeModal
        {
            NativeUiFactory.EnsureCanvasAlive();
            RectTransform root = NativeUiFactory.NewRect(NativeUiFactory.GetCanvas().transform, rootName);
            NativeUiFactory.Stretch(root);
            root.gameObject.SetActive(false);
            return root.gameObject.AddComponent<T>();
        }

        /// <summary>Backdrop, window and a close pill ("X", named closeName) at the title bar's right end.</summary>
        protected void BuildFrame(string windowName, float width, float height, float titleBarHeight, string title,
            string subtitle, string closeName)
        {
            RectTransform root = (RectTransform)transform;
            PeakWindowStyle.CreateBackdrop(root, windowName + "Backdrop");
            Window = PeakWindowStyle.CreateWindow(root, windowName, width, height, titleBarHeight, title, subtitle);
            Button close = PeakWindowStyle.CreatePill(Window.TitleBar, closeName, "X", width - 16f - 46f,
                (titleBarHeight - 42f) * 0.5f, 46f, 42f, 24f);
            close.onClick.AddListener(Hide);
        }

        public void Show()
        {
            NativeUiFactory.EnsureCanvasAlive();
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            transform.SetAsLastSibling();
            NativeUiFactory.EnsureTopMost();
            if (!_shown)
            {
                _shown = true;
                ModalGuard.NotifyOpened(this);
            }
            OnShown();
        }

        public void Hide()
        {
            if (_shown)
            {
                _shown = false;
                ModalGuard.NotifyClosed(this);
            }
            if (this != null && gameObject.activeSelf) gameObject.SetActive(false);
        }

        protected abstract void OnShown();

        protected virtual void Update()
        {
            if (_shown && !ModalGuard.TextInputActive && Input.GetKeyDown(KeyCode.Escape)) Hide();
        }

        protected virtual void OnDestroy()
        {
            if (_shown)
            {
                _shown = false;
                ModalGuard.NotifyClosed(this);
            }
        }
    }
}
