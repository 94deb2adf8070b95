using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>
    /// Loot rolls with two players (jobs 24 to 26): this process is a listen host with its own player, the example's
    /// client process C connects; another mod starts the rolls through the API on the host, C votes in chat.
    /// </summary>
    public class RollMultiplayerTests : WorldTest
    {
        private const string Options = "{\"rollSeconds\": 30, \"reserveSeconds\": 120, \"label\": \"L\"}";
        private readonly List<IDictionary<string, object>> events = new List<IDictionary<string, object>>();
        private readonly Action<string> listener;
        private readonly bool rolls, autoLoot;
        private GameProcess c;
        private long me, them;

        public RollMultiplayerTests()
        {
            rolls = LootConfig.EnableLootRolls.Value;
            autoLoot = LootConfig.AutoLootWonItems.Value;
            listener = json => { lock (events) events.Add(Json.ParseObject(json)); };
            API.AddRollListener(listener);
            LootConfig.EnableLootRolls.Value = true;
        }

        public override void Dispose()
        {
            c?.Dispose();
            API.RemoveRollListener(listener);
            LootConfig.EnableLootRolls.Value = rolls;
            LootConfig.AutoLootWonItems.Value = autoLoot;
            base.Dispose();
        }

        /// <summary>Restarts this world as a listen host, connects C and waits until both players stand near the origin.</summary>
        private void Join()
        {
            int port = GameProcess.FreePort();
            GameHost.Quit();
            GameHost.Start(DataDir, Character, ZNet.Mode.ListenHost, port);
            c = new GameProcess("--connect " + port + " --name C");
            Await(() => c.WaitFor("loot rolls on", 0));
            // Both players are members only once the server has their Hello (the host's own included) and their characters.
            Pump(() => API.GetConnectedPlayersJson().Split("\"iff\":true").Length == 3
                && Json.ParseIdList(API.GetPlayerIdsNearJson(Vector3.zero, 50f)).Count == 2, "both players known and near");
            me = Me.GetPlayerID();
            them = Json.ParseIdList(API.GetPlayerIdsNearJson(Vector3.zero, 50f)).Single(id => id != me);
        }

        /// <summary>Runs host frames while C's wait runs on another thread; its failure fails the test.</summary>
        private static string Await(Func<string> wait)
        {
            Task<string> task = Task.Run(wait);
            while (!task.IsCompleted) Step();
            return task.GetAwaiter().GetResult();
        }

        private static void Pump(Func<bool> ok, string what, double seconds = 15)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!ok())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                Step();
            }
        }

        private static void Step()
        {
            Frame.Run(0.03f);
            Thread.Sleep(30);
        }

        /// <summary>Drops an iron sword at (0, 0, z) and starts its roll for both players, as another mod does.</summary>
        private string Start(float z, out ItemDrop drop)
        {
            ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData;
            string rollId = "", error = "", ids = "[\"" + me + "\",\"" + them + "\"]";
            Assert.True(API.StartRollForItem(sword, new Vector3(0f, 0f, z), ids, Options, ref rollId, ref error), error);
            drop = ItemDrop.s_instances.Last();
            return rollId;
        }

        private static string Str(IDictionary<string, object> e, string key) => Convert.ToString(e[key], CultureInfo.InvariantCulture);

        private List<IDictionary<string, object>> Events(string name, string rollId)
        {
            lock (events) return events.Where(e => Str(e, "event") == name && Str(e, "side") == "client" && Str(e, "rollId") == rollId).ToList();
        }

        private IDictionary<string, object> Result(string rollId)
        {
            Pump(() => Events("result", rollId).Count == 1, "the result of " + rollId);
            return Events("result", rollId).Single();
        }

        private static string ChoiceOf(IDictionary<string, object> result, long pid) =>
            Str(((IList<object>)result["rolls"]).Cast<IDictionary<string, object>>().Single(r => Str(r, "player") == pid.ToString()), "choice");

        private static List<string> Chat => global::Chat.instance.m_chatBuffer;

        [Fact]
        public void ClientsNeedBeatsTheHostsPassTheHostIsKeptOffAndTheWinnerLootsIt()
        {
            Join();
            int from = c.Count;
            string far = Start(60f, out ItemDrop reserved);

            // Both members get the prompt; C's Need shows as 1/2 on both ends.
            Assert.Contains(RollClient.Open, r => r.RollId == far);
            Await(() => c.WaitFor("[Message] TopLeft: Loot roll: Iron sword", from));
            c.Send("/need");
            Await(() => c.WaitFor("Voted need on Iron sword.", from));
            Pump(() => Events("vote", far).Count == 1, "C's vote");
            Assert.Equal(new[] { them.ToString(), "1", "2" }, new[] { "player", "voted", "of" }.Select(k => Str(Events("vote", far)[0], k)));
            Assert.Contains("\"1/2\"", Await(() => c.Until("!screen", o => o.Contains("\"1/2\""))));

            Assert.True(API.SubmitRollVote(far, API.RollPass));
            IDictionary<string, object> result = Result(far);
            Assert.Equal(them.ToString(), Str(result, "winner"));
            Assert.Equal("need", ChoiceOf(result, them));
            Assert.Equal("pass", ChoiceOf(result, me));
            Assert.Contains(Chat, l => l.Contains("C won Iron sword (Need ") && l.EndsWith(", " + Character + " Pass]"));
            Assert.Equal("reserved", Str(Events("lock", far).Last(), "phase"));
            Assert.Contains("C won Iron sword (Need ", Await(() => c.WaitFor("[Message] Center: You won Iron sword!", from)));

            // Reserved for C: the host's pickup leaves it on the ground with a message and a hover line naming C and the time.
            reserved.Pickup(Me);
            Frames(1);
            Assert.True(reserved);
            Assert.Matches(@"^Center: This item is reserved for C for [01]:\d\d\.$", LastMessage);
            Assert.Matches(@"Reserved for C \([01]:\d\d\)", reserved.GetHoverText());
            Assert.False(API.CanPlayerPickUp(reserved, me));
            Assert.True(API.CanPlayerPickUp(reserved, them));

            // The host takes it anyway (destroys it): the members are told who took what was reserved for whom.
            ZNetScene.instance.Destroy(reserved.gameObject);
            Await(() => c.WaitFor(Character + " took Iron sword, which was reserved for C.", from));
            Assert.Contains(Chat, l => l.EndsWith(Character + " took Iron sword, which was reserved for C."));

            // A drop won by C at its feet (and the host's): C picks it up, the host's auto-pickup never does.
            int second = c.Count;
            string near = Start(1f, out ItemDrop won);
            Await(() => c.WaitFor("[Message] TopLeft: Loot roll: Iron sword", second));
            c.Send("/need");
            Pump(() => Events("vote", near).Count == 1, "C's second vote");
            Assert.True(API.SubmitRollVote(near, API.RollPass));
            Assert.Equal(them.ToString(), Str(Result(near), "winner"));
            Pump(() => !won, "C picking up its drop");
            Assert.Equal(1, Bag.GetAllItems().Count(i => i.m_dropPrefab.name == "SwordIron"));
            Assert.Single(Chat, l => l.Contains(" took Iron sword"));
            c.Quit();
        }

        [Fact]
        public void TheHostsReservedDropRefusesTheClientAndAMemberWhoLeavesPasses()
        {
            LootConfig.AutoLootWonItems.Value = false;
            Join();
            Me.transform.position = new Vector3(0f, 0f, -30f);
            int from = c.Count;
            string rollId = Start(1.5f, out ItemDrop drop);
            Assert.True(API.SubmitRollVote(rollId, API.RollNeed));
            Await(() => c.WaitFor("[Message] TopLeft: Loot roll: Iron sword", from));
            c.Send("/pass");
            IDictionary<string, object> result = Result(rollId);
            Assert.Equal(me.ToString(), Str(result, "winner"));
            Assert.Equal("pass", ChoiceOf(result, them));

            // The lock reaches C: its hover names the host; C's auto-pickup (the drop lies in its reach) leaves it be.
            Assert.Contains("Reserved for " + Character + " (", Await(() => c.Until("!look", o => o.Contains("Reserved for " + Character))));
            long host = ZNet.instance.GetUID(), cUid = ZNet.instance.GetPeers().Single().m_uid;
            Assert.Equal(host, drop.m_nview.GetZDO().GetOwner());

            // C's ownership request reaching the owner is refused: the drop stays the host's.
            typeof(ItemDrop).GetMethod("RPC_RequestOwn", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(drop, new object[] { cUid });
            Assert.Equal(host, drop.m_nview.GetZDO().GetOwner());
            Assert.True(drop);

            // A member who leaves during a roll has passed: the host's Greed wins.
            string left = Start(60f, out _);
            c.Quit();
            Pump(() => Events("vote", left).Count == 1, "C's pass on leaving");
            Assert.Equal(them.ToString(), Str(Events("vote", left)[0], "player"));
            Assert.True(API.SubmitRollVote(left, API.RollGreed));
            result = Result(left);
            Assert.Equal("won", Str(result, "outcome"));
            Assert.Equal(me.ToString(), Str(result, "winner"));
            Assert.Equal("pass", ChoiceOf(result, them));
            Assert.Equal("greed", ChoiceOf(result, me));
        }
    }
}
