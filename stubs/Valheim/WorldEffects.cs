// Stand-in for Valheim (assembly_valheim), written for JallaFen: the small behaviours on item and effect models (styles, glows, light drivers, decals, trails, sounds). Not the game's code.
using System.Collections.Generic;
using UnityEngine;

// Picks a style (variant) of an item's model; the shader's _Style value is kept on the renderer's material.
public class ItemStyle : MonoBehaviour
{
    public void Setup(int style)
    {
        Renderer renderer = GetComponent<Renderer>();
        if (renderer && renderer.sharedMaterial)
        {
            renderer.sharedMaterial.SetFloat("_Style", style);
        }
    }
}

// Makes the particles under it stronger for better qualities of the item (emission rate).
public class ParticleIntensityScaler : MonoBehaviour
{
    public float m_qualityScale = 0.25f;

    private readonly Dictionary<ParticleSystem, float> m_originalRates = new Dictionary<ParticleSystem, float>();

    public void CacheOriginalValues()
    {
        m_originalRates.Clear();
        foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
        {
            m_originalRates[system] = system.emission.rateOverTimeMultiplier;
        }
    }

    public void SetQuality(int quality)
    {
        float factor = 1f + Mathf.Max(0, quality - 1) * m_qualityScale;
        foreach (KeyValuePair<ParticleSystem, float> entry in m_originalRates)
        {
            if (entry.Key)
            {
                ParticleSystem.EmissionModule emission = entry.Key.emission;
                emission.rateOverTimeMultiplier = entry.Value * factor;
            }
        }
    }
}

// The swing trail of a melee weapon; nothing is drawn here.
public class MeleeWeaponTrail : MonoBehaviour
{
}

// A sound effect; nothing is played here.
public class ZSFX : MonoBehaviour
{
}

// Drives a light's range and shadows by distance; nothing is drawn here.
public class LightLod : MonoBehaviour
{
}

// Makes a light flicker; nothing is drawn here.
public class LightFlicker : MonoBehaviour
{
}

// Leaves decals where its particles land, through a second particle system.
public class ParticleDecal : MonoBehaviour
{
    public ParticleSystem m_decalSystem;
}

// Swirls a particle system's particles; nothing is simulated here.
public class VortexParticles : MonoBehaviour
{
}

// Wraps a particle system's particles around the camera; nothing is simulated here.
public class WrapParticles : MonoBehaviour
{
}

// Tells Valheim's material manager that its renderers' materials changed; nothing is drawn here.
public class MaterialManNotifier : MonoBehaviour
{
}
