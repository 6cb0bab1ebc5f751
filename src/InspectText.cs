/*
 * Holds the shared state and helpers behind the sync disk inspect text. BuildBody assembles a
 * disk's effects and side effect into one body, and Fill expands each description's tokens. The
 * body is stored per window in Tracked. CurrentBody later picks which stored body the string
 * patches should substitute. Inside an EnterScope and ExitScope bracket it uses the scoped window.
 * Otherwise it uses the last registered window for up to five seconds. ApplyTitle swaps the
 * placeholder title for the looked-up disk name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoDDiskLabels
{
    internal static class InspectText
    {
        // The placeholder title and body the game shows on an inspected sync disk.
        internal const string Generic = "SyncDisk";
        internal const string GenericBody = "Sync disks contain DNA";

        /// <summary>
        /// Fallback for text composed outside any content scope. CurrentBody uses it only for five
        /// seconds after MarkLast.
        /// </summary>
        private static TrackedWindow lastTracked;
        private static float lastTime;
        /// <summary>
        /// Nesting count of EnterScope calls in the current frame. scopeKey holds the outermost
        /// window of that nesting.
        /// </summary>
        private static int scopeDepth;
        private static long scopeKey;

        internal const bool DiagEnabled = false;
        internal static int DiagLines;
        /// <summary>
        /// With DiagUntil at its initial -1 this is false, since realtimeSinceStartup is never
        /// negative. Once enabled, output stops after 40 lines.
        /// </summary>
        internal static bool Diag { get { return Time.realtimeSinceStartup < DiagUntil && DiagLines < 40; } }
        internal static void DiagLog(string msg) { DiagLines++; Plugin.L.LogInfo("[SDL] DIAG " + msg); }
        internal static string Short(string s)
        {
            if (s == null) return "null";
            // Truncates to 70 characters and flattens newlines so each diagnostic stays on one log
            // line.
            string t = s.Length > 70 ? s.Substring(0, 70) : s;
            return t.Replace("\n", " ");
        }
        internal static string BodyState()
        {
            // Reports the same decision order that CurrentBody follows: scope first, then the
            // timed fallback.
            if (scopeDepth > 0) return "scope depth " + scopeDepth + (Tracked.ContainsKey(scopeKey) ? " tracked" : " not tracked");
            if (lastTracked == null) return "no window";
            return "fallback age " + (Time.realtimeSinceStartup - lastTime).ToString("0.00", CultureInfo.InvariantCulture) + "s";
        }

        // The inspected sync disk, keyed by InfoWindow instance.
        internal static readonly Dictionary<long, TrackedWindow> Tracked = new Dictionary<long, TrackedWindow>();

        // Resolved disk names, cached per preset.
        private static readonly Dictionary<string, string> names = new Dictionary<string, string>();
        /// <summary>
        /// Descriptions whose token expansion has already been logged.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();
        /// <summary>
        /// Starting at -1 makes the first EnterScope treat its frame as new and reset the scope.
        /// </summary>
        private static int scopeFrame = -1;
        internal static float DiagUntil = -1f;

        // Only a leading key prefix is matched, never a number inside real text.
        internal static readonly Regex KeyPrefix =
            new Regex(@"^\d+_\d+_(?:(?:True|False)_)?", RegexOptions.Compiled);

        internal static object Prop(object o, string n)
        {
            if (o == null) return null;
            // Searches public and non-public instance properties. A missing property or a throwing
            // getter both give null.
            try { PropertyInfo pi = o.GetType().GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); return pi == null ? null : pi.GetValue(o, null); }
            catch (Exception) { return null; }
        }
        internal static void SetProp(object o, string n, object v)
        {
            if (o == null) return;
            try { PropertyInfo pi = o.GetType().GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (pi != null && pi.CanWrite) pi.SetValue(o, v, null); else Plugin.L.LogInfo("[SDL] no writable property " + n + " on " + o.GetType().Name); }
            catch (Exception e) { Plugin.L.LogWarning("[SDL] set " + n + " failed: " + e.GetType().Name); }
        }

        internal static string DiskName(SyncDiskPreset d)
        {
            string key = d.name;
            string cached;
            // Only successful lookups are cached, so a disk without a name is looked up again on
            // each call.
            if (names.TryGetValue(key, out cached)) return cached;
            string result = null;
            try
            {
                string t = Strings.Get("evidence.syncdisks", key, Strings.Casing.asIs, false, true, false, null);
                // A lookup that echoes the key back counts as not found, so the result stays null.
                if (!string.IsNullOrEmpty(t) && t != key) result = t;
            }
            catch (Exception e) { Plugin.L.LogWarning("[SDL] name lookup failed: " + e.GetType().Name); }
            if (result != null) names[key] = result;
            return result;
        }

        // |value| and |value%| are filled in here before the other tokens are expanded.
        private static string Num(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
        internal static string Fill(SyncDiskPreset d, string desc, float value)
        {
            if (string.IsNullOrEmpty(desc)) return "";

            desc = Resolve(desc);
            // Uses the absolute value, so a value of -0.25 fills |value%| as "25" and |value| as
            // "0.25". Num keeps at most two decimals, so 0.125 shown as a percentage gives "12.5".
            string substituted = desc.Replace("|value%|", Num(Math.Abs(value) * 100f)).Replace("|value|", Num(Math.Abs(value)));

            // ComposeText expands the other tokens. |city.currency| can come back
            // unexpanded, so it is replaced afterwards.
            string result = substituted;
            string raw = null;
            // InspectComposePatch also runs as a postfix on this call. An empty or failed result
            // keeps the already-substituted text.
            try { raw = Strings.ComposeText(substituted, d, Strings.LinkSetting.canBeLink, null, null, false); if (!string.IsNullOrEmpty(raw)) result = raw; }
            catch (Exception e) { Plugin.L.LogWarning("[SDL] ComposeText failed: " + e.GetType().Name); }
            // Any |city.currency| left after ComposeText is replaced with the Currency constant.
            bool fellBack = result.IndexOf("|city.currency|", StringComparison.Ordinal) >= 0;
            if (fellBack) result = result.Replace("|city.currency|", Currency);

            // What the token pass actually did, once per distinct effect.
            if (logged.Add(desc))
            {
                Plugin.L.LogInfo("[SDL] TOKENS raw=" + desc.Replace("\n", "\\n"));
                Plugin.L.LogInfo("[SDL] TOKENS final=" + result.Replace("\n", "\\n") + " value=" + value + " currencyFallback=" + fellBack);
            }
            return result;
        }

        // A description can arrive as a raw key like "187_358_...". It is looked up;
        // when that gives nothing usable, the leading key prefix is stripped so it
        // never ends up on a tooltip.
        private static string Resolve(string desc)
        {
            // Text without a leading key prefix is returned unchanged, with no lookup.
            if (!KeyPrefix.IsMatch(desc)) return desc;
            try
            {
                string t = Strings.Get("evidence.syncdisks", desc, Strings.Casing.asIs, false, true, false, null);
                // The looked-up text is used only if it differs from the key and carries no prefix
                // itself.
                if (!string.IsNullOrEmpty(t) && t != desc && !KeyPrefix.IsMatch(t)) return t;
            }
            catch { }
            // For example, "187_358_Some text" becomes "Some text" when the lookup gives nothing
            // usable.
            return KeyPrefix.Replace(desc, "");
        }

        internal const string Currency = "¢r";

        // Strips the numeric key prefix an effect name can still carry, so
        // "187_309_True_Pay Raise" shows as "Pay Raise". A name without a prefix is
        // left as it is.
        private static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            return KeyPrefix.Replace(name, "");
        }

        // "Name\nDescription", or just the description when the name is missing or
        // repeats the title.
        private static void AddEffect(StringBuilder sb, SyncDiskPreset d, string title, string name, string desc, float value)
        {
            // An effect slot with neither a name nor a description adds nothing, not even a
            // separator.
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(desc)) return;
            if (sb.Length > 0) sb.Append("\n\n");
            string cleanName = CleanName(name);
            // The comparison ignores case. With title "Pay Raise", the name "187_309_True_Pay
            // Raise" cleans to the same text and is not repeated.
            bool titleClash = !string.IsNullOrEmpty(title) && string.Equals(title, cleanName, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(cleanName) && !titleClash) sb.Append(cleanName).Append("\n");
            // When the description is empty, Fill returns "", so only the name line stays.
            sb.Append(Fill(d, desc, value));
        }

        // Effects, separated by blank lines, then the side effect.
        internal static string BuildBody(SyncDiskPreset d)
        {
            StringBuilder sb = new StringBuilder();
            string title = DiskName(d);
            // The installed notice goes first, and the first effect is then separated from it by a
            // blank line.
            if (Plugin.BadgeInstalled.Value && ShopLabel.Installed(d)) sb.Append("You already have this disk installed.");
            AddEffect(sb, d, title, d.mainEffect1Name, d.mainEffect1Description, d.mainEffect1Value);
            AddEffect(sb, d, title, d.mainEffect2Name, d.mainEffect2Description, d.mainEffect2Value);
            AddEffect(sb, d, title, d.mainEffect3Name, d.mainEffect3Description, d.mainEffect3Value);

            // The side effect too, under its own heading.
            string side = Fill(d, d.sideEffectDescription, d.sideEffectValue);
            // The side effect heading appears only when its filled description is non-empty.
            if (side.Length > 0)
            {
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append("Side effect\n").Append(side);
            }
            return sb.ToString();
        }

        // Replaces only the placeholder title, so any real name the game sets is
        // left alone.
        internal static void ApplyTitle(InfoWindow w, SyncDiskPreset d)
        {
            // Without a resolved name the placeholder is kept.
            string title = DiskName(d);
            if (title == null) return;
            object text = Prop(w, "titleText");
            if (text == null) return;
            string cur = Prop(text, "text") as string;
            // Only the exact placeholder text is replaced. Any other title, including one already
            // swapped, is left as it is.
            if (cur != Generic) return;
            SetProp(text, "text", title);
            Plugin.L.LogInfo("[SDL] title SyncDisk -> " + title);
        }

        internal static void MarkLast(TrackedWindow tw)
        {
            lastTracked = tw;
            lastTime = Time.realtimeSinceStartup;
            // Pruning runs only once more than 40 windows are tracked.
            if (Tracked.Count > 40) Prune();
        }

        private static void Prune()
        {
            List<long> dead = new List<long>();
            foreach (KeyValuePair<long, TrackedWindow> kv in Tracked)
            {
                bool alive = false;
                // Reading a destroyed window's gameObject can throw. That case counts as dead.
                try { alive = kv.Value.Window != null && kv.Value.Window.gameObject != null; }
                catch (Exception) { alive = false; }
                if (!alive) dead.Add(kv.Key);
            }
            // Keys are removed after the loop because the dictionary cannot change while it is
            // being enumerated.
            for (int i = 0; i < dead.Count; i++) Tracked.Remove(dead[i]);
        }

        internal static void EnterScope(WindowContentController wcc)
        {
            try
            {
                int frame = Time.frameCount;
                // A new frame discards any depth and key left over from an earlier frame.
                if (frame != scopeFrame) { scopeDepth = 0; scopeKey = 0; scopeFrame = frame; }
                InfoWindow w = wcc.window;
                long key = w == null ? 0 : w.Pointer.ToInt64();
                // In nested construction the outermost window stays the scoped one.
                if (scopeDepth == 0) scopeKey = key;
                scopeDepth++;
            }
            catch (Exception) { }
        }
        internal static void ExitScope() { if (scopeDepth > 0) scopeDepth--; if (scopeDepth == 0) scopeKey = 0; }

        internal static string CurrentBody()
        {
            // While in a scope, only the scoped window's body counts. An untracked window gives
            // null, with no fallback.
            if (scopeDepth > 0 && scopeKey != 0)
            {
                TrackedWindow tw;
                return Tracked.TryGetValue(scopeKey, out tw) ? tw.Body : null;
            }
            // Outside a scope, the last registered body is used for five seconds after MarkLast.
            if (lastTracked != null && Time.realtimeSinceStartup - lastTime < 5f) return lastTracked.Body;
            return null;
        }
    }
}
