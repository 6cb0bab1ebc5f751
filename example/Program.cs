// The start: the loader's part (it creates the plugin and calls Load) and the game's part (its
// dictionary, then one short session), printing what a player would see after each step.
using System;
using System.Linq;
using SoDDiskLabels;
using UnityEngine;
using State = UpgradesController.SyncDiskState;

// Constructing the plugin runs the BasePlugin constructor, which takes the log name and the GUID
// from the class's BepInPlugin attribute and opens BepInEx/config/<GUID>.cfg under the current
// directory; PrintScreen reads that same file later.
var plugin = new Plugin();
plugin.Load();

const string Disks = "evidence.syncdisks";
// This key is the same ddsKey that the inspect window's Evidence carries further down, so
// LoadContent finds this block for it.
Strings.Add("dds.blocks", "48759cc9-e501-4dbe-b5d8-ac151c684bdc", "Sync disks contain DNA that changes your abilities once installed.");
Strings.Add(Disks, "SecurityGrant", "Security Grant");
Strings.Add(Disks, "PocketLockpick", "Pocket Lockpick");
Strings.Add(Disks, "IronLungs", "Iron Lungs");
// The Iron Lungs preset below holds this key as its mainEffect1Description, while the other disks
// hold their text directly.
Strings.Add(Disks, "187_358_True_LungsDesc", "Hold your breath |value|x longer.");
var grant = new SyncDiskPreset { name = "SecurityGrant", mainEffect1Name = "Security Grant", mainEffect1Value = 0.25f,
    mainEffect1Description = "Earn |value%|% more from side jobs.", sideEffectDescription = "Pay |city.currency||value| each morning.", sideEffectValue = 50f };
var lockpick = new SyncDiskPreset { name = "PocketLockpick", mainEffect1Name = "187_309_True_Quick Hands", mainEffect1Value = -0.4f,
    mainEffect1Description = "Lockpicking takes |value%|% less time." };
var lungs = new SyncDiskPreset { name = "IronLungs", mainEffect1Name = "Deep Breath", mainEffect1Description = "187_358_True_LungsDesc", mainEffect1Value = 1.5f };
// No entry in evidence.syncdisks has this name, so Strings.Get gives the name itself back wherever
// it is looked up there.
var owl = new SyncDiskPreset { name = "312_4_True_Night Owl" };
// A disk item's own GetName is always Sync Disk; a null disk with a name makes an ordinary item
// such as Lockpick.
Interactable Item(SyncDiskPreset? disk, string name = "") => new Interactable { syncDisk = disk, name = name };

var screen = new GameObject("Upgrades").AddComponent<UpgradesController>();
// Its Awake has already run in AddComponent. It stays inactive until the screen step, so
// Time.Frame skips it and GetComponentsInChildren(false) leaves it out.
screen.gameObject.SetActive(false);
(SyncDiskPreset, State, int)[] owned = { (grant, State.installed, 2), (lockpick, State.installed, 0), (lungs, State.notInstalled, 0), (grant, State.notInstalled, 0), (owl, State.installed, 1) };
foreach (var (disk, state, level) in owned) screen.upgrades.Add(new UpgradesController.Upgrades { preset = disk, state = state, level = level });

Step("Inventory squares (set up, updated, hovered)");
foreach (var item in new[] { Item(grant), Item(lungs), Item(owl), Item(null, "Lockpick") })
{
    var sq = new GameObject("Square").AddComponent<InventorySquareController>();
    sq.Setup(new InventorySlot { interactable = item });
    // The four calls run in this order, and the text is printed only after the last, so it shows
    // what OnHoverEnd left.
    sq.OnUpdateContent(); sq.OnHoverStart(); sq.OnHoverEnd();
    Console.WriteLine($"  [{sq.text.text}]{Badge(sq)}");
}

Step("Shop: buy list and sell list");
foreach (bool sell in new[] { false, true })
{
    var shop = new GameObject("Shop").AddComponent<BuyInterfaceController>();
    shop.sellMode = sell;
    foreach (var item in sell ? new[] { Item(grant), Item(lungs) } : new[] { Item(lungs), Item(null, "Lockpick"), Item(grant), Item(lockpick) })
        shop.items.Add(item);
    shop.UpdateElements();
    // Passing false skips inactive buttons; the buttons come back in the list's child order, which
    // is the order of items.
    foreach (var b in shop.list.GetComponentsInChildren<ShopSelectButtonController>(false))
        Console.WriteLine($"  {(sell ? "sell" : "buy ")} [{b.text.text}]{Badge(b)}  tooltip: {b.tooltip.mainText.Replace("\n", " / ")}");
}

Step("Inspect window on a sync disk");
var window = new GameObject("InfoWindow").AddComponent<InfoWindow>();
window.Setup(new WindowStylePreset(), new Evidence { name = "SyncDisk", ddsKey = "48759cc9-e501-4dbe-b5d8-ac151c684bdc" },
    new Il2CppSystem.Collections.Generic.List<Evidence.DataKey>(), true, Item(grant), new Case(), new Case.CaseElement(), false);
// SetName runs after Setup and sets the title again from evidence.name, which is SyncDisk here.
window.SetName();
Console.WriteLine($"  title: {window.titleText.text}\n  " + window.content.text.text.Replace("\n", "\n  "));

Step("Sync disk screen opened, a few frames");
screen.gameObject.SetActive(true);
screen.OpenUpgrades();
// Four frames of 0.5 s bring unscaledTime to 2 and frameCount to 4, and each frame calls Update on
// every enabled MonoBehaviour of an active object.
for (int i = 0; i < 4; i++) Time.Frame(0.5f);
PrintScreen();

Step("Click on the sort button");
SortButton()!.button.onClick.Invoke();
PrintScreen();

Step("Looking at a disk lying in the world");
var look = new GameObject("Interaction").AddComponent<InteractionController>();
look.currentLookingAtInteractable = Item(lungs);
look.UpdateInteractionText();
Console.WriteLine($"  [{look.interactionText.text}]");

void Step(string what) => Console.WriteLine("\n== " + what);

string Badge(Component c)
{
    // Find looks only at direct children, and activeSelf ignores the parents' state.
    var badge = c.transform.Find("SDLInstalledBadge");
    return badge != null && badge.gameObject.activeSelf ? " (yellow triangle)" : "";
}

ButtonController? SortButton() => screen.GetComponentsInChildren<ButtonController>(true).FirstOrDefault(b => b.name == "DiskSortButton");

void PrintScreen()
{
    Console.WriteLine($"  {screen.installedDisksText.text}   [{SortButton()?.text.text ?? "no sort button"}]   Sort.Order in the .cfg: "
        + System.IO.File.ReadAllLines(plugin.Config.ConfigFilePath).First(l => l.StartsWith("Order")));
    // Rows are placed downwards, so ordering by descending y prints them from top to bottom;
    // inactive rows are left out.
    foreach (var row in screen.GetComponentsInChildren<SyncDiskElementController>(false).OrderByDescending(r => r.rect.anchoredPosition.y))
        Console.WriteLine($"  y={row.rect.anchoredPosition.y,5}  {row.titleText.text}  (level {row.upgrade!.level}, {row.upgrade.state})");
}
