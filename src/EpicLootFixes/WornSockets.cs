/*
 * Patches Epic Loot's SocketOverlayInput.TryGetPressTarget with a postfix that supplies a target
 * only when Epic Loot found none. With the mouse it takes the item under the pointer in CDEV's
 * equipment grid; with a gamepad it takes the grid's selected item when its UI group is active and
 * the shortcut was pressed. The grid is looked up by reflection once and used only while it is
 * visible.
 */
namespace EpicLootFixes;

using System;
using System.Reflection;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using FentetorCore;

// Epic Loot's socket shortcut also picks the gear in CDEV Equipment Slots' equipment panel.
internal static class WornSockets {
	private static ConfigEntry<bool>? _enabled;
	/// <summary>
	/// Makes the CDEV lookup happen once; without CDEV, _cdevGrid stays null and CdevGrid keeps
	/// returning null.
	/// </summary>
	private static bool _resolved;
	private static FieldInfo? _cdevGrid;
	private static MethodInfo? _gamepadPressed;

	internal static void Bind(ModuleConfig config) {
		_enabled = config.Bind("Sockets", "Sockets on worn gear", true, "Epic Loot's socket shortcut also works on the gear in CDEV Equipment Slots' equipment panel (everything you wear sits there), so you can change its shards without taking it off. Without CDEV nothing changes.");
	}

	internal static void Patch(Harmony harmony, ManualLogSource log) {
		Type? input = AccessTools.TypeByName("EpicLoot.ShardStones.SocketOverlayInput");
		MethodInfo? target = input != null ? AccessTools.Method(input, "TryGetPressTarget") : null;
		if (target == null) {
			log.LogWarning("Sockets on worn gear is off: this Epic Loot version has no socket shortcut we know.");
			return;
		}
		// May stay null, in which case the gamepad path is skipped.
		_gamepadPressed = AccessTools.Method(input, "GamepadPressed");
		harmony.Patch(target, postfix: new HarmonyMethod(typeof(WornSockets), nameof(AlsoWorn)));
	}

	// the equipment panel's grid, only while it is shown
	private static InventoryGrid? CdevGrid() {
		if (!_resolved) {
			_resolved = true;
			Type? panel = AccessTools.TypeByName("CDEV.EquipmentSlots.SlotPanel");
			_cdevGrid = panel != null ? AccessTools.Field(panel, "Grid") : null;
		}
		InventoryGrid? grid = _cdevGrid?.GetValue(null) as InventoryGrid;
		if (grid == null || !grid.gameObject.activeInHierarchy) { return null; }
		return grid;
	}

	private static void AlsoWorn(InventoryGui gui, ref bool __result, ref ItemDrop.ItemData item, ref bool gamepad) {
		if (!_enabled!.Value || gui == null) { return; }
		// Epic Loot already found its target.
		if (__result && item != null) { return; }
		InventoryGrid? grid = CdevGrid();
		if (grid == null) { return; }
		// A press with no item means the mouse shortcut fired over something Epic Loot does not
		// handle; the pointer is rounded to whole pixels for the grid lookup.
		if (__result && !gamepad) {
			Vector3 pointer = ZInput.pointerPosition;
			item = grid.GetItem(new Vector2i(Mathf.RoundToInt(pointer.x), Mathf.RoundToInt(pointer.y)));
			return;
		}
		// No press was seen at all: the gamepad path reports one only when the panel's UI group
		// has focus and GamepadPressed returns true, and sets gamepad so the caller treats it as a
		// gamepad target.
		if (!__result && grid.m_uiGroup != null && grid.m_uiGroup.IsActive && _gamepadPressed != null && (bool) _gamepadPressed.Invoke(null, null)) {
			item = grid.GetGamepadSelectedItem();
			gamepad = true;
			__result = true;
		}
	}
}
