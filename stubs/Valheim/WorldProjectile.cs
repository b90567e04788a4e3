// Stand-in for Valheim (assembly_valheim), written for JallaFen: Projectile and EffectList. Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Instantiates every enabled effect prefab at the place given and returns the new objects.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab || (variant >= 0 && effect.m_variant >= 0 && variant != effect.m_variant))
            {
                continue;
            }
            Transform parent = baseParent;
            Vector3 position = basePos;
            Quaternion rotation = baseRot;
            if (!string.IsNullOrEmpty(effect.m_childTransform) && parent)
            {
                Transform child = Utils.FindChild(parent, effect.m_childTransform);
                if (child)
                {
                    parent = child;
                    position = parent.position;
                }
            }
            if (parent && effect.m_inheritParentRotation)
            {
                rotation = parent.rotation;
            }
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, position, rotation);
            instance.SetActive(true);
            if (effect.m_scale)
            {
                instance.transform.localScale = baseParent && effect.m_inheritParentScale ? baseParent.localScale * scale : new Vector3(scale, scale, scale);
            }
            else if (baseParent && effect.m_inheritParentScale)
            {
                instance.transform.localScale = baseParent.localScale;
            }
            if (effect.m_attach && parent)
            {
                instance.transform.SetParent(parent);
            }
            created.Add(instance);
        }
        return created.ToArray();
    }

}

// A shot in flight. Nothing flies here: a shot keeps its velocity as data, lives m_ttl seconds, and hits when
// OnHit is called.
public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public bool m_attachToClosestBone;
    public bool m_attachToRigidBody;
    public bool m_stopEmittersOnHit = true;
    public bool m_respawnItemOnHit;
    public bool m_canChangeVisuals;
    public GameObject m_visual;
    public GameObject m_spawnOnHit;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();

    [NonSerialized]
    public ItemDrop.ItemData m_spawnItem;

    private ZNetView m_nview;
    private Vector3 m_vel;
    private string m_visualName = "";
    private bool m_didHit;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Only the velocity, the item to respawn and the item's visual name are kept. The owner,
    /// hitNoise, hitData and ammo arguments are ignored here, while the game's projectile keeps
    /// them to deal its damage and credit its owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_vel = velocity;
        if (m_respawnItemOnHit)
        {
            m_spawnItem = item;
        }
        // A thrown item shows its own model in flight: its name goes into the ZDO for every client.
        if (m_canChangeVisuals && item != null && item.m_dropPrefab && m_nview && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("visual", item.m_dropPrefab.name);
        }
    }

    /// <summary>
    /// Only the lifetime counts down here. The game's projectile also moves by its velocity under
    /// gravity each physics step and finds its own hits.
    /// </summary>
    private void Update()
    {
        UpdateVisual();
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_didHit)
        {
            return;
        }
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f)
        {
            Destroy(gameObject);
        }
    }

    // The flight model: the item named in the ZDO replaces m_visual when it changes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisual()
    {
        if (!m_canChangeVisuals || !m_nview || !m_nview.IsValid())
        {
            return;
        }
        string wanted = m_nview.GetZDO().GetString("visual", "");
        if (wanted.Length == 0 || wanted == m_visualName)
        {
            return;
        }
        m_visualName = wanted;
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(wanted) : null;
        GameObject attach = prefab ? ItemStand.GetAttachPrefab(prefab) : null;
        if (!attach)
        {
            return;
        }
        if (m_visual)
        {
            Destroy(m_visual);
        }
        m_visual = Instantiate(ItemStand.GetAttachGameObject(attach), transform, false);
        m_visual.transform.localPosition = Vector3.zero;
        m_visual.transform.localRotation = Quaternion.identity;
        m_visual.SetActive(true);
    }

    // The hit: its effects are made where it hit, what it spawns on hit appears, and the shot is gone unless it stays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        // No damage is dealt to what was hit, because this stub keeps no hit data. The game's
        // projectile applies its hit data to the object it strikes.
        if (m_didHit)
        {
            return;
        }
        Quaternion facing = normal == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(-normal);
        if (water)
        {
            m_hitWaterEffects.Create(hitPoint, Quaternion.identity);
        }
        else
        {
            m_hitEffects.Create(hitPoint, facing);
        }
        if (m_spawnOnHit)
        {
            Instantiate(m_spawnOnHit, hitPoint, facing).SetActive(true);
        }
        if (m_spawnItem != null && m_spawnItem.m_dropPrefab)
        {
            ItemDrop.DropItem(m_spawnItem, 0, hitPoint, transform.rotation);
        }
        m_didHit = true;
        transform.position = hitPoint;
        if (m_stopEmittersOnHit)
        {
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>())
            {
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = false;
            }
        }
        if (!m_stayAfterHitStatic && !m_stayAfterHitDynamic && (!m_nview || !m_nview.IsValid() || m_nview.IsOwner()))
        {
            Destroy(gameObject);
        }
    }
}
