// The start: does the host's part for the plug-in (BepInEx adds it to its manager object, the engine sends it
// frames and unloads it) and lets the game stand-in's creatures meet every job once.
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;
using Zenberen.TamedCreatureBalance;

static class Program
{
    static void Main()
    {
        Plugin plugin = Chainloader.ManagerObject.AddComponent<Plugin>();
        // Spawn(name, base, health, tamed) gives a player at 100/100, a wild wolf at 50/100 and a
        // tame boar at 20/50, each named with (Clone) as a spawned prefab is.
        Character player = Spawn<Player>("Player", 100F, 100F, false);
        Character wolf = Spawn<Humanoid>("Wolf(Clone)", 100F, 50F, false);
        Character boar = Spawn<Humanoid>("Boar(Clone)", 50F, 20F, true);
        // Update reaches the plug-in only through Second, so the values printed next are the ones
        // after one second of frames.
        Second();
        Console.WriteLine("1. first scan: saved tame boar " + Health(boar) + ", player " + Health(player) + ", wild wolf " + Health(wolf));

        // Tame only writes the tamed flag, and no frame is sent before the print, so any change
        // shown comes from the Tame call itself.
        wolf.GetComponent<Tameable>().Tame();
        Console.WriteLine("2. wolf tamed: " + Health(wolf));

        // Two ModifyDamage calls on one HitData show whether a repeated call scales the same hit
        // again; ModifyDamage by itself multiplies by 1F and leaves 20.
        Console.WriteLine("3. hits of 20: wolf's (ModifyDamage twice) " + Hit(wolf, 2) + ", boar's " + Hit(boar, 1));

        // Without a patch, SetLevel(3) sets the maximum to three times m_health and takes the look
        // from m_levelSetups[1] (index level minus 2), cached under "Wolf3".
        wolf.SetLevel(3);
        Material look = wolf.GetComponent<LevelEffects>().m_material;
        Console.WriteLine("4. wolf at level 3: " + Health(wolf) + ", hue " + look.GetFloat("_Hue") + ", saturation " + look.GetFloat("_Saturation")
            + ", value " + look.GetFloat("_Value") + ", emission " + look.GetColor("_EmissionColor"));

        // Only the boar is marked hungry, so the two ticks below compare a fed tame with a hungry
        // one.
        boar.GetComponent<Tameable>().m_hungry = true;
        // Without a patch, UpdateRegeneration(1F) heals 2 times dt, capped at the maximum.
        wolf.GetComponent<BaseAI>().UpdateRegeneration(1F);
        boar.GetComponent<BaseAI>().UpdateRegeneration(1F);
        Console.WriteLine("5. regeneration tick: fed wolf " + Health(wolf) + ", hungry boar " + Health(boar));

        // Current health 250 is above the level-1 maximum of 100, as for a creature saved under a
        // five-times maximum.
        Character lox = Spawn<Humanoid>("Lox(Clone)", 100F, 250F, true);
        ZDO zdo = lox.GetComponent<ZNetView>().GetZDO();
        // This is a record under the plug-in's previous keys, with base 100 and maximum 500, five
        // times the base.
        zdo.Set(Plugin.PreviousMarker, true);
        zdo.Set(Plugin.PreviousBaseKey, 100F);
        zdo.Set(Plugin.PreviousMaxKey, 500F);
        Console.WriteLine("6. lox with an x5 record: " + Health(lox));
        Second();
        Console.WriteLine("   next scan: " + Health(lox));

        // Unlike Tame, writing the flag directly calls nothing, so only the next scan can see the
        // change.
        boar.GetComponent<ZNetView>().GetZDO().Set("tamed", false);
        Second();
        Console.WriteLine("7. boar wild again, next scan: " + Health(boar));

        // Destroy removes the component and sends its OnDestroy at once, so the hit and the tick
        // below run after unloading.
        UnityEngine.Object.Destroy(plugin);
        wolf.GetComponent<BaseAI>().UpdateRegeneration(1F);
        Console.WriteLine("8. plug-in destroyed: wolf's hit " + Hit(wolf, 1) + ", wolf after the game's regeneration tick " + Health(wolf));
    }

    // A creature as the game spawns it: base health at level 1, then its current health.
    static Character Spawn<T>(string name, float baseHealth, float health, bool tamed) where T : Character, new()
    {
        // ZNetView is added first because IsTamed reads it, and Character goes before BaseAI and
        // LevelEffects because their Awake looks it up.
        var gameObject = new GameObject(name);
        gameObject.AddComponent<ZNetView>().GetZDO().Set("tamed", tamed);
        T character = gameObject.AddComponent<T>();
        gameObject.AddComponent<Tameable>();
        gameObject.AddComponent<BaseAI>();
        // Index 0 is used at level 2 and index 1 at level 3, and only the first sets an emission
        // colour.
        gameObject.AddComponent<LevelEffects>().m_levelSetups = new List<LevelEffects.LevelSetup>
        {
            new LevelEffects.LevelSetup { m_hue = .1F, m_saturation = .2F, m_value = .3F, m_setEmissiveColor = true, m_emissiveColor = new Color(1F, 0F, 0F) },
            new LevelEffects.LevelSetup { m_hue = -.4F, m_saturation = .5F, m_value = .6F, m_emissiveColor = new Color(0F, 0F, 1F) }
        };
        // m_health must be set before SetLevel(1), which makes the maximum m_health times the
        // level; SetHealth comes last because SetLevel leaves health alone.
        character.m_health = baseHealth;
        character.SetLevel(1);
        character.SetHealth(health);
        return character;
    }

    // One unscaled second of frames sent to the manager object.
    static void Second()
    {
        // Two frames of half a second each add up to one unscaled second.
        for (int i = 0; i < 2; ++i)
        {
            Time.unscaledDeltaTime = .5F;
            Chainloader.ManagerObject.SendMessage("Update");
        }
    }

    static string Health(Character c) => c.GetHealth().ToString("0.##") + "/" + c.GetMaxHealth().ToString("0.##");

    static string Hit(Character attacker, int times)
    {
        // The cast needs a Humanoid, and Player derives from it, so every creature spawned here
        // passes.
        var attack = new Attack { m_character = (Humanoid)attacker };
        var hit = new HitData();
        hit.m_damage.m_slash = 20F;
        for (int i = 0; i < times; ++i) attack.ModifyDamage(hit, 1F);
        return "20 -> " + hit.m_damage.m_slash.ToString("0.##");
    }
}
