/*
 * Checks that loading registers Silver in the game catalogs and that each skill hits, charges,
 * pierces, knocks back and refills the boost meter as tuned. Every combat test spawns Silver and
 * enemies at set distances along +z, steps the simulation with held buttons and compares enemy
 * health with damage coefficients from StaticValues times silver.damage. Enemies start at 100
 * health in every check. The refill tests show which DamageInfo fields decide whether a hit by
 * Silver adds to the meter.
 */
using System.Linq;
using R2API;
using RoR2;
using RoR2.Projectile;
using SilverTheHedgehog.Example;
using SilverTheHedgehog.Modules;
using SilverTheHedgehog.SkillStates;
using UnityEngine;
using Xunit;

namespace SilverTheHedgehog.Tests
{
    public class LoadTests : Game
    {
        [Fact]
        public void LoadingPutsSilverInTheGame()
        {
            var index = BodyCatalog.FindBodyIndex("SilverTheHedgehog");
            Assert.NotEqual(BodyIndex.None, index);
            // A survivor must use the same prefab the body catalog returns and must also have a
            // display prefab.
            Assert.Contains(SurvivorCatalog.allSurvivorDefs, s => s.bodyPrefab == BodyCatalog.GetBodyPrefab(index) && s.displayPrefab);
            Assert.Equal(4, SkinCatalog.GetBodySkinCount(index));
            Assert.Equal("Silver", Language.GetString("GALDERIO_SILVER_THE_HEDGEHOG_BODY_NAME"));
            Assert.Contains(BuffCatalog.allBuffDefs, b => b.name == "bdSilverPsychicGrabMode");
            Assert.Contains(SkillCatalog.allSkillDefs, s => s.skillNameToken == "GALDERIO_SILVER_THE_HEDGEHOG_BODY_PRIMARY_NAME");
            // The projectile catalog is searched by index, since it has no list of its prefabs.
            Assert.Contains(Enumerable.Range(0, ProjectileCatalog.projectilePrefabCount), i => ProjectileCatalog.GetProjectilePrefab(i).name == "SilverPsychicBlast");
            Assert.Contains(RoR2.ContentManagement.ContentManager.allLoadedContentPacks, p => p.entityStateTypes.Contains(typeof(SilverDeath)));
        }
    }

    public class PrimaryTests : Game
    {
        [Fact]
        public void TapFiresABlastThatHitsFor140Percent()
        {
            var silver = Silver();
            var enemy = Enemy(new Vector3(0f, 0f, 8f));
            Host.Step(1, Buttons.Primary);
            Assert.Equal("PsychicBlast", State(silver, "Weapon"));
            // Forty steps give the blast time to travel the 8 units and land.
            Host.Step(40);
            Assert.Equal(100f - 1.4f * silver.damage, Health(enemy), 2);
        }

        [Fact]
        public void HoldingBothChargesAnOrbThatHomesFromLevelFour()
        {
            var silver = Silver();
            var enemy = Enemy(new Vector3(0f, 0f, 20f));
            Host.Step(2, Buttons.Primary | Buttons.Secondary);
            // IsAssignableFrom returns the state as PsychicBlastCharge, so its Level can be read
            // later in the same charge.
            var charge = Assert.IsAssignableFrom<PsychicBlastCharge>(EntityStateMachine.FindByCustomName(silver.gameObject, "Weapon").state);
            // While the orb charges, the utility and secondary skills must both refuse to fire.
            Assert.False(silver.skillLocator.utility.ExecuteIfReady());
            Assert.False(silver.skillLocator.secondary.ExecuteIfReady());
            Host.Step(30, Buttons.Primary | Buttons.Secondary);
            Assert.Equal(1, charge.Level);
            // Charging spends boost, taking the meter below 90 within about 32 steps.
            Assert.True(Meter(silver).boostMeter < 90f);
            Host.Step(150, Buttons.Primary | Buttons.Secondary);
            // Level counts from zero, so LevelCount - 1 is the top level.
            Assert.Equal(charge.LevelCount - 1, charge.Level);
            // Releasing both buttons for one step fires exactly one orb, which must lock onto the
            // enemy's main hurt box.
            Host.Step(1);
            var orb = InstanceTracker.GetInstancesList<ProjectileController>().Single();
            Assert.Equal("SilverPsychicOrbL5(Clone)", orb.name);
            Assert.Equal(enemy.hurtBoxGroup.mainHurtBox.transform, orb.GetComponent<ProjectileTargetComponent>().target);
        }

        [Fact]
        public void AFullChargeInGrabModeHoldsTheMeter()
        {
            var silver = Silver();
            Host.Step(1, Buttons.Special);
            // With charge times summing to 3 s and 0.02 s steps, this holds for 150 + 10 = 160
            // steps, enough to reach the last level.
            Host.Step(Mathf.CeilToInt(StaticValues.psychicOrbChargeTime.Sum() / Time.fixedDeltaTime) + 10, Buttons.Primary | Buttons.Secondary);
            float full = Meter(silver).boostMeter;
            Host.Step(50, Buttons.Primary | Buttons.Secondary);
            // Once the charge is full in grab mode, holding it for 50 more steps leaves the meter
            // unchanged within 0.01.
            Assert.Equal(full, Meter(silver).boostMeter, 2);
        }

        [Fact]
        public void KnifeTapPiercesUpToItsCountAndOnlyItsFirstHitRefills()
        {
            var silver = Silver(knife: true);
            // Placing knifeTapPierce + 1 enemies 3 units apart means one enemy must go unhit; a
            // pierce of 3 puts them at z 4, 7, 10 and 13.
            var enemies = Enumerable.Range(0, StaticValues.knifeTapPierce + 1).Select(i => Enemy(new Vector3(0f, 0f, 4f + 3f * i))).ToList();
            var meter = Meter(silver);
            meter.boostMeter = 50f;
            Host.Step(1, Buttons.Primary);
            Assert.Equal("PsychicKnife", State(silver, "Weapon"));
            Host.Step(40);
            Assert.Equal(StaticValues.knifeTapPierce, enemies.Count(e => Health(e) < 100f));
            // The refill of one percent of max boost, times the proc coefficient, is counted once,
            // plus regeneration over the 1 + 40 steps.
            Assert.Equal(50f + meter.maxBoostMeter * 0.01f * StaticValues.knifeTapProcCoefficient + meter.boostRegen * 41 * Time.fixedDeltaTime, meter.boostMeter, 3);
        }
    }

    public class KnifeTests : Game
    {
        [Fact]
        public void ChargedKnifeLevelsWidenToASlashThatHitsEverythingInFront()
        {
            var silver = Silver(knife: true);
            var enemies = new[] { -5f, -2f, 2f, 5f }.Select(x => Enemy(new Vector3(x, 0f, 6f))).ToList();
            Host.Step(1, Buttons.Primary);
            Host.Step(30);
            // The tap must miss at least one of the four enemies spread from x -5 to 5.
            Assert.True(enemies.Count(e => Health(e) < 100f) < enemies.Count);
            // Health is reset to 1000 so the charged slash's damage can be measured on every
            // enemy.
            foreach (var e in enemies) e.healthComponent.health = 1000f;
            Host.Step(Mathf.CeilToInt(StaticValues.knifeChargeTime.Sum() / Time.fixedDeltaTime) + 10, Buttons.Primary | Buttons.Secondary);
            Host.Step(30);
            // Each enemy must be hit exactly once, at the last knifeDamage level.
            Assert.All(enemies, e => Assert.Equal(1000f - StaticValues.knifeDamage[StaticValues.knifeDamage.Length - 1] * silver.damage, Health(e), 2));
        }
    }

    public class SlapTests : Game
    {
        [Fact]
        public void TapSlapsWeaklyAndKnocksBack()
        {
            var silver = Silver();
            var enemy = Enemy(new Vector3(0f, 0f, 4f));
            Host.Step(1, Buttons.Secondary);
            Host.Step(40);
            Assert.Equal(100f - StaticValues.psychicSlapDamage * silver.damage, Health(enemy), 2);
            // The enemy starts 4 units ahead and must be pushed past 5.
            Assert.True(enemy.transform.position.z > 5f);
        }

        [Fact]
        public void HeldSlapReachesFartherFor300Percent()
        {
            var silver = Silver();
            // The enemy stands at 20 units, far beyond the 4 units used in the tap test.
            var enemy = Enemy(new Vector3(0f, 0f, 20f));
            Host.Step(40, Buttons.Secondary);
            Host.Step(30);
            Assert.Equal(100f - StaticValues.psychicSlapChargedDamage * silver.damage, Health(enemy), 2);
        }

        [Fact]
        public void AnEnemyTheSlapKillsIsLaunched()
        {
            Silver();
            var enemy = Enemy(new Vector3(0f, 0f, 4f));
            // Five health lets the weak slap kill the enemy, so the launch can be checked.
            enemy.healthComponent.health = 5f;
            Host.Step(1, Buttons.Secondary);
            Host.Step(20);
            Assert.True(enemy.HasBuff(HedgehogUtils.Buffs.launchedBuff));
        }
    }

    public class BoostRefillTests : Game
    {
        [Fact]
        public void APrimaryHitRestoresOnePercent()
        {
            var silver = Silver();
            var enemy = Enemy(new Vector3(0f, 0f, 3f));
            var meter = Meter(silver);
            meter.boostMeter = 50f;
            Host.Step(1, Buttons.Primary);
            Host.Step(20);
            Assert.True(Health(enemy) < 100f);
            // Regeneration is counted over the 1 + 20 stepped frames.
            Assert.Equal(50f + meter.maxBoostMeter * 0.01f * StaticValues.psychicBlastProcCoefficient + meter.boostRegen * 21 * Time.fixedDeltaTime, meter.boostMeter, 3);
        }

        [Fact]
        public void OnlyDirectHitsOfSilverRefill()
        {
            var silver = Silver();
            var enemy = Enemy(new Vector3(0f, 0f, 30f));
            var meter = Meter(silver);
            // Each call resets the meter to 50 and applies one hit from Silver directly, so the
            // returned change belongs to that hit alone.
            float Refill(DamageInfo info)
            {
                meter.boostMeter = 50f;
                info.attacker = silver.gameObject;
                info.damage = 1f;
                info.position = enemy.corePosition;
                enemy.healthComponent.TakeDamage(info);
                return meter.boostMeter - 50f;
            }
            DamageInfo Primary() => new DamageInfo { procCoefficient = 1f, damageType = DamageTypeCombo.GenericPrimary };
            // A coefficient of 0.5 refills 0.5, one percent of a 100 meter per unit of
            // coefficient.
            Assert.Equal(0.5f, Refill(new DamageInfo { procCoefficient = 0.5f, damageType = DamageTypeCombo.GenericPrimary }), 3);
            // Damage over time, a proc chain, a zero coefficient or a secondary hit each refill
            // nothing.
            var dot = Primary(); dot.dotIndex = DotController.DotIndex.Burn;
            Assert.Equal(0f, Refill(dot));
            var chained = Primary(); chained.procChainMask.mask = 1;
            Assert.Equal(0f, Refill(chained));
            Assert.Equal(0f, Refill(new DamageInfo { procCoefficient = 0f, damageType = DamageTypeCombo.GenericPrimary }));
            Assert.Equal(0f, Refill(new DamageInfo { procCoefficient = 1f, damageType = DamageTypeCombo.GenericSecondary }));
            // With two bonus special stocks, a secondary hit refills 2 and a full-coefficient
            // primary hit refills 2 as well.
            silver.skillLocator.special.bonusStockFromBody = 2;
            Assert.Equal(2f, Refill(new DamageInfo { procCoefficient = 1f, damageType = DamageTypeCombo.GenericSecondary }), 3);
            Assert.Equal(2f, Refill(Primary()), 3);
        }
    }
}
