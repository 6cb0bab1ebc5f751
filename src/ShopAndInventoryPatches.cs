using System;
using HarmonyLib;

namespace SoDDiskLabels;

public enum DiskOrder { Newest, Oldest, Name, MostUpgraded, LeastUpgraded }

// Shop box panel: after the game sets a button's text, the disk's real name is
// put in and the tooltip is refreshed.
[HarmonyPatch(typeof(ShopSelectButtonController), "UpdateButtonText")]
public static class ShopTextPatch
{
    static void Postfix(ShopSelectButtonController __instance)
    {
        ShopLabel.Apply(__instance);
        ShopTip.Apply(__instance);
        InstalledBadge.ApplyShop(__instance);
    }
}

// The Shop panel label: replace the generic word (or, in sell mode, the name the
// game gave the sold item) with the real name of the disk this button buys or sells.
static class ShopLabel
{
    static int logged;

    // Appended to the greyed-out text of a disk that is already installed.
    const string Tag = " <color=#E0B040>(installed)</color>";
    static int marks;

    internal static void Apply(ShopSelectButtonController b)
    {
        try
        {
            if (b == null) return;
            SyncDiskPreset disk = b.syncDisk;
            // In sell mode the button has no preset, so the disk comes from the item being sold.
            if (disk == null && b.sellInteractable != null) disk = b.sellInteractable.syncDisk;
            if (disk == null) return;
            string niceName = InspectText.DiskName(disk);
            if (niceName == null) return;

            object component = InspectText.Prop(b, "text");
            if (component == null) return;
            string txt = InspectText.Prop(component, "text") as string;
            if (string.IsNullOrEmpty(txt)) return;

            // A text already holding the real name is not replaced again, though the installed
            // mark may still be needed.
            if (txt.Contains(niceName)) { Mark(b, disk, component, txt); return; }   // already has it

            string sellName = null;
            try { if (b.sellInteractable != null) sellName = b.sellInteractable.GetName(); } catch { }

            string replaced = null;
            // The sold item's own name is tried first, then the spellings of the generic word;
            // only the first match is replaced.
            string[] probes = { sellName, "SyncDisk", "Sync Disk", "Sync disk" };
            for (int i = 0; i < probes.Length; i++)
            {
                string p = probes[i];
                if (string.IsNullOrEmpty(p) || !txt.Contains(p)) continue;
                replaced = txt.Replace(p, niceName);
                break;
            }

            if (logged < 12)
            {
                logged++;
                Plugin.L.LogInfo("[SHOP] " + (b.sellMode ? "sell" : "buy") + " '" + txt.Replace("\n", " ") + "' -> " + (replaced == null ? "no generic name found" : "'" + replaced.Replace("\n", " ") + "'"));
            }
            if (replaced != null) InspectText.SetProp(component, "text", replaced);
            // The mark is applied to the text as it now stands so the grey colour wraps the real
            // name.
            Mark(b, disk, component, replaced ?? txt);
        }

        catch (Exception ex) { Plugin.L.LogWarning("[SHOP] label failed: " + ex.GetType().Name + " " + ex.Message); }
    }

    // Greys out and stamps a buy button whose disk you already have. Only in buy mode.
    static void Mark(ShopSelectButtonController b, SyncDiskPreset disk, object txt, string cur)
    {
        if (b.sellMode || !Plugin.MarkInstalled.Value) return;
        // The tag is the guard against wrapping the text in grey again each time UpdateButtonText
        // runs.
        if (cur.Contains("(installed)")) return;
        if (!Installed(disk)) return;
        // Grey out the text and append the tag.
        string dim = "<color=#8C8C8C>" + cur + "</color>" + Tag;
        InspectText.SetProp(txt, "text", dim);
        if (marks < 6) { marks++; Plugin.L.LogInfo("[SHOP] marked installed: " + disk.name); }
    }

    internal static bool Installed(SyncDiskPreset disk)
    {
        try
        {
            UpgradesController u = UpgradesController.Instance;
            if (u == null || u.upgrades == null || disk == null) return false;
            Il2CppSystem.Collections.Generic.List<UpgradesController.Upgrades>.Enumerator e = u.upgrades.GetEnumerator();
            while (e.MoveNext())
            {
                UpgradesController.Upgrades up = e.Current;
                // Any state but notInstalled counts as having the disk.
                if (up == null || up.state == UpgradesController.SyncDiskState.notInstalled) continue;
                SyncDiskPreset p = up.preset ?? up.GetPreset();
                if (p == null) continue;
                // Matching on the preset name as well as the pointer covers separate wrapper
                // objects for the same preset.
                if (p.Pointer == disk.Pointer || p.name == disk.name) return true;
            }
        }
        catch { }
        // Any failure in reading upgrades counts as not installed, so the button is left unmarked.
        return false;
    }
}

// Shop tooltip: the disk's effects, built by InspectText.BuildBody, the same body the Inspect window uses.
static class ShopTip
{
    static int logged;
    internal static void Apply(ShopSelectButtonController b)
    {
        try
        {
            if (b == null || b.tooltip == null) return;
            SyncDiskPreset disk = b.syncDisk;
            if (disk == null && b.sellInteractable != null) disk = b.sellInteractable.syncDisk;
            if (disk == null) return;
            string body = InspectText.BuildBody(disk);
            if (string.IsNullOrEmpty(body)) return;
            TooltipController t = b.tooltip;
            // The early return skips rewriting a tooltip that already shows this body as raw text.
            if (t.mainText == body && !t.useMainDictionaryEntry) return;
            // The dictionary entry is switched off so the raw body is shown, and the detail text
            // is cleared so the game's generic detail does not show below it.
            t.useMainDictionaryEntry = false;
            t.mainText = body;
            t.useDetailDictionaryEntry = false;
            t.detailText = "";
            if (logged < 6) { logged++;
                Plugin.L.LogInfo("[SHOP] tooltip " + disk.name + ": " + body.Length + " chars"); }
        }
        catch (Exception ex) { Plugin.L.LogWarning("[SHOP] tooltip failed: " + ex.GetType().Name + " " + ex.Message); }
    }
}

// The Shop tooltip has a raw-text slot, so the body goes in with the dictionary entry switched off.
[HarmonyPatch(typeof(ShopSelectButtonController), "UpdateTooltip")]
public static class ShopTooltipPatch
{
    static void Postfix(ShopSelectButtonController __instance) { ShopTip.Apply(__instance); }
}

[HarmonyPatch(typeof(InventorySquareController), "OnUpdateContent")]
public static class UpdateContentPatch
{
    static void Postfix(InventorySquareController __instance) { Labeler.Apply(__instance, "OnUpdateContent"); }
}

[HarmonyPatch(typeof(InventorySquareController), "Setup")]
public static class SetupPatch
{
    static void Postfix(InventorySquareController __instance) { Labeler.Apply(__instance, "Setup"); }
}

[HarmonyPatch(typeof(InventorySquareController), "OnHoverStart")]
public static class HoverStartPatch
{
    static void Postfix(InventorySquareController __instance) { Labeler.Apply(__instance, "OnHoverStart"); }
}

[HarmonyPatch(typeof(InventorySquareController), "OnHoverEnd")]
public static class HoverEndPatch
{
    static void Postfix(InventorySquareController __instance) { Labeler.Apply(__instance, "OnHoverEnd"); }
}
