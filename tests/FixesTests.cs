/*
 * Checks the Epic Loot fixes module against Epic Loot's own types with the bundle booted. The
 * areas covered are effect availability and weights, summon limits, augment choices, eitr costs,
 * tooltip order and totals, the socket shortcut, and Lucky Loot drops and messages. Setting binds
 * or reuses an entry in the module's config and assigns its value, so a test can change a setting
 * partway through and see the result. Helpers make Magic-rarity items with chosen effects, equip
 * them, and build creatures and birds whose drops are counted. The Lucky Loot tests place a wearer
 * of a lucky helmet with value 100 near the drop source.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.ShardStones;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    public class FixesTests
    {
        /// <summary>
        /// BepInEx's Bind returns the existing entry when section and key are already bound, and
        /// its default does not replace a saved value. That is why the value is assigned explicitly
        /// afterwards.
        /// </summary>
        static ConfigEntry<T> Setting<T>(string section, string key, T value)
        {
            var entry = Bundle.Module<EpicLootFixes.Plugin>().Config.Bind(section, key, value);
            entry.Value = value;
            return entry;
        }

        /// <summary>
        /// Always Magic rarity, with exactly the listed effects in the given order.
        /// </summary>
        static ItemDrop.ItemData Magic(string name, ItemType type, params (string type, float value)[] effects)
        {
            var item = World.Item(name, 1, type, 1);
            var magic = new MagicItem { Rarity = ItemRarity.Magic };
            foreach (var (effect, value) in effects) magic.Effects.Add(new MagicItemEffect(effect, value));
            item.SaveMagicItem(magic);
            return item;
        }

        static ItemDrop.ItemData Wear(Player player, ItemDrop.ItemData item)
        {
            player.GetInventory().AddItem(item);
            player.EquipItem(item);
            return item;
        }

        /// <summary>
        /// A separate Player object at a chosen position wearing a helmet with the given Lucky Loot
        /// value. Moving it decides whether its luck reaches a drop.
        /// </summary>
        static Player Wearer(Vector3 at, float lucky)
        {
            var player = new GameObject("Wearer").AddComponent<Player>();
            player.transform.position = at;
            Wear(player, Magic("LuckyHelmet", ItemType.Helmet, (MagicEffectType.LuckyLoot, lucky)));
            return player;
        }

        static MagicItemEffectDefinition Def(string type) => MagicItemEffectDefinitions.Get(type);

        [Fact]
        public void DamageStackingAndShotCost()
        {
            Bundle.Boot();
            var sword = Magic("Greatsword", ItemType.TwoHandedWeapon, ("AddFireDamage", 5f));
            // Rebuilt on every call, so it reflects the settings at that moment.
            List<string> Available() => MagicItemEffectDefinitions.GetAvailableEffects(sword, sword.GetMagicItem()).Select(d => d.Type).ToList();

            Assert.Contains("AddFireDamage", Available());
            Assert.Contains("AddFrostDamage", Available());
            // With the module's defaults, both shots weigh 4 and TripleBowShot has CostScale 0.
            // Turning Normal cost off gives DoubleMagicShot weight 2 and CostScale 1.
            Assert.Equal(4f, Def("DoubleMagicShot").SelectionWeight);
            Assert.Equal(4f, Def("TripleBowShot").SelectionWeight);
            Assert.Equal(0f, Def("TripleBowShot").Config["CostScale"]);

            // Setting true and then false makes the value actually change, so whatever reacts to
            // the change runs before the checks.
            Setting("Damage stacking", "Damage effects stack", true).Value = false;
            Setting("Double and Triple Shot", "Normal cost", true).Value = false;
            Assert.DoesNotContain("AddFireDamage", Available());
            Assert.DoesNotContain("AddFrostDamage", Available());
            Assert.Equal(2f, Def("DoubleMagicShot").SelectionWeight);
            Assert.Equal(1f, Def("DoubleMagicShot").Config["CostScale"]);

            // Definitions loaded again get the settings again; the cost off removes a CostScale they never had.
            Setting("Damage stacking", "Damage effects stack", false).Value = true;
            Setting("Double and Triple Shot", "Normal cost", false).Value = true;
            // Loading new definitions with stacking on drops the fire/frost exclusion but keeps
            // ModifyArmor, and leaves ExclusiveSelf false. DoubleMagicShot's weight of 2 in the
            // data becomes 4, and a CostScale of 0 is added.
            MagicItemEffectDefinitions.Initialize(new[]
            {
                new MagicItemEffectDefinition { Type = "AddFireDamage", Requirements = { ExclusiveEffectTypes = { "AddFrostDamage", "ModifyArmor" } } },
                new MagicItemEffectDefinition { Type = "DoubleMagicShot", SelectionWeight = 2f },
            });
            Assert.Equal(new[] { "ModifyArmor" }, Def("AddFireDamage").Requirements.ExclusiveEffectTypes);
            Assert.False(Def("AddFireDamage").Requirements.ExclusiveSelf);
            Assert.Equal(4f, Def("DoubleMagicShot").SelectionWeight);
            Assert.Equal(0f, Def("DoubleMagicShot").Config["CostScale"]);
            // Turning Normal cost off now removes the key rather than writing 1, because these
            // definitions never had a CostScale of their own.
            Setting("Double and Triple Shot", "Normal cost", true).Value = false;
            Assert.False(Def("DoubleMagicShot").Config.ContainsKey("CostScale"));
        }

        [Fact]
        public void DoubleMagicShotDoublesSummonLimit()
        {
            Bundle.Boot();
            // Setup doubles m_maxSpawned from 10 to 20 only when the item carries DoubleMagicShot;
            // the plain staff keeps 10.
            var staff = Magic("StaffRoots", ItemType.TwoHandedWeapon, ("DoubleMagicShot", 0f));
            var plain = World.Item("StaffPlain", 1, ItemType.TwoHandedWeapon, 1);

            var doubled = new GameObject("Roots").AddComponent<SpawnAbility>();
            doubled.m_maxSpawned = 10;
            doubled.Setup(null, Vector3.zero, staff, null);
            var normal = new GameObject("Roots").AddComponent<SpawnAbility>();
            normal.m_maxSpawned = 10;
            normal.Setup(null, Vector3.zero, plain, null);

            Assert.Equal(20, doubled.m_maxSpawned);
            Assert.Equal(10, normal.m_maxSpawned);
        }

        [Fact]
        public void AugmentNeverOffersTheSameUnchangeableEffect()
        {
            Bundle.Boot();
            // Lists the effect types LootRoller offers as replacements for the effect at index 0.
            List<string> Choices(ItemDrop.ItemData item) =>
                LootRoller.RollAugmentEffects(item, item.GetMagicItem(), 0).Select(e => e.EffectType).ToList();

            // Neither a valueless effect (AutoMead) nor a fixed-value one (AddCarryWeight at 25,
            // before it is given a range) is offered as a replacement for itself. Once MaxValue 50
            // gives AddCarryWeight a range, it can be offered again.
            var valueless = Magic("Belt", ItemType.Utility, ("AutoMead", 0f));
            Assert.Equal(new[] { "AddCarryWeight" }, Choices(valueless));
            var fixedValue = Magic("Belt", ItemType.Utility, ("AddCarryWeight", 25f));
            Assert.Equal(new[] { "AutoMead" }, Choices(fixedValue));

            Def("AddCarryWeight").ValuesPerRarity.Magic.MaxValue = 50f;
            var ranged = Magic("Belt", ItemType.Utility, ("AddCarryWeight", 30f));
            Assert.Contains("AddCarryWeight", Choices(ranged));
        }

        [Fact]
        public void ReduceEitrCostCheckAndTooltip()
        {
            Bundle.Boot();
            var player = World.Player();
            player.m_eitr = 25f;
            Wear(player, Magic("Hood", ItemType.Helmet, (MagicEffectType.ReduceEitrCost, 30f)));

            Assert.True(player.HaveEitr(30f)); // 30 - 30% = 21
            // 40 less 30% is 28, which is more than the 25 eitr the player has.
            Assert.False(player.HaveEitr(40f));

            var staff = Magic("StaffFire", ItemType.TwoHandedWeapon, (MagicEffectType.ReduceEitrCost, 20f));
            staff.m_shared.m_attack.m_attackEitr = 30f;
            // The 15 shown equals 30 less 50%, which matches the worn hood's 30% added to the
            // staff's own 20%.
            var tooltip = staff.GetTooltip();
            Assert.Contains("$item_eitruse: <color=orange>30</color> ($item_total:<color=#add8e6ff>15</color>)", tooltip);
        }

        [Fact]
        public void DartingThoughtsPenaltyStopsAtLimit()
        {
            Bundle.Boot();
            var player = World.Player();
            player.m_maxEitr = 200f;
            Wear(player, Magic("Robe", ItemType.Chest, (MagicEffectType.DartingThoughts, 213f)));

            // With max eitr 200, a Darting Thoughts value of 213 is held to the default limit,
            // leaving 50 (a 75% cut). Raising the limit to 100% lets the penalty reach 0.
            Assert.Equal(50f, player.GetMaxEitr(), 3);
            Setting("Darting Thoughts", "Max eitr penalty limit (%)", 100);
            Assert.Equal(0f, player.GetMaxEitr(), 3);
        }

        [Fact]
        public void TooltipEffectsSortedByStarsThenName()
        {
            Bundle.Boot();
            // The effects are added out of order, so only the sort can produce the expected
            // sequence.
            var helmet = Magic("Helm", ItemType.Helmet,
                ("Glowing", 0f), ("ModifyArmor", 5f), (MagicEffectType.DartingThoughts, 20f), ("AddFireDamage", 5f), (MagicEffectType.LuckyLoot, 2f));

            var order = TooltipGatherer.GatherEffects(helmet).Select(e => e.EffectType);

            // 3 stars, then 1 star (AddFire.. before Darting..), then none ("+5% armor" before "Glowing").
            Assert.Equal(new[] { MagicEffectType.LuckyLoot, "AddFireDamage", MagicEffectType.DartingThoughts, "ModifyArmor", "Glowing" }, order);
        }

        [Fact]
        public void ExtraStarsRaiseTierOnly()
        {
            Bundle.Boot();
            Assert.Equal(2, MagicEffectRarity.GetTier(Def("DoubleMagicShot")));

            // Extra stars takes comma-separated name:count pairs, and entries that do not parse
            // (Glowing:x, bad) are skipped. With this list, DoubleMagicShot falls from 2 to 1,
            // LuckyLoot reaches 3, ModifyArmor reaches 2, and Glowing stays 0.
            Setting("Tooltip", "Extra stars", "Glowing:x, bad,LuckyLoot:1, ModifyArmor:2");
            Assert.Equal(1, MagicEffectRarity.GetTier(Def("DoubleMagicShot")));
            Assert.Equal(3, MagicEffectRarity.GetTier(Def(MagicEffectType.LuckyLoot)));
            Assert.Equal(0, MagicEffectRarity.GetTier(Def("Glowing")));
            Assert.Equal(2, MagicEffectRarity.GetTier(Def("ModifyArmor")));
        }

        [Fact]
        public void LuckyLootTotalInWornTooltip()
        {
            Bundle.Boot();
            var player = World.Player();
            var helmet = Wear(player, Magic("Helm", ItemType.Helmet, (MagicEffectType.LuckyLoot, 5f)));
            // One worn Lucky Loot piece shows no total; the total line appears once a second piece
            // is worn.
            Assert.DoesNotContain("All your Lucky Loot", helmet.GetTooltip());

            var chest = Wear(player, Magic("Chest", ItemType.Chest, (MagicEffectType.LuckyLoot, 6f)));
            // 5 + 6 = 11% over two shards.
            Assert.Contains("All your Lucky Loot (2 shards): 11% chance of 3x drops, 1-3 extra magic rolls", helmet.GetTooltip());

            var magic = chest.GetMagicItem();
            // 5 + 95 = 100 shows as a 100% chance with the 10x cap marked (max).
            magic.Effects[0].EffectValue = 95f;
            chest.SaveMagicItem(magic);
            Assert.Contains("100% chance of 10x drops (max), 1-3", helmet.GetTooltip());
        }

        [Fact]
        public void SocketShortcutFindsWornGear()
        {
            Bundle.Boot();
            // Closed first so IsOpenFor reflects only what this test opens.
            ShardUI.Close();
            World.Player();
            var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            gui.m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
            gui.Show(null);
            var panel = new GameObject("EquipmentPanel");
            panel.transform.position = new Vector3(1000f, 500f, 0f);
            var grid = panel.AddComponent<InventoryGrid>();
            grid.m_inventory = new Inventory("Equipment", null, 2, 4);
            grid.m_uiGroup = panel.AddComponent<UIGroupHandler>();
            var helmet = Magic("Helm", ItemType.Helmet, ("ModifyArmor", 5f));
            var chest = Magic("Chest", ItemType.Chest, ("ModifyArmor", 5f));
            grid.m_inventory.AddItem(helmet);
            grid.m_inventory.AddItem(chest);
            CDEV.EquipmentSlots.SlotPanel.Grid = grid;

            // Mouse over the equipment panel's second cell.
            ZInput.pointerPosition = new Vector3(1000f + 70f + 10f, 490f, 0f);
            // A middle click over the second cell opens the shard window for the chest, the second
            // item added to the equipment grid.
            UnityInput.Current.Press(KeyCode.Mouse2);
            Frames.Step();
            Assert.True(ShardUI.IsOpenFor(chest));

            // With the panel's UI group active and cell (0,0) selected, the gamepad button opens
            // the window for the helmet in that cell.
            grid.m_uiGroup.IsActive = true;
            grid.m_selected = new Vector2i(0, 0);
            UnityInput.Current.Press(KeyCode.JoystickButton3);
            Frames.Step();
            Assert.True(ShardUI.IsOpenFor(helmet));

            ShardUI.Close();
            // With the panel hidden, the same click opens nothing. The grid reference is cleared
            // before asserting, so it is not left set even if the assertion fails.
            panel.SetActive(false);
            UnityInput.Current.Press(KeyCode.Mouse2);
            Frames.Step();
            CDEV.EquipmentSlots.SlotPanel.Grid = null;
            Assert.False(ShardUI.IsOpenFor(chest) || ShardUI.IsOpenFor(helmet));
        }

        /// <summary>
        /// A creature with a Character of the given name at a position, carrying the given drops.
        /// That name is the one the lucky message shows.
        /// </summary>
        static CharacterDrop Creature(string name, Vector3 at, params CharacterDrop.Drop[] drops)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<Character>().m_name = name;
            var drop = go.AddComponent<CharacterDrop>();
            drop.m_drops.AddRange(drops);
            return drop;
        }

        [Fact]
        public void LuckyKillMessageReachesPlayersInRange()
        {
            Bundle.Boot();
            new GameObject("Game").AddComponent<Game>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            Frames.Step();
            // Message position set to Center, so the test can check that the shown type follows
            // the setting.
            Setting("Lucky Loot", "Message position", MessageHud.MessageType.Center);
            Wearer(new Vector3(1000f, 0f, 0f), 100f);
            // The local player stands 80 units from the kill and receives the message. At 101
            // units it does not, so the range limit lies between those distances.
            var local = World.Player(new Vector3(1080f, 0f, 0f));
            var boar = Creature("Boar", new Vector3(1000f, 0f, 0f), new CharacterDrop.Drop { m_prefab = World.Prefab("RawMeat", "$item_meat") });

            boar.GenerateDropList();
            var shown = Assert.Single(MessageHud.instance.m_shown);
            // A lucky value of 100 gives the 10x label. The extra magic rolls are 1 to 3, with
            // "roll" singular only for 1.
            Assert.Matches(@"^Lucky Loot 10x: Boar \(\+[123] magic rolls?\)$", shown.m_text);
            Assert.Equal(MessageHud.MessageType.Center, shown.m_type);

            local.transform.position = new Vector3(1101f, 0f, 0f);
            // A frame passes so the moved position is in place before the second kill, which must
            // add no message.
            Frames.Step();
            boar.GenerateDropList();
            Assert.Single(MessageHud.instance.m_shown);
        }

        /// <summary>
        /// Sums the amounts for one prefab, since a drop list can hold several entries for it.
        /// </summary>
        static int Count(List<KeyValuePair<GameObject, int>> drops, GameObject prefab) =>
            drops.Where(p => p.Key == prefab).Sum(p => p.Value);

        [Fact]
        public void LuckyKillTrophies()
        {
            var dir = Bundle.Boot();
            Wearer(Vector3.zero, 100f);
            var trophy = World.Prefab("TrophyBoar", "$item_trophy_boar", ItemType.Trophy);

            // SecondChance: 10% x 10 always hits when missed; the set amount (2) multiplies.
            var boar = Creature("Boar", Vector3.zero, new CharacterDrop.Drop { m_prefab = trophy, m_chance = 0.1f, m_levelMultiplier = false });
            for (int i = 0; i < 5; i++) { Frames.Step(); Assert.Equal(2, Count(boar.GenerateDropList(), trophy)); }

            // Two stars: 30% x 4 = 120%, which the game always drops (amount 1 x 4); the set amount multiplies.
            var levelled = Creature("Boar", Vector3.zero, new CharacterDrop.Drop { m_prefab = trophy, m_chance = 0.3f });
            levelled.GetComponent<Character>().SetLevel(3);
            // SetLevel(3) is two stars, so the drop's level multiplier is 4.
            for (int i = 0; i < 5; i++) { Frames.Step(); Assert.Equal(8, Count(levelled.GenerateDropList(), trophy)); }

            // Star Level System's chance and amount per level: 1% x 10 (base) = 10%, x10 lucky; amount 2 x 1.5 = 3, x2.
            var sls = new ConfigFile(Path.Combine(dir, "sls.cfg"), false);
            StarLevelSystem.common.ValConfig.LootDropCalculationType = sls.Bind("Loot", "Type", "ChancePerLevel");
            StarLevelSystem.common.ValConfig.PerLevelLootScale = sls.Bind("Loot", "Scale", 1.5f);
            StarLevelSystem.common.ValConfig.ChanceBaseChancePerLevel = sls.Bind("Loot", "Base", 10f);
            StarLevelSystem.common.ValConfig.PerLevelLootChanceScale = sls.Bind("Loot", "ChanceScale", 0f);
            var starred = Creature("Boar", Vector3.zero, new CharacterDrop.Drop { m_prefab = trophy, m_chance = 0.01f });
            starred.GetComponent<Character>().SetLevel(2);
            try
            {
                for (int i = 0; i < 5; i++) { Frames.Step(); Assert.Contains(Count(starred.GenerateDropList(), trophy), new[] { 4, 6 }); }
            }
            finally
            {
                StarLevelSystem.common.ValConfig.LootDropCalculationType = null;
                StarLevelSystem.common.ValConfig.PerLevelLootScale = null;
                StarLevelSystem.common.ValConfig.ChanceBaseChancePerLevel = null;
                StarLevelSystem.common.ValConfig.PerLevelLootChanceScale = null;
            }

            // Boss Stars After Defeat: 10% at two stars, x10 lucky.
            var bossStars = new Harmony("tests.bossstars");
            BossStarsAfterDefeat.Plugin._trophyChanceTable = new[] { 0f, 0f, 10f };
            BossStarsAfterDefeat.Plugin.Apply(bossStars);
            try
            {
                var twoStars = Creature("Boar", Vector3.zero, new CharacterDrop.Drop { m_prefab = trophy, m_chance = 0.001f, m_levelMultiplier = false });
                twoStars.GetComponent<Character>().SetLevel(3);
                for (int i = 0; i < 5; i++) { Frames.Step(); Assert.Equal(2, Count(twoStars.GenerateDropList(), trophy)); }
            }
            finally
            {
                bossStars.UnpatchAll("tests.bossstars");
                BossStarsAfterDefeat.Plugin._trophyChanceTable = new[] { 0f, 25f, 50f };
            }

            // Multiply: the Lucky multiplier; a boss's trophy stays.
            Setting("Lucky Loot", "Trophies", EpicLootFixes.Plugin.TrophyRule.Multiply);
            // With no chance given, the trophy always drops. Multiply turns one trophy into 10
            // from the 10x lucky multiplier, while the boss still drops just 1.
            var sure = Creature("Boar", Vector3.zero, new CharacterDrop.Drop { m_prefab = trophy, m_levelMultiplier = false });
            Frames.Step();
            Assert.Equal(10, Count(sure.GenerateDropList(), trophy));
            var boss = Creature("Eikthyr", Vector3.zero, new CharacterDrop.Drop { m_prefab = trophy, m_levelMultiplier = false });
            boss.GetComponent<Character>().m_boss = true;
            Frames.Step();
            Assert.Equal(1, Count(boss.GenerateDropList(), trophy));
        }

        /// <summary>
        /// Counts item drops in the scene, inactive ones included, whose prefab name matches,
        /// leaving out the prefab object itself. Earlier drops are never removed, so the count
        /// grows through a test.
        /// </summary>
        static int Dropped(GameObject prefab) =>
            Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Count(d => d.gameObject != prefab && Utils.GetPrefabName(d.gameObject) == prefab.name);

        /// <summary>
        /// A crow with RandomFlyingBird and a single feather drop of fixed stack size.
        /// </summary>
        static DropOnDestroyed Bird(Vector3 at, GameObject feather, int stack)
        {
            var bird = new GameObject("Crow");
            bird.transform.position = at;
            bird.AddComponent<RandomFlyingBird>();
            var drops = bird.AddComponent<DropOnDestroyed>();
            drops.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = feather, m_stackMin = stack, m_stackMax = stack, m_weight = 1f });
            return drops;
        }

        [Fact]
        public void LuckyBirdDropsMultipliedOnce()
        {
            Bundle.Boot();
            var wearer = Wearer(Vector3.zero, 100f);
            var feather = World.Prefab("Feathers", "$item_feathers");

            // 3 feathers × 10 = 30 on the first bird.
            Bird(Vector3.zero, feather, 3).OnDestroyed();
            Assert.Equal(30, Dropped(feather));

            Bird(Vector3.zero, feather, 30).OnDestroyed();
            Assert.Equal(30 + 90, Dropped(feather)); // 30 x min(10, 100 / 30)

            // Out of the wearer's range the drop is not multiplied, so the total becomes 120 + 3 =
            // 123.
            wearer.transform.position = new Vector3(500f, 0f, 0f);
            Bird(Vector3.zero, feather, 3).OnDestroyed();
            Assert.Equal(123, Dropped(feather));
        }
    }
}
