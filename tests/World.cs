// The plugin, loaded once for the whole run (Harmony patches are process-wide), and the game's
// sync disk screen, shared by all tests. Tests run one at a time.
using System.IO;
using System.Linq;
using SoDDiskLabels;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    internal const string Block = "48759cc9-e501-4dbe-b5d8-ac151c684bdc";
    internal const string Generic = "Sync disks contain DNA that changes you.";
    internal static readonly StringWriter Log = new();
    internal static readonly Plugin Plugin;
    internal static readonly UpgradesController Screen;
    private static int keys;

    static World()
    {
        string cfg = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "alnotra.sod.disklabels.cfg");
        if (File.Exists(cfg)) File.Delete(cfg);
        System.Console.SetOut(TextWriter.Synchronized(Log));
        Strings.Add("dds.blocks", Block, Generic);
        Plugin = new Plugin();
        Plugin.Load();
        Screen = new GameObject("Upgrades").AddComponent<UpgradesController>();
    }

    internal static void Start() { }

    // A disk of its own key, with a dictionary entry when a title is given.
    internal static SyncDiskPreset Disk(string? title = null, string? key = null)
    {
        key ??= "Disk" + ++keys;
        if (title != null) Strings.Add("evidence.syncdisks", key, title);
        return new SyncDiskPreset { name = key };
    }

    internal static Interactable Item(SyncDiskPreset? disk, string name = "") => new Interactable { syncDisk = disk, name = name };

    // The upgrades of the sync disk screen, in the game's list order.
    internal static void Own(params (SyncDiskPreset disk, bool installed, int level)[] upgrades)
    {
        Screen.upgrades = new();
        foreach (var (disk, installed, level) in upgrades)
            Screen.upgrades.Add(new UpgradesController.Upgrades
            {
                preset = disk, level = level,
                state = installed ? UpgradesController.SyncDiskState.installed : UpgradesController.SyncDiskState.notInstalled,
            });
    }

    // The rows' titles, top to bottom on screen.
    internal static string[] Titles()
        => Screen.GetComponentsInChildren<SyncDiskElementController>(false)
            .OrderByDescending(r => r.rect.anchoredPosition.y).Select(r => r.titleText.text).ToArray();

    internal static ButtonController? SortButton()
        => Screen.GetComponentsInChildren<ButtonController>(true).FirstOrDefault(b => b.name == "DiskSortButton");

    internal static bool HasBadge(Component c)
    {
        var badge = c.transform.Find("SDLInstalledBadge");
        return badge != null && badge.gameObject.activeSelf;
    }
}
