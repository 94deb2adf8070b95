/*
 * Rewrites Player.AutoPickup so that its first read of ItemDrop.m_autoPickup goes through Filter.
 * Filter can then veto pickup of a drop that is roll-locked for the local player. When
 * PreventAutoPickupOfTrash is on, it can also veto a trash-flagged item.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace ItemFavoriteFramework
{
    [HarmonyPatch(typeof(Player), "AutoPickup")]
    internal static class AutoPickupTranspiler
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var autoPickup = AccessTools.Field(typeof(ItemDrop), nameof(ItemDrop.m_autoPickup));
            var helper = AccessTools.Method(typeof(AutoPickupTranspiler), nameof(Filter));
            var code = new List<CodeInstruction>(instructions);

            // The loop starts at 1 because each match also needs the instruction before it, which
            // is the ldloc of the drop.
            for (int i = 1; i < code.Count; i++)
            {
                // IL: ldloc <ItemDrop>, ldfld ItemDrop::m_autoPickup
                if (!code[i].LoadsField(autoPickup) || !code[i - 1].IsLdloc()) continue;

                // The ldloc is repeated after the field load, so the stack holds (bool, drop) to
                // match Filter(bool, ItemDrop), and Filter's result takes the bool's place.
                code.Insert(i + 1, new CodeInstruction(code[i - 1].opcode, code[i - 1].operand));
                code.Insert(i + 2, new CodeInstruction(OpCodes.Call, helper));

                Logger.LogDebug("Patched Player.AutoPickup to honour loot-roll locks and PreventAutoPickupOfTrash.");
                // Only the first matching read is patched.
                return code;
            }

            Logger.LogError("Player.AutoPickup no longer reads ItemDrop.m_autoPickup; PreventAutoPickupOfTrash has no effect, and auto-pickup ignores loot-roll locks.");
            return code;
        }

        private static bool Filter(bool autoPickup, ItemDrop drop)
        {
            // A drop that was not auto-pickable stays that way, and a null drop passes the
            // original value through.
            if (!autoPickup || drop == null) return autoPickup;

            // A rolling drop, or one reserved for someone else, must not be taken out from under
            // the people eligible for it.
            if (RollLocks.IsLockedForLocalPlayer(drop)) return false;

            if (!ValConfig.PreventAutoPickupOfTrash.Value) return true;
            return !Marks.IsItemTrashFlagged(drop.m_itemData);
        }
    }
}
