/*
 * Holds reflection handles into game types: method infos resolved by exact parameter lists,
 * Harmony field refs for private InventoryGui and VisEquipment fields, and a few small helpers.
 * Method throws MissingMethodException when a lookup fails, so the static fields fail at type
 * initialisation. CheckContracts resolves further methods only to surface that failure early.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace JallaFen;

internal static class Native
{
    internal static readonly MethodInfo InventoryChanged = Method(typeof(Inventory), "Changed", typeof(bool), typeof(bool));
    internal static readonly MethodInfo SetDrag = Method(typeof(InventoryGui), "SetupDragItem",
        typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int));
    internal static readonly AccessTools.FieldRef<InventoryGui, Container> Container =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    internal static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    internal static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory =
        AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
    internal static readonly AccessTools.FieldRef<InventoryGui, Animator> InventoryAnimator =
        AccessTools.FieldRefAccess<InventoryGui, Animator>("m_animator");
    internal static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer =
        AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");

    /// <summary>
    /// DeclaredMethod only finds methods declared on the given type itself, with exactly these
    /// parameter types.
    /// </summary>
    internal static MethodInfo Method(Type type, string name, params Type[] args) =>
        HarmonyLib.AccessTools.DeclaredMethod(type, name, args)
        ?? throw new MissingMethodException(type.FullName, name);

    internal static void CheckContracts()
    {
        if (InventoryChanged == null || SetDrag == null)
            throw new MissingMethodException("Missing Valheim 1.0.16 method");
        // The results are discarded; each call only throws if that method is missing.
        Method(typeof(InventoryGui), "Show", typeof(Container), typeof(int));
        Method(typeof(InventoryGui), "Hide");
        Method(typeof(ObjectDB), "UpdateRegisters");
    }

    internal static bool Active(object value)
    {
        // Unity's truthiness check also rejects destroyed objects, and any value that is neither a
        // GameObject nor a Component is inactive.
        if (value is GameObject game) return game && game.activeInHierarchy;
        return value is Component component && component && component.gameObject.activeInHierarchy;
    }

    internal static void ClearDrag()
    {
        // Calls SetupDragItem with no item, no inventory and amount 1 to clear the dragged item,
        // and only while an InventoryGui exists.
        if (InventoryGui.instance) SetDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
    }

    internal static ItemDrop.ItemData PrefabItem(string name)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        // Null when ObjectDB is absent, the prefab is not found, or it has no ItemDrop.
        return prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
    }

    /// <summary>
    /// Reflection handles for the equipment-visual methods on Humanoid and VisEquipment, plus
    /// VisEquipment's network view.
    /// </summary>
    internal static class Equipment
    {
        internal static readonly MethodInfo SetupVis = Native.Method(typeof(Humanoid), "SetupVisEquipment",
            typeof(VisEquipment), typeof(bool));
        internal static readonly MethodInfo AttachItem = Native.Method(typeof(VisEquipment), "AttachItem",
            typeof(int), typeof(int), typeof(Transform), typeof(bool), typeof(bool), typeof(int));
        internal static readonly MethodInfo AttachArmor = Native.Method(typeof(VisEquipment), "AttachArmor",
            typeof(int), typeof(int), typeof(int));
        internal static readonly AccessTools.FieldRef<VisEquipment, ZNetView> View =
            AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
    }
}
