// Stand-in for Epic Loot (assembly EpicLoot-UnityLib), written for JallaFen: the enchanting table's window (EpicLoot_UnityLib.EnchantingTableUI). Not Epic Loot's code.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLoot_UnityLib
{
    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance;
        public GameObject Root;
        public MonoBehaviour SourceTable;

        public static void Show(GameObject enchantingUiPrefab, MonoBehaviour source)
        {
            if (!instance)
            {
                GameObject window = Instantiate(enchantingUiPrefab);
                instance = window.GetComponent<EnchantingTableUI>();
                if (!instance) instance = window.AddComponent<EnchantingTableUI>();
                instance.Root = window;
            }
            instance.SourceTable = source;
            instance.Root.SetActive(true);
        }

        public static void Hide()
        {
            if (instance) instance.Root.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsVisible()
        {
            return instance && instance.Root && instance.Root.activeSelf;
        }
    }
}
