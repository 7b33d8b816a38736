// Stand-in for the Epic Loot mod's enchanting window panels, written for this project from the
// bundle's callers: the panel base (main button, sound, progress bar, lock, paying and handing
// out items), the Sacrifice panel (sacrifice or identify the selected items of a list, by
// category) and the Storage panel (the table's storage and Deposit All).
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot_UnityLib
{
    public enum SacrificeCategory { All, Trophies, Gear, Shardstones, TableStorage }

    public class EnchantingTableUIPanelBase : MonoBehaviour
    {
        public Button MainButton;
        public AudioSource Audio;
        public AudioClip MainActionSFX;
        public GuiBar ProgressBar;
        // Set while a payment runs: the panel takes no other action.
        protected bool _locked;

        internal virtual void SetUp(EnchantingTableUI ui)
        {
            Audio = ui.Audio;
            // The clip made here is a single silent sample, so PlayMainActionSFX plays next to
            // nothing. In the mod, the panel plays the sound clip set on it.
            MainActionSFX = AudioClip.Create(name + "Action", 1, 1, 44100, false);
            UIBuild.At("Title", transform, 20f, 10f, 400f, 40f).gameObject.AddComponent<TextMeshProUGUI>().text = "$mod_epicloot_" + name.Replace("Content", "").ToLowerInvariant();
        }

        protected void PlayMainActionSFX()
        {
            if (Audio != null && MainActionSFX != null) Audio.PlayOneShot(MainActionSFX);
        }

        // Takes the payment and then calls onPaid with what was taken, or onFailed when it cannot be paid.
        protected void PayThen(InventoryManagement.Payment payment, Action<InventoryManagement.Receipt> onPaid, Action onFailed)
        {
            _locked = true;
            try
            {
                if (!InventoryManagement.Instance.CanPay(payment))
                {
                    onFailed?.Invoke();
                    return;
                }
                var receipt = InventoryManagement.Instance.Pay(payment);
                onPaid?.Invoke(receipt);
            }
            finally
            {
                _locked = false;
            }
        }

        // Into the local player's inventory, or at their feet when it is full.
        protected static void GiveItemsToPlayer(List<InventoryItemListElement> items)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            foreach (var item in items.Select(e => e.Item).Where(i => i != null && i.m_stack > 0))
            {
                if (!player.GetInventory().AddItem(item))
                    ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        protected static List<Tuple<ItemDrop.ItemData, int>> Paid(InventoryManagement.Receipt receipt)
        {
            return receipt.Paid.Where(l => l.Exact != null && l.Amount > 0).Select(l => Tuple.Create(l.Exact, l.Amount)).ToList();
        }
    }

    public class SacrificeUI : EnchantingTableUIPanelBase
    {
        public MultiSelectItemList AvailableItems;
        public TMP_Text Warning;
        public Toggle SacrificeToggle;
        public Toggle IdentifyToggle;
        public GameObject LevelDisplay;
        public EnchantBonus BonusPanel;
        private SacrificeCategory _category;
        private bool _identify;

        internal override void SetUp(EnchantingTableUI ui)
        {
            base.SetUp(ui);
            AvailableItems = UIBuild.At("AvailableItems", transform, 10f, 60f, 440f, 650f).gameObject.AddComponent<MultiSelectItemList>();
            AvailableItems.SetUp(this);
            SacrificeToggle = UIBuild.Toggle("SacrificeToggle", transform, "$mod_epicloot_sacrifice");
            UIBuild.Place(SacrificeToggle.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(480f, -50f), new Vector2(680f, -20f));
            SacrificeToggle.SetIsOnWithoutNotify(true);
            SacrificeToggle.onValueChanged.AddListener(on => { if (on) SacrificeModeSelected(); });
            IdentifyToggle = UIBuild.Toggle("IdentifyToggle", transform, "$mod_epicloot_identify");
            UIBuild.Place(IdentifyToggle.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(700f, -50f), new Vector2(900f, -20f));
            IdentifyToggle.onValueChanged.AddListener(on => { if (on) IdentifyModeSelected(); });

            var categories = UIBuild.At("SacrificeCategoryPanel", transform, 480f, 60f, 450f, 40f);
            var all = (SacrificeCategory[])Enum.GetValues(typeof(SacrificeCategory));
            for (int i = 0; i < all.Length; i++)
            {
                var category = all[i];
                var toggle = UIBuild.Toggle(category.ToString(), categories, "$mod_epicloot_sacrifice_" + category.ToString().ToLowerInvariant());
                UIBuild.Place(toggle.transform, Vector2.zero, Vector2.zero, new Vector2(90f * i, 0f), new Vector2(90f * i + 88f, 40f));
                toggle.SetIsOnWithoutNotify(category == _category);
                toggle.onValueChanged.AddListener(on => { if (on) { _category = category; RefreshAvailableItems(); } });
            }

            Warning = UIBuild.At("Warning", transform, 480f, 110f, 450f, 30f).gameObject.AddComponent<TextMeshProUGUI>();
            var card = UIBuild.Picture("FeatureStatusSmaller", transform, "item_card");
            UIBuild.Place(card.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(480f, -250f), new Vector2(930f, -150f));
            ProgressBar = UIBuild.At("ProgressBar", transform, 500f, 190f, 410f, 20f).gameObject.AddComponent<GuiBar>();
            LevelDisplay = UIBuild.At("LevelDisplay", transform, 480f, 560f, 450f, 30f).gameObject;
            UIBuild.Label("Text", LevelDisplay.transform, "$mod_epicloot_featurelevel");
            MainButton = UIBuild.Button("SacrificeButton", transform, "$mod_epicloot_sacrifice");
            UIBuild.Place(MainButton.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(605f, -650f), new Vector2(805f, -600f));
            // The click acts at once. ProgressBar is never filled and no countdown runs, unlike
            // the mod's panels, which fill the bar over a short countdown before the main action.
            MainButton.onClick.AddListener(() => { if (_identify) IdentifyItems(); else SacrificeItems(); });
            BonusPanel = UIBuild.At("Bonus", transform, 605f, 660f, 200f, 40f).gameObject.AddComponent<EnchantBonus>();
            UIBuild.Label("Text", BonusPanel.transform, "$mod_epicloot_bonus");
            BonusPanel.gameObject.SetActive(false);
        }

        private void OnEnable()
        {
            if (AvailableItems != null) RefreshAvailableItems();
        }

        // The main button is re-checked each frame, so a silent change of the selection shows too.
        private void Update()
        {
            if (AvailableItems != null) OnSelectionChanged();
        }

        public void RefreshAvailableItems()
        {
            var items = _identify ? EnchantingUIController.GetUnidentifiedItems() : EnchantingUIController.GetSacrificeItems(_category);
            AvailableItems.SetItems(items.Cast<IListElement>().ToList());
            Warning.text = _identify ? "$mod_epicloot_identify_warning" : "$mod_epicloot_sacrifice_warning";
            OnSelectionChanged();
        }

        internal void OnSelectionChanged()
        {
            MainButton.interactable = !_locked && AvailableItems.GetSelectedItems<InventoryItemListElement>().Count > 0;
        }

        public void SacrificeModeSelected()
        {
            _identify = false;
            SacrificeToggle.SetIsOnWithoutNotify(true);
            IdentifyToggle.SetIsOnWithoutNotify(false);
            RefreshAvailableItems();
        }

        public void IdentifyModeSelected()
        {
            _identify = true;
            SacrificeToggle.SetIsOnWithoutNotify(false);
            IdentifyToggle.SetIsOnWithoutNotify(true);
            RefreshAvailableItems();
        }

        private InventoryManagement.Payment SelectionPayment()
        {
            return new InventoryManagement.Payment
            {
                Lines = AvailableItems.GetSelectedItems<InventoryItemListElement>()
                    .Select(s => new InventoryManagement.Line { Exact = s.Item1.Item, Amount = s.Item2 }).ToList()
            };
        }

        // The selected items are taken and their products given, all doubled at the table's chance.
        public void SacrificeItems()
        {
            var payment = SelectionPayment();
            if (_locked || payment.Lines.Count == 0) return;
            var table = EnchantingTableUI.instance != null ? EnchantingTableUI.instance.SourceTable : null;
            float chance = table != null ? table.GetFeatureCurrentValue(EnchantingFeature.Sacrifice).Item1 / 100f : 0f;
            bool doubled = !float.IsNaN(chance) && UnityEngine.Random.value < chance;
            PayThen(payment, receipt =>
            {
                var products = EnchantingUIController.GetSacrificeProducts(Paid(receipt));
                if (doubled)
                {
                    foreach (var product in products) product.Item.m_stack *= 2;
                    BonusPanel.Show();
                    EnchantingTableUI.instance?.PlayEnchantBonusSFX();
                }
                GiveItemsToPlayer(products);
                PlayMainActionSFX();
                RefreshAvailableItems();
            }, RefreshAvailableItems);
        }

        // The selected unidentified items are taken and given back identified.
        public void IdentifyItems()
        {
            var payment = SelectionPayment();
            if (_locked || payment.Lines.Count == 0) return;
            PayThen(payment, receipt =>
            {
                GiveItemsToPlayer(EnchantingUIController.LootRollSelectedItems(Paid(receipt)));
                PlayMainActionSFX();
                RefreshAvailableItems();
            }, RefreshAvailableItems);
        }
    }

    public class StashUI : EnchantingTableUIPanelBase
    {
        private EnchantingTableStash _stash;
        private TMP_Text _contents;

        internal override void SetUp(EnchantingTableUI ui)
        {
            base.SetUp(ui);
            _contents = UIBuild.At("Contents", transform, 20f, 60f, 900f, 520f).gameObject.AddComponent<TextMeshProUGUI>();
            var buttons = UIBuild.At("Buttons", transform, 370f, 600f, 200f, 110f);
            MainButton = UIBuild.Button("DepositAllButton", buttons, "$mod_epicloot_storage_depositall");
            UIBuild.Place(MainButton.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -50f), new Vector2(200f, 0f));
            MainButton.onClick.AddListener(DepositAll);
        }

        private void OnEnable()
        {
            _stash = EnchantingTableUI.instance != null && EnchantingTableUI.instance.SourceTable != null ? EnchantingTableUI.instance.SourceTable.Stash : null;
            if (MainButton != null) Refresh();
        }

        public void Refresh()
        {
            MainButton.interactable = _stash != null && _stash.CanDeposit;
            _contents.text = _stash == null ? "" : string.Join("\n", _stash.Snapshot().Select(i => i.m_shared.m_name + " x" + i.m_stack));
        }

        // Every enchanting material and shardstone the player carries, as far as the room allows.
        private void DepositAll()
        {
            var player = Player.m_localPlayer;
            if (player == null || _stash == null || !_stash.CanDeposit || !_stash.HasAccess(true)) return;
            var requested = new Dictionary<string, int>();
            foreach (var item in player.GetInventory().GetAllItems().ToList())
            {
                string prefab = StashCatalog.IsStashable(item) && !item.m_equipped ? StashCatalog.GetPrefabName(item) : null;
                if (prefab == null) continue;
                requested.TryGetValue(prefab, out int wanted);
                int take = Mathf.Min(item.m_stack, _stash.GetRoom(prefab) == int.MaxValue ? item.m_stack : _stash.GetRoom(prefab) - wanted);
                if (take <= 0) continue;
                player.GetInventory().RemoveItem(item, take);
                requested[prefab] = wanted + take;
            }
            if (requested.Count == 0) return;
            _stash.Send(requested, applied => EnchantingTableStash.RefundUnapplied(requested, applied));
            PlayMainActionSFX();
            Refresh();
        }
    }
}
