using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDDiskLabels
{
    // Sorts the installed-disk list on the sync disk screen and adds a button
    // that cycles through the orders.
    internal static class DiskSorter
    {
        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<DiskOrder> Order = null!;
        static GameObject? button;
        static bool loggedParts;
        static bool toldWaiting;
        static bool toldApply;
        static TMPro.TextMeshProUGUI? label;
        private static float lastClick = -10f;

        const float FrameHeight = 26f;

        internal static bool HasButton => button != null;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Sort", "Enabled", true, "Show a sort button on the sync disk screen.");
            Order = cfg.Bind("Sort", "Order", DiskOrder.Newest,
                "How installed sync disks are listed: Newest (just installed at the top), " +
                "Oldest (the game's own order), Name, MostUpgraded or LeastUpgraded. " +
                "The sort button changes it and it is remembered.");
        }

        static string Pretty(DiskOrder o) => o switch
        {
            DiskOrder.Newest => "newest",
            DiskOrder.Oldest => "oldest",
            DiskOrder.Name => "name",
            DiskOrder.MostUpgraded => "most upgraded",
            _ => "least upgraded",
        };

        internal static List<SyncDiskElementController> Rows(UpgradesController uc)
        {
            var rows = new List<SyncDiskElementController>();
            if (uc?.spawnedDisks != null)
            {
                var en = uc.spawnedDisks.GetEnumerator();
                while (en.MoveNext())
                {
                    var e = en.Current;
                    if (e != null && e.rect != null && e.gameObject.activeInHierarchy) rows.Add(e);
                }
            }
            // When the controller's list gives no active rows, this falls back to every active row
            // in the scene, so the sort still works if that list is empty or not filled in yet.
            if (rows.Count == 0)
                foreach (var e in UnityEngine.Object.FindObjectsOfType<SyncDiskElementController>())
                    if (e != null && e.rect != null && e.gameObject.activeInHierarchy) rows.Add(e);
            return rows;
        }

        internal static void Apply(UpgradesController uc)
        {
            if (!Enabled.Value) return;
            try
            {
                // Log once that it ran and what it saw, so a blank sort can be
                // seen against the game's own count and the list count.
                if (!toldApply)
                {
                    toldApply = true;
                    Plugin.L.LogInfo($"[SORT] sorting {Rows(uc).Count} disks " +
                        $"({uc.spawnedDisks?.Count ?? -1} in list) by {Order.Value}");
                }
                // The button first, whether or not there are rows yet.
                EnsureButton(uc);
                var rows = Rows(uc);
                // With fewer than two rows there is nothing to order. The button has already been
                // made or updated above.
                if (rows.Count < 2) return;

                // The slots, top to bottom, worked out once before any row moves,
                // and handed out in turn to whatever ends up in them.
                var slots = rows.Select(e => e.rect.anchoredPosition)
                    .OrderByDescending(p => p.y).ToList();

                // The rows as they stand on screen, and each row's place in the
                // game's own list.
                var onScreen = rows.OrderByDescending(e => e.rect.anchoredPosition.y).ToList();
                // Row positions in the game's list are keyed by the wrapped native pointer, so a
                // row found again through another wrapper object still maps to the same index.
                var index = new Dictionary<IntPtr, int>();
                for (int i = 0; i < rows.Count; i++)
                    index[rows[i].Pointer] = i;
                // The top row's installed state decides which group leads. If the screen shows
                // uninstalled rows first, they stay first after any order is applied.
                bool installedFirst = IsInstalled(onScreen[0]);

                // Rows in the same state as the top one stay ahead of the rest.
                var ordered = onScreen.OrderBy(e => IsInstalled(e) == installedFirst ? 0 : 1);
                switch (Order.Value)
                {
                    // Newest reverses the game's list order, so the last-added row goes to the
                    // top. Oldest keeps the list order as it is.
                    case DiskOrder.Newest: ordered = ordered.ThenByDescending(e => index[e.Pointer]); break;
                    case DiskOrder.Name: ordered = ordered.ThenBy(Name, StringComparer.OrdinalIgnoreCase); break;
                    case DiskOrder.MostUpgraded: ordered = ordered.ThenByDescending(e => e.upgrade?.level ?? 0).ThenBy(Name, StringComparer.OrdinalIgnoreCase); break;
                    case DiskOrder.LeastUpgraded: ordered = ordered.ThenBy(e => e.upgrade?.level ?? 0).ThenBy(Name, StringComparer.OrdinalIgnoreCase); break;
                    default: ordered = ordered.ThenBy(e => index[e.Pointer]); break;
                }

                var list = ordered.ToList();
                for (int i = 0; i < list.Count; i++)
                {
                    // Each row takes the slot at its new rank, and the set of positions is
                    // unchanged. With rows at y = 0, -60 and -120, three rows still fill exactly
                    // those three places.
                    list[i].rect.anchoredPosition = slots[i];
                    // The sibling order is set to match the screen order, so anything that walks
                    // the children in order sees the sorted order.
                    list[i].transform.SetSiblingIndex(i);
                }
            }
            catch (Exception ex) { Plugin.L.LogWarning("[SORT] " + ex.Message); }

            // The title is stripped of rich-text tags so that a greyed and tagged title sorts by
            // its plain name and not by the colour markup. The preset name is used only when there
            // is no title text.
            static string Name(SyncDiskElementController e) => e.titleText != null
                ? Regex.Replace(e.titleText.text ?? "", "<[^>]*>", "")
                : e.preset?.name ?? "";
        }

        static void EnsureButton(UpgradesController uc)
        {
            string want = "Sort: " + Pretty(Order.Value);
            // Once the button exists, only its caption is kept in step with the current order.
            if (button != null)
            {
                if (label != null && label.text != want)
                    label.text = want;
                return;
            }
            // Copy an Uninstall button: a row's own, else any button on the
            // screen with that caption.
            ButtonController? src = null;
            foreach (var row in Rows(uc))
                if (row?.uninstallButton != null) { src = row.uninstallButton; break; }
            if (src == null)
                foreach (var b in uc.GetComponentsInChildren<ButtonController>(true))
                    if (b?.text != null && b.text.text.Trim().Equals("Uninstall",
                            StringComparison.OrdinalIgnoreCase)) { src = b; break; }
            // The section header the button is placed beside.
            var header = uc.installedDisksText;
            // If there is nothing to copy yet, this returns without making anything. Later calls
            // from the watcher try again, and the wait is logged once only.
            if (src == null || header == null)
            {
                if (!toldWaiting)
                {
                    toldWaiting = true;
                    Plugin.L.LogInfo($"[SORT] no button to copy yet (disks {Rows(uc).Count}, header {header != null})");
                }
                return;
            }
            button = UnityEngine.Object.Instantiate(src.gameObject, header.transform.parent);
            button.name = "DiskSortButton";
            button.SetActive(true);
            (button.GetComponent<LayoutElement>() ?? button.AddComponent<LayoutElement>()).ignoreLayout = true;
            var bc = button.GetComponent<ButtonController>();
            label = bc != null && bc.text != null ? bc.text : button.GetComponentInChildren<TextMeshProUGUI>(true);
            Button? clickTarget = bc != null && bc.button != null ? bc.button : button.GetComponentInChildren<Button>(true);
            // The copied controller is switched off so that its own behaviour does not act on the
            // copy. The click is handled only through the Button wired below.
            if (bc != null) bc.enabled = false;
            var rt = button.GetComponent<RectTransform>();

            // Level with the header
            var sect = header.rectTransform;
            rt.anchorMin = new Vector2(0.5f, sect.anchorMin.y);
            rt.anchorMax = new Vector2(0.5f, sect.anchorMax.y);
            rt.pivot = new Vector2(0.5f, sect.pivot.y);
            rt.localScale = Vector3.one;

            // The header's font size, with the width sized to the longest caption.
            float wide = 240f;
            if (label != null)
            {
                label.enableAutoSizing = false;
                label.fontSize = header.fontSize;
                label.alignment = TMPro.TextAlignmentOptions.Center;
                // Its own longest caption.
                wide = label.GetPreferredValues("Sort: least upgraded").x + 30f;
                label.text = want;
            }
            rt.sizeDelta = new Vector2(wide, Mathf.Min(sect.rect.height, header.fontSize * 1.15f));
            if (label != null) label.color = header.color;

            rt.anchoredPosition = new Vector2(0, sect.anchoredPosition.y);
            // The height is cut to 42% of the header-based height. For a 30 pt header in a taller
            // section, 34.5 becomes about 14.5.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, rt.sizeDelta.y * 0.42f);
            // Switch the button on and wire it here, replacing whatever click
            // handlers the copy brought along.
            if (clickTarget != null)
            {
                clickTarget.interactable = true;
                // A fresh event drops the listeners copied from the Uninstall button, so a click
                // only changes the order.
                clickTarget.onClick = new Button.ButtonClickedEvent();
                clickTarget.onClick.AddListener(new System.Action(() =>
                {
                    // Clicks that come within 0.35 s of the last accepted one are ignored, so a
                    // double-fired click advances the order only once.
                    if (Time.unscaledTime - lastClick < 0.35f) return;
                    lastClick = Time.unscaledTime;
                    // The modulo of 5 covers the five orders and wraps back to the first after the
                    // last, assuming the enum values run 0 to 4.
                    Order.Value = (DiskOrder)(((int)Order.Value + 1) % 5);
                    Plugin.L.LogInfo($"[SORT] order {Order.Value}");
                    Apply(UpgradesController.Instance);
                }));
            }
            Plugin.L.LogInfo($"[SORT] sort button made from {src.gameObject.name}, size {rt.sizeDelta}, header text height {sect.rect.height}");
        }

        static void FitFrame(RectTransform rt)
        {
            try
            {
                // Measure how high the images under the box are drawn, and
                // size the box so the drawn frame comes out at FrameHeight.
                float lo = float.MaxValue, hi = float.MinValue;
                var corners = new Vector3[4];
                foreach (var g in rt.GetComponentsInChildren<Image>(true))
                {
                    if (g == null || !g.enabled) continue;
                    g.rectTransform.GetWorldCorners(corners);
                    foreach (var c in corners)
                    {
                        float y = rt.InverseTransformPoint(c).y;
                        lo = Mathf.Min(lo, y);
                        hi = Mathf.Max(hi, y);
                    }
                }
                // No enabled image means there is nothing to measure, so the box is left as it is.
                if (lo == float.MaxValue) return;
                float drawn = hi - lo;
                float over = drawn - rt.rect.height;
                // The box is shrunk by however far the drawn images reach past it, but never below
                // 4. A frame drawn 34 high on a 30 box gives 26 - 4 = 22.
                float height = Mathf.Max(4f, FrameHeight - over);
                Plugin.L.LogInfo($"[SORT] frame drawn {drawn:0.0} high on a box of {rt.rect.height:0.0}, box set to {height:0.0}");
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
            }
            catch (Exception ex) { Plugin.L.LogWarning("[SORT] fit: " + ex.Message); }
        }

        /// <summary>
        /// A row counts as installed when its state is anything but the enum's default value.
        /// </summary>
        static bool IsInstalled(SyncDiskElementController e)
            => e.upgrade != null && e.upgrade.state != default(UpgradesController.SyncDiskState);
    }

    // Sort whenever the list is rebuilt
    [HarmonyLib.HarmonyPatch(typeof(UpgradesController), "UpdateUpgrades")]
    static class SortAfterUpdate
    {
        static void Postfix(UpgradesController __instance) => DiskSorter.Apply(__instance);
    }

    // A component that checks twice a second, so the sort does not depend on
    // the game calling anything patched: it acts when the rows appear or
    // their count changes, and until the button has been made.
    public class SortWatch : MonoBehaviour
    {
        static bool told;
        float next;
        int lastCount = -1;

        // The constructor IL2CPP types need to wrap the object
        public SortWatch(System.IntPtr ptr) : base(ptr) { }

        void Update()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            try
            {
                var uc = UpgradesController.Instance;
                // Resetting the count makes the next appearance of rows count as a change.
                if (uc == null) { lastCount = -1; return; }
                // Redo the marks every time while the screen is open.
                if (uc.isOpen) InstalledMark.Rows(uc);
                int n = DiskSorter.Rows(uc).Count;
                if (n <= 0) { lastCount = -1; return; }
                // Go again until the button is there, even if the count has
                // not changed.
                if (n == lastCount && DiskSorter.HasButton) return;
                if (!told)
                {
                    told = true;
                    Plugin.L.LogInfo($"[SORT] screen found with {n} rows ({uc.spawnedDisks?.Count ?? -1} in the list)");
                }
                lastCount = n;
                DiskSorter.Apply(uc);
            }
            catch { }
        }

    }

    // And when the screen opens, in case the rows are already there.
    [HarmonyLib.HarmonyPatch(typeof(UpgradesController), "OpenUpgrades")]
    static class SortOnOpen
    {
        static void Postfix(UpgradesController __instance) => DiskSorter.Apply(__instance);
    }

    // Greys the title of a row whose disk is not installed in that row but is
    // installed already, and tags it as such.
    static class InstalledMark
    {
        const string Tag = "(already installed)";
        static int logged;
        internal static void Rows(UpgradesController uc)
        {
            if (!Plugin.MarkInstalled.Value) return;
            foreach (var e in DiskSorter.Rows(uc))
            try
            {
                if (e == null || e.titleText == null || e.preset == null) continue;
                // Only rows whose own disk is not installed.
                if (e.upgrade == null || e.upgrade.state != default(UpgradesController.SyncDiskState))
                    continue;
                string cur = e.titleText.text ?? "";
                // A title that already carries the tag is left alone, which keeps the marking from
                // stacking.
                if (cur.Contains(Tag) || !ShopLabel.Installed(e.preset)) continue;
                e.titleText.text =
                    "<color=#8C8C8C>" + cur + "</color> " +
                    "<color=#E0B040>" + Tag + "</color>";
                // Only the first six markings are logged, to keep the log short.
                if (logged < 6) { logged++; Plugin.L.LogInfo("[LIST] marked already installed: " + e.preset.name); }
            }
            catch { }
        }
    }
    internal class TrackedWindow
    {
        internal InfoWindow? Window;
        internal SyncDiskPreset Disk = null!;
        internal string Body = null!;
    }


}
