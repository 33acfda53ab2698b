// Stand-in for the race add-on's ModalGuard (UI helpers): the shared state
// of the add-on's modal windows and text/key capture, which its overlays consult before they
// react to keys (chat hotkeys stay off while a modal is open or text is being typed).
using System.Collections.Generic;

namespace RankedPeak.Ui.Native
{
    public static class ModalGuard
    {
        /// <summary>Number of add-on modal windows open right now.</summary>
        private static int _openCount;
        /// <summary>The open modal windows; a destroyed one (e.g. its canvas went away) no longer counts.</summary>
        private static readonly List<UnityEngine.Object> _open = new List<UnityEngine.Object>();

        /// <summary>True while at least one of the add-on's modal windows is open.</summary>
        public static bool AnyOpen
        {
            get
            {
                Prune();
                return _openCount > 0;
            }
        }

        /// <summary>True while a text field (chat line) has the keyboard.</summary>
        public static bool TextInputActive { get; set; }

        /// <summary>True while a key-binding prompt waits for the next key press.</summary>
        public static bool CapturingKey { get; set; }

        /// <summary>Called by a modal window when it becomes visible.</summary>
        public static void NotifyOpened(UnityEngine.Object window)
        {
            if (window == null || _open.Contains(window)) return;
            _open.Add(window);
            Prune();
        }

        /// <summary>Called by a modal window when it hides or is destroyed while visible.</summary>
        public static void NotifyClosed(UnityEngine.Object window)
        {
            _open.Remove(window);
            Prune();
        }

        private static void Prune()
        {
            _open.RemoveAll(w => w == null);
            _openCount = _open.Count;
        }
    }
}
