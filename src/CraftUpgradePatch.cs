using HarmonyLib;
using UnityEngine;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// Carries an instance mark over to the item an upgrade craft leaves at the original's grid
    /// position. Only instance marks are restored, so always-favorite item types are untouched.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftUpgradePatch
    {
        private static void Prefix(InventoryGui __instance, out Upgrade __state)
        {
            __state = default;
            var item = __instance.m_craftUpgradeItem;
            if (item == null) return;

            var mark = Marks.GetInstanceMark(item);
            if (mark == ItemMark.None) return;

            __state = new Upgrade { Original = item, Name = item.m_shared.m_name, Position = item.m_gridPos, Mark = mark };
        }

        private static void Postfix(Player player, Upgrade __state)
        {
            if (__state.Original == null || player == null) return;

            var inventory = player.GetInventory();
            if (inventory.ContainsItem(__state.Original)) return;

            var item = inventory.GetItemAt(__state.Position.x, __state.Position.y);
            if (item == null || item == __state.Original || item.m_shared.m_name != __state.Name) return;

            Marks.RestoreInstanceMark(item, __state.Mark, inventory);
        }

        internal struct Upgrade
        {
            internal ItemDrop.ItemData Original;
            internal string Name;
            internal Vector2i Position;
            internal ItemMark Mark;
        }
    }
}
