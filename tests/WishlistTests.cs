/*
 * The wishlist is exercised in single player, both as the player runs it and as another mod runs
 * it through the API. The UI is driven by finding GameObjects by name under the front GUI,
 * invoking their buttons or setting their controls, and then running one frame. Results are read
 * from the stored list, messages, tooltips, hover texts and panel texts. Providers registered by
 * the tests decide whether an item matches a criterion's JSON, describe the criterion and suggest
 * one from an item. Dispose unregisters every provider id the tests use, restores the three saved
 * settings, clears Ann's list, drops chat focus and closes the panels, so nothing carries into the
 * next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>
    /// The wishlist as the player runs it (clicks, keys, console, pause menu, the editor's controls) and as another mod
    /// runs it through the API, in single player.
    /// </summary>
    public class WishlistTests : WorldTest
    {
        /// <summary>
        /// Provider ids registered by the tests; each also serves as a key in the criteria JSON
        /// passed to AddWishlistEntry.
        /// </summary>
        private const string Quality = "wishtests.quality", All = "wishtests.all", Other = "wishtests.other";
        /// <summary>
        /// The player id under which a second player's shared list is applied, named "Ann" in the
        /// roster.
        /// </summary>
        private const long Ann = 4242;
        /// <summary>
        /// A schema with one field of each type the editor builds: enum options as key and label
        /// pairs, a multi-choice, a pick from plain strings, a bool and free text.
        /// </summary>
        private const string AllSchema = "{\"title\":\"All fields\",\"fields\":[" +
            "{\"key\":\"tier\",\"label\":\"Tier\",\"type\":\"enum\",\"options\":[[\"1\",\"Low\"],[\"2\",\"High\"]]}," +
            "{\"key\":\"tags\",\"label\":\"Tags\",\"type\":\"multi\",\"options\":[[\"f\",\"Fire\"],[\"i\",\"Ice\"]]}," +
            "{\"key\":\"source\",\"label\":\"Source\",\"type\":\"pick\",\"options\":[\"Troll\",\"Boar\"]}," +
            "{\"key\":\"magic\",\"label\":\"Magic\",\"type\":\"bool\"},{\"key\":\"note\",\"label\":\"Note\",\"type\":\"text\"}]}";
        private readonly KeyboardShortcut editorKey;
        private readonly bool tooltip, wantedBy;

        public WishlistTests()
        {
            editorKey = LootConfig.WishlistEditorKey.Value;
            tooltip = LootConfig.DisplayWishlistTooltip.Value;
            wantedBy = LootConfig.DisplayWantedBy.Value;
        }

        public override void Dispose()
        {
            // "wishtests.bad" is included because the API test registers it.
            foreach (string id in new[] { Quality, All, Other, "wishtests.bad" }) API.UnregisterWishlistProvider(id);
            LootConfig.WishlistEditorKey.Value = editorKey;
            LootConfig.DisplayWishlistTooltip.Value = tooltip;
            LootConfig.DisplayWantedBy.Value = wantedBy;
            // A count of 0 with no data clears Ann's list from the roster.
            WishlistRoster.Apply(Ann, "Ann", 0, null);
            Chat.instance.m_hasFocus = false;
            WishlistPanel.Close();
            ConfigUILauncher.Close();
            base.Dispose();
        }

        /// <summary>A provider as another mod writes one: wants at least the quality {"min": n}, suggests the item's own.</summary>
        private static void RegisterQuality() => Assert.True(API.RegisterWishlistProvider(Quality, null,
            (item, json) => item.m_quality >= Convert.ToInt64(Json.ParseObject(json)["min"]),
            json => "quality " + Json.ParseObject(json)["min"] + "+", item => "{\"min\":" + item.m_quality + "}"));

        private static List<WishlistEntry> Entries
        {
            // TryGet must succeed. The list returned is the stored one, so a test can fill the
            // wishlist by adding to it directly.
            get { Assert.True(WishlistStore.TryGet(out WishlistData data)); return data.Entries; }
        }

        /// <summary>Another player's shared list, as the server link delivers it.</summary>
        private static void OtherPlayersList(string prefab)
        {
            WishlistData data = new WishlistData();
            data.Entries.Add(new WishlistEntry { Id = 1, Prefab = prefab });
            // Serialised with ToBytes and applied under Ann's id and name, as the server link
            // would deliver it.
            WishlistRoster.Apply(Ann, "Ann", 1, data.ToBytes());
        }

        /// <summary>
        /// Searches the given root, or else the whole front GUI, for the first GameObject with that
        /// name; null when none is shown.
        /// </summary>
        private static GameObject Find(string name, GameObject root = null) => (root ?? GUIManager.CustomGUIFront)
            .GetComponentsInChildren<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        private static GameObject Editor => Find("IFF_Panel Wishlist");
        private static GameObject Picker => Find("IFF_Picker");

        private static void Press(string name, GameObject root = null)
        {
            // Searches the wishlist editor unless another root is given; the frame after the click
            // lets the panel rebuild before the test reads it.
            GameObject button = Find(name, root ?? Editor);
            Assert.True(button != null, name + " is not shown");
            button.GetComponent<Button>().onClick.Invoke();
            Frames(1);
        }

        private static T Control<T>(string name) => Find(name, Editor).GetComponent<T>();

        private static List<string> Texts(GameObject root) =>
            root.GetComponentsInChildren<Text>().Select(t => t.text).ToList();

        private static Image Heart(ItemDrop.ItemData item)
        {
            // The heart is the IFF_WishIcon child of the grid element at the item's grid position;
            // a missing or disabled icon counts as no heart.
            Image heart = PlayerGrid.GetElement(item.m_gridPos.x, item.m_gridPos.y).transform.Find("IFF_WishIcon")?.GetComponent<Image>();
            return heart != null && heart.enabled ? heart : null;
        }

        // ---- job 17 -------------------------------------------------------------------------------

        [Fact]
        public void AltShiftClickWishesWithSuggestionsRemovesAndIsTakenBeforeFavouriting()
        {
            // RegisterQuality's provider matches items whose quality is at least the criterion's
            // min, describes it as "quality n+" and suggests the item's own quality, so this
            // quality-2 knife yields {"min":2} and "quality 2+".
            RegisterQuality();
            ItemDrop.ItemData knife = Item("KnifeFlint");
            knife.m_quality = 2;

            // Alt+Shift left click wishes the item with the provider's suggestion as its only
            // criterion. The item is not favourited and no drag starts, so the click is handled
            // before favouriting.
            Click(knife, PointerEventData.InputButton.Left, KeyCode.LeftAlt, KeyCode.LeftShift);
            Assert.Equal("TopLeft: Flint knife (2) added to your wishlist.", LastMessage);
            WishlistEntry entry = Entries.Single();
            Assert.Equal("KnifeFlint", entry.Prefab);
            Assert.Equal(Quality, entry.Criteria.Single().Provider);
            Assert.Equal("{\"min\":2}", entry.Criteria[0].Json);
            Assert.Equal("quality 2+", entry.Criteria[0].Desc);
            Assert.False(API.IsItemFavorited(knife));
            Assert.Null(InventoryGui.instance.m_dragGo);
            Assert.True(API.IsItemWishlisted(knife));

            // The second favouriting key does the same; the click on the wished item removes it.
            Click(knife, PointerEventData.InputButton.Left, KeyCode.RightAlt, KeyCode.LeftShift);
            // The RightAlt click that follows removes the same wish, again without favouriting.
            Assert.Equal("TopLeft: Flint knife (2) removed from your wishlist.", LastMessage);
            Assert.Empty(Entries);
            Assert.False(API.IsItemFavorited(knife));

            // A full list says so.
            for (int i = 0; i < WishlistData.MaxEntries; i++) Entries.Add(new WishlistEntry { Id = 100 + i, Prefab = "Wood" });
            // The list was just filled to MaxEntries by adding straight to the stored entries, so
            // a further wish only shows a centre message.
            Click(knife, PointerEventData.InputButton.Left, KeyCode.LeftAlt, KeyCode.LeftShift);
            Assert.Equal("Center: Your wishlist is full.", LastMessage);
        }

        [Fact]
        public void HeartsTooltipsAndHoverTextShowMyWishesAndOthers()
        {
            // The knife is on the local wishlist, the wood on Ann's shared list, and the stone on
            // neither.
            ItemDrop.ItemData knife = Item("KnifeFlint"), wood = Item("Wood"), stone = Item("Stone");
            Assert.True(API.AddWishlistEntry("KnifeFlint", null));
            OtherPlayersList("Wood");
            ShowInventory();
            Frames(1);

            // Own wishes and others' wishes get hearts in their two configured colours; the stone
            // gets none.
            Assert.Equal(LootConfig.WishlistColor.Value, Heart(knife).color);
            Assert.Equal(LootConfig.WantedByOthersColor.Value, Heart(wood).color);
            Assert.Null(Heart(stone));
            Assert.Contains("On your wishlist", ItemDrop.ItemData.GetTooltip(knife, 1, false, 0f, -1, false));
            // With its last argument true, the tooltip leaves the wishlist line out.
            Assert.DoesNotContain("On your wishlist", ItemDrop.ItemData.GetTooltip(knife, 1, false, 0f, -1, true));
            Assert.Contains("Wanted by Ann", ItemDrop.ItemData.GetTooltip(wood, 1, false, 0f, -1, false));
            Assert.DoesNotContain("Wanted by", ItemDrop.ItemData.GetTooltip(stone, 1, false, 0f, -1, false));
            // Items lying on the ground show the same lines in their hover text.
            Assert.Contains("On your wishlist", GameHost.SpawnItem("KnifeFlint", 1, 10f).GetHoverText());
            Assert.Contains("Wanted by Ann", GameHost.SpawnItem("Wood", 1, 20f).GetHoverText());

            // The settings turn the lines and the others' hearts off; a removed wish loses its heart.
            LootConfig.DisplayWishlistTooltip.Value = false;
            // Both display settings take effect on the next tooltip without a frame. After a
            // frame, the knife removed through the API has lost its heart, and with
            // DisplayWantedBy off the wood has lost its heart too.
            LootConfig.DisplayWantedBy.Value = false;
            Assert.DoesNotContain("On your wishlist", ItemDrop.ItemData.GetTooltip(knife, 1, false, 0f, -1, false));
            Assert.DoesNotContain("Wanted by", ItemDrop.ItemData.GetTooltip(wood, 1, false, 0f, -1, false));
            Assert.Equal(1, API.RemoveWishlistEntries("KnifeFlint"));
            Frames(1);
            Assert.Null(Heart(knife));
            Assert.Null(Heart(wood));
        }

        [Fact]
        public void ADropNearbyAndAnOpenedChestWithAWishAreAnnouncedOnce()
        {
            // Messages shown before this point are ignored by the checks below.
            int before = MessageHud.s_messages.Count;
            Assert.True(API.AddWishlistEntry("KnifeFlint", null));
            GameHost.SpawnItem("KnifeFlint", 1, 10f);
            // Only the knife at 10 is announced: the second knife lies 20 beyond
            // WishlistNotifyRange, and the stone is not on the list.
            GameHost.SpawnItem("KnifeFlint", 1, LootConfig.WishlistNotifyRange.Value + 20f);
            GameHost.SpawnItem("Stone", 1, 10f);
            Frames(40);
            Assert.Equal("TopLeft: Flint knife from your wishlist dropped nearby.",
                MessageHud.s_messages.Skip(before).Single(m => m.Contains("dropped nearby")));

            // Opening a chest announces the wished item it holds; hiding the inventory and showing
            // the same chest again does not announce it a second time.
            Container chest = GameHost.OpenChest();
            Frames(1);
            Assert.Equal("TopLeft: This container holds Flint knife from your wishlist.", LastMessage);
            InventoryGui.instance.Hide();
            InventoryGui.instance.Show(chest, 1);
            Frames(1);
            Assert.Single(MessageHud.s_messages.Skip(before), m => m.Contains("This container holds"));
        }

        // ---- job 18 -------------------------------------------------------------------------------

        [Fact]
        public void EditorOpensFromConsoleKeyPauseMenuAndApi()
        {
            // The console command opens the editor and confirms it in the console buffer.
            Console.instance.InputText("iff-wishlist");
            Frames(1);
            Assert.NotNull(Editor);
            Assert.Contains("Opened the wishlist editor.", Console.instance.m_chatBuffer);
            Press("Button Close");
            Assert.Null(Editor);

            // With F9 as the editor key, the key does nothing while chat has focus and otherwise
            // toggles the editor open and closed.
            LootConfig.WishlistEditorKey.Value = new KeyboardShortcut(KeyCode.F9);
            Chat.instance.m_hasFocus = true;
            ZInput.Press(KeyCode.F9);
            Frames(1);
            Assert.Null(Editor);
            Chat.instance.m_hasFocus = false;
            ZInput.Press(KeyCode.F9);
            Frames(1);
            Assert.NotNull(Editor);
            ZInput.Press(KeyCode.F9);
            Frames(1);
            Assert.Null(Editor);

            // In the pause menu the mod config button opens its panel, and that panel's Wishlist
            // button swaps it for the editor.
            Menu.instance.Show();
            Frames(1);
            Press("IFF_ModConfig", Menu.instance.m_menuDialog);
            Press("Button Wishlist", Find("IFF_Panel Mod Config"));
            Assert.NotNull(Editor);
            Assert.Null(Find("IFF_Panel Mod Config"));
            WishlistPanel.Close();

            API.OpenWishlistEditor();
            Frames(1);
            Assert.NotNull(Editor);
        }

        [Fact]
        public void EditorEditsSavesCancelsRemovesAddsAndListsOthers()
        {
            // All supplies AllSchema for any prefab and matches every item; Other has no schema
            // but describes its criterion as "other". Neither provider suggests criteria.
            Assert.True(API.RegisterWishlistProvider(All, prefab => AllSchema, (item, json) => true, null, null));
            Assert.True(API.RegisterWishlistProvider(Other, null, (item, json) => true, json => "other", null));
            // The criteria JSON maps each provider id to that provider's own JSON.
            Assert.True(API.AddWishlistEntry("SwordIron", "{\"" + Other + "\":{\"x\":1}}"));
            API.OpenWishlistEditor();
            Frames(1);
            // The row shows the item name with the criterion's description and the item's icon,
            // and the footer shows the count out of 500 with the sharing note.
            Assert.Contains("Iron sword (other)", Texts(Editor));
            Assert.Equal("SwordIron", Find("Icon", Editor).GetComponent<Image>().sprite.name);
            Assert.Contains("1 / 500 · shared with everyone on this server", Texts(Editor));

            // The Auto Need toggle of the row changes the entry.
            Control<Toggle>("Toggle").isOn = true;
            // Setting the row's toggle and running one frame turns on AutoNeed in the stored
            // entry.
            Frames(1);
            Assert.True(Entries.Single().AutoNeed);

            // Edit: one section per provider with a schema, each field type set as the player does.
            Press("Button Edit");
            // Only All has a schema, so only its section is shown.
            Assert.Contains("All fields", Texts(Editor));
            Assert.DoesNotContain(Other, Texts(Editor));
            Press("Cycle Tier");
            Press("Button Add Tags");
            Press("Button Ice", Picker);
            // The picked tag is shown by its label, Ice.
            Assert.Equal("Ice", Control<InputField>("Input Tags 1").text);
            Press("Pick Source");
            Press("Button Boar", Picker);
            Control<Toggle>("Toggle Magic").isOn = true;
            Control<InputField>("Input Note").text = "sharp ";
            // Saving stores All's criterion as JSON with "v":1 first and the fields after it in
            // alphabetical key order. The note is trimmed, tags keep their option keys, and the
            // bool becomes the string "true". Other's criterion follows unchanged.
            Press("Button Save");
            WishlistEntry sword = Entries.Single();
            Assert.True(sword.AutoNeed);
            Assert.Equal(new[] { All, Other }, sword.Criteria.Select(c => c.Provider));
            Assert.Equal("{\"v\":1,\"magic\":\"true\",\"note\":\"sharp\",\"source\":\"Boar\",\"tags\":[\"i\"],\"tier\":\"1\"}",
                sword.Criteria[0].Json);
            Assert.Equal("{\"x\":1}", sword.Criteria[1].Json);

            // Editing again shows the saved values; Cancel keeps the entry as it was.
            Press("Button Edit");
            // Reopening the editor loads the saved values into the controls.
            Assert.Equal("sharp", Control<InputField>("Input Note").text);
            Assert.True(Control<Toggle>("Toggle Magic").isOn);
            Assert.Equal("Boar", Find("Pick Source", Editor).GetComponentInChildren<Text>().text);
            // A condition longer than a saved list holds is refused; the entry stays as it was.
            Control<InputField>("Input Note").text = new string('a', 1100);
            // The 1100-character note makes the save fail with a red error in the panel and leaves
            // the stored criterion as it was.
            Press("Button Save");
            Assert.Contains("<color=#F87171>InvalidItem</color>", Texts(Editor));
            Assert.Equal(sword.Criteria[0].Json, Entries.Single().Criteria[0].Json);
            Control<InputField>("Input Note").text = "blunt";
            // Further changes followed by Cancel also leave the entry unchanged.
            Press("Button Remove Tags 1");
            Press("Button Cancel");
            Assert.Equal(sword.Criteria[0].Json, Entries.Single().Criteria[0].Json);

            // The row's x button removes the entry, and the count drops to 0.
            Press("Button x");
            Assert.Empty(Entries);
            Assert.StartsWith("0 / 500", Texts(Editor).Single(t => t.Contains(" / 500")));

            // Add item: the picker lists the game's items, the search filters, the pick opens the editor.
            Press("Button Add item...");
            // The picker holds one button per ObjectDB item besides its close button.
            Assert.Equal(ObjectDB.instance.m_items.Count, Picker.GetComponentsInChildren<Button>().Count(b => b.name != "Button Close"));
            Find("Input Search", Picker).GetComponent<InputField>().text = "knife";
            Frames(1);
            // Typing "knife" leaves only the flint knife, labelled with its display name and
            // prefab.
            Assert.Equal(new[] { "Button Flint knife [KnifeFlint]" },
                Picker.GetComponentsInChildren<Button>().Select(b => b.name).Where(n => n != "Button Close"));
            Press("Button Flint knife [KnifeFlint]", Picker);
            Assert.Null(Picker);
            // Saving the picked item adds an entry with no criteria, since neither provider
            // suggests any.
            Press("Button Save");
            Assert.Equal("KnifeFlint", Entries.Single().Prefab);
            Assert.Empty(Entries.Single().Criteria);

            // The Other players tab lists the shared lists.
            Press("Button Other players");
            // Before Ann's list arrives the tab says no one shares. Pressing the tab again after
            // the list arrives shows her name, her entry count and the wished item.
            Assert.Contains("No other player on this server shares a wishlist.", Texts(Editor));
            OtherPlayersList("Wood");
            Press("Button Other players");
            Assert.Contains("Ann (1)", Texts(Editor));
            Assert.Contains("Wood", Texts(Editor));
        }

        // ---- storage ------------------------------------------------------------------------------

        [Fact]
        public void WishlistSurvivesARestartAndAnUnreadableOneIsReadOnlyWithABackup()
        {
            // The wishlist is read back after a full quit and restart of the world.
            Assert.True(API.AddWishlistEntry("Wood", null));
            GameHost.Quit();
            StartWorld();
            Assert.Equal("Wood", Entries.Single().Prefab);
            Assert.True(API.IsItemWishlisted(Item("Wood")));

            // Unreadable saved data leaves the list empty after a restart; the raw text is copied
            // under BackupKey and a log line is written.
            Me.m_customData[WishlistStore.DataKey] = "garbage";
            GameHost.Quit();
            StartWorld();
            Assert.Empty(Entries);
            Assert.Equal("garbage", Me.m_customData[WishlistStore.BackupKey]);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("saved wishlist is unreadable"));
            // While the saved data is unreadable the list is read-only: a click gives a centre
            // message, API adds and removes do nothing, the stored text is kept, and the editor
            // names the backup.
            Click(Item("KnifeFlint"), PointerEventData.InputButton.Left, KeyCode.LeftAlt, KeyCode.LeftShift);
            Assert.Equal("Center: Your wishlist cannot be changed: it was saved by another version of the mod.", LastMessage);
            Assert.False(API.AddWishlistEntry("Stone", null));
            Assert.Equal(0, API.RemoveWishlistEntries("Wood"));
            Assert.Equal("garbage", Me.m_customData[WishlistStore.DataKey]);
            API.OpenWishlistEditor();
            Frames(1);
            Assert.Contains(Texts(Editor), t => t.Contains("IFF.wishlist.bak"));
        }

        // ---- job 19 -------------------------------------------------------------------------------

        [Fact]
        public void ApiAddsChecksRemovesAndProvidersDecideDescribeAndAreSwitchedOff()
        {
            int changes = 0;
            // Counts wishlist change notifications for the whole test.
            Action listener = () => changes++;
            API.AddWishlistChangedListener(listener);
            try
            {
                RegisterQuality();
                ItemDrop.ItemData knife = Item("KnifeFlint");
                // Malformed JSON and a criteria object with five keys are both refused, and
                // nothing is stored or notified.
                Assert.False(API.AddWishlistEntry("KnifeFlint", "{nope"));
                Assert.False(API.AddWishlistEntry("KnifeFlint",
                    "{\"a\":\"1\",\"b\":\"1\",\"c\":\"1\",\"d\":\"1\",\"" + Quality + "\":{\"min\":1}}"));
                Assert.Equal("[]", API.GetWishlistJson());
                Assert.Equal(0, changes);

                Assert.True(API.AddWishlistEntry("KnifeFlint", "{\"" + Quality + "\":{\"min\":2}}"));
                // Adding the same entry twice succeeds both times but notifies listeners only
                // once.
                Assert.True(API.AddWishlistEntry("KnifeFlint", "{\"" + Quality + "\":{\"min\":2}}"));
                Assert.Equal(1, changes);
                Assert.Contains("\"prefab\":\"KnifeFlint\"", API.GetWishlistJson());
                // Both the JSON and Describe carry the provider's description.
                Assert.Contains("\"desc\":\"quality 2+\"", API.GetWishlistJson());
                Assert.Equal("Flint knife (quality 2+)", Wishlists.Describe(Entries.Single()));
                // At its starting quality the knife does not meet min 2; raised to 3 it does.
                Assert.False(API.IsItemWishlisted(knife));
                knife.m_quality = 3;
                Assert.True(API.IsItemWishlisted(knife));

                // AddFromItem takes the providers' suggestions; an unregistered provider's condition matches nothing.
                Assert.True(API.AddWishlistEntryFromItem(Item("SwordIron")));
                // AddWishlistEntryFromItem used the provider's suggestion, giving {"min":1} for
                // the sword. Unregistering then makes the quality criterion match nothing, and
                // registering with no functions at all is refused. Registering again makes the
                // knife match once more.
                Assert.Equal("{\"min\":1}", Entries.Last().Criteria.Single().Json);
                Assert.True(API.UnregisterWishlistProvider(Quality));
                Assert.False(API.IsItemWishlisted(knife));
                Assert.False(API.RegisterWishlistProvider(Quality, null, null, null, null));
                RegisterQuality();
                Assert.True(API.IsItemWishlisted(knife));

                Assert.Equal(1, API.RemoveWishlistEntries("KnifeFlint"));
                Assert.False(API.IsItemWishlisted(knife));
                // Three notifications in all: the first add, the add from the sword and the
                // removal.
                Assert.Equal(3, changes);
                Assert.Same(SpriteFactory.Heart, API.GetWishlistIcon());
                Assert.Equal(LootConfig.WishlistColor.Value, API.GetWishlistColor());

                // A provider that throws five times is switched off and logged.
                int calls = 0;
                // A matcher that always throws is consulted for seven checks with changing
                // quality. It is called only five times, its throw is logged once, and a second
                // log line says it was switched off; every check reads not wishlisted.
                Assert.True(API.RegisterWishlistProvider("wishtests.bad", null,
                    (item, json) => { calls++; throw new InvalidOperationException("boom"); }, null, null));
                Assert.True(API.AddWishlistEntry("Stone", "{\"wishtests.bad\":{}}"));
                ItemDrop.ItemData stone = Item("Stone");
                for (int i = 0; i < 7; i++)
                {
                    stone.m_quality = i + 1;
                    Assert.False(API.IsItemWishlisted(stone));
                }
                Assert.Equal(5, calls);
                Assert.Single(ManualLogSource.Lines, l => l.Contains("'wishtests.bad' threw in matches"));
                Assert.Contains(ManualLogSource.Lines, l => l.Contains("'wishtests.bad' failed 5 times and is switched off"));
            }
            finally
            {
                // Removed in finally so that a failed assertion cannot leave the listener
                // registered.
                API.RemoveWishlistChangedListener(listener);
            }
        }
    }
}
