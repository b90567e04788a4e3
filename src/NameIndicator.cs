using System;
using System.Text.RegularExpressions;

namespace JallaFen;

internal static class NameIndicator
{
    private static readonly Regex ColorTags = new(
        "</?color(?:=[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches only the marker this class adds itself, at the very start of the text.
    /// </summary>
    private static readonly Regex OwnMarker = new(
        @"^<color=#[0-9a-f]{6}>◇</color> ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Existing colour tags are stripped first, so the whole text takes a single colour. Null
    /// becomes an empty string.
    /// </summary>
    internal static string Color(string text, string hex) =>
        $"<color=#{hex}>{ColorTags.Replace(text ?? "", "")}</color>";
    // The marker is its own colour run; the color mode recolours the name
    // after it and stops there, so the two are independent.
    internal static string Apply(string text, IllusionIndicator mode, string hex)
    {
        // Dropping an earlier marker keeps repeated calls from stacking markers.
        string plain = OwnMarker.Replace(text ?? "", "");
        if (mode != IllusionIndicator.Marker) plain = Color(plain, hex);
        // Marker mode leaves the name's colour as it is, NameColor mode adds no marker, and any
        // other mode does both.
        return mode != IllusionIndicator.NameColor ? $"<color=#{hex}>◇</color> {plain}" : plain;
    }
}
