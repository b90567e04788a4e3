// Stand-in for Epic Loot (assembly EpicLoot), written for JallaFen: the magic items' looks on equipment (VisEquipment_Patch, its patch of the game's VisEquipment.AttachItem). Not Epic Loot's code.
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    public static class VisEquipment_Patch
    {
        // Epic Loot's patch of the game: the model the game attaches for an item its character has equipped
        // takes the item's texture and effect.
        [HarmonyPostfix]
        public static void AttachItem_Postfix(VisEquipment __instance, int itemHash, GameObject __result)
        {
            Humanoid humanoid = __instance.GetComponent<Humanoid>();
            if (!__result || !humanoid) return;
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetEquippedItems())
            {
                if (!item.m_dropPrefab || item.m_dropPrefab.name.GetStableHashCode() != itemHash) continue;
                SetTextureOverrides(__result, item);
                SetItemFx(__result, item);
                return;
            }
        }

        // A magic item's models take Epic Loot's texture.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetTextureOverrides(GameObject itemInstance, ItemDrop.ItemData itemData)
        {
            if (!itemInstance || itemData == null || !itemData.IsMagic()) return;
            foreach (Renderer renderer in itemInstance.GetComponentsInChildren<Renderer>(true))
                if (renderer.sharedMaterial) renderer.sharedMaterial.SetTexture("_MainTex", MagicTexture);
        }

        // A magic item's models carry Epic Loot's effect: a playing particle system.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetItemFx(GameObject itemInstance, ItemDrop.ItemData itemData)
        {
            if (!itemInstance || itemData == null || !itemData.IsMagic()) return;
            GameObject effect = new GameObject("EpicLootFx");
            effect.transform.SetParent(itemInstance.transform, false);
            effect.AddComponent<ParticleSystem>().Play();
        }

        private static readonly Texture2D MagicTexture = new Texture2D(1, 1);
    }
}
