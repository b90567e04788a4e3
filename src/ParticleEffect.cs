/*
 * Holds one particle effect group's key, name, sort order and member names, all set once in the
 * constructor.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace JallaFen;

internal sealed class ParticleEffect
{
    internal readonly string Key;
    internal readonly string Name;
    internal readonly int Order;
    internal readonly List<string> Members;

    internal ParticleEffect(string key, string name, int order, List<string> members)
    {
        Key = key;
        Name = name;
        Order = order;
        Members = members;
    }
}
