using System;
using HarmonyLib;

namespace SoDDiskLabels
{
    // A row title on the sync disk screen can still carry the numeric key prefix ("187_309_True_").
    // It is stripped, so the row reads as the disk's name and the Name order sorts by it.
    [HarmonyPatch(typeof(SyncDiskElementController), "Setup")]
    public static class DiskNumberFix
    {
        private static void Postfix(SyncDiskElementController __instance)
        {
            try
            {
                var t = __instance.titleText;
                // A title without the prefix is left as it is.
                if (t == null || string.IsNullOrEmpty(t.text) || !InspectText.KeyPrefix.IsMatch(t.text)) return;
                t.text = InspectText.KeyPrefix.Replace(t.text, "");
            }
            catch (Exception e) { Plugin.L.LogWarning("[LIST] number fix failed: " + e.GetType().Name + " " + e.Message); }
        }
    }
}
