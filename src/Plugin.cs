/*
 * Adjusts tamed non-player creatures through Harmony patches: wolves and other tames get scaled
 * maximum health and outgoing damage, fed tames regenerate a fixed share of their maximum, and
 * level-3 wolves reuse the first level setup's colors. Health state lives in each creature's ZDO
 * as a marker flag, normal maximum, scaled maximum and factor. ReadSaved turns those keys into a
 * HealthRecord, Plan derives the new maximum and health, and Save writes both. Apply runs from a
 * one-second scan in Update and from the Tame and SetLevel hooks, while the SetMaxHealth and
 * GetMaxHealth patches force the saved maximum whenever a record exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Zenberen.TamedCreatureBalance
{
    /// <summary>
    /// The incompatibility attribute stops BepInEx from loading this plugin alongside the plugin
    /// with that id.
    /// </summary>
    [BepInPlugin(Id, "Tamed Creature Balance", Version), BepInIncompatibility("zenberen.tamedwolfbalance")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "zenberen.tamedcreaturebalance";
        public const string Version = "1.1.0";
        /// <summary>
        /// Health factors multiply the normal maximum. Only a prefab named exactly "Wolf" gets the
        /// wolf values, and every other tame gets the general ones.
        /// </summary>
        internal const float HealthFactor = 3F;
        internal const float WolfHealthFactor = 6F;
        internal const float DamageFactor = .35F;
        internal const float WolfDamageFactor = .5F;
        /// <summary>
        /// Share of the current maximum healed per regeneration call, e.g. a maximum of 300 heals
        /// 3.
        /// </summary>
        internal const float RegenerationFactor = .01F;
        /// <summary>
        /// FactorKey stores the factor used when saving, so a wolf record written with 6 is read
        /// back with 6 rather than the default 3.
        /// </summary>
        internal const string Marker = "zenberen_tcb_v100";
        internal const string BaseKey = "zenberen_tcb_basehp_v100";
        internal const string MaxKey = "zenberen_tcb_maxhp_v100";
        internal const string FactorKey = "zenberen_tcb_hpfactor_v110";
        /// <summary>
        /// The three remaining key sets are only read as fallbacks in ReadSaved, with factors 3, 5
        /// and 3. The Legacy set has no base key.
        /// </summary>
        internal const string SourceMarker = "zenberen_twb_alltamed_v170";
        internal const string SourceBaseKey = "zenberen_twb_alltamed_basehp_v170";
        internal const string SourceMaxKey = "zenberen_twb_alltamed_maxhp_v170";
        internal const string PreviousMarker = "zenberen_twb_alltamed_v160";
        internal const string PreviousBaseKey = "zenberen_twb_alltamed_basehp_v160";
        internal const string PreviousMaxKey = "zenberen_twb_alltamed_maxhp_v160";
        internal const string LegacyMarker = "zenberen_twb_newtame_v150";
        internal const string LegacyMaxKey = "zenberen_twb_newtame_maxhp_v150";
        internal static ManualLogSource Log;
        Harmony harmony;
        bool ready;
        /// <summary>
        /// Counts down to the next scan of all characters.
        /// </summary>
        float scanTimer;

        void Awake()
        {
            Log = Logger;
            Logger.LogInfo("TCB 1.1.0 LOADING: " + typeof(Plugin).Assembly.Location);
            // Keyed by Id, so UnpatchSelf removes only this plugin's patches.
            harmony = new Harmony(Id);
            try
            {
                // Drops the cached wolf material before patching so it is rebuilt with the patched
                // colors.
                WolfAppearancePatch.ClearCachedAppearance();
                // Also runs the RegenerationPatch transpiler, which throws if it cannot find
                // exactly one Heal call, landing in the catch below.
                harmony.PatchAll(typeof(Plugin).Assembly);
                ready = true;
                Logger.LogInfo("TCB 1.1.0 READY | tamed wolves: HP x6, damage x0.5 | other tames: HP x3, damage x0.35 | fed regeneration 1% per tick | two-star wolves use one-star colors");
            }
            catch (Exception e)
            {
                // Removes any patches applied before the failure. ready stays false, so Update
                // never scans.
                harmony.UnpatchSelf();
                Logger.LogError("TCB 1.1.0 PATCH FAILED; no balance patches active: " + e);
            }
        }

        void Update()
        {
            if (!ready) return;
            // Unscaled time keeps the scan running when game time is slowed or paused.
            scanTimer -= Time.unscaledDeltaTime;
            if (scanTimer > 0F) return;
            // Apply returns early for creatures whose record is already consistent, so rescanning
            // every second is mostly lookups.
            scanTimer = 1F;
            List<Character> characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; ++i)
                Apply(characters[i]);
        }

        void OnDestroy()
        {
            ready = false;
            if (harmony != null) harmony.UnpatchSelf();
            Log = null;
        }

        /// <summary>
        /// Rejects zero, negative, NaN and infinite values. Every health value passes through this
        /// before being divided or multiplied.
        /// </summary>
        internal static bool Positive(float value)
        {
            return value > 0F && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static bool IsTamedCreature(Character c)
        {
            return c != null && !c.IsPlayer() && c.IsTamed();
        }

        internal static float DamageFactorFor(string prefabName)
        {
            return string.Equals(prefabName, "Wolf", StringComparison.Ordinal) ? WolfDamageFactor : DamageFactor;
        }

        internal static float HealthFactorFor(string prefabName)
        {
            return string.Equals(prefabName, "Wolf", StringComparison.Ordinal) ? WolfHealthFactor : HealthFactor;
        }

        static float HealthFactorFor(Character c)
        {
            return HealthFactorFor(Utils.GetPrefabName(c.gameObject));
        }

        /// <summary>
        /// Prefers m_nViewOverride and returns null when there is no valid view. Callers treat null
        /// as "no persistent data".
        /// </summary>
        internal static ZDO Data(Character c)
        {
            if (c == null) return null;
            ZNetView nview = c.m_nViewOverride != null ? c.m_nViewOverride : c.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        /// <summary>
        /// Normal is the unscaled maximum and Maximum the scaled one. Current is set only for the
        /// current key set. NeedsRepair means the stored values differ from the recomputed ones.
        /// </summary>
        internal struct HealthRecord
        {
            internal float Normal, Maximum;
            internal bool Current, NeedsRepair;
        }

        /// <summary>
        /// Needs the marker to be true. Normal comes from the base key; if that is missing or
        /// invalid, it is derived as maximum / factor. Example: a legacy max of 90 with factor 3
        /// gives normal 30 and target 90, and NeedsRepair is true because the saved normal read as
        /// 0. Returns false when no positive pair results.
        /// </summary>
        static bool ReadRecord(ZDO zdo, string marker, string baseKey, string maxKey, float factor, out HealthRecord record)
        {
            record = new HealthRecord();
            if (!zdo.GetBool(marker, false)) return false;
            float savedNormal = baseKey == null ? 0F : zdo.GetFloat(baseKey, 0F);
            float savedMaximum = zdo.GetFloat(maxKey, 0F);
            float normal = savedNormal;
            if (!Positive(normal) || !Positive(normal * factor)) normal = savedMaximum / factor;
            float target = normal * factor;
            if (!Positive(normal) || !Positive(target)) return false;
            record = new HealthRecord
            {
                Normal = normal,
                Maximum = target,
                NeedsRepair = savedNormal != normal || savedMaximum != target
            };
            return true;
        }

        internal static bool ReadSaved(ZDO zdo, out HealthRecord record)
        {
            record = new HealthRecord();
            if (zdo == null) return false;
            // A missing or invalid stored factor falls back to HealthFactor.
            float factor = zdo.GetFloat(FactorKey, HealthFactor);
            if (!Positive(factor)) factor = HealthFactor;
            // Only a record read from the current keys gets Current = true. Fallback records leave
            // it false, so Apply rewrites them under the current keys.
            if (ReadRecord(zdo, Marker, BaseKey, MaxKey, factor, out record))
            {
                record.Current = true;
                return true;
            }
            return ReadRecord(zdo, SourceMarker, SourceBaseKey, SourceMaxKey, HealthFactor, out record)
                || ReadRecord(zdo, PreviousMarker, PreviousBaseKey, PreviousMaxKey, 5F, out record)
                || ReadRecord(zdo, LegacyMarker, null, LegacyMaxKey, HealthFactor, out record);
        }

        /// <summary>
        /// Yields the saved maximum only for a tamed non-player creature with a readable record.
        /// The max-health patches use it.
        /// </summary>
        internal static bool Target(Character c, out float maximum)
        {
            maximum = 0F;
            HealthRecord record;
            if (!IsTamedCreature(c) || !ReadSaved(Data(c), out record)) return false;
            maximum = record.Maximum;
            return true;
        }

        /// <summary>
        /// Keeps the health fraction: at 40/100 with normal 100 and factor 3, the target is 300 and
        /// health 0.4 * 300 = 120. Min caps the fraction at 1 when health exceeds the maximum. Zero
        /// health fails the check, so the creature is not rescaled.
        /// </summary>
        internal static bool Plan(float currentMaximum, float currentHealth, float normalMaximum, float factor, out float targetMaximum, out float targetHealth)
        {
            targetMaximum = targetHealth = 0F;
            if (!Positive(currentMaximum) || !Positive(currentHealth) || !Positive(normalMaximum) || !Positive(factor)) return false;
            float target = normalMaximum * factor;
            if (!Positive(target)) return false;
            targetMaximum = target;
            targetHealth = Math.Min(1F, currentHealth / currentMaximum) * target;
            return Positive(targetHealth);
        }

        /// <summary>
        /// The ZDO keys are written before SetMaxHealth, so WriteMaxPatch's Target lookup already
        /// sees the new maximum instead of an older record.
        /// </summary>
        static void Save(Character c, ZDO zdo, float normal, float maximum, float health)
        {
            zdo.Set(BaseKey, normal);
            zdo.Set(MaxKey, maximum);
            zdo.Set(FactorKey, HealthFactorFor(c));
            zdo.Set(Marker, true);
            c.SetMaxHealth(maximum);
            c.SetHealth(health);
        }

        internal static void Apply(Character c)
        {
            // Only the owning client changes a living non-player character.
            if (c == null || c.IsPlayer() || !c.IsOwner() || c.IsDead()) return;
            ZDO zdo = Data(c);
            if (zdo == null) return;
            HealthRecord record;
            bool hasRecord = ReadSaved(zdo, out record);

            // A wild character with markers left from an older save gets its normal health back.
            if (!c.IsTamed())
            {
                if (hasRecord) Restore(c, zdo, record.Normal);
                return;
            }

            // Skips a creature whose current record matches its own factor. If the prefab's factor
            // differs from the one stored, the check fails and the health is rescaled.
            float factor = HealthFactorFor(c);
            if (hasRecord && record.Current && !record.NeedsRepair && record.Maximum == record.Normal * factor) return;
            // A marker is set but no record could be read. The creature is left alone rather than
            // treating the already scaled maximum as its normal one and multiplying again.
            if (!hasRecord && (zdo.GetBool(Marker, false) || zdo.GetBool(SourceMarker, false) || zdo.GetBool(PreviousMarker, false) || zdo.GetBool(LegacyMarker, false))) return;
            // With a record, this read passes through ReadMaxPatch and returns the saved maximum.
            // Without one, the vanilla maximum becomes the normal value.
            float currentMaximum = c.GetMaxHealth();
            float currentHealth = c.GetHealth();
            float normal = hasRecord ? record.Normal : currentMaximum;
            float targetMaximum, targetHealth;
            if (!Plan(currentMaximum, currentHealth, normal, factor, out targetMaximum, out targetHealth)) return;
            Save(c, zdo, normal, targetMaximum, targetHealth);
            if (Log != null)
                Log.LogInfo("TCB " + (hasRecord ? "UPDATED" : "APPLIED") + " | ZDO=" + c.GetZDOID()
                    + " | normalMax=" + normal.ToString("0.##") + " | HP=" + c.GetHealth().ToString("0.##") + "/" + targetMaximum.ToString("0.##")
                    + " | damage=x" + DamageFactorFor(Utils.GetPrefabName(c.gameObject)).ToString("0.###"));
        }

        /// <summary>
        /// Restores the normal maximum with the same health fraction, e.g. 150/300 with normal 100
        /// becomes 50/100. It clears every marker so later reads find no record.
        /// </summary>
        static void Restore(Character c, ZDO zdo, float normal)
        {
            float currentMaximum = c.GetMaxHealth();
            float currentHealth = c.GetHealth();
            if (!Positive(currentMaximum) || !Positive(currentHealth) || !Positive(normal)) return;
            float target = Math.Min(1F, currentHealth / currentMaximum) * normal;
            if (!Positive(target)) return;
            zdo.Set(Marker, false);
            zdo.Set(SourceMarker, false);
            zdo.Set(PreviousMarker, false);
            zdo.Set(LegacyMarker, false);
            c.SetMaxHealth(normal);
            c.SetHealth(target);
        }

        // Called by the BaseAI.UpdateRegeneration transpiler instead of
        // Character.Heal.  Non-tamed AI keeps vanilla behaviour.
        internal static void HealRegeneration(Character c, float amount, bool showText)
        {
            // Tames with a Tameable heal 1% of their maximum, and nothing at all while hungry or
            // when not owned. Wild characters and tames without a Tameable keep the amount passed
            // in.
            if (c == null) return;
            if (IsTamedCreature(c))
            {
                Tameable tameable = c.GetComponent<Tameable>();
                if (tameable != null)
                {
                    if (tameable.IsHungry() || !c.IsOwner() || c.IsDead() || !Positive(c.GetHealth())) return;
                    float maximum = c.GetMaxHealth();
                    if (!Positive(maximum)) return;
                    amount = maximum * RegenerationFactor;
                }
            }
            c.Heal(amount, showText);
        }

        /// <summary>
        /// Applies scaling right when taming happens instead of waiting for the next scan.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "Tame", new Type[0])]
        internal static class TamePatch
        {
            /// <summary>
            /// Runs after other postfixes, so other changes to the new tame are already in place.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            internal static void Postfix(Tameable __instance)
            {
                var c = __instance.GetComponent<Character>();
                if (IsTamedCreature(c)) Apply(c);
            }
        }

        /// <summary>
        /// Level stays 0 when the prefix captured nothing, and the postfix treats that as "skip".
        /// </summary>
        internal struct LevelSnapshot
        {
            internal float Normal;
            internal int Level;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel), new Type[] { typeof(int) })]
        internal static class LevelPatch
        {
            [HarmonyPriority(Priority.First)]
            internal static void Prefix(Character __instance, out LevelSnapshot __state)
            {
                __state = default(LevelSnapshot);
                if (!IsTamedCreature(__instance) || !__instance.IsOwner() || __instance.IsDead()) return;
                HealthRecord record;
                if (!ReadSaved(Data(__instance), out record)) return;
                __state.Normal = record.Normal;
                __state.Level = __instance.GetLevel();
            }
            [HarmonyPriority(Priority.Last)]
            internal static void Postfix(Character __instance, LevelSnapshot __state)
            {
                if (__state.Level < 1 || !IsTamedCreature(__instance) || !__instance.IsOwner() || __instance.IsDead()) return;
                int newLevel = __instance.GetLevel();
                if (newLevel < 1 || newLevel == __state.Level) return;
                ZDO zdo = Data(__instance);
                if (zdo == null) return;
                // Normal scales with the level ratio. Normal 100 at level 1 moving to level 2
                // gives 200, and with factor 3 the maximum becomes 600.
                float normal = __state.Normal * (newLevel / (float)__state.Level);
                float maximum, health;
                // GetMaxHealth here goes through ReadMaxPatch, so the kept fraction is relative to
                // the old scaled maximum.
                if (Plan(__instance.GetMaxHealth(), __instance.GetHealth(), normal, HealthFactorFor(__instance), out maximum, out health))
                    Save(__instance, zdo, normal, maximum, health);
            }
        }
        /// <summary>
        /// Replaces the value passed to SetMaxHealth with the saved maximum for any tame with a
        /// record. Game code that recalculates maximum health therefore cannot undo the scaling.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth), new Type[] { typeof(float) })]
        internal static class WriteMaxPatch
        {
            [HarmonyPriority(Priority.Last)]
            internal static void Prefix(Character __instance, ref float __0)
            {
                float target;
                if (Target(__instance, out target)) __0 = target;
            }
        }
        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealth), new Type[0])]
        internal static class ReadMaxPatch
        {
            [HarmonyPriority(Priority.Last)]
            internal static void Postfix(Character __instance, ref float __result)
            {
                float target;
                if (Target(__instance, out target)) __result = target;
            }
        }

        [HarmonyPatch(typeof(Attack), "ModifyDamage", new Type[] { typeof(HitData), typeof(float) })]
        internal static class DamagePatch
        {
            // Weak keys let finished hits be collected. The table ensures a HitData is scaled at
            // most once even if ModifyDamage runs on it repeatedly.
            static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HitData, object> adjusted =
                new System.Runtime.CompilerServices.ConditionalWeakTable<HitData, object>();
            static readonly object adjustedMarker = new object();

            [HarmonyPriority(Priority.Last)]
            internal static void Postfix(Humanoid ___m_character, HitData __0)
            {
                if (__0 == null || !IsTamedCreature(___m_character)) return;
                object ignored;
                if (adjusted.TryGetValue(__0, out ignored)) return;
                adjusted.Add(__0, adjustedMarker);
                // Uses the factor for the attacker's prefab: 0.5 for "Wolf", 0.35 otherwise.
                __0.m_damage.Modify(DamageFactorFor(Utils.GetPrefabName(___m_character.gameObject)));
            }
        }

        // Keep every vanilla field and only borrow the one-star plain-wolf
        // values for two-star individuals.  Other tameable creatures are
        // intentionally left untouched here.
        [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization", new Type[] { typeof(int) })]
        internal static class WolfAppearancePatch
        {
            internal static void ClearCachedAppearance()
            {
                // Reads the static material cache on LevelEffects and drops its "Wolf3" entry so
                // that material is built again.
                var cache = (Dictionary<string, Material>)AccessTools.Field(typeof(LevelEffects), "m_materials").GetValue(null);
                if (cache != null) cache.Remove("Wolf3");
            }

            [HarmonyPriority(Priority.Last)]
            internal static void Prefix(Character ___m_character, List<LevelEffects.LevelSetup> ___m_levelSetups, int __0)
            {
                // Acts only when the visualization is set up for level 3 on the "Wolf" prefab, and
                // needs at least two level setups.
                if (___m_character == null || __0 != 3 || !string.Equals(Utils.GetPrefabName(___m_character.gameObject), "Wolf", StringComparison.Ordinal)) return;
                if (___m_levelSetups == null || ___m_levelSetups.Count < 2) return;
                LevelEffects.LevelSetup first = ___m_levelSetups[0];
                LevelEffects.LevelSetup second = ___m_levelSetups[1];
                if (first == null || second == null) return;
                // Edits the setup at index 1 in place, copying the color and emissive values from
                // index 0. Other fields of that setup are kept.
                second.m_hue = first.m_hue;
                second.m_saturation = first.m_saturation;
                second.m_value = first.m_value;
                second.m_setEmissiveColor = first.m_setEmissiveColor;
                second.m_emissiveColor = first.m_emissiveColor;
            }
        }

        [HarmonyPatch(typeof(BaseAI), "UpdateRegeneration", new Type[] { typeof(float) })]
        internal static class RegenerationPatch
        {
            // Replaces the Heal call with the static HealRegeneration. The stack already holds the
            // character, amount and showText in that order, which matches its parameters. The
            // opcode becomes Call because a static method cannot be called with callvirt.
            internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var list = new List<CodeInstruction>(instructions);
                var original = typeof(Character).GetMethod("Heal", new[] { typeof(float), typeof(bool) });
                var replacement = typeof(Plugin).GetMethod("HealRegeneration", BindingFlags.NonPublic | BindingFlags.Static);
                int count = 0;
                foreach (var instruction in list)
                {
                    if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                        && Equals(instruction.operand, original))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = replacement;
                        ++count;
                    }
                }
                // Any count but one throws. This aborts PatchAll in Awake, which then removes all
                // patches.
                if (count != 1) throw new InvalidOperationException("TCB: unrecognized BaseAI.UpdateRegeneration layout (Heal calls: " + count + ").");
                return list;
            }
        }
    }
}
