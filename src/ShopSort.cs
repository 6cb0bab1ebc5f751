using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace SoDDiskLabels
{
    // Orders the sync disk buttons of a shop's list by the name each shows. The disk buttons take,
    // in that order, the places that disk buttons held, and other buttons keep theirs.
    internal static class ShopSort
    {
        // Throws when the game has no such method, which Load logs as not active.
        internal static void Apply(Harmony harmony, Plugin plugin)
        {
            var target = AccessTools.Method(typeof(BuyInterfaceController), "UpdateElements");
            if (target == null) throw new MissingMethodException("BuyInterfaceController", "UpdateElements");
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(ShopSort), nameof(Postfix)));
            plugin.Log.LogInfo("[SHOPSORT] shop lists sorted by name");
        }

        private static void Postfix(BuyInterfaceController __instance)
        {
            try
            {
                var buttons = __instance.GetComponentsInChildren<ShopSelectButtonController>(true)
                    .OrderBy(b => b.transform.GetSiblingIndex()).ToList();
                var places = buttons.Select(b => b.transform.GetSiblingIndex()).ToList();
                var disks = new Queue<ShopSelectButtonController>(buttons.Where(b => Disk(b) != null)
                    .OrderBy(b => InspectText.DiskName(Disk(b)) ?? Disk(b).name, StringComparer.OrdinalIgnoreCase));
                if (disks.Count < 2) return;
                // Each place keeps its kind: a disk button's place goes to the next disk by name.
                var order = buttons.Select(b => Disk(b) != null ? disks.Dequeue() : b).ToList();
                for (int i = 0; i < order.Count; i++) order[i].transform.SetSiblingIndex(places[i]);
            }
            catch (Exception e) { Plugin.L.LogWarning("[SHOPSORT] " + e.GetType().Name + " " + e.Message); }
        }

        // In sell mode the disk comes from the item being sold.
        private static SyncDiskPreset Disk(ShopSelectButtonController b)
            => b.syncDisk ?? (b.sellInteractable != null ? b.sellInteractable.syncDisk : null);
    }
}
