// Stand-in for the Epic Loot mod's item gating namespace, which the bundle's Socket Combine
// imports, written for this project: which base items loot may roll as magic items.
namespace EpicLoot.GatedItemType
{
    public enum GatedItemTypeMode { Unlimited, PlayerMustKnowRecipe }
}
