/*
 * Adds a "Deposit from nearby chests" button to the enchanting table's Storage tab, which moves
 * stashable items out of nearby containers and into the table's storage. Patch looks up the
 * stash's Send and RefundUnapplied methods and StashUI's OnEnable and Refresh by reflection, and
 * registers the postfixes only when all of them are found. The OnEnable postfix clones the tab's
 * main button once and reuses it after that. The Refresh postfix sets whether the clone can be
 * clicked. Deposit first removes items from the chests and totals them by prefab name, then hands
 * that total to Send.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EpicLootStorageMaterials;

/// <summary>
/// A "Deposit from nearby chests" button under the Storage tab's "Deposit All": moves enchanting
/// materials and shardstones from nearby chests (Range) into the table's Storage, up to the room
/// its Storage level allows, and the chests keep the rest.
///
/// Purely additive: nothing saved. Disable it and the button is hidden.
/// </summary>
internal static class DepositFromChests
{
    private const string ButtonName = "DepositFromChestsButton";

    private static ConfigEntry<bool> _enabled = null!;
    private static ManualLogSource? _log;
    /// <summary>
    /// The UI's private stash is read through this field by both UpdateButton and Deposit.
    /// </summary>
    private static readonly FieldInfo StashField = AccessTools.Field(typeof(StashUI), "_stash");
    private static MethodInfo? _send;
    private static MethodInfo? _refund;

    internal static void Bind(ModuleConfig config)
    {
        _enabled = config.Bind("General", "Deposit from nearby chests button", true,
            "A \"Deposit from nearby chests\" button under the Storage tab's Deposit All: moves enchanting " +
            "materials and shardstones from nearby chests (Range) into the table's Storage, up to the " +
            "room its Storage level allows. The rest stays in the chests.");
    }

    internal static void Patch(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        _send = AccessTools.Method(typeof(EnchantingTableStash), "Send");
        _refund = AccessTools.Method(typeof(EnchantingTableStash), "RefundUnapplied");
        var onEnable = AccessTools.Method(typeof(StashUI), "OnEnable");
        var refresh = AccessTools.Method(typeof(StashUI), nameof(StashUI.Refresh));
        // If any lookup fails, no postfix is registered and the button never appears. This is also
        // why Deposit can use _send and _refund with the null-forgiving operator.
        if (_send == null || _refund == null || onEnable == null || refresh == null || StashField == null)
        {
            log.LogInfo("Deposit from nearby chests is off: Epic Loot's table storage was not found.");
            return;
        }

        harmony.Patch(onEnable, postfix: new HarmonyMethod(typeof(DepositFromChests), nameof(AddButton)));
        harmony.Patch(refresh, postfix: new HarmonyMethod(typeof(DepositFromChests), nameof(UpdateButton)));
    }

    // Adds the button under the Storage tab's main button, or shows or hides it when it is
    // already there.
    private static void AddButton(StashUI __instance)
    {
        try
        {
            var main = __instance.MainButton;
            if (main == null) return;

            var row = main.transform.parent;
            // Looking the button up by name means each later OnEnable reuses the existing clone
            // instead of stacking another copy.
            var existing = row.Find(ButtonName);
            if (existing != null)
            {
                existing.gameObject.SetActive(_enabled.Value);
                UpdateButton(__instance);
                return;
            }

            // When the option is off on the first enable, no clone is made. It is created on a
            // later OnEnable once the option is on.
            if (!_enabled.Value) return;

            var clone = Object.Instantiate(main.gameObject, row, false);
            clone.name = ButtonName;

            // The copy goes under the main button; its hints are hidden, they belong to the
            // button it is copied from.
            var rect = (RectTransform)clone.transform;
            var mainRect = (RectTransform)main.transform;
            // For example, if the main button is 40 units tall, the clone sits 46 units below it,
            // which leaves a 6-unit gap.
            rect.anchoredPosition = mainRect.anchoredPosition - new Vector2(0f, mainRect.rect.height + 6f);
            for (var i = 0; i < clone.transform.childCount; i++)
            {
                var child = clone.transform.GetChild(i);
                if (child.name.StartsWith("Hint", StringComparison.Ordinal)) child.gameObject.SetActive(false);
            }

            foreach (var text in clone.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text.GetComponent<GamepadGlyph>() != null) continue; // the key glyph next to it
                text.text = "Deposit from nearby chests";
            }

            var button = clone.GetComponent<Button>();
            // A fresh event drops the listeners copied from the main button, so a click runs only
            // Deposit.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Deposit(__instance));

            UpdateButton(__instance);
        }
        catch (Exception ex)
        {
            _log?.LogWarning("Could not add the Deposit from nearby chests button: " + ex.Message);
        }
    }

    private static void UpdateButton(StashUI __instance)
    {
        var button = __instance.MainButton != null
            ? __instance.MainButton.transform.parent.Find(ButtonName)?.GetComponent<Button>()
            : null;
        if (button == null) return;

        var stash = StashField.GetValue(__instance) as EnchantingTableStash;
        // The button stays clickable only when the stash exists, allows deposits and passes the
        // non-interactive access check.
        button.interactable = stash != null && stash.CanDeposit && stash.HasAccess(false);
    }

    private static void Deposit(StashUI ui)
    {
        try
        {
            var player = Player.m_localPlayer;
            var stash = StashField.GetValue(ui) as EnchantingTableStash;
            if (player == null || stash == null || !stash.CanDeposit) return;

            if (!stash.HasAccess(true))
            {
                player.Message(MessageHud.MessageType.Center, "$mod_epicloot_storage_warded");
                return;
            }

            if (ui.Audio != null && ui.MainActionSFX != null) ui.Audio.PlayOneShot(ui.MainActionSFX);

            // What is taken out of the chests, per item.
            var requested = new Dictionary<string, int>();
            var moved = 0;

            foreach (var container in Plugin.ChestsNear(player))
            {
                var inventory = container.GetInventory();
                // The loop iterates over a copy because RemoveItem changes the inventory during
                // the loop.
                foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    if (item?.m_shared == null || item.m_stack <= 0) continue;
                    if (!StashCatalog.IsStashable(item)) continue;

                    var name = StashCatalog.GetPrefabName(item);
                    if (name == null) continue;

                    // "wanted" is how much of this item earlier chests have already given in this
                    // pass, so the room left is shared across all chests.
                    requested.TryGetValue(name, out var wanted);
                    var room = stash.GetRoom(name);
                    // For example, with room 50, 30 already taken and a stack of 40, take is
                    // min(40, 20), which is 20. When room is int.MaxValue, the whole stack is
                    // taken without any subtraction.
                    var take = room == int.MaxValue ? item.m_stack : Mathf.Min(item.m_stack, room - wanted);
                    if (take <= 0) continue;

                    // The items leave the chest before Send is called. "requested" keeps the full
                    // amount taken so the callback can compare it with what was applied.
                    inventory.RemoveItem(item, take);
                    requested[name] = wanted + take;
                    moved += take;
                }
            }

            if (moved == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$mod_epicloot_storage_nothingtodeposit");
                return;
            }

            // The callback passes both the requested and applied dictionaries to the static
            // RefundUnapplied, so it is invoked with a null target.
            _send!.Invoke(stash, new object[]
            {
                requested,
                new Action<Dictionary<string, int>>(applied => _refund!.Invoke(null, new object[] { requested, applied }))
            });

            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$mod_epicloot_storage_deposited", moved.ToString()));
            // Refresh also fires the UpdateButton postfix, so the button's clickable state is
            // re-evaluated after the deposit.
            ui.Refresh();
        }
        catch (Exception ex)
        {
            _log?.LogWarning("Deposit from nearby chests failed: " + ex.Message);
        }
    }
}
