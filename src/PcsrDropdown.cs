/*
 * A dropdown built from the race add-on's pill: the pill shows the selected option (or a dash when
 * nothing is selected), and clicking it opens an option list directly below, drawn above the
 * controls that share its parent. The list is a PcsrScrollList of up to eight rows, so long option
 * tables such as the country list scroll. Picking a row stores the index, closes the list and calls
 * OnValueChanged when the value changed. SetValue can change the selection silently, SetOptions
 * replaces the labels, and Escape, a second click on the pill or hiding the dropdown closes the list.
 */
using System;
using System.Collections.Generic;
using RankedPeak.Ui.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakCSR
{
    /// <summary>
    /// PeakCSR 下拉框：胶囊按钮显示当前项，点开后在下方弹出可滚动的选项列表。
    /// 值为选项下标，-1 表示未选择。
    /// </summary>
    public sealed class PcsrDropdown : MonoBehaviour
    {
        private const int MaxVisibleRows = 8;
        private const float ListGap = 4f;
        private const float ListPad = 4f;

        private RectTransform _root;
        private Button _pill;
        private RectTransform _popup;
        private PcsrScrollList _list;
        private readonly List<TextMeshProUGUI> _cells = new List<TextMeshProUGUI>();
        private string[] _labels = new string[0];
        private int _value = -1;
        private float _width;
        private float _height;
        private float _rowH;
        private float _fontSize;

        /// <summary>用户从列表里选了不同的项时回调（参数为新下标）；SetValue(.., false) 不触发。</summary>
        public Action<int> OnValueChanged;

        /// <summary>选项列表是否展开。</summary>
        public bool IsOpen { get; private set; }

        /// <summary>在 parent 的 (x, y) 处建一个 w×h 的下拉框，初始选中 selected（-1 = 未选择）。</summary>
        public static PcsrDropdown Create(RectTransform parent, string name, float x, float y, float w, float h,
            string[] labels, int selected, float fontSize)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            NativeUiFactory.Place(rt, x, y, w, h);

            var dd = go.AddComponent<PcsrDropdown>();
            dd._root = rt;
            dd._width = w;
            dd._height = h;
            dd._rowH = Mathf.Max(24f, Mathf.Round(h * 0.8f));
            dd._fontSize = fontSize;
            dd._labels = labels ?? new string[0];

            dd._pill = PeakWindowStyle.CreatePill(rt, name + "Pill", "", 0f, 0f, w, h, fontSize);
            dd._pill.onClick.AddListener(dd.Toggle);
            dd.BuildPopup();
            dd.SetValue(selected, false);
            return dd;
        }

        /// <summary>替换选项文字（例如切换语言后）；当前下标仍有效则保留，否则变为未选择。</summary>
        public void SetOptions(string[] labels)
        {
            _labels = labels ?? new string[0];
            if (_value >= _labels.Length) _value = -1;
            RefreshPill();
            if (_popup == null) return;
            // The list keeps its row slots; it is rebuilt only when the number of visible rows
            // changes with the option count.
            if (_list == null || _list.RowCount != VisibleRows())
                BuildList();
            _list.SetItemCount(_labels.Length);
            FillRows();
        }

        /// <summary>设置选中项；越界按未选择 (-1) 处理。notify 为 true 且值有变化时回调 OnValueChanged。</summary>
        public void SetValue(int index, bool notify)
        {
            int v = index >= 0 && index < _labels.Length ? index : -1;
            bool changed = v != _value;
            _value = v;
            RefreshPill();
            FillRows();
            if (notify && changed && OnValueChanged != null) OnValueChanged(v);
        }

        /// <summary>收起选项列表（未展开时无操作）。</summary>
        public void Close()
        {
            IsOpen = false;
            if (_popup != null && _popup.gameObject.activeSelf) _popup.gameObject.SetActive(false);
        }

        private void Toggle()
        {
            if (IsOpen)
            {
                Close();
                return;
            }
            if (_popup == null || _labels.Length == 0) return;
            IsOpen = true;
            // Last sibling in the parent, so the list draws above the controls placed after it.
            _root.SetAsLastSibling();
            _popup.gameObject.SetActive(true);
            FillRows();
        }

        private void Update()
        {
            if (IsOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        private void OnDisable()
        {
            // Hidden together with its page: the list counts as closed, and OnEnable hides the
            // popup object itself (its active flag cannot be changed while the parent deactivates).
            IsOpen = false;
        }

        private void OnEnable()
        {
            if (!IsOpen && _popup != null && _popup.gameObject.activeSelf) _popup.gameObject.SetActive(false);
        }

        private void BuildPopup()
        {
            Image bg = PeakWindowStyle.CreateSurface(_root, _root.name + "List", PeakWindowStyle.WindowFill, 8);
            // The list background catches clicks on its border, so they do not reach controls below.
            bg.raycastTarget = true;
            _popup = bg.rectTransform;
            BuildList();
            _list.SetItemCount(_labels.Length);
            FillRows();
            _popup.gameObject.SetActive(false);
        }

        private int VisibleRows()
        {
            return Mathf.Clamp(_labels.Length, 1, MaxVisibleRows);
        }

        /// <summary>列表高度随选项数变化，最多 MaxVisibleRows 行，多出的滚动显示。</summary>
        private void BuildList()
        {
            int rows = VisibleRows();
            NativeUiFactory.Place(_popup, 0f, _height + ListGap, _width, rows * _rowH + ListPad * 2f);
            if (_list != null) Destroy(_list.gameObject);
            _cells.Clear();
            _list = PcsrScrollList.Create(_popup, "Options", ListPad, ListPad, _width - ListPad * 2f,
                rows * _rowH, _rowH);
            _list.SetRowBinder(BindRow);
            _list.SetClickHandler(Choose);
            _list.SetScrollChangedHandler(FillRows);
        }

        private void BindRow(int slot, RectTransform row)
        {
            while (_cells.Count <= slot) _cells.Add(null);
            if (_cells[slot] != null) return;
            var cell = UiKit.CreateText(row, "Label", "", _fontSize, PeakWindowStyle.TextPrimary,
                10f, 0f, _width - ListPad * 2f - 20f, _rowH, false);
            cell.overflowMode = TextOverflowModes.Ellipsis;
            _cells[slot] = cell;
        }

        /// <summary>把当前滚动窗口内的选项写进各行；选中项加粗并用强调色。</summary>
        private void FillRows()
        {
            if (_list == null) return;
            int start = _list.VisibleStartIndex;
            for (int i = 0; i < _cells.Count; i++)
            {
                var cell = _cells[i];
                if (cell == null) continue;
                int index = start + i;
                string label = index < _labels.Length ? (_labels[index] ?? "") : "";
                cell.text = index == _value ? PcsrColors.WrapBold(PcsrColors.AccentBlue, label) : label;
            }
        }

        private void Choose(int index)
        {
            Close();
            SetValue(index, true);
        }

        private void RefreshPill()
        {
            if (_pill == null) return;
            string label = _value >= 0 && _value < _labels.Length ? (_labels[_value] ?? "") : "—";
            PeakWindowStyle.SetPillText(_pill, label + "  ▼");
        }
    }
}
