using System;
using System.Collections.Generic;
using System.Linq;

namespace ItemFavoriteFramework
{
    // ==================================================================
    /// <summary>
    ///   A character's marks - favorited slots, favorite and trash item types, their generation
    ///   counters and whether the QSS import ran - and their stored form.
    /// </summary>
    internal sealed class MarkData
    {
        /// <summary>The only version this build can read.</summary>
        internal const int CurrentVersion = 1;

        internal readonly HashSet<Vector2i> Slots = new HashSet<Vector2i>();
        internal readonly HashSet<string> FavoriteTypes = new HashSet<string>(StringComparer.Ordinal);
        internal readonly HashSet<string> TrashTypes = new HashSet<string>(StringComparer.Ordinal);

        internal int FavoriteGeneration;
        internal int TrashGeneration;

        internal bool QssImported;

        // ------------------------------------------------------------------
        // Serialisation

        internal string ToBase64()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(CurrentVersion);
            pkg.Write(FavoriteGeneration);
            pkg.Write(TrashGeneration);
            pkg.Write(QssImported);

            // Sorted so the stored string does not churn with hash ordering.
            List<Vector2i> slots = Slots.OrderBy(s => s.y).ThenBy(s => s.x).ToList();
            pkg.Write(slots.Count);
            foreach (Vector2i slot in slots) pkg.Write(slot);

            WriteNames(pkg, FavoriteTypes);
            WriteNames(pkg, TrashTypes);

            return pkg.GetBase64();
        }

        internal static bool TryParse(string base64, out MarkData data, out string error)
        {
            data = null;
            error = null;
            try
            {
                ZPackage pkg = new ZPackage(base64);
                int version = pkg.ReadInt();
                if (version > CurrentVersion)
                {
                    // Written by a newer version of the mod.
                    error = string.Format(
                        "saved by a newer version of {0} (data version {1}, this version reads {2})",
                        ItemFavoriteFramework.PluginName, version, CurrentVersion);
                    return false;
                }
                if (version < CurrentVersion)
                {
                    // No version before 1 exists.
                    error = string.Format("unknown data version {0}", version);
                    return false;
                }

                MarkData parsed = new MarkData();
                parsed.FavoriteGeneration = pkg.ReadInt();
                parsed.TrashGeneration = pkg.ReadInt();
                parsed.QssImported = pkg.ReadBool();

                int slotCount = pkg.ReadInt();
                for (int i = 0; i < slotCount; i++) parsed.Slots.Add(pkg.ReadVector2i());

                ReadNames(pkg, parsed.FavoriteTypes);
                ReadNames(pkg, parsed.TrashTypes);

                data = parsed;
                return true;
            }
            catch (Exception e)
            {
                error = "unreadable (" + e.GetType().Name + ": " + e.Message + ")";
                return false;
            }
        }

        private static void WriteNames(ZPackage pkg, HashSet<string> names)
        {
            List<string> sorted = names.OrderBy(n => n, StringComparer.Ordinal).ToList();
            pkg.Write(sorted.Count);
            foreach (string name in sorted) pkg.Write(name);
        }

        private static void ReadNames(ZPackage pkg, HashSet<string> into)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string name = pkg.ReadString();
                if (!string.IsNullOrEmpty(name)) into.Add(name);
            }
        }
    }

    internal enum ItemMark { None, Favorite, Trash }

    internal enum MarkResult
    {
        Ok, Unchanged, Removed,
        RefusedIsTrash,     // favoriting an item that is already trash
        RefusedIsFavorite,  // trashing an item that is already a favorite
        ReadOnly,           // the character's data could not be loaded, so nothing may change
        InvalidItem,
        UnknownSlot,
        NotReady            // no character is loaded
    }
}
