// Plays the loader and the game around the plugin. Arguments: <blight stacks> <enemies> <swipes>.
using System;
using System.Linq;
using EntityStates;
using EntityStates.Croco;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace AcridFeedingFrenzy.Example
{
    public static class Program
    {
        private static void Main(string[] args)
        {
            // Missing arguments take the defaults 8, 2 and 6 in turn, skipping one default for
            // each argument given: "3" gives 3 Blight stacks, 2 enemies and 6 swipes. A non-number
            // throws from int.Parse.
            int[] given = args.Select(int.Parse).Concat(new[] { 8, 2, 6 }.Skip(args.Length)).ToArray();
            GameObject loader = new GameObject();
            // Adding the component runs the plugin's constructor and then its Awake, so the plugin
            // is live from here on.
            loader.AddComponent<Plugin>();

            SkillDef breath = new SkillDef { skillNameToken = "CROCO_SPECIAL_ALT_NAME", activationState = new SerializableEntityStateType(typeof(Breath)), baseRechargeInterval = 14f };
            // A decoy with the same name token but no Breath activation state goes into the
            // catalog ahead of the real Cloying Breath definition.
            SkillCatalog.allSkillDefs.AddRange(new[] { new SkillDef { skillNameToken = breath.skillNameToken }, breath });
            string[] tokens = { "CROCO_PRIMARY_DESCRIPTION", "CROCO_SPECIAL_ALT_DESCRIPTION" };
            Language.SetStringByToken(tokens[0], "Slash an enemy.");
            Language.SetStringByToken(tokens[1], "Breathe poison.");
            // Raised by hand, as the game does after loading; with no handler attached this call
            // would throw.
            RoR2Application.onLoad();
            Console.WriteLine(Language.GetLocalizedStringByToken(tokens[0]) + "\n" + Language.GetLocalizedStringByToken(tokens[1]));

            // Set before any hit, because TakeDamage only raises the server damage event while
            // this is on.
            NetworkServer.active = true;
            CharacterBody acrid = Spawn(0, DamageType.BlightOnHit);
            CharacterBody[] enemies = Enumerable.Range(0, given[1]).Select(index => Spawn(given[0])).ToArray();
            for (int swipe = 0; swipe < given[2]; swipe++)
            {
                // Each swipe lands half a second after the last, so swipe 4 lands at 2.0 s.
                Time.fixedTime = swipe * 0.5f;
                // Steps cycle 0, 1, 2, so only every third swipe is step 2.
                Swipe(acrid, swipe % 3, enemies);
                Console.WriteLine("step " + swipe % 3 + ": Blight " + string.Join(", ", enemies.Select(enemy => enemy.GetBuffCount(RoR2Content.Buffs.Blight))) + "; Acrid's health " + acrid.healthComponent.health.ToString("0.##"));
            }

            UnityEngine.Object.Destroy(loader);
            Console.WriteLine("Cloying Breath base recharge: " + breath.baseRechargeInterval + " s");
        }

        // A body at 50 of 100 health, so that heals show: a player's Acrid if given a passive.
        public static CharacterBody Spawn(int blight, DamageType passive = DamageType.Generic)
        {
            GameObject gameObject = new GameObject();
            CharacterBody body = gameObject.AddComponent<CharacterBody>();
            // Any passive but Generic marks the body as a player's, so the enemies end up on the
            // Monster team.
            body.isPlayerControlled = passive != DamageType.Generic;
            body.teamIndex = body.isPlayerControlled ? TeamIndex.Player : TeamIndex.Monster;
            gameObject.AddComponent<HealthComponent>().fullHealth = 100f;
            body.healthComponent.health = 50f;
            gameObject.AddComponent<CrocoDamageTypeController>().passive = passive;
            for (int stack = 0; stack < blight; stack++)
            {
                body.AddBuff(RoR2Content.Buffs.Blight);
            }
            return body;
        }

        // One swipe of the Slash combo at the given step, fired at every enemy.
        public static DamageType Swipe(CharacterBody acrid, int step, params CharacterBody[] enemies)
        {
            OverlapAttack attack = new OverlapAttack { attacker = acrid.gameObject, damage = 1f, damageType = new DamageTypeCombo { damageSource = DamageSource.Primary } };
            // The stub body is empty, so any change to the attack here comes from code hooked onto
            // this method.
            new Slash { step = step }.AuthorityModifyOverlapAttack(attack);
            attack.Fire(Array.ConvertAll(enemies, enemy => enemy.healthComponent));
            // Generic means nothing was added, because the combo built above leaves damageType at
            // its default of Generic.
            return attack.damageType.damageType;
        }
    }
}
