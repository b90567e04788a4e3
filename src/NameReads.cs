/*
 * Rewrites IL for Harmony transpilers. Each spot where a load of ItemData.m_shared is followed
 * directly by a load of SharedData.m_name becomes optional extra instructions plus a call to a
 * replacement method. The replacement receives the item that was on the stack and any values the
 * extras pushed, and returns the name. Replace throws unless exactly the expected number of spots
 * were rewritten, and Count reports how many such pairs a body holds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace JallaFen;

internal static class NameReads
{
    /// <summary>
    /// Resolved when the class is first used; a missing field throws at that point.
    /// </summary>
    internal static readonly FieldInfo Shared = AccessTools.Field(typeof(ItemDrop.ItemData), "m_shared")
        ?? throw new MissingFieldException("ItemDrop.ItemData", "m_shared");
    internal static readonly FieldInfo Name = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_name")
        ?? throw new MissingFieldException("ItemDrop.ItemData.SharedData", "m_name");

    internal static List<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions,
        MethodInfo replacement, int expected, string where, params CodeInstruction[] extra)
    {
        return Replace(instructions, (body, index) => true, replacement, expected, where, extra);
    }

    internal static List<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions,
        Func<List<CodeInstruction>, int, bool> select, MethodInfo replacement, int expected,
        string where, params CodeInstruction[] extra)
    {
        if (select == null) throw new ArgumentNullException(nameof(select));
        if (replacement == null) throw new ArgumentNullException(nameof(replacement));
        List<CodeInstruction> body = new(instructions);
        // Capacity assumes each rewritten pair adds its extras plus one call.
        List<CodeInstruction> output = new(body.Count + expected * (extra.Length + 1));
        int found = 0;
        for (int read = 0; read < body.Count; read++)
        {
            CodeInstruction first = body[read];
            // The selector sees the whole original body and the index of the m_shared load, so it
            // can look at nearby instructions.
            if (read + 1 < body.Count && first.LoadsField(Shared) && body[read + 1].LoadsField(Name) &&
                select(body, read))
            {
                List<CodeInstruction> one = new();
                foreach (CodeInstruction before in extra) one.Add(before.Clone());
                one.Add(new CodeInstruction(OpCodes.Call, replacement));
                // Labels from both removed instructions move to the first new instruction so
                // branches into the pair still land; only the first instruction's exception blocks
                // are carried over.
                one[0].labels.AddRange(first.labels);
                one[0].labels.AddRange(body[read + 1].labels);
                one[0].blocks.AddRange(first.blocks);
                output.AddRange(one);
                // Skips the m_name load that was consumed with the pair.
                read++;
                found++;
            }
            else output.Add(first);
        }
        // A count mismatch throws. For example, finding three reads where two are expected fails
        // the whole patch rather than leaving it half applied.
        if (found != expected) throw new InvalidOperationException(
            "Expected " + expected + " item name reads in " + where + "; found " + found + ".");
        return output;
    }

    internal static int Count(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> body = new(instructions);
        int found = 0;
        for (int read = 0; read + 1 < body.Count; read++)
            if (body[read].LoadsField(Shared) && body[read + 1].LoadsField(Name)) found++;
        return found;
    }
}
