/*
 * Harmony patches for inventory clicks, grid drawing, picking up drops, StackAll and item
 * tooltips. A left or right click on a slot goes first to the registered modded click handlers and
 * then to favoriting, and vanilla handling is skipped when either one takes it. After each grid
 * update, every slot element gets a marker for slot protection, the item's mark and its first
 * custom mark. Several pickup and ownership routes are refused for a drop under a roll lock, and a
 * locked drop's owner can refuse ownership requests outright. StackAll and tooltips get the
 * protection rule and flag hints spliced in.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ItemFavoriteFramework
{
    /// <summary>Favoriting left-clicks, which vanilla InventoryGrid.OnLeftDown ignores.</summary>
    [HarmonyPatch(typeof(InventoryGrid))]
    internal static class GridInputPatches
    {
        /// <summary>
        /// As a Harmony prefix, returning false skips vanilla's OnLeftDown and returning true lets
        /// it run.
        /// </summary>
        [HarmonyPatch("OnLeftDown"), HarmonyPrefix]
        private static bool OnLeftDown(InventoryGrid __instance, UIInputHandler clickHandler)
        {
            Vector2i pos = __instance.GetButtonPos(clickHandler.gameObject);
            // A negative x means the clicked object is not a grid button, so vanilla handles it.
            if (pos.x < 0) return true;

            // Modded clicks win outright.
            if (ItemClickHandlers.Handle(__instance, pos, ItemClickHandlers.Left)) return false;

            // When favoriting cannot take the click, vanilla runs. Otherwise vanilla runs only if
            // HandleItemClick reports that it did not handle the click, and the call receives
            // whether the trash chord is held.
            if (!FavoritingInput.CanHandleClick()) return true;
            return !FavoritingInput.HandleItemClick(__instance, pos, FavoritingInput.IsTrashChordHeld());
        }

        /// <summary>Right-click slot favoriting, which vanilla InventoryGrid.OnRightDown ignores.</summary>
        [HarmonyPatch("OnRightDown"), HarmonyPrefix]
        private static bool OnRightDown(InventoryGrid __instance, UIInputHandler element)
        {
            Vector2i pos = __instance.GetButtonPos(element.gameObject);
            // Same gate as OnLeftDown: a position outside the grid leaves the click to vanilla.
            if (pos.x < 0) return true;

            // Modded clicks win outright.
            if (ItemClickHandlers.Handle(__instance, pos, ItemClickHandlers.Right)) return false;

            if (!FavoritingInput.CanHandleClick()) return true;
            // Right clicks go to slot favoriting rather than item favoriting, and vanilla is
            // skipped when that handles them.
            return !FavoritingInput.HandleSlotClick(__instance, pos);
        }
    }

    /// <summary>Draws protected-slot and favorited-item borders after vanilla updates the grid.</summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class GridVisualsPatch
    {
        /// <summary>
        /// One shared list, cleared at the start and end of each draw so no element's marker is
        /// kept between frames.
        /// </summary>
        private static readonly List<SlotMarker> markers = new List<SlotMarker>();
        /// <summary>
        /// Set after the first caught exception, so later failures of the draw are silent.
        /// </summary>
        private static bool reportedFailure;

        private static void Postfix(InventoryGrid __instance)
        {
            // A draw failure must never break the vanilla grid update.
            try
            {
                HandleMiddleClick(__instance);
                DrawMarks(__instance);
            }
            catch (System.Exception ex)
            {
                if (!reportedFailure)
                {
                    reportedFailure = true;
                    Logger.LogError($"Drawing favorite borders failed; further errors are suppressed: {ex}");
                }
            }
        }

        /// <summary>
        /// Middle-click trash flagging works only when ModCompat reports it active. It acts on the
        /// element under the cursor and passes true for the trash argument of HandleItemClick.
        /// </summary>
        private static void HandleMiddleClick(InventoryGrid grid)
        {
            if (!ModCompat.MiddleClickTrashActive) return;
            if (!ZInput.GetKeyDown(KeyCode.Mouse2, false)) return;
            if (!FavoritingInput.CanHandleClick()) return;

            InventoryElement element = grid.GetHoveredElement();
            if (element == null) return;

            FavoritingInput.HandleItemClick(grid, element.Position, true);
        }

        private static void DrawMarks(InventoryGrid grid)
        {
            var inventory = grid.m_inventory;
            var elements = grid.m_elements;
            if (inventory == null || elements == null) return;

            // state is read only when haveState is true; protectSlots is false without it, so the
            // Contains check on the next lines never touches state.
            bool haveState = MarkStore.TryGet(out var state);
            // Slot-protection borders are drawn only in the player's inventory and only when at
            // least one slot is protected.
            bool protectSlots = haveState && state.Slots.Count > 0 && FavoritingInput.IsPlayerInventory(inventory);

            markers.Clear();
            for (int i = 0; i < elements.Count; i++)
            {
                // Every element's marker is reset each frame, so a border left from an item that
                // has since moved is cleared.
                var marker = SlotMarker.For(elements[i]);
                marker.Reset(protectSlots && state.Slots.Contains(elements[i].Position));
                markers.Add(marker);
            }

            if (haveState || CustomMarks.Any)
            {
                int width = inventory.GetWidth();
                foreach (var item in inventory.GetAllItems())
                {
                    // Maps the grid position to an element index assuming row-major order. For
                    // example, with width 8, an item at (3,2) gives index 2*8+3 = 19. Items at
                    // negative positions or past the last element are skipped.
                    int index = item.m_gridPos.y * width + item.m_gridPos.x;
                    if (item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || index >= markers.Count) continue;

                    // Item marks need the stored state, while custom marks are applied even
                    // without it.
                    if (haveState)
                        markers[index].ItemMark = Marks.GetItemMark(item);
                    markers[index].CustomMark = CustomMarks.First(item);
                }
            }

            // Markers are applied only after every item has written its marks, so each slot is
            // drawn once with all of them.
            for (int i = 0; i < markers.Count; i++)
                markers[i].Apply();

            markers.Clear();
        }
    }

    /// <summary>
    /// The pickup gate. Every route into taking a drop off the ground is patched, because a
    /// lock that only some of them honour would still be played around.
    /// </summary>
    internal static class PickupGatePatches
    {
        /// <summary>
        /// Starts far in the past so the first refusal message always shows.
        /// </summary>
        private static float lastMessageAt = -999f;

        private static void Tell(ItemDrop drop, LockState state)
        {
            var player = Player.m_localPlayer;
            // At most one message per second, so repeated pickup attempts do not flood the screen.
            if (player == null || Time.time - lastMessageAt < 1f) return;
            lastMessageAt = Time.time;

            if (state == LockState.Rolling)
            {
                player.Message(MessageHud.MessageType.Center,
                    RollClient.Localize("$iff_lock_rolling"), 0, null, false);
                return;
            }

            // With no lock entry for the drop, the reserved message names nobody.
            string who = RollLocks.TryGetEntry(drop.m_nview.GetZDO().m_uid, out var entry)
                ? entry.WinnerName : "";
            player.Message(MessageHud.MessageType.Center,
                RollClient.Localize("$iff_lock_reserved", who, Clock(RollLocks.SecondsLeft(drop.m_nview.GetZDO().m_uid))),
                0, null, false);
        }

        /// <summary>
        /// Formats a countdown, clamping negatives to zero. For example, 75 seconds gives "1:15"
        /// and 3725 seconds gives "1:02:05".
        /// </summary>
        internal static string Clock(float seconds)
        {
            var span = System.TimeSpan.FromSeconds(Mathf.Max(0f, seconds));
            return span.TotalHours >= 1
                ? span.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
                : span.ToString(@"m\:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        [HarmonyPatch(typeof(ItemDrop), "Pickup")]
        internal static class Pickup
        {
            private static bool Prefix(ItemDrop __instance, Humanoid character)
            {
                // Only the local player is gated.
                if (character == null || character != Player.m_localPlayer) return true;

                // Only the Rolling and ReservedForOther states block the pickup; Free and
                // ReservedForMe fall through to vanilla.
                var state = RollLocks.Resolve(__instance, RollLocks.LocalPid);
                if (state != LockState.Rolling && state != LockState.ReservedForOther) return true;

                Tell(__instance, state);
                // Returning false skips ItemDrop.Pickup after the player has been told why.
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "RequestOwn")]
        internal static class RequestOwn
        {
            /// <summary>
            /// Stops the local client from asking for ownership of a drop locked for it; with no
            /// local player, vanilla runs.
            /// </summary>
            private static bool Prefix(ItemDrop __instance)
            {
                if (Player.m_localPlayer == null) return true;
                return !RollLocks.IsLockedForLocalPlayer(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        internal static class HumanoidPickup
        {
            /// <summary>
            /// Setting __result to false and skipping the original makes the caller see a failed
            /// pickup.
            /// </summary>
            private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
            {
                if (__instance != Player.m_localPlayer || go == null) return true;
                var drop = go.GetComponent<ItemDrop>();
                if (drop == null || !RollLocks.IsLockedForLocalPlayer(drop)) return true;

                __result = false;
                return false;
            }
        }

        /// <summary>
        /// The drop's owner refuses an ownership request for a locked drop from anyone it is not
        /// reserved for, so the item stays on the ground.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "RPC_RequestOwn")]
        internal static class OwnerRefuses
        {
            /// <summary>
            /// Runs where the ownership request arrives. Only the owner of a valid view decides,
            /// and a zero nonce means the drop carries no roll stamp, so vanilla runs.
            /// </summary>
            private static bool Prefix(ItemDrop __instance, long uid)
            {
                if (!OwnerRefusalEnabled()) return true;

                var view = __instance.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner()) return true;

                var zdo = view.GetZDO();
                if (RollStamp.ReadNonce(zdo) == 0L) return true;

                // An unknown requester resolves to pid 0, and the lock state is then judged for
                // that id.
                long pid = PidOfPeer(uid);
                var state = RollLocks.Resolve(zdo, pid);
                // Ownership passes only for a free drop or to the player it is reserved for; any
                // other state refuses the request.
                if (state == LockState.Free || state == LockState.ReservedForMe) return true;

                Logger.LogDebug($"Refused ownership of locked drop {zdo.m_uid} to peer {uid} (player {pid}).");
                return false;
            }

            private static bool OwnerRefusalEnabled()
            {
                // Without a ZNet instance no refusal happens.
                if (ZNet.instance == null) return false;
                // On a client, only once the server has said roll locks hold on this server.
                if (!ZNet.instance.IsServer())
                    return ClientSession.RollsEnabled && LootConfig.OwnerRefusesLockedOwnership.Value;
                return LootConfig.OwnerRefusesLockedOwnership.Value;
            }

            /// <summary>The requester's player id: the peer's directory entry, else the player it owns.</summary>
            private static long PidOfPeer(long uid)
            {
                // Lookup order is the server's peer directory, then the client session's
                // uid-to-pid map, then any loaded player whose ZDO owner is the uid; 0 if none
                // match.
                if (ZNet.instance.IsServer())
                {
                    var peer = ServerSession.FindByUid(uid);
                    if (peer != null) return peer.Pid;
                }

                long pid = ClientSession.PidOfUid(uid);
                if (pid != 0L) return pid;

                foreach (var player in Player.GetAllPlayers())
                    if (player.GetOwner() == uid)
                        return player.GetPlayerID();

                return 0L;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
        internal static class AutoStack
        {
            /// <summary>
            /// Looked up once; 0 means the "item" layer mask has not been fetched yet.
            /// </summary>
            private static int itemMask;

            // A locked drop neither stacks into its neighbours nor has them stacked into it.
            private static bool Prefix(ItemDrop __instance)
            {
                // Returning false skips the whole vanilla stacking pass for this drop.
                if (IsLocked(__instance)) return false;

                if (itemMask == 0)
                    itemMask = LayerMask.GetMask("item");

                // One locked drop within the 4-unit radius cancels the pass for this drop, even if
                // unlocked neighbours are also in range.
                foreach (var collider in Physics.OverlapSphere(__instance.transform.position, 4f, itemMask))
                {
                    var other = collider.attachedRigidbody != null
                        ? collider.attachedRigidbody.GetComponent<ItemDrop>()
                        : null;
                    if (other == null || other == __instance) continue;
                    if (IsLocked(other)) return false;
                }

                return true;
            }

            private static bool IsLocked(ItemDrop drop)
            {
                // Locked for anyone, whoever the lock is for.
                return RollLocks.Resolve(drop, 0L) != LockState.Free;
            }
        }
    }

    /// <summary>
    /// Inventory.StackAll's IsItemEquiped call is routed through the mod's protection rule, so
    /// "Place stacks" never moves a favorite.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "StackAll")]
    internal static class StackAllTranspiler
    {
        /// <summary>
        /// Replaces the first call to Humanoid.IsItemEquiped in StackAll with IsEquipedOrProtected.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var original = HarmonyLib.AccessTools.Method(typeof(Humanoid), nameof(Humanoid.IsItemEquiped));
            var replacement = HarmonyLib.AccessTools.Method(typeof(StackAllTranspiler), nameof(IsEquipedOrProtected));
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);

            for (int i = 0; i < code.Count; i++)
            {
                // IL: callvirt Humanoid::IsItemEquiped
                if (!code[i].Calls(original)) continue;

                // The opcode becomes Call because the replacement is static, with the humanoid
                // taken as its first argument.
                code[i].opcode = System.Reflection.Emit.OpCodes.Call;
                code[i].operand = replacement;
                // Ldarg_1 loads StackAll's first parameter just before the call. The stack then
                // holds (humanoid, item, inventory), matching the replacement's signature.
                code.Insert(i, new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1));

                Logger.LogDebug("Patched Inventory.StackAll to leave protected items behind.");
                return code;
            }

            Logger.LogError("Inventory.StackAll no longer calls IsItemEquiped; 'Place stacks' will not protect favorites.");
            return code;
        }

        private static bool IsEquipedOrProtected(Humanoid humanoid, ItemDrop.ItemData item, Inventory fromInventory)
        {
            // Equipped items stay excluded as before. Favorites are also kept back, but only when
            // the setting is on and the items come from the player's inventory.
            if (humanoid.IsItemEquiped(item)) return true;
            if (!ValConfig.ProtectFavoritesFromStackAll.Value) return false;
            return FavoritingInput.IsPlayerInventory(fromInventory) && Marks.IsProtected(item);
        }
    }

    /// <summary>Appends a hint about any item flags to the tooltip, after other mods have run.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    [HarmonyAfter("randyknapp.mods.epicloot")]
    internal static class TooltipPatch
    {
        /// <summary>
        /// Reused by every call and cleared before each tooltip is built.
        /// </summary>
        private static readonly System.Text.StringBuilder builder = new System.Text.StringBuilder();

        [HarmonyPriority(Priority.Last)] // after every other tooltip mod
        private static void Postfix(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
        {
            // Crafting and appended tooltips are left unchanged.
            if (crafting || appending) return;
            if (!ValConfig.DisplayTooltipHint.Value) return;

            int flags = Marks.GetMarks(item);
            var custom = CustomMarks.First(item);
            // With no flags and no custom mark, the tooltip is returned as it came.
            if (flags == 0 && custom == null) return;

            builder.Clear();
            builder.Append(__result);
            // This newline plus the one each AppendLine starts with leaves a blank line before the
            // hints.
            builder.Append('\n');

            if ((flags & Marks.FlagItemFavorite) != 0)
                AppendLine(ValConfig.BorderColorFavoritedItem.Value, "$iff_tooltip_favorited");
            if ((flags & Marks.FlagSlotFavorite) != 0)
                AppendLine(ValConfig.BorderColorFavoritedSlot.Value, "$iff_tooltip_favorited_slot");
            if ((flags & Marks.FlagTrash) != 0)
                AppendLine(Color.Lerp(ValConfig.BorderColorTrashFlaggedItem.Value, Color.white, 0.4f), "$iff_tooltip_trash");

            if (custom != null)
            {
                foreach (var match in CustomMarks.All(item))
                {
                    // Custom marks with an empty tooltip token get no line.
                    if (match.TooltipToken.Length == 0) continue;
                    // Lighter than border tint, so the line is readable against the dark tooltip panel.
                    AppendLine(Color.Lerp(match.Color, Color.white, 0.3f), match.TooltipToken);
                }
            }

            __result = builder.ToString();
        }

        private static void AppendLine(Color color, string token)
        {
            // A Unity rich-text colour tag; ToHtmlStringRGB drops alpha, so the line is drawn
            // fully opaque.
            builder.Append("\n<color=#")
                .Append(ColorUtility.ToHtmlStringRGB(color)).Append('>');
            // Falls back to the raw token when no Localization instance exists.
            builder.Append(Localization.instance != null ? Localization.instance.Localize(token) : token);
            builder.Append("</color>");
        }
    }
}
