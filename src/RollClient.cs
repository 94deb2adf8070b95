using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ItemFavoriteFramework;

/// <summary>
/// One roll as the client sees it - the prompt, the rolls other members have made, and
/// whether this client has voted.
/// </summary>
internal sealed class ClientRoll
{
    internal string RollId;
    internal ZDOID Drop;
    internal long Nonce;
    internal ItemDrop.ItemData Item;
    internal string Prefab = "";
    internal string Name = "";
    internal string Label = "";
    internal string GroupId = "";
    internal string Source = "";
    internal long RequesterPid;
    internal Vector3 Position;
    internal float StartedAt;
    internal float EndsAt;
    internal List<long> Members = new();
    internal RollChoice MyVote;
    internal RollChoice Preselected;
    internal bool Wishlisted;
    internal bool AutoNeed;
    internal int Voted;
    internal int Of;
    internal List<string> WantedBy = new();

    internal float SecondsLeft => Mathf.Max(0f, EndsAt - Time.realtimeSinceStartup);
}

/// <summary>
/// The other end of <see cref="RollServer"/>: turns the server's prompts into rolls the UI can
/// show, sends votes, and applies the results.
/// </summary>
internal static class RollClient
{
    private static readonly List<ClientRoll> open = new();

    /// <summary>
    /// Drops whose <c>RollResult</c> said that I won, with the time their claim runs out.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> won = new();
    private static int nextRequestNo = 1;

    /// <summary>
    /// Rolls whose drop <see cref="API.StartRollForItem"/> spawned, waiting for the server's answer;
    /// a refused one's drop is removed again.
    /// </summary>
    internal static readonly HashSet<string> Spawned = new();

    internal static IReadOnlyList<ClientRoll> Open => open;

    /// <summary>
    /// Bumped on every change to <see cref="Open"/>, so the floating window can redraw its
    /// rows only when something actually moved instead of rebuilding them every frame.
    /// </summary>
    internal static int Revision { get; private set; }

    /// <summary>
    /// Starts a roll on a drop I own.  The server runs it directly; a client stamps the drop and
    /// sends the request to the server.
    /// </summary>
    internal static bool StartRoll(ItemDrop drop, List<long> members, string optionsJson, out string rollId, out string error)
    {
        rollId = ""; error = "";
        ZNet net = ZNet.instance;
        if (net == null) { error = "notInWorld"; return false; }

        if (net.IsServer() ? !LootConfig.EnableLootRolls.Value : !ClientSession.RollsEnabled)
        {
            error = net.IsServer() || ClientSession.Welcomed ? "disabled" : "serverHasNoIff";
            return false;
        }

        if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()) { error = "invalidDrop"; return false; }
        if (!drop.m_nview.IsOwner()) { error = "notOwner"; return false; }
        if (members is null || members.Count == 0) { error = "noMembers"; return false; }

        ZDO zdo = drop.m_nview.GetZDO();
        if (RollStamp.ReadNonce(zdo) != 0 && RollLocks.Resolve(zdo, 0) != LockState.Free)
        {
            error = "alreadyRolling";
            return false;
        }

        drop.Save();
        long nonce = RollStamp.NewNonce();
        RollStamp.Write(zdo, nonce);
        rollId = RollIds.Format(zdo.m_uid, nonce);

        if (net.IsServer())
        {
            string refusal = RollServer.Begin(null, 0, zdo.m_uid, nonce, members, optionsJson, out _);
            if (refusal is not null) { error = refusal; return false; }
            return true;
        }

        ZPackage w = IffNet.NewPackage();
        w.Write(nextRequestNo++);
        w.Write(zdo.m_uid);
        w.Write(nonce);
        w.Write(members.Count);
        foreach (long m in members) w.Write(m);
        w.Write(optionsJson ?? "");
        IffNet.ToServer(IffNet.RollStart, w);
        return true;
    }

    /// <summary>
    /// The server's answer to a roll request: accepted or refused, with the reason.
    /// </summary>
    internal static void OnAck(ZPackage pkg)
    {
        pkg.ReadInt();
        ZDOID drop = pkg.ReadZDOID();
        long nonce = pkg.ReadLong();
        bool accepted = pkg.ReadBool();
        string reason = pkg.ReadString();
        string id = RollIds.Format(drop, nonce);
        bool spawned = Spawned.Remove(id);

        if (accepted) RollEvents.RaiseAccepted(id, "client");
        else
        {
            Logger.LogDebug("The server refused roll " + id + ": " + reason + ".");
            GameObject go = spawned && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(drop) : null;
            if (go != null) ZNetScene.instance.Destroy(go);
            RollEvents.RaiseRefused(id, reason, "client");
        }
    }

    internal static void OnPrompt(ZPackage pkg)
    {
        ClientRoll roll = new ClientRoll
        {
            Drop = pkg.ReadZDOID(),
            Nonce = pkg.ReadLong()
        };

        int prefabHash = pkg.ReadInt();
        byte[] itemBytes = pkg.ReadByteArray();

        roll.Position = pkg.ReadVector3();
        float seconds = pkg.ReadSingle();
        roll.Label = pkg.ReadString();
        roll.GroupId = pkg.ReadString();
        roll.Source = pkg.ReadString();
        roll.RequesterPid = pkg.ReadLong();

        int memberCount = pkg.ReadInt();
        for (int i = 0; i < memberCount; i++) roll.Members.Add(pkg.ReadLong());

        roll.RollId = RollIds.Format(roll.Drop, roll.Nonce);
        roll.StartedAt = Time.realtimeSinceStartup;
        roll.EndsAt = roll.StartedAt + seconds;
        roll.Of = roll.Members.Count;

        roll.Item = Rebuild(prefabHash, itemBytes, out string prefabName);
        roll.Prefab = prefabName;
        roll.Name = roll.Item is not null ? ItemNames.Of(roll.Item) : prefabName;

        if (roll.Item is not null)
        {
            WishlistEntry match = Wishlists.LocalMatch(roll.Item);
            roll.Wishlisted = match is not null;
            roll.AutoNeed = match is not null && match.AutoNeed;
            roll.WantedBy = Wishlists.WantedByNames(roll.Item);
        }

        if (roll.Wishlisted && LootConfig.PreselectNeedForWishlisted.Value) roll.Preselected = RollChoice.Need;

        open.RemoveAll(r => r.Drop == roll.Drop);
        open.Add(roll);
        Revision++;
        RollEvents.RaisePrompt(roll);

        if (roll.AutoNeed && LootConfig.AutoVoteNeedForWishlisted.Value)
        {
            Vote(roll, RollChoice.Need);
        }
        else
        {
            Announce(roll, seconds);
        }
    }

    private static void Announce(ClientRoll roll, float seconds)
    {
        string what = roll.Label.Length > 0 ? " (" + roll.Label + ")" : "";
        Player p = Player.m_localPlayer;
        if (p != null)
            p.Message(MessageHud.MessageType.TopLeft,
                Localize("$iff_roll_prompt_short", roll.Name),
                0, roll.Item?.GetIcon());

        if (!LootConfig.ShowRollWindow.Value || !RollWindow.IsUsable)
        {
            string mark = roll.Wishlisted ? " " + Localize("$iff_roll_on_wishlist") : "";
            ChatLine(Localize("$iff_roll_prompt_chat", roll.Name + what + mark,
                Mathf.RoundToInt(seconds).ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// The item behind a roll: the prefab's <c>m_itemData</c> cloned, then the record read over
    /// the top.  Returns null when the prefab is unknown here or the record cannot be read.
    /// </summary>
    internal static ItemDrop.ItemData Rebuild(int prefabHash, byte[] bytes, out string prefabName)
    {
        prefabName = "";
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (itemDrop == null) return null;

        prefabName = prefab.name;

        try
        {
            ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
            item.m_dropPrefab = prefab;

            ZPackage stored = new ZPackage(bytes);
            Version.Item version = (Version.Item)stored.ReadByte();
            ItemDrop.ItemData.Load(stored, item, version);
            return item;
        }
        catch (Exception e)
        {
            Logger.LogWarning($"Could not read the item of a roll ({prefab.name}): {e.Message}");
            return null;
        }
    }

    internal static void OnProgress(ZPackage pkg)
    {
        ZDOID drop = pkg.ReadZDOID();
        long nonce = pkg.ReadLong();
        long voter = pkg.ReadLong();
        int voted = pkg.ReadInt();
        int of = pkg.ReadInt();

        ClientRoll roll = open.FirstOrDefault(r => r.Drop == drop && r.Nonce == nonce);
        if (roll is null) return;

        roll.Voted = voted;
        roll.Of = of;
        Revision++;
        RollEvents.RaiseVote(roll.RollId, voter, voted, of, "client");
    }

    /// <summary>Sends my vote once.  Returns false if there is nothing to vote on.</summary>
    internal static bool Vote(ClientRoll roll, RollChoice choice)
    {
        if (roll is null || roll.MyVote != RollChoice.None || choice == RollChoice.None) return false;

        roll.MyVote = choice;
        Revision++;

        ZPackage w = IffNet.NewPackage();
        w.Write(roll.Drop);
        w.Write(roll.Nonce);
        w.Write((byte)choice);
        IffNet.ToServer(IffNet.RollVote, w);
        return true;
    }

    internal static bool Vote(string rollId, RollChoice choice) =>
        Vote(open.FirstOrDefault(r => r.RollId == rollId), choice);

    /// <summary>The oldest open roll not yet voted on.</summary>
    internal static ClientRoll Oldest() => open.FirstOrDefault(r => r.MyVote == RollChoice.None);

    /// <summary>
    /// Votes on every open roll that has not been voted on yet - or on those of one group
    /// only.  Returns how many votes were sent.
    /// </summary>
    internal static int VoteAll(RollChoice choice, string groupId = null)
    {
        int sent = 0;
        foreach (ClientRoll roll in open.ToList())
        {
            if (groupId is not null && roll.GroupId != groupId) continue;
            if (Vote(roll, choice)) sent++;
        }

        return sent;
    }

    /// <summary>
    /// The vote keys, read through <c>ZInput</c>; a press votes on the oldest open roll.
    /// </summary>
    internal static void PollKeys()
    {
        if (open.Count == 0 || IsTyping()) return;

        RollChoice choice = RollChoice.None;
        if (Pressed(LootConfig.NeedKey.Value)) choice = RollChoice.Need;
        else if (Pressed(LootConfig.GreedKey.Value)) choice = RollChoice.Greed;
        else if (Pressed(LootConfig.PassKey.Value)) choice = RollChoice.Pass;

        if (choice != RollChoice.None) Vote(Oldest(), choice);
    }

    internal static bool IsTyping() =>
        (Chat.instance != null && Chat.instance.HasFocus())
        || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.InTextInput();

    /// <summary>
    /// The main key pressed this frame with every modifier held.  An unbound key never counts.
    /// </summary>
    private static bool Pressed(KeyboardShortcut shortcut)
    {
        if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey, false)) return false;
        foreach (KeyCode modifier in shortcut.Modifiers)
        {
            if (!ZInput.GetKey(modifier, false)) return false;
        }

        return true;
    }

    internal static void OnResult(ZPackage pkg)
    {
        ZDOID drop = pkg.ReadZDOID();
        long nonce = pkg.ReadLong();

        RollOutcome outcome = (RollOutcome)pkg.ReadByte();
        long winner = pkg.ReadLong();
        string winnerName = pkg.ReadString();
        float claimSeconds = pkg.ReadSingle();
        string prefab = pkg.ReadString();
        string label = pkg.ReadString();
        string groupId = pkg.ReadString();

        int count = pkg.ReadInt();
        List<RollTally> tallies = new();
        Dictionary<long, string> names = new();
        for (int i = 0; i < count; i++)
        {
            RollTally t = new RollTally
            {
                Pid = pkg.ReadLong()
            };
            names[t.Pid] = pkg.ReadString();
            t.Choice = (RollChoice)pkg.ReadByte();
            t.Roll = pkg.ReadInt();
            t.Rerolls = pkg.ReadByte();
            tallies.Add(t);
        }

        int memberCount = pkg.ReadInt();
        List<long> members = new();
        for (int i = 0; i < memberCount; i++) members.Add(pkg.ReadLong());

        string rollId = RollIds.Format(drop, nonce);
        ClientRoll roll = open.FirstOrDefault(r => r.Drop == drop && r.Nonce == nonce);
        if (roll is not null)
        {
            open.Remove(roll);
            Revision++;
        }

        string itemName = roll is not null ? roll.Name : Wishlists.DisplayName(prefab);

        RollEvents.RaiseResult(rollId, "client", outcome, winner, winnerName, claimSeconds, prefab, label, groupId, tallies,
            pid => names.TryGetValue(pid, out string n) ? n : ClientSession.NameOf(pid), members);

        // Only a roll I took part in is mine to report.
        long me = RollLocks.LocalPid;
        bool mine = tallies.Any(t => t.Pid == me);
        if (!mine) return;

        ReportResult(outcome, winner, winnerName, itemName, tallies, names, me);

        if (outcome == RollOutcome.Won && winner == me && claimSeconds > 0f)
            won[drop] = Time.realtimeSinceStartup + claimSeconds;
    }

    private static void ReportResult(RollOutcome outcome, long winner, string winnerName, string itemName,
        List<RollTally> tallies, Dictionary<long, string> names, long me)
    {
        Player player = Player.m_localPlayer;

        string line;
        switch (outcome)
        {
            case RollOutcome.Won:
                RollTally best = tallies.FirstOrDefault(t => t.Pid == winner);
                string call = best is not null ? $"{Localize("$iff_roll_choice_" + RollIds.ChoiceName(best.Choice))} {best.Roll}" : "";
                line = Localize("$iff_roll_result_won", winnerName, itemName, call);
                if (player != null)
                    player.Message(winner == me ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                        winner == me ? Localize("$iff_roll_you_won", itemName) : line, 0, null);
                break;
            case RollOutcome.AllPassed:
                line = Localize("$iff_roll_result_all_passed", itemName);
                break;
            default:
                line = Localize("$iff_roll_result_cancelled", itemName);
                break;
        }

        if (LootConfig.RollResultsInChat.Value)
        {
            List<string> parts = new();
            foreach (RollTally t in tallies.OrderByDescending(t => t.Choice).ThenByDescending(t => t.Roll))
            {
                string name = names.TryGetValue(t.Pid, out string n) ? n : ClientSession.NameOf(t.Pid);
                string word = Localize("$iff_roll_choice_" + RollIds.ChoiceName(t.Choice));
                parts.Add(t.Roll > 0 ? $"{name} {word} {t.Roll}" : name + " " + word);
            }

            ChatLine(parts.Count > 0 ? line + " [" + string.Join(", ", parts) + "]" : line);
        }
    }

    /// <summary>
    /// Somebody else's pickup while my own item was still rolling - the server resolved it
    /// without my vote, so it is news, not a new prompt.
    /// </summary>
    internal static void OnNotice(ZPackage pkg)
    {
        string prefab = pkg.ReadString();
        pkg.ReadString();
        string winnerName = pkg.ReadString();
        string reservedFor = pkg.ReadString();
        string itemName = Wishlists.DisplayName(prefab);

        ChatLine(string.IsNullOrEmpty(reservedFor)
            ? Localize("$iff_roll_taken_while_rolling", winnerName, itemName)
            : Localize("$iff_roll_taken_reserved", winnerName, itemName, reservedFor));
    }

    /// <summary>
    /// Removes rolls that ended more than thirty seconds ago without a result, and tries to
    /// pick up won drops whose claim has not run out.
    /// </summary>
    internal static void Tick(float now)
    {
        if (open.RemoveAll(r => now > r.EndsAt + 30f) > 0) Revision++;

        if (won.Count == 0 || now < nextAutoLootAt) return;
        nextAutoLootAt = now + AutoLootInterval;

        foreach (ZDOID id in won.Keys.ToList())
        {
            if (now > won[id]) { won.Remove(id); continue; }
            if (LootConfig.AutoLootWonItems.Value) TryAutoLoot(id, now);
        }
    }

    private static float nextAutoLootAt;
    private static float lastFullMessageAt = -999f;
    private const float AutoLootInterval = 0.5f;

    /// <summary>
    /// Picks the drop up if I am standing by it, it is still reserved for me, and it fits.
    /// If it does not fit, the drop stays reserved and a message says the inventory is full.
    /// </summary>
    private static void TryAutoLoot(ZDOID dropId, float now)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting()) return;
        if (ZNetScene.instance == null) return;

        GameObject go = ZNetScene.instance.FindInstance(dropId);
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()) return;
        if (Vector3.Distance(player.transform.position, drop.transform.position) > LootConfig.AutoLootRange.Value) return;
        if (RollLocks.Resolve(drop, RollLocks.LocalPid) != LockState.ReservedForMe) return;

        if (!player.GetInventory().CanAddItem(drop.m_itemData))
        {
            if (now - lastFullMessageAt > 10f)
            {
                lastFullMessageAt = now;
                player.Message(MessageHud.MessageType.Center,
                    Localize("$iff_roll_inventory_full", ItemNames.Of(drop.m_itemData)));
            }
            return;
        }

        drop.Pickup(player);
    }

    internal static bool IsWon(ZDOID drop) => won.ContainsKey(drop);

    internal static void ChatLine(string text)
    {
        Chat chat = Chat.instance;
        if (chat == null) return;
        chat.AddString($"<color=#FFC34D>{Localize("$iff_roll_chat_prefix")}</color> {text}");
        chat.m_hideTimer = 0f;
    }

    /// <summary>
    /// Translates a token with its arguments, or returns the token unchanged when no
    /// localisation is loaded.
    /// </summary>
    internal static string Localize(string token, params string[] words)
    {
        if (Localization.instance is null) return token;
        return words.Length > 0 ? Localization.instance.Localize(token, words) : Localization.instance.Localize(token);
    }

    internal static void Reset()
    {
        open.Clear();
        won.Clear();
        Spawned.Clear();
        Revision++;
    }
}
