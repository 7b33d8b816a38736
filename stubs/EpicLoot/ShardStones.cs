// Stand-in for the Epic Loot mod's shardstones and sockets, written for this project from the
// bundle's callers: which shard a shardstone holds, whether it may go into an item (free socket,
// no clashing effect), socketing it, the socket window, and the key press that opens it over
// the inventory.
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot.ShardStones
{
    public enum ShardType { None, Red, Green, Blue, Purple }

    public static class ShardSocketManager
    {
        // The effect a shardstone puts into a socket of the equipment.
        public static bool ResolveSocketedEffect(ItemDrop.ItemData equipment, ItemDrop.ItemData input, out string effectType, out ShardType shardType, out float effectValue)
        {
            effectType = null;
            shardType = ShardType.None;
            effectValue = 0f;
            if (equipment == null || input == null || !input.IsMagic(out MagicItem shard) || shard.ShardType == ShardType.None || shard.Effects.Count == 0) return false;
            effectType = shard.Effects[0].EffectType;
            shardType = shard.ShardType;
            effectValue = shard.Effects[0].EffectValue;
            return true;
        }

        // The shard's effect does not clash with any effect the equipment has.
        public static bool CanCoexist(ItemDrop.ItemData equipment, ItemDrop.ItemData input)
        {
            if (!ResolveSocketedEffect(equipment, input, out string effectType, out _, out _) || !equipment.IsMagic(out MagicItem magicItem)) return false;
            var requirements = MagicItemEffectDefinitions.Get(effectType)?.Requirements;
            if (requirements != null && !requirements.CheckRequirements(equipment, magicItem, out _, out _, effectType, false, true, true, false)) return false;
            return MagicItemEffectRequirements.FindEffectExcluding(magicItem, effectType) == null;
        }

        public static bool CanSocket(ItemDrop.ItemData equipment, ItemDrop.ItemData input)
        {
            return equipment != null && equipment.IsSocketable() && equipment.IsMagic(out MagicItem magicItem)
                && magicItem.Sockets.Count < magicItem.SocketCount && CanCoexist(equipment, input);
        }

        public static bool AddShard(ItemDrop.ItemData equipment, ItemDrop.ItemData input)
        {
            if (!CanSocket(equipment, input) || !ResolveSocketedEffect(equipment, input, out string effectType, out _, out float effectValue)) return false;
            var magicItem = equipment.GetMagicItem();
            magicItem.Sockets.Add(new MagicItemEffect(effectType, effectValue));
            equipment.SaveMagicItem(magicItem);
            return true;
        }
    }

    // The socket window, open for one item at a time.
    public static class ShardUI
    {
        private static ItemDrop.ItemData _item;

        public static void Open(ItemDrop.ItemData item)
        {
            _item = item;
        }

        public static bool IsOpenFor(ItemDrop.ItemData item)
        {
            return _item != null && _item == item;
        }

        public static void Close()
        {
            _item = null;
        }
    }

    // The socket shortcut: middle click on an item of the inventory, or the gamepad's Y on the selected one.
    public static class SocketOverlayInput
    {
        private const KeyCode MouseKey = KeyCode.Mouse2;
        private const KeyCode GamepadKey = KeyCode.JoystickButton3;

        public static bool GamepadPressed()
        {
            return UnityInput.Current.GetKeyDown(GamepadKey);
        }

        // True on a press: the item under the pointer (or none) for the mouse, the selected item
        // of the inventory grid while it has the gamepad.
        public static bool TryGetPressTarget(InventoryGui gui, out ItemDrop.ItemData item, out bool gamepad)
        {
            item = null;
            gamepad = false;
            var grid = gui != null ? gui.m_playerGrid : null;
            if (grid == null) return false;
            if (UnityInput.Current.GetKeyDown(MouseKey))
            {
                Vector3 pointer = ZInput.pointerPosition;
                item = grid.GetItem(new Vector2i(Mathf.RoundToInt(pointer.x), Mathf.RoundToInt(pointer.y)));
                return true;
            }
            if (grid.m_uiGroup != null && grid.m_uiGroup.IsActive && GamepadPressed())
            {
                item = grid.GetGamepadSelectedItem();
                gamepad = true;
                return true;
            }
            return false;
        }

        // On the inventory window's frame update, where the game has one, while the window is shown.
        [HarmonyPatch]
        public static class SocketOverlayInput_InventoryGui_Update_Patch
        {
            private static bool Prepare() => TargetMethod() != null;

            private static MethodBase TargetMethod() => AccessTools.Method(typeof(InventoryGui), "Update");

            private static void Postfix(InventoryGui __instance)
            {
                if (InventoryGui.IsVisible() && TryGetPressTarget(__instance, out var item, out _) && item != null && item.IsSocketable()) ShardUI.Open(item);
            }
        }
    }
}
