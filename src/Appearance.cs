/*
 * Holds one item's chosen look and converts it to and from a pipe-separated text. The look is the
 * item's own prefab, a donor prefab with the variant and quality to show, and optional particle
 * settings. Names are written as base64 of UTF-8 and numbers as invariant decimals. Encode writes
 * kind 4 for a hidden look, kind 2 without a particle donor and kind 3 with one. TryParse also
 * reads the six-field kind 1, and checks length, field count, flags, number ranges and names
 * before building an instance. It returns false instead of throwing on bad base64 or bad UTF-8.
 */
using System;
using System.Globalization;
using System.Text;

namespace JallaFen
{
    internal sealed class Appearance
    {
        internal const string ItemKey = "gnls.JallaFen.illusion.v1";
        /// <summary>
        /// TryParse rejects longer text before splitting it, so the work done on one decode stays
        /// capped no matter what a peer sends.
        /// </summary>
        internal const int MaxLength = 2100; // bounded by validation before decode

        internal readonly string Original;
        internal readonly string Donor;
        internal readonly int Variant;
        internal readonly int Quality;
        internal readonly string ParticleDonor;
        internal readonly int ParticleVariant;
        internal readonly int ParticleQuality;
        /// <summary>
        /// ParticleMode checks NoParticles before PreserveParticles, so when both are set the item
        /// gets no particles at all.
        /// </summary>
        internal readonly bool PreserveParticles;
        internal readonly bool NoParticles;
        /// <summary>
        /// Set only by the private single-argument constructor, which NoLook and the kind 4 text
        /// reach.
        /// </summary>
        internal readonly bool Hidden;

        // Both flags false means "follow the active appearance", or the selected particle
        // donor when one is present.
        internal ItemParticleMode ParticleMode => NoParticles
            ? ItemParticleMode.None
            : PreserveParticles
                ? ItemParticleMode.Original
                : ParticleDonor == null ? ItemParticleMode.Donor : ItemParticleMode.Selected;

        /// <summary>
        /// A new CollectedAppearance is built on every read, so callers comparing results should
        /// use equality rather than reference identity.
        /// </summary>
        internal CollectedAppearance ParticleLook => ParticleDonor == null
            ? null
            : new CollectedAppearance(ParticleDonor, ParticleVariant, ParticleQuality);

        /// <summary>
        /// The particle defaults of variant 0 and quality 1 match what TryParse uses for kinds 1
        /// and 2, so a parsed look and a freshly built one compare field for field.
        /// </summary>
        internal Appearance(string original, string donor, int variant, int quality,
            bool preserveParticles = false, bool noParticles = false, string particleDonor = null,
            int particleVariant = 0, int particleQuality = 1)
        {
            Original = original;
            Donor = donor;
            Variant = variant;
            Quality = quality;
            PreserveParticles = preserveParticles;
            NoParticles = noParticles;
            ParticleDonor = particleDonor;
            ParticleVariant = particleVariant;
            ParticleQuality = particleQuality;
        }

        /// <summary>
        /// The donor equals the original with variant 0, quality 1 and noParticles true, so a
        /// hidden look reports ItemParticleMode.None and shows the item as itself.
        /// </summary>
        Appearance(string original) : this(original, original, 0, 1, false, true)
        {
            Hidden = true;
        }

        internal static Appearance NoLook(string original) => new Appearance(original);

        /// <summary>
        /// Rejects null, blank, names over 160 characters and any control character. For example, a
        /// name ending in a newline fails even though it is otherwise printable.
        /// </summary>
        static bool ValidName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 160) return false;
            foreach (char c in name) if (char.IsControl(c)) return false;
            return true;
        }

        /// <summary>
        /// The base64 alphabet has no '|', so an encoded name can never add a field when TryParse
        /// splits the text.
        /// </summary>
        static string Encode(string value) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        internal string Encode()
        {
            // Only the original name is written because TryParse rebuilds every other field
            // through NoLook.
            if (Hidden) return "4|" + Encode(Original);
            // With no particle donor, variant 2, quality 3 and both flags off, this gives "2|",
            // the two base64 names, then "2|3|0|0", which is the seven fields TryParse expects for
            // kind 2.
            string encoded =
                (ParticleDonor == null ? "2|" : "3|") +
                Encode(Original) + "|" + Encode(Donor) + "|" +
                Variant.ToString(CultureInfo.InvariantCulture) + "|" +
                Quality.ToString(CultureInfo.InvariantCulture) + "|" +
                (PreserveParticles ? "1" : "0") + "|" +
                (NoParticles ? "1" : "0");
            // With a particle donor three fields are appended, giving the ten fields TryParse
            // requires for kind 3.
            return ParticleDonor == null
                ? encoded
                : encoded + "|" + Encode(ParticleDonor) + "|" +
                  ParticleVariant.ToString(CultureInfo.InvariantCulture) + "|" +
                  ParticleQuality.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool TryParse(string text, out Appearance result)
        {
            result = null;
            // Empty text and text over MaxLength are refused before any split or decode work.
            if (string.IsNullOrEmpty(text) || text.Length > MaxLength) return false;
            string[] parts = text.Split('|');
            // A hidden look is exactly two fields, so extra fields after a leading "4" fall
            // through to the checks below and fail there.
            if (parts.Length == 2 && parts[0] == "4")
            {
                try
                {
                    string original = new UTF8Encoding(false, true)
                        .GetString(Convert.FromBase64String(parts[1]));
                    if (!ValidName(original)) return false;
                    result = NoLook(original);
                    return true;
                }
                catch (FormatException) { return false; }
                catch (DecoderFallbackException) { return false; }
            }
            // The field count is tested before any index is read. parts[5] is only touched once
            // one of the three shapes matched, and parts[6] only for kinds 2 and 3, which have at
            // least seven fields.
            bool legacy = parts.Length == 6 && parts[0] == "1";
            bool preservingVersion = parts.Length == 7 && parts[0] == "2";
            bool explicitVersion = parts.Length == 10 && parts[0] == "3";
            // Flags must be the literal "0" or "1". Kind 3 additionally requires both flags to be
            // "0", so a text carrying a particle donor together with either flag set is refused.
            if (!legacy && !preservingVersion && !explicitVersion ||
                (parts[5] != "0" && parts[5] != "1") ||
                ((preservingVersion || explicitVersion) && parts[6] != "0" && parts[6] != "1") ||
                (explicitVersion && (parts[5] != "0" || parts[6] != "0"))) return false;
            // Strict unsigned decimal only: Int32.Parse would otherwise tolerate a
            // leading sign/whitespace and a crafted packet could disagree between peers.
            if (!int.TryParse(parts[3], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var variant) || variant > 65535 ||
                !int.TryParse(parts[4], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var quality) || quality < 1 || quality > 65535)
                return false;
            // Numbers were already limited to variant 0 to 65535 and quality 1 to 65535. These
            // catches turn bad base64 (FormatException) and bad UTF-8 (DecoderFallbackException)
            // into a plain false.
            try
            {
                // Overlong and surrogate byte sequences are malformed peer input, not
                // substitutably equivalent names. A strict no-BOM decoder rejects them exactly.
                var strictUtf8 = new UTF8Encoding(false, true);
                string original = strictUtf8.GetString(Convert.FromBase64String(parts[1]));
                string donor = strictUtf8.GetString(Convert.FromBase64String(parts[2]));
                // Names go through the same checks as the hidden form, so both decode paths accept
                // the same set of names.
                if (!ValidName(original) || !ValidName(donor)) return false;
                string particleDonor = null;
                // These defaults stay in place for kinds 1 and 2, which carry no particle fields.
                int particleVariant = 0, particleQuality = 1;
                if (explicitVersion)
                {
                    // Kind 3 keeps its particle donor in fields 7 to 9, and they are checked with
                    // the same strict decoder and the same numeric ranges as the main donor.
                    particleDonor = strictUtf8.GetString(Convert.FromBase64String(parts[7]));
                    if (!ValidName(particleDonor) ||
                        !int.TryParse(parts[8], NumberStyles.None,
                            CultureInfo.InvariantCulture, out particleVariant) || particleVariant > 65535 ||
                        !int.TryParse(parts[9], NumberStyles.None,
                            CultureInfo.InvariantCulture, out particleQuality) || particleQuality < 1 || particleQuality > 65535) return false;
                }
                // Old v1 payloads remain accepted; only the version 2 format carries the
                // no-particles flag.
                result = new Appearance(original, donor, variant, quality, parts[5] == "1",
                    preservingVersion && parts[6] == "1", particleDonor, particleVariant, particleQuality);
                return true;
            }
            catch (FormatException) { return false; }
            catch (DecoderFallbackException) { return false; }
        }
    }
}
