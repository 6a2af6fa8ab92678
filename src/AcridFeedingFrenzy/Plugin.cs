/*
 * Adds two Blight behaviours for Acrid and changes the base cooldown of Cloying Breath. When a
 * Blight-equipped attacker lands the third swipe, that hit adds Blight and gets a reserved marker
 * damage type. A server damage handler spots marked primary hits and heals the attacker a fraction
 * of maximum health for each Blight stack on the victim. A per-body HealingBudget caps that
 * fraction over a rolling second. After content loads, the Breath recharge is overwritten and its
 * original value saved, so OnDestroy can restore it and undo hooks and patches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using EntityStates.Croco;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace AcridFeedingFrenzy
{
    /// <summary>
    /// Records the health fractions granted to one body in the last second, so each new request is
    /// trimmed to what still fits under the cap.
    /// </summary>
    internal sealed class HealingBudget
    {
        private struct Entry
        {
            public double Time;
            public float Fraction;
        }

        /// <summary>
        /// Entries stay in time order because a backward clock clears the queue, so expired entries
        /// always sit at the front.
        /// </summary>
        private readonly Queue<Entry> spent = new Queue<Entry>();
        private double lastTime = double.NegativeInfinity;

        internal float Claim(int stacks, double now, float perStack, float cap)
        {
            // Invalid or non-positive input grants nothing and returns before lastTime changes.
            if (double.IsNaN(now) || double.IsInfinity(now) || stacks <= 0 || float.IsNaN(perStack) || float.IsInfinity(perStack) || perStack <= 0f || float.IsNaN(cap) || float.IsInfinity(cap) || cap <= 0f)
            {
                return 0f;
            }

            // An earlier time than the last call, such as a reset clock, would break the ordering,
            // so the history is dropped.
            if (now < lastTime)
            {
                spent.Clear();
            }

            lastTime = now;
            // An entry exactly one second old has expired.
            while (spent.Count > 0 && now - spent.Peek().Time >= 1.0)
            {
                spent.Dequeue();
            }

            float portion = 0f;
            foreach (Entry entry in spent)
            {
                portion += entry.Fraction;
            }

            // Example: 5 stacks at 0.005 ask for 0.025; with cap 0.05 and 0.04 already spent, 0.01
            // is granted. Max keeps the room non-negative if the cap was lowered below what was
            // spent.
            float request = Math.Min(stacks * perStack, Math.Max(0f, cap - portion));
            // Zero grants are not queued, so the queue holds only real grants.
            if (request > 0f)
            {
                spent.Enqueue(new Entry { Time = now, Fraction = request });
            }

            return request;
        }
    }

    [BepInPlugin(PluginGuid, "Acrid Feeding Frenzy", Version)]
    [BepInDependency("com.bepis.r2api.damagetype", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "local.acrid.feedingfrenzy";
        public const string Version = "0.1.1";

        /// <summary>
        /// Gives the static patch and event methods access to the config and the enabled flag.
        /// </summary>
        private static Plugin instance;
        /// <summary>
        /// Keyed weakly by body, so a budget goes away with its body.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterBody, HealingBudget> budgets = new ConditionalWeakTable<CharacterBody, HealingBudget>();
        private Harmony patches;
        private static DamageAPI.ModdedDamageType finisher;
        private ConfigEntry<float> healPerStack;
        private ConfigEntry<float> healCap;
        private ConfigEntry<float> breathCooldown;
        /// <summary>
        /// Holds the first recharge seen for each skill, so a second load does not record the
        /// already-modified value.
        /// </summary>
        private readonly Dictionary<SkillDef, float> originalCooldowns = new Dictionary<SkillDef, float>();
        /// <summary>
        /// The description text and the error log only run once a matching skill was changed.
        /// </summary>
        private bool cooldownApplied;

        private void Awake()
        {
            instance = this;
            healPerStack = Config.Bind("Feeding Frenzy", "HealingPerStack", 0.005f,
                new ConfigDescription("Bonus fraction of maximum health healed per existing blight stack on a successful third primary hit. Uses normal healing modifiers.",
                new AcceptableValueRange<float>(0f, 0.1f)));
            healCap = Config.Bind("Feeding Frenzy", "HealingCapPerSecond", 0.05f,
                new ConfigDescription("Maximum bonus fraction of maximum health requested in any rolling second, shared across all targets. Cap is before healing modifiers; normal Regenerative healing is separate.",
                new AcceptableValueRange<float>(0f, 1f)));
            breathCooldown = Config.Bind("Cloying Breath", "CooldownSeconds", 10f,
                new ConfigDescription("Base recharge time for Cloying Breath only. Restart after changing configuration.",
                new AcceptableValueRange<float>(1f, 60f)));

            patches = new Harmony(PluginGuid);
            try
            {
                finisher = DamageAPI.ReserveDamageType();
                MethodInfo finalSwing = AccessTools.DeclaredMethod(typeof(Slash), "AuthorityModifyOverlapAttack");
                // TagFinisher reads the private step field by injection, so a missing field also
                // counts as failure here.
                if (finalSwing == null || AccessTools.Field(typeof(Slash), "step") == null)
                {
                    throw new MissingMethodException("Acrid third-swipe hook changed.");
                }
                patches.Patch(finalSwing, postfix: new HarmonyMethod(typeof(Plugin), nameof(TagFinisher)));
                // Last priority makes this postfix run after other postfixes on the same lookup.
                patches.Patch(AccessTools.Method(typeof(Language), "GetLocalizedStringByToken", new[] { typeof(string) }),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(Describe)) { priority = Priority.Last });
                GlobalEventManager.onServerDamageDealt += OnDamage;
                RoR2Application.onLoad += ApplyCooldown;
                // The list is copied, gets the id;version entry once, and is assigned back.
                List<string> networkMods = new List<string>(NetworkModCompatibilityHelper.networkModList);
                string guid = PluginGuid + ";" + Version;
                if (!networkMods.Contains(guid))
                {
                    networkMods.Add(guid);
                }
                NetworkModCompatibilityHelper.networkModList = networkMods;
                Logger.LogInfo("Feeding Frenzy loaded. Blight third swipes add Blight and capped bonus healing; Cloying Breath cooldown will be set after content loads.");
            }
            catch (Exception exception)
            {
                // Unhooks whatever was attached before the exception was thrown.
                GlobalEventManager.onServerDamageDealt -= OnDamage;
                RoR2Application.onLoad -= ApplyCooldown;
                patches.UnpatchSelf();
                Logger.LogError("Feeding Frenzy disabled: " + exception);
                // Disabling turns OnDamage and Describe into no-ops.
                enabled = false;
            }
        }

        /// <summary>
        /// True only when the body's Croco damage-type controller currently reports BlightOnHit.
        /// </summary>
        private static bool UsesBlight(CharacterBody body)
        {
            if (!body)
            {
                return false;
            }
            CrocoDamageTypeController dots = body.GetComponent<CrocoDamageTypeController>();
            return dots && (dots.GetDamageType().damageType & DamageType.BlightOnHit) != 0;
        }

        /// <summary>
        /// Harmony postfix: __0 is the overlap attack argument and ___step is Slash's step field,
        /// where 2 is the third swipe.
        /// </summary>
        private static void TagFinisher(OverlapAttack __0, int ___step)
        {
            if (___step != 2 || __0 == null || !__0.attacker || !UsesBlight(__0.attacker.GetComponent<CharacterBody>()))
            {
                return;
            }
            // The marker lets OnDamage tell this swipe's hits apart from other Blight hits.
            __0.damageType.damageType |= DamageType.BlightOnHit;
            DamageAPI.AddModdedDamageType(__0, finisher);
        }

        private static void OnDamage(DamageReport report)
        {
            // Healing is decided only on the server.
            if (!NetworkServer.active || instance == null || !instance.enabled || report == null)
            {
                return;
            }
            DamageInfo damageInfo = report.damageInfo;
            CharacterBody attacker = report.attackerBody;
            // Rules out rejected or zero hits, hits on allies, DoT ticks, non-primary sources,
            // proc-chained hits and unmarked hits.
            if (damageInfo == null || damageInfo.rejected || report.damageDealt <= 0f || !attacker || !attacker.isPlayerControlled
                || !attacker.healthComponent || !attacker.healthComponent.alive || !report.victimBody
                || report.attackerTeamIndex == report.victimTeamIndex || damageInfo.dotIndex != DotController.DotIndex.None
                || damageInfo.damageType.damageSource != DamageSource.Primary || !damageInfo.procChainMask.Equals(default(ProcChainMask)) || !DamageAPI.HasModdedDamageType(damageInfo, finisher)
                || !UsesBlight(attacker))
            {
                return;
            }

            // With zero stacks, Claim grants nothing.
            int count = report.victimBody.GetBuffCount(RoR2Content.Buffs.Blight);
            // The budget is created on first use and measured on Time.fixedTime.
            float portion = budgets.GetValue(attacker, key => new HealingBudget()).Claim(
                count, Time.fixedTime, instance.healPerStack.Value, instance.healCap.Value);
            if (portion > 0f)
            {
                // Example: 500 full health at portion 0.025 requests 12.5 health.
                attacker.healthComponent.Heal(attacker.healthComponent.fullHealth * portion, default(ProcChainMask), true);
            }
        }

        /// <summary>
        /// Finds Breath by its name token and activation state, sets the configured recharge and
        /// logs the change.
        /// </summary>
        private void ApplyCooldown()
        {
            foreach (SkillDef skill in SkillCatalog.allSkillDefs)
            {
                if (skill && skill.skillNameToken == "CROCO_SPECIAL_ALT_NAME" && skill.activationState.stateType == typeof(Breath))
                {
                    if (!originalCooldowns.ContainsKey(skill))
                    {
                        originalCooldowns.Add(skill, skill.baseRechargeInterval);
                    }
                    skill.baseRechargeInterval = breathCooldown.Value;
                    cooldownApplied = true;
                    Logger.LogInfo("Cloying Breath base cooldown: " + originalCooldowns[skill] + "s -> " + skill.baseRechargeInterval + "s.");
                }
            }
            if (!cooldownApplied)
            {
                Logger.LogError("Cloying Breath skill was not found; its cooldown was not changed.");
            }
        }

        /// <summary>
        /// Postfix on token lookup. The Contains checks stop the text from being added twice.
        /// </summary>
        private static void Describe(string __0, ref string __result)
        {
            if (instance == null || !instance.enabled || string.IsNullOrEmpty(__result))
            {
                return;
            }
            if (__0 == "CROCO_PRIMARY_DESCRIPTION" && !__result.Contains("Feeding Frenzy"))
            {
                // Fractions show as percentages, so 0.005 reads as 0.5.
                __result += "\n\n<style=cIsHealing>Feeding Frenzy:</style> With Blight equipped, the third swipe applies <style=cIsDamage>1 Blight stack</style>. Successful hits heal <style=cIsHealing>" + (instance.healPerStack.Value * 100f).ToString("0.##") + "% maximum health</style> per existing Blight stack, capped at <style=cIsHealing>" + (instance.healCap.Value * 100f).ToString("0.##") + "% per second</style> before healing modifiers. Keeps existing stacks and normal Regenerative healing.";
            }
            // The cooldown line appears only after the skill was actually changed.
            if (__0 == "CROCO_SPECIAL_ALT_DESCRIPTION" && instance.cooldownApplied && !__result.Contains("Base cooldown:"))
            {
                __result += "\n\nBase cooldown: <style=cIsUtility>" + instance.breathCooldown.Value.ToString("0.##") + " seconds</style>.";
            }
        }

        private void OnDestroy()
        {
            GlobalEventManager.onServerDamageDealt -= OnDamage;
            RoR2Application.onLoad -= ApplyCooldown;
            patches?.UnpatchSelf();
            // Restores the saved recharge on skill defs that still exist.
            foreach (KeyValuePair<SkillDef, float> skill in originalCooldowns)
            {
                if (skill.Key)
                {
                    skill.Key.baseRechargeInterval = skill.Value;
                }
            }
            // Clears the shared handle only if no newer instance has replaced it.
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
