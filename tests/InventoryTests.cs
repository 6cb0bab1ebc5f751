/*
 * Checks inventory squares. A sync disk square shows the disk name after setup and after every
 * hook that repaints it, and falls back to the game text when the disk has no usable name entry.
 * An installed disk gets one "(installed)" tag and a badge, and the square sheds both when it is
 * reused or when the inventory setting is off.
 */
using SoDDiskLabels;
using UnityEngine;
using Xunit;

public class InventoryTests
{
    public InventoryTests() => World.Start();

    /// <summary>
    /// Creates a square and runs Setup with a slot holding item, so the returned square's text
    /// already shows what the patched Setup painted.
    /// </summary>
    private static InventorySquareController Square(Interactable? item)
    {
        var square = new GameObject("Square").AddComponent<InventorySquareController>();
        square.Setup(new InventorySlot { interactable = item });
        return square;
    }

    [Fact]
    public void A_square_shows_the_disk_name_after_each_hook()
    {
        World.Own();
        var square = Square(World.Item(World.Disk("Pay Raise")));
        Assert.Equal("Pay Raise", square.text.text);
        foreach (var hook in new System.Action[] { square.OnUpdateContent, square.OnHoverStart, square.OnHoverEnd })
        {
            hook();
            Assert.Equal("Pay Raise", square.text.text);
        }
    }

    [Fact]
    public void A_disk_without_a_usable_entry_keeps_the_game_text()
    {
        World.Own();
        Assert.Equal("Sync Disk", Square(World.Item(World.Disk())).text.text);
        var echo = World.Disk();
        // An entry that only wraps the key in brackets counts as no name, so the square still
        // shows the game text.
        Strings.Add("evidence.syncdisks", echo.name, "[" + echo.name + "]");
        Assert.Equal("Sync Disk", Square(World.Item(echo)).text.text);
    }

    [Fact]
    public void An_installed_disk_is_tagged_once_and_badged_until_the_square_is_reused()
    {
        var installed = World.Disk("Kitty Hawk");
        var spare = World.Disk("Spare");
        World.Own((installed, true, 0), (spare, false, 0));
        var square = Square(World.Item(installed));
        // Running the hooks again must not add a second tag to text that already has one.
        square.OnUpdateContent();
        square.OnHoverStart();
        Assert.Equal("Kitty Hawk <color=#E0B040>(installed)</color>", square.text.text);
        Assert.True(World.HasBadge(square));

        square.Setup(new InventorySlot { interactable = World.Item(spare) });
        Assert.Equal("Spare", square.text.text);
        Assert.False(World.HasBadge(square));
        square.Setup(new InventorySlot { interactable = World.Item(installed) });
        // Reusing the square for a non-disk item after the installed disk leaves no badge either.
        square.Setup(new InventorySlot { interactable = World.Item(null, "Lockpick") });
        Assert.False(World.HasBadge(square));
    }

    [Fact]
    public void With_the_inventory_setting_off_nothing_is_marked()
    {
        var installed = World.Disk("Kitty Hawk");
        World.Own((installed, true, 0));
        // This square is painted while the setting is still on, so it holds a badge when the
        // setting is turned off.
        var badged = Square(World.Item(installed));
        Plugin.BadgeInstalled.Value = false;
        try
        {
            var square = Square(World.Item(installed));
            Assert.Equal("Kitty Hawk", square.text.text);
            Assert.Null(square.transform.Find("SDLInstalledBadge"));
            // Turned off while playing: a square painted again loses the badge it had.
            badged.OnUpdateContent();
            Assert.False(World.HasBadge(badged));
        }
        finally { Plugin.BadgeInstalled.Value = true; }
    }
}
