/*
 * Finds the player ids a roll concerns. PlayersNear merges two sources into one map from id to
 * distance, keeping each player's shortest distance: verified peer positions, read only on the
 * server, and Player objects loaded locally. It then sorts the map nearest first. Damagers reads
 * the character's ZDO attacker flags, which are keyed by the attacker prefix plus a player name,
 * and resolves those names to ids through a map that Candidates builds from several sources.
 * ToJson writes an id list as an array of strings.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ItemFavoriteFramework {
    /// <summary>
    /// Finds the players a roll concerns: those near a point, nearest first, and
    /// those who damaged a character.
    /// </summary>
    internal static class RollHelpers {
        internal static List<long> PlayersNear(Vector3 point, float radius) {
            // Keyed by id, so a player seen both as a server peer and as a local Player object
            // appears only once.
            Dictionary<long, float> distances = new Dictionary<long, float>();
            if (ZNet.instance == null) return new List<long>();
            if (ZNet.instance.IsServer()) {
                foreach (ServerPeer peer in ServerSession.All) {
                    if (peer.Verified && ServerSession.TryGetPosition(peer, out Vector3 position))
                        Keep(distances, peer.Pid, Vector3.Distance(position, point), radius);
                }
            }
            List<Player> players = new List<Player>();
            // Keep still checks the radius and drops id zero for these players as well.
            Player.GetPlayersInRange(point, radius, players);
            foreach (Player player in players)
                Keep(distances, player.GetPlayerID(), Vector3.Distance(player.transform.position, point), radius);
            // Example: a player at 3 m and one at 1.5 m come back as the 1.5 m player first.
            return distances.OrderBy(pair => pair.Value).Select(pair => pair.Key).ToList();
        }

        private static void Keep(Dictionary<long, float> distances, long pid, float distance, float radius) {
            // A player exactly at the radius is kept, and id zero is always dropped.
            if (pid == 0L || distance > radius) return;
            if (!distances.TryGetValue(pid, out float known) || distance < known) distances[pid] = distance;
        }

        internal static List<long> Damagers(Character character) {
            List<long> ids = new List<long>();
            ZNetView nview = character ? character.m_nview : null;
            ZDO zdo = nview && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null || ZNet.instance == null) return ids;
            // The attacker flag key is this prefix joined directly to the player's name.
            string prefix = ZDOVars.s_attackers.ToString();
            foreach (KeyValuePair<string, long> candidate in Candidates())
                if (zdo.GetBool(prefix + candidate.Key, false)) Add(ids, candidate.Value);
            return ids;
        }

        /// <summary>
        /// Builds a map from name to id in priority order. Directory entries come first and are
        /// overwritten by verified server peers of the same name. The network player list and local
        /// Player objects only fill names that are still missing.
        /// </summary>
        private static Dictionary<string, long> Candidates() {
            Dictionary<string, long> byName = new Dictionary<string, long>();
            foreach (ClientSession.DirEntry entry in ClientSession.Directory)
                if (!string.IsNullOrEmpty(entry.Name)) byName[entry.Name] = entry.Pid;
            if (ZNet.instance.IsServer()) {
                foreach (ServerPeer peer in ServerSession.All)
                    if (peer.Verified && !string.IsNullOrEmpty(peer.Name)) byName[peer.Name] = peer.Pid;
            }
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList()) {
                if (string.IsNullOrEmpty(info.m_name) || byName.ContainsKey(info.m_name)) continue;
                ZDO zdo = ZDOMan.instance?.GetZDO(info.m_characterID);
                // The id comes from the player's character ZDO. It stays zero when that ZDO is not
                // loaded, and such names are skipped.
                long pid = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                if (pid != 0L) byName[info.m_name] = pid;
            }
            foreach (Player player in Player.GetAllPlayers()) {
                string name = player.GetPlayerName();
                if (!string.IsNullOrEmpty(name) && !byName.ContainsKey(name) && player.GetPlayerID() != 0L)
                    byName[name] = player.GetPlayerID();
            }
            return byName;
        }

        private static void Add(List<long> ids, long pid) {
            // Two names that map to the same id add it only once.
            if (pid != 0L && !ids.Contains(pid)) ids.Add(pid);
        }

        internal static string ToJson(List<long> ids) {
            JsonBuilder json = new JsonBuilder().BeginArray(null);
            foreach (long id in ids)
                json.Str(null, id.ToString(CultureInfo.InvariantCulture));
            return json.EndArray().ToString();
        }
    }
}
