/*
 * Checks that loading the plugin puts a postfix on each listed game method, logs the loaded line
 * with no failure message, and creates exactly one SortWatch. It also checks that the sort order
 * is read again from the config file while the game runs.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using HarmonyLib;
using SoDDiskLabels;
using UnityEngine;
using Xunit;

public class LoadTests
{
    public LoadTests() => World.Start();

    [Fact]
    public void Load_patches_the_game_and_logs_loaded()
    {
        string log = World.Log.ToString();
        Assert.Contains("[Info   :Sync Disk Labels] Sync Disk Labels 1.4.5 loaded", log);
        Assert.DoesNotContain("patch failed", log);
        Assert.DoesNotContain("not active", log);
        Assert.DoesNotContain("text patches failed", log);
        (System.Type type, string method)[] patched =
        {
            (typeof(InventorySquareController), "Setup"), (typeof(InventorySquareController), "OnUpdateContent"),
            (typeof(InventorySquareController), "OnHoverStart"), (typeof(InventorySquareController), "OnHoverEnd"),
            (typeof(ShopSelectButtonController), "UpdateButtonText"), (typeof(ShopSelectButtonController), "UpdateTooltip"),
            (typeof(BuyInterfaceController), "UpdateElements"), (typeof(InfoWindow), "Setup"), (typeof(InfoWindow), "SetName"),
            (typeof(WindowContentController), "ConstructContent"), (typeof(WindowContentController), "LoadContent"),
            (typeof(Strings), "Get"), (typeof(Strings), "ComposeText"), (typeof(UpgradesController), "OpenUpgrades"),
            (typeof(UpgradesController), "UpdateUpgrades"), (typeof(SyncDiskElementController), "Setup"),
            (typeof(InteractionController), "UpdateInteractionText"),
        };
        // Every method in the list must have at least one postfix applied.
        foreach (var (type, method) in patched)
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(type, method))!.Postfixes);
        Assert.Single(Object.FindObjectsOfType<SortWatch>());

        var square = new GameObject("Square").AddComponent<InventorySquareController>();
        square.Setup(new InventorySlot { interactable = World.Item(World.Disk("Loaded Disk")) });
        Assert.Equal("Loaded Disk", square.text.text);
    }

    [Fact]
    public void Order_edited_in_the_cfg_while_running_is_the_order_of_the_next_sort()
    {
        DiskSorter.Order.Value = DiskOrder.Oldest;
        World.Own((World.Disk("Bravo"), true, 0), (World.Disk("alpha"), true, 0));
        string path = World.Plugin.Config.ConfigFilePath;
        // Rewrites the saved setting in the file rather than through the entry, so the value
        // changes only if the running config picks up the file edit.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Order = Oldest", "Order = Name"));
        // Polls every 20 ms for up to five seconds until the entry reads Name. If it times out,
        // the sort below runs with Oldest and the title check fails.
        var clock = Stopwatch.StartNew();
        while (DiskSorter.Order.Value != DiskOrder.Name && clock.ElapsedMilliseconds < 5000) Thread.Sleep(20);

        World.Screen.UpdateUpgrades();
        // Name order ignores case, so lowercase alpha comes ahead of Bravo even though it was
        // owned second.
        Assert.Equal(new[] { "alpha", "Bravo" }, World.Titles());
    }
}
