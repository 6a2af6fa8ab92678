// Stand-in for the game: its data, events and catalogs, and hits, heals and Blight on hit.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum DamageType
    {
        Generic = 0,
        PoisonOnHit = 1,
        BlightOnHit = 2
    }

    public enum DamageSource
    {
        NoneSpecified,
        Primary
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        internal ulong moddedDamageTypes; // R2API's, a bit each, copied with the rest
    }

    public struct ProcChainMask
    {
        public uint mask;
    }

    public enum TeamIndex
    {
        Player,
        Monster
    }

    public static class DotController
    {
        public enum DotIndex
        {
            None,
            Blight
        }
    }

    public class BuffDef
    {
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Blight = new BuffDef();
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public bool isPlayerControlled;
        public TeamIndex teamIndex;
        private readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();

        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        public int GetBuffCount(BuffDef buffDef)
        {
            return buffs.TryGetValue(buffDef, out int count) ? count : 0;
        }

        public void AddBuff(BuffDef buffDef)
        {
            buffs[buffDef] = GetBuffCount(buffDef) + 1;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float fullHealth;
        public float health;

        public bool alive => health > 0f;
        public CharacterBody body => GetComponent<CharacterBody>();

        /// <summary>
        /// This stub ignores the proc mask and the nonRegen flag and only caps the amount at
        /// missing health; the game's Heal also applies healing modifiers and does nothing off the
        /// server.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            float healed = Math.Min(amount, fullHealth - health);
            health += healed;
            return healed;
        }

        /// <summary>
        /// Damage comes straight off health here, with no armor, no rejected check and no death,
        /// unlike the game.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            health -= damageInfo.damage;
            if (NetworkServer.active)
            {
                CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                GlobalEventManager.onServerDamageDealt?.Invoke(new DamageReport { damageInfo = damageInfo, attackerBody = attackerBody, victimBody = body, attackerTeamIndex = attackerBody.teamIndex, victimTeamIndex = body.teamIndex, damageDealt = damageInfo.damage });
            }
        }
    }

    public class CrocoDamageTypeController : MonoBehaviour
    {
        public DamageType passive;

        public DamageTypeCombo GetDamageType()
        {
            return new DamageTypeCombo { damageType = passive };
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public float damage;
        public bool rejected;
        public DotController.DotIndex dotIndex;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody attackerBody;
        public CharacterBody victimBody;
        public TeamIndex attackerTeamIndex;
        public TeamIndex victimTeamIndex;
        public float damageDealt;
    }

    public class OverlapAttack
    {
        public GameObject attacker;
        public float damage;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;

        /// <summary>
        /// Victims are handed in here instead of being found by hitboxes, and the game's on-hit
        /// effects are cut down to the single Blight stack below.
        /// </summary>
        public void Fire(params HealthComponent[] victims)
        {
            foreach (HealthComponent victim in victims)
            {
                DamageInfo damageInfo = new DamageInfo { attacker = attacker, damage = damage, damageType = damageType, procChainMask = procChainMask };
                victim.TakeDamage(damageInfo);
                // The game's on-hit rule, after the damage is dealt.
                if ((damageType.damageType & DamageType.BlightOnHit) != 0)
                {
                    victim.body.AddBuff(RoR2Content.Buffs.Blight);
                }
            }
        }
    }

    public static class GlobalEventManager
    {
        public static Action<DamageReport> onServerDamageDealt;
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static void SetStringByToken(string token, string text)
        {
            strings[token] = text;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetLocalizedStringByToken(string token)
        {
            return strings.TryGetValue(token, out string text) ? text : token;
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillNameToken;
        public EntityStates.SerializableEntityStateType activationState;
        public float baseRechargeInterval;
    }

    public static class SkillCatalog
    {
        public static readonly List<SkillDef> allSkillDefs = new List<SkillDef>();
    }
}

namespace RoR2.Networking
{
    public static class NetworkModCompatibilityHelper
    {
        public static IEnumerable<string> networkModList = new string[0];
    }
}

namespace EntityStates
{
    public struct SerializableEntityStateType
    {
        public readonly Type stateType;

        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }
    }
}

namespace EntityStates.Croco
{
    public class Slash
    {
        public int step;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AuthorityModifyOverlapAttack(RoR2.OverlapAttack overlapAttack)
        {
        }
    }

    public class Breath
    {
    }
}
