/*
 * Models a wishlist as entries, each an item prefab with an auto-need flag and up to four provider
 * conditions, and converts it to and from a versioned binary package. Write emits the version,
 * revision, id counter and entry count, then each entry in turn, and TryParse reads the same
 * fields in the same order. Parsing rejects any other version, bad counts and oversized fields,
 * and reports the reason as an error string instead of throwing. After a successful parse, NextId
 * is raised above every entry id that was kept.
 */
using System;
using System.Collections.Generic;

namespace ItemFavoriteFramework
{
    // The wishlist as one value. Nothing below touches Unity state, so a wishlist received from another
    // player is parsed and validated exactly like one read off this computer.
    internal sealed class WishlistEntry
    {
        /// <summary>
        /// TryParse keeps NextId above every Id it loads.
        /// </summary>
        internal int Id;
        internal string Prefab = "";
        internal bool AutoNeed;
        /// <summary>
        /// Its count is written as one byte, and on read it is capped at MaxCriteria.
        /// </summary>
        internal readonly List<WishlistCriterion> Criteria = new List<WishlistCriterion>();

        /// <summary>
        /// Deep copy: the criteria are cloned too, so editing the copy's conditions leaves the
        /// original untouched.
        /// </summary>
        internal WishlistEntry Clone()
        {
            var copy = new WishlistEntry { Id = Id, Prefab = Prefab, AutoNeed = AutoNeed };
            foreach (var c in Criteria) copy.Criteria.Add(c.Clone());
            return copy;
        }
    }

    internal sealed class WishlistCriterion
    {
        internal string Provider = "";
        /// <summary>
        /// Opaque text handed to the provider named by Provider for matching and description. On
        /// read it is limited to MaxCriterionJson characters.
        /// </summary>
        internal string Json = "";
        internal string Desc = "";

        internal WishlistCriterion Clone() => new WishlistCriterion { Provider = Provider, Json = Json, Desc = Desc };
    }

    internal sealed class WishlistData
    {
        /// <summary>
        /// Written first. The parser accepts exactly this value and rejects both older and newer
        /// versions.
        /// </summary>
        internal const int CurrentVersion = 1;
        internal const int MaxEntries = 500;
        internal const int MaxCriteria = 4;
        internal const int MaxPrefabLength = 64;
        internal const int MaxProviderLength = 64;
        internal const int MaxCriterionJson = 1024;
        internal const int MaxDescLength = 128;
        /// <summary>
        /// Applied only to byte-array input, before any decoding.
        /// </summary>
        internal const int MaxBytes = 16 * 1024;
        /// <summary>
        /// Bit in the per-entry flags byte. Other bits are ignored on read.
        /// </summary>
        private const byte FlagAutoNeed = 1;

        internal readonly List<WishlistEntry> Entries = new List<WishlistEntry>();

        // The id counter always travels with the file.
        internal int NextId = 1;

        /// <summary>
        /// Written and read back unchanged. The parser does not check it.
        /// </summary>
        internal int Revision;

        /// <summary>
        /// Uses the same layout as ToBase64. These bytes are the input TryParse(byte[]) expects.
        /// </summary>
        internal byte[] ToBytes()
        {
            var pkg = new ZPackage();
            Write(pkg);
            return pkg.GetArray();
        }

        internal string ToBase64()
        {
            var pkg = new ZPackage();
            Write(pkg);
            return pkg.GetBase64();
        }

        /// <summary>
        /// Field order must match TryParse exactly, or every later read is misaligned. Null strings
        /// are written as empty strings. The Max limits are not checked here; they are enforced
        /// only when the data is read back.
        /// </summary>
        private void Write(ZPackage pkg)
        {
            pkg.Write(CurrentVersion);
            pkg.Write(Revision);
            pkg.Write(NextId);
            pkg.Write(Entries.Count);
            foreach (var e in Entries)
            {
                pkg.Write(e.Id);
                pkg.Write(e.Prefab ?? "");
                pkg.Write((byte)(e.AutoNeed ? FlagAutoNeed : 0));
                pkg.Write((byte)e.Criteria.Count);
                foreach (var c in e.Criteria)
                {
                    pkg.Write(c.Provider ?? "");
                    pkg.Write(c.Json ?? "");
                    pkg.Write(c.Desc ?? "");
                }
            }
        }

        internal static bool TryParseBase64(string base64, out WishlistData data, out string error)
        {
            data = null;
            // Passes int.MaxValue so no entries are dropped beyond the MaxEntries check.
            // Exceptions from decoding the text become an error string.
            try { return TryParse(new ZPackage(base64), int.MaxValue, out data, out error); }
            catch (Exception e) { error = "unreadable (" + e.GetType().Name + ": " + e.Message + ")"; return false; }
        }

        internal static bool TryParse(byte[] bytes, int maxEntries, out WishlistData data, out string error)
        {
            data = null;
            if (bytes == null) { error = "empty"; return false; }
            // A length over MaxBytes is rejected before any reading starts.
            if (bytes.Length > MaxBytes) { error = $"{bytes.Length} bytes, more than {MaxBytes}"; return false; }
            return TryParse(new ZPackage(bytes), maxEntries, out data, out error);
        }

        private static bool TryParse(ZPackage pkg, int maxEntries, out WishlistData data, out string error)
        {
            data = null;
            error = null;
            // Truncated or malformed data makes a read throw, and the catch turns that into an
            // "unreadable" error.
            try
            {
                var version = pkg.ReadInt();
                if (version > CurrentVersion)
                {
                    error = $"saved by a newer version of ItemFavoriteFramework (wishlist version {version}, " +
                            $"this version reads {CurrentVersion})";
                    return false;
                }
                if (version < CurrentVersion)
                {
                    error = $"unknown wishlist version {version}";
                    return false;
                }

                var parsed = new WishlistData { Revision = pkg.ReadInt(), NextId = pkg.ReadInt() };
                var count = pkg.ReadInt();
                // Checked before the loop so a negative or huge count cannot drive it.
                if (count < 0 || count > MaxEntries) { error = $"{count} entries"; return false; }
                for (var i = 0; i < count; i++)
                {
                    var entry = new WishlistEntry { Id = pkg.ReadInt(), Prefab = pkg.ReadString() };
                    entry.AutoNeed = (pkg.ReadByte() & FlagAutoNeed) != 0;
                    var criteriaCount = pkg.ReadByte();
                    // ReadByte allows 0 to 255 conditions, and anything above MaxCriteria fails
                    // the whole list.
                    if (criteriaCount > MaxCriteria) { error = $"an entry with {criteriaCount} conditions"; return false; }
                    for (var c = 0; c < criteriaCount; c++)
                    {
                        var criterion = new WishlistCriterion
                        {
                            Provider = pkg.ReadString(),
                            Json = pkg.ReadString(),
                            Desc = pkg.ReadString(),
                        };
                        // Lengths count characters, not bytes.
                        if (criterion.Provider.Length > MaxProviderLength || criterion.Json.Length > MaxCriterionJson ||
                            criterion.Desc.Length > MaxDescLength)
                        {
                            error = "an oversized condition";
                            return false;
                        }
                        entry.Criteria.Add(criterion);
                    }
                    // Checked only after the entry's conditions are read. Any single bad entry
                    // rejects the whole wishlist, not just that entry.
                    if (string.IsNullOrEmpty(entry.Prefab) || entry.Prefab.Length > MaxPrefabLength)
                    {
                        error = "an entry with no item, or an oversized item name";
                        return false;
                    }
                    // Entries past maxEntries are still read and validated, which keeps the stream
                    // aligned, but they are discarded. With maxEntries 100 and count 150, the
                    // first 100 are kept.
                    if (parsed.Entries.Count < maxEntries) parsed.Entries.Add(entry);
                }

                if (parsed.NextId <= 0) parsed.NextId = 1;
                // Example: a stored NextId of 3 with kept ids 2 and 7 becomes 8. A stored 0 first
                // becomes 1 and is then raised the same way.
                foreach (var e in parsed.Entries) if (e.Id >= parsed.NextId) parsed.NextId = e.Id + 1;
                data = parsed;
                return true;
            }
            catch (Exception e) { error = "unreadable (" + e.GetType().Name + ": " + e.Message + ")"; return false; }
        }
    }

    internal enum WishResult { Added, Unchanged, Removed, Changed, ReadOnly, Full, InvalidItem, NotReady }
}
