// Stand-in for Valheim (assembly_valheim), written for JallaFen: VisEquipment (the worn items' models on a character) and VisSlot. Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum VisSlot
{
    LeftHand,
    RightHand,
    Shield,
    Chest,
    Legs,
    Helmet,
    Shoulder,
    Utility
}

// Keeps the names of the worn items (in the ZDO when there is one, as hashes) and, every frame, attaches the
// models of what changed: an item's "attach" child under the joint of its slot, its "attach_*" children for armor.
public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public ZNetView m_nViewOverride;

    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;

    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public Player m_playerComponent;

    private string m_leftItem = "";
    private string m_rightItem = "";
    private string m_chestItem = "";
    private string m_legItem = "";
    private string m_helmetItem = "";
    private string m_shoulderItem = "";
    private string m_beardItem = "";
    private string m_hairItem = "";
    private string m_utilityItem = "";
    private string m_leftBackItem = "";
    private string m_rightBackItem = "";
    private int m_shoulderItemVariant;
    private int m_leftItemVariant;
    private int m_leftBackItemVariant;
    private int m_leftItemQuality = 1;
    private int m_rightItemQuality = 1;
    private int m_shoulderItemQuality = 1;
    private int m_leftBackItemQuality = 1;
    private int m_rightBackItemQuality = 1;
    private int m_modelIndex;

    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private GameObject m_helmetItemInstance;
    private GameObject m_leftBackItemInstance;
    private GameObject m_rightBackItemInstance;
    private List<GameObject> m_chestItemInstances;
    private List<GameObject> m_legItemInstances;
    private List<GameObject> m_shoulderItemInstances;
    private List<GameObject> m_utilityItemInstances;
    private List<GameObject> m_beardItemInstances;
    private List<GameObject> m_hairItemInstances;

    private int m_currentLeftItemHash;
    private int m_currentRightItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentHelmetItemHash;
    private int m_currentShoulderItemHash;
    private int m_currentBeardItemHash;
    private int m_currentHairItemHash;
    private int m_currentUtilityItemHash;
    private int m_currentLeftBackItemHash;
    private int m_currentRightBackItemHash;
    private int m_currentLeftItemVariant;
    private int m_currentShoulderItemVariant;
    private int m_currentLeftBackItemVariant;
    private int m_currentLeftItemQuality = 1;
    private int m_currentRightItemQuality = 1;
    private int m_currentShoulderItemQuality = 1;
    private int m_currentLeftBackItemQuality = 1;
    private int m_currentRightBackItemQuality = 1;
    private int m_currentModelIndex = -1;

    private ItemDrop.ItemData.HelmetHairType m_helmetHideHair;
    private ItemDrop.ItemData.HelmetHairType m_helmetHideBeard;

    private ZNetView m_nview;
    private GameObject m_visual;

    private void Awake()
    {
        m_nview = m_nViewOverride ? m_nViewOverride : GetComponent<ZNetView>();
        Transform visual = transform.Find("Visual");
        m_visual = visual ? visual.gameObject : gameObject;
        m_playerComponent = GetComponent<Player>();
        // The joints come with the character's model; a model built without them gets plain placeholder joints.
        m_leftHand = Joint(m_leftHand, "LeftHand_Attach");
        m_rightHand = Joint(m_rightHand, "RightHand_Attach");
        m_helmet = Joint(m_helmet, "Helmet_attach");
        m_backShield = Joint(m_backShield, "BackShield_attach");
        m_backMelee = Joint(m_backMelee, "BackOneHanded_attach");
        m_backTwohandedMelee = Joint(m_backTwohandedMelee, "BackTwohanded_attach");
        m_backBow = Joint(m_backBow, "BackBow_attach");
        m_backTool = Joint(m_backTool, "BackTool_attach");
        m_backAtgeir = Joint(m_backAtgeir, "BackAtgeir_attach");
    }

    private Transform Joint(Transform joint, string name)
    {
        if (joint)
        {
            return joint;
        }
        Transform found = Utils.FindChild(m_visual.transform, name);
        if (found)
        {
            return found;
        }
        Transform created = new GameObject(name).transform;
        created.SetParent(m_visual.transform, false);
        return created;
    }

    private void Start()
    {
        if (!m_playerComponent)
        {
            m_playerComponent = GetComponent<Player>();
        }
        UpdateVisuals();
    }

    private void Update()
    {
        UpdateVisuals();
    }

    private ZDO OwnedZDO()
    {
        return m_nview && m_nview.GetZDO() != null && m_nview.IsOwner() ? m_nview.GetZDO() : null;
    }

    private static int Hash(string name)
    {
        return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
    }

    public void SetItem(VisSlot slot, string name, int variant = 0, int quality = 1)
    {
        switch (slot)
        {
            case VisSlot.LeftHand:
            case VisSlot.Shield:
                SetLeftItem(name, variant, quality);
                break;
            case VisSlot.RightHand:
                SetRightItem(name, quality);
                break;
            case VisSlot.Chest:
                SetChestItem(name);
                break;
            case VisSlot.Legs:
                SetLegItem(name);
                break;
            case VisSlot.Helmet:
                SetHelmetItem(name);
                break;
            case VisSlot.Shoulder:
                SetShoulderItem(name, variant, quality);
                break;
            case VisSlot.Utility:
                SetUtilityItem(name);
                break;
        }
    }

    public void SetLeftItem(string name, int variant, int quality = 1)
    {
        if (m_leftItem == name && m_leftItemVariant == variant && m_leftItemQuality == quality)
        {
            return;
        }
        m_leftItem = name;
        m_leftItemVariant = variant;
        m_leftItemQuality = quality;
        ZDO zdo = OwnedZDO();
        if (zdo != null)
        {
            zdo.Set("LeftItem", Hash(name));
            zdo.Set("LeftItemVariant", variant);
            zdo.Set("LeftItemQuality", quality);
        }
    }

    public void SetRightItem(string name, int quality = 1)
    {
        if (m_rightItem == name && m_rightItemQuality == quality)
        {
            return;
        }
        m_rightItem = name;
        m_rightItemQuality = quality;
        ZDO zdo = OwnedZDO();
        if (zdo != null)
        {
            zdo.Set("RightItem", Hash(name));
            zdo.Set("RightItemQuality", quality);
        }
    }

    public void SetLeftBackItem(string name, int variant, int quality = 1)
    {
        if (m_leftBackItem == name && m_leftBackItemVariant == variant && m_leftBackItemQuality == quality)
        {
            return;
        }
        m_leftBackItem = name;
        m_leftBackItemVariant = variant;
        m_leftBackItemQuality = quality;
        ZDO zdo = OwnedZDO();
        if (zdo != null)
        {
            zdo.Set("LeftBackItem", Hash(name));
            zdo.Set("LeftBackItemVariant", variant);
            zdo.Set("LeftBackItemQuality", quality);
        }
    }

    public void SetRightBackItem(string name, int quality = 1)
    {
        if (m_rightBackItem == name && m_rightBackItemQuality == quality)
        {
            return;
        }
        m_rightBackItem = name;
        m_rightBackItemQuality = quality;
        ZDO zdo = OwnedZDO();
        if (zdo != null)
        {
            zdo.Set("RightBackItem", Hash(name));
            zdo.Set("RightBackItemQuality", quality);
        }
    }

    public void SetChestItem(string name)
    {
        if (m_chestItem == name)
        {
            return;
        }
        m_chestItem = name;
        OwnedZDO()?.Set("ChestItem", Hash(name));
    }

    public void SetLegItem(string name)
    {
        if (m_legItem == name)
        {
            return;
        }
        m_legItem = name;
        OwnedZDO()?.Set("LegItem", Hash(name));
    }

    public void SetHelmetItem(string name)
    {
        if (m_helmetItem == name)
        {
            return;
        }
        m_helmetItem = name;
        OwnedZDO()?.Set("HelmetItem", Hash(name));
    }

    public void SetShoulderItem(string name, int variant, int quality = 1)
    {
        if (m_shoulderItem == name && m_shoulderItemVariant == variant && m_shoulderItemQuality == quality)
        {
            return;
        }
        m_shoulderItem = name;
        m_shoulderItemVariant = variant;
        m_shoulderItemQuality = quality;
        ZDO zdo = OwnedZDO();
        if (zdo != null)
        {
            zdo.Set("ShoulderItem", Hash(name));
            zdo.Set("ShoulderItemVariant", variant);
            zdo.Set("ShoulderItemQuality", quality);
        }
    }

    public void SetUtilityItem(string name)
    {
        if (m_utilityItem == name)
        {
            return;
        }
        m_utilityItem = name;
        OwnedZDO()?.Set("UtilityItem", Hash(name));
    }

    public void SetBeardItem(string name)
    {
        if (m_beardItem == name)
        {
            return;
        }
        m_beardItem = name;
        OwnedZDO()?.Set("BeardItem", Hash(name));
    }

    public void SetHairItem(string name)
    {
        if (m_hairItem == name)
        {
            return;
        }
        m_hairItem = name;
        OwnedZDO()?.Set("HairItem", Hash(name));
    }

    private void UpdateVisuals()
    {
        // Skin and hair colours are not applied in this stub; the game's VisEquipment also tints
        // the body and the hair and beard models from the colours kept in the ZDO.
        UpdateEquipmentVisuals();
        if (m_isPlayer)
        {
            UpdateBaseModel();
        }
    }

    // The worn items come from the ZDO when there is one (what every client sees), else from the names set here.
    private void UpdateEquipmentVisuals()
    {
        int left, right, chest, legs, helmet, shoulder, utility, beard, hair, leftBack, rightBack;
        int leftVariant, shoulderVariant, leftBackVariant;
        int leftQuality, rightQuality, shoulderQuality, leftBackQuality, rightBackQuality;
        ZDO zdo = m_nview ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            left = zdo.GetInt("LeftItem");
            right = zdo.GetInt("RightItem");
            chest = zdo.GetInt("ChestItem");
            legs = zdo.GetInt("LegItem");
            helmet = zdo.GetInt("HelmetItem");
            shoulder = zdo.GetInt("ShoulderItem");
            utility = zdo.GetInt("UtilityItem");
            beard = zdo.GetInt("BeardItem");
            hair = zdo.GetInt("HairItem");
            leftBack = zdo.GetInt("LeftBackItem");
            rightBack = zdo.GetInt("RightBackItem");
            leftVariant = zdo.GetInt("LeftItemVariant");
            shoulderVariant = zdo.GetInt("ShoulderItemVariant");
            leftBackVariant = zdo.GetInt("LeftBackItemVariant");
            leftQuality = zdo.GetInt("LeftItemQuality", 1);
            rightQuality = zdo.GetInt("RightItemQuality", 1);
            shoulderQuality = zdo.GetInt("ShoulderItemQuality", 1);
            leftBackQuality = zdo.GetInt("LeftBackItemQuality", 1);
            rightBackQuality = zdo.GetInt("RightBackItemQuality", 1);
        }
        else
        {
            left = Hash(m_leftItem);
            right = Hash(m_rightItem);
            chest = Hash(m_chestItem);
            legs = Hash(m_legItem);
            helmet = Hash(m_helmetItem);
            shoulder = Hash(m_shoulderItem);
            utility = Hash(m_utilityItem);
            beard = Hash(m_beardItem);
            hair = Hash(m_hairItem);
            leftBack = Hash(m_leftBackItem);
            rightBack = Hash(m_rightBackItem);
            leftVariant = m_leftItemVariant;
            shoulderVariant = m_shoulderItemVariant;
            leftBackVariant = m_leftBackItemVariant;
            leftQuality = m_leftItemQuality;
            rightQuality = m_rightItemQuality;
            shoulderQuality = m_shoulderItemQuality;
            leftBackQuality = m_leftBackItemQuality;
            rightBackQuality = m_rightBackItemQuality;
        }
        SetRightHandEquipped(right, rightQuality);
        SetLeftHandEquipped(left, leftVariant, leftQuality);
        SetChestEquipped(chest);
        SetLegEquipped(legs);
        SetHelmetEquipped(helmet, hair);
        SetShoulderEquipped(shoulder, shoulderVariant, shoulderQuality);
        SetUtilityEquipped(utility);
        if (m_isPlayer)
        {
            SetBeardEquipped(m_helmetHideBeard == ItemDrop.ItemData.HelmetHairType.Hidden ? 0 : beard);
            SetBackEquipped(leftBack, rightBack, leftBackVariant, leftBackQuality, rightBackQuality);
            SetHairEquipped(m_helmetHideHair == ItemDrop.ItemData.HelmetHairType.Hidden ? 0 : hair);
        }
    }

    // The body mesh of the chosen player model (m_models), kept in step when the models change.
    private void UpdateBaseModel()
    {
        if (!m_bodyModel || m_models == null || m_models.Length == 0)
        {
            return;
        }
        int index = m_modelIndex;
        ZDO zdo = m_nview ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            index = zdo.GetInt("ModelIndex");
        }
        index = Mathf.Clamp(index, 0, m_models.Length - 1);
        PlayerModel model = m_models[index];
        if (model == null || (m_currentModelIndex == index && m_bodyModel.sharedMesh == model.m_mesh))
        {
            return;
        }
        m_currentModelIndex = index;
        m_bodyModel.sharedMesh = model.m_mesh;
        if (model.m_baseMaterial && m_bodyModel.sharedMaterial)
        {
            // Only _MainTex is copied here; the game also copies the model's skin bump map.
            m_bodyModel.sharedMaterial.SetTexture("_MainTex", model.m_baseMaterial.GetTexture("_MainTex"));
        }
    }

    private static void DestroyAll(List<GameObject> instances)
    {
        if (instances == null)
        {
            return;
        }
        foreach (GameObject instance in instances)
        {
            if (instance)
            {
                Destroy(instance);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetRightHandEquipped(int hash, int quality)
    {
        if (m_currentRightItemHash == hash && m_currentRightItemQuality == quality)
        {
            return false;
        }
        if (m_rightItemInstance)
        {
            Destroy(m_rightItemInstance);
            m_rightItemInstance = null;
        }
        m_currentRightItemHash = hash;
        m_currentRightItemQuality = quality;
        if (hash != 0)
        {
            m_rightItemInstance = AttachItem(hash, 0, m_rightHand, true, false, quality);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetLeftHandEquipped(int hash, int variant, int quality)
    {
        if (m_currentLeftItemHash == hash && m_currentLeftItemVariant == variant && m_currentLeftItemQuality == quality)
        {
            return false;
        }
        if (m_leftItemInstance)
        {
            Destroy(m_leftItemInstance);
            m_leftItemInstance = null;
        }
        m_currentLeftItemHash = hash;
        m_currentLeftItemVariant = variant;
        m_currentLeftItemQuality = quality;
        if (hash != 0)
        {
            m_leftItemInstance = AttachItem(hash, variant, m_leftHand, true, false, quality);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetBackEquipped(int leftItem, int rightItem, int leftVariant, int leftQuality, int rightQuality)
    {
        if (m_currentLeftBackItemHash == leftItem && m_currentRightBackItemHash == rightItem && m_currentLeftBackItemVariant == leftVariant &&
            m_currentLeftBackItemQuality == leftQuality && m_currentRightBackItemQuality == rightQuality)
        {
            return false;
        }
        if (m_leftBackItemInstance)
        {
            Destroy(m_leftBackItemInstance);
            m_leftBackItemInstance = null;
        }
        if (m_rightBackItemInstance)
        {
            Destroy(m_rightBackItemInstance);
            m_rightBackItemInstance = null;
        }
        m_currentLeftBackItemHash = leftItem;
        m_currentRightBackItemHash = rightItem;
        m_currentLeftBackItemVariant = leftVariant;
        m_currentLeftBackItemQuality = leftQuality;
        m_currentRightBackItemQuality = rightQuality;
        if (m_currentLeftBackItemHash != 0)
        {
            m_leftBackItemInstance = AttachBackItem(leftItem, leftVariant, false, leftQuality);
        }
        if (m_currentRightBackItemHash != 0)
        {
            m_rightBackItemInstance = AttachBackItem(rightItem, 0, true, rightQuality);
        }
        return true;
    }

    // The back joint an item hangs on when it is put away, by its type.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachBackItem(int hash, int variant, bool rightHand, int quality)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        ItemDrop.ItemData.ItemType type = shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? shared.m_attachOverride : shared.m_itemType;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Torch:
                return AttachItem(hash, variant, rightHand ? m_backMelee : m_backTool, false, true, quality);
            case ItemDrop.ItemData.ItemType.Bow:
                return AttachItem(hash, variant, m_backBow, false, true, quality);
            case ItemDrop.ItemData.ItemType.Tool:
                return AttachItem(hash, variant, m_backTool, false, true, quality);
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                return AttachItem(hash, variant, m_backAtgeir, false, true, quality);
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                return AttachItem(hash, variant, m_backMelee, false, true, quality);
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return AttachItem(hash, variant, m_backTwohandedMelee, false, true, quality);
            case ItemDrop.ItemData.ItemType.Shield:
                return AttachItem(hash, variant, m_backShield, false, true, quality);
            default:
                return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetChestEquipped(int hash)
    {
        if (m_currentChestItemHash == hash)
        {
            return false;
        }
        m_currentChestItemHash = hash;
        if (m_chestItemInstances != null)
        {
            DestroyAll(m_chestItemInstances);
            m_chestItemInstances = null;
            SetBodyTextures("_ChestTex", null);
        }
        if (hash == 0)
        {
            return true;
        }
        ObjectDB database = ObjectDB.instance;
        if (!database)
        {
            return true;
        }
        GameObject prefab = database.GetItemPrefab(hash);
        if (prefab == null)
        {
            return true;
        }
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop && drop.m_itemData.m_shared.m_armorMaterial)
        {
            SetBodyTextures("_ChestTex", drop.m_itemData.m_shared.m_armorMaterial);
        }
        m_chestItemInstances = AttachArmor(hash, -1, 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetLegEquipped(int hash)
    {
        if (m_currentLegItemHash == hash)
        {
            return false;
        }
        m_currentLegItemHash = hash;
        if (m_legItemInstances != null)
        {
            DestroyAll(m_legItemInstances);
            m_legItemInstances = null;
            SetBodyTextures("_LegsTex", null);
        }
        if (hash == 0)
        {
            return true;
        }
        ObjectDB database = ObjectDB.instance;
        if (!database)
        {
            return true;
        }
        GameObject prefab = database.GetItemPrefab(hash);
        if (prefab == null)
        {
            return true;
        }
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop && drop.m_itemData.m_shared.m_armorMaterial)
        {
            SetBodyTextures("_LegsTex", drop.m_itemData.m_shared.m_armorMaterial);
        }
        m_legItemInstances = AttachArmor(hash, -1, 1);
        return true;
    }

    // Armor painted onto the body: the armor material's texture goes into the body material's slot.
    private void SetBodyTextures(string slot, Material armor)
    {
        if (!m_bodyModel || !m_bodyModel.sharedMaterial)
        {
            return;
        }
        // Only the named colour texture changes, and taking the armor off sets it to null; the
        // game also swaps the slot's bump and metal maps and falls back to an empty body texture.
        m_bodyModel.sharedMaterial.SetTexture(slot, armor ? armor.GetTexture(slot) : null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetHelmetEquipped(int hash, int hairHash)
    {
        if (m_currentHelmetItemHash == hash)
        {
            return false;
        }
        if (m_helmetItemInstance)
        {
            Destroy(m_helmetItemInstance);
            m_helmetItemInstance = null;
        }
        m_currentHelmetItemHash = hash;
        HelmetHides(hash, out m_helmetHideHair, out m_helmetHideBeard);
        if (hash != 0)
        {
            m_helmetItemInstance = AttachItem(hash, 0, m_helmet, true, false, 1);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HelmetHides(int itemHash, out ItemDrop.ItemData.HelmetHairType hideHair, out ItemDrop.ItemData.HelmetHairType hideBeard)
    {
        hideHair = ItemDrop.ItemData.HelmetHairType.Default;
        hideBeard = ItemDrop.ItemData.HelmetHairType.Default;
        if (itemHash == 0)
        {
            return;
        }
        ObjectDB database = ObjectDB.instance;
        if (!database)
        {
            return;
        }
        GameObject prefab = database.GetItemPrefab(itemHash);
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return;
        }
        hideHair = drop.m_itemData.m_shared.m_helmetHideHair;
        hideBeard = drop.m_itemData.m_shared.m_helmetHideBeard;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetShoulderEquipped(int hash, int variant, int quality)
    {
        if (m_currentShoulderItemHash == hash && m_currentShoulderItemVariant == variant && m_currentShoulderItemQuality == quality)
        {
            return false;
        }
        m_currentShoulderItemHash = hash;
        m_currentShoulderItemVariant = variant;
        m_currentShoulderItemQuality = quality;
        DestroyAll(m_shoulderItemInstances);
        m_shoulderItemInstances = null;
        if (hash != 0)
        {
            m_shoulderItemInstances = AttachArmor(hash, variant, quality);
        }
        return true;
    }

    private bool SetUtilityEquipped(int hash)
    {
        if (m_currentUtilityItemHash == hash)
        {
            return false;
        }
        m_currentUtilityItemHash = hash;
        DestroyAll(m_utilityItemInstances);
        m_utilityItemInstances = null;
        if (hash != 0)
        {
            m_utilityItemInstances = AttachArmor(hash, -1, 1);
        }
        return true;
    }

    private bool SetBeardEquipped(int hash)
    {
        if (m_currentBeardItemHash == hash)
        {
            return false;
        }
        m_currentBeardItemHash = hash;
        DestroyAll(m_beardItemInstances);
        m_beardItemInstances = null;
        if (hash != 0)
        {
            m_beardItemInstances = AttachArmor(hash, -1, 1);
        }
        return true;
    }

    private bool SetHairEquipped(int hash)
    {
        if (m_currentHairItemHash == hash)
        {
            return false;
        }
        m_currentHairItemHash = hash;
        DestroyAll(m_hairItemInstances);
        m_hairItemInstances = null;
        if (hash != 0)
        {
            m_hairItemInstances = AttachArmor(hash, -1, 1);
        }
        return true;
    }

    // An item's model under a joint: a copy of its "attach" child ("attach_back" when put away on the back,
    // "attach_skin" for a skinned model, which follows the body's bones instead), scaled by quality.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects, bool backAttach, int quality)
    {
        ObjectDB database = ObjectDB.instance;
        if (!database)
        {
            return null;
        }
        GameObject prefab = database.GetItemPrefab(itemHash);
        if (prefab == null)
        {
            return null;
        }
        GameObject source = null;
        int childCount = prefab.transform.childCount;
        for (int i = 0; i < childCount; i++)
        {
            Transform child = prefab.transform.GetChild(i);
            string name = child.gameObject.name;
            if (backAttach && name == "attach_back")
            {
                source = child.gameObject;
                break;
            }
            if (name == "attach" || (!backAttach && name == "attach_skin"))
            {
                source = child.gameObject;
                break;
            }
        }
        if (source == null)
        {
            return null;
        }
        GameObject instance = Instantiate(source);
        instance.SetActive(true);
        CleanupInstance(instance);
        if (enableEquipEffects)
        {
            EnableEquippedEffects(instance);
        }
        if (source.name == "attach_skin")
        {
            Transform parent = m_bodyModel ? m_bodyModel.transform.parent : m_visual.transform;
            instance.transform.SetParent(parent, false);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            FollowBody(instance);
        }
        else
        {
            instance.transform.SetParent(joint, false);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
        }
        ScaleByQuality(instance, prefab, quality);
        foreach (ItemStyle style in instance.GetComponentsInChildren<ItemStyle>(true))
        {
            style.Setup(variant);
        }
        return instance;
    }

    // Armor's models: every "attach_<joint>" child of the item goes under the joint of that name in the
    // character's model; "attach_skin" follows the body's bones.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<GameObject> AttachArmor(int itemHash, int variant, int quality)
    {
        ObjectDB database = ObjectDB.instance;
        if (!database)
        {
            return null;
        }
        GameObject prefab = database.GetItemPrefab(itemHash);
        if (!prefab)
        {
            return null;
        }
        List<GameObject> instances = new List<GameObject>();
        int childCount = prefab.transform.childCount;
        for (int i = 0; i < childCount; i++)
        {
            Transform child = prefab.transform.GetChild(i);
            string name = child.gameObject.name;
            if (!name.StartsWith("attach_", StringComparison.Ordinal))
            {
                continue;
            }
            string jointName = name.Substring(7);
            GameObject instance;
            if (jointName == "skin")
            {
                Transform parent = m_bodyModel ? m_bodyModel.transform.parent : m_visual.transform;
                instance = Instantiate(child.gameObject, parent, false);
                instance.SetActive(true);
                FollowBody(instance);
            }
            else
            {
                Transform joint = Utils.FindChild(m_visual.transform, jointName);
                if (joint == null)
                {
                    continue;
                }
                instance = Instantiate(child.gameObject);
                instance.SetActive(true);
                instance.transform.SetParent(joint, false);
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
            }
            if (variant >= 0)
            {
                foreach (ItemStyle style in instance.GetComponentsInChildren<ItemStyle>(true))
                {
                    style.Setup(variant);
                }
            }
            ScaleByQuality(instance, prefab, quality);
            CleanupInstance(instance);
            EnableEquippedEffects(instance);
            instances.Add(instance);
        }
        return instances;
    }

    private void FollowBody(GameObject instance)
    {
        if (!m_bodyModel)
        {
            return;
        }
        foreach (SkinnedMeshRenderer skinned in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            skinned.rootBone = m_bodyModel.rootBone;
            skinned.bones = m_bodyModel.bones;
        }
    }

    private static void ScaleByQuality(GameObject instance, GameObject prefab, int quality)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        float scale = drop ? drop.m_itemData.m_shared.m_scaleByQuality : 0f;
        if (quality > 1 && scale != 0f)
        {
            instance.transform.localScale *= 1f + (quality - 1) * scale;
        }
    }

    // A worn model is only a picture: its colliders and physics go.
    private static void CleanupInstance(GameObject instance)
    {
        foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
        }
        foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true))
        {
            body.isKinematic = true;
            body.detectCollisions = false;
        }
    }

    // The "equiped" child holds what shows only while the item is held (glows, flames).
    private static void EnableEquippedEffects(GameObject instance)
    {
        Transform equipped = instance.transform.Find("equiped");
        if (equipped)
        {
            equipped.gameObject.SetActive(true);
        }
    }
}
