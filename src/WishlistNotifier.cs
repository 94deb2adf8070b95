/*
 * Shows top-left messages to the local player about wished items dropped nearby or lying in a
 * container they open. Tick scans every item drop on each call and records a drop's network id in
 * seenDrops once the drop is announced or ruled out for good. Drops that are only out of range or
 * not wished stay unrecorded and are checked again. OnContainerOpened records one key per
 * container, prefab and quality so reopening a container does not repeat a message. Both sets
 * persist until Reset.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx;

namespace ItemFavoriteFramework
{
    internal static class WishlistNotifier
    {
        /// <summary>
        /// Drops older than this, measured from their network spawn time, are never announced.
        /// </summary>
        private const double FreshSeconds = 60.0;
        private const int MaxRemembered = 5000;
        private static readonly HashSet<ZDOID> seenDrops = new HashSet<ZDOID>();
        private static readonly HashSet<string> seenContainerItems = new HashSet<string>();

        internal static void Tick(float now)
        {
            if (!LootConfig.NotifyWishlistDrops.Value) return;
            if (!WishlistStore.TryGet(out var data) || data.Entries.Count == 0) return;
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null) return;

            // The whole set is emptied at once, so a drop that is still fresh may be announced a
            // second time.
            if (seenDrops.Count > MaxRemembered) seenDrops.Clear();

            var range = LootConfig.WishlistNotifyRange.Value;
            var playerPos = player.transform.position;
            foreach (var drop in ItemDrop.s_instances)
            {
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()) continue;
                // Drops younger than half a second are skipped without being recorded, so a later
                // tick checks them again.
                if (Time.time - drop.m_spawnTime < 0.5f) continue;
                var zdo = drop.m_nview.GetZDO();
                if (seenDrops.Contains(zdo.m_uid)) continue;
                // Picked-up or stale drops are recorded permanently and never examined again.
                if (drop.m_itemData.m_pickedUp || SpawnAge(zdo) > FreshSeconds)
                {
                    seenDrops.Add(zdo.m_uid);
                    continue;
                }
                // Out-of-range drops are not recorded, so walking closer while a drop is still
                // fresh can trigger the message.
                if (Vector3.Distance(playerPos, drop.transform.position) > range) continue;
                // A drop listed in RollClient.Open is recorded without a message.
                if (RollClient.Open.Any(r => r.Drop == zdo.m_uid))
                {
                    seenDrops.Add(zdo.m_uid);
                    continue;
                }
                // Not recorded, so the drop is checked again on later ticks.
                if (!Wishlists.IsWishlisted(drop.m_itemData)) continue;

                seenDrops.Add(zdo.m_uid);
                player.Message(MessageHud.MessageType.TopLeft, RollClient.Localize("$iff_wish_drop_nearby", ItemNames.Of(drop.m_itemData)), 0, drop.m_itemData.GetIcon());
            }
        }

        private static double SpawnAge(ZDO zdo)
        {
            // Spawn time is stored in ticks. A missing or non-positive value gives age 0, so the
            // drop counts as fresh. A difference of 600,000,000 ticks gives 60 seconds.
            var spawned = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
            return spawned <= 0L ? 0.0 : (ZNet.instance.GetTime().Ticks - spawned) / (double)System.TimeSpan.TicksPerSecond;
        }

        internal static void OnContainerOpened(Container container)
        {
            if (!LootConfig.NotifyWishlistInContainers.Value) return;
            if (Player.m_localPlayer == null) return;
            if (!WishlistStore.TryGet(out var data) || data.Entries.Count == 0) return;
            var inv = container.GetInventory();
            if (inv == null) return;
            // The network id is used when the view is valid; otherwise the Unity instance id
            // stands in.
            var key = container.m_nview != null && container.m_nview.IsValid()
                ? container.m_nview.GetZDO().m_uid.ToString()
                : container.GetInstanceID().ToString();
            var shown = new List<string>();
            foreach (var item in inv.GetAllItems())
            {
                // HashSet.Add returns false for a key it already holds, so each container, prefab
                // and quality is announced at most once until Reset.
                if (Wishlists.IsWishlisted(item) && seenContainerItems.Add(key + "|" + Wishlists.PrefabName(item) + "|" + item.m_quality))
                    shown.Add(ItemNames.Of(item));
            }
            if (shown.Count == 0) return;
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, RollClient.Localize("$iff_wish_in_container", string.Join(", ", shown.Distinct())));
        }

        internal static void Reset()
        {
            seenDrops.Clear();
            seenContainerItems.Clear();
        }
    }
}
