/*
 * Ties the disk-text swap to the window lifecycle. The Setup prefix registers each inspect window
 * showing a sync disk in InspectText.Tracked, keyed by the window's native pointer. It builds that
 * disk's body there, before Setup runs, so the body already exists when the game composes the
 * window text. Setup and SetName postfixes replace the placeholder title. The ConstructContent and
 * LoadContent patches open and close a scope around content building, so the ComposeText postfix
 * can tell which window it is filling and swap the generic body for that window's own body.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoDDiskLabels
{
    // Builds the body for an inspected sync disk before Setup, keyed by the window
    // instance, and replaces the placeholder title once Setup has finished.
    [HarmonyPatch(typeof(InfoWindow), "Setup", new Type[] { typeof(WindowStylePreset), typeof(Evidence), typeof(Il2CppSystem.Collections.Generic.List<Evidence.DataKey>), typeof(bool), typeof(Interactable), typeof(Case), typeof(Case.CaseElement), typeof(bool) })]
    public static class InspectSetupPatch
    {
        private static void Prefix(InfoWindow __instance, Interactable newInteractable)
        {
            try
            {
                // The native pointer identifies the window. Every patch here and in InspectText
                // uses it as the same dictionary key.
                long key = __instance.Pointer.ToInt64();
                if (newInteractable != null && newInteractable.syncDisk != null)
                {
                    SyncDiskPreset disk = newInteractable.syncDisk;
                    // The body is built now, in the prefix, because Setup itself composes the
                    // window text and the ComposeText patch needs the body already stored.
                    TrackedWindow tw = new TrackedWindow { Window = __instance, Disk = disk, Body = InspectText.BuildBody(disk) };
                    InspectText.Tracked[key] = tw;
                    // Also records this window as the most recent one, which CurrentBody falls
                    // back on outside a content scope.
                    InspectText.MarkLast(tw);
                }
                else InspectText.Tracked.Remove(key);
            }
            catch (Exception e) { Plugin.L.LogWarning("[SDL] inspect prefix failed: " + e.GetType().Name + " " + e.Message); }
        }

        private static void Postfix(InfoWindow __instance)
        {
            try
            {
                long key = __instance.Pointer.ToInt64();
                TrackedWindow tw;
                // Windows not registered by the prefix, meaning anything other than a sync disk,
                // are left alone.
                if (!InspectText.Tracked.TryGetValue(key, out tw)) return;
                Plugin.L.LogInfo("[SDL] inspect on disk " + tw.Disk.name);
                InspectText.ApplyTitle(__instance, tw.Disk);
            }
            catch (Exception e) { Plugin.L.LogWarning("[SDL] inspect postfix failed: " + e.GetType().Name + " " + e.Message); }
        }
    }

    // SetName can write the placeholder title again, so it is replaced here as well.
    [HarmonyPatch(typeof(InfoWindow), "SetName")]
    public static class InspectSetNamePatch
    {
        private static void Postfix(InfoWindow __instance)
        {
            try
            {
                long key = __instance.Pointer.ToInt64();
                TrackedWindow tw;
                if (!InspectText.Tracked.TryGetValue(key, out tw)) return;
                InspectText.ApplyTitle(__instance, tw.Disk);
            }
            catch (Exception e) { Plugin.L.LogWarning("[SDL] SetName postfix failed: " + e.GetType().Name); }
        }
    }

    [HarmonyPatch(typeof(WindowContentController), "ConstructContent")]
    public static class InspectConstructPatch
    {
        /// <summary>
        /// Marks the window whose content is being built, so CurrentBody returns that window's body
        /// rather than the most recently opened one.
        /// </summary>
        private static void Prefix(WindowContentController __instance) { InspectText.EnterScope(__instance); }
        /// <summary>
        /// Each Prefix is paired with this Postfix so that the scope depth returns to where it was.
        /// </summary>
        private static void Postfix() { InspectText.ExitScope(); }
    }

    [HarmonyPatch(typeof(WindowContentController), "LoadContent")]
    public static class InspectLoadContentPatch
    {
        /// <summary>
        /// Same bracket as for ConstructContent, because content can also be loaded through this
        /// route.
        /// </summary>
        private static void Prefix(WindowContentController __instance) { InspectText.EnterScope(__instance); }
        private static void Postfix() { InspectText.ExitScope(); }
    }

    // The window text is built with Strings.ComposeText, so the generic body is
    // swapped for the disk's own body here.
    [HarmonyPatch(typeof(Strings), "ComposeText")]
    public static class InspectComposePatch
    {
        private static int logged;

        private static void Postfix(ref string __result)
        {
            try
            {
                if (__result == null) return;
                // The check is an ordinal substring match, so the generic sentence is caught even
                // inside a longer composed text.
                bool generic = __result.IndexOf(InspectText.GenericBody, StringComparison.Ordinal) >= 0;
                // Only results that look disk-related are logged, to keep the diagnostic output
                // short.
                if (InspectText.Diag && (generic || __result.IndexOf("DNA", StringComparison.Ordinal) >= 0 || __result.IndexOf("ync disk", StringComparison.OrdinalIgnoreCase) >= 0))
                    InspectText.DiagLog("ComposeText result (generic " + generic + ", " + InspectText.BodyState() + "): " + InspectText.Short(__result));
                if (!generic) return;
                string body = InspectText.CurrentBody();
                if (body == null)
                {
                    if (InspectText.Diag) InspectText.DiagLog("ComposeText: generic text but no body to put in");
                    return;
                }
                // The whole result is replaced, not just the generic sentence, so any other text
                // composed around it is dropped.
                __result = body;
                if (logged < 8) { logged++; Plugin.L.LogInfo("[SDL] REPLACED generic text via ComposeText, chars=" + body.Length); }
            }
            catch (Exception) { }
        }
    }
}
