/*
 * Remembers the last four formatted names in a round-robin set of parallel arrays. Each slot is
 * keyed by the input text, the item's illusion, name and legacy-name custom data, its shared data
 * object, three plugin settings and Plugin.VisualRevision. Hit needs every key to match before it
 * returns a stored output. Store overwrites the oldest slot and returns the output, so a caller
 * can store and return in one expression.
 */
namespace JallaFen;

internal sealed class NameCache
{
    /// <summary>
    /// With four slots, the fifth Store overwrites the first.
    /// </summary>
    private const int Slots = 4;
    private readonly string[] inputs = new string[Slots];
    private readonly string[] illusions = new string[Slots];
    private readonly string[] names = new string[Slots];
    private readonly string[] legacies = new string[Slots];
    private readonly string[] outputs = new string[Slots];
    private readonly object[] shared = new object[Slots];
    private readonly IllusionIndicator[] indicators = new IllusionIndicator[Slots];
    private readonly NameColorPreset[] colors = new NameColorPreset[Slots];
    private readonly bool[] reals = new bool[Slots];
    private readonly int[] revisions = { -1, -1, -1, -1 };
    private int next;

    internal static bool Plain(ItemDrop.ItemData item)
    {
        // A null item, or one with no custom data, counts as plain.
        var data = item?.m_customData;
        return data == null ||
            (!data.ContainsKey(Presentation.IllusionKey) &&
             !data.ContainsKey(Presentation.NameKey) &&
             !data.ContainsKey(Presentation.LegacyNameKey));
    }

    private static string Value(ItemDrop.ItemData item, string key) =>
        item?.m_customData != null && item.m_customData.TryGetValue(key, out string value) ? value : null;

    internal bool Hit(string input, ItemDrop.ItemData item, out string output)
    {
        string illusion = Value(item, Presentation.IllusionKey);
        string name = Value(item, Presentation.NameKey);
        string legacy = Value(item, Presentation.LegacyNameKey);
        object owner = item?.m_shared;
        // Strings are compared by value, and shared data is compared by reference, so two items
        // with different shared objects never share a slot. A change to any setting or to the
        // revision makes every older slot miss.
        for (int slot = 0; slot < Slots; slot++)
            if (illusions[slot] == illusion && names[slot] == name && legacies[slot] == legacy &&
                inputs[slot] == input && shared[slot] == owner &&
                indicators[slot] == Plugin.Indicator.Value &&
                colors[slot] == Plugin.NameColor.Value &&
                reals[slot] == Plugin.ShowRealNames.Value &&
                revisions[slot] == Plugin.VisualRevision)
            {
                output = outputs[slot];
                return true;
            }
        output = null;
        return false;
    }

    internal string Store(string input, ItemDrop.ItemData item, string output)
    {
        int slot = next;
        // Wraps around: after slot 3 the next write goes to slot 0.
        next = (next + 1) % Slots;
        inputs[slot] = input;
        illusions[slot] = Value(item, Presentation.IllusionKey);
        names[slot] = Value(item, Presentation.NameKey);
        legacies[slot] = Value(item, Presentation.LegacyNameKey);
        shared[slot] = item?.m_shared;
        outputs[slot] = output;
        indicators[slot] = Plugin.Indicator.Value;
        colors[slot] = Plugin.NameColor.Value;
        reals[slot] = Plugin.ShowRealNames.Value;
        revisions[slot] = Plugin.VisualRevision;
        return output;
    }
}
