/*
 * Shows or hides a small corner triangle on inventory squares and shop buttons, depending on
 * whether the disk they hold is installed. Both entry points work out the disk and pass it to
 * Show. Show looks for an existing badge child by name and creates one only when needed. It then
 * sets the badge active or inactive, so reused UI objects stay correct. Every badge shares one
 * triangle sprite, generated in code the first time one is made.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SoDDiskLabels
{
    /// <summary>
    /// Marks a sync disk you already have installed with a small yellow triangle.
    /// </summary>
    internal static class InstalledBadge
    {
        private const string Name = "SDLInstalledBadge";
        private const int Size = 48;
        private static Sprite sprite;
        /// <summary>
        /// Makes sure only the first badge shown is logged.
        /// </summary>
        private static bool told;

        /// <summary>Inventory square.</summary>
        internal static void Apply(InventorySquareController sq)
        {
            try
            {
                if (sq == null) return;
                Interactable item = sq.slot != null ? sq.slot.GetInteractable() : null;
                SyncDiskPreset disk = item != null ? item.syncDisk : null;
                Show(sq.transform, disk);
            }
            catch (Exception e) { Plugin.L.LogWarning("[BADGE] " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>Shop buy / sell button. A button reused for something else takes the
        /// badge off when it is painted again.</summary>
        internal static void ApplyShop(ShopSelectButtonController b)
        {
            try
            {
                if (b == null) return;
                SyncDiskPreset disk = null;
                // Only sell-mode buttons yield a disk. Buy mode passes null, which hides any badge
                // left from earlier use.
                if (b.sellMode && b.sellInteractable != null) disk = b.sellInteractable.syncDisk;
                Show(b.transform, disk);
            }
            catch (Exception e) { Plugin.L.LogWarning("[BADGE] shop " + e.GetType().Name + ": " + e.Message); }
        }

        private static void Show(Transform t, SyncDiskPreset disk)
        {
            // A badge is only created when wanted. An existing one is toggled, so a square reused
            // for another item, or painted after the setting is turned off, loses it.
            bool want = disk != null && Plugin.BadgeInstalled.Value && ShopLabel.Installed(disk);
            // Find searches direct children only, so the badge must stay parented straight under
            // the square or button.
            Transform badge = t.Find(Name);
            if (badge == null)
            {
                if (!want) return;
                badge = Make(t);
                if (badge == null) return;
            }
            if (badge.gameObject.activeSelf != want) badge.gameObject.SetActive(want);
            if (want && !told) { told = true; Plugin.L.LogInfo("[BADGE] marked an installed disk: " + disk.name); }
        }

        private static Transform Make(Transform parent)
        {
            // The sprite is created once and then shared by every badge.
            if (sprite == null) sprite = MakeSprite();

            GameObject go = new GameObject(Name);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            // The badge takes no raycasts, so clicks reach the square beneath it.
            img.raycastTarget = false;

            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            // The anchor is the parent's top-right corner. Because of the mirrored scale below,
            // the left-edge pivot makes the 20 by 20 image extend leftwards, inset 2 units from
            // the corner.
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(20f, 20f);
            rt.anchoredPosition = new Vector2(-2f, -2f);
            rt.localScale = new Vector3(-1f, 1f, 1f);  // mirror horizontally

            // Keeps any layout group on the parent from positioning or sizing the badge.
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            // As the last sibling it draws above the parent's other children.
            go.transform.SetAsLastSibling();
            return go.transform;
        }

        private static Sprite MakeSprite()
        {
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            Color y = new Color(1f, 0.82f, 0.1f, 1f);
            Color clear = new Color(0, 0, 0, 0);
            for (int r = 0; r < Size; r++)
                for (int c = 0; c < Size; c++)
                {
                    // Where the row is above the column, alpha clamps to 1. On the diagonal (r ==
                    // c) it is 1/1.5, about 0.67, which softens the edge. Where the column is
                    // greater than the row, alpha is 0 or below and the pixel is clear.
                    float a = Mathf.Clamp01((r - c + 1f) / 1.5f);
                    tex.SetPixel(c, r, a <= 0f ? clear : new Color(y.r, y.g, y.b, a));
                }
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();
            // The pivot is top-left, at 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0f, 1f), 100f);
        }
    }
}
