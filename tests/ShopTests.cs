/*
 * Checks shop buttons for sync disks in buy and sell mode. The disk name replaces the game text;
 * installed disks are greyed and tagged on buy buttons and badged on sell buttons. Tooltips and
 * inspect bodies are built as raw text, and disk buttons are sorted by their shown name within the
 * slots the disks held.
 */
using System.Linq;
using SoDDiskLabels;
using UnityEngine;
using Xunit;

public class ShopTests
{
    public ShopTests() => World.Start();

    /// <summary>
    /// Builds a shop holding the items in order, lets UpdateElements spawn the buttons, and returns
    /// them, inactive ones included.
    /// </summary>
    private static ShopSelectButtonController[] Shop(bool sell, params Interactable[] items)
    {
        var shop = new GameObject("Shop").AddComponent<BuyInterfaceController>();
        shop.sellMode = sell;
        foreach (var item in items) shop.items.Add(item);
        shop.UpdateElements();
        return shop.list.GetComponentsInChildren<ShopSelectButtonController>(true);
    }

    private static string[] Texts(ShopSelectButtonController[] buttons) => buttons.Select(b => b.text.text).ToArray();

    [Fact]
    public void Buy_and_sell_buttons_show_the_disk_name()
    {
        World.Own();
        var disk = World.Disk("Pay Raise");
        Assert.Equal("Pay Raise", Shop(false, World.Item(disk))[0].text.text);
        Assert.Equal("Pay Raise", Shop(true, World.Item(disk))[0].text.text);
    }

    [Fact]
    public void An_installed_disk_is_greyed_and_tagged_once_on_buy_buttons_only()
    {
        var disk = World.Disk("Pay Raise");
        World.Own((disk, true, 0));
        var buy = Shop(false, World.Item(disk))[0];
        buy.UpdateButtonText();
        // A repeated paint must not stack a second grey wrap or tag.
        buy.UpdateButtonText();
        Assert.Equal("<color=#8C8C8C>Pay Raise</color> <color=#E0B040>(installed)</color>", buy.text.text);
        // Sell buttons keep the plain name; the installed mark there is the badge tested below.
        Assert.Equal("Pay Raise", Shop(true, World.Item(disk))[0].text.text);

        Plugin.MarkInstalled.Value = false;
        try { Assert.Equal("Pay Raise", Shop(false, World.Item(disk))[0].text.text); }
        finally { Plugin.MarkInstalled.Value = true; }
    }

    [Fact]
    public void A_sell_button_wears_the_badge_until_it_is_painted_for_another_item()
    {
        var disk = World.Disk("Pay Raise");
        World.Own((disk, true, 0));
        var sell = Shop(true, World.Item(disk))[0];
        Assert.True(World.HasBadge(sell));
        sell.sellInteractable = World.Item(World.Disk("Other"));
        sell.UpdateButtonText();
        Assert.False(World.HasBadge(sell));
    }

    [Fact]
    public void The_tooltip_shows_the_disk_body_as_raw_text()
    {
        World.Own();
        var disk = World.Disk("Pay Raise");
        disk.mainEffect1Name = "Bonus";
        // The |value%| token scales 0.1 to 10. The result goes in mainText with dictionary lookup
        // off, so the text is shown as built.
        disk.mainEffect1Description = "Earn |value%|% more.";
        disk.mainEffect1Value = 0.1f;
        var button = Shop(false, World.Item(disk))[0];
        button.UpdateTooltip();
        Assert.Equal("Bonus\nEarn 10% more.", button.tooltip.mainText);
        Assert.False(button.tooltip.useMainDictionaryEntry);
        Assert.Equal("", button.tooltip.detailText);
        Assert.False(button.tooltip.useDetailDictionaryEntry);
    }

    [Fact]
    public void The_body_fills_tokens_resolves_keys_and_skips_the_title()
    {
        Strings.Add("evidence.syncdisks", "12_34_True_RaiseDesc", "Pay rises by |value|.");
        var disk = World.Disk("Pay Raise");
        disk.mainEffect1Name = "PAY RAISE";
        disk.mainEffect1Description = "12_34_True_RaiseDesc";
        disk.mainEffect1Value = -0.333f;
        disk.mainEffect2Name = "187_309_True_Thrift";
        disk.mainEffect2Description = "12_35_False_Save |value%|% on |city.currency| prices.";
        disk.mainEffect2Value = 0.125f;
        disk.sideEffectDescription = "Lose |city.currency||value| a day.";
        disk.sideEffectValue = 5f;
        World.Own((disk, true, 0));
        // The installed note comes first, and PAY RAISE is dropped because it matches the title.
        // The description key resolves to its entry, and |value| turns -0.333 into 0.33. Thrift's
        // name and description lose their prefixes, 0.125 shows as 12.5%, and |city.currency|
        // takes the city currency. The side effect gets its own heading, with blank lines between
        // sections.
        Assert.Equal("You already have this disk installed.\n\nPay rises by 0.33.\n\nThrift\nSave 12.5% on ¢r prices."
            + "\n\nSide effect\nLose ¢r5 a day.", InspectText.BuildBody(disk));

        Plugin.BadgeInstalled.Value = false;
        // With the badge setting off, the installed note is left out.
        try { Assert.StartsWith("Pay rises", InspectText.BuildBody(disk)); }
        finally { Plugin.BadgeInstalled.Value = true; }
    }

    [Fact]
    public void Disk_buttons_are_sorted_by_the_name_they_show()
    {
        World.Own();
        var buttons = Shop(false, World.Item(World.Disk("delta")), World.Item(World.Disk(null, "Charlie")), World.Item(World.Disk("Bravo")));
        // The nameless disk shows SyncDisk and is sorted by that text, not by its preset name
        // Charlie.
        Assert.Equal(new[] { "Bravo", "SyncDisk", "delta" }, Texts(buttons));
        Assert.Equal("Charlie", buttons[1].syncDisk!.name);
    }

    [Fact]
    public void Other_buttons_keep_their_places_in_the_shop_list()
    {
        World.Own();
        var buttons = Shop(false, World.Item(World.Disk("Zulu")), World.Item(null, "Lockpick"),
            World.Item(World.Disk("Yankee")), World.Item(null, "Crowbar"), World.Item(World.Disk("Xray")));
        // Lockpick and Crowbar stay at places 1 and 3 while the three disks are sorted into places
        // 0, 2 and 4.
        Assert.Equal(new[] { "Xray", "Lockpick", "Yankee", "Crowbar", "Zulu" }, Texts(buttons));
    }
}
