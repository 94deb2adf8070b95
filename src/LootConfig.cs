/*
 * Holds two unrelated static classes. QssImport reads Quick Stack Store's per-character binary
 * file and merges its slots, favourite names and trash names into the loaded character's MarkData.
 * It then sets the imported flag and commits. Run checks preconditions in a fixed order,
 * deserialises three values in sequence through a binder that allows only the expected list types,
 * and reports the outcome as a Result. LootConfig binds the wishlist and loot-roll client settings
 * to the BepInEx config file, and binds the server-side roll and sharing limits through ValConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ItemFavoriteFramework
{
    // ----------------------------------------------------------------------
    // QSS import.
    //
    // QuickStackStore keeps three lists in its character file - its "sort"
    // slots, its sort-favourite item names and its sort-trash item names -
    // all written with .NET's BinaryFormatter. All three are merged into
    // this character's marks.
    // ----------------------------------------------------------------------
    internal static class QssImport
    {
        /// <summary>
        /// Imported is true only when the merge ran; otherwise Reason explains the skip. Failed
        /// separates real problems (read-only data, an unreadable file) from ordinary skips (no
        /// character loaded, already imported, no file).
        /// </summary>
        internal struct Result
        {
            internal bool Imported;
            internal bool Failed;
            internal string Reason;
            internal int Slots;
            internal int Favorites;
            internal int Trash;

            /// <summary>
            /// Gives the counts on success and the reason otherwise, for example "3 new slots, 0
            /// new favorite item types, 1 new trash item types".
            /// </summary>
            public override string ToString()
            {
                return Imported
                    ? string.Format("{0} new slots, {1} new favorite item types, {2} new trash item types", Slots, Favorites, Trash)
                    : Reason;
            }
        }

        /// <summary>Where Quick Stack Store keeps a character's data.</summary>
        internal static string FilePath(long playerId)
        {
            // The file sits directly in BepInEx's config folder; for player id 42 it is
            // QuickStackStore_player_42.dat.
            return System.IO.Path.Combine(Paths.ConfigPath,
                string.Format("QuickStackStore_player_{0}.dat", playerId));
        }

        /// <summary>
        /// The checks run in this order, and force skips only the already-imported check, so a
        /// read-only or missing-character state still stops a forced import.
        /// </summary>
        internal static Result Run(bool force)
        {
            MarkData data;
            if (!MarkStore.TryGet(out data)) return Skip("no character is loaded", false);
            if (MarkStore.ReadOnly) return Skip("this character's favorites are read-only", true);
            if (data.QssImported && !force) return Skip("already imported for this character", false);

            string path = FilePath(MarkStore.PlayerId);
            // A missing file is a plain skip, not a failure, and it leaves QssImported false, so a
            // later run can still import once the file appears.
            if (!File.Exists(path)) return Skip("no Quick Stack Store Sort data at " + path, false);

            List<Tuple<int, int>> slots;
            List<string> favorites, trash;
            try
            {
                // FileShare.ReadWrite lets the file open even while another process holds it open
                // for writing.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Three values in sequence - the sort slots, the sort-favourite item names and the
                    // sort-trash item names. The binder limits which types may be deserialised.
                    BinaryFormatter formatter = new BinaryFormatter { Binder = new ExpectedTypesBinder() };
                    // Each read returns null once the stream is used up, so a file holding only
                    // the slot list leaves favorites and trash null and skips their merge steps
                    // below.
                    slots = Next<List<Tuple<int, int>>>(formatter, stream);
                    favorites = Next<List<string>>(formatter, stream);
                    trash = Next<List<string>>(formatter, stream);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the SerializationException from the binder, ends the
                // import before anything is merged, so the character's data and its imported flag
                // are left untouched.
                return Skip("could not read " + path + ": " + ex.Message, true);
            }

            Result result = new Result { Imported = true };

            if (slots != null)
            {
                foreach (Tuple<int, int> tuple in slots)
                {
                    // Null entries and negative coordinates are dropped; a slot that is already
                    // marked makes HashSet.Add return false, so only new slots are counted.
                    if (tuple == null || tuple.Item1 < 0 || tuple.Item2 < 0) continue;
                    if (data.Slots.Add(new Vector2i(tuple.Item1, tuple.Item2))) result.Slots++;
                }
            }
            if (favorites != null)
            {
                foreach (string name in favorites)
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    // A favourite always wins: the name is taken off the trash set first, even
                    // when it is already a favourite.
                    data.TrashTypes.Remove(name);
                    if (data.FavoriteTypes.Add(name)) result.Favorites++;
                }
            }
            if (trash != null)
            {
                foreach (string name in trash)
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    // Names that are favourites, including ones just imported above, are not
                    // trashed. A name in both lists, such as "Wood", ends up a favourite only,
                    // adding 1 to Favorites and 0 to Trash.
                    if (data.FavoriteTypes.Contains(name)) continue;
                    if (data.TrashTypes.Add(name)) result.Trash++;
                }
            }

            // The flag is set and committed even when all three lists were empty or absent, so
            // later runs without force report already imported.
            data.QssImported = true;
            MarkStore.Commit();
            return result;
        }

        /// <summary>
        /// Failed defaults to false, so callers pass true only for real problems.
        /// </summary>
        private static Result Skip(string reason, bool failed = false)
        {
            return new Result { Imported = false, Failed = failed, Reason = reason };
        }

        /// <summary>
        /// Allows only the types the three lists are made of; any other type stops the read.
        /// </summary>
        private sealed class ExpectedTypesBinder : SerializationBinder
        {
            /// <summary>
            /// The array types are listed because a List&lt;T&gt; is serialised together with its
            /// backing array, so reading either list needs its element array type too.
            /// </summary>
            private static readonly HashSet<Type> Expected = new HashSet<Type>
            {
                typeof(List<Tuple<int, int>>), typeof(Tuple<int, int>), typeof(Tuple<int, int>[]),
                typeof(List<string>), typeof(string), typeof(string[])
            };

            /// <summary>
            /// The type is resolved from both the type name and the assembly name, and any type
            /// that does not resolve or is not listed throws. That stops Deserialize before the
            /// object is built, and Run's catch turns it into a failed result.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type != null && Expected.Contains(type)) return type;
                throw new SerializationException("unexpected type '" + typeName + "' in the file");
            }
        }

        private static T Next<T>(BinaryFormatter formatter, Stream stream) where T : class
        {
            // At the end of the stream this returns null instead of letting Deserialize throw,
            // which is what makes missing trailing lists acceptable.
            if (stream.Position >= stream.Length) return null;
            // A value of any other type reads as null.
            return formatter.Deserialize(stream) as T;
        }
    }

    // ----------------------------------------------------------------------
    // The wishlist, loot-roll and server settings.
    // ----------------------------------------------------------------------
    internal static class LootConfig
    {
        /// <summary>
        /// Every entry below is null until Bind runs, which Awake calls once at startup.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> WishlistModifierKeybind;
        internal static ConfigEntry<KeyboardShortcut> WishlistEditorKey;
        internal static ConfigEntry<UnityEngine.Color> WishlistColor;
        internal static ConfigEntry<UnityEngine.Color> WantedByOthersColor;
        internal static ConfigEntry<bool> DisplayWishlistTooltip;
        internal static ConfigEntry<bool> DisplayWantedBy;
        internal static ConfigEntry<bool> NotifyWishlistDrops;
        internal static ConfigEntry<bool> NotifyWishlistInContainers;
        internal static ConfigEntry<float> WishlistNotifyRange;
        internal static ConfigEntry<bool> ShareWishlist;
        internal static ConfigEntry<bool> PreselectNeedForWishlisted;
        internal static ConfigEntry<bool> AutoVoteNeedForWishlisted;
        internal static ConfigEntry<bool> AutoLootWonItems;
        internal static ConfigEntry<float> AutoLootRange;
        internal static ConfigEntry<KeyboardShortcut> NeedKey;
        internal static ConfigEntry<KeyboardShortcut> GreedKey;
        internal static ConfigEntry<KeyboardShortcut> PassKey;
        internal static ConfigEntry<bool> ShowRollWindow;
        internal static ConfigEntry<bool> RollResultsInChat;
        internal static ConfigEntry<bool> EnableLootRolls;
        internal static ConfigEntry<bool> EnableWishlistSharing;
        internal static ConfigEntry<int> RollSeconds;
        internal static ConfigEntry<float> ReserveMinutes;
        internal static ConfigEntry<int> MaxRollMembers;
        internal static ConfigEntry<float> MaxRequesterDistance;
        internal static ConfigEntry<int> MaxActiveRolls;
        internal static ConfigEntry<int> RollStartsPerMinutePerPlayer;
        internal static ConfigEntry<int> MaxWishlistEntries;
        internal static ConfigEntry<bool> OwnerRefusesLockedOwnership;
        internal static ConfigEntry<bool> AnnounceLockedPickups;

        /// <summary>
        /// Client entries go straight into this config file under sections 5 and 6; server entries
        /// under section 7 go through ValConfig.BindServerConfig, which also receives the extra
        /// arguments each numeric one passes.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            WishlistModifierKeybind = Client(cfg, "5 - Wishlist", "WishlistModifierKeybind",
                new KeyboardShortcut(KeyCode.LeftShift),
                "Hold this together with FavoritingModifierKeybind1 and left click an item to add it to your wishlist, or remove it.");
            WishlistEditorKey = Client(cfg, "5 - Wishlist", "WishlistEditorKey", new KeyboardShortcut(KeyCode.None),
                "Opens the wishlist editor. Unbound by default; the editor is also in the Mod Config menu and the iff-wishlist command.");
            WishlistColor = Client(cfg, "5 - Wishlist", "WishlistColor", new UnityEngine.Color(0.95f, 0.36f, 0.55f),
                "Colour of the heart on items you wishlisted.");
            WantedByOthersColor = Client(cfg, "5 - Wishlist", "WantedByOthersColor", new UnityEngine.Color(0.45f, 0.75f, 1f),
                "Colour of the heart on items another player wishlisted.");
            DisplayWishlistTooltip = Client(cfg, "5 - Wishlist", "DisplayWishlistTooltip", true,
                "Add a line to the tooltip of items on your wishlist.");
            DisplayWantedBy = Client(cfg, "5 - Wishlist", "DisplayWantedBy", true,
                "Show which other players wishlisted an item, on its tooltip, on the ground and in roll windows.");
            NotifyWishlistDrops = Client(cfg, "5 - Wishlist", "NotifyWishlistDrops", true,
                "Show a message when an item on your wishlist drops near you.");
            NotifyWishlistInContainers = Client(cfg, "5 - Wishlist", "NotifyWishlistInContainers", true,
                "Show a message when a container you open holds an item on your wishlist.");
            // BepInEx clamps values to the AcceptableValueRange, so a WishlistNotifyRange of 300
            // in the file is read as 200.
            WishlistNotifyRange = Client(cfg, "5 - Wishlist", "WishlistNotifyRange", 40f,
                "How far away, in metres, a wishlisted drop can be and still be announced.",
                new AcceptableValueRange<float>(5f, 200f));
            ShareWishlist = Client(cfg, "5 - Wishlist", "ShareWishlist", true,
                "Let other players on the server see your wishlist. Only works when the server runs this mod.");

            PreselectNeedForWishlisted = Client(cfg, "6 - Loot rolls", "PreselectNeedForWishlisted", true,
                "In the roll window, Need is preselected for items on your wishlist. Preselecting only highlights it; you still choose.");
            AutoVoteNeedForWishlisted = Client(cfg, "6 - Loot rolls", "AutoVoteNeedForWishlisted", false,
                "Vote Need straight away on items your wishlist entry marks for automatic Need.");
            AutoLootWonItems = Client(cfg, "6 - Loot rolls", "AutoLootWonItems", true,
                "Pick up items you won as soon as they are loaded near you.");
            // Clamped to 2 to 120 metres the same way.
            AutoLootRange = Client(cfg, "6 - Loot rolls", "AutoLootRange", 40f,
                "How far away, in metres, a won item can be and still be picked up automatically.",
                new AcceptableValueRange<float>(2f, 120f));
            NeedKey = Client(cfg, "6 - Loot rolls", "NeedKey", new KeyboardShortcut(KeyCode.F6),
                "Votes Need on the oldest open roll.");
            GreedKey = Client(cfg, "6 - Loot rolls", "GreedKey", new KeyboardShortcut(KeyCode.F7),
                "Votes Greed on the oldest open roll.");
            PassKey = Client(cfg, "6 - Loot rolls", "PassKey", new KeyboardShortcut(KeyCode.F8),
                "Passes on the oldest open roll.");
            ShowRollWindow = Client(cfg, "6 - Loot rolls", "ShowRollWindow", true,
                "Show open rolls in a window. When off, rolls are announced in chat and voted on with the keys or /need, /greed and /pass.");
            RollResultsInChat = Client(cfg, "6 - Loot rolls", "RollResultsInChat", true,
                "Write each roll's result to the chat window.");

            // Off by default, while the description states that rolls start only when another mod
            // asks for one.
            EnableLootRolls = ValConfig.BindServerConfig("7 - Server", "EnableLootRolls", false,
                "Allow mods to start need/greed/pass loot rolls on this server. Rolls only ever start when another mod asks for one.");
            EnableWishlistSharing = ValConfig.BindServerConfig("7 - Server", "EnableWishlistSharing", true,
                "Relay players' wishlists to everyone on the server.");
            RollSeconds = ValConfig.BindServerConfig("7 - Server", "RollSeconds", 30,
                "Longest a roll may stay open. A mod may ask for a shorter roll, never a longer one.",
                false, 10, 120);
            ReserveMinutes = ValConfig.BindServerConfig("7 - Server", "ReserveMinutes", 5f,
                "Longest a won item stays reserved for its winner before anyone may take it. 0 frees it at once.",
                false, 0f, 60f);
            MaxRollMembers = ValConfig.BindServerConfig("7 - Server", "MaxRollMembers", 10,
                "Most players one roll may include. Players a mod names past this many are left out of that roll.",
                false, 1, 64);
            MaxRequesterDistance = ValConfig.BindServerConfig("7 - Server", "MaxRequesterDistance", 100f,
                "How far, in metres, a client may be from a drop it asks to roll. 0 turns the check off.",
                false, 0f, 1000f);
            MaxActiveRolls = ValConfig.BindServerConfig("7 - Server", "MaxActiveRolls", 100,
                "Most rolls and reservations that may be open on the server at once.",
                false, 1, 500);
            RollStartsPerMinutePerPlayer = ValConfig.BindServerConfig("7 - Server", "RollStartsPerMinutePerPlayer", 30,
                "How many rolls one client may start per minute. Bursts of half this many are allowed.",
                false, 1, 600);
            MaxWishlistEntries = ValConfig.BindServerConfig("7 - Server", "MaxWishlistEntries", 100,
                "Most wishlist entries per player the server relays. 0 relays none.",
                false, 0, 500);
            OwnerRefusesLockedOwnership = ValConfig.BindServerConfig("7 - Server", "OwnerRefusesLockedOwnership", true,
                "A client that owns an item under a roll refuses to hand it to anyone but the winner.");
            AnnounceLockedPickups = ValConfig.BindServerConfig("7 - Server", "AnnounceLockedPickups", true,
                "Tell a roll's players when someone other than the winner took the item.");
        }

        /// <summary>
        /// Wraps ConfigFile.Bind with a description that carries the optional range and a
        /// ConfigurationManagerAttributes object; with a null range the value is unconstrained.
        /// </summary>
        private static ConfigEntry<T> Client<T>(ConfigFile cfg, string category, string key, T value, string description,
            AcceptableValueBase range = null)
        {
            return cfg.Bind(category, key, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes()));
        }
    }
}
