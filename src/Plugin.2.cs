using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;

namespace SoDDiskLabels;

[BepInPlugin("alnotra.sod.disklabels", "Sync Disk Labels", VER)]
public class Plugin : BasePlugin
{
    internal static ManualLogSource L;
    public const string VER = "1.3.0";
    internal static ConfigEntry<bool> MarkInstalled;

    public override void Load()
    {
        L = Log;
        // Sorting
        DiskSorter.Bind(Config);
        MarkInstalled = Config.Bind("Shop", "MarkInstalled", true,
            "In a shop's buy list, grey out and mark sync disks you already have installed.");


        try
        {
            // Failing sorting patches are logged and skipped so the labels still load.
            Harmony.CreateAndPatchAll(typeof(SortAfterUpdate));
            Harmony.CreateAndPatchAll(typeof(SortOnOpen));
            AddComponent<SortWatch>();
        }
        catch (Exception ex) { L.LogWarning("[SORT] patch failed: " + ex.Message); }

        Harmony.CreateAndPatchAll(typeof(UpdateContentPatch));
        Harmony.CreateAndPatchAll(typeof(SetupPatch));
        Harmony.CreateAndPatchAll(typeof(HoverStartPatch));
        Harmony.CreateAndPatchAll(typeof(HoverEndPatch));
        Harmony.CreateAndPatchAll(typeof(InspectSetupPatch));
        Harmony.CreateAndPatchAll(typeof(InspectSetNamePatch));

        // Shop box panel: the generic "SyncDisk" button word.
        try
        {
            Harmony.CreateAndPatchAll(typeof(ShopTextPatch));
            Harmony.CreateAndPatchAll(typeof(ShopTooltipPatch));
        }
        catch (Exception ex) { L.LogWarning("[SHOP] patch failed: " + ex.GetType().Name + " " + ex.Message); }

        // The text patches hook Strings, which the whole game calls; a failure there is logged and
        // leaves the other hooks in place.
        try
        {
            Harmony.CreateAndPatchAll(typeof(InspectComposePatch));
            Harmony.CreateAndPatchAll(typeof(InspectGetPatch));
            Harmony.CreateAndPatchAll(typeof(InspectConstructPatch));
            Harmony.CreateAndPatchAll(typeof(InspectLoadContentPatch));
        }
        catch (Exception ex) { L.LogWarning("[SDL] text patches failed: " + ex.GetType().Name + " " + ex.Message); }
        L.LogInfo("Sync Disk Labels " + VER + " loaded, 5 hooks registered, text patches on.");
    }
}

public enum DiskOrder { Newest, Oldest, Name, MostUpgraded, LeastUpgraded }

// Inventory squares: the game's name for a disk in the label is replaced with
// its localised name.
static class Labeler
{
    const string Dict = "evidence.syncdisks";
    static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();
    static readonly HashSet<string> FiredHooks = new HashSet<string>();
    internal static void Apply(InventorySquareController sq, string hook)
    {
        try
        {
            if (FiredHooks.Add(hook)) Plugin.L.LogInfo("[LABEL] hook " + hook + " fired for the first time");
            if (sq == null) return;
            var slot = sq.slot;
            if (slot == null) return;
            var it = slot.GetInteractable();
            if (it == null) return;
            var disk = it.syncDisk;
            if (disk == null) return;
            string dataKey = disk.name;
            string nice = Lookup(dataKey);
            if (nice == null) return;

            // The label is read by reflection and changed only when it holds the name the game
            // gave the item, so other text in the square is kept.
            var label = GetProp(sq, "text");
            if (label == null) return;
            var p = label.GetType().GetProperty("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (p == null || !p.CanWrite) return;
            string txt = p.GetValue(label, null) as string;
            string gameName = it.GetName();

            // Only the game's own name is swapped; if the label does not contain it, for instance
            // after an earlier swap, nothing changes.
            if (string.IsNullOrEmpty(txt) || string.IsNullOrEmpty(gameName) || !txt.Contains(gameName)) return;
            p.SetValue(label, txt.Replace(gameName, nice), null);
        }
        catch (Exception ex)
        {
            Plugin.L.LogWarning("[LABEL] error in " + hook + ": " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    static string Lookup(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        string cached;
        if (Cache.TryGetValue(key, out cached)) return cached;
        string raw = null;
        try { raw = Strings.Get(Dict, key, Strings.Casing.asIs, false, true, false, null); }
        catch (Exception ex) { Plugin.L.LogWarning("[LABEL] Strings.Get threw for " + key + ": " + ex.GetType().Name + ": " + ex.Message); }

        // A result equal to or containing the key means no real entry; null is cached as well, so
        // a missing disk is looked up only once.
        string result = string.IsNullOrEmpty(raw) || raw == key || raw.Contains(key) ? null : raw;
        Cache[key] = result;
        Plugin.L.LogInfo("[LABEL] lookup " + Dict + " / " + key + " -> '" + (raw ?? "null") + "'"
            + (result == null ? " (not used, label left as is)" : ""));
        return result;
    }

    static object GetProp(object o, string prop)
    {
        if (o == null) return null;
        var pi = o.GetType().GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (pi == null) return null;
        return pi.GetValue(o, null);
    }
}

// Shop box panel: after the game sets a button's text, the disk's real name is
// put in and the tooltip is refreshed.
[HarmonyPatch(typeof(ShopSelectButtonController), "UpdateButtonText")]
public static class ShopTextPatch
{
    static void Postfix(ShopSelectButtonController __instance)
    {
        ShopLabel.Apply(__instance);
        ShopTip.Apply(__instance);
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
