/*
 * Decorates one inventory slot with a two-cord border, a tinted veil over the item icon for
 * trash-flagged items, and a small custom-mark icon in the top-left corner. For attaches the
 * component to a slot the first time it is asked and builds all child images once, disabled.
 * Callers then set the state with Reset and the public fields, and call Apply, which works out the
 * colours and enables or disables each image. The shown and veiled flags and the last* fields
 * remember what was last written, so repeated Apply calls with the same state change nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ItemFavoriteFramework
{
    /// <summary>
    /// The cord weave around an inventory slot, plus the veil over a trashed item's icon and a custom mark's
    /// icon in its corner. Drawn once per slot and switched on and off by the patches, so nothing is ever
    /// created or destroyed while the inventory is being scrolled.
    /// </summary>
    internal class SlotMarker : MonoBehaviour
    {
        private Image outerCord;
        private Image innerCord;
        private Image icon;
        private Image veil;
        private Image markIcon;

        /// <summary>
        /// Caches of the last applied state; a change of enabled state or colour is written only
        /// when it differs from these.
        /// </summary>
        private bool shown;
        private bool veiled;
        private Color lastOuter;
        private Color lastInner;
        private Color lastVeil;
        private Sprite lastIcon;

        /// <summary>
        /// State that callers set after Reset and before Apply; Apply reads only these fields.
        /// </summary>
        internal bool SlotFavorited;
        internal ItemMark ItemMark;
        internal CustomMarkType CustomMark;

        /// <summary>
        /// The component is created and built only on the first call for a slot; later calls return
        /// the same marker.
        /// </summary>
        internal static SlotMarker For(InventoryElement element)
        {
            SlotMarker marker = element.GetComponent<SlotMarker>();
            if (marker == null)
            {
                marker = element.gameObject.AddComponent<SlotMarker>();
                marker.Build(element);
            }
            return marker;
        }

        private void Build(InventoryElement element)
        {
            // The weave covers the whole slot and sits just above the icon, or on top of everything when the
            // icon is not a direct child of the slot.
            GameObject weave = new GameObject("IFF_Weave", typeof(RectTransform));
            FillParent(weave, element.transform);

            icon = element.m_icon;
            // When the icon is a direct child, the weave is placed right after it so it draws over
            // the icon but under the slot's later children.
            if (icon != null && icon.transform.parent == element.transform)
                weave.transform.SetSiblingIndex(icon.transform.GetSiblingIndex() + 1);
            else
                weave.transform.SetAsLastSibling();

            // Inner is created first, so the outer cord, as the later sibling, draws on top of it.
            innerCord = NewImage("IFF_WeaveInner", weave.transform, SpriteFactory.WeaveInner);
            outerCord = NewImage("IFF_WeaveOuter", weave.transform, SpriteFactory.WeaveOuter);
            // The caches are seeded with the images' current colours, so Apply writes a colour
            // only when it differs.
            lastInner = innerCord.color;
            lastOuter = outerCord.color;

            // The veil lies over the icon and takes over its sprite while shown.
            if (icon != null)
            {
                // As a child of the icon, the veil fills the icon's rectangle and follows it.
                veil = NewImage("IFF_TrashVeil", icon.transform, null);
                veil.preserveAspect = icon.preserveAspect;
                lastVeil = veil.color;
            }

            GameObject markGo = new GameObject("IFF_MarkIcon", typeof(RectTransform), typeof(Image));
            RectTransform markRt = (RectTransform)markGo.transform;
            markRt.SetParent(element.transform, false);
            markRt.anchorMin = new Vector2(0f, 1f);
            markRt.anchorMax = new Vector2(0f, 1f);
            markRt.pivot = new Vector2(0f, 1f);
            markRt.anchoredPosition = new Vector2(2f, -2f);
            markRt.sizeDelta = new Vector2(20f, 20f);
            // The mark icon is placed right after the weave so it draws above the cords.
            markGo.transform.SetSiblingIndex(weave.transform.GetSiblingIndex() + 1);
            markIcon = markGo.GetComponent<Image>();
            markIcon.preserveAspect = true;
            markIcon.raycastTarget = false;
            markIcon.enabled = false;
        }

        private static Image NewImage(string name, Transform parent, Sprite sprite)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            FillParent(go, parent);
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
            // Every image starts disabled; only Apply turns them on.
            image.enabled = false;
            return image;
        }

        private static void FillParent(GameObject go, Transform parent)
        {
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Clears both item marks and sets only the slot flag, so a state left from the previous
        /// item in this slot cannot leak into the next Apply.
        /// </summary>
        internal void Reset(bool slotFavorited)
        {
            SlotFavorited = slotFavorited;
            ItemMark = ItemMark.None;
            CustomMark = null;
        }

        /// <summary>
        /// Turns the markers on or off for the current state. Colours are written only when they change.
        /// </summary>
        internal void Apply()
        {
            // A null outer cord means Build never ran for this component, so there is nothing to
            // update.
            if (outerCord == null) return;

            ApplyIcon();
            ApplyVeil();

            Color outerColor, innerColor;
            // The inner cord follows the item mark; a favorited slot overrides only the outer
            // cord. For example, a trash-flagged item in a favorited slot gets a trash-coloured
            // inner cord and a favorited-slot outer cord.
            if (TryGetItemColor(out innerColor))
            {
                outerColor = SlotFavorited ? ValConfig.BorderColorFavoritedSlot.Value : innerColor;
            }
            else if (SlotFavorited)
            {
                innerColor = ValConfig.BorderColorFavoritedSlot.Value;
                outerColor = innerColor;
            }
            else
            {
                // With neither an item mark nor a favorited slot, both cords are hidden and the
                // colours are left as they are.
                if (shown)
                {
                    outerCord.enabled = false;
                    innerCord.enabled = false;
                    shown = false;
                }
                return;
            }

            if (!shown)
            {
                outerCord.enabled = true;
                innerCord.enabled = true;
                shown = true;
            }

            if (outerColor != lastOuter)
            {
                outerCord.color = outerColor;
                lastOuter = outerColor;
            }
            if (innerColor != lastInner)
            {
                innerCord.color = innerColor;
                lastInner = innerColor;
            }
        }

        private bool TryGetItemColor(out Color color)
        {
            // Priority: a custom mark beats Favorite, which beats Trash.
            if (CustomMark != null)
                color = CustomMark.Color;
            else if (ItemMark == ItemMark.Favorite)
                color = ValConfig.BorderColorFavoritedItem.Value;
            else if (ItemMark == ItemMark.Trash)
                color = ValConfig.BorderColorTrashFlaggedItem.Value;
            else
            {
                color = default(Color);
                return false;
            }
            return true;
        }

        private void ApplyVeil()
        {
            if (veil == null) return;

            Color overlay = ValConfig.IconOverlayTrashFlaggedItem.Value;
            // The veil shows only for trash-flagged items, with an overlay colour that is not
            // fully transparent and an icon that is itself visible.
            if (ItemMark != ItemMark.Trash || overlay.a <= 0f || !icon.enabled)
            {
                if (veiled)
                {
                    veil.enabled = false;
                    veiled = false;
                }
                return;
            }

            // The veil copies the item's sprite, so the overlay takes the icon's shape rather than
            // covering the whole slot.
            if (veil.sprite != icon.sprite) veil.sprite = icon.sprite;

            if (!veiled)
            {
                veil.enabled = true;
                veiled = true;
            }

            if (overlay != lastVeil)
            {
                veil.color = overlay;
                lastVeil = overlay;
            }
        }

        private void ApplyIcon()
        {
            if (markIcon == null) return;

            Sprite sprite = CustomMark != null ? CustomMark.Icon : null;
            // lastIcon starts as null, so an item without a custom mark leaves the initially
            // disabled mark icon untouched.
            if (sprite == lastIcon) return;

            lastIcon = sprite;
            markIcon.sprite = sprite;
            markIcon.enabled = sprite != null;
            // White tint leaves the mark's sprite in its own colours.
            if (sprite != null) markIcon.color = Color.white;
        }
    }
}
