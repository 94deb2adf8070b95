using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static UnityEngine.EventSystems.PointerEventData;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>Favourites, trash flags and favourite slots (jobs 2 to 12), as the player sets and uses them.</summary>
    public class MarkTests : WorldTest
    {
        private const KeyCode Alt = KeyCode.LeftAlt, Ctrl = KeyCode.LeftControl;

        /// <summary>A fresh item of the prefab put into the player's slot.</summary>
        private static ItemDrop.ItemData Give(string prefab, int x, int y, int stack = 1)
        {
            // Clones the prefab's item data so the new item is a separate instance; the test fails
            // if the bag refuses it at that slot.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            Assert.True(Bag.AddItem(item, new Vector2i(x, y)));
            return item;
        }

        private static string Run(string line)
        {
            // Runs a console line and takes the last line of the chat buffer as the command's
            // reply.
            Console.instance.InputText(line);
            return Console.instance.m_chatBuffer.Last();
        }

        private static Image Overlay(ItemDrop.ItemData item, string path)
        {
            InventoryElement element = PlayerGrid.GetElement(item.m_gridPos.x, item.m_gridPos.y);
            // The trash veil hangs under the slot's icon, the two border images under the
            // element's IFF_Weave child.
            Transform found = path == "IFF_TrashVeil" ? element.m_icon.transform.Find(path) : element.transform.Find("IFF_Weave/" + path);
            return found.GetComponent<Image>();
        }

        /// <summary>
        /// The tooltip at the item's own quality with the third argument false; with it true, as
        /// checked below, the mark lines are left out.
        /// </summary>
        private static string Tooltip(ItemDrop.ItemData item) => ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 0f, -1, false);

        /// <summary>
        /// A mark line as expected: the colour as six hex digits RRGGBB, without alpha, in a color
        /// tag around the text.
        /// </summary>
        private static string Line(Color color, string text) => "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";

        [Fact]
        public void FavouriteByClickMarksStacksByNameAndOthersByStampWithoutDragging()
        {
            // Wood stacks, so its favourite applies by name and covers the second wood stack; the
            // sword does not, so only the clicked sword gets a stamp in its custom data and the
            // second sword stays plain.
            ItemDrop.ItemData wood = Item("Wood"), wood2 = Give("Wood", 7, 3, 5);
            ItemDrop.ItemData sword = Item("SwordIron"), sword2 = Give("SwordIron", 7, 2);

            Click(wood, InputButton.Left, Alt);
            Assert.True(Marks.IsItemFavorited(wood));
            Assert.True(Marks.IsItemFavorited(wood2));
            // The wood favourite leaves no stamp on the item itself, and the modified click starts
            // no drag.
            Assert.False(wood.m_customData.ContainsKey(MarkStore.ItemKey));
            Assert.Null(InventoryGui.instance.m_dragGo);

            // Right Alt works as left Alt does.
            Click(sword, InputButton.Left, KeyCode.RightAlt);
            Assert.True(Marks.IsItemFavorited(sword));
            Assert.Equal(MarkStore.FavoriteValue, sword.m_customData[MarkStore.ItemKey]);
            Assert.False(Marks.IsItemFavorited(sword2));
            Assert.Null(InventoryGui.instance.m_dragGo);

            // Clicking again toggles off: the second wood stack loses its favourite too and the
            // sword's stamp is removed.
            Click(wood, InputButton.Left, Alt);
            Click(sword, InputButton.Left, Alt);
            Assert.False(Marks.IsItemFavorited(wood2));
            Assert.False(Marks.IsItemFavorited(sword));
            Assert.False(sword.m_customData.ContainsKey(MarkStore.ItemKey));
            Assert.Null(InventoryGui.instance.m_dragGo);

            // A trash-flagged item is refused, and the click still picks nothing up.
            ItemDrop.ItemData stone = Item("Stone");
            // The stone is flagged first, then a favourite is tried on it.
            Click(stone, InputButton.Left, Alt, Ctrl);
            Click(stone, InputButton.Left, Alt);
            Assert.Equal("Center: A trash-flagged item cannot be favorited.", LastMessage);
            Assert.True(Marks.IsItemTrashFlagged(stone));
            Assert.Null(InventoryGui.instance.m_dragGo);

            // Without the modifier the click is the game's own: a drag starts.
            Click(wood, InputButton.Left);
            // A plain left click passes to the game, so a drag begins and no favourite is set.
            Assert.NotNull(InventoryGui.instance.m_dragGo);
            Assert.False(Marks.IsItemFavorited(wood));
        }

        [Fact]
        public void TrashFlagByChordOrMiddleClickAndFavouritesRefused()
        {
            ItemDrop.ItemData stone = Item("Stone"), knife = Item("KnifeFlint"), wood = Item("Wood"), resin = Item("Resin");
            try
            {
                Click(stone, InputButton.Left, Alt, Ctrl);
                Assert.True(Marks.IsItemTrashFlagged(stone));
                Assert.Null(InventoryGui.instance.m_dragGo);

                Click(knife, InputButton.Middle, Alt);
                Assert.True(Marks.IsItemTrashFlagged(knife));
                // On the knife, which does not stack, the trash flag is a stamp holding
                // TrashValue.
                Assert.Equal(MarkStore.TrashValue, knife.m_customData[MarkStore.ItemKey]);

                // The pointer rests on one slot: a middle-click in the chest after one in the bag changes the chest's item alone.
                ItemDrop.ItemData chestKnife = Item("KnifeFlint", GameHost.OpenChest().GetInventory());
                Click(chestKnife, InputButton.Middle, Alt);
                Assert.True(Marks.IsItemTrashFlagged(chestKnife));
                // The bag knife keeps its flag: the middle click changed the chest item only.
                Assert.True(Marks.IsItemTrashFlagged(knife));

                // A middle click without Alt changes nothing.
                Click(resin, InputButton.Middle);
                Assert.False(Marks.IsItemTrashFlagged(resin));

                Click(wood, InputButton.Left, Alt);
                Click(wood, InputButton.Left, Alt, Ctrl);
                // Wood is favourited, then flagging it is tried and refused with a message.
                Assert.Equal("Center: A favorited item cannot be flagged as trash.", LastMessage);
                Assert.True(Marks.IsItemFavorited(wood));

                Click(stone, InputButton.Left, Alt, Ctrl);
                // The chord toggles: a second one unflags the stone.
                Assert.False(Marks.IsItemTrashFlagged(stone));

                ValConfig.MiddleClickTrash.Value = false;
                // With MiddleClickTrash off, Alt with a middle click no longer flags.
                Click(resin, InputButton.Middle, Alt);
                Assert.False(Marks.IsItemTrashFlagged(resin));
            }
            finally
            {
                ValConfig.MiddleClickTrash.Value = true;
            }
        }

        [Fact]
        public void SlotsAreFavouritedInTheBagOnlyAndContainerItemsOnlyWhenAllowed()
        {
            ItemDrop.ItemData sword = Item("SwordIron");
            Click(sword, InputButton.Right, Alt);
            // Alt with a right click favourites the sword's slot without equipping the sword, and
            // a second one clears the slot.
            Assert.True(Marks.IsSlotFavorited(sword.m_gridPos));
            Assert.False(Me.IsItemEquiped(sword));
            Click(sword, InputButton.Right, Alt);
            Assert.False(Marks.IsSlotFavorited(sword.m_gridPos));

            Inventory chest = GameHost.OpenChest().GetInventory();
            Frames(1);
            ItemDrop.ItemData chestKnife = Item("KnifeFlint", chest), chestResin = Item("Resin", chest);
            Click(chestKnife, InputButton.Right, Alt);
            // In a chest the right Alt-click sets no slot and leaves the knife where it is.
            Assert.False(Marks.IsSlotFavorited(chestKnife.m_gridPos));
            Assert.True(chest.ContainsItem(chestKnife));

            Click(chestKnife, InputButton.Left, Alt);
            // A left Alt-click favourites the chest knife by its stamp alone, not the bag's knife,
            // and starts no drag.
            Assert.True(Marks.IsItemFavorited(chestKnife));
            Assert.False(Marks.IsItemFavorited(Item("KnifeFlint")));
            Assert.Null(InventoryGui.instance.m_dragGo);
            try
            {
                // With AllowMarkingInContainers off, marking in the chest is refused.
                ValConfig.AllowMarkingInContainers.Value = false;
                Click(chestResin, InputButton.Left, Alt);
                Assert.False(Marks.IsItemFavorited(chestResin));
            }
            finally
            {
                ValConfig.AllowMarkingInContainers.Value = true;
            }
        }

        [Fact]
        public void GridAndTooltipShowEachMark()
        {
            ItemDrop.ItemData wood = Item("Wood"), stone = Item("Stone"), resin = Item("Resin"), sword = Item("SwordIron"), knife = Item("KnifeFlint");
            // Wood favourited, stone flagged, the sword's slot favourited, the knife both
            // favourited and in a favourited slot, resin unmarked.
            Click(wood, InputButton.Left, Alt);
            Click(stone, InputButton.Left, Alt, Ctrl);
            Click(sword, InputButton.Right, Alt);
            Click(knife, InputButton.Left, Alt);
            Click(knife, InputButton.Right, Alt);
            Frames(1);

            Color item = ValConfig.BorderColorFavoritedItem.Value, slot = ValConfig.BorderColorFavoritedSlot.Value, trash = ValConfig.BorderColorTrashFlaggedItem.Value;
            // Each tuple gives the outer and inner border colours; for an item favourited in a
            // favourited slot the outer takes the slot colour and the inner the item colour.
            var expected = new[] { (wood, item, item), (stone, trash, trash), (sword, slot, slot), (knife, slot, item) };
            foreach ((ItemDrop.ItemData it, Color outer, Color inner) in expected)
            {
                Assert.True(Overlay(it, "IFF_WeaveOuter").enabled && Overlay(it, "IFF_WeaveInner").enabled, it.m_shared.m_name);
                Assert.Equal(outer, Overlay(it, "IFF_WeaveOuter").color);
                Assert.Equal(inner, Overlay(it, "IFF_WeaveInner").color);
                // The veil is on for the flagged stone alone, tinted with the configured overlay
                // colour and reusing the slot icon's sprite.
                Assert.Equal(it == stone, Overlay(it, "IFF_TrashVeil").enabled);
            }
            Assert.Equal(ValConfig.IconOverlayTrashFlaggedItem.Value, Overlay(stone, "IFF_TrashVeil").color);
            Assert.Same(PlayerGrid.GetElement(stone.m_gridPos.x, stone.m_gridPos.y).m_icon.sprite, Overlay(stone, "IFF_TrashVeil").sprite);
            Assert.False(Overlay(resin, "IFF_WeaveOuter").enabled || Overlay(resin, "IFF_WeaveInner").enabled || Overlay(resin, "IFF_TrashVeil").enabled);

            // Unflagging switches the borders and the veil off at the next update.
            Click(stone, InputButton.Left, Alt, Ctrl);
            Frames(1);
            Assert.False(Overlay(stone, "IFF_WeaveOuter").enabled || Overlay(stone, "IFF_TrashVeil").enabled);
            // The stone is flagged again for the tooltip checks.
            Click(stone, InputButton.Left, Alt, Ctrl);

            Assert.EndsWith("\n\n" + Line(item, "Favorited"), Tooltip(wood));
            // The trash line colour is the configured colour moved 40 % toward white: a channel of
            // 0.5 becomes 0.5 + 0.5 × 0.4 = 0.7.
            Assert.EndsWith("\n\n" + Line(Color.Lerp(trash, Color.white, 0.4f), "Flagged as trash"), Tooltip(stone));
            Assert.EndsWith("\n\n" + Line(slot, "In a favorited slot"), Tooltip(sword));
            // An item with both marks lists the favourite line first, then the slot line.
            Assert.EndsWith("\n\n" + Line(item, "Favorited") + "\n" + Line(slot, "In a favorited slot"), Tooltip(knife));
            Assert.Contains("Favorited", PlayerGrid.GetElement(wood.m_gridPos.x, wood.m_gridPos.y).m_tooltip.m_text);
            // Resin's tooltip has no mark lines; the game's own orange tag is stripped first so it
            // cannot match.
            Assert.DoesNotContain("<color=#", Tooltip(resin).Replace("<color=orange>", ""));
            // With the third argument true no mark line is added.
            Assert.DoesNotContain("Favorited", ItemDrop.ItemData.GetTooltip(wood, 1, true, 0f, -1, false));
            try
            {
                // With DisplayTooltipHint off, no mark line is added.
                ValConfig.DisplayTooltipHint.Value = false;
                Assert.DoesNotContain("Favorited", Tooltip(wood));
                Assert.DoesNotContain("trash", Tooltip(stone));
            }
            finally
            {
                ValConfig.DisplayTooltipHint.Value = true;
            }
        }

        [Fact]
        public void PlaceStacksLeavesProtectedItemsUnlessSwitchedOff()
        {
            ItemDrop.ItemData wood = Item("Wood"), resin = Item("Resin"), knife = Item("KnifeFlint");
            Click(wood, InputButton.Left, Alt);
            Click(resin, InputButton.Right, Alt);
            Click(knife, InputButton.Left, Alt);
            Inventory chest = GameHost.OpenChest().GetInventory();
            Frames(1);

            // Stack-all leaves the wood favourited by name, the resin in a favourited slot and the
            // knife favourited by stamp; the unmarked coins all move, giving the chest 55 coins in
            // all.
            InventoryGui.instance.OnStackAll();
            Assert.True(Bag.ContainsItem(wood) && Bag.ContainsItem(resin) && Bag.ContainsItem(knife));
            Assert.DoesNotContain(Bag.GetAllItems(), i => i.m_dropPrefab.name == "Coins");
            Assert.Equal(55, chest.GetAllItems().Where(i => i.m_dropPrefab.name == "Coins").Sum(i => i.m_stack));
            try
            {
                // With ProtectFavoritesFromStackAll off all three go, and the chest then holds 30
                // wood.
                ValConfig.ProtectFavoritesFromStackAll.Value = false;
                InventoryGui.instance.OnStackAll();
                Assert.False(Bag.ContainsItem(wood) || Bag.ContainsItem(resin) || Bag.ContainsItem(knife));
                Assert.Equal(30, chest.GetAllItems().Where(i => i.m_dropPrefab.name == "Wood").Sum(i => i.m_stack));
            }
            finally
            {
                ValConfig.ProtectFavoritesFromStackAll.Value = true;
            }
        }

        [Fact]
        public void AutoPickupLeavesTrashOnTheGround()
        {
            Click(Item("Stone"), InputButton.Left, Alt, Ctrl);
            InventoryGui.instance.Hide();
            // With the stone flagged and the inventory hidden, a drop of 3 wood and a drop of 4
            // stone are spawned near the player.
            ItemDrop woodDrop = GameHost.SpawnItem("Wood", 3, 1f), stoneDrop = GameHost.SpawnItem("Stone", 4, -1f);
            Frames(10);
            // After 10 frames the wood drop is gone into a bag total of 23 wood, while the stone
            // drop stays and the bag keeps 12 stone.
            Assert.Equal(23, Bag.GetAllItems().Where(i => i.m_dropPrefab.name == "Wood").Sum(i => i.m_stack));
            Assert.DoesNotContain(woodDrop, ItemDrop.s_instances);
            Assert.Contains(stoneDrop, ItemDrop.s_instances);
            Assert.Equal(12, Item("Stone").m_stack);
            try
            {
                // Once the switch is off the stone drop is picked up within 5 frames: 12 + 4 = 16.
                ValConfig.PreventAutoPickupOfTrash.Value = false;
                Frames(5);
                Assert.Equal(16, Item("Stone").m_stack);
            }
            finally
            {
                ValConfig.PreventAutoPickupOfTrash.Value = true;
            }
        }

        [Fact]
        public void UpgradeKeepsTheStampOnTheNewItem()
        {
            ItemDrop.ItemData sword = Item("SwordIron");
            Click(sword, InputButton.Left, Alt);
            // The upgrade replaces the item with a new instance of quality 2 in the same slot, and
            // the favourite stamp must be carried onto it.
            InventoryGui.instance.CraftUpgrade(sword);

            ItemDrop.ItemData upgraded = Item("SwordIron");
            Assert.NotSame(sword, upgraded);
            Assert.Equal(2, upgraded.m_quality);
            Assert.Equal(sword.m_gridPos, upgraded.m_gridPos);
            Assert.True(Marks.IsItemFavorited(upgraded));
            Assert.Equal(MarkStore.FavoriteValue, upgraded.m_customData[MarkStore.ItemKey]);
        }

        [Fact]
        public void MarksLiveInTheCharacterAndUnreadableDataIsReadOnly()
        {
            Click(Item("Wood"), InputButton.Left, Alt);
            Click(Item("SwordIron"), InputButton.Left, Alt);
            Click(Item("Stone"), InputButton.Left, Alt, Ctrl);
            Click(Item("Resin"), InputButton.Right, Alt);
            Vector2i resinPos = Item("Resin").m_gridPos;
            // After quitting and starting again the marks come back from the character's saved
            // data.
            GameHost.Quit();
            StartWorld();
            Assert.True(Marks.IsItemFavorited(Item("Wood")) && Marks.IsItemFavorited(Item("SwordIron")));
            Assert.True(Marks.IsItemTrashFlagged(Item("Stone")));
            Assert.True(Marks.IsSlotFavorited(resinPos));
            Assert.False(Marks.IsItemFavorited(Item("KnifeFlint")));
            GameHost.Quit();

            // Another character has its own (none); then its saved data turns unreadable.
            string other = "O" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // A new character with a random name starts with no marks, not even the slot.
            GameHost.Start(DataDir, other, ZNet.Mode.SinglePlayer);
            Frames(3);
            Assert.False(Marks.IsItemFavorited(Item("Wood")) || Marks.IsItemFavorited(Item("SwordIron")) || Marks.IsItemTrashFlagged(Item("Stone")));
            Assert.False(Marks.IsSlotFavorited(resinPos));
            // A package holding only a version one above CurrentVersion is stored as this
            // character's mark data, so the next load finds data it cannot read.
            ZPackage newer = new ZPackage();
            newer.Write(MarkData.CurrentVersion + 1);
            Me.m_customData[MarkStore.DataKey] = newer.GetBase64();
            GameHost.Quit();
            GameHost.Start(DataDir, other, ZNet.Mode.SinglePlayer);
            Frames(3);

            // The character loads read-only: a click is refused with a message, the unreadable
            // data stays unchanged under both the backup and data keys, and the clear command
            // refuses too.
            Click(Item("Wood"), InputButton.Left, Alt);
            Assert.Equal("Center: This character's favorites cannot be changed: they were saved by another version of the mod.", LastMessage);
            Assert.True(MarkStore.ReadOnly);
            Assert.False(Marks.IsItemFavorited(Item("Wood")));
            Assert.Equal(newer.GetBase64(), Me.m_customData[MarkStore.BackupKey]);
            Assert.Equal(newer.GetBase64(), Me.m_customData[MarkStore.DataKey]);
            Assert.StartsWith("Could not clear", Run("iff-clear-favorites"));
        }

        [Fact]
        public void QssImportMergesOnceAndSaysWhyItCannot()
        {
            // The import file path depends on the player id; the file is deleted in finally.
            string path = QssImport.FilePath(Me.GetPlayerID());
            try
            {
                Assert.Equal("Import skipped: no Quick Stack Store Sort data at " + path, Run("iff-import-qss"));

                // A file whose first value is a List of int is rejected as an unexpected type.
                WriteQss(path, new List<int> { 1 });
                Assert.StartsWith("Import failed: could not read " + path + ": unexpected type", Run("iff-import-qss"));

                // Slots (1,2) and (-1,0), favourite names wood and stone, trash names stone and
                // resin; the reply counts 1 slot, so (-1,0) is not added, and 1 trash type, resin,
                // so stone stays only a favourite.
                WriteQss(path, new List<Tuple<int, int>> { Tuple.Create(1, 2), Tuple.Create(-1, 0) },
                    new List<string> { "$item_wood", "$item_stone" }, new List<string> { "$item_stone", "$item_resin" });
                Assert.Equal("Imported: 1 new slots, 2 new favorite item types, 1 new trash item types", Run("iff-import-qss"));
                Assert.True(Marks.IsItemFavorited(Item("Wood")) && Marks.IsItemFavorited(Item("Stone")));
                Assert.True(Marks.IsItemTrashFlagged(Item("Resin")));
                Assert.True(Marks.IsSlotFavorited(new Vector2i(1, 2)));

                // A second run is skipped for this character; force runs it again and finds
                // nothing new.
                Assert.Equal("Import skipped: already imported for this character", Run("iff-import-qss"));
                Assert.Equal("Imported: 0 new slots, 0 new favorite item types, 0 new trash item types", Run("iff-import-qss force"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static void WriteQss(string path, params object[] values)
        {
            // Serializes the values one after another into one file with BinaryFormatter, in the
            // order the import reads them.
            using (FileStream stream = File.Create(path))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                foreach (object value in values) formatter.Serialize(stream, value);
            }
        }

        [Fact]
        public void ClearCommandsEmptyEachKindAndOrphanOldStamps()
        {
            Inventory chest = GameHost.OpenChest().GetInventory();
            Frames(1);
            ItemDrop.ItemData chestKnife = Item("KnifeFlint", chest);
            // Wood and sword are favourited in the bag, the knife in the chest, the stone flagged
            // and resin's slot favourited.
            Click(Item("Wood"), InputButton.Left, Alt);
            Click(Item("SwordIron"), InputButton.Left, Alt);
            Click(chestKnife, InputButton.Left, Alt);
            Click(Item("Stone"), InputButton.Left, Alt, Ctrl);
            Click(Item("Resin"), InputButton.Right, Alt);

            // Clearing favourites removes the bag sword's stamp but not the chest knife's, which
            // no longer counts as favourited; trash flags and slots are untouched.
            Assert.Equal("Cleared this character's favorites.", Run("iff-clear-favorites"));
            Assert.False(Marks.IsItemFavorited(Item("Wood")) || Marks.IsItemFavorited(Item("SwordIron")));
            Assert.False(Item("SwordIron").m_customData.ContainsKey(MarkStore.ItemKey));
            Assert.True(chestKnife.m_customData.ContainsKey(MarkStore.ItemKey));
            Assert.False(Marks.IsItemFavorited(chestKnife));
            Assert.True(Marks.IsItemTrashFlagged(Item("Stone")));
            Assert.True(Marks.IsSlotFavorited(Item("Resin").m_gridPos));

            // The chest knife, no longer favourited, can now be flagged, and clearing trash
            // unflags both it and the stone.
            Click(chestKnife, InputButton.Left, Alt, Ctrl);
            Assert.Equal("Cleared this character's trash flags.", Run("iff-clear-trash"));
            Assert.False(Marks.IsItemTrashFlagged(Item("Stone")) || Marks.IsItemTrashFlagged(chestKnife));

            Assert.Equal("Cleared this character's favorited slots.", Run("iff-clear-slots"));
            Assert.False(Marks.IsSlotFavorited(Item("Resin").m_gridPos));
        }
    }
}
