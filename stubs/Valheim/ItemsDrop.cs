// Stand-in for Valheim (assembly_valheim), written for JallaFen: ItemDrop and its ItemData, SharedData and item enums. Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Stands in for the game's dropped-item component and the item data it carries, covering stacking,
/// durability, weight, equip checks, tooltips and network persistence. Awake adds the drop to a
/// static instance list and links its prefab from ObjectDB, and OnDestroy removes it again. Start
/// loads and then saves the item so that its ZDO and local copy agree, then passes the variant to
/// each ItemStyle child. Save and Load move the item through the ZDO under plain or slot-prefixed
/// keys, and Load is skipped while the ZDO's data revision matches the last one read. DropItem
/// spawns a copy of an item at a position and saves it.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            TwoHandedWeaponLeft = 22,
            Trinket = 24
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            TwoHandedClub,
            Bow,
            Shield,
            Torch,
            LeftTorch,
            Atgeir,
            TwoHandedAxe,
            FishingRod,
            Crossbow,
            Knives,
            Staves,
            Greatsword,
            MagicItem,
            DualAxes
        }

        public enum HelmetHairType
        {
            Default,
            Hidden,
            Half
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_attachOverride;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair = HelmetHairType.Hidden;
            public HelmetHairType m_helmetHideBeard;
            public string m_setName = "";
            public int m_setSize;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized]
        public long m_crafterID;
        [NonSerialized]
        public string m_crafterName = "";
        [NonSerialized]
        public Vector2i m_gridPos = Vector2i.zero;
        [NonSerialized]
        public bool m_equipped;
        [NonSerialized]
        public GameObject m_dropPrefab;

        // As in Valheim: a shallow copy (the SharedData stays shared) with its own custom data.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0)
            {
                return null;
            }
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Hands:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Torch:
                case ItemType.Shoulder:
                case ItemType.Utility:
                case ItemType.Tool:
                case ItemType.Ammo:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            return m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow ||
                m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft ||
                m_shared.m_itemType == ItemType.Torch;
        }

        public bool IsTwoHanded()
        {
            return m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft ||
                m_shared.m_itemType == ItemType.Bow;
        }

        public bool HavePrimaryAttack()
        {
            return m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        }

        public bool HaveSecondaryAttack()
        {
            return m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        }

        // The tooltip body under the item's title. When appending to another tooltip the description is left out.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            StringBuilder text = new StringBuilder(256);
            if (!appending)
            {
                text.Append(item.m_shared.m_description);
                text.Append("\n");
            }
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (item.m_shared.m_maxStackSize > 1)
            {
                text.AppendFormat("\n$item_stack: <color=orange>{0}/{1}</color>", stack, item.m_shared.m_maxStackSize);
            }
            text.AppendFormat("\n$item_weight: <color=orange>{0}</color>", (item.m_shared.m_weight * Mathf.Max(1, stack)).ToString("0.0"));
            if (item.m_shared.m_maxQuality > 1 && !crafting)
            {
                text.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            }
            if (item.m_shared.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float durability = crafting ? max : item.m_durability;
                text.AppendFormat("\n$item_durability: <color=orange>{0}%</color> <color=yellow>({1}/{2})</color>",
                    Mathf.CeilToInt(durability / max * 100f), Mathf.CeilToInt(durability), Mathf.CeilToInt(max));
            }
            if (item.m_crafterID != 0L && !crafting)
            {
                text.AppendFormat("\n$item_crafter: <color=orange>{0}</color>", item.m_crafterName);
            }
            if (!string.IsNullOrEmpty(item.m_shared.m_setName))
            {
                text.AppendFormat("\n$item_seteffect (<color=orange>{0}</color> $item_parts)", item.m_shared.m_setSize);
            }
            // Valheim's own tooltip goes on to list combat values such as damage and armor, while
            // this stub stops after the set line.
            return text.ToString();
        }
    }
    public ItemData m_itemData = new ItemData();

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    private ZNetView m_nview;
    private uint m_loadedRevision = uint.MaxValue;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (ObjectDB.instance)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
            if (prefab)
            {
                m_itemData.m_dropPrefab = prefab;
            }
        }
        if (m_nview && m_nview.IsValid())
        {
            Load();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        // Read first: Awake may have run before this object's ZNetView had its ZDO.
        Load();
        Save();
        foreach (ItemStyle style in GetComponentsInChildren<ItemStyle>(true))
        {
            style.Setup(m_itemData.m_variant);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // Writes the item into this drop's ZDO, when this client owns it.
    public void Save()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner())
        {
            SaveToZDO(m_itemData, m_nview.GetZDO());
        }
    }

    // Reads the item back from the ZDO whenever its data changed since the last read.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_loadedRevision)
        {
            return;
        }
        m_loadedRevision = zdo.DataRevision;
        LoadFromZDO(m_itemData, zdo, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        Load();
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_quality > 1)
        {
            text = text + "[" + m_itemData.m_quality + "] ";
        }
        if (m_itemData.m_stack > 1)
        {
            text = text + " x" + m_itemData.m_stack;
        }
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject instance = Instantiate(item.m_dropPrefab, position, rotation);
        instance.SetActive(true);
        ItemDrop drop = instance.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.Save();
        return drop;
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        SaveToZDO(itemData, zdo, -1);
    }

    // An index of 0 or more keeps the item under that slot's keys ("0_durability", ...), as armor stands do.
    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index)
    {
        string prefix = index < 0 ? "" : index + "_";
        zdo.Set(prefix + "durability", itemData.m_durability);
        zdo.Set(prefix + "stack", itemData.m_stack);
        zdo.Set(prefix + "quality", itemData.m_quality);
        zdo.Set(prefix + "variant", itemData.m_variant);
        zdo.Set(prefix + "crafterID", itemData.m_crafterID);
        zdo.Set(prefix + "crafterName", itemData.m_crafterName ?? "");
        zdo.Set(prefix + "dataCount", itemData.m_customData.Count);
        int number = 0;
        foreach (KeyValuePair<string, string> entry in itemData.m_customData)
        {
            zdo.Set(prefix + "data_" + number, entry.Key);
            zdo.Set(prefix + "data__" + number, entry.Value ?? "");
            number++;
        }
        zdo.Set(prefix + "worldLevel", itemData.m_worldLevel);
        zdo.Set(prefix + "pickedUp", itemData.m_pickedUp);
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        LoadFromZDO(itemData, zdo, -1);
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index)
    {
        string prefix = index < 0 ? "" : index + "_";
        itemData.m_durability = zdo.GetFloat(prefix + "durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt(prefix + "stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt(prefix + "quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt(prefix + "variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(prefix + "crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(prefix + "crafterName", itemData.m_crafterName);
        int count = zdo.GetInt(prefix + "dataCount", 0);
        itemData.m_customData.Clear();
        for (int i = 0; i < count; i++)
        {
            itemData.m_customData[zdo.GetString(prefix + "data_" + i, "")] = zdo.GetString(prefix + "data__" + i, "");
        }
        itemData.m_worldLevel = zdo.GetInt(prefix + "worldLevel", itemData.m_worldLevel);
        itemData.m_pickedUp = zdo.GetBool(prefix + "pickedUp", itemData.m_pickedUp);
    }
}
