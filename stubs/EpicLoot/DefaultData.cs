// Stand-in for the Epic Loot mod's data files (effects, legendary sets, material conversions),
// written for this project from the bundle's callers: the effects, sets and recipes its
// modules name, as the definitions the stand-in loads at its start.
using System.Collections.Generic;
using System.Linq;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot.LegendarySystem;

namespace EpicLoot
{
    internal static class DefaultData
    {
        private static readonly string[] Weapons = { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow" };
        private static readonly string[] Armor = { "Helmet", "Chest", "Legs", "Shoulder" };
        private static readonly string[] Damage =
        {
            "ModifyDamage", "ModifyPhysicalDamage", "ModifyElementalDamage", "ModifyDamageLowHealth", "AddBluntDamage", "AddSlashingDamage",
            "AddPiercingDamage", "AddFireDamage", "AddFrostDamage", "AddLightningDamage", "AddPoisonDamage", "AddSpiritDamage"
        };

        // min-max per rarity from Magic to Ashen, each rarity a step higher.
        private static ValuesPerRarityDef Values(float min, float max, float step)
        {
            ValueDef At(int r) => new ValueDef { MinValue = min + step * r, MaxValue = max + step * r, Increment = 1f };
            return new ValuesPerRarityDef { Magic = At(0), Rare = At(1), Epic = At(2), Legendary = At(3), Mythic = At(4), Ashen = At(5) };
        }

        private static MagicItemEffectDefinition Def(string type, float weight, ValuesPerRarityDef values, string description, string[] itemTypes,
            IEnumerable<string> exclusive = null, Skills.SkillType[] skills = null)
        {
            return new MagicItemEffectDefinition
            {
                Type = type, DisplayText = "$mod_epicloot_me_" + type.ToLowerInvariant(), Description = description,
                SelectionWeight = weight, ValuesPerRarity = values,
                Requirements = new MagicItemEffectRequirements
                {
                    AllowedItemTypes = itemTypes.ToList(), AllowedSkillTypes = (skills ?? new Skills.SkillType[0]).ToList(),
                    ExclusiveEffectTypes = (exclusive ?? new string[0]).ToList()
                }
            };
        }

        public static List<MagicItemEffectDefinition> Effects()
        {
            var effects = Damage.Select(type => Def(type, 3f, Values(5f, 10f, 4f), type + " +{0:0.#}", Weapons, Damage.Where(other => other != type))).ToList();
            var staffs = new[] { Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic };
            var doubleShot = Def("DoubleMagicShot", 2f, null, "Double Magic Shot", new[] { "TwoHandedWeapon" }, null, staffs);
            doubleShot.Config["CostScale"] = 1f;
            var tripleShot = Def("TripleBowShot", 2f, null, "Triple Shot", new[] { "Bow" });
            tripleShot.Config["CostScale"] = 1f;
            effects.Add(doubleShot);
            effects.Add(tripleShot);
            effects.Add(Def(MagicEffectType.DartingThoughts, 3f, Values(20f, 40f, 15f), "Darting Thoughts: -{0:0.#}% max eitr, more eitr regen", Armor));
            effects.Add(Def(MagicEffectType.ReduceEitrCost, 4f, Values(5f, 10f, 3f), "-{0:0.#}% eitr cost", Weapons.Concat(Armor).ToArray()));
            effects.Add(Def(MagicEffectType.LuckyLoot, 0.5f, Values(2f, 5f, 2f), "Lucky Loot {0:0.#}%", Armor));
            effects.Add(Def("ModifyArmor", 6f, Values(5f, 10f, 4f), "+{0:0.#}% armor", Armor));
            effects.Add(Def("AddCarryWeight", 6f, Values(25f, 25f, 25f), "+{0:0} carry weight", new[] { "Legs", "Utility" }));
            effects.Add(Def("Glowing", 8f, null, "Glowing", Weapons.Concat(Armor).ToArray()));
            effects.Add(Def("AutoMead", 5f, null, "Auto Mead", new[] { "Utility" }));
            return effects;
        }

        private static LegendaryInfo Piece(string id, params string[] itemTypes)
        {
            return new LegendaryInfo
            {
                ID = id, Name = "$mod_epicloot_" + id.ToLowerInvariant(), IsSetItem = true,
                Requirements = new MagicItemEffectRequirements { AllowedItemTypes = itemTypes.ToList() }
            };
        }

        public static List<LegendaryInfo> Uniques()
        {
            var shield = Piece("HeimdallShield", "Shield");
            shield.Requirements.ItemHasNoParryPower = true;
            var hammer = Piece("ThorHammer", "TwoHandedWeapon");
            hammer.Requirements.AllowedSkillTypes.Add(Skills.SkillType.Clubs);
            return new List<LegendaryInfo>
            {
                Piece("HeimdallHelmet", "Helmet"), Piece("HeimdallChest", "Chest"), Piece("HeimdallLegs", "Legs"), shield,
                Piece("ThorHelmet", "Helmet"), Piece("ThorChest", "Chest"), Piece("ThorLegs", "Legs"), hammer,
            };
        }

        private static SetBonusInfo Bonus(int count, string type)
        {
            return new SetBonusInfo { Count = count, Effect = new GuaranteedMagicEffect { Type = type } };
        }

        public static List<LegendarySetInfo> Sets()
        {
            return new List<LegendarySetInfo>
            {
                new LegendarySetInfo
                {
                    ID = "Heimdall", Name = "$mod_epicloot_set_heimdall",
                    LegendaryIDs = new List<string> { "HeimdallHelmet", "HeimdallChest", "HeimdallLegs", "HeimdallShield" },
                    SetBonuses = new List<SetBonusInfo> { Bonus(2, "ModifyArmor"), Bonus(4, "AddCarryWeight") },
                },
                new LegendarySetInfo
                {
                    ID = "Thor", Name = "$mod_epicloot_set_thor", MinRarity = ItemRarity.Mythic,
                    LegendaryIDs = new List<string> { "ThorHelmet", "ThorChest", "ThorLegs", "ThorHammer" },
                    SetBonuses = new List<SetBonusInfo> { Bonus(2, "AddLightningDamage"), Bonus(4, "ModifyDamage") },
                },
            };
        }

        private static MaterialConversion Conversion(MaterialConversionType type, string product, int amount, string resource, int cost)
        {
            return new MaterialConversion
            {
                Type = type, Product = product, Amount = amount,
                Resources = new List<MaterialConversionRequirement> { new MaterialConversionRequirement { Item = resource, Amount = cost } }
            };
        }

        // Upgrades make a material of the next rarity from five of the one below; conversions turn
        // dust into essence; junk makes offerings.
        public static List<MaterialConversion> Conversions()
        {
            var conversions = new List<MaterialConversion>();
            var rarities = System.Enum.GetNames(typeof(ItemRarity));
            for (int i = 1; i < rarities.Length; i++)
            {
                foreach (string kind in new[] { "Shard", "Dust", "Essence", "Reagent" })
                    conversions.Add(Conversion(MaterialConversionType.Upgrade, kind + rarities[i], 1, kind + rarities[i - 1], 5));
            }
            foreach (string rarity in rarities)
                conversions.Add(Conversion(MaterialConversionType.Convert, "Essence" + rarity, 1, "Dust" + rarity, 2));
            conversions.Add(Conversion(MaterialConversionType.Junk, "TrophyDeer", 1, "DeerHide", 10));
            return conversions;
        }
    }
}
