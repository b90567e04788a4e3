/*
 * Finds the GameObject that shows a spear, or any item that has a thrown projectile. For a live
 * projectile, a registered thrown model comes first, then the projectile's own visual child, then
 * a child named "spear". For an item prefab, the secondary attack's projectile is tried first, and
 * the equipped model is the fallback. IsThrownItem matches a projectile to the item that threw it.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace JallaFen
{
    internal static class SpearModels
    {
        internal static GameObject ProjectileModel(Projectile projectile, GameObject itemPrefab = null)
        {
            if (!projectile) { return null; }
            GameObject registered = VisualCapabilities.Registered(itemPrefab, projectile.gameObject, ModelPurpose.Thrown, out _);
            if (registered) { return registered; }
            GameObject visual = projectile.m_visual;
            // m_visual is used only when it is a real descendant and not the projectile root
            // itself, so the root and its components are never handed back as the model.
            if (visual && visual != projectile.gameObject && visual.transform.IsChildOf(projectile.transform)) { return visual; }
            Transform spear = projectile.transform.Find("spear");
            return spear ? spear.gameObject : null;
        }

        internal static GameObject DonorModel(GameObject itemPrefab, out Transform projectileFrame)
        {
            projectileFrame = null;
            if (!itemPrefab) { return null; }
            // Any missing link in this chain gives null. ProjectileModel then returns null at
            // once, and the code falls through to the equipped-model search.
            GameObject projectilePrefab = itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack?.m_attackProjectile;
            GameObject model = ProjectileModel(projectilePrefab ? projectilePrefab.GetComponent<Projectile>() : null, itemPrefab);
            if (model)
            {
                // projectileFrame is set only on this path. On the equipment fallback it stays
                // null, so a caller can tell whether the model sits inside a projectile prefab.
                projectileFrame = projectilePrefab.transform;
                return model;
            }
            // Fallback order: registered equipped model, then the item stand's attach prefab, then
            // an "attach_skin" child of the item. The one found is resolved through
            // ItemStand.GetAttachGameObject.
            GameObject equipment = VisualCapabilities.Registered(itemPrefab, itemPrefab, ModelPurpose.Equipped, out _);
            if (!equipment) { equipment = ItemStand.GetAttachPrefab(itemPrefab); }
            if (!equipment)
            {
                Transform attached = itemPrefab.transform.Find("attach_skin");
                equipment = attached ? attached.gameObject : null;
            }
            return equipment ? ItemStand.GetAttachGameObject(equipment) : null;
        }

        internal static bool IsThrownItem(Projectile projectile, ItemDrop.ItemData item)
        {
            if (!projectile || item == null) { return false; }
            // Matching by reference covers the thrown copy that carries the item. Otherwise the
            // projectile counts as thrown by the item if its prefab name equals the name of the
            // item's secondary-attack projectile.
            if (projectile.m_spawnItem == item) { return true; }
            GameObject expected = item.m_shared?.m_secondaryAttack?.m_attackProjectile;
            return expected && Utils.GetPrefabName(projectile.gameObject) == expected.name;
        }
    }
}
