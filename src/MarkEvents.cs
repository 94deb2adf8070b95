using System;
using System.Collections.Generic;

namespace ItemFavoriteFramework
{
    /// <summary>
    ///   Listeners told whenever an item is marked or unmarked, with the id of the mark kind.
    /// </summary>
    internal static class MarkEvents
    {
        // ------------------------------------------------------------------
        // The ids of the built-in kinds.

        /// <summary>The built-in favorite kind.</summary>
        internal const string Favorite = "favorite";
        /// <summary>The built-in trash kind.</summary>
        internal const string Trash = "trash";

        private static readonly List<Action<ItemDrop.ItemData, string, bool>> listeners =
            new List<Action<ItemDrop.ItemData, string, bool>>();

        internal static void Add(Action<ItemDrop.ItemData, string, bool> listener)
        {
            if (listener != null && !listeners.Contains(listener)) listeners.Add(listener);
        }

        internal static void Remove(Action<ItemDrop.ItemData, string, bool> listener)
        {
            listeners.Remove(listener);
        }

        internal static void Raise(ItemDrop.ItemData item, string id, bool marked)
        {
            foreach (Action<ItemDrop.ItemData, string, bool> listener in listeners.ToArray())
            {
                try { listener(item, id, marked); }
                catch (Exception e)
                {
                    Logger.LogError(string.Format("A mark listener ({0}.{1}) threw: {2}",
                        listener.Method.DeclaringType?.FullName, listener.Method.Name, e));
                }
            }
        }
    }
}
