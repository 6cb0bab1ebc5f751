/*
 * Checks the sync disk upgrades screen. Rows are reordered by the chosen DiskOrder into the slots
 * the rows already held, and a watcher sorts rows that appear later. A sort button cycles the
 * order and saves it, second copies of an installed disk are greyed and tagged, and key prefixes
 * are cut from row titles. World.Own takes each disk with whether it is installed and a number
 * that the upgrade orders rank by.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using SoDDiskLabels;
using UnityEngine;
using Xunit;

public class ScreenTests
{
    public ScreenTests() => World.Start();

    /// <summary>
    /// Advances the clock 0.4 s before invoking so the click is not dropped as a repeat; an
    /// immediate second invoke is ignored.
    /// </summary>
    private static void Click(ButtonController button)
    {
        Time.Frame(0.4f);
        button.button.onClick.Invoke();
    }

    [Fact]
    public void Rows_are_sorted_by_each_order_into_the_places_they_held()
    {
        SyncDiskPreset a = World.Disk("charlie"), b = World.Disk("Alpha"), c = World.Disk("<b>bravo</b>"), d = World.Disk("Delta");
        World.Own((a, true, 1), (b, true, 3), (c, true, 1), (d, false, 5));
        // The uninstalled Delta stays last under every order. Ties on the upgrade number keep
        // newest first (c before a), and Name ignores the bold tags around bravo.
        var expected = new (DiskOrder, SyncDiskPreset[])[]
        {
            (DiskOrder.Newest, new[] { c, b, a, d }), (DiskOrder.Oldest, new[] { a, b, c, d }),
            (DiskOrder.Name, new[] { b, c, a, d }), (DiskOrder.MostUpgraded, new[] { b, c, a, d }),
            (DiskOrder.LeastUpgraded, new[] { c, a, b, d }),
        };
        foreach (var (order, disks) in expected)
        {
            DiskSorter.Order.Value = order;
            World.Screen.UpdateUpgrades();
            var rows = World.Screen.list.GetComponentsInChildren<SyncDiskElementController>(false);
            Assert.Equal(disks, rows.Select(r => r.preset));
            // Rows take the positions the old rows had, 60 apart from the top, whichever disk
            // lands in them.
            Assert.Equal(new[] { 0f, -60f, -120f, -180f }, rows.Select(r => r.rect.anchoredPosition.y));
        }
    }

    [Fact]
    public void Rows_in_the_state_of_the_top_row_stay_ahead()
    {
        SyncDiskPreset a = World.Disk("Alpha"), b = World.Disk("Bravo"), c = World.Disk("Charlie");
        // The top row is the not-installed Charlie, so the not-installed rows are sorted ahead by
        // name and the installed Alpha follows them.
        World.Own((c, false, 0), (a, true, 0), (b, false, 0));
        DiskSorter.Order.Value = DiskOrder.Name;
        World.Screen.UpdateUpgrades();
        Assert.Equal(new[] { "Bravo", "Charlie", "Alpha" }, World.Titles());
    }

    [Fact]
    public void The_watcher_sorts_rows_that_appear_and_nothing_is_sorted_when_disabled()
    {
        World.Own();
        World.Screen.UpdateUpgrades();
        Time.Frame(0.5f);
        DiskSorter.Order.Value = DiskOrder.Name;
        World.Own((World.Disk("Zulu"), true, 0), (World.Disk("Yankee"), true, 0), (World.Disk("Xray"), true, 0));
        DiskSorter.Enabled.Value = false;
        try
        {
            // With sorting off, opening the screen keeps the owning order and the button does not
            // show the new order.
            DiskSorter.Order.Value = DiskOrder.Oldest;
            World.Screen.OpenUpgrades();
            Assert.Equal(new[] { "Zulu", "Yankee", "Xray" }, World.Titles());
            Assert.NotEqual("Sort: oldest", World.SortButton()?.text.text);
        }
        finally { DiskSorter.Enabled.Value = true; }
        DiskSorter.Order.Value = DiskOrder.Name;
        // UpdateUpgrades is not called here; half a second of frames lets the watcher find the new
        // rows and sort them by Name.
        Time.Frame(0.5f);
        Assert.Equal(new[] { "Xray", "Yankee", "Zulu" }, World.Titles());
    }

    [Fact]
    public void A_click_on_the_sort_button_moves_to_the_next_order_saves_it_and_sorts()
    {
        World.Own((World.Disk("Bravo"), true, 0), (World.Disk("Alpha"), true, 0));
        DiskSorter.Order.Value = DiskOrder.Oldest;
        World.Screen.OpenUpgrades();
        var button = World.SortButton()!;
        Assert.Equal("Sort: oldest", button.text.text);
        Assert.Same(World.Screen.installedDisksText.transform.parent, button.transform.parent);

        Click(button);
        Assert.Equal(DiskOrder.Name, DiskSorter.Order.Value);
        Assert.Equal("Sort: name", button.text.text);
        Assert.Equal(new[] { "Alpha", "Bravo" }, World.Titles());
        // Keeps the static entries and binds a fresh ConfigFile on the same path to prove the
        // clicked order was written to the file. The entries are then put back so later tests use
        // the plugin's own.
        var (enabled, order) = (DiskSorter.Enabled, DiskSorter.Order);
        DiskSorter.Bind(new ConfigFile(World.Plugin.Config.ConfigFilePath));
        Assert.Equal(DiskOrder.Name, DiskSorter.Order.Value);
        (DiskSorter.Enabled, DiskSorter.Order) = (enabled, order);
    }

    [Fact]
    public void Clicks_wrap_a_second_click_is_ignored_and_the_uninstall_button_is_untouched()
    {
        var upgrade = World.Disk("Alpha");
        World.Own((upgrade, true, 0), (World.Disk("Bravo"), true, 0));
        World.Screen.OpenUpgrades();
        var button = World.SortButton()!;
        DiskSorter.Order.Value = DiskOrder.LeastUpgraded;
        Click(button);
        button.button.onClick.Invoke();
        // LeastUpgraded is the last order, so the one accepted click wraps to Newest.
        Assert.Equal(DiskOrder.Newest, DiskSorter.Order.Value);
        Assert.Single(World.Screen.GetComponentsInChildren<ButtonController>(true), b => b.name == "DiskSortButton");
        // Sorting only moves rows, so every disk is still installed after the clicks.
        Assert.All(World.Screen.upgrades.Cast(), u => Assert.Equal(UpgradesController.SyncDiskState.installed, u.state));

        var row = World.Screen.spawnedDisks.Cast().First(r => r.preset == upgrade);
        Assert.Equal("Uninstall", row.uninstallButton.text.text);
        row.uninstallButton.button.onClick.Invoke();
        Assert.Equal(UpgradesController.SyncDiskState.notInstalled, row.upgrade!.state);
    }

    [Fact]
    public void A_row_of_a_disk_installed_elsewhere_is_greyed_and_tagged_once()
    {
        SyncDiskPreset owned = World.Disk("Alpha"), loose = World.Disk("Bravo");
        // The same preset owned twice, once installed and once not, gives a second row that is
        // greyed and tagged as already installed.
        World.Own((owned, true, 0), (owned, false, 0), (loose, false, 0));
        DiskSorter.Order.Value = DiskOrder.Oldest;
        World.Screen.OpenUpgrades();
        for (int i = 0; i < 4; i++) Time.Frame(0.5f);
        Assert.Equal(new[] { "Alpha", "<color=#8C8C8C>Alpha</color> <color=#E0B040>(already installed)</color>", "Bravo" }, World.Titles());
    }

    [Fact]
    public void A_row_title_loses_its_key_prefix()
    {
        // The leading number_number_bool_ part of the key is cut, leaving Night Owl.
        World.Own((World.Disk(null, "187_309_True_Night Owl"), true, 0));
        World.Screen.UpdateUpgrades();
        Assert.Equal(new[] { "Night Owl" }, World.Titles());
    }

    [Fact]
    public void A_row_title_without_a_prefix_stays_as_it_is()
    {
        World.Own((World.Disk("Pay 12_3_Raise"), true, 0));
        World.Screen.UpdateUpgrades();
        // Digits and underscores inside the name are left alone because they do not start it.
        Assert.Equal(new[] { "Pay 12_3_Raise" }, World.Titles());
    }
}

static class Il2CppListExtensions
{
    /// <summary>
    /// Walks an Il2Cpp list as a plain IEnumerable so LINQ calls such as First and Assert.All can
    /// run on it.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<T> Cast<T>(this Il2CppSystem.Collections.Generic.List<T> list)
    {
        foreach (T item in list) yield return item;
    }
}
