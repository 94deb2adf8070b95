/*
 * Loot rolls are started through the mod's API in a single-player world and checked from outside.
 * A roll listener parses every event the mod reports into a dictionary, and the tests filter those
 * events by name, side and roll id. They also read a drop's phase from its roll state JSON and
 * inspect the roll window, the chat buffer and on-screen messages. The constructor saves three
 * loot settings and switches rolls and the window on; Dispose removes the listener and restores
 * the saved values, so each test begins with rolls enabled whatever the config file says. Time
 * passes only through Frames, some calls using 0.5 second steps so that roll and reservation
 * deadlines are crossed in a counted number of frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>
    /// Loot rolls as another mod starts them through the API, in single player: the local player is the server and the
    /// only member, so every message goes the whole way through the server's and the client's handlers.
    /// </summary>
    public class RollTests : WorldTest
    {
        /// <summary>
        /// Every roll started by Start uses these options: five seconds to vote, a ten-second
        /// reservation for the winner, and a label and group id that the prompt and result events
        /// are expected to echo back as "L" and "G".
        /// </summary>
        private const string Options = "{\"rollSeconds\": 5, \"reserveSeconds\": 10, \"label\": \"L\", \"groupId\": \"G\"}";
        /// <summary>
        /// Filled by the listener in arrival order and never cleared, so the helpers always filter
        /// by roll id; Result uses Single, which fails the test if a roll reports its client result
        /// twice.
        /// </summary>
        private readonly List<IDictionary<string, object>> events = new List<IDictionary<string, object>>();
        /// <summary>
        /// Kept in a field so that Dispose removes the very delegate that was added; a fresh lambda
        /// would be a different instance.
        /// </summary>
        private readonly Action<string> listener;
        /// <summary>
        /// The three loot settings as they were before the constructor changed any of them,
        /// restored in Dispose.
        /// </summary>
        private readonly bool rolls, window, autoNeed;

        public RollTests()
        {
            rolls = LootConfig.EnableLootRolls.Value;
            window = LootConfig.ShowRollWindow.Value;
            autoNeed = LootConfig.AutoVoteNeedForWishlisted.Value;
            listener = json => events.Add(Json.ParseObject(json));
            API.AddRollListener(listener);
            // Switched on only after saving, so Dispose puts back the user's own values rather
            // than these.
            LootConfig.EnableLootRolls.Value = true;
            LootConfig.ShowRollWindow.Value = true;
        }

        public override void Dispose()
        {
            API.RemoveRollListener(listener);
            LootConfig.EnableLootRolls.Value = rolls;
            LootConfig.ShowRollWindow.Value = window;
            LootConfig.AutoVoteNeedForWishlisted.Value = autoNeed;
            base.Dispose();
        }

        /// <summary>
        /// The iron sword's item data taken from its ObjectDB prefab; Start rolls for it, and the
        /// full-bag test fills the inventory with clones of it.
        /// </summary>
        private static ItemDrop.ItemData Sword => ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData;
        /// <summary>
        /// The local player's id as an invariant-culture string, the same form Str produces for the
        /// player ids carried in events.
        /// </summary>
        private static string MyId => Me.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// A point straight ahead along world z. At 1 the drop lies where auto pickup reaches, at
        /// 10 it is within auto-loot range, and at 60 it is outside that range but still well
        /// inside the 100 radius Start uses to collect members.
        /// </summary>
        private static Vector3 At(float distance) => Me.transform.position + new Vector3(0f, 0f, distance);

        /// <summary>Drops an iron sword at the distance and starts its roll for the players near it, as another mod does.</summary>
        private static string Start(float distance, out ItemDrop drop)
        {
            string rollId = "", error = "";
            // The member list is the JSON array of player ids within 100 of the drop point, here
            // only the local player; the refusal reason is passed as the assertion's message, so a
            // failed start shows why it failed.
            Assert.True(API.StartRollForItem(Sword, At(distance), API.GetPlayerIdsNearJson(At(distance), 100f), Options, ref rollId, ref error), error);
            // The drop is taken as the newest ItemDrop instance, which holds only while
            // StartRollForItem's spawn is the last one made.
            drop = ItemDrop.s_instances.Last();
            return rollId;
        }

        /// <summary>
        /// Reads any event value as invariant-culture text, so numbers and booleans are compared as
        /// strings such as "1".
        /// </summary>
        private static string Str(IDictionary<string, object> e, string key) => Convert.ToString(e[key], CultureInfo.InvariantCulture);

        /// <summary>The first member's choice in a result's rolls.</summary>
        private static string Choice(IDictionary<string, object> result) =>
            Str((IDictionary<string, object>)((IList<object>)result["rolls"])[0], "choice");

        /// <summary>The listener's events of this kind and side for the roll.</summary>
        private List<IDictionary<string, object>> Events(string name, string side, string rollId) =>
            events.Where(e => Str(e, "event") == name && Str(e, "side") == side && Str(e, "rollId") == rollId).ToList();

        /// <summary>
        /// The single client-side result event for the roll; having none, or two, fails the test.
        /// </summary>
        private IDictionary<string, object> Result(string rollId) => Events("result", "client", rollId).Single();

        /// <summary>
        /// The phase field of the drop's roll state; the tests expect "rolling", "reserved" or
        /// "free".
        /// </summary>
        private static string Phase(ItemDrop drop) => Str(Json.ParseObject(API.GetRollStateJson(drop)), "phase");

        /// <summary>
        /// Looked up by name among all children of the front GUI each time it is read; null means
        /// the window is not shown, which the tests assert after rolls end or while the HUD is
        /// hidden.
        /// </summary>
        private static GameObject Window => GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>()
            .Select(t => t.gameObject).FirstOrDefault(g => g.name == "IFF_RollWindow");

        /// <summary>
        /// Vote buttons are named "Button " followed by their label, for example "Button Greed".
        /// </summary>
        private static Button VoteButton(string label) =>
            Window.GetComponentsInChildren<Button>().Single(b => b.gameObject.name == "Button " + label);

        /// <summary>
        /// The local chat buffer, where roll prompts, vote confirmations and outcome summaries are
        /// written.
        /// </summary>
        private static List<string> Chat => global::Chat.instance.m_chatBuffer;

        [Fact]
        public void StartIsRefusedWithItsReasonAndARefusedDropIsRemoved()
        {
            // Computed once at distance 10 and reused for every start below; with only the local
            // player present it must be a one-element JSON array.
            string rollId = "", error = "", near = API.GetPlayerIdsNearJson(At(10f), 100f);
            Assert.Equal("[\"" + MyId + "\"]", near);
            // Counted before the refused starts, so the check after them shows that none of them
            // left a drop on the ground.
            int drops = ItemDrop.s_instances.Count;

            // Each refused start returns false and puts its reason in error; while the setting is
            // off the reason is "disabled".
            LootConfig.EnableLootRolls.Value = false;
            Assert.False(API.StartRollForItem(Sword, At(10f), near, Options, ref rollId, ref error));
            Assert.Equal("disabled", error);
            LootConfig.EnableLootRolls.Value = true;

            // A null item gives "invalidItem", an empty member array gives "noMembers", and
            // options JSON cut off mid-object gives "badOptions".
            Assert.False(API.StartRollForItem(null, At(10f), near, Options, ref rollId, ref error));
            Assert.Equal("invalidItem", error);
            Assert.False(API.StartRollForItem(Sword, At(10f), "[]", Options, ref rollId, ref error));
            Assert.Equal("noMembers", error);
            Assert.False(API.StartRollForItem(Sword, At(10f), near, "{\"rollSeconds\": ", ref rollId, ref error));
            Assert.Equal("badOptions", error);
            // A refusal is also reported to listeners as a server "refused" event carrying the
            // reason, found under whatever roll id the failed call left in rollId.
            Assert.Equal("badOptions", Str(Events("refused", "server", rollId).Single(), "reason"));
            // After one frame the drop count must match the count taken before, and no roll may be
            // open on the client.
            Frames(1);
            Assert.Equal(drops, ItemDrop.s_instances.Count);
            Assert.Empty(RollClient.Open);

            // A drop of the world, started by StartRoll: accepted once; a second start on it is refused.
            ItemDrop drop = GameHost.SpawnItem("Wood", 5, 10f);
            // StartRoll takes a drop that already lies in the world, while StartRollForItem spawns
            // its own drop.
            Assert.True(API.StartRoll(drop, near, Options, ref rollId, ref error), error);
            // A separate variable keeps rollId pointing at the accepted roll for the event checks
            // below.
            string again = "";
            Assert.False(API.StartRoll(drop, near, Options, ref again, ref error));
            Assert.Equal("alreadyRolling", error);
            // The accepted roll yields one server "accepted" event, a client "lock" event in phase
            // "rolling", and one client prompt naming the prefab, the label and group from
            // Options, and the members.
            Assert.Single(Events("accepted", "server", rollId));
            Assert.Equal("rolling", Str(Events("lock", "client", rollId).Single(), "phase"));
            IDictionary<string, object> prompt = Events("prompt", "client", rollId).Single();
            Assert.Equal("Wood", Str(prompt, "prefab"));
            Assert.Equal("L", Str(prompt, "label"));
            Assert.Equal("G", Str(prompt, "groupId"));
            Assert.Equal(MyId, Convert.ToString(((IList<object>)prompt["members"]).Single(), CultureInfo.InvariantCulture));
        }

        [Fact]
        public void AutoPickupLeavesARollingDropAlone()
        {
            // At distance 1 the drop lies where auto pickup would otherwise take it; after ten
            // frames it must still exist and still be rolling.
            Start(1f, out ItemDrop drop);
            Frames(10);
            // A destroyed Unity object converts to false, so this asserts that the drop was not
            // picked up.
            Assert.True(drop);
            Assert.Equal("rolling", Phase(drop));
        }

        [Fact]
        public void AWinnerWithAFullBagIsToldAndTheDropStaysReserved()
        {
            // Fresh clones are added until AddItem returns false, that is, until the bag cannot
            // take another sword.
            while (Bag.AddItem(Sword.Clone())) { }
            string rollId = Start(1f, out ItemDrop drop);
            // The local player is the only member, so a single Need vote decides the roll in their
            // favour.
            Assert.True(API.SubmitRollVote(rollId, API.RollNeed));
            // Two 0.5 steps give auto-loot its chance. The full bag turns the pickup into a centre
            // message, and the drop stays on the ground, reserved.
            Frames(2, 0.5f);
            Assert.Equal("Center: Your inventory is full; Iron sword stays reserved for you.", LastMessage);
            Assert.True(drop);
            Assert.Equal("reserved", Phase(drop));
        }

        [Fact]
        public void WindowButtonVoteWinsAndTheWinnerLootsTheDrop()
        {
            // Distance 10 keeps the winner within auto-loot range, so the end of the test can
            // check that the drop comes into the bag.
            string rollId = Start(10f, out ItemDrop drop);
            Frames(1);
            // The start is announced top-left, and the window shows the item name, the label and a
            // vote count of 0 of 1 member.
            Assert.Contains("TopLeft: Loot roll: Iron sword", MessageHud.s_messages);
            List<string> texts = Window.GetComponentsInChildren<Text>().Select(t => t.text).ToList();
            Assert.Contains("Iron sword", texts);
            Assert.Contains("L", texts);
            Assert.Contains("0/1", texts);

            // While rolling nobody may take it: the gate keeps it on the ground with a message and a hover line.
            Assert.Equal("rolling", Phase(drop));
            // The drop is locked even for the only member. Calling Pickup directly goes through
            // the pickup gate, which keeps the drop on the ground, shows a centre message and adds
            // a hover line.
            Assert.True(API.IsDropLocked(drop));
            Assert.False(API.CanPlayerPickUp(drop, Me.GetPlayerID()));
            drop.Pickup(Me);
            Frames(1);
            Assert.True(drop);
            Assert.Equal("Center: This item is being rolled for.", LastMessage);
            Assert.Contains("Being rolled for", drop.GetHoverText());

            // Invoking onClick stands in for the player's click; the client vote event reports the
            // voter and 1 voted of 1.
            VoteButton("Greed").onClick.Invoke();
            IDictionary<string, object> vote = Events("vote", "client", rollId).Single();
            Assert.Equal(MyId, Str(vote, "player"));
            Assert.Equal("1", Str(vote, "voted"));
            Assert.Equal("1", Str(vote, "of"));

            // The single member's Greed wins; the client's result carries the roll's label and group.
            IDictionary<string, object> result = Result(rollId);
            // No frame passes between the click and this lookup, so the result event is already in
            // the list when the vote call returns.
            Assert.Equal("won", Str(result, "outcome"));
            Assert.Equal(MyId, Str(result, "winner"));
            Assert.Equal("L", Str(result, "label"));
            Assert.Equal("G", Str(result, "groupId"));
            Assert.Equal("SwordIron", Str(result, "prefab"));
            // Choice reads the first member's entry in the result's rolls, which is the only entry
            // here.
            Assert.Equal("greed", Choice(result));
            // The chat summary names the item and the winning choice, followed by a bracket with
            // each member's name and choice.
            Assert.Contains(Chat, l => l.Contains("won Iron sword (Greed ") && l.Contains("[" + Me.GetPlayerName() + " Greed "));
            // The roll's last lock event moves the drop to "reserved" for the winner.
            Assert.Equal("reserved", Str(Events("lock", "client", rollId).Last(), "phase"));

            // The winner stands within AutoLootRange: the won drop comes into the bag.
            Frames(2, 0.5f);
            // After two 0.5 steps the drop is gone, the bag holds two iron swords, and the window
            // is no longer shown.
            Assert.False(drop);
            Assert.Equal(2, Bag.GetAllItems().Count(i => i.m_dropPrefab.name == "SwordIron"));
            Assert.Null(Window);
        }

        [Fact]
        public void KeyChatAndApiVotesAndTheReservationRunsOut()
        {
            // With the window off the prompt is a chat line; the keys vote on the oldest roll, never while typing.
            LootConfig.ShowRollWindow.Value = false;
            // At 60 the won drop stays on the ground, out of auto-loot range, so its reservation
            // can be watched running out.
            string first = Start(60f, out ItemDrop won);
            Frames(1);
            Assert.Null(Window);
            // The chat prompt names the item, the label and the five seconds from Options.
            Assert.Contains(Chat, l => l.Contains("Roll for Iron sword (L): type /need, /greed or /pass within 5 seconds."));
            // While the console is visible F6 casts no vote; once the console is hidden the same
            // key votes Need, as the result's choice shows.
            global::Console.instance.m_visible = true;
            ZInput.Press(KeyCode.F6);
            Frames(1);
            Assert.Empty(Events("vote", "client", first));
            global::Console.instance.m_visible = false;
            ZInput.Press(KeyCode.F6);
            Frames(1);
            Assert.Equal("won", Str(Result(first), "outcome"));
            Assert.Equal("need", Choice(Result(first)));

            // Reserved for me, out of auto-loot range: locked for anyone else, not for me.
            Assert.Equal("reserved", Phase(won));
            // A reserved drop is locked for any other id (4242 here) but the winner may still pick
            // it up, and its hover text says so.
            Assert.True(API.IsDropLocked(won));
            Assert.True(API.CanPlayerPickUp(won, Me.GetPlayerID()));
            Assert.False(API.CanPlayerPickUp(won, 4242L));
            Assert.Contains("Reserved for you", won.GetHoverText());

            // The first roll has ended, so /need typed in chat votes on this roll, is confirmed in
            // chat, and the result is there at once.
            string second = Start(60f, out _);
            global::Chat.instance.SendText("/need");
            Assert.Contains("Voted need on Iron sword.", Chat);
            Assert.Equal("won", Str(Result(second), "outcome"));

            string third = Start(60f, out ItemDrop passed);
            // Choices 0 and 4 are refused without a vote event; Pass is accepted, and after it a
            // second vote on the same roll is refused.
            Assert.False(API.SubmitRollVote(third, 0));
            Assert.False(API.SubmitRollVote(third, 4));
            Assert.Empty(Events("vote", "client", third));
            Assert.True(API.SubmitRollVote(third, API.RollPass));
            Assert.False(API.SubmitRollVote(third, API.RollNeed));
            // When every member passes, the outcome is "allPassed", chat lists each member's Pass,
            // and the drop is free at once instead of reserved.
            Assert.Equal("allPassed", Str(Result(third), "outcome"));
            Assert.Contains(Chat, l => l.EndsWith("Everyone passed on Iron sword. [" + Me.GetPlayerName() + " Pass]"));
            Assert.Equal("free", Phase(passed));

            // reserveSeconds later the won drop is free for everyone.
            Frames(22, 0.5f);
            // The twenty-two 0.5 steps just run add up to 11 seconds, past reserveSeconds 10, so
            // the won drop is unlocked and another player may take it.
            Assert.Equal("free", Phase(won));
            Assert.False(API.IsDropLocked(won));
            Assert.True(API.CanPlayerPickUp(won, 4242L));
        }

        [Fact]
        public void WishlistPreselectsNeedAndAutoNeedVotesAtOnce()
        {
            // An entry for SwordIron with empty criteria: the next prompt is flagged wishlisted,
            // and the window pre-selects Need by colouring its button.
            Assert.True(API.AddWishlistEntry("SwordIron", ""));
            string rollId = Start(60f, out _);
            Frames(1);
            Assert.Equal(true, Events("prompt", "client", rollId).Single()["wishlisted"]);
            Assert.Equal(new Color(1f, 0.85f, 0.4f), VoteButton("Need").GetComponent<Image>().color);
            Assert.NotEqual(new Color(1f, 0.85f, 0.4f), VoteButton("Greed").GetComponent<Image>().color);
            // Pre-selection alone casts no vote; the Pass vote then ends this roll before the
            // auto-need part starts.
            Assert.Empty(Events("vote", "client", rollId));
            Assert.True(API.SubmitRollVote(rollId, API.RollPass));

            // The API entry is replaced by one added through Wishlists.Add with true as its last
            // argument. With AutoVoteNeedForWishlisted on, the roll is already won with Need right
            // after Start, without a frame.
            API.RemoveWishlistEntries("SwordIron");
            Assert.Equal(WishResult.Added, Wishlists.Add("SwordIron", new List<WishlistCriterion>(), true));
            LootConfig.AutoVoteNeedForWishlisted.Value = true;
            rollId = Start(60f, out _);
            IDictionary<string, object> result = Result(rollId);
            Assert.Equal("won", Str(result, "outcome"));
            Assert.Equal("need", Choice(result));
        }

        [Fact]
        public void DeadlineEndsAnUnvotedRollAndADestroyedDropCancelsIt()
        {
            // Nobody votes on this roll. Nine 0.5 steps are 4.5 seconds, short of rollSeconds 5,
            // so there is no result yet; two more steps reach 5.5 seconds and the deadline ends
            // the roll.
            string rollId = Start(60f, out ItemDrop drop);
            Frames(9, 0.5f);
            Assert.Empty(Events("result", "client", rollId));
            Frames(2, 0.5f);
            IDictionary<string, object> result = Result(rollId);
            Assert.Equal("allPassed", Str(result, "outcome"));
            // A member who never voted is recorded as "pass", so an unvoted roll ends "allPassed"
            // and its drop is free.
            Assert.Equal("pass", Choice(result));
            Assert.Equal("free", Phase(drop));

            rollId = Start(60f, out drop);
            Frames(1);
            // Destroying a rolling drop through ZNetScene cancels its roll, writes a chat line and
            // leaves no roll open on the client.
            ZNetScene.instance.Destroy(drop.gameObject);
            Frames(1);
            Assert.Equal("cancelled", Str(Result(rollId), "outcome"));
            Assert.Contains(Chat, l => l.Contains("The roll for Iron sword was cancelled."));
            Assert.Empty(RollClient.Open);
        }
    }
}
