// Stand-in for Valheim (assembly_valheim), written for JallaFen: containers, armor and item stands, drop tables and the world's item sources, EnvMan. Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}

// A storage container: its inventory is kept in its ZDO (as a saved package) and read back when the ZDO changes.
public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    /// <summary>
    /// Nothing in this stub puts these items into the inventory; the game fills a new container
    /// from this table once, when its owner first loads it.
    /// </summary>
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_rootObjectOverride;

    private Inventory m_inventory;
    private ZNetView m_nview;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        Load();
    }

    private void Update()
    {
        Load();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsOwner()
    {
        return !m_nview || !m_nview.IsValid() || m_nview.IsOwner();
    }

    private void OnContainerChanged()
    {
        if (!m_loading && IsOwner())
        {
            Save();
        }
    }

    private void Save()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetBase64());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    private void Load()
    {
        if (!m_nview || !m_nview.IsValid() || m_nview.GetZDO().DataRevision == m_lastRevision)
        {
            return;
        }
        m_lastRevision = m_nview.GetZDO().DataRevision;
        string items = m_nview.GetZDO().GetString("items", "");
        if (string.IsNullOrEmpty(items))
        {
            return;
        }
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(items));
        }
        finally
        {
            m_loading = false;
        }
    }
}

// A smelter (or kiln): it processes ore put into it; nothing of that is kept here.
public class Smelter : MonoBehaviour
{
}

// An armor stand: each slot's item is kept in the stand's ZDO ("<slot>_item" and the item's data under
// "<slot>_..."), and the stand's VisEquipment shows it.
public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
        [NonSerialized]
        public string m_visualName = "";
        [NonSerialized]
        public int m_visualVariant;
    }

    public ZNetView m_netViewOverride;
    public string m_name = "$piece_armorstand";
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();

    private ZNetView m_nview;
    private VisEquipment m_visEquipment;

    private void Awake()
    {
        m_nview = m_netViewOverride ? m_netViewOverride : GetComponent<ZNetView>();
        m_visEquipment = GetComponentInChildren<VisEquipment>();
        if (!m_visEquipment)
        {
            // The stand's model, made here when the stand was built without one.
            m_visEquipment = gameObject.AddComponent<VisEquipment>();
            m_visEquipment.m_isPlayer = true;
            m_visEquipment.m_isArmorStand = true;
        }
    }

    private void Update()
    {
        UpdateVisual();
    }

    public bool HaveAttachment(int index)
    {
        return m_nview && m_nview.IsValid() && m_nview.GetZDO().GetString(index + "_item", "") != "";
    }

    private bool Fits(ArmorStandSlot slot, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (slot.m_supportedTypes.Count > 0)
        {
            return slot.m_supportedTypes.Contains(type);
        }
        switch (slot.m_slot)
        {
            case VisSlot.Helmet:
                return type == ItemDrop.ItemData.ItemType.Helmet;
            case VisSlot.Chest:
                return type == ItemDrop.ItemData.ItemType.Chest;
            case VisSlot.Legs:
                return type == ItemDrop.ItemData.ItemType.Legs;
            case VisSlot.Shoulder:
                return type == ItemDrop.ItemData.ItemType.Shoulder;
            case VisSlot.Utility:
                return type == ItemDrop.ItemData.ItemType.Utility;
            case VisSlot.Shield:
                return type == ItemDrop.ItemData.ItemType.Shield;
            case VisSlot.RightHand:
                return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                    type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Torch;
            case VisSlot.LeftHand:
                return type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
                    type == ItemDrop.ItemData.ItemType.Torch;
            default:
                return false;
        }
    }

    // Hangs the item on the first free slot that takes it; the user no longer has it.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid() || item.m_dropPrefab == null)
        {
            return false;
        }
        for (int index = 0; index < m_slots.Count; index++)
        {
            if (m_slots[index] == null || HaveAttachment(index) || !Fits(m_slots[index], item))
            {
                continue;
            }
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(index + "_item", item.m_dropPrefab.name);
            ItemDrop.SaveToZDO(item, zdo, index);
            user.UnequipItem(item, false);
            user.GetInventory().RemoveItem(item);
            UpdateVisual();
            return true;
        }
        user.Message(MessageHud.MessageType.Center, "$piece_armorstand_cantattach");
        return false;
    }

    private void UpdateVisual()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        for (int index = 0; index < m_slots.Count; index++)
        {
            if (m_slots[index] != null)
            {
                SetVisualItem(index, zdo.GetString(index + "_item", ""), zdo.GetInt(index + "_variant", 0), zdo.GetInt(index + "_quality", 1));
            }
        }
    }

    private void SetVisualItem(int index, string itemName, int variant, int quality)
    {
        ArmorStandSlot slot = m_slots[index];
        if (slot.m_visualName == itemName && slot.m_visualVariant == variant)
        {
            return;
        }
        slot.m_visualName = itemName;
        slot.m_visualVariant = variant;
        if (m_visEquipment)
        {
            m_visEquipment.SetItem(slot.m_slot, itemName, variant, quality);
        }
    }
}

// An item stand: the attached item's prefab name and data are kept in the stand's ZDO; a copy of the item's
// "attach" model shows on the stand.
public class ItemStand : MonoBehaviour
{
    public ZNetView m_netViewOverride;
    public string m_name = "";
    public Transform m_attachOther;
    public bool m_canBeRemoved = true;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();

    private ZNetView m_nview;
    private string m_visualName = "";
    private int m_visualVariant;
    private GameObject m_visualItem;
    private string m_currentItemName = "";

    private void Awake()
    {
        m_nview = m_netViewOverride ? m_netViewOverride : GetComponent<ZNetView>();
        if (!m_attachOther)
        {
            m_attachOther = transform;
        }
    }

    private void Update()
    {
        UpdateVisual();
    }

    // "<stand> ( <item> )" with the take prompt, or the attach prompt when it is empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!Player.m_localPlayer)
        {
            return "";
        }
        string text;
        if (HaveAttachment())
        {
            if (m_canBeRemoved)
            {
                text = m_name + " ( " + m_currentItemName + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take";
            }
            else
            {
                text = m_name + " ( " + m_currentItemName + " )";
            }
        }
        else
        {
            text = m_name + "\n[<color=yellow><b>1-8</b></color>] $piece_itemstand_attach";
        }
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public bool HaveAttachment()
    {
        return m_nview && m_nview.IsValid() && m_nview.GetZDO().GetString("item", "") != "";
    }

    public string GetAttachedItem()
    {
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("item", "") : "";
    }

    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item.m_dropPrefab == null || GetAttachPrefab(item.m_dropPrefab) == null)
        {
            return false;
        }
        foreach (ItemDrop unsupported in m_unsupportedItems)
        {
            if (unsupported && unsupported.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return false;
            }
        }
        foreach (ItemDrop supported in m_supportedItems)
        {
            if (supported && supported.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }
        }
        return m_supportedTypes.Contains(item.m_shared.m_itemType);
    }

    // Puts one of the item on the stand.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // A refused item gives false here with no message to the user; the game tells the user the
        // item can't be attached.
        if (!m_nview || !m_nview.IsValid() || HaveAttachment() || !CanAttach(item))
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("item", item.m_dropPrefab.name);
        ItemDrop.SaveToZDO(item, zdo);
        user.UnequipItem(item, false);
        user.GetInventory().RemoveOneItem(item);
        UpdateVisual();
        return true;
    }

    private void UpdateVisual()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        SetVisualItem(zdo.GetString("item", ""), zdo.GetInt("variant", 0), zdo.GetInt("quality", 1));
    }

    private void SetVisualItem(string itemName, int variant, int quality)
    {
        if (m_visualName == itemName && m_visualVariant == variant)
        {
            return;
        }
        m_visualName = itemName;
        m_visualVariant = variant;
        m_currentItemName = "";
        if (m_visualItem)
        {
            Destroy(m_visualItem);
            m_visualItem = null;
        }
        if (itemName == "")
        {
            return;
        }
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemName) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        GameObject attach = prefab ? GetAttachPrefab(prefab) : null;
        if (!drop || !attach)
        {
            return;
        }
        m_currentItemName = drop.m_itemData.m_shared.m_name;
        bool disabled = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_visualItem = Instantiate(GetAttachGameObject(attach), m_attachOther, false);
        }
        finally
        {
            ZNetView.m_forceDisableInit = disabled;
        }
        m_visualItem.transform.localPosition = attach.transform.localPosition;
        m_visualItem.transform.localRotation = attach.transform.localRotation;
        m_visualItem.SetActive(true);
        foreach (ItemStyle style in m_visualItem.GetComponentsInChildren<ItemStyle>(true))
        {
            style.Setup(variant);
        }
    }

    // The item's "attach" child: the model a stand (or a thrown item's flight) shows.
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item.transform.Find("attach");
        return attach ? attach.gameObject : null;
    }

    // The object whose copy shows the attach model.
    public static GameObject GetAttachGameObject(GameObject prefab)
    {
        return prefab;
    }
}

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
    }

    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
    }

    public List<Drop> m_drops = new List<Drop>();
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops = new DropTable();
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class LootSpawner : MonoBehaviour
{
    public DropTable m_items = new DropTable();
}

public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;

    public Light m_dirLight;

    public static EnvMan instance
    {
        get { return s_instance; }
    }

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }
}
