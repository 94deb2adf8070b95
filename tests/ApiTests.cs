using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>The API as another mod calls it (jobs 14 to 16), in the stand-in game.</summary>
    public class ApiTests : WorldTest
    {
        /// <summary>
        /// Builds a 16 by 16 sprite with a centre pivot on a texture named after the argument; the
        /// tests compare icons by reference with Assert.Same, so each call must give a distinct
        /// sprite.
        /// </summary>
        private static Sprite NewIcon(string name) =>
            Sprite.Create(new Texture2D(16, 16) { name = name }, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));

        /// <summary>
        /// True if any captured log line contains the text, with the list locked for the whole
        /// scan; used to prove that a throwing callback was caught and logged rather than breaking
        /// the API call.
        /// </summary>
        private static bool Logged(string text) { lock (ManualLogSource.Lines) return ManualLogSource.Lines.Any(l => l.Contains(text)); }

        [Fact]
        public void DiscoveryReadinessIconsAndColours()
        {
            // Endpoints are looked up by name, so a caller can probe for a method before depending
            // on it; only endpoint names answer true.
            Assert.Equal(3, API.GetApiVersion());
            Assert.True(API.HasEndpoint("SetItemFavorited"));
            Assert.False(API.HasEndpoint("RollNeed")); // a constant, not an endpoint
            Assert.False(API.HasEndpoint("Succeeded")); // private helper

            Assert.NotNull(API.GetFavoriteIcon());
            Assert.NotNull(API.GetTrashIcon());
            // The colour setting is shared by every test, so it is saved here and put back in
            // finally even when an assertion fails.
            Color before = ValConfig.BorderColorFavoritedItem.Value;
            try
            {
                ValConfig.BorderColorFavoritedItem.Value = new Color(0.1f, 0.2f, 0.3f);
                // The getter reflects the setting as it is now, so a change made while the game
                // runs shows at once.
                Assert.Equal(new Color(0.1f, 0.2f, 0.3f), API.GetFavoriteColor());
                Assert.Equal(ValConfig.BorderColorFavoritedSlot.Value, API.GetFavoritedSlotColor());
                Assert.Equal(ValConfig.BorderColorTrashFlaggedItem.Value, API.GetTrashColor());
            }
            finally { ValConfig.BorderColorFavoritedItem.Value = before; }

            Assert.True(API.IsReady());
            // After quitting and one frame the API reports not ready: slot queries give an empty
            // list and a slot change gives false.
            GameHost.Quit();
            Frames(1);
            Assert.False(API.IsReady());
            Assert.Empty(API.GetFavoritedSlots());
            Assert.False(API.SetSlotFavorited(0, 0, true)); // no character: refused, not thrown
        }

        [Fact]
        public void SetReadAndChangeListeners()
        {
            ItemDrop.ItemData wood = Item("Wood"), stone = Item("Stone"), resin = Item("Resin"), sword = Item("SwordIron");
            // The thrower is added before the counter; the counter still counting proves a failing
            // listener does not stop the ones after it.
            int changes = 0;
            Action thrower = () => throw new InvalidOperationException("apitest listener");
            Action counter = () => changes++;
            API.AddChangedListener(thrower);
            API.AddChangedListener(counter);
            try
            {
                // A change and an Unchanged both succeed; one committed change calls the listener once.
                Assert.True(API.SetItemFavorited(wood, true));
                // Repeating the same favourite returns true but leaves the count at 1: only a
                // committed change notifies.
                Assert.Equal(1, changes);
                Assert.True(API.SetItemFavorited(wood, true));
                Assert.Equal(1, changes);
                Assert.True(Logged("apitest listener"));

                // Non-stackable: only that one item by its stamp.
                Assert.True(API.SetItemFavorited(sword, true));
                // The count is now 3: wood, then the sword by its stamp, then the stone flagged as
                // trash.
                Assert.True(API.SetItemTrashFlagged(stone, true));
                Assert.Equal(3, changes);

                // Refusals say false and commit nothing.
                Assert.False(API.SetItemFavorited(stone, true));
                // Favourite and trash exclude each other both ways: a flagged stone cannot be
                // favourited and a favourited wood cannot be flagged, and a refusal notifies no
                // one.
                Assert.False(API.SetItemTrashFlagged(wood, true));
                Assert.Equal(3, changes);

                Assert.True(API.SetSlotFavorited(0, 1, true));
                Assert.True(API.SetSlotFavorited(resin.m_gridPos.x, resin.m_gridPos.y, true));
                Assert.True(API.SetSlotFavorited(0, 1, true));
                // The two new slots bring the count to 5; the third call repeats (0,1) and is
                // unchanged.
                Assert.Equal(5, changes);
                // The slots come back as (2,0) then (0,1), not in the order they were set, and the
                // next line pins (2,0) as resin's own slot.
                Assert.Equal(new[] { new Vector2i(2, 0), new Vector2i(0, 1) }, API.GetFavoritedSlots());
                Assert.Equal(new Vector2i(2, 0), resin.m_gridPos);

                Assert.True(API.IsItemFavorited(wood) && API.IsItemFavorited(sword) && !API.IsItemFavorited(stone));
                Assert.True(API.IsItemTrashFlagged(stone) && !API.IsItemTrashFlagged(wood));
                Assert.True(API.IsSlotFavorited(0, 1) && !API.IsSlotFavorited(1, 1));
                Assert.True(API.IsItemInFavoritedSlot(resin) && !API.IsItemInFavoritedSlot(wood));
                // An item is protected when favourited itself or lying in a favourited slot; a
                // trash flag gives no protection.
                Assert.True(API.IsProtected(resin) && API.IsProtected(wood) && !API.IsProtected(stone));
                // GetMarks returns one flag constant per kind of mark, and 0 for an item with
                // none.
                Assert.Equal(API.MarkItemFavorite, API.GetMarks(wood));
                Assert.Equal(API.MarkSlotFavorite, API.GetMarks(resin));
                Assert.Equal(API.MarkTrash, API.GetMarks(stone));
                Assert.Equal(0, API.GetMarks(Item("KnifeFlint")));

                Assert.Equal(new[] { wood, sword }, API.GetFavoritedItems(Bag));
                // Null is accepted in place of an inventory and still yields the flagged stone.
                Assert.Equal(new[] { stone }, API.GetTrashFlaggedItems(null));
                // The protected list joins both kinds: wood and sword by favourite, resin by its
                // slot.
                Assert.Equal(new[] { wood, resin, sword }, API.GetProtectedItems(Bag));

                // Unmarking is a change too; a removed listener hears nothing more.
                Assert.True(API.SetItemFavorited(wood, false));
                // Unfavouriting is the sixth change; once the counter is removed the next change
                // leaves the count at 6.
                Assert.Equal(6, changes);
                API.RemoveChangedListener(counter);
                Assert.True(API.SetItemTrashFlagged(stone, false));
                Assert.Equal(6, changes);
                Assert.False(API.IsItemTrashFlagged(stone));
            }
            finally
            {
                // The counter may already be removed above, so a second removal is expected to do
                // nothing.
                API.RemoveChangedListener(thrower);
                API.RemoveChangedListener(counter);
            }
        }

        [Fact]
        public void CustomMarksOnePerGroupDrawnAndInTooltip()
        {
            // Two distinct icons, and a localized word only for the silver tip, which the tooltip
            // check below looks for.
            Sprite goldIcon = NewIcon("apitest_gold"), silverIcon = NewIcon("apitest_silver");
            Localization.instance.AddWord("apitest_silver_tip", "Silver tier");
            // An id with a space, or an empty id, is refused.
            Assert.False(API.RegisterMarkType("apitest bad", "", Color.red, goldIcon, ""));
            Assert.False(API.RegisterMarkType("", "", Color.red, goldIcon, ""));
            // Both marks share the group apitest.tier, so an item holds at most one of them.
            Assert.True(API.RegisterMarkType("apitest.gold", "apitest.tier", Color.yellow, goldIcon, "$apitest_gold_tip"));
            Assert.True(API.RegisterMarkType("apitest.silver", "apitest.tier", Color.grey, silverIcon, "$apitest_silver_tip"));
            Assert.True(API.IsMarkTypeRegistered("apitest.silver"));

            ItemDrop.ItemData sword = Item("SwordIron"), wood = Item("Wood");
            var events = new List<string>();
            // Each event is recorded as prefab, mark id and new state, so the order of events can
            // be compared as strings.
            Action<ItemDrop.ItemData, string, bool> listener = (item, id, marked) => events.Add(item.m_dropPrefab.name + " " + id + " " + marked);
            API.AddMarkListener(listener);
            try
            {
                // An id that was never registered is refused.
                Assert.False(API.SetCustomMark(sword, "apitest.unknown", true));
                Assert.True(API.SetCustomMark(sword, "apitest.gold", true));
                Assert.True(API.HasCustomMark(sword, "apitest.gold"));
                Assert.False(API.HasCustomMark(wood, "apitest.gold"));

                // The second mark of the group displaces the first; its false event comes before the new one's true.
                Assert.True(API.SetCustomMark(sword, "apitest.silver", true));
                Assert.Equal(new[] { "SwordIron apitest.gold True", "SwordIron apitest.gold False", "SwordIron apitest.silver True" }, events);
                Assert.False(API.HasCustomMark(sword, "apitest.gold"));
                // Only silver remains, since gold was displaced.
                Assert.Equal(new[] { "apitest.silver" }, API.GetCustomMarks(sword));
                Assert.True(API.SetCustomMark(sword, "apitest.silver", true)); // unchanged: true, no event
                Assert.Equal(3, events.Count);

                // Drawn on the sword's slot after the grid updates, and on no other.
                ShowInventory();
                Frames(1);
                // Finds the mark icon image that the mod adds as a child of a grid slot element,
                // named IFF_MarkIcon.
                Image Mark(Vector2i p) => PlayerGrid.GetElement(p.x, p.y).transform.Find("IFF_MarkIcon").GetComponent<Image>();
                // Only after a frame lets the grid update is the icon enabled, showing the silver
                // sprite, the newest mark.
                Assert.True(Mark(sword.m_gridPos).enabled);
                Assert.Same(silverIcon, Mark(sword.m_gridPos).sprite);
                Assert.False(Mark(wood.m_gridPos).enabled);

                // The tooltip carries the mark's tip once $apitest_silver_tip is localized to
                // Silver tier; wood, with no mark, has no tip.
                Assert.Contains("Silver tier", ItemDrop.ItemData.GetTooltip(sword, 1, false, 0f, -1, false));
                Assert.DoesNotContain("Silver tier", ItemDrop.ItemData.GetTooltip(wood, 1, false, 0f, -1, false));

                // Unmarked: the icon goes at the next update.
                Assert.True(API.SetCustomMark(sword, "apitest.silver", false));
                // Unmarking raises a false event at once, while the icon only goes after the next
                // frame.
                Assert.Equal("SwordIron apitest.silver False", events.Last());
                Frames(1);
                Assert.False(Mark(sword.m_gridPos).enabled);
            }
            finally
            {
                // Cleanup unmarks both ids; gold is already off, so that call is simply unchanged.
                API.SetCustomMark(sword, "apitest.gold", false);
                API.SetCustomMark(sword, "apitest.silver", false);
                API.RemoveMarkListener(listener);
            }
        }

        [Fact]
        public void ClickHandlerTrueWinsTheClickBeforeFavouriting()
        {
            ItemDrop.ItemData wood = Item("Wood");
            bool take = true;
            var calls = new List<string>();
            // Each handler gets the inventory, the clicked item and the button; this one records
            // whether the inventory is the bag, the prefab name and the button number, 0 for left
            // and 1 for right.
            Func<Inventory, ItemDrop.ItemData, int, bool> thrower = (inv, item, button) => throw new InvalidOperationException("apitest handler");
            Func<Inventory, ItemDrop.ItemData, int, bool> handler = (inv, item, button) =>
            {
                calls.Add((inv == Bag) + " " + item?.m_dropPrefab.name + " " + button);
                return take;
            };
            API.AddItemClickHandler(thrower);
            API.AddItemClickHandler(handler);
            try
            {
                Click(wood, PointerEventData.InputButton.Left, KeyCode.LeftAlt);
                // One call from the real handler after the thrower's exception was logged; its
                // true result stops the Alt-click from favouriting and from starting a drag.
                Assert.Equal(new[] { "True Wood 0" }, calls);
                Assert.False(API.IsItemFavorited(wood));
                Assert.Null(InventoryGui.instance.m_dragGo);
                Assert.True(Logged("apitest handler"));

                // A right Alt-click, which would favourite the slot, is taken by the handler too.
                Click(wood, PointerEventData.InputButton.Right, KeyCode.LeftAlt);
                Assert.Equal("True Wood 1", calls.Last());
                Assert.False(API.IsSlotFavorited(wood.m_gridPos.x, wood.m_gridPos.y));

                // Returning false lets the click go on: the handler is still called, a third time,
                // and wood is favourited.
                take = false;
                Click(wood, PointerEventData.InputButton.Left, KeyCode.LeftAlt);
                Assert.Equal(3, calls.Count);
                Assert.True(API.IsItemFavorited(wood));

                // With the handler removed the click reaches the mod directly and toggles the
                // favourite back off, with no new call.
                API.RemoveItemClickHandler(handler);
                take = true;
                Click(wood, PointerEventData.InputButton.Left, KeyCode.LeftAlt);
                Assert.Equal(3, calls.Count);
                Assert.False(API.IsItemFavorited(wood));
            }
            finally
            {
                API.RemoveItemClickHandler(thrower);
                API.RemoveItemClickHandler(handler);
            }
        }

        [Fact]
        public void NameProvidersNameTheItemInMessages()
        {
            ItemDrop.ItemData wood = Item("Wood");
            Func<ItemDrop.ItemData, string> thrower = item => throw new InvalidOperationException("apitest provider");
            // Gives a name only for wood and null for any other item.
            Func<ItemDrop.ItemData, string> provider = item => item.m_dropPrefab.name == "Wood" ? "Lucky logs" : null;
            API.AddItemNameProvider(thrower);
            API.AddItemNameProvider(provider);
            try
            {
                // Alt with Shift and a left click toggles the wishlist; the message uses the
                // provider's name although the thrower ran first and was logged.
                Click(wood, PointerEventData.InputButton.Left, KeyCode.LeftAlt, KeyCode.LeftShift);
                Assert.Equal("TopLeft: Lucky logs added to your wishlist.", LastMessage);
                Assert.True(API.IsItemWishlisted(wood));
                Assert.True(Logged("apitest provider"));

                // Without providers the game's own name (with the stack) is used.
                API.RemoveItemNameProvider(provider);
                // With only the thrower left no name is provided, so the message uses the game's
                // name with the stack count, Wood x20.
                Click(wood, PointerEventData.InputButton.Left, KeyCode.LeftAlt, KeyCode.LeftShift);
                Assert.Equal("TopLeft: Wood x20 removed from your wishlist.", LastMessage);
                Assert.False(API.IsItemWishlisted(wood));
            }
            finally
            {
                API.RemoveItemNameProvider(thrower);
                API.RemoveItemNameProvider(provider);
            }
        }
    }
}
