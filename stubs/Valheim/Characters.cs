// Stand-in for Valheim (assembly_valheim), written for JallaFen: Character, Humanoid (equipment, attacks, pickup and drop) and Player (known items, custom data, save and load, the hotbar). Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's character classes. Character is the base; Humanoid keeps the inventory, the
/// equipment slots, the hidden hand items and the current attack; Player adds known items and
/// recipes, the timed equip queue, hotbar keys, and save and load. Pickup and UseItem lead through
/// ToggleEquipped and EquipItem to SetupEquipment, which pushes the worn items' prefab names to the
/// VisEquipment. Player.Load reads back what Save writes and then equips again the items the
/// inventory marks as equipped.
/// </summary>
[RequireComponent(typeof(ZNetView))]
public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_runSpeed = 7f;

    protected ZNetView m_nview;
    protected Rigidbody m_body;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    protected virtual void OnDestroy()
    {
    }

    protected virtual void Update()
    {
    }

    public bool IsPlayer()
    {
        return this is Player;
    }

    // Nothing moves by itself here: the velocity is the Rigidbody's, when there is one.
    public Vector3 GetVelocity()
    {
        return m_body ? m_body.velocity : Vector3.zero;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool IsDead()
    {
        return false;
    }

    public virtual bool InCutscene()
    {
        return false;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected string m_beardItem = "";
    protected string m_hairItem = "";
    protected Attack m_currentAttack;
    protected float m_attackDrawTime;
    protected VisEquipment m_visEquipment;

    public ItemDrop.ItemData RightItem
    {
        get { return m_rightItem; }
    }

    public ItemDrop.ItemData LeftItem
    {
        get { return m_leftItem; }
    }

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        if (!m_visEquipment)
        {
            // The prefab's VisEquipment, made here when the object was built without one.
            m_visEquipment = gameObject.AddComponent<VisEquipment>();
            m_visEquipment.m_isPlayer = this is Player;
        }
    }

    protected virtual void Start()
    {
        if (!IsPlayer())
        {
            GiveDefaultItems();
        }
    }

    protected override void Update()
    {
        base.Update();
        UpdateAttack(Time.deltaTime);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    private void GiveDefaultItems()
    {
        // Only m_defaultItems are handed out in this stub, and the random weapon, armor, shield,
        // set and item arrays are never read; Valheim's Humanoid also gives items picked from
        // those arrays.
        foreach (GameObject prefab in m_defaultItems)
        {
            if (!prefab)
            {
                continue;
            }
            ItemDrop.ItemData item = PickupPrefab(prefab, 0, false);
            if (item != null && item.IsEquipable())
            {
                EquipItem(item, false);
            }
        }
    }

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        ZNetView.m_forceDisableInit = true;
        GameObject instance;
        try
        {
            instance = Instantiate(prefab);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        ItemDrop drop = instance.GetComponent<ItemDrop>();
        if (drop && stackSize > 0)
        {
            drop.m_itemData.m_stack = Mathf.Clamp(stackSize, 1, drop.m_itemData.m_shared.m_maxStackSize);
        }
        if (Pickup(instance, autoequip, false))
        {
            return drop.m_itemData;
        }
        Destroy(instance);
        return null;
    }

    // Takes a world item into the inventory; the drop object goes away.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (IsTeleporting())
        {
            return false;
        }
        // autoPickupDelay is ignored in this stub; in Valheim it is passed to the drop's own
        // pickup-delay check.
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return false;
        }
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        if (item.m_dropPrefab == null && ObjectDB.instance)
        {
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
        }
        if (m_inventory.ContainsItem(item))
        {
            return false;
        }
        int stack = item.m_stack;
        bool added = m_inventory.AddItem(item);
        if (!added)
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        Destroy(go);
        if (autoequip && IsPlayer() && item.IsWeapon() && m_rightItem == null && m_hiddenRightItem == null &&
            (m_leftItem == null || !m_leftItem.IsTwoHanded()) && (m_hiddenLeftItem == null || !m_hiddenLeftItem.IsTwoHanded()))
        {
            EquipItem(item);
        }
        if (IsPlayer())
        {
            ShowPickupMessage(item, stack);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0)
        {
            return false;
        }
        if (item.m_shared.m_questItem)
        {
            Message(MessageHud.MessageType.Center, "$msg_cantdrop");
            return false;
        }
        if (amount > item.m_stack)
        {
            amount = item.m_stack;
        }
        RemoveEquipAction(item);
        UnequipItem(item, false);
        if (m_hiddenLeftItem == item)
        {
            m_hiddenLeftItem = null;
            SetupEquipment();
        }
        if (m_hiddenRightItem == item)
        {
            m_hiddenRightItem = null;
            SetupEquipment();
        }
        if (amount == item.m_stack)
        {
            if (!inventory.RemoveItem(item))
            {
                return false;
            }
        }
        else
        {
            inventory.RemoveItem(item, amount);
        }
        ItemDrop.ItemData dropped = item;
        if (item.m_dropPrefab)
        {
            ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + transform.up, transform.rotation);
            dropped = drop.m_itemData;
        }
        Message(MessageHud.MessageType.TopLeft, "$msg_dropped " + dropped.m_shared.m_name, dropped.m_stack, dropped.GetIcon());
        return true;
    }

    protected virtual void RemoveEquipAction(ItemDrop.ItemData item)
    {
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        return null;
    }

    public ItemDrop.ItemData GetAmmoItem()
    {
        return m_ammoItem;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item ||
            m_ammoItem == item || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item);
    }

    // Puts the item into its slot (hands follow Valheim's rules for one- and two-handed items, shields and torches).
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item) || InAttack())
        {
            return false;
        }
        if (item.m_shared.m_useDurability && item.m_durability <= 0f)
        {
            return false;
        }
        // triggerEquipEffects only reaches UnequipItem here, which does not read it, so no equip
        // or unequip effects play either way; Valheim plays the item's equip effect when it is
        // true.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_leftItem == null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                {
                    m_leftItem = item;
                }
                else
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                    if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
                    {
                        UnequipItem(m_leftItem, triggerEquipEffects);
                    }
                    m_rightItem = item;
                }
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
                    m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
                {
                    UnequipItem(m_leftItem, triggerEquipEffects);
                }
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon &&
                    m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            default:
                return false;
        }
        if (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
        {
            m_hiddenRightItem = null;
            m_hiddenLeftItem = null;
        }
        item.m_equipped = IsItemEquiped(item);
        SetupEquipment();
        return true;
    }

    // Using an item (from the inventory or the hotbar): an equipable item is put on or taken off.
    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item != null && item.IsEquipable())
        {
            ToggleEquipped(item);
        }
    }

    // At once when the item takes no time to equip, else through the player's equip queue.
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable())
        {
            return false;
        }
        if (InAttack())
        {
            return true;
        }
        Player player = this as Player;
        if (item.m_shared.m_equipDuration <= 0f || player == null)
        {
            if (IsItemEquiped(item))
            {
                UnequipItem(item);
            }
            else
            {
                EquipItem(item);
            }
        }
        else if (IsItemEquiped(item))
        {
            player.QueueUnequipAction(item);
        }
        else
        {
            player.QueueEquipAction(item);
        }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_hiddenLeftItem == item)
        {
            m_hiddenLeftItem = null;
            SetupEquipment();
        }
        if (m_hiddenRightItem == item)
        {
            m_hiddenRightItem = null;
            SetupEquipment();
        }
        if (!IsItemEquiped(item))
        {
            return;
        }
        if (m_currentAttack != null && m_currentAttack.GetWeapon() == item)
        {
            m_currentAttack.Stop();
            m_currentAttack = null;
        }
        if (m_rightItem == item)
        {
            m_rightItem = null;
        }
        else if (m_leftItem == item)
        {
            m_leftItem = null;
        }
        else if (m_chestItem == item)
        {
            m_chestItem = null;
        }
        else if (m_legItem == item)
        {
            m_legItem = null;
        }
        else if (m_ammoItem == item)
        {
            m_ammoItem = null;
        }
        else if (m_helmetItem == item)
        {
            m_helmetItem = null;
        }
        else if (m_shoulderItem == item)
        {
            m_shoulderItem = null;
        }
        else if (m_utilityItem == item)
        {
            m_utilityItem = null;
        }
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false);
        UnequipItem(m_helmetItem, false);
        UnequipItem(m_ammoItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false);
    }

    // Hands' items go onto the back (hidden) or come back from it, as Valheim's hide/show weapons does.
    public void HideHandItems()
    {
        if (m_leftItem == null && m_rightItem == null)
        {
            return;
        }
        ItemDrop.ItemData left = m_leftItem;
        ItemDrop.ItemData right = m_rightItem;
        UnequipItem(m_leftItem, false);
        UnequipItem(m_rightItem, false);
        m_hiddenLeftItem = left;
        m_hiddenRightItem = right;
        SetupEquipment();
    }

    protected void SetupEquipment()
    {
        // Only the visual equipment is refreshed in this stub; Valheim's SetupEquipment also
        // updates the status effects that worn items give.
        if (m_visEquipment && (m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner()))
        {
            SetupVisEquipment(m_visEquipment, false);
        }
    }

    private static string PrefabName(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "";
    }

    // Tells the VisEquipment what is worn: prefab names, variants and qualities of the equipped items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(PrefabName(m_leftItem), m_leftItem != null ? m_leftItem.m_variant : 0, m_leftItem != null ? m_leftItem.m_quality : 1);
            visEq.SetRightItem(PrefabName(m_rightItem), m_rightItem != null ? m_rightItem.m_quality : 1);
            if (IsPlayer())
            {
                visEq.SetLeftBackItem(PrefabName(m_hiddenLeftItem), m_hiddenLeftItem != null ? m_hiddenLeftItem.m_variant : 0,
                    m_hiddenLeftItem != null ? m_hiddenLeftItem.m_quality : 1);
                visEq.SetRightBackItem(PrefabName(m_hiddenRightItem), m_hiddenRightItem != null ? m_hiddenRightItem.m_quality : 1);
            }
        }
        visEq.SetChestItem(PrefabName(m_chestItem));
        visEq.SetLegItem(PrefabName(m_legItem));
        visEq.SetHelmetItem(PrefabName(m_helmetItem));
        visEq.SetShoulderItem(PrefabName(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0,
            m_shoulderItem != null ? m_shoulderItem.m_quality : 1);
        visEq.SetUtilityItem(PrefabName(m_utilityItem));
        if (IsPlayer())
        {
            visEq.SetBeardItem(m_beardItem);
            visEq.SetHairItem(m_hairItem);
        }
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    // Starts the current weapon's primary or secondary attack; InAttack() holds until the attack is done.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        if (secondaryAttack ? !weapon.HaveSecondaryAttack() : !weapon.HavePrimaryAttack())
        {
            return false;
        }
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, weapon))
        {
            return false;
        }
        m_currentAttack = attack;
        return true;
    }

    private void UpdateAttack(float dt)
    {
        if (m_currentAttack == null)
        {
            return;
        }
        m_currentAttack.Update(dt);
        if (m_currentAttack != null && m_currentAttack.IsDone())
        {
            m_currentAttack = null;
        }
    }

    public bool IsDrawingBow()
    {
        // Nothing in this stub sets m_attackDrawTime, so this always returns false; in Valheim the
        // draw time grows while a bow is being drawn.
        if (m_attackDrawTime <= 0f)
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        return weapon != null && weapon.m_shared.m_attack.m_bowDraw;
    }
}

public class Player : Humanoid
{
    private class EquipQueueData
    {
        public ItemDrop.ItemData m_item;
        public string m_name = "";
        public bool m_equip = true;
        public bool m_reload;
        public float m_time;
        public float m_duration;
    }

    private const int SaveVersion = 29;

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    [SerializeField]
    private List<SeasonalItemGroup> m_seasonalItemGroups = new List<SeasonalItemGroup>();

    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly List<EquipQueueData> m_equipQueue = new List<EquipQueueData>();
    private CraftingStation m_currentStation;
    private bool m_noPlacementCost;
    private bool m_teleporting;
    private bool m_isLoading;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnInventoryChanged));
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    protected override void Update()
    {
        base.Update();
        if (this == m_localPlayer)
        {
            // The hotbar keys 1-8 use the items in the inventory's first row.
            for (int index = 1; index <= 8; index++)
            {
                if (ZInput.GetKeyDown(KeyCode.Alpha0 + index))
                {
                    UseHotbarItem(index);
                }
            }
        }
        UpdateEquipQueue(Time.deltaTime);
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null)
        {
            UseItem(null, item, false);
        }
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    // What Valheim's Game does when it spawns the player: the profile's id and name go into the player's ZDO.
    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set("playerName", name);
        }
    }

    public long GetPlayerID()
    {
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L;
    }

    public string GetPlayerName()
    {
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "...") : "";
    }

    public override bool IsDead()
    {
        return m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("dead", false);
    }

    public override bool IsTeleporting()
    {
        // m_teleporting is never set in this stub, so this is always false, unlike Valheim, where
        // it is true while the player teleports.
        return m_teleporting;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        if (MessageHud.instance)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    public bool NoCostCheat()
    {
        // m_noPlacementCost is never set here, so this is always false and the cost bypasses in
        // GetAvailableRecipes never apply; in Valheim the nocost console command toggles it.
        return m_noPlacementCost;
    }

    public bool IsMaterialKnown(string name)
    {
        return m_knownMaterial.Contains(name);
    }

    public bool IsRecipeKnown(string name)
    {
        return m_knownRecipes.Contains(name);
    }

    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe && recipe.m_item)
        {
            m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        }
    }

    private void OnInventoryChanged()
    {
        if (m_isLoading)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            AddKnownItem(item);
        }
        UpdateKnownRecipesList();
    }

    // The first time an item is held, its name becomes known and an unlock message is queued.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Contains(item.m_shared.m_name))
        {
            return;
        }
        m_knownMaterial.Add(item.m_shared.m_name);
        if (!MessageHud.instance)
        {
            return;
        }
        string topic = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material ? "$msg_newmaterial"
            : item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy ? "$msg_newtrophy" : "$msg_newitem";
        MessageHud.instance.QueueUnlockMsg(item.GetIcon(), topic, item.m_shared.m_name);
    }

    private void UpdateKnownRecipesList()
    {
        if (!ObjectDB.instance)
        {
            return;
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe && recipe.m_enabled && recipe.m_item && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) &&
                HaveRequirements(recipe, true, 0))
            {
                AddKnownRecipe(recipe);
            }
        }
    }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (!ObjectDB.instance)
        {
            return;
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe && recipe.m_enabled && recipe.m_item &&
                (IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) || m_noPlacementCost) &&
                (RequiredCraftingStation(recipe, 1, false) || m_noPlacementCost))
            {
                available.Add(recipe);
            }
        }
    }

    private bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        if (!recipe.m_craftingStation)
        {
            return true;
        }
        if (!m_currentStation || m_currentStation.m_name != recipe.m_craftingStation.m_name)
        {
            return false;
        }
        return !checkLevel || m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    // discover: whether the recipe can be learnt (its materials are known); otherwise whether it can be made here now.
    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && !RequiredCraftingStation(piece, qualityLevel, true))
        {
            return false;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement == null || !requirement.m_resItem)
            {
                continue;
            }
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (requirement.m_amount > 0 && !m_knownMaterial.Contains(name))
                {
                    return false;
                }
                continue;
            }
            if (m_inventory.CountItems(name) < requirement.GetAmount(qualityLevel) * amount)
            {
                return false;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement == null || !requirement.m_resItem)
            {
                continue;
            }
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
            }
        }
    }

    private bool IsEquipActionQueued(ItemDrop.ItemData item)
    {
        foreach (EquipQueueData data in m_equipQueue)
        {
            if (data.m_item == item)
            {
                return true;
            }
        }
        return false;
    }

    protected override void RemoveEquipAction(ItemDrop.ItemData item)
    {
        m_equipQueue.RemoveAll(data => data.m_item == item);
    }

    private void CancelReloadAction()
    {
        m_equipQueue.RemoveAll(data => data.m_reload);
    }

    // Equipping takes the item's equip time; the action shows as "$hud_equipping <name>" while it runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return;
        }
        if (IsEquipActionQueued(item))
        {
            RemoveEquipAction(item);
            return;
        }
        CancelReloadAction();
        EquipQueueData data = new EquipQueueData();
        data.m_item = item;
        data.m_equip = true;
        data.m_duration = item.m_shared.m_equipDuration;
        data.m_name = "$hud_equipping " + item.m_shared.m_name;
        m_equipQueue.Add(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return;
        }
        if (IsEquipActionQueued(item))
        {
            RemoveEquipAction(item);
            return;
        }
        CancelReloadAction();
        EquipQueueData data = new EquipQueueData();
        data.m_item = item;
        data.m_equip = false;
        data.m_duration = item.m_shared.m_equipDuration;
        data.m_name = "$hud_unequipping " + item.m_shared.m_name;
        m_equipQueue.Add(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueReloadAction()
    {
        foreach (EquipQueueData queued in m_equipQueue)
        {
            if (queued.m_reload)
            {
                return;
            }
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload)
        {
            return;
        }
        EquipQueueData data = new EquipQueueData();
        data.m_item = weapon;
        data.m_reload = true;
        data.m_duration = weapon.m_shared.m_attack.m_reloadTime;
        data.m_name = "$hud_reloading " + weapon.m_shared.m_name;
        m_equipQueue.Add(data);
    }

    private void UpdateEquipQueue(float dt)
    {
        if (m_equipQueue.Count == 0)
        {
            return;
        }
        EquipQueueData data = m_equipQueue[0];
        data.m_time += dt;
        if (data.m_time < data.m_duration)
        {
            return;
        }
        m_equipQueue.RemoveAt(0);
        if (data.m_reload)
        {
            return;
        }
        if (data.m_equip)
        {
            EquipItem(data.m_item);
        }
        else
        {
            UnequipItem(data.m_item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetActionProgress(out string name, out float progress)
    {
        if (m_equipQueue.Count > 0 && m_equipQueue[0].m_duration > 0.5f)
        {
            EquipQueueData data = m_equipQueue[0];
            name = data.m_name;
            progress = Mathf.Clamp01(data.m_time / data.m_duration);
            return;
        }
        name = null;
        progress = 0f;
    }

    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
        {
            if (!EquipItem(item, false))
            {
                item.m_equipped = false;
            }
        }
    }

    // Writes the player's inventory, known recipes and items, and custom data.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // Fewer fields are written than in Valheim's Player.Save, which also stores state such as
        // skills and food, so a package written by one cannot be read by the other.
        pkg.Write(SaveVersion);
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count);
        foreach (string recipe in m_knownRecipes)
        {
            pkg.Write(recipe);
        }
        pkg.Write(m_knownMaterial.Count);
        foreach (string material in m_knownMaterial)
        {
            pkg.Write(material);
        }
        pkg.Write(m_beardItem);
        pkg.Write(m_hairItem);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> entry in m_customData)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value);
        }
    }

    // Reads back what Save wrote; the saved equipped items are worn again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        try
        {
            UnequipAllItems();
            // The version number is read and dropped, so every package is read in the one layout
            // Save writes; Valheim branches on the saved version to read older layouts.
            pkg.ReadInt();
            m_inventory.Load(pkg);
            m_knownRecipes.Clear();
            int recipes = pkg.ReadInt();
            for (int i = 0; i < recipes; i++)
            {
                m_knownRecipes.Add(pkg.ReadString());
            }
            m_knownMaterial.Clear();
            int materials = pkg.ReadInt();
            for (int i = 0; i < materials; i++)
            {
                m_knownMaterial.Add(pkg.ReadString());
            }
            m_beardItem = pkg.ReadString();
            m_hairItem = pkg.ReadString();
            m_customData.Clear();
            int entries = pkg.ReadInt();
            for (int i = 0; i < entries; i++)
            {
                string key = pkg.ReadString();
                m_customData[key] = pkg.ReadString();
            }
        }
        finally
        {
            m_isLoading = false;
        }
        UpdateKnownRecipesList();
        EquipInventoryItems();
    }
}
