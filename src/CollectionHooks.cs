/*
 * Stores the set of collected appearances as text and checks that the game members this code
 * relies on exist. CollectedAppearance is one validated prefab, variant and quality triple with
 * value equality and a one-line encoding. AppearanceJournal holds a set of these, capped by count
 * and by the length of its Encode output. It decodes that text all or nothing. CheckContracts
 * looks up Player and ObjectDB methods and the Player.m_customData field by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;

namespace JallaFen
{
    /// <summary>One complete appearance and the quality it was known to have.</summary>
    internal sealed class CollectedAppearance : IEquatable<CollectedAppearance>
    {
        internal readonly string Prefab;
        internal readonly int Variant;
        internal readonly int Quality;

        internal CollectedAppearance(string prefab, int variant, int quality)
        {
            Prefab = prefab;
            Variant = variant;
            Quality = quality;
        }

        /// <summary>
        /// Limits used both on creation and when decoding: a non-blank name of at most 160 chars
        /// without control characters, a variant from 0 to 65535, and a quality from 1 to 65535.
        /// </summary>
        internal bool Valid => !string.IsNullOrWhiteSpace(Prefab) && Prefab.Length <= 160 &&
            Variant >= 0 && Variant <= 65535 && Quality >= 1 && Quality <= 65535 &&
            Prefab.All(c => !char.IsControl(c));

        public bool Equals(CollectedAppearance other)
        {
            return other != null && Prefab == other.Prefab && Variant == other.Variant &&
                Quality == other.Quality;
        }

        public override bool Equals(object other) => Equals(other as CollectedAppearance);

        /// <summary>
        /// Mixes the ordinal name hash with variant and quality using the 397 multiplier,
        /// consistent with the ordinal string comparison in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return ((Prefab == null ? 0 : StringComparer.Ordinal.GetHashCode(Prefab)) * 397 ^
                Variant) * 397 ^ Quality;
        }

        /// <summary>
        /// Base64 keeps the name free of the '|' and newline separators. Example: variant 3 and
        /// quality 2 encode as the Base64 name followed by |3|2.
        /// </summary>
        internal string Encode()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Prefab)) + "|" +
                Variant.ToString(CultureInfo.InvariantCulture) + "|" +
                Quality.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool TryDecode(string line, out CollectedAppearance value)
        {
            value = null;
            string[] parts = line.Split('|');
            // NumberStyles.None accepts digits only, so signs, spaces and values beyond int range
            // fail. The 860-char cap limits the Base64 text before decoding, and Valid then
            // enforces the real bounds.
            if (parts.Length != 3 || parts[0].Length > 860 ||
                !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture,
                    out int variant) ||
                !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture,
                    out int quality)
            )
            {
                return false;
            }

            try
            {
                // Strict UTF-8 decoding throws on invalid bytes instead of substituting
                // characters; both kinds of decode failure are caught below.
                string prefab = new UTF8Encoding(false, true)
                    .GetString(Convert.FromBase64String(parts[0]));
                CollectedAppearance entry = new CollectedAppearance(prefab, variant, quality);
                if (!entry.Valid) return false;
                value = entry;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }
    }

    /// <summary>A bounded, serializable journal of collected appearances.</summary>
    internal sealed class AppearanceJournal
    {
        internal const string Key = "lansaza.JallaFen.collection.v1";
        internal const int MaxEntries = 8192;
        /// <summary>
        /// Limit on the full Encode output, in chars.
        /// </summary>
        internal const int MaxLength = 2 * 1024 * 1024;
        private readonly HashSet<CollectedAppearance> entries = new HashSet<CollectedAppearance>();
        /// <summary>
        /// Starts at 2 for the header, so it always equals the length Encode would produce, without
        /// building the text.
        /// </summary>
        private int encodedLength = 2;

        internal IEnumerable<CollectedAppearance> Entries => entries;
        internal int Count => entries.Count;
        internal bool Contains(CollectedAppearance entry) => entry != null && entries.Contains(entry);

        /// <summary>
        /// Rejects null, invalid, duplicate or excess entries, and any entry that would push the
        /// encoded text past MaxLength. Example: a first entry 8 chars long raises the length from
        /// 2 to 10; each later entry adds one more char for its newline.
        /// </summary>
        internal bool Add(CollectedAppearance entry)
        {
            if (entry == null || !entry.Valid || entries.Count >= MaxEntries ||
                entries.Contains(entry))
            {
                return false;
            }

            int added = entry.Encode().Length + (entries.Count == 0 ? 0 : 1);
            if (encodedLength + added > MaxLength) return false;
            entries.Add(entry);
            encodedLength += added;
            return true;
        }

        internal bool Remove(CollectedAppearance entry)
        {
            if (entry == null || !entries.Remove(entry)) return false;
            // Runs after the removal, so the separator is subtracted unless the set is now empty,
            // mirroring Add.
            encodedLength -= entry.Encode().Length + (entries.Count == 0 ? 0 : 1);
            return true;
        }

        /// <summary>
        /// Ordinal sorting makes the text independent of set order; an empty journal encodes as the
        /// header alone, which TryDecode accepts.
        /// </summary>
        internal string Encode()
        {
            List<string> lines = new List<string>();
            foreach (CollectedAppearance entry in entries) lines.Add(entry.Encode());
            lines.Sort(StringComparer.Ordinal);
            return "1\n" + string.Join("\n", lines);
        }

        /// <summary>
        /// Null or empty text gives an empty journal. Any malformed line rejects the whole text and
        /// leaves an empty journal, never null. Duplicate lines and entries beyond the caps are
        /// dropped quietly by Add.
        /// </summary>
        internal static bool TryDecode(string raw, out AppearanceJournal journal)
        {
            journal = new AppearanceJournal();
            if (string.IsNullOrEmpty(raw)) return true;
            if (raw.Length > MaxLength || !raw.StartsWith("1\n", StringComparison.Ordinal))
                return false;
            if (raw.Length == 2) return true;

            string[] lines = raw.Substring(2).Split(new[] { '\n' });
            if (lines.Length > MaxEntries) return false;
            AppearanceJournal decoded = new AppearanceJournal();
            foreach (string line in lines)
            {
                if (!CollectedAppearance.TryDecode(line, out CollectedAppearance entry))
                    return false;
                decoded.Add(entry);
            }
            journal = decoded;
            return true;
        }
    }

    internal static class CollectionHooks
    {
        /// <summary>
        /// Passes each Player and ObjectDB method, by name and parameter types, to Native.Method.
        /// It throws MissingFieldException itself when Player.m_customData is absent.
        /// </summary>
        internal static void CheckContracts()
        {
            Native.Method(typeof(Player), "Load", new[] { typeof(ZPackage) });
            Native.Method(typeof(Player), "Save", new[] { typeof(ZPackage) });
            Native.Method(typeof(Player), "AddKnownItem", new[] { typeof(ItemDrop.ItemData) });
            Native.Method(typeof(ObjectDB), "Awake");
            Native.Method(typeof(ObjectDB), "UpdateRegisters");
            if (AccessTools.Field(typeof(Player), "m_customData") == null)
                throw new MissingFieldException("Player.m_customData");
        }
    }
}
