/*
 * Tests the plugin against the stubbed game, with the example's Spawn and Swipe making the bodies
 * and the hits. Adding the plugin to one host object loads it, and destroying that host unloads
 * it. xUnit builds a new instance for each test, so the constructor resets the shared statics and
 * empties the config file before every test, and Dispose unloads afterwards. Most tests check
 * effects through hits, descriptions and the skill catalog. The last test drives HealingBudget
 * directly with chosen times.
 */
using System;
using System.IO;
using EntityStates;
using EntityStates.Croco;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static AcridFeedingFrenzy.Example.Program;

namespace AcridFeedingFrenzy.Tests
{
    // The host's state and Harmony's patches are process-wide, so one class runs these in turn.
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Must match where the stub loader keeps the plugin's settings,
        /// BepInEx/config/&lt;GUID&gt;.cfg.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/local.acrid.feedingfrenzy.cfg";
        private const string Primary = "CROCO_PRIMARY_DESCRIPTION";
        private const string Special = "CROCO_SPECIAL_ALT_DESCRIPTION";
        private readonly GameObject host = new GameObject();
        /// <summary>
        /// A new definition for each test, starting at a 14 s recharge, so changes made in one test
        /// can't reach another.
        /// </summary>
        private readonly SkillDef breath = new SkillDef { skillNameToken = "CROCO_SPECIAL_ALT_NAME", activationState = new SerializableEntityStateType(typeof(Breath)), baseRechargeInterval = 14f };

        public PluginTests()
        {
            // Drops handlers that plugins from earlier tests left on the shared event.
            GlobalEventManager.onServerDamageDealt = null;
            NetworkModCompatibilityHelper.networkModList = new string[0];
            SkillCatalog.allSkillDefs.Clear();
            NetworkServer.active = true;
            Language.SetStringByToken(Primary, "Slash.");
            Language.SetStringByToken(Special, "Breathe.");
            Directory.CreateDirectory("BepInEx/config");
            // An empty file makes every setting take its default. The plugin reads the file when
            // Load constructs it.
            File.WriteAllText(ConfigPath, "");
        }

        public void Dispose()
        {
            // Unloads whatever the test loaded, so its hooks don't reach the next test.
            UnityEngine.Object.Destroy(host);
        }

        private Plugin Load()
        {
            // The stub's AddComponent constructs the plugin, which reads the config file, and then
            // sends Awake.
            return host.AddComponent<Plugin>();
        }

        [Fact]
        public void LoadBindsSettingsListsTheModOnceAndAFailureDisablesIt()
        {
            Assert.True(Load().enabled);
            UnityEngine.Object.Destroy(host);
            // Loading again after an unload must still leave the mod listed only once, as
            // guid;version.
            Load();
            Assert.Single(NetworkModCompatibilityHelper.networkModList, "local.acrid.feedingfrenzy;0.1.1");
            Assert.Matches("HealingPerStack = 0.005(.|\n)*HealingCapPerSecond = 0.05(.|\n)*CooldownSeconds = 10", File.ReadAllText(ConfigPath));

            UnityEngine.Object.Destroy(host);
            // A null mod list makes loading fail. The plugin must then turn itself off, leave
            // Slash alone and attach no damage handler.
            NetworkModCompatibilityHelper.networkModList = null;
            Assert.False(Load().enabled);
            Assert.Equal(DamageType.Generic, Swipe(Spawn(0, DamageType.BlightOnHit), 2));
            Assert.Null(GlobalEventManager.onServerDamageDealt);
        }

        [Fact]
        public void OnlyTheThirdSwipeOfABlightAcridAddsBlightAndTheTag()
        {
            Load();
            CharacterBody acrid = Spawn(0, DamageType.BlightOnHit);
            CharacterBody enemy = Spawn(1);
            // Step 0 is not tagged even for a Blight Acrid, and step 2 is not tagged for a Poison
            // one; only the two together give the tag.
            Assert.Equal(DamageType.Generic, Swipe(acrid, 0, enemy));
            Assert.Equal(DamageType.Generic, Swipe(Spawn(0, DamageType.PoisonOnHit), 2, enemy));
            Assert.Equal(DamageType.BlightOnHit, Swipe(acrid, 2, enemy));
            // Only the tag lets a hit heal: 100 x 1 stack x 0.005.
            Assert.Equal(50.5f, acrid.healthComponent.health, 3);
        }

        [Fact]
        public void TaggedHitsHealFromOneBudgetAndOtherHitsHealNothing()
        {
            Load();
            CharacterBody acrid = Spawn(0, DamageType.BlightOnHit);
            // One swipe hits two enemies of 8 stacks each, with no change of time between the two
            // hits.
            Swipe(acrid, 2, Spawn(8), Spawn(8));
            // 100 x 8 x 0.005 = 4 from the first enemy, then the 1 left of 5 per second.
            Assert.Equal(55f, acrid.healthComponent.health, 3);

            DamageReport report = null;
            // Catches the report of each later hit so that it can be replayed with one condition
            // broken.
            GlobalEventManager.onServerDamageDealt += hit => report = hit;
            // Each entry breaks one condition of a healing hit: a player attacker, a victim on the
            // other team, no damage-over-time, an empty proc chain, a Primary source and running
            // as server. The last entry leaves the server flag off, and the constructor turns it
            // back on for the next test.
            foreach (Action<DamageReport> leaveOut in new Action<DamageReport>[]
            {
                hit => hit.attackerBody.isPlayerControlled = false,
                hit => hit.victimTeamIndex = TeamIndex.Player,
                hit => hit.damageInfo.dotIndex = DotController.DotIndex.Blight,
                hit => hit.damageInfo.procChainMask.mask = 1,
                hit => hit.damageInfo.damageType.damageSource = DamageSource.NoneSpecified,
                hit => NetworkServer.active = false
            })
            {
                // A new player on each pass, because the first entry changes the body itself.
                CharacterBody player = Spawn(0, DamageType.BlightOnHit);
                Swipe(player, 2, Spawn(8));
                float health = player.healthComponent.health;
                leaveOut(report);
                // The replay reaches every handler, the catcher included; health must stay where
                // the real hit left it.
                GlobalEventManager.onServerDamageDealt(report);
                Assert.Equal(health, player.healthComponent.health);
            }
        }

        [Fact]
        public void ContentLoadSetsOnlyCloyingBreathsRechargeUntilUnload()
        {
            // Shares Cloying Breath's name token but has no Breath activation state, and its 5 s
            // recharge must stay.
            SkillDef other = new SkillDef { skillNameToken = breath.skillNameToken, baseRechargeInterval = 5f };
            SkillCatalog.allSkillDefs.Add(other);
            Load();
            // With only the decoy in the catalog, no cooldown line is added to the description.
            RoR2Application.onLoad();
            Assert.Equal("Breathe.", Language.GetLocalizedStringByToken(Special));

            SkillCatalog.allSkillDefs.Add(breath);
            // Two loads must set the recharge to 10 rather than lower it twice, and unloading puts
            // the 14 back.
            RoR2Application.onLoad();
            RoR2Application.onLoad();
            Assert.Equal(10f, breath.baseRechargeInterval);
            Assert.Equal(5f, other.baseRechargeInterval);
            UnityEngine.Object.Destroy(host);
            Assert.Equal(14f, breath.baseRechargeInterval);
        }

        [Fact]
        public void DescriptionsGainTheirTextOnce()
        {
            SkillCatalog.allSkillDefs.Add(breath);
            Load();
            RoR2Application.onLoad();
            // As a cache would keep them.
            Language.SetStringByToken(Primary, Language.GetLocalizedStringByToken(Primary));
            Language.SetStringByToken(Special, Language.GetLocalizedStringByToken(Special));
            // The block is added only once, since [^F]* to the end allows no second "Feeding
            // Frenzy". The defaults 0.005 and 0.05 show as 0.5% and 5%.
            Assert.Matches("^Slash\\.\n\n<style=cIsHealing>Feeding Frenzy:[^F]*>0\\.5% maximum[^F]*>5% per second[^F]*$", Language.GetLocalizedStringByToken(Primary));
            // The cooldown line uses the CooldownSeconds default of 10.
            Assert.Equal("Breathe.\n\nBase cooldown: <style=cIsUtility>10 seconds</style>.", Language.GetLocalizedStringByToken(Special));
            // A token with no text comes back as itself and is left alone.
            Assert.Equal("CROCO_PRIMARY_NAME", Language.GetLocalizedStringByToken("CROCO_PRIMARY_NAME"));
        }

        [Fact]
        public void SettingsComeFromTheConfigFileWithinRange()
        {
            // Written before Load, because the plugin reads its settings only when it is
            // constructed.
            File.WriteAllText(ConfigPath, "[Feeding Frenzy]\nHealingPerStack = 0.5\nHealingCapPerSecond = 0.2\n");
            Load();
            CharacterBody acrid = Spawn(0, DamageType.BlightOnHit);
            Swipe(acrid, 2, Spawn(1));
            // 0.5 is over the 0.1 limit: 100 x 1 x 0.1 = 10.
            Assert.Equal(60f, acrid.healthComponent.health, 3);
            // The description shows the clamped 0.1 and the in-range 0.2.
            Assert.Matches(">10% maximum[^F]*>20% per second", Language.GetLocalizedStringByToken(Primary));
        }

        [Fact]
        public void UnloadLeavesSwipesDescriptionsAndHitsAlone()
        {
            Load();
            UnityEngine.Object.Destroy(host);
            CharacterBody acrid = Spawn(0, DamageType.BlightOnHit);
            // After the unload, a third swipe from a Blight Acrid stays untagged and heals
            // nothing.
            Assert.Equal(DamageType.Generic, Swipe(acrid, 2, Spawn(8)));
            Assert.Equal(50f, acrid.healthComponent.health);
            Assert.Equal("Slash.", Language.GetLocalizedStringByToken(Primary));
            Assert.Null(RoR2Application.onLoad);
        }

        [Fact]
        public void ClaimsShareTheCapForOneSecondAndUnusableInputsGetNothing()
        {
            HealingBudget budget = new HealingBudget();
            // The calls with negative stacks, a NaN time, a negative fraction or an infinite cap
            // each get 0 and use none of the budget.
            Assert.Equal(0f, budget.Claim(-8, 1.0, 0.005f, 0.05f));
            Assert.Equal(0f, budget.Claim(8, double.NaN, 0.005f, 0.05f));
            Assert.Equal(0f, budget.Claim(8, 1.0, -0.005f, 0.05f));
            Assert.Equal(0f, budget.Claim(8, 1.0, 0.005f, float.PositiveInfinity));
            // The arguments are stacks, time in seconds, fraction per stack and cap per second: 6
            // x 0.005 = 0.03 at 2.0 s.
            Assert.Equal(0.03f, budget.Claim(6, 2.0, 0.005f, 0.05f), 5);
            // 8 stacks ask for 0.04; 0.02 is left.
            Assert.Equal(0.02f, budget.Claim(8, 2.5, 0.005f, 0.05f), 5);
            // At 2.9 s the 0.03 and 0.02 shares both fall within the last second and fill the 0.05
            // cap.
            Assert.Equal(0f, budget.Claim(8, 2.9, 0.005f, 0.05f));
            // The first share is freed exactly one second after it was claimed.
            Assert.Equal(0.03f, budget.Claim(8, 3.0, 0.005f, 0.05f), 5);
            // A clock that goes backwards starts the window over.
            Assert.Equal(0.04f, budget.Claim(8, 1.0, 0.005f, 0.05f), 5);
        }
    }
}
