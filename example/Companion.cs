// The companion plug-in: plays another mod beside the plug-in and uses only its public API. It adds the console
// command "companion-roll", a wishlist provider whose schema uses every field type the editor draws, and a custom
// mark "companion.star" that its own item click handler toggles (hold C and left-click an item).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using ItemFavoriteFramework;
using UnityEngine;

namespace Example
{
    [BepInPlugin("example.companion", "Companion", "1.0.0")]
    [BepInDependency("BralaDex.ItemFavoriteFramework")]
    public class Companion : BaseUnityPlugin
    {
        /// <summary>
        /// Mark id shared by the registration in Awake and the HasCustomMark/SetCustomMark calls in
        /// OnItemClick, so all three refer to the same mark.
        /// </summary>
        private const string StarId = "companion.star";
        /// <summary>
        /// Key that must be held for a left-click to toggle the star; it is also printed in the
        /// ready message.
        /// </summary>
        private const KeyCode StarKey = KeyCode.C;

        /// <summary>
        /// Editor schema with one field per type: "enum" and "pick" take [value, label] pairs,
        /// "multi" takes plain strings, and "bool" and "text" take no options. Its keys are the
        /// ones Matches, Describe and Suggest read back from the criteria JSON.
        /// </summary>
        private const string Schema = "{\"title\":\"Companion\",\"fields\":["
            + "{\"key\":\"minQuality\",\"label\":\"Minimum quality\",\"type\":\"enum\",\"options\":[[\"1\",\"1+\"],[\"2\",\"2+\"],[\"3\",\"3+\"],[\"4\",\"4\"]]},"
            + "{\"key\":\"families\",\"label\":\"Families\",\"type\":\"multi\",\"options\":[\"Sword\",\"Knife\",\"Armor\",\"Wood\",\"Stone\",\"Resin\",\"Coins\"]},"
            + "{\"key\":\"kind\",\"label\":\"Kind\",\"type\":\"pick\",\"options\":[[\"OneHandedWeapon\",\"Weapon\"],[\"Chest\",\"Armour\"],[\"Material\",\"Material\"]]},"
            + "{\"key\":\"stackable\",\"label\":\"Stackable only\",\"type\":\"bool\"},"
            + "{\"key\":\"nameHas\",\"label\":\"Name contains\",\"type\":\"text\"}]}";

        private void Awake()
        {
            // Registers the console command; Roll receives the typed arguments.
            new Terminal.ConsoleCommand("companion-roll", "[prefab] Drops an item (default SwordIron) near you and starts a loot roll on it for the players near.", Roll);

            // The schema does not depend on the prefab, so every item gets the same editor; the
            // three callbacks test items, summarise criteria and propose starting criteria.
            API.RegisterWishlistProvider("companion", prefab => Schema, Matches, Describe, Suggest);

            // The translation is added before the mark type refers to "$companion_star".
            Localization.instance.AddWord("companion_star", "Starred by the companion");
            // Registers the star with a light blue tint, reusing the framework's favourite icon.
            API.RegisterMarkType(StarId, "companion", new Color(0.3f, 0.8f, 1f), API.GetFavoriteIcon(), "$companion_star");
            API.AddItemClickHandler(OnItemClick);
            Logger.LogInfo("Companion ready: companion-roll, wishlist provider \"companion\", hold " + StarKey + " + left-click to star an item.");
        }

        /// <summary>
        /// Console command: drops one item three metres along +z from the local player, asks the
        /// framework to roll it among the players within 20 m, and prints the roll id or the
        /// refusal.
        /// </summary>
        private static void Roll(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            // The second word of the input names the prefab; without one, SwordIron.
            string prefab = args.Length > 1 ? args.Args[1] : "SwordIron";
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            // Both a local player and a known prefab are needed; the message names whichever is
            // missing, checking the player first.
            if (player == null || go == null)
            {
                args.Context.AddString("companion-roll: " + (player == null ? "no local player" : "no item " + prefab));
                return;
            }

            // Works on the Clone() of the prefab's item data, pointed back at its prefab and set
            // to a stack of one.
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = 1;
            Vector3 position = player.transform.position + new Vector3(0f, 0f, 3f);
            // The player list is the JSON the framework returns; it is passed back as is and also
            // printed in the result.
            string ids = API.GetPlayerIdsNearJson(position, 20f);
            string rollId = "", error = "";
            // Options JSON: a 20-second roll labelled "Companion". rollId and error are filled by
            // ref, and ok decides which of them is printed.
            bool ok = API.StartRollForItem(item, position, ids, "{\"rollSeconds\":20,\"label\":\"Companion\"}", ref rollId, ref error);
            args.Context.AddString(ok ? "companion-roll: roll " + rollId + " on " + prefab + " for " + ids : "companion-roll: refused: " + error);
        }

        // ----- wishlist provider: the criteria are the editor's JSON (string values, "families" a list) -----

        private static Dictionary<string, object> Parse(string json)
        {
            // Null, invalid JSON or anything other than a JSON object gives an empty dictionary,
            // so every criterion reads as unset.
            return SimpleJson.SimpleJson.TryDeserializeObject(json ?? "", out object parsed) && parsed is IDictionary<string, object> obj
                ? new Dictionary<string, object>(obj) : new Dictionary<string, object>();
        }

        /// <summary>
        /// A missing or null value reads as ""; numbers and booleans become invariant-culture text.
        /// </summary>
        private static string Str(Dictionary<string, object> c, string key) =>
            c.TryGetValue(key, out object v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";

        /// <summary>
        /// Anything other than a JSON array reads as an empty list.
        /// </summary>
        private static List<string> List(Dictionary<string, object> c, string key) =>
            c.TryGetValue(key, out object v) && v is IList<object> list ? list.Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)).ToList() : new List<string>();

        /// <summary>
        /// Each unset criterion passes, so "{}" matches every item. Example:
        /// {"minQuality":"3","families":["Sword"]} fails SwordIron at quality 2, and passes it at
        /// quality 3 because "SwordIron" contains "Sword" ignoring case.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData item, string json)
        {
            Dictionary<string, object> c = Parse(json);
            // Without a drop prefab, the shared name token stands in for the prefab name in the
            // family and name tests.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            string name = Localization.instance.Localize(item.m_shared.m_name);
            List<string> families = List(c, "families");
            string kind = Str(c, "kind"), nameHas = Str(c, "nameHas");
            // A minQuality that is not an integer is ignored rather than failing the item. kind
            // must equal the item type's enum name exactly, e.g. "Chest". stackable applies only
            // when it is exactly "true" and then needs a max stack above 1. nameHas may match the
            // translated name or the prefab name.
            return (!int.TryParse(Str(c, "minQuality"), out int q) || item.m_quality >= q)
                && (families.Count == 0 || families.Any(f => prefab.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0))
                && (kind.Length == 0 || item.m_shared.m_itemType.ToString() == kind)
                && (Str(c, "stackable") != "true" || item.m_shared.m_maxStackSize > 1)
                && (nameHas.Length == 0 || name.IndexOf(nameHas, StringComparison.OrdinalIgnoreCase) >= 0
                    || prefab.IndexOf(nameHas, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Joins one phrase per set criterion, in schema order. Example:
        /// {"minQuality":"2","families":["Sword","Knife"],"stackable":"true"} gives "quality 2+,
        /// Sword or Knife, stackable"; empty criteria give "".
        /// </summary>
        private static string Describe(string json)
        {
            Dictionary<string, object> c = Parse(json);
            List<string> parts = new List<string>();
            if (Str(c, "minQuality").Length > 0) parts.Add("quality " + Str(c, "minQuality") + "+");
            if (List(c, "families").Count > 0) parts.Add(string.Join(" or ", List(c, "families")));
            // Only OneHandedWeapon and Chest have their own words; any other non-empty kind reads
            // as "material".
            if (Str(c, "kind").Length > 0) parts.Add(Str(c, "kind") == "OneHandedWeapon" ? "weapon" : Str(c, "kind") == "Chest" ? "armour" : "material");
            if (Str(c, "stackable") == "true") parts.Add("stackable");
            if (Str(c, "nameHas").Length > 0) parts.Add("name has \"" + Str(c, "nameHas") + "\"");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Items with a max stack of one get their own quality as the minimum, so a quality-3 sword
        /// gives {"minQuality":"3"}; stackable items get "".
        /// </summary>
        private static string Suggest(ItemDrop.ItemData item) =>
            item.m_shared.m_maxStackSize == 1 ? "{\"minQuality\":\"" + item.m_quality + "\"}" : "";

        // ----- the star mark: hold C and left-click an item -----

        private static bool OnItemClick(Inventory inventory, ItemDrop.ItemData item, int button)
        {
            // Returns false without touching any mark unless this is a left click (button 0) on an
            // item while the star key is held.
            if (item == null || button != 0 || !ZInput.GetKey(StarKey)) return false;
            // Toggle: the new state is the opposite of whether the item carries the star now.
            bool star = !API.HasCustomMark(item, StarId);
            bool ok = API.SetCustomMark(item, StarId, star);
            // Feedback needs a local player; without one the mark is still set, only nothing is
            // shown.
            if (Player.m_localPlayer != null)
            {
                string name = Localization.instance.Localize(item.m_shared.m_name);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    !ok ? "Companion: could not mark " + name : (star ? "Companion starred " : "Companion unstarred ") + name);
            }
            // Returns true whether or not SetCustomMark succeeded.
            return true;
        }
    }
}
