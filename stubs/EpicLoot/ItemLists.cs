// Stand-in for the Epic Loot mod's item lists, written for this project from the bundle's
// callers: a list of rows, each an item with a selected quantity, a Select All toggle, and the
// entries of the conversion recipes.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot_UnityLib
{
    /// <summary>
    /// Lists items as rows spaced 40 units apart from the top of a content area, where each row's
    /// selected quantity is set only to zero or to the item's whole stack, and clicking a row
    /// switches between the two. Select All fills or clears every active row without per-row
    /// notices, then refreshes the toggle once and tells the sacrifice panel; GetSelectedItems
    /// returns the rows with a quantity above zero and their amounts.
    /// </summary>
    public interface IListElement
    {
        ItemDrop.ItemData GetItem();
    }

    public class InventoryItemListElement : IListElement
    {
        public ItemDrop.ItemData Item;

        public ItemDrop.ItemData GetItem() => Item;
    }

    public class ConversionRecipeCostUnity
    {
        public ItemDrop.ItemData Item;
        public int Amount;
    }

    public class ConversionRecipeUnity
    {
        public ItemDrop.ItemData Product;
        public int Amount;
        public List<ConversionRecipeCostUnity> Cost = new List<ConversionRecipeCostUnity>();
    }

    public class MultiSelectItemList : MonoBehaviour
    {
        private const float RowHeight = 40f;

        public Toggle SelectAllToggle;
        private RectTransform _content;
        private SacrificeUI _panel;
        private readonly List<MultiSelectItemListElement> _elements = new List<MultiSelectItemListElement>();

        internal void SetUp(SacrificeUI panel)
        {
            _panel = panel;
            _content = UIBuild.Rect("Content", transform, Vector2.zero, Vector2.one, new Vector2(0f, 40f), Vector2.zero);
            SelectAllToggle = UIBuild.Toggle("SelectAllToggle", transform, "$mod_epicloot_selectall");
            UIBuild.Place(SelectAllToggle.transform, Vector2.zero, Vector2.zero, new Vector2(0f, 5f), new Vector2(200f, 35f));
            SelectAllToggle.onValueChanged.AddListener(SelectAll);
        }

        public void SetItems(List<IListElement> items)
        {
            foreach (var element in _elements) if (element != null) DestroyImmediate(element.gameObject);
            _elements.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                var row = UIBuild.Rect("Item", _content, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -RowHeight * (i + 1)), new Vector2(0f, -RowHeight * i));
                var element = row.gameObject.AddComponent<MultiSelectItemListElement>();
                element.SetUp(this, items[i]);
                _elements.Add(element);
            }
            RefreshSelectAllToggle();
        }

        // Rows the list shows, with their index among them.
        public void ForeachVisibleElement(Action<int, MultiSelectItemListElement> action)
        {
            int index = 0;
            foreach (var element in _elements.ToList())
                if (element != null && element.gameObject.activeSelf) action(index++, element);
        }

        public List<Tuple<T, int>> GetSelectedItems<T>() where T : class, IListElement
        {
            return _elements.Where(e => e != null && e.GetSelectedQuantity() > 0 && e.GetListElement() is T)
                .Select(e => Tuple.Create((T)e.GetListElement(), e.GetSelectedQuantity())).ToList();
        }

        public void RefreshSelectAllToggle()
        {
            var visible = new List<MultiSelectItemListElement>();
            ForeachVisibleElement((_, e) => visible.Add(e));
            SelectAllToggle.SetIsOnWithoutNotify(visible.Count > 0 && visible.All(e => e.IsMaxSelected()));
        }

        private void SelectAll(bool on)
        {
            ForeachVisibleElement((_, e) => { if (on) e.SelectMaxQuantity(true); else e.Deselect(true); });
            OnSelectionChanged();
        }

        internal void OnSelectionChanged()
        {
            RefreshSelectAllToggle();
            if (_panel != null) _panel.OnSelectionChanged();
        }
    }

    public class MultiSelectItemListElement : MonoBehaviour
    {
        private MultiSelectItemList _list;
        private IListElement _element;
        private TMP_Text _label;
        private int _selected;

        internal void SetUp(MultiSelectItemList list, IListElement element)
        {
            _list = list;
            _element = element;
            _label = UIBuild.Label("Label", transform, "");
            var button = gameObject.AddComponent<Button>();
            button.onClick.AddListener(() => { if (IsMaxSelected()) Deselect(false); else SelectMaxQuantity(false); });
            Refresh();
        }

        public IListElement GetListElement() => _element;

        public ItemDrop.ItemData GetItem() => _element?.GetItem();

        public int GetMax() => GetItem() != null ? GetItem().m_stack : 0;

        public int GetSelectedQuantity() => _selected;

        public bool IsMaxSelected() => GetMax() > 0 && _selected >= GetMax();

        public void SelectMaxQuantity(bool silent)
        {
            _selected = GetMax();
            Changed(silent);
        }

        public void Deselect(bool silent)
        {
            _selected = 0;
            Changed(silent);
        }

        private void Changed(bool silent)
        {
            Refresh();
            if (!silent && _list != null) _list.OnSelectionChanged();
        }

        private void Refresh()
        {
            var item = GetItem();
            if (_label != null) _label.text = item == null ? "" : (_selected > 0 ? _selected + "/" : "") + item.m_stack + " " + item.m_shared.m_name;
        }
    }
}
