/*
 * Plugin entry point. It binds the settings and applies every Harmony patch class at load. Some
 * patch groups are wrapped in try blocks that log a warning and let loading continue. Others run
 * without one, so an exception there ends Load before the patches that follow it. The text patches
 * are applied together, and the final log line reports whether they all went in.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDDiskLabels
{
    [BepInPlugin("alnotra.sod.disklabels", "Sync Disk Labels", "1.4.0")]
    public class Plugin : BasePlugin
    {
        public const string VER = "1.4.5";
        /// <summary>
        /// Set from the plugin's Log in Load. Every other class logs through it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource L;
        internal static ConfigEntry<bool> MarkInstalled;
        internal static ConfigEntry<bool> BadgeInstalled;
        public override void Load()
        {
            ConfigWatch.Start(this);
            L = Log;
            DiskSorter.Bind(Config);
            // Both settings use the key "MarkInstalled" but sit in different sections, "Inventory"
            // and "Shop". The inventory one is stored in BadgeInstalled.
            BadgeInstalled = Config.Bind("Inventory", "MarkInstalled", true,
                "In your inventory, put a small yellow triangle in the top right corner of a sync disk you already have installed.");
            MarkInstalled = Config.Bind("Shop", "MarkInstalled", true,
                "In a shop's buy list, grey out and mark sync disks you already have installed.");
            // The sort patches and the SortWatch component share one try block, so a failure skips
            // whatever remains of that group.
            try { Harmony.CreateAndPatchAll(typeof(SortAfterUpdate)); Harmony.CreateAndPatchAll(typeof(SortOnOpen)); AddComponent<SortWatch>(); }
            catch (Exception e) { L.LogWarning("[SORT] patch failed: " + e.Message); }
            Harmony.CreateAndPatchAll(typeof(UpdateContentPatch));
            Harmony.CreateAndPatchAll(typeof(SetupPatch));
            Harmony.CreateAndPatchAll(typeof(DiskNumberFix));
            try { ShopSort.Apply(new Harmony("alnotra.sod.disklabels.shopsort"), this); } catch (Exception e) { L.LogWarning("[SHOPSORT] not active: " + e.GetType().Name); }
            Harmony.CreateAndPatchAll(typeof(HoverStartPatch));
            Harmony.CreateAndPatchAll(typeof(HoverEndPatch));
            Harmony.CreateAndPatchAll(typeof(InspectSetupPatch));
            Harmony.CreateAndPatchAll(typeof(InspectSetNamePatch));
            try { Harmony.CreateAndPatchAll(typeof(ShopTextPatch)); Harmony.CreateAndPatchAll(typeof(ShopTooltipPatch)); }
            catch (Exception e) { L.LogWarning("[SHOP] patch failed: " + e.GetType().Name + " " + e.Message); }
            // Cleared when any of the four text patches fails. Those applied before the failure
            // stay in place.
            bool textOn = true;
            try {
                Harmony.CreateAndPatchAll(typeof(InspectComposePatch));
                Harmony.CreateAndPatchAll(typeof(InspectGetPatch));
                Harmony.CreateAndPatchAll(typeof(InspectConstructPatch));
                Harmony.CreateAndPatchAll(typeof(InspectLoadContentPatch));
            }
            catch (Exception e) { textOn = false; L.LogWarning("[SDL] text patches failed: " + e.GetType().Name + " " + e.Message); }
            try { Harmony.CreateAndPatchAll(typeof(LookAtPatch)); } catch (Exception e) { L.LogWarning("[LOOK] patch failed: " + e.GetType().Name + " " + e.Message); }
            // Reports the outcome of the text patches, taken from textOn.
            L.LogInfo("Sync Disk Labels " + VER + " loaded, 5 hooks registered, text patches " + (textOn ? "on." : "failed."));
        }
    }
}
