// Stand-in for the game's own classes. IL2CPP shows the game's fields as properties, so they are
// properties here. Each method does the game's plain part, which the mod's patches then change;
// a method that the mod patches is never inlined, so the patch is seen by every caller. Awake
// builds the few children that the game's prefabs hold.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2List = Il2CppSystem.Collections.Generic;

public static class Strings
{
    public enum Casing { asIs, upperCase, lowerCase }
    public enum LinkSetting { automatic, canBeLink, forceNoLinks }

    private static readonly Dictionary<(string, string), string> entries = new();

    public static void Add(string dictionary, string key, string text) => entries[(dictionary, key)] = text;

    // The entry, else the key itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string Get(string dictionary, string key, Casing casing = Casing.asIs, bool option1 = false,
        bool option2 = false, bool option3 = false, object? context = null)
        => entries.TryGetValue((dictionary, key), out string? text) ? text : key;

    // Tokens such as |city.currency| are left as they are.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string ComposeText(string text, object? baseObject, LinkSetting linkSetting = LinkSetting.automatic,
        object? additionalObject = null, object? evidence = null, bool option = false)
        => text;
}

// What the game's prefabs hold: a child with a text on it.
internal static class Prefab
{
    internal static TextMeshProUGUI NewText(Component owner, string childName, string text)
    {
        var go = new GameObject(childName);
        go.transform.SetParent(owner.transform, false);
        var t = go.AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }
}

public class SyncDiskPreset : Object
{
    public string mainEffect1Name { get; set; } = "";
    public string mainEffect1Description { get; set; } = "";
    public float mainEffect1Value { get; set; }
    public string mainEffect2Name { get; set; } = "";
    public string mainEffect2Description { get; set; } = "";
    public float mainEffect2Value { get; set; }
    public string mainEffect3Name { get; set; } = "";
    public string mainEffect3Description { get; set; } = "";
    public float mainEffect3Value { get; set; }
    public string sideEffectDescription { get; set; } = "";
    public float sideEffectValue { get; set; }
}

public class Interactable : Il2CppObjectBase
{
    public string name { get; set; } = "";
    public SyncDiskPreset? syncDisk { get; set; }

    // The item's name in the game: one word for every disk.
    public string GetName() => syncDisk != null ? "Sync Disk" : name;
}

public class InventorySlot : Il2CppObjectBase
{
    public Interactable? interactable { get; set; }
    public Interactable? GetInteractable() => interactable;
}

public class InventorySquareController : MonoBehaviour
{
    public InventorySlot? slot { get; set; }
    public TextMeshProUGUI text { get; set; } = null!;

    private void Awake() { text = Prefab.NewText(this, "Text", ""); }

    private void Paint() { text.text = slot?.GetInteractable()?.GetName() ?? ""; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(InventorySlot newSlot) { slot = newSlot; Paint(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUpdateContent() => Paint();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart() => Paint();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverEnd() => Paint();
}

public class TooltipController : MonoBehaviour
{
    public string mainText { get; set; } = "";
    public bool useMainDictionaryEntry { get; set; }
    public string detailText { get; set; } = "";
    public bool useDetailDictionaryEntry { get; set; }
}

public class ShopSelectButtonController : MonoBehaviour
{
    public SyncDiskPreset? syncDisk { get; set; }
    public string itemName { get; set; } = "";
    public bool sellMode { get; set; }
    public Interactable? sellInteractable { get; set; }
    public TextMeshProUGUI text { get; set; } = null!;
    public TooltipController tooltip { get; set; } = null!;

    private void Awake()
    {
        text = Prefab.NewText(this, "Text", "");
        tooltip = gameObject.AddComponent<TooltipController>();
    }

    private string Word() => sellMode ? sellInteractable?.GetName() ?? "" : syncDisk != null ? "SyncDisk" : itemName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateButtonText() { text.text = Word(); }

    // The tooltip shows the game's dictionary entries for the item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTooltip()
    {
        tooltip.mainText = Word();
        tooltip.useMainDictionaryEntry = true;
        tooltip.detailText = Word() + "_description";
        tooltip.useDetailDictionaryEntry = true;
    }
}

// A shop panel: one button for each item, as children of one list.
public class BuyInterfaceController : MonoBehaviour
{
    public Il2List.List<Interactable> items { get; set; } = new();
    public bool sellMode { get; set; }
    public RectTransform list { get; set; } = null!;
    public Il2List.List<ShopSelectButtonController> spawned { get; set; } = new();

    private void Awake()
    {
        var go = new GameObject("List");
        go.transform.SetParent(transform, false);
        list = (RectTransform)go.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateElements()
    {
        foreach (ShopSelectButtonController old in spawned) Destroy(old.gameObject);
        spawned.Clear();
        foreach (Interactable item in items)
        {
            var go = new GameObject("ShopButton");
            go.transform.SetParent(list, false);
            var b = go.AddComponent<ShopSelectButtonController>();
            b.sellMode = sellMode;
            if (sellMode) b.sellInteractable = item;
            else { b.syncDisk = item.syncDisk; b.itemName = item.GetName(); }
            b.UpdateButtonText();
            b.UpdateTooltip();
            spawned.Add(b);
        }
    }
}

public class WindowStylePreset : Il2CppObjectBase { }

public class Case : Il2CppObjectBase
{
    public class CaseElement : Il2CppObjectBase { }
}

public class Evidence : Il2CppObjectBase
{
    public enum DataKey { name, photo }

    public string name { get; set; } = "";
    public string ddsKey { get; set; } = "";
}

public class InfoWindow : MonoBehaviour
{
    public TextMeshProUGUI titleText { get; set; } = null!;
    public WindowContentController content { get; set; } = null!;
    public Evidence? evidence { get; set; }

    private void Awake()
    {
        titleText = Prefab.NewText(this, "Title", "");
        content = gameObject.AddComponent<WindowContentController>();
        content.window = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(WindowStylePreset newPreset, Evidence newEvidence, Il2List.List<Evidence.DataKey> newKeys,
        bool worldInteraction, Interactable newInteractable, Case newCase, Case.CaseElement newElement, bool passedInteraction)
    {
        evidence = newEvidence;
        titleText.text = newEvidence.name;
        content.ConstructContent();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetName() { titleText.text = evidence?.name ?? ""; }
}

public class WindowContentController : MonoBehaviour
{
    public InfoWindow window { get; set; } = null!;
    public TextMeshProUGUI text { get; set; } = null!;

    private void Awake() { text = Prefab.NewText(this, "Content", ""); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConstructContent() => LoadContent();

    // The evidence's dds block, composed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadContent()
    {
        Evidence? e = window.evidence;
        if (e == null) return;
        text.text = Strings.ComposeText(Strings.Get("dds.blocks", e.ddsKey), e);
    }
}

public class ButtonController : MonoBehaviour
{
    public TextMeshProUGUI text { get; set; } = null!;
    public Button button { get; set; } = null!;

    private void Awake()
    {
        text = Prefab.NewText(this, "Text", "");
        button = gameObject.AddComponent<Button>();
    }
}

// The sync disk screen.
public class UpgradesController : MonoBehaviour
{
    public enum SyncDiskState { notInstalled, installed }

    public class Upgrades : Il2CppObjectBase
    {
        public SyncDiskState state { get; set; }
        public SyncDiskPreset? preset { get; set; }
        public int level { get; set; }
        public SyncDiskPreset? GetPreset() => preset;
    }

    public static UpgradesController? Instance { get; set; }

    public Il2List.List<Upgrades> upgrades { get; set; } = new();
    public Il2List.List<SyncDiskElementController> spawnedDisks { get; set; } = new();
    public TextMeshProUGUI installedDisksText { get; set; } = null!;
    public RectTransform list { get; set; } = null!;
    public bool isOpen { get; set; }

    private void Awake()
    {
        Instance = this;
        installedDisksText = Prefab.NewText(this, "InstalledDisks", "Installed sync disks");
        installedDisksText.fontSize = 30f;
        var go = new GameObject("List");
        go.transform.SetParent(transform, false);
        list = (RectTransform)go.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenUpgrades()
    {
        isOpen = true;
        UpdateUpgrades();
    }

    // One row for each upgrade in list order, 60 apart downwards.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUpgrades()
    {
        foreach (SyncDiskElementController old in spawnedDisks) Destroy(old.gameObject);
        spawnedDisks.Clear();
        int i = 0;
        foreach (Upgrades upgrade in upgrades)
        {
            var go = new GameObject("SyncDiskElement");
            go.transform.SetParent(list, false);
            var row = go.AddComponent<SyncDiskElementController>();
            row.rect.anchoredPosition = new Vector2(0f, 0f - 60f * i++);
            row.Setup(upgrade);
            spawnedDisks.Add(row);
        }
    }
}

public class SyncDiskElementController : MonoBehaviour
{
    public UpgradesController.Upgrades? upgrade { get; set; }
    public SyncDiskPreset? preset { get; set; }
    public TextMeshProUGUI titleText { get; set; } = null!;
    public ButtonController uninstallButton { get; set; } = null!;
    public RectTransform rect { get; set; } = null!;

    private void Awake()
    {
        rect = (RectTransform)transform;
        titleText = Prefab.NewText(this, "Title", "");
        var go = new GameObject("UninstallButton");
        go.transform.SetParent(transform, false);
        uninstallButton = go.AddComponent<ButtonController>();
        uninstallButton.text.text = "Uninstall";
        uninstallButton.button.onClick.AddListener(() => { if (upgrade != null) upgrade.state = UpgradesController.SyncDiskState.notInstalled; });
    }

    // The title is the disk's entry in evidence.syncdisks, else its key.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(UpgradesController.Upgrades newUpgrade)
    {
        upgrade = newUpgrade;
        preset = newUpgrade.GetPreset();
        titleText.text = preset == null ? "" : Strings.Get("evidence.syncdisks", preset.name);
    }
}

// What the player looks at, and the text that names it.
public class InteractionController : MonoBehaviour
{
    public static InteractionController? Instance { get; set; }

    public Interactable? currentLookingAtInteractable { get; set; }
    public TextMeshProUGUI interactionText { get; set; } = null!;

    private void Awake()
    {
        Instance = this;
        interactionText = Prefab.NewText(this, "InteractionText", "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInteractionText() { interactionText.text = currentLookingAtInteractable?.GetName() ?? ""; }
}
