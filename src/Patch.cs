/*
 * Replaces the generic text of a sync disk's inspect window with text built from that disk's own
 * data. Just before InfoWindow.Setup runs for an interactable holding a sync disk, a body is built
 * from the disk's three main effects and its side effect. That body is stored in Tracked under the
 * window's native pointer and also recorded as the most recent one. ConstructContent and
 * LoadContent each open a scope naming the window being built, so the Strings.Get and ComposeText
 * postfixes know whose body to substitute. Outside a scope, the latest body is used for up to 5
 * seconds. The Setup prefix must run before any content lookup, or CurrentBody returns null and
 * the generic text stays.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SoDDiskLabels;

// =============================================================================
// Sync disk inspect window
//
// The game shows the same generic block text (dds.blocks key
// "48759cc9-e501-4dbe-b5d8-ac151c684bdc") for every sync disk.  While a disk
// window is being built, that block and any composed text holding the generic
// sentence are replaced with a body made from the disk's own effects.  The
// window title is replaced with the disk's localised name.
// =============================================================================

internal static class InspectText
{
    internal const string Generic = "SyncDisk";
    internal const string GenericBody = "Sync disks contain DNA";

    static TrackedWindow lastTracked;
    static float lastTime;
    static int scopeDepth;
    static long scopeKey;

    // Diagnostics are on only while DiagUntil lies ahead, so they use runtime state rather than a
    // constant (a constant false makes every Diag branch unreachable and the compiler warns CS0162).
    internal const bool DiagEnabled = false;
    internal static float DiagUntil = -1f;
    internal static int DiagLines;
    /// <summary>
    /// True only while real time is before DiagUntil and fewer than 40 diagnostic lines have been
    /// written, so each diagnostic burst is capped at 40 lines.
    /// </summary>
    internal static bool Diag { get { return UnityEngine.Time.realtimeSinceStartup < DiagUntil && DiagLines < 40; } }
    internal static void DiagLog(string msg) { DiagLines++; Plugin.L.LogInfo("[SDL] DIAG " + msg); }
    /// <summary>
    /// Gives "null" for null, cuts anything longer to its first 70 characters and flattens newlines
    /// so a log entry stays on one line.
    /// </summary>
    internal static string Short(string s) { return s == null ? "null" : (s.Length > 70 ? s.Substring(0, 70) : s).Replace("\n", " "); }
    internal static string BodyState()
    {
        // Outside a scope this reports the age of the fallback body; inside one it reports whether
        // the scoped window has a body.
        if (scopeDepth <= 0) return lastTracked == null ? "no window" : "fallback age " + (UnityEngine.Time.realtimeSinceStartup - lastTime).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "s";
        return "scope depth " + scopeDepth + (Tracked.ContainsKey(scopeKey) ? " tracked" : " not tracked");
    }

    // Reads a property by reflection; null when it is missing or throws.
    internal static object Prop(object o, string n)
    {
        if (o == null) return null;
        try
        {
            PropertyInfo p = o.GetType().GetProperty(n,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            return p == null ? null : p.GetValue(o, null);
        }
        catch (Exception) { return null; }
    }
    internal static void SetProp(object o, string n, object v)
    {
        if (o == null) return;
        try
        {
            PropertyInfo p = o.GetType().GetProperty(n,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (p != null && p.CanWrite) p.SetValue(o, v, null);
            else Plugin.L.LogInfo("[SDL] no writable property " + n + " on " + o.GetType().Name);
        }
        catch (Exception ex) { Plugin.L.LogWarning("[SDL] set " + n + " failed: " + ex.GetType().Name); }
    }

    static readonly Dictionary<string, string> names = new Dictionary<string, string>();
    static readonly HashSet<string> logged = new HashSet<string>();
    /// <summary>
    /// Looks up the name under the preset's name in the sync disk dictionary. Only a real
    /// translation is cached. An empty result, or one that echoes the key, returns null and is
    /// looked up again on the next call.
    /// </summary>
    internal static string DiskName(SyncDiskPreset d)
    {
        string dataKey = d.name;
        string label;
        if (names.TryGetValue(dataKey, out label)) return label;
        label = null;
        try
        {
            string s = Strings.Get("evidence.syncdisks", dataKey, Strings.Casing.asIs, false, true, false, null);
            if (!string.IsNullOrEmpty(s) && s != dataKey) label = s;
        }
        catch (Exception ex) { Plugin.L.LogWarning("[SDL] name lookup failed: " + ex.GetType().Name); }
        if (label != null) names[dataKey] = label;
        return label;
    }

    /// <summary>
    /// Invariant culture with at most two decimals, so 0.25 gives "0.25", 1.5 gives "1.5" and 2
    /// gives "2", always with a dot.
    /// </summary>
    static string Num(float v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }

    /// <summary>
    /// Matches a leading "digits_digits_" optionally followed by "True_" or "False_", for example
    /// "3_1_True_" or "12_4_".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex KeyPrefix =
        new System.Text.RegularExpressions.Regex(@"^\d+_\d+_(?:(?:True|False)_)?", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The value's sign is dropped. With value -0.15, "|value%|" becomes "15" and "|value|" becomes
    /// "0.15". ComposeText then resolves the game's other tokens against the disk. If it throws or
    /// returns empty, the text from before it is kept. The call also passes through
    /// InspectComposePatch's postfix.
    /// </summary>
    internal static string Fill(SyncDiskPreset d, string desc, float value)
    {
        if (string.IsNullOrEmpty(desc)) return "";
        desc = Resolve(desc);   // a description may still be a raw key with a numeric prefix
        string t = desc.Replace("|value%|", Num(System.Math.Abs(value) * 100f))
                       .Replace("|value|", Num(System.Math.Abs(value)));
        string resolved = t;
        string composed = null;
        try
        {
            composed = Strings.ComposeText(t, d, Strings.LinkSetting.automatic, null, null, false);
            if (!string.IsNullOrEmpty(composed)) resolved = composed;
        }
        catch (Exception ex) { Plugin.L.LogWarning("[SDL] ComposeText failed: " + ex.GetType().Name); }

        // Any currency token left by ComposeText is filled with the fixed Currency text.
        bool cur = resolved.IndexOf("|city.currency|", StringComparison.Ordinal) >= 0;
        if (cur) resolved = resolved.Replace("|city.currency|", Currency);
        // Each distinct description is logged once, since the set only grows.
        if (logged.Add(desc))
        {
            // A: the raw token string as the game gave it        B: after ComposeText
            Plugin.L.LogInfo("[SDL] TOKENS raw=" + desc.Replace("\n", "\\n"));
            Plugin.L.LogInfo("[SDL] TOKENS final=" + resolved.Replace("\n", "\\n")
                + " value=" + value + " currencyFallback=" + cur);
        }
        return resolved;
    }

    internal const string Currency = "¢r";

    // A description that still looks like a key ("3_1_True_...") is looked up in the
    // sync disk dictionary; failing that, the prefix is stripped so it is not shown
    // to the player.
    static string Resolve(string desc)
    {
        // For example, "3_1_True_Foo" is first looked up whole. If the result is empty, echoes the
        // key or still looks like a key, "Foo" is returned instead.
        if (!KeyPrefix.IsMatch(desc)) return desc;
        try
        {
            string s = Strings.Get("evidence.syncdisks", desc, Strings.Casing.asIs, false, true, false, null);
            if (!string.IsNullOrEmpty(s) && s != desc && !KeyPrefix.IsMatch(s)) return s;
        }
        catch { }
        return KeyPrefix.Replace(desc, "");
    }

    // Effect names can carry the same key prefix.
    // A name repeated as its own value (the DNA Capsule's is the same as its
    // title) is skipped.
    static string CleanName(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        return KeyPrefix.Replace(name, "");
    }
    static void AddEffect(System.Text.StringBuilder sb, SyncDiskPreset d, string title,
                          string name, string desc, float value)
    {
        // An effect slot with neither a name nor a description adds nothing, not even a separator.
        if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(desc)) return;
        if (sb.Length > 0) sb.Append("\n\n");
        string n = CleanName(name);
        // The title comparison ignores case. If the name is present but the description is empty,
        // the name line is still written, followed by an empty line.
        bool repeat = !string.IsNullOrEmpty(title)
                && string.Equals(title, n, StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(n) && !repeat) sb.Append(n).Append("\n");
        sb.Append(Fill(d, desc, value));
    }

    /// <summary>
    /// Effects are separated by a blank line. The side effect, if its filled text is not empty,
    /// comes last under a "Side effect" heading. A disk with one named effect and a side effect
    /// gives "Name\nText\n\nSide effect\nText". A disk with nothing to show gives "".
    /// </summary>
    internal static string BuildBody(SyncDiskPreset d)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        string title = DiskName(d);
        AddEffect(sb, d, title, d.mainEffect1Name, d.mainEffect1Description, d.mainEffect1Value);
        AddEffect(sb, d, title, d.mainEffect2Name, d.mainEffect2Description, d.mainEffect2Value);
        AddEffect(sb, d, title, d.mainEffect3Name, d.mainEffect3Description, d.mainEffect3Value);
        string side = Fill(d, d.sideEffectDescription, d.sideEffectValue);
        if (side.Length > 0)
        {
            if (sb.Length > 0) sb.Append("\n\n");
            sb.Append("Side effect\n").Append(side);
        }
        return sb.ToString();
    }

    // Title: replaced with the disk's localised name.
    internal static void ApplyTitle(InfoWindow w, SyncDiskPreset d)
    {
        // A null name means no translation was found, so the title is left alone.
        string name = DiskName(d);
        if (name == null) return;
        object title = Prop(w, "titleText");
        if (title == null) return;
        string cur = Prop(title, "text") as string;
        // Only while the game still holds the generic word.
        if (cur == Generic) { SetProp(title, "text", name); Plugin.L.LogInfo("[SDL] title SyncDisk -> " + name); }
    }

    /// <summary>
    /// Keyed by the window's native pointer as a long. Entries for closed windows stay until Prune
    /// runs.
    /// </summary>
    internal static readonly Dictionary<long, TrackedWindow> Tracked =
        new Dictionary<long, TrackedWindow>();

    internal static void MarkLast(TrackedWindow tw)
    {
        lastTracked = tw;
        lastTime = UnityEngine.Time.realtimeSinceStartup;
        // Pruning runs only when a window is marked and more than 40 windows are tracked.
        if (Tracked.Count > 40) Prune();
    }
    static void Prune()
    {
        List<long> stale = new List<long>();
        foreach (KeyValuePair<long, TrackedWindow> kv in Tracked)
        {
            bool alive;
            // Any window whose wrapper or game object is null, or whose access throws, counts as
            // gone.
            try { alive = kv.Value.Window != null && kv.Value.Window.gameObject != null; }
            catch (Exception) { alive = false; }
            if (!alive) stale.Add(kv.Key);
        }
        for (int i = 0; i < stale.Count; i++) Tracked.Remove(stale[i]);
    }

    static int scopeFrame = -1;

    internal static void EnterScope(WindowContentController wcc)
    {
        try
        {
            // The first call in a new frame resets depth and key, so a scope left open in an
            // earlier frame cannot leak into this one.
            int frame = UnityEngine.Time.frameCount;
            if (frame != scopeFrame) { scopeDepth = 0; scopeKey = 0; scopeFrame = frame; }
            InfoWindow w = wcc.window;
            long key = w == null ? 0L : w.Pointer.ToInt64();
            // When scopes nest, the outermost window's key is kept. A null window gives key 0,
            // which makes CurrentBody use the timed fallback.
            if (scopeDepth == 0) scopeKey = key;
            scopeDepth++;
        }
        catch (Exception) { }
    }
    internal static void ExitScope()
    {
        // Depth never goes below zero, even when an exit has no matching enter in this frame.
        if (scopeDepth > 0) scopeDepth--;
        if (scopeDepth == 0) scopeKey = 0;
    }

    internal static string CurrentBody()
    {
        // Inside a scope, the window's own body wins. A scoped window that is not tracked returns
        // null, so non-disk windows keep their generic text.
        if (scopeDepth > 0 && scopeKey != 0)
        {
            TrackedWindow tw;
            return Tracked.TryGetValue(scopeKey, out tw) ? tw.Body : null;
        }
        // Outside a scope, or with a zero key, the last disk window's body is used only for the
        // first 5 seconds after it was marked.
        if (lastTracked != null
            && UnityEngine.Time.realtimeSinceStartup - lastTime < 5f)
            return lastTracked.Body;
        return null;
    }
}

[HarmonyPatch(typeof(InfoWindow), "Setup",
    new Type[] { typeof(WindowStylePreset), typeof(Evidence),
                 typeof(Il2CppSystem.Collections.Generic.List<Evidence.DataKey>), typeof(bool),
                 typeof(Interactable), typeof(Case), typeof(Case.CaseElement), typeof(bool) })]
public static class InspectSetupPatch
{
    // Runs before Setup so the body exists when Setup's content asks for the generic text. For an
    // interactable without a disk, the key is removed so a reused pointer cannot carry an old
    // body.
    static void Prefix(InfoWindow __instance, Interactable newInteractable)
    {
        try
        {
            long key = __instance.Pointer.ToInt64();
            if (newInteractable != null && newInteractable.syncDisk != null)
            {
                SyncDiskPreset d = newInteractable.syncDisk;
                TrackedWindow tw = new TrackedWindow { Window = __instance, Disk = d, Body = InspectText.BuildBody(d) };
                InspectText.Tracked[key] = tw;
                InspectText.MarkLast(tw);
            }
            else InspectText.Tracked.Remove(key);
        }
        catch (Exception ex) { Plugin.L.LogWarning("[SDL] inspect prefix failed: " + ex.GetType().Name + " " + ex.Message); }
    }
    // The title text is set during Setup, so it is replaced afterwards, and only for tracked
    // windows.
    static void Postfix(InfoWindow __instance)
    {
        try
        {
            TrackedWindow tw;
            if (!InspectText.Tracked.TryGetValue(__instance.Pointer.ToInt64(), out tw)) return;
            Plugin.L.LogInfo("[SDL] inspect on disk " + tw.Disk.name);
            InspectText.ApplyTitle(__instance, tw.Disk);
        }
        catch (Exception ex) { Plugin.L.LogWarning("[SDL] inspect postfix failed: " + ex.GetType().Name + " " + ex.Message); }
    }
}

[HarmonyPatch(typeof(InfoWindow), "SetName")]
public static class InspectSetNamePatch
{
    /// <summary>
    /// Handles windows whose name is set again after Setup. ApplyTitle only acts on the exact
    /// generic word, so repeat calls change nothing.
    /// </summary>
    static void Postfix(InfoWindow __instance)
    {
        try
        {
            TrackedWindow tw;
            if (!InspectText.Tracked.TryGetValue(__instance.Pointer.ToInt64(), out tw)) return;
            InspectText.ApplyTitle(__instance, tw.Disk);
        }
        catch (Exception ex) { Plugin.L.LogWarning("[SDL] SetName postfix failed: " + ex.GetType().Name); }
    }
}

[HarmonyPatch(typeof(WindowContentController), "ConstructContent")]
public static class InspectConstructPatch
{
    /// <summary>
    /// Opens the scope before the content is built and closes it after, so lookups made during
    /// building find this window.
    /// </summary>
    static void Prefix(WindowContentController __instance) { InspectText.EnterScope(__instance); }
    static void Postfix() { InspectText.ExitScope(); }
}

[HarmonyPatch(typeof(WindowContentController), "LoadContent")]
public static class InspectLoadContentPatch
{
    /// <summary>
    /// Same bracketing for LoadContent. If it runs inside ConstructContent, the depth simply nests.
    /// </summary>
    static void Prefix(WindowContentController __instance) { InspectText.EnterScope(__instance); }
    static void Postfix() { InspectText.ExitScope(); }
}

// Strings.ComposeText is what turns a token string into the words you see.  Any
// result holding the generic sync disk sentence is swapped for the body of the
// disk window currently being built.
[HarmonyPatch(typeof(Strings), "ComposeText")]
public static class InspectComposePatch
{
    static int logged;
    /// <summary>
    /// Any result containing the generic sentence, however long, is swapped whole for the body.
    /// Only the first 8 swaps are logged. Exceptions are swallowed so the game's text is never
    /// lost.
    /// </summary>
    static void Postfix(ref string __result)
    {
        try
        {
            if (__result == null) return;
            bool gen = __result.IndexOf(InspectText.GenericBody, StringComparison.Ordinal) >= 0;
            // Gate the diagnostic: this postfix runs on every ComposeText in the game.
            if (InspectText.Diag && (gen || __result.IndexOf("DNA", StringComparison.Ordinal) >= 0
                || __result.IndexOf("ync disk", StringComparison.OrdinalIgnoreCase) >= 0))
                InspectText.DiagLog("ComposeText result (generic " + gen + ", " + InspectText.BodyState() + "): " + InspectText.Short(__result));
            if (!gen) return;   // not the generic disk text
            string body = InspectText.CurrentBody();
            if (body == null) { if (InspectText.Diag) InspectText.DiagLog("ComposeText: generic text but no body to put in"); return; }
            __result = body;
            if (logged < 8) { logged++;
                Plugin.L.LogInfo("[SDL] REPLACED generic text via ComposeText, chars=" + body.Length); }
        }
        catch (Exception) { }
    }
}

// The generic body is a dds block read through Strings.Get, so it is replaced there too.
[HarmonyPatch(typeof(Strings), "Get")]
public static class InspectGetPatch
{
    const string BlockKey = "48759cc9-e501-4dbe-b5d8-ac151c684bdc";
    static int logged;
    /// <summary>
    /// Only the exact block key in "dds.blocks" is replaced. Every other lookup passes through
    /// unchanged apart from the gated diagnostic.
    /// </summary>
    static void Postfix(string dictionary, string key, ref string __result)
    {
        try
        {
            if (InspectText.Diag && dictionary == "dds.blocks")   // only dds.blocks, and only while diagnostics are on
                InspectText.DiagLog("Get dds.blocks " + key + (key == BlockKey ? " (the sync disk block)" : "") + " (" + InspectText.BodyState() + "): " + InspectText.Short(__result));
            if (key != BlockKey || dictionary != "dds.blocks") return;
            string body = InspectText.CurrentBody();
            if (body == null) { if (InspectText.Diag) InspectText.DiagLog("Get: sync disk block but no body to put in"); return; }
            __result = body;
            if (logged < 8) { logged++;
                Plugin.L.LogInfo("[SDL] REPLACED generic text via Strings.Get, chars=" + body.Length); }
        }
        catch (Exception) { }
    }
}
