/*
 * Seven rolls for the same iron sword are opened at once to check the roll window's list. The
 * window shows six rows and a line saying more rolls wait, and it keeps a moved position when it
 * is hidden with the HUD and shown again. Its Greed all button votes on every open roll, including
 * the one without a row. Both loot settings are forced on and put back in finally.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ItemFavoriteFramework.Tests
{
    /// <summary>The roll window with several open rolls (job 27).</summary>
    public class RollWindowTests : WorldTest
    {
        private static GameObject Window => GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>()
            .Select(t => t.gameObject).FirstOrDefault(g => g.name == "IFF_RollWindow");

        [Fact]
        public void SixRowsAMoreLineOneClickForAllAndTheWindowKeepsItsPlaceAndHidesWithTheHud()
        {
            bool rolls = LootConfig.EnableLootRolls.Value, window = LootConfig.ShowRollWindow.Value;
            LootConfig.EnableLootRolls.Value = true;
            LootConfig.ShowRollWindow.Value = true;
            try
            {
                ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData;
                Vector3 at = Me.transform.position + new Vector3(0f, 0f, 60f);
                // Seven starts, one more than the window shows as rows, so the last roll is
                // reachable only through the more line and Greed all.
                for (int i = 0; i < 7; i++)
                {
                    string rollId = "", error = "";
                    // rollSeconds 30 keeps every roll open for the whole test.
                    Assert.True(API.StartRollForItem(sword, at, API.GetPlayerIdsNearJson(at, 100f), "{\"rollSeconds\": 30}", ref rollId, ref error), error);
                }
                Frames(1);
                // Each row's GameObject is named "Roll".
                Assert.Equal(6, Window.GetComponentsInChildren<Transform>().Count(t => t.gameObject.name == "Roll"));
                Assert.Contains("+ more rolls waiting", Window.GetComponentsInChildren<Text>().Select(t => t.text));

                // A dragged window comes back where it was left; it is hidden while the HUD is.
                ((RectTransform)Window.transform).anchoredPosition = new Vector2(-300f, 10f);
                // Hiding the HUD removes the window, so Window reads null; showing the HUD again
                // brings the window back at the anchored position set just before.
                Hud.instance.m_userHidden = true;
                Frames(1);
                Assert.Null(Window);
                Hud.instance.m_userHidden = false;
                Frames(1);
                Assert.Equal(new Vector2(-300f, 10f), ((RectTransform)Window.transform).anchoredPosition);

                // One click on Greed all: after a frame no roll is open, chat holds seven Greed
                // wins, and the window is gone.
                Window.GetComponentsInChildren<Button>().Single(b => b.gameObject.name == "Button Greed all").onClick.Invoke();
                Frames(1);
                Assert.Empty(RollClient.Open);
                Assert.Equal(7, Chat.instance.m_chatBuffer.Count(l => l.Contains("won Iron sword (Greed ")));
                Assert.Null(Window);
            }
            finally
            {
                // Reset in finally so that a failed assertion cannot leave the HUD hidden for
                // later tests.
                Hud.instance.m_userHidden = false;
                LootConfig.EnableLootRolls.Value = rolls;
                LootConfig.ShowRollWindow.Value = window;
            }
        }
    }
}
