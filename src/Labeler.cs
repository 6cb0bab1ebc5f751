/*
 * Rewrites the text of inventory squares that hold a sync disk. The disk's item name is replaced
 * with the label looked up in "evidence.syncdisks", and an installed marker is appended when the
 * badge setting is on. ApplyLabel also calls InstalledBadge.Apply, so the triangle is refreshed on
 * every paint. Lookups are cached per disk name, failures included. Exceptions are logged rather
 * than thrown, so a failing square never stops the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace SoDDiskLabels
{
    internal static class Labeler
    {
        private const string Dict = "evidence.syncdisks";
        /// <summary>
        /// Caches null results as well, unlike InspectText.DiskName, so a key without a label is
        /// looked up only once.
        /// </summary>
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();
        /// <summary>
        /// Hooks that have already logged their first call.
        /// </summary>
        private static readonly HashSet<string> FiredHooks = new HashSet<string>();

        // Replaces the disk's name with its label, then marks it when it is installed.
        internal static void Apply(InventorySquareController sq, string hook)
        {
            // The label goes first, so the marker is appended after the replaced name.
            ApplyLabel(sq, hook);
            ApplyMark(sq);
        }

        private static void ApplyMark(InventorySquareController sq)
        {
            try
            {
                if (sq == null || !Plugin.BadgeInstalled.Value) return;
                var item = sq.slot != null ? sq.slot.GetInteractable() : null;
                var disk = item != null ? item.syncDisk : null;
                if (disk == null || !ShopLabel.Installed(disk)) return;
                var textComp = GetProp(sq, "text");
                if (textComp == null) return;
                var pText = textComp.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                if (pText == null || !pText.CanWrite) return;
                string cur = pText.GetValue(textComp, null) as string;
                // The Contains check keeps repeated paints of the same square from stacking the
                // marker.
                if (string.IsNullOrEmpty(cur) || cur.Contains("(installed)")) return;
                pText.SetValue(textComp, cur + " <color=#E0B040>(installed)</color>", null);
            }
            catch (Exception e) { Plugin.L.LogWarning("[LABEL] mark failed: " + e.GetType().Name + ": " + e.Message); }
        }

        private static void ApplyLabel(InventorySquareController sq, string hook)
        {
            try
            {
                if (FiredHooks.Add(hook)) Plugin.L.LogInfo("[LABEL] hook " + hook + " fired for the first time");
                if (sq == null) return;
                // The badge is updated before any of the early returns below, even when no label
                // is found.
                InstalledBadge.Apply(sq);
                var slot = sq.slot;
                if (slot == null) return;
                var item = slot.GetInteractable();
                if (item == null) return;

                var disk = item.syncDisk;
                if (disk == null) return;
                string label = Lookup(disk.name);
                if (label == null) return;

                var t = GetProp(sq, "text");
                if (t == null) return;
                var pText = t.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                if (pText == null || !pText.CanWrite) return;

                string cur = pText.GetValue(t, null) as string;
                string itemName = item.GetName();
                // The swap needs the current text to contain the item name. Every occurrence of
                // the name is replaced.
                if (string.IsNullOrEmpty(cur) || string.IsNullOrEmpty(itemName) || !cur.Contains(itemName)) return;

                pText.SetValue(t, cur.Replace(itemName, label), null);
            }
            catch (Exception e) { Plugin.L.LogWarning("[LABEL] error in " + hook + ": " + e.GetType().Name + ": " + e.Message); }
        }

        private static string Lookup(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string cached;
            if (Cache.TryGetValue(key, out cached)) return cached;

            string real = null;
            try { real = Strings.Get(Dict, key, Strings.Casing.asIs, false, true, false, null); }
            catch (Exception e) { Plugin.L.LogWarning("[LABEL] Strings.Get threw for " + key + ": " + e.GetType().Name + ": " + e.Message); }

            // Empty text, the key itself, or text containing the key all count as no label.
            string result = (string.IsNullOrEmpty(real) || real == key || real.Contains(key)) ? null : real;
            Cache[key] = result;
            Plugin.L.LogInfo("[LABEL] lookup " + Dict + " / " + key + " -> '" + (real ?? "null") + "'" + (result == null ? " (not used, label left as is)" : ""));
            return result;
        }

        private static object GetProp(object o, string prop)
        {
            if (o == null) return null;
            // Searches public properties only, unlike InspectText.Prop.
            var p = o.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
            return p == null ? null : p.GetValue(o, null);
        }
    }
}
