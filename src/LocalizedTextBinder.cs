/*
 * Keeps a static registry of text labels tied to localization keys, so one RefreshAll call
 * rewrites every live label. Bind sets the text at once and records the label. RefreshAll and
 * UnbindAll walk the registry and drop entries whose label Unity has destroyed. ApplyTo resolves
 * keys through CsrLoc and logs failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR
{
    public static class LocalizedTextBinder
    {
        private sealed class Binding
        {
            public TMP_Text Text;
            public string LocKey;
            /// <summary>
            /// Called again on every apply, so the formatted arguments follow current values, not
            /// the values at bind time.
            /// </summary>
            public Func<object[]> Args;
            /// <summary>
            /// Runs after the text is set, both on bind and on each refresh.
            /// </summary>
            public Action Extra;
        }

        private static readonly List<Binding> _bindings = new List<Binding>();

        public sealed class GameObjectScope
        {
            public Transform Root;
            public GameObjectScope(Transform root) { Root = root; }
        }

        public static void Bind(TMP_Text text, string locKey)
        {
            Bind(text, locKey, null, null);
        }

        public static void Bind(TMP_Text text, string locKey, Func<object[]> args, Action extra)
        {
            // A null label or empty key records nothing and never runs extra.
            if (text == null || string.IsNullOrEmpty(locKey)) return;
            // Binding the same label twice keeps both entries. RefreshAll walks from the end, so
            // the earlier binding is applied last and its text wins.
            _bindings.Add(new Binding { Text = text, LocKey = locKey, Args = args, Extra = extra });
            ApplyTo(text, locKey, args);
            if (extra != null) extra();
        }

        public static void RefreshAll()
        {
            // Walking backwards lets RemoveAt drop a destroyed label without skipping the next
            // entry.
            for (int i = _bindings.Count - 1; i >= 0; i--)
            {
                var b = _bindings[i];
                if (b.Text == null)
                {
                    _bindings.RemoveAt(i);
                    continue;
                }
                ApplyTo(b.Text, b.LocKey, b.Args);
                if (b.Extra != null) b.Extra();
            }
        }

        public static void BindPill(Button pill, string locKey)
        {
            if (pill == null) return;
            // Passing true includes inactive children, so a label under a hidden pill still binds;
            // the first label found is used.
            var label = pill.GetComponentInChildren<TMP_Text>(true);
            Bind(label, locKey);
        }

        public static void BindBoxHeading(RectTransform box, string locKey)
        {
            if (box == null) return;
            // Find with a plain name looks only at direct children of box.
            var headingTr = box.Find("Heading");
            if (headingTr == null) return;
            Bind(headingTr.GetComponent<TMP_Text>(), locKey);
        }

        public static void UnbindAll(GameObjectScope scope)
        {
            if (scope == null || scope.Root == null) return;
            for (int i = _bindings.Count - 1; i >= 0; i--)
            {
                var b = _bindings[i];
                if (b.Text == null)
                {
                    _bindings.RemoveAt(i);
                    continue;
                }
                // IsChildOf is also true for the root itself, so a label on the root is unbound
                // too.
                if (b.Text.transform.IsChildOf(scope.Root))
                    _bindings.RemoveAt(i);
            }
        }

        private static void ApplyTo(TMP_Text text, string locKey, Func<object[]> args)
        {
            try
            {
                if (args != null) text.text = CsrLoc.T(locKey, args());
                else text.text = CsrLoc.T(locKey);
            }
            catch (Exception ex)
            {
                // On failure the label keeps the text it already had.
                PcsrLog.LogWarning("[PeakCSR] 本地化刷新失败 (" + locKey + "): " + ex.Message);
            }
        }
    }
}
