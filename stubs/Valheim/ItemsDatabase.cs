// Stand-in for Valheim (assembly_valheim), written for JallaFen: ObjectDB, Recipe, Piece requirements, CraftingStation, SeasonalItemGroup, Skills, Attack and HitData. Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public static ObjectDB instance
    {
        get { return m_instance; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    // Rebuilds the item lookup from m_items (other mods call it after adding items).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (!item)
            {
                continue;
            }
            int hash = item.name.GetStableHashCode();
            if (!m_itemByHash.ContainsKey(hash))
            {
                m_itemByHash.Add(hash, item);
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    }

}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality)
    {
        return Mathf.Max(1, m_minStationLevel) + (quality - 1);
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1)
            {
                return m_amount;
            }
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;

    // Station extensions (workbench add-ons) raise the level; none exist in this stand-in.
    private readonly List<GameObject> m_attachedExtensions = new List<GameObject>();

    public int GetLevel(bool checkExtensions = true)
    {
        // Nothing in this stub ever adds to the extension list, so the level is always 1, and
        // checkExtensions is ignored.
        return 1 + m_attachedExtensions.Count;
    }
}

public class SeasonalItemGroup : ScriptableObject
{
    public List<Recipe> m_recipes = new List<Recipe>();

    public List<Recipe> Recipes
    {
        get { return m_recipes; }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        Crossbows = 14
    }
}

public class HitData
{
    public Skills.SkillType m_skill;
}

// One attack of a weapon. Nothing is animated: an attack fires at its trigger time and is done at its end time.
[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }

    // The stand-in's animation: when the hit (or the shot) happens and when the attack is over, in seconds.
    private const float TriggerTime = 0.3f;
    private const float EndTime = 0.8f;

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public bool m_bowDraw;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_attackHitNoise = 30f;

    [NonSerialized]
    private Humanoid m_character;
    [NonSerialized]
    private ItemDrop.ItemData m_weapon;
    [NonSerialized]
    private ItemDrop.ItemData m_ammoItem;
    [NonSerialized]
    private float m_time;
    [NonSerialized]
    private bool m_triggered;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public ItemDrop.ItemData GetWeapon()
    {
        return m_weapon;
    }

    internal bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_triggered = false;
        return UseAmmo();
    }

    // A weapon with an ammo type shoots the holder's equipped ammo of that type, and cannot attack without it.
    private bool UseAmmo()
    {
        m_ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType))
        {
            return true;
        }
        ItemDrop.ItemData ammo = m_character.GetAmmoItem();
        if (ammo == null || ammo.m_shared.m_ammoType != m_weapon.m_shared.m_ammoType)
        {
            return false;
        }
        m_ammoItem = ammo;
        return true;
    }

    internal void Update(float dt)
    {
        m_time += dt;
        if (!m_triggered && m_time >= TriggerTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
    }

    public bool IsDone()
    {
        return m_time >= EndTime;
    }

    public void Stop()
    {
        m_time = EndTime;
    }

    private void OnAttackTrigger()
    {
        GameObject prefab = m_ammoItem != null ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if ((m_attackType != AttackType.Projectile && m_attackType != AttackType.TriggerProjectile) || !prefab || !m_character)
        {
            return;
        }
        Transform origin = m_character.transform;
        Vector3 position = origin.position + origin.forward + Vector3.up;
        GameObject shot = UnityEngine.Object.Instantiate(prefab, position, origin.rotation);
        shot.SetActive(true);
        Projectile projectile = shot.GetComponent<Projectile>();
        if (projectile)
        {
            HitData hitData = new HitData { m_skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None };
            projectile.Setup(m_character, origin.forward * m_projectileVel, m_attackHitNoise, hitData, m_weapon, m_ammoItem);
        }
    }
}
