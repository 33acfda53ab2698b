/*
 * A virtualised vertical list for long tables. Only a fixed pool of row slots exists: they stay at
 * fixed places in the list's rectangle, one row height plus gap apart, and scrolling changes which
 * data item each slot shows instead of moving the rows. A ScrollRect drives an invisible content
 * track whose height is the list height plus one row step per item that does not fit, so one row
 * step of scrolling advances the first shown item by one. Each frame the track position is read;
 * when the first shown index changes, every slot is handed to the row binder again and the scroll
 * handler lets the owner rewrite the slot texts. Slot i shows data item VisibleStartIndex + i, and
 * a click on a slot reports that data index.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Ui.Native;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>
    /// 池化虚拟列表：只建可见行数（不超过 pool）个行槽，滚动时换绑数据而不移动行。
    /// 行槽 i 显示数据项 VisibleStartIndex + i；点击回调给出数据下标。
    /// </summary>
    public sealed class PcsrScrollList : MonoBehaviour
    {
        private ScrollRect _scroll;
        private RectTransform _content;
        private readonly List<RectTransform> _rows = new List<RectTransform>();
        private float _viewH;
        private float _step;
        private int _itemCount;
        private int _start;
        private bool _rowButtons;

        private Action<int, RectTransform> _binder;
        private Action<int> _onClick;
        private Action _onScrollChanged;

        /// <summary>行槽数量（固定，创建时决定）。</summary>
        public int RowCount { get { return _rows.Count; } }

        /// <summary>第一个行槽当前显示的数据下标。</summary>
        public int VisibleStartIndex { get { return _start; } }

        /// <summary>
        /// 在 parent 的 (x, y) 处建一个 w×h 的列表，行高 rowH、行间距 gap。
        /// pool 为行槽上限（0 = 按高度能完整放下的行数）。
        /// </summary>
        public static PcsrScrollList Create(RectTransform parent, string name, float x, float y, float w, float h,
            float rowH, int pool = 0, float gap = 0f)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            NativeUiFactory.Place(rt, x, y, w, h);
            // A transparent hit area, so the wheel and drags over empty space reach the ScrollRect.
            var hit = go.AddComponent<Image>();
            hit.color = new Color(1f, 1f, 1f, 0f);
            hit.raycastTarget = true;

            var list = go.AddComponent<PcsrScrollList>();
            list._viewH = Mathf.Max(1f, h);
            list._step = Mathf.Max(1f, rowH + Mathf.Max(0f, gap));

            // Invisible track that the ScrollRect moves; the rows are not inside it.
            var contentGo = new GameObject("Track", typeof(RectTransform));
            contentGo.transform.SetParent(rt, false);
            list._content = (RectTransform)contentGo.transform;
            list._content.anchorMin = new Vector2(0f, 1f);
            list._content.anchorMax = new Vector2(1f, 1f);
            list._content.pivot = new Vector2(0.5f, 1f);
            list._content.anchoredPosition = Vector2.zero;
            list._content.sizeDelta = new Vector2(0f, list._viewH);

            list._scroll = go.AddComponent<ScrollRect>();
            list._scroll.content = list._content;
            list._scroll.horizontal = false;
            list._scroll.vertical = true;
            // One wheel notch moves one row step.
            list._scroll.scrollSensitivity = list._step;

            // Only rows that fit completely are built, capped by the pool size.
            int fit = Mathf.Max(1, Mathf.FloorToInt((list._viewH + Mathf.Max(0f, gap)) / list._step + 0.001f));
            int slots = pool > 0 ? Mathf.Min(pool, fit) : fit;
            for (int i = 0; i < slots; i++)
            {
                var rowGo = new GameObject("Row" + i, typeof(RectTransform));
                rowGo.transform.SetParent(rt, false);
                var rowRt = (RectTransform)rowGo.transform;
                NativeUiFactory.Place(rowRt, 0f, i * list._step, w, rowH);
                var rowImg = rowGo.AddComponent<Image>();
                rowImg.color = new Color(1f, 1f, 1f, 0f);
                rowImg.raycastTarget = true;
                list._rows.Add(rowRt);
            }
            return list;
        }

        /// <summary>设置行槽构建回调 (行槽序号, 行槽 RectTransform)，并立即对每个行槽调用一次。</summary>
        public void SetRowBinder(Action<int, RectTransform> binder)
        {
            _binder = binder;
            BindSlots();
        }

        /// <summary>设置点击回调，参数为被点行对应的数据下标（越界的空行不回调）。</summary>
        public void SetClickHandler(Action<int> onClick)
        {
            _onClick = onClick;
            // Rows get their buttons only once someone listens, so lists without a click handler
            // (e.g. the queue detail) have no clickable rows.
            if (onClick == null || _rowButtons) return;
            _rowButtons = true;
            for (int i = 0; i < _rows.Count; i++)
            {
                var btn = _rows[i].gameObject.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                int slot = i;
                btn.onClick.AddListener(() => OnRowClicked(slot));
            }
        }

        /// <summary>设置首个可见下标变化时的回调（调用方据此重写各行文本）。</summary>
        public void SetScrollChangedHandler(Action onChanged)
        {
            _onScrollChanged = onChanged;
        }

        /// <summary>设置数据项总数：按能放下的行数以外的余量调整滚动范围，首个可见下标随之收拢。</summary>
        public void SetItemCount(int count)
        {
            _itemCount = Mathf.Max(0, count);
            if (_content != null)
            {
                _content.sizeDelta = new Vector2(0f, _viewH + MaxStart() * _step);
                // Keep the track inside its new range when the list got shorter.
                Vector2 p = _content.anchoredPosition;
                float maxOffset = MaxStart() * _step;
                if (p.y > maxOffset || p.y < 0f)
                    _content.anchoredPosition = new Vector2(p.x, Mathf.Clamp(p.y, 0f, maxOffset));
            }
            UpdateStart();
        }

        private void LateUpdate()
        {
            UpdateStart();
        }

        private int MaxStart()
        {
            return Mathf.Max(0, _itemCount - _rows.Count);
        }

        /// <summary>读取滚动位置换算首个可见下标；变化时重新绑定所有行槽并通知调用方。</summary>
        private void UpdateStart()
        {
            if (_content == null) return;
            float offset = _content.anchoredPosition.y;
            int start = Mathf.Clamp(Mathf.RoundToInt(offset / _step), 0, MaxStart());
            if (start == _start) return;
            _start = start;
            BindSlots();
            if (_onScrollChanged != null)
            {
                try { _onScrollChanged(); }
                catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 列表滚动刷新失败 (" + name + "): " + ex.Message); }
            }
        }

        private void BindSlots()
        {
            if (_binder == null) return;
            for (int i = 0; i < _rows.Count; i++)
            {
                try { _binder(i, _rows[i]); }
                catch (Exception ex) { PcsrLog.LogWarning("[PeakCSR] 列表行构建失败 (" + name + " #" + i + "): " + ex.Message); }
            }
        }

        private void OnRowClicked(int slot)
        {
            int index = _start + slot;
            // Slots past the end of the data show blank rows and report nothing.
            if (_onClick == null || index < 0 || index >= _itemCount) return;
            _onClick(index);
        }
    }
}
