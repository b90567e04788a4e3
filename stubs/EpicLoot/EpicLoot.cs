// Stand-in for Epic Loot (assembly EpicLoot), written for JallaFen: the plug-in (which patches the game as it loads) and its magic items' names (ItemDataExtensions). Not Epic Loot's code.
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace EpicLoot
{
    [BepInPlugin(PluginId, "Epic Loot", "0.10.0")]
    public class EpicLoot : BaseUnityPlugin
    {
        public const string PluginId = "randyknapp.mods.epicloot";
        private Harmony _harmony;

        // Epic Loot's patches of the game go in as it loads and come out when it is destroyed.
        private void Awake()
        {
            _harmony = new Harmony(PluginId);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }

    public class MagicItem
    {
        public string DisplayName;
    }

    public static class ItemDataExtensions
    {
        // Where the item keeps its magic item data.
        private const string MagicItemKey = EpicLoot.PluginId + "#EpicLoot.MagicItemComponent";

        public static bool IsMagic(this ItemDrop.ItemData itemData)
        {
            return itemData.GetMagicItem() != null;
        }

        public static MagicItem GetMagicItem(this ItemDrop.ItemData itemData)
        {
            return itemData.m_customData.TryGetValue(MagicItemKey, out string name) ? new MagicItem { DisplayName = name } : null;
        }

        public static void SaveMagicItem(this ItemDrop.ItemData itemData, MagicItem magicItem)
        {
            itemData.m_customData[MagicItemKey] = magicItem.DisplayName ?? "";
        }

        // A magic item's own name, else the item's name token.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetDisplayName(this ItemDrop.ItemData itemData)
        {
            MagicItem magicItem = itemData.GetMagicItem();
            return magicItem != null && !string.IsNullOrEmpty(magicItem.DisplayName) ? magicItem.DisplayName : itemData.m_shared.m_name;
        }

        // The display name in the colour of its magic (or the override colour).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetDecoratedName(this ItemDrop.ItemData itemData, string colorOverride = null)
        {
            string color = !string.IsNullOrEmpty(colorOverride) ? colorOverride : itemData.IsMagic() ? "#00abff" : "white";
            return "<color=" + color + ">" + itemData.GetDisplayName() + "</color>";
        }
    }
}
