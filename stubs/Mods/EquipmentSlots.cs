// Stand-in for the CDEV Equipment Slots mod's panel that the bundle looks up by name: the grid of
// the worn gear, set while the panel exists, written for this project from the bundle's callers.
namespace CDEV.EquipmentSlots
{
    public static class SlotPanel
    {
        public static InventoryGrid Grid;
    }
}
