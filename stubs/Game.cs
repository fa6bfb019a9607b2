// Stand-in for the game's own classes that the plug-in patches and reads: creatures, their saved data
// (ZDO), taming, attacks, level looks and regeneration. Only the members that the plug-in, the host and the
// tests use; the patched methods keep the names and parameters that the plug-in's patches name.
using System;
using System.Collections.Generic;
using UnityEngine;

// A creature's saved data.
public class ZDO
{
    static uint lastId;
    readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
    public readonly ZDOID m_uid = new ZDOID { UserID = 1, ID = ++lastId };

    public bool GetBool(string name, bool defaultValue = false) => bools.TryGetValue(name, out bool value) ? value : defaultValue;

    public float GetFloat(string name, float defaultValue = 0F) => floats.TryGetValue(name, out float value) ? value : defaultValue;

    public void Set(string name, float value) => floats[name] = value;

    public void Set(string name, bool value) => bools[name] = value;
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public override string ToString() => UserID + ":" + ID;
}

public class ZNetView : MonoBehaviour
{
    readonly ZDO zdo = new ZDO();
    // Whether this machine owns the creature; another client's creature is set false by the host.
    public bool m_owned = true;

    public bool IsValid() => zdo != null;

    public ZDO GetZDO() => zdo;

    public bool IsOwner() => m_owned;
}

public class Character : MonoBehaviour
{
    static readonly List<Character> characters = new List<Character>();
    public ZNetView m_nViewOverride;
    // The prefab's health at level 1.
    public float m_health = 10F;
    float health, maxHealth;
    int level = 1;

    void Awake() => characters.Add(this);

    void OnDestroy() => characters.Remove(this);

    public static List<Character> GetAllCharacters() => characters;

    public virtual bool IsPlayer() => false;

    public bool IsTamed() => GetZDO().GetBool("tamed");

    public bool IsOwner() => GetComponent<ZNetView>().IsOwner();

    public bool IsDead() => health <= 0F;

    public float GetHealth() => health;

    public void SetHealth(float health) => this.health = health;

    public float GetMaxHealth() => maxHealth;

    public void SetMaxHealth(float health) => maxHealth = health;

    public void Heal(float hp, bool showText) => health = Math.Min(GetMaxHealth(), health + hp);

    public int GetLevel() => level;

    public void SetLevel(int level)
    {
        this.level = level;
        SetMaxHealth(m_health * level);
        LevelEffects effects = GetComponent<LevelEffects>();
        if (effects != null) effects.SetupLevelVisualization(level);
    }

    public ZDOID GetZDOID() => GetZDO().m_uid;

    ZDO GetZDO() => GetComponent<ZNetView>().GetZDO();
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public override bool IsPlayer() => true;
}

public class Tameable : MonoBehaviour
{
    // Set by the host in place of the game's feeding clock.
    public bool m_hungry;

    public bool IsHungry() => m_hungry;

    public void Tame() => GetComponent<ZNetView>().GetZDO().Set("tamed", true);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}

public class Attack
{
    public Humanoid m_character;

    public void ModifyDamage(HitData hitData, float damageFactor) => hitData.m_damage.Modify(damageFactor);
}

public class HitData
{
    public DamageTypes m_damage;
}

public struct DamageTypes
{
    public float m_blunt, m_slash, m_pierce;

    public void Modify(float multiplier)
    {
        m_blunt *= multiplier;
        m_slash *= multiplier;
        m_pierce *= multiplier;
    }
}

public class LevelEffects : MonoBehaviour
{
    public class LevelSetup
    {
        public float m_hue, m_saturation, m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor;
    }

    // Materials made for a prefab at a level, shared by every creature of that prefab and level.
    static Dictionary<string, Material> m_materials = new Dictionary<string, Material>();
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    // The material that the creature is drawn with.
    public Material m_material;
    Character m_character;

    void Awake() => m_character = GetComponent<Character>();

    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || level - 2 >= m_levelSetups.Count) return;
        LevelSetup setup = m_levelSetups[level - 2];
        string key = Utils.GetPrefabName(gameObject) + level;
        if (!m_materials.TryGetValue(key, out Material material))
        {
            material = new Material();
            material.SetFloat("_Hue", setup.m_hue);
            material.SetFloat("_Saturation", setup.m_saturation);
            material.SetFloat("_Value", setup.m_value);
            if (setup.m_setEmissiveColor) material.SetColor("_EmissionColor", setup.m_emissiveColor);
            m_materials[key] = material;
        }
        m_material = material;
    }
}

public class BaseAI : MonoBehaviour
{
    Character m_character;

    void Awake() => m_character = GetComponent<Character>();

    // The game's own regeneration: 2 health a second.
    public void UpdateRegeneration(float dt) => m_character.Heal(2F * dt, true);
}
