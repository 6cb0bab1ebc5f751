using System;
using HarmonyLib;

namespace SoDDiskLabels
{
    // A sync disk lying in the world: the look-at text names the disk instead of the game's
    // generic word, as Labeler does for inventory squares.
    [HarmonyPatch(typeof(InteractionController), "UpdateInteractionText")]
    public static class LookAtPatch
    {
        private static void Postfix(InteractionController __instance)
        {
            try
            {
                Interactable it = __instance.currentLookingAtInteractable;
                if (it == null || it.syncDisk == null || __instance.interactionText == null) return;
                string name = InspectText.DiskName(it.syncDisk);
                string gameName = it.GetName();
                string cur = __instance.interactionText.text;
                // Only text that holds the game's name is changed.
                if (name == null || string.IsNullOrEmpty(gameName) || string.IsNullOrEmpty(cur) || !cur.Contains(gameName)) return;
                __instance.interactionText.text = cur.Replace(gameName, name);
            }
            catch (Exception e) { Plugin.L.LogWarning("[LOOK] label failed: " + e.GetType().Name + " " + e.Message); }
        }
    }
}
