using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace JallaFen
{
    /// <summary>
    /// Names an item yourself. The choice lives in the item's own custom data, so it stays with
    /// that one stack.
    /// </summary>
    internal static class ItemNames
    {
        /// <summary>
        /// A v2 value is "l:" for the look's name or "t:" followed by cleaned text. No value means
        /// the game's name.
        /// </summary>
        internal const string Key = "lansaza.JallaFen.name.v2";
        /// <summary>The older name key; only read.</summary>
        internal const string LegacyKey = "lansaza.JallaFen.name.v1";
        internal const int MaxLength = 40;
        /// <summary>
        /// Stored v1 and v2 values longer than this are rejected before cleaning.
        /// </summary>
        internal const int MaxStored = 256;
        private const string TextPrefix = "t:";
        private const string LookMark = "l:";
        // Optional source of a name another mod gives the item.
        internal static Func<ItemDrop.ItemData, string> OwnNameSource;
        // A handful of recently asked items, keyed by their raw stored values.
        private sealed class Entry
        {
            internal object Shared;
            internal string Illusion;
            internal string Name;
            internal string Legacy;
            internal string Shown;
            internal bool Wears;
            internal int Revision = -1;
        }
        /// <summary>
        /// This is an eight-slot cache. A miss overwrites the slot at next in turn, whatever was
        /// used recently.
        /// </summary>
        private static readonly Entry[] Entries = new Entry[]
        {
            new Entry(), new Entry(), new Entry(), new Entry(),
            new Entry(), new Entry(), new Entry(), new Entry()
        };
        private static int next;

        /// <summary>The game's own name, localized.</summary>
        internal static string RealName(ItemDrop.ItemData item)
        {
            string token = item?.m_shared?.m_name ?? "";
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        /// <summary>The name another mod gives the item, or null when it gives none or the game's own.</summary>
        internal static string MagicName(ItemDrop.ItemData item)
        {
            if (OwnNameSource == null || item?.m_shared == null)
                return null;
            string typed = null;
            try { typed = OwnNameSource(item); }
            catch (Exception error) { Plugin.WarnOnce("Own item name", error); }
            // An empty name or one equal to the game's name counts as none.
            return string.IsNullOrEmpty(typed) || typed == RealName(item) ? null : typed;
        }

        /// <summary>The name another mod gives the item, else the game's own name.</summary>
        internal static string OwnName(ItemDrop.ItemData item)
        {
            return MagicName(item) ?? RealName(item);
        }

        internal static string Raw(ItemDrop.ItemData item)
        {
            return Read(item, Key);
        }

        internal static string LegacyRaw(ItemDrop.ItemData item)
        {
            return Read(item, LegacyKey);
        }

        private static string Read(ItemDrop.ItemData item, string key)
        {
            return item?.m_customData != null && item.m_customData.TryGetValue(key, out string raw) ? raw : null;
        }

        /// <summary>v2 stored value. Damaged or foreign data fails closed to the game's name.</summary>
        internal static bool TryParse(string raw, out NameChoice choice, out string text)
        {
            choice = NameChoice.Own;
            text = null;
            if (raw == null)
                return true;
            if (raw.Length > MaxStored)
                return false;
            if (raw == LookMark)
            {
                choice = NameChoice.Look;
                return true;
            }
            if (!raw.StartsWith(TextPrefix, StringComparison.Ordinal))
                return false;
            // Text is cleaned again on read, so markup in a hand-edited value never displays. A
            // prefix followed by nothing usable is unreadable.
            text = Clean(raw.Substring(TextPrefix.Length));
            if (text.Length == 0)
            {
                text = null;
                return false;
            }
            choice = NameChoice.Text;
            return true;
        }

        /// <summary>The stored value for a choice and text; null restores the game's own name.</summary>
        internal static string Encode(NameChoice choice, string text)
        {
            switch (choice)
            {
                case NameChoice.Text:
                    string clean = Clean(text);
                    return clean.Length == 0 ? null : TextPrefix + clean;
                case NameChoice.Look:
                    return LookMark;
                default:
                    return null;
            }
        }

        /// <summary>
        /// One line of at most MaxLength characters, without markup, control or invisible characters.
        /// Each left-out character is reported once in leftOut.
        /// </summary>
        internal static string Clean(string text)
        {
            return Clean(text, out _);
        }

        internal static string Clean(string text, out string leftOut)
        {
            leftOut = "";
            if (string.IsNullOrEmpty(text))
                return "";

            StringBuilder built = new StringBuilder(Math.Min(text.Length, MaxLength + 1));
            StringBuilder left = null;
            bool pendingSpace = false;
            for (int index = 0; index < text.Length; index++)
            {
                char value = text[index];
                if (char.IsWhiteSpace(value))
                {
                    // Runs of whitespace collapse to one space and leading whitespace is dropped.
                    // A trailing space is never written, since a space is only added before a kept
                    // character. For example, "  a \t b " becomes "a b".
                    pendingSpace = built.Length > 0;
                    continue;
                }
                // A high surrogate followed by a low one is kept whole, and a lone surrogate is
                // left out.
                bool pair = char.IsHighSurrogate(value) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]);
                if (value == '<' || value == '>' || value == '$' || value == '\\'
                    || char.IsControl(value) || Hidden(value) || (char.IsSurrogate(value) && !pair))
                {
                    // Control, invisible and broken characters are reported as "?", so leftOut
                    // holds nothing invisible. Each mark is listed once, so "a<b<" reports just
                    // "<".
                    string mark = char.IsControl(value) || char.IsSurrogate(value) || Hidden(value)
                        ? "?" : value.ToString();
                    if (left == null)
                        left = new StringBuilder();
                    if (left.ToString().IndexOf(mark, StringComparison.Ordinal) < 0)
                        left.Append(left.Length == 0 ? "" : " ").Append(mark);
                    continue;
                }
                // The pending space and the character, or whole surrogate pair, are measured
                // together. The first one that does not fit ends the name, so a pair is never
                // split and no space trails. For example, with 39 characters built, " x" needs 2,
                // and 41 is over 40, so the name stops at 39.
                int stepLength = (pendingSpace ? 1 : 0) + (pair ? 2 : 1);
                if (built.Length + stepLength > MaxLength)
                    break;
                if (pendingSpace)
                {
                    built.Append(' ');
                    pendingSpace = false;
                }
                built.Append(value);
                if (pair)
                    built.Append(text[++index]);
            }
            if (left != null)
                leftOut = left.ToString();
            return built.ToString();
        }

        private static bool Hidden(char c) =>
            c == '\u200B' || c == '\uFEFF' || c == '\u200E' || c == '\u200F' || (c >= '\u202A' && c <= '\u202E')
            || (c >= '\u2066' && c <= '\u2069');

        /// <summary>
        /// The item's own name choice and its own name (valid only when it is Text).
        /// unreadable only refines the "no value" answer: v2 data that cannot be parsed.
        /// </summary>
        internal static NameChoice Choice(ItemDrop.ItemData item, out string text, out bool unreadable)
        {
            text = null;
            unreadable = false;
            string raw = Raw(item);
            if (raw != null)
            {
                if (TryParse(raw, out NameChoice choice, out text))
                    return choice;
                unreadable = true;   // v2 value that cannot be parsed; the game name shows
                return NameChoice.Own;
            }
            // A v1 name counts only while the item wears an illusion.
            string legacy = LegacyShown(item);
            if (legacy != null)
            {
                text = legacy;
                return NameChoice.Text;
            }
            return NameChoice.Own;
        }

        // The v1 name, cleaned, while the item wears an illusion; otherwise null.
        private static string LegacyShown(ItemDrop.ItemData item)
        {
            string raw = LegacyRaw(item);
            // A v1 name is shown only while the item wears an illusion and only within the
            // stored-length cap.
            if (raw == null || raw.Length > MaxStored || !Illusions.Has(item))
                return null;
            string name = Clean(raw);
            return name.Length > 0 ? name : null;
        }

        /// <summary>The name the item currently wears, or null when there is no resolvable look.</summary>
        internal static string LookName(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null)
                return null;
            if (!Illusions.TryResolve(Illusions.Raw(item), item.m_dropPrefab.name.GetStableHashCode(), out Appearance illusion, out _)
                || illusion.Hidden || illusion.Donor == illusion.Original)
                return null;
            string name = Clean(AppearanceCollection.Name(new CollectedAppearance(illusion.Donor, illusion.Variant, illusion.Quality)));
            return name.Length > 0 ? name : null;
        }

        /// <summary>True when the item's illusion resolves.</summary>
        internal static bool WearsLook(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null
                && Illusions.TryResolve(Illusions.Raw(item), item.m_dropPrefab.name.GetStableHashCode(), out _, out _);
        }

        private static Entry Lookup(ItemDrop.ItemData item)
        {
            // The illusion value is part of the key, so changing the look invalidates the cached
            // name.
            string shownIllusion = Read(item, "lansaza.JallaFen.illusion.v1");
            string shownName = Raw(item);
            string legacy = LegacyRaw(item);
            if (shownIllusion == null && shownName == null && legacy == null)
                return null;
            object shared = item.m_shared;
            int revision = Plugin.VisualRevision;
            foreach (Entry entry in Entries)
                if (entry.Revision == revision && entry.Shared == shared
                    && entry.Illusion == shownIllusion && entry.Name == shownName && entry.Legacy == legacy)
                    return entry;
            // Both answers are computed before the slot is overwritten.
            bool wears = WearsLook(item);
            string computed = Compute(item);
            Entry victim = Entries[next];
            next = (next + 1) % Entries.Length;
            victim.Shared = shared;
            victim.Illusion = shownIllusion;
            victim.Name = shownName;
            victim.Legacy = legacy;
            victim.Revision = revision;
            victim.Wears = wears;
            victim.Shown = computed;
            return victim;
        }

        /// <summary>The chosen own name, or null for all other items.</summary>
        internal static string Shown(ItemDrop.ItemData item)
        {
            // Stackable items never show a name of your own.
            if (item?.m_shared == null || item.m_shared.m_maxStackSize > 1)
                return null;
            return Lookup(item)?.Shown;
        }

        /// <summary>True only when the item currently wears an illusion.</summary>
        internal static bool Wears(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && (Lookup(item)?.Wears ?? false);
        }

        private static string Compute(ItemDrop.ItemData item)
        {
            NameChoice choice = Choice(item, out string text, out _);
            if (choice == NameChoice.Text)
                return text;
            return choice == NameChoice.Look ? LookName(item) : null;
        }

        /// <summary>The displayed own name, or the item's unlocalized name token.</summary>
        internal static string ShownOrToken(ItemDrop.ItemData item)
        {
            return Shown(item) ?? item?.m_shared?.m_name ?? "";
        }

        /// <summary>The displayed name, whether it is your own or the game's.</summary>
        internal static string Current(ItemDrop.ItemData item)
        {
            return Shown(item) ?? OwnName(item);
        }

        internal static bool Differs(ItemDrop.ItemData item)
        {
            string shown = Shown(item);
            return shown != null && !string.Equals(shown, OwnName(item), StringComparison.CurrentCultureIgnoreCase)
                && !string.Equals(shown, RealName(item), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>What the dialog should say about the current item, and whether Apply may proceed.</summary>
        internal static bool CanName(ItemDrop.ItemData item, out string reason)
        {
            if (!Illusions.Owns(item))
            {
                reason = "Select an item in your own inventory.";
                return false;
            }
            if (!Classification.Eligible(item))
            {
                reason = "This item can’t be named.";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Applies one name choice to an item. Text is kept to one line and the usable length; a name
        /// that cannot survive is reported rather than silently changed.
        /// </summary>
        internal static bool Set(ItemDrop.ItemData item, NameChoice choice, string text, out string message, bool window = true)
        {
            if (window && !UiSafety.Allowed())
            {
                message = "Open your inventory first.";
                return false;
            }
            if (!CanName(item, out message))
                return false;
            string cleaned = "";
            string left = "";
            if (choice == NameChoice.Text)
            {
                cleaned = Clean(text, out left);
                // Text equal to the game's name or the other mod's name, ignoring case, is stored
                // as no name.
                if (cleaned.Length == 0
                    || string.Equals(cleaned, Clean(RealName(item)), StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(cleaned, Clean(OwnName(item)), StringComparison.CurrentCultureIgnoreCase))
                    choice = NameChoice.Own;
            }
            // Resolved before the name is changed.
            string look = choice == NameChoice.Look ? LookName(item) : null;
            if (choice == NameChoice.Look && look == null)
            {
                message = "It wears no other item’s look to take the name of.";
                return false;
            }
            NameChoice previous = Choice(item, out string previousText, out bool unreadable);
            // Unreadable v2 data or a remaining v1 value always counts as a change, so applying
            // rewrites or removes it.
            if (!unreadable && previous == choice && (choice != NameChoice.Text || previousText == cleaned) && LegacyRaw(item) == null)
            {
                message = "No changes to apply.";
                return false;
            }
            if (!CosmeticChanges.Rename(item, Encode(choice, cleaned), window, out message))
                return false;
            message = choice == NameChoice.Look
                ? "It now takes its look’s name (" + look + ")."
                : choice == NameChoice.Text
                    ? "Renamed to " + cleaned + "." + (left.Length > 0 ? " Left out: " + left + "." : "")
                    : "It has its own name again.";
            return true;
        }

        // A legacy name is dropped from the changed data. When no name is being set, no newer name
        // exists and the item had a readable look, it is kept as a newer text name instead.
        internal static void Settle(string[] before, string[] after, bool naming)
        {
            string name = before[2];
            if (name == null)
                return;
            after[2] = null;
            // Conversion is skipped while naming, when a v2 name exists, when the v1 value is too
            // long, or when the illusion does not parse.
            if (naming || before[1] != null || name.Length > MaxStored || !Appearance.TryParse(before[0], out _))
                return;
            string clean = Clean(name);
            if (clean.Length > 0)
                after[1] = TextPrefix + clean;
        }

        internal static bool Ours(string key)
        {
            return key != null && key.StartsWith("lansaza.JallaFen.", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only this mod's keys with non-null values are copied, never over keys the target already
        /// has. The result says whether anything was added.
        /// </summary>
        internal static bool Carry(IEnumerable<KeyValuePair<string, string>> from, Dictionary<string, string> to)
        {
            bool changed = false;
            foreach (KeyValuePair<string, string> pair in from)
                if (Ours(pair.Key) && pair.Value != null && !to.ContainsKey(pair.Key))
                {
                    to[pair.Key] = pair.Value;
                    changed = true;
                }
            return changed;
        }
    }
}
