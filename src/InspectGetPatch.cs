/*
 * Hooks the game's string lookup so that, when the generic sync disk text block is fetched from
 * "dds.blocks", the body built for the disk being inspected is returned in its place.
 * InspectText.CurrentBody supplies that body.
 */
using System;
using HarmonyLib;

namespace SoDDiskLabels
{
    // The generic body is a block in the game's own dictionary. Swapping the result
    // of Strings.Get covers that route.
    [HarmonyPatch(typeof(Strings), "Get")]
    public static class InspectGetPatch
    {
        private const string BlockKey = "48759cc9-e501-4dbe-b5d8-ac151c684bdc";
        private static int logged;

        private static void Postfix(string dictionary, string key, ref string __result)
        {
            try
            {
                // The diagnostic line is written for every "dds.blocks" lookup. The swap below
                // still needs the exact BlockKey entry.
                if (InspectText.Diag && dictionary == "dds.blocks")
                    InspectText.DiagLog("Get dds.blocks " + key + (key == BlockKey ? " (the sync disk block)" : "") + " (" + InspectText.BodyState() + "): " + InspectText.Short(__result));
                // Both the key and the dictionary must match, so other blocks pass through
                // unchanged.
                if (key != BlockKey || dictionary != "dds.blocks") return;
                string body = InspectText.CurrentBody();
                if (body == null)
                {
                    if (InspectText.Diag) InspectText.DiagLog("Get: sync disk block but no body to put in");
                    return;
                }
                __result = body;
                // Only the first eight swaps are logged. After that, swaps happen without a log
                // line.
                if (logged < 8) { logged++; Plugin.L.LogInfo("[SDL] REPLACED generic text via Strings.Get, chars=" + body.Length); }
            }
            catch (Exception) { }
        }
    }
}
