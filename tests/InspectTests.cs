/*
 * Checks the labels drawn for sync disks outside the inventory: the title and body of an evidence
 * window, the text strings served while a disk window is the latest one, and the name shown when
 * the player looks at an item. xUnit builds the class again for every test, so World.Start runs
 * before each one and every test makes fresh controllers.
 */
using UnityEngine;
using Xunit;

public class InspectTests
{
    public InspectTests() => World.Start();

    /// <summary>
    /// Sets up a new window, or repaints the one passed in, with evidence named evidenceName whose
    /// key is World.Block. Reusing a window shows what happens when it passes from a disk to
    /// another item.
    /// </summary>
    private static InfoWindow Open(InfoWindow? window, Interactable item, string evidenceName = "SyncDisk")
    {
        window ??= new GameObject("InfoWindow").AddComponent<InfoWindow>();
        window.Setup(new WindowStylePreset(), new Evidence { name = evidenceName, ddsKey = World.Block },
            new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>(), true, item, new Case(), new Case.CaseElement(), false);
        return window;
    }

    [Fact]
    public void A_disk_window_shows_the_disk_name_and_its_body()
    {
        World.Own();
        var disk = World.Disk("Pay Raise");
        disk.mainEffect1Description = "Earn more.";
        var window = Open(null, World.Item(disk));
        Assert.Equal("Pay Raise", window.titleText.text);
        Assert.Equal("Earn more.", window.content.text.text);
        // SetName runs again after setup and must not put the game title back.
        window.SetName();
        Assert.Equal("Pay Raise", window.titleText.text);
    }

    [Fact]
    public void Windows_of_other_things_and_disks_without_an_entry_keep_the_game_text()
    {
        World.Own();
        var window = Open(null, World.Item(World.Disk("Pay Raise")));
        // Repainting the same window for a non-disk item must drop the disk name and body and
        // return to the game's own title and generic text.
        Open(window, World.Item(null, "Lockpick"));
        Assert.Equal("SyncDisk", window.titleText.text);
        Assert.Equal(World.Generic, window.content.text.text);
        Assert.Equal("Note", Open(null, World.Item(null), "Note").titleText.text);
        Assert.Equal("SyncDisk", Open(null, World.Item(World.Disk())).titleText.text);
    }

    [Fact]
    public void Outside_a_build_the_last_disk_window_gives_the_body_for_five_seconds()
    {
        World.Own();
        var disk = World.Disk("Pay Raise");
        disk.mainEffect1Description = "Earn more.";
        Open(null, World.Item(disk));
        Assert.Equal("Earn more.", Strings.Get("dds.blocks", World.Block));
        Assert.Equal("Earn more.", Strings.ComposeText(World.Generic, null));
        Assert.Equal("other", Strings.Get("dds.blocks", "other"));
        Assert.Equal("plain text", Strings.ComposeText("plain text", null));
        // After five seconds the block key gives the generic text again, so the body override
        // lasts only that long after the last disk window.
        Time.Frame(5f);
        Assert.Equal(World.Generic, Strings.Get("dds.blocks", World.Block));
    }

    [Fact]
    public void Looking_at_a_disk_names_it_and_other_objects_keep_their_name()
    {
        var look = new GameObject("Interaction").AddComponent<InteractionController>();
        look.currentLookingAtInteractable = World.Item(World.Disk("Pay Raise"));
        look.UpdateInteractionText();
        Assert.Equal("Pay Raise", look.interactionText.text);
        look.currentLookingAtInteractable = World.Item(null, "Crowbar");
        look.UpdateInteractionText();
        Assert.Equal("Crowbar", look.interactionText.text);
    }
}
