/*
 * Static entry point through which other mods query and change favourite, trash and custom marks,
 * wishlists and loot rolls. Each member forwards to the framework's internal stores and hands back
 * plain values or JSON strings built with JsonBuilder. Write methods treat an Unchanged outcome as
 * success, so a caller can set a state without reading it first. The sharing and rolling members
 * branch on whether this process is the server: the server answers from its own config, and a
 * client answers from what ClientSession holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// One-stop front door for other mods that want to talk to the framework. Every member is static.
    /// </summary>
    public static class API
    {
        /// <summary>
        /// Version of this API surface, kept apart from the plugin version string that
        /// GetPluginVersion returns.
        /// </summary>
        public const int ApiVersion = 3;

        public const string MarkIdFavorite = "favorite";
        public const string MarkIdTrash = "trash";

        public static int GetApiVersion() { return ApiVersion; }
        public static string GetPluginVersion() { return ItemFavoriteFramework.PluginVersion; }
        public static string GetPluginId() { return ItemFavoriteFramework.PluginGUID; }

        // ----- capability discovery -------------------------------------------------------------

        /// <summary>True when the named public member exists.</summary>
        public static bool HasEndpoint(string name)
        {
            // Builds the whole name list again on every call and matches method names only, so
            // asking for a constant such as RollNeed returns false because constants are fields.
            return GetEndpointNames().Contains(name);
        }

        public static List<string> GetEndpointNames()
        {
            // Collects public static method names by reflection. Distinct folds overloads into one
            // name, and the ordinal sort gives the same order on every culture. The binding flags
            // leave out private helpers such as Succeeded.
            return typeof(API).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Select(m => m.Name)
                .Distinct()
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
        }

        public static bool IsReady()
        {
            // Ready only means the mark store can be fetched; wishlist and roll state are not
            // checked here.
            return MarkStore.TryGet(out _);
        }

        // ----- read -----------------------------------------------------------------------------

        public static bool IsItemFavorited(ItemDrop.ItemData item) { return Marks.IsItemFavorited(item); }

        public static bool IsItemTrashFlagged(ItemDrop.ItemData item) { return Marks.IsItemTrashFlagged(item); }

        public static bool IsSlotFavorited(int x, int y) { return Marks.IsSlotFavorited(new Vector2i(x, y)); }

        public static bool IsItemInFavoritedSlot(ItemDrop.ItemData item) { return Marks.IsItemInFavoritedSlot(item); }

        public static bool IsProtected(ItemDrop.ItemData item) { return Marks.IsProtected(item); }

        public static int GetMarks(ItemDrop.ItemData item) { return Marks.GetMarks(item); }

        public static List<ItemDrop.ItemData> GetFavoritedItems(Inventory inventory)
        {
            // These three list methods pass the matching Marks predicate as a method group, so
            // they differ only in the filter they apply.
            return Marks.GetItems(inventory, Marks.IsItemFavorited);
        }

        public static List<ItemDrop.ItemData> GetTrashFlaggedItems(Inventory inventory)
        {
            return Marks.GetItems(inventory, Marks.IsItemTrashFlagged);
        }

        public static List<ItemDrop.ItemData> GetProtectedItems(Inventory inventory)
        {
            return Marks.GetItems(inventory, Marks.IsProtected);
        }

        public static List<Vector2i> GetFavoritedSlots()
        {
            // Slots are sorted row by row, y first and then x, so (2,0) comes before (0,1). If the
            // mark store is not available, the result is an empty list rather than null.
            return MarkStore.TryGet(out MarkData data)
                ? data.Slots.OrderBy(s => s.y).ThenBy(s => s.x).ToList()
                : new List<Vector2i>();
        }

        // ----- write ----------------------------------------------------------------------------

        /// <summary>Returns true when the state was applied (including when it already was).</summary>
        public static bool SetItemFavorited(ItemDrop.ItemData item, bool favorited)
        {
            return Succeeded(Marks.SetItemFavorited(item, favorited, null));
        }

        public static bool SetItemTrashFlagged(ItemDrop.ItemData item, bool trashFlagged)
        {
            return Succeeded(Marks.SetItemTrashFlagged(item, trashFlagged, null));
        }

        public static bool SetSlotFavorited(int x, int y, bool favorited)
        {
            return Succeeded(Marks.SetSlotFavorited(new Vector2i(x, y), favorited));
        }

        /// <summary>
        /// Unchanged counts as success, so favouriting an item that is already favourited returns
        /// true; every other result returns false.
        /// </summary>
        private static bool Succeeded(MarkResult result)
        {
            return result == MarkResult.Ok || result == MarkResult.Unchanged;
        }

        // ----- events ---------------------------------------------------------------------------

        public static void AddChangedListener(Action listener) { MarkStore.AddListener(listener); }

        public static void RemoveChangedListener(Action listener) { MarkStore.RemoveListener(listener); }

        // ----- presentation ---------------------------------------------------------------------

        public static Sprite GetFavoriteIcon() { return SpriteFactory.Star; }

        public static Sprite GetTrashIcon() { return SpriteFactory.Trash; }

        /// <summary>
        /// Colours are read from the config entries on each call, so a reloaded setting shows up
        /// the next time a caller asks.
        /// </summary>
        public static Color GetFavoriteColor() { return ValConfig.BorderColorFavoritedItem.Value; }

        public static Color GetFavoritedSlotColor() { return ValConfig.BorderColorFavoritedSlot.Value; }

        public static Color GetTrashColor() { return ValConfig.BorderColorTrashFlaggedItem.Value; }

        // ----- custom mark types ----------------------------------------------------------------

        /// <summary>Registers an extra mark type owned by another mod.</summary>
        public static bool RegisterMarkType(string id, string group, Color color, Sprite icon, string tooltipToken)
        {
            return CustomMarks.Register(id, group, color, icon, tooltipToken);
        }

        public static bool IsMarkTypeRegistered(string id) { return CustomMarks.IsRegistered(id); }

        public static bool HasCustomMark(ItemDrop.ItemData item, string id) { return CustomMarks.Has(item, id); }

        public static List<string> GetCustomMarks(ItemDrop.ItemData item) { return CustomMarks.Get(item); }

        public static bool SetCustomMark(ItemDrop.ItemData item, string id, bool marked)
        {
            return CustomMarks.Set(item, id, marked);
        }

        public static void AddMarkListener(Action<ItemDrop.ItemData, string, bool> listener)
        {
            MarkEvents.Add(listener);
        }

        public static void RemoveMarkListener(Action<ItemDrop.ItemData, string, bool> listener)
        {
            MarkEvents.Remove(listener);
        }

        // ----- inventory grid -------------------------------------------------------------------

        /// <summary>Other mods hook an inventory element's click here.</summary>
        public static void AddItemClickHandler(Func<Inventory, ItemDrop.ItemData, int, bool> handler)
        {
            ItemClickHandlers.Add(handler);
        }

        public static void RemoveItemClickHandler(Func<Inventory, ItemDrop.ItemData, int, bool> handler)
        {
            ItemClickHandlers.Remove(handler);
        }

        // ----- wishlists ------------------------------------------------------------------------

        /// <summary>True when the local player wishes for the item.</summary>
        public static bool IsItemWishlisted(ItemDrop.ItemData item) { return Wishlists.IsWishlisted(item); }

        public static string GetWishlistJson()
        {
            // The result of TryGet is ignored, and ToJson receives whatever out value it produced;
            // GetPlayerWishlistJson likewise passes null for a player who is not in the roster.
            WishlistStore.TryGet(out WishlistData data);
            return Wishlists.ToJson(data);
        }

        public static bool AddWishlistEntry(string prefabName, string criteriaJson)
        {
            // Criteria JSON that fails to parse returns false before anything is added, and
            // Unchanged counts as success, as it does for marks.
            if (!Wishlists.TryParseCriteria(criteriaJson, out List<WishlistCriterion> criteria)) { return false; }
            WishResult result = Wishlists.Add(prefabName, criteria, false);
            return result == WishResult.Added || result == WishResult.Unchanged;
        }

        public static bool AddWishlistEntryFromItem(ItemDrop.ItemData item)
        {
            WishResult result = Wishlists.AddFromItem(item);
            return result == WishResult.Added || result == WishResult.Unchanged;
        }

        public static int RemoveWishlistEntries(string prefabName) { return Wishlists.RemoveByPrefab(prefabName); }

        public static void AddWishlistChangedListener(Action listener) { WishlistStore.AddListener(listener); }

        public static void RemoveWishlistChangedListener(Action listener) { WishlistStore.RemoveListener(listener); }

        public static void OpenWishlistEditor() { WishlistPanel.Open(); }

        /// <summary>Registers an add-on wishlist criterion type.</summary>
        public static bool RegisterWishlistProvider(string providerId,
            Func<string, string> getSchemaJson,
            Func<ItemDrop.ItemData, string, bool> matches,
            Func<string, string> describe,
            Func<ItemDrop.ItemData, string> suggest)
        {
            return WishlistProviders.Register(providerId, getSchemaJson, matches, describe, suggest);
        }

        public static bool UnregisterWishlistProvider(string providerId) { return WishlistProviders.Unregister(providerId); }

        public static Sprite GetWishlistIcon() { return SpriteFactory.Heart; }

        public static Color GetWishlistColor() { return LootConfig.WishlistColor.Value; }

        // ----- item name providers --------------------------------------------------------------

        /// <summary>Registers a display-name tweak.</summary>
        public static void AddItemNameProvider(Func<ItemDrop.ItemData, string> provider) { ItemNames.Add(provider); }

        public static void RemoveItemNameProvider(Func<ItemDrop.ItemData, string> provider) { ItemNames.Remove(provider); }

        // ----- sharing: other mods read roster, rolls and live wishlists -------------------------

        /// <summary>Server status as reported to us. Version is the server's, not ours.</summary>
        public static string GetServerFeaturesJson()
        {
            // This server check picks the source of every field below: local LootConfig on the
            // server, and values cached in ClientSession on a client.
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            bool rolls = server ? LootConfig.EnableLootRolls.Value : ClientSession.RollsEnabled;
            bool wishlists = server ? LootConfig.EnableWishlistSharing.Value : ClientSession.WishlistsEnabled;
            // "iff" is true on the server itself or on a client the server has welcomed.
            // reserveSeconds converts minutes, so 2.5 minutes gives 150.
            return new JsonBuilder()
                .BeginObject()
                .Bool("iff", server || ClientSession.Welcomed)
                .Num("protocol", IffNet.Protocol)
                .Str("version", server ? ItemFavoriteFramework.PluginVersion : ClientSession.ServerVersion)
                .Bool("rolls", rolls)
                .Bool("wishlists", wishlists)
                .Num("rollSeconds", server ? LootConfig.RollSeconds.Value : ClientSession.RollSeconds)
                .Num("reserveSeconds", server ? LootConfig.ReserveMinutes.Value * 60f : ClientSession.ReserveSeconds)
                .Num("maxMembers", server ? LootConfig.MaxRollMembers.Value : ClientSession.MaxRollMembers)
                .EndObject().ToString();
        }

        /// <summary>Connected players on a server, the roster on a client.</summary>
        public static string GetConnectedPlayersJson()
        {
            JsonBuilder json = new JsonBuilder().BeginArray();
            // On a server only verified peers are listed; a client lists its directory entries as
            // they are, with no verified filter.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                foreach (ServerPeer peer in ServerSession.All)
                {
                    if (!peer.Verified) { continue; }
                    json.BeginObject()
                        .Id("player", peer.Pid).Str("name", peer.Name)
                        .Bool("iff", peer.HasIff).Bool("sharesWishlist", peer.SharesWishlist)
                        .EndObject();
                }
            }
            else
            {
                foreach (ClientSession.DirEntry entry in ClientSession.Directory)
                {
                    json.BeginObject()
                        .Id("player", entry.Pid).Str("name", entry.Name)
                        .Bool("iff", entry.HasIff).Bool("sharesWishlist", entry.Shares)
                        .EndObject();
                }
            }
            return json.EndArray().ToString();
        }

        /// <summary>A player's wishlist, the local one when the id is the local player's.</summary>
        public static string GetPlayerWishlistJson(long playerId)
        {
            // The non-zero check stops a request for id 0 from matching the local player while
            // WishlistStore.PlayerId is still 0. Other ids come from the shared roster, and an
            // unknown id turns into ToJson of null.
            if (playerId != 0L && playerId == WishlistStore.PlayerId) { return GetWishlistJson(); }
            WishlistData data = WishlistRoster.TryGet(playerId, out WishlistRoster.Shared shared) ? shared.Data : null;
            return Wishlists.ToJson(data);
        }

        /// <summary>Who wishes for this item: the local player first, then others, by player id and name.</summary>
        public static string GetWantedByJson(ItemDrop.ItemData item)
        {
            JsonBuilder json = new JsonBuilder().BeginArray();
            // The local player comes first, marked self, and only when the item is on the local
            // wishlist.
            if (Wishlists.IsWishlisted(item))
            {
                json.BeginObject().Id("player", WishlistStore.PlayerId)
                    .Str("name", Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "")
                    .Bool("self", true).EndObject();
            }
            // Other wishers follow in the order WantedBy yields them, with their names looked up
            // through the roster.
            foreach (long id in Wishlists.WantedBy(item))
            {
                json.BeginObject().Id("player", id).Str("name", WishlistRoster.NameOf(id)).Bool("self", false).EndObject();
            }
            return json.EndArray().ToString();
        }

        // ----- rolling --------------------------------------------------------------------------

        public static bool IsRollingAvailable()
        {
            // Outside a world there is no ZNet instance, so rolling is unavailable. A client
            // relies on the flag the server sent, and the server relies on its own config.
            if (ZNet.instance == null) { return false; }
            return !ZNet.instance.IsServer() ? ClientSession.RollsEnabled : LootConfig.EnableLootRolls.Value;
        }

        /// <summary>Starts a roll for a spawned drop. playerIdsJson is an array of player ids.</summary>
        public static bool StartRoll(ItemDrop drop, string playerIdsJson, string optionsJson, ref string rollId, ref string error)
        {
            // rollId and error are passed on as out arguments, so both are overwritten on every
            // call, whether it succeeds or not.
            return RollClient.StartRoll(drop, Json.ParseIdList(playerIdsJson), optionsJson, out rollId, out error);
        }

        /// <summary>
        /// Drops the item at the world position, then starts a roll for it; the drop is removed again when the roll fails.
        /// </summary>
        public static bool StartRollForItem(ItemDrop.ItemData item,
            Vector3 position,
            string playerIdsJson,
            string optionsJson,
            ref string rollId,
            ref string error)
        {
            // The checks run before anything is spawned, so the "invalidItem", "notInWorld" and
            // "disabled" paths leave the world untouched and set rollId to an empty string.
            if (item == null || item.m_dropPrefab == null)
            {
                rollId = "";
                error = "invalidItem";
                return false;
            }

            if (!IsRollingAvailable()) { rollId = ""; error = ZNet.instance == null ? "notInWorld" : "disabled"; return false; }

            // The whole stack is dropped at the given position. If StartRoll then fails, the
            // spawned drop is destroyed through ZNetScene, and error keeps what StartRoll wrote;
            // on a client, RollClient.OnAck destroys it when the server refuses the roll.
            ItemDrop drop = ItemDrop.DropItem(item, item.m_stack, position, Quaternion.identity);
            if (StartRoll(drop, playerIdsJson, optionsJson, ref rollId, ref error))
            {
                if (!ZNet.instance.IsServer()) { RollClient.Spawned.Add(rollId); }
                return true;
            }
            if (drop != null && ZNetScene.instance != null) { ZNetScene.instance.Destroy(drop.gameObject); }
            return false;
        }

        /// <summary>Non-secret state: plain json, rollId, phase (free/rolling/reserved), winner info, secondsLeft, lockedForMe.</summary>
        public static string GetRollStateJson(ItemDrop drop)
        {
            JsonBuilder json = new JsonBuilder().BeginObject();
            // A missing or invalid network view gives a null ZDO, and ReadNonce receives it as is.
            ZDO zdo = drop != null && drop.m_nview != null && drop.m_nview.IsValid() ? drop.m_nview.GetZDO() : null;
            long nonce = RollStamp.ReadNonce(zdo);
            // A nonce of 0 means no roll is stamped on the drop; the reply is then just phase
            // "free", with no rollId and no lockedForMe.
            if (nonce == 0)
            {
                return json.Str("phase", "free").EndObject().ToString();
            }
            LockState state = RollLocks.Resolve(zdo, RollLocks.LocalPid);
            // Any state other than Rolling and Free maps to "reserved".
            string phase = state == LockState.Rolling ? "rolling" : state == LockState.Free ? "free" : "reserved";
            json.Str("rollId", RollIds.Format(zdo.m_uid, nonce)).Str("phase", phase);
            // Winner fields appear only when the lock entry's nonce equals the drop's current
            // nonce, so an entry left over from an earlier roll on the same ZDO is not reported.
            if (RollLocks.TryGetEntry(zdo.m_uid, out RollLocks.Entry entry) && entry.Nonce == nonce)
            {
                json.Id("winner", entry.WinnerPid).Str("winnerName", entry.WinnerName)
                    .Num("secondsLeft", RollLocks.SecondsLeft(zdo.m_uid));
            }
            // lockedForMe is true while a roll is running or the drop is reserved for another
            // player; any other state leaves it false.
            return json.Bool("lockedForMe", state == LockState.Rolling || state == LockState.ReservedForOther).EndObject().ToString();
        }

        /// <summary>True while a roll or reservation covers the drop. World-level; use CanPlayerPickUp when a player matters.</summary>
        public static bool IsDropLocked(ItemDrop drop) { return RollLocks.Resolve(drop, 0L) != LockState.Free; }

        /// <summary>
        /// Pick-up is allowed exactly when the drop is not locked for that player id.
        /// </summary>
        public static bool CanPlayerPickUp(ItemDrop drop, long playerId) { return !RollLocks.IsLockedFor(drop, playerId); }

        /// <summary>1=Pass, 2=Greed, 3=Need, matching the format constants.</summary>
        public static bool SubmitRollVote(string rollId, int choice)
        {
            // Values outside 1..3 are rejected before the cast, so 0 or 4 returns false
            // without reaching RollClient.
            if (choice < RollPass || choice > RollNeed) { return false; }
            return RollClient.Vote(rollId, (RollChoice)choice);
        }

        public static void AddRollListener(Action<string> listener) { RollEvents.Add(listener); }

        public static void RemoveRollListener(Action<string> listener) { RollEvents.Remove(listener); }

        /// <summary>Player ids with a character inside the radius, for building a drop-proximity list.</summary>
        public static string GetPlayerIdsNearJson(Vector3 point, float radius)
        {
            return RollHelpers.ToJson(RollHelpers.PlayersNear(point, radius));
        }

        /// <summary>Player ids that have done recorded damage to the character, for a pinata's eligibility list.</summary>
        public static string GetDamagerPlayerIdsJson(Character character)
        {
            return RollHelpers.ToJson(RollHelpers.Damagers(character));
        }

        #region Constants

        /// <summary>
        /// These are the vote values that SubmitRollVote accepts.
        /// </summary>
        public const int RollPass = 1;
        public const int RollGreed = 2;
        public const int RollNeed = 3;

        /// <summary>
        /// Distinct powers of two, so one int can carry any combination: 5 would mean item
        /// favourite plus trash.
        /// </summary>
        public const int MarkItemFavorite = 1;
        public const int MarkSlotFavorite = 2;
        public const int MarkTrash = 4;

        #endregion
    }
}
