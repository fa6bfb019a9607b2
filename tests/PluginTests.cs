/*
 * Each test loads the plug-in onto the manager object, spawns creatures as the game would and
 * drives scans by sending Update with one second of unscaled time. It then checks health, damage,
 * looks, regeneration, the log and Harmony's patch list. Console output goes to a StringWriter for
 * each test, so the plug-in's log lines can be searched. The creature list, the material cache and
 * Harmony patches are static or process-wide, so Dispose destroys the plug-in and every spawned
 * object after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Zenberen.TamedCreatureBalance;

// Harmony patches the whole process, so every test is in this one class, and they run one at a time.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The plug-in's Logger writes through Console, so the TCB lines land here.
    /// </summary>
    readonly StringWriter log = new StringWriter();
    /// <summary>
    /// Destroying these sends OnDestroy, which removes them from Character's static list, so the
    /// next test's scans don't see them.
    /// </summary>
    readonly List<GameObject> spawned = new List<GameObject>();
    Plugin plugin;

    public PluginTests()
    {
        Console.SetOut(log);
    }

    public void Dispose()
    {
        // Destroy ignores a null plug-in, and destroying a loaded one is expected to unpatch it
        // (see the first test).
        UnityEngine.Object.Destroy(plugin);
        spawned.ForEach(UnityEngine.Object.Destroy);
    }

    void Load() => plugin = Chainloader.ManagerObject.AddComponent<Plugin>();

    static void Scan()
    {
        Time.unscaledDeltaTime = 1F;
        Chainloader.ManagerObject.SendMessage("Update");
    }

    // A creature as the game spawns it: 100 health at level 1, a one-star and a two-star look.
    Character Spawn(string prefab, float health, bool tamed, int level = 1)
    {
        // The (Clone) suffix is stripped by GetPrefabName, so the look cache keys become "Wolf3"
        // and the like.
        var gameObject = new GameObject(prefab + "(Clone)");
        spawned.Add(gameObject);
        gameObject.AddComponent<ZNetView>().GetZDO().Set("tamed", tamed);
        Character c = gameObject.AddComponent<Humanoid>();
        gameObject.AddComponent<Tameable>();
        gameObject.AddComponent<BaseAI>();
        gameObject.AddComponent<LevelEffects>().m_levelSetups = new List<LevelEffects.LevelSetup> { Look(.1F, true), Look(.2F, false) };
        c.m_health = 100F;
        c.SetLevel(level);
        c.SetHealth(health);
        return c;
    }

    static LevelEffects.LevelSetup Look(float value, bool emissive) => new LevelEffects.LevelSetup
    {
        m_hue = value, m_saturation = value, m_value = value, m_setEmissiveColor = emissive, m_emissiveColor = new Color(value, 0F, 0F)
    };

    static ZDO Data(Character c) => c.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// The marker and the maximum are always written, but the base only when a key is given; the
    /// legacy record below has none.
    /// </summary>
    static void Record(Character c, string marker, string maxKey, float maximum, string baseKey = null, float normal = 0F)
    {
        Data(c).Set(marker, true);
        Data(c).Set(maxKey, maximum);
        if (baseKey != null) Data(c).Set(baseKey, normal);
    }

    static string Health(Character c) => c.GetHealth() + "/" + c.GetMaxHealth();

    static float Hit(Character attacker, int times)
    {
        var attack = new Attack { m_character = (Humanoid)attacker };
        var hit = new HitData();
        hit.m_damage.m_slash = 20F;
        for (int i = 0; i < times; ++i) attack.ModifyDamage(hit, 1F);
        return hit.m_damage.m_slash;
    }

    /// <summary>
    /// This counts every patched method in the process whose patch owners include the given ID.
    /// </summary>
    static int PatchedBy(string owner) => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(owner));

    [Fact]
    public void LoadPatchesAndDropsTheCachedLookAndUnloadUnpatches()
    {
        // The private static cache is reached by reflection and seeded with a blank material whose
        // hue reads 0, so a hue of .1 afterwards shows that the seeded entry was not used.
        var cache = (Dictionary<string, Material>)AccessTools.Field(typeof(LevelEffects), "m_materials").GetValue(null);
        cache["Wolf3"] = new Material();
        Load();
        Assert.Contains("TCB 1.1.0 READY | ", log.ToString());
        Assert.Equal(7, PatchedBy(Plugin.Id));
        Assert.Equal(.1F, Spawn("Wolf", 100F, false, 3).GetComponent<LevelEffects>().m_material.GetFloat("_Hue"));
        UnityEngine.Object.Destroy(plugin);
        Assert.Equal(0, PatchedBy(Plugin.Id));
    }

    [Fact]
    public void APatchThatCannotApplyLeavesNoPatchActive()
    {
        var own = new Harmony("tests");
        // A transpiler from another owner sits on UpdateRegeneration; the test expects Load then
        // to log PATCH FAILED, leave zero methods patched and let the wolf keep 50/100.
        own.Patch(AccessTools.Method(typeof(BaseAI), "UpdateRegeneration"), transpiler: new HarmonyMethod(typeof(PluginTests), nameof(NoHeal)));
        Load();
        int patched = PatchedBy(Plugin.Id);
        Character wolf = Spawn("Wolf", 50F, true);
        Scan();
        // The test's own patch is removed before the asserts, so a failing assert can't leave it
        // for later tests.
        own.UnpatchAll("tests");
        Assert.Contains("TCB 1.1.0 PATCH FAILED", log.ToString());
        Assert.Equal(0, patched);
        Assert.Equal("50/100", Health(wolf));
    }

    /// <summary>
    /// UpdateRegeneration returns void, so a lone ret is valid IL that heals nothing.
    /// </summary>
    static IEnumerable<CodeInstruction> NoHeal(IEnumerable<CodeInstruction> instructions) => new[] { new CodeInstruction(OpCodes.Ret) };

    [Fact]
    public void TamesAreScaledOnceAndKeepTheirSavedMaximum()
    {
        Load();
        Character wolf = Spawn("Wolf", 50F, true), boar = Spawn("Boar", 50F, true), wild = Spawn("Wolf", 50F, false);
        Scan();
        Scan();
        // The tests expect a wolf at 50/100 to become 300/600, six times, and the boar 150/300,
        // three times; health keeps its half.
        Assert.Equal("300/600", Health(wolf));
        Assert.Equal("150/300", Health(boar));
        Assert.Equal("50/100", Health(wild));
        // Two APPLIED lines over two scans mean one per tame, with none repeated; the split count
        // is occurrences plus one.
        Assert.Equal(2, log.ToString().Split("TCB APPLIED").Length - 1);
        Assert.DoesNotContain("TCB UPDATED", log.ToString());
        wolf.SetMaxHealth(100F);
        Assert.Equal(600F, wolf.GetMaxHealth());
        UnityEngine.Object.Destroy(plugin);
        Assert.Equal(600F, wolf.GetMaxHealth());
    }

    [Fact]
    public void AnOlderRecordIsUpdatedAndAWildCreatureGetsItsNormalMaximumBack()
    {
        Load();
        Character lox = Spawn("Lox", 250F, true), boar = Spawn("Boar", 150F, true);
        Record(lox, Plugin.PreviousMarker, Plugin.PreviousMaxKey, 500F, Plugin.PreviousBaseKey, 100F);
        Record(boar, Plugin.SourceMarker, Plugin.SourceMaxKey, 300F, Plugin.SourceBaseKey, 100F);
        Scan();
        // Health 250 of the recorded 500 is half, so the expected result is half of 300, that is
        // 150.
        Assert.Equal("150/300", Health(lox));
        Assert.Contains("TCB UPDATED", log.ToString());
        Assert.True(Data(boar).GetBool(Plugin.Marker));
        Data(lox).Set("tamed", false);
        Scan();
        // 150/300 is half, so going wild gives half of the normal 100.
        Assert.Equal("50/100", Health(lox));
        Assert.False(Data(lox).GetBool(Plugin.Marker) || Data(lox).GetBool(Plugin.PreviousMarker));
    }

    [Fact]
    public void RecordsThatNoLongerFitAreRescaledFromTheirNormalMaximum()
    {
        Load();
        Character wolf = Spawn("Wolf", 150F, true), legacy = Spawn("Wolf", 150F, true);
        // Maximum 300 over base 100 with factor 3 is expected to give way to six times the base;
        // 150/300 is half, so the result is 300/600.
        Record(wolf, Plugin.Marker, Plugin.MaxKey, 300F, Plugin.BaseKey, 100F);
        Data(wolf).Set(Plugin.FactorKey, 3F);
        // The legacy record has no base key, yet the same 300/600 is expected.
        Record(legacy, Plugin.LegacyMarker, Plugin.LegacyMaxKey, 300F);
        Scan();
        Assert.Equal("300/600", Health(wolf));
        Assert.Equal("300/600", Health(legacy));
    }

    [Fact]
    public void MarkersWithoutUsableValuesLeaveTheCreatureAlone()
    {
        Load();
        Character boar = Spawn("Boar", 50F, true);
        // With a marker but no values, the boar is expected to stay at 50/100 rather than become
        // 150/300.
        Data(boar).Set(Plugin.SourceMarker, true);
        Scan();
        Assert.Equal("50/100", Health(boar));
    }

    [Fact]
    public void TamingRescalesAtOnce()
    {
        Load();
        Character wolf = Spawn("Wolf", 50F, false);
        // No Scan follows, so the 300/600 must come from the Tame call itself.
        wolf.GetComponent<Tameable>().Tame();
        Assert.Equal("300/600", Health(wolf));
    }

    [Fact]
    public void ALevelChangeScalesTheNormalMaximumByTheLevels()
    {
        Load();
        Character boar = Spawn("Boar", 50F, true);
        Scan();
        // Base 100 at level 2 gives 200, and the boar's times three gives 600; health keeps its
        // half, 150 of 300 becoming 300 of 600.
        boar.SetLevel(2);
        Assert.Equal("300/600", Health(boar));
        Assert.Equal(200F, Data(boar).GetFloat(Plugin.BaseKey));
    }

    [Fact]
    public void TamesDealLessDamageOncePerHit()
    {
        Load();
        // 20 is expected to become 10 for a tame wolf even after two calls, 7 for a tame boar, and
        // to stay 20 for a wild wolf.
        Assert.Equal(10F, Hit(Spawn("Wolf", 50F, true), 2));
        Assert.Equal(7F, Hit(Spawn("Boar", 50F, true), 1));
        Assert.Equal(20F, Hit(Spawn("Wolf", 50F, false), 1));
    }

    [Fact]
    public void TwoStarWolvesWearTheOneStarLook()
    {
        Load();
        Material wolf = Spawn("Wolf", 50F, false, 3).GetComponent<LevelEffects>().m_material;
        // A level-3 wolf is expected to take setup index 0, all .1 with emission red .1, while a
        // level-3 boar takes index 1 and a wolf's setup list stays untouched.
        Assert.Equal(new[] { .1F, .1F, .1F, .1F }, new[] { wolf.GetFloat("_Hue"), wolf.GetFloat("_Saturation"), wolf.GetFloat("_Value"), wolf.GetColor("_EmissionColor").r });
        Assert.Equal(.2F, Spawn("Boar", 50F, false, 3).GetComponent<LevelEffects>().m_material.GetFloat("_Hue"));
        Assert.Equal(.2F, Spawn("Wolf", 50F, false, 2).GetComponent<LevelEffects>().m_levelSetups[1].m_hue);
    }

    [Fact]
    public void FedTamesRegenerateOnePercentAndHungryOnesNothing()
    {
        Load();
        Character wolf = Spawn("Wolf", 50F, true), boar = Spawn("Boar", 50F, true), wild = Spawn("Wolf", 50F, false);
        Scan();
        boar.GetComponent<Tameable>().m_hungry = true;
        foreach (Character c in new[] { wolf, boar, wild }) c.GetComponent<BaseAI>().UpdateRegeneration(1F);
        // One percent of 600 is 6; the hungry boar gains nothing, and the wild wolf gets the plain
        // 2 a second.
        Assert.Equal("306/600", Health(wolf));
        Assert.Equal("150/300", Health(boar));
        Assert.Equal("52/100", Health(wild));
    }

    [Fact]
    public void CreaturesNotOwnedHereOrDeadAreNeitherRescaledNorHealed()
    {
        Load();
        Character other = Spawn("Wolf", 50F, true), dead = Spawn("Wolf", 0F, true);
        other.GetComponent<ZNetView>().m_owned = false;
        Scan();
        foreach (Character c in new[] { other, dead }) c.GetComponent<BaseAI>().UpdateRegeneration(1F);
        // Without the expected checks, regeneration would lift these to 52/100 and 2/100.
        Assert.Equal("50/100", Health(other));
        Assert.Equal("0/100", Health(dead));
    }
}
