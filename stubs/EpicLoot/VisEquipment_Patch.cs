// Stand-in for Epic Loot (assembly EpicLoot), written for JallaFen: the magic items' looks on equipment (VisEquipment_Patch). Not Epic Loot's code.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLoot
{
    public static class VisEquipment_Patch
    {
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
