/*
 * Exercises the psychic hold: grab mode on Special, the meter cost and floor of a grab, the hold
 * limit, enemies that float after Silver kills them, and throws on Secondary. FloatingEnemy and
 * HoldFloating set up held or floating targets through real kills and button presses, so the later
 * asserts depend on those frames. PsychicHoldController's static vulnerable list and held counts
 * are read after each step. Expected damage is computed from the target's starting health of 100.
 */
using System.Linq;
using R2API;
using RoR2;
using SilverTheHedgehog.Components;
using SilverTheHedgehog.Example;
using SilverTheHedgehog.Modules;
using UnityEngine;
using Xunit;

namespace SilverTheHedgehog.Tests
{
    public class GrabTests : Game
    {
        /// <summary>An enemy Silver kills next to him: it floats in a hold, ready to be grabbed.</summary>
        static CharacterBody FloatingEnemy(CharacterBody silver, Vector3 at)
        {
            var enemy = Enemy(at);
            // Silver as attacker with 1000 damage makes the kill his; the two frames give the
            // death time to put the enemy into the hold, and
            // AGrabNeverTakesTheMeterUnderThirtyPercent relies on exactly one vulnerable entry
            // after this.
            Hit(enemy, silver, 1000f);
            Host.Step(2);
            return enemy;
        }

        [Fact]
        public void SpecialTogglesGrabModeWhichHoldsTheNearestFloatingEnemy()
        {
            var silver = Silver();
            var enemy = FloatingEnemy(silver, new Vector3(0f, 0f, 3f));
            // One press of Special turns grab mode on; five frames let it pick up the floating
            // enemy three units ahead.
            Host.Step(1, Buttons.Special);
            Host.Step(5);
            Assert.True(silver.HasBuff(Buffs.psychicGrabModeBuff));
            Assert.Equal(1, PsychicHoldController.CountHeld(silver));
            // A floating enemy costs 10 of the 100-point meter, twice the 5 an enemy projectile
            // costs.
            Assert.Equal(100f - 10f, Meter(silver).boostMeter, 1);
            // A second press of Special turns grab mode off and lets go of everything held.
            Host.Step(1, Buttons.Special);
            Host.Step(2);
            Assert.False(silver.HasBuff(Buffs.psychicGrabModeBuff));
            Assert.Equal(0, PsychicHoldController.CountHeld(silver));
        }

        [Fact]
        public void AGrabNeverTakesTheMeterUnderThirtyPercent()
        {
            var silver = Silver();
            var meter = Meter(silver);
            var first = FloatingEnemy(silver, new Vector3(0f, 0f, 3f));
            var vulnerable = PsychicHoldController.vulnerable.Single();
            // A grab costing 10 is refused from 39, since it would leave 29, below the floor of
            // 30, and the meter is left as it was.
            meter.boostMeter = 39f;
            Assert.False(PsychicHold.TryGrab(vulnerable, silver));
            Assert.Equal(39f, meter.boostMeter);
            // From 40.5 the same grab leaves 30.5, which is allowed; a start of exactly 40 is not
            // checked here.
            meter.boostMeter = 40.5f;
            Assert.True(PsychicHold.TryGrab(vulnerable, silver));
            Assert.Equal(30.5f, meter.boostMeter, 3);
        }

        [Fact]
        public void TheHoldLimitGrowsWithMagazinesAndIsGoneInSuper()
        {
            var silver = Silver();
            // The base limit rises by one per magazine, and super form replaces it with 999.
            Assert.Equal(StaticValues.psychicHoldMax, PsychicHold.MaxHeld(silver));
            silver.inventory.GiveItem(RoR2Content.Items.SecondarySkillMagazine, 3);
            Assert.Equal(StaticValues.psychicHoldMax + 3, PsychicHold.MaxHeld(silver));
            silver.AddBuff(HedgehogUtils.Buffs.superFormBuff);
            Assert.Equal(999, PsychicHold.MaxHeld(silver));
        }

        [Fact]
        public void GrabCostFallsWithSpecialStacksAndCooldownDownToHalf()
        {
            var silver = Silver();
            Assert.Equal(1f, PsychicHold.CostMultiplier(silver), 4);
            // Two extra special stocks turn the cost multiplier into 1 / 1.5; it is reset to 0
            // before the utility cooldown checks.
            silver.skillLocator.special.bonusStockFromBody = 2;
            Assert.Equal(1f / 1.5f, PsychicHold.CostMultiplier(silver), 4);
            silver.skillLocator.special.bonusStockFromBody = 0;
            // At these three points the factor matches the utility cooldown scale held between 0.5
            // and 1: 0.8 stays 0.8, 0.3 becomes 0.5 and 1.5 becomes 1.
            silver.skillLocator.utility.cooldownScale = 0.8f;
            Assert.Equal(0.8f, PsychicScaling.CooldownCostFactor(silver), 4);
            silver.skillLocator.utility.cooldownScale = 0.3f;
            Assert.Equal(0.5f, PsychicScaling.CooldownCostFactor(silver), 4);
            silver.skillLocator.utility.cooldownScale = 1.5f;
            Assert.Equal(1f, PsychicScaling.CooldownCostFactor(silver), 4);
        }

        [Fact]
        public void AHeldObjectGlowsForTheWholeHold()
        {
            var silver = Silver();
            var chest = Host.SpawnChest(new Vector3(0f, 0f, 2f));
            Host.Step(1, Buttons.Special);
            // 250 frames after the grab the chest is still held and still carries a child whose
            // name starts with SilverPsychicSlapHand, so the effect is not dropped partway through
            // the hold.
            Host.Step(250);
            Assert.Contains(chest, PsychicHoldController.heldInteractables);
            Assert.Contains(chest.GetComponentsInChildren<Transform>(), t => t.name.StartsWith("SilverPsychicSlapHand"));
        }

        [Fact]
        public void GrabModeEndsAndDropsEverythingWhenTheMeterEmpties()
        {
            var silver = Silver();
            FloatingEnemy(silver, new Vector3(0f, 0f, 3f));
            Host.Step(1, Buttons.Special);
            Host.Step(5);
            Assert.Equal(1, PsychicHoldController.CountHeld(silver));
            // Emptying the meter by hand, without any further press of Special, must end grab mode
            // and drop the held enemy within two frames.
            Meter(silver).boostMeter = 0f;
            Host.Step(2);
            Assert.False(silver.HasBuff(Buffs.psychicGrabModeBuff));
            Assert.Equal(0, PsychicHoldController.CountHeld(silver));
        }
    }

    public class KillTests : Game
    {
        [Fact]
        public void AnEnemySilverKillsFloatsForTwoSecondsThenDies()
        {
            var silver = Silver();
            var enemy = Enemy(new Vector3(0f, 0f, 3f));
            // After two frames the kill is in the vulnerable list and its body state is Launched;
            // 110 frames later it has left the list and moved on to the normal death state.
            Hit(enemy, silver, 1000f);
            Host.Step(2);
            Assert.Single(PsychicHoldController.vulnerable);
            Assert.Equal("Launched", State(enemy, "Body"));
            Host.Step(110);
            Assert.Empty(PsychicHoldController.vulnerable);
            Assert.Equal("GenericCharacterDeath", State(enemy, "Body"));
        }

        [Fact]
        public void OnlyRecentSilverHitsMakeAnotherKillFloat()
        {
            var silver = Silver();
            var recent = Enemy(new Vector3(0f, 0f, 3f));
            var old = Enemy(new Vector3(3f, 0f, 3f));
            var untouched = Enemy(new Vector3(-3f, 0f, 3f));
            Hit(old, silver, 1f);
            // Steps past the recent-hit window with a margin of ten frames; for instance a 2
            // second window at 0.02 second frames gives 100 + 10 = 110.
            Host.Step(Mathf.CeilToInt(StaticValues.psychicRecentHitWindow / Time.fixedDeltaTime) + 10);
            Hit(recent, silver, 1f);
            Host.Step(5);
            // All three are finished with no attacker, so only the earlier Silver hit decides;
            // riding a vehicle marks the one put in the hold.
            Hit(recent, null, 1000f);
            Hit(old, null, 1000f);
            Hit(untouched, null, 1000f);
            Host.Step(2);
            Assert.True(recent.currentVehicle);
            Assert.False(old.currentVehicle);
            Assert.False(untouched.currentVehicle);
        }

        [Fact]
        public void AKillByTheBallIsLaunchedAway()
        {
            var silver = Silver();
            var enemy = Enemy(new Vector3(0f, 0f, 3f));
            // A hand-built hit carries the modded psychicBallLaunchOnKill type, which makes the
            // kill a launch rather than a float.
            var info = new DamageInfo { attacker = silver.gameObject, damage = 1000f, position = silver.corePosition, procCoefficient = 1f };
            DamageAPI.AddModdedDamageType(ref info.damageType, DamageTypes.psychicBallLaunchOnKill);
            enemy.healthComponent.TakeDamage(info);
            Host.Step(3);
            Assert.True(enemy.HasBuff(HedgehogUtils.Buffs.launchedBuff));
            // The launched enemy is not added to the vulnerable list, so it cannot be grabbed
            // while it flies.
            Assert.Empty(PsychicHoldController.vulnerable);
            Vector3 start = enemy.transform.position;
            Host.Step(10);
            // Moving more than three units in ten frames shows the body is thrown, not left lying
            // where it died.
            Assert.True((enemy.transform.position - start).magnitude > 3f);
        }
    }

    public class ThrowTests : Game
    {
        static void HoldFloating(CharacterBody silver, params Vector3[] at)
        {
            // Each position gets a new enemy killed by Silver; then one Special press and 30
            // frames grab them all, and the assert makes every caller start with all of them held.
            foreach (var p in at) Hit(Enemy(p), silver, 1000f);
            Host.Step(2);
            Host.Step(1, Buttons.Special);
            Host.Step(30);
            Assert.Equal(at.Length, PsychicHoldController.CountHeld(silver));
        }

        [Fact]
        public void SecondaryThrowsAHeldBodyAtTheAimFor600Percent()
        {
            var silver = Silver();
            HoldFloating(silver, new Vector3(0f, 0f, 3f));
            var target = Enemy(new Vector3(0f, 0f, 20f));
            // A single frame of Secondary is a tap, which throws one held body instead of packing
            // a ball.
            Host.Step(1, Buttons.Secondary);
            Host.Step(60);
            Assert.Equal(0, PsychicHoldController.CountHeld(silver));
            // The target's loss equals Silver's damage times psychicThrowDamageCoefficient.
            Assert.Equal(100f - StaticValues.psychicThrowDamageCoefficient * silver.damage, Health(target), 2);
        }

        [Fact]
        public void HoldingSecondaryPacksTheHeldIntoABall()
        {
            var silver = Silver();
            HoldFloating(silver, new Vector3(0f, 0f, 3f), new Vector3(2f, 0f, 3f));
            var target = Enemy(new Vector3(0f, 0f, 25f));
            // Holding Secondary for 40 frames gathers both held enemies; the next frame without it
            // releases the ball.
            Host.Step(40, Buttons.Secondary);
            Assert.Equal(2, PsychicHoldController.CountGathered(silver));
            Host.Step(1);
            var ball = Object.FindObjectsOfType<PsychicBallProjectile>().Single();
            // The blast radius grows by 1.5 per packed body from a base of 6, so two bodies give
            // 9.
            Assert.Equal(6f + 1.5f * 2, ball.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>().blastRadius, 3);
            // Ball damage is Silver's damage times the number of bodies times both ball
            // coefficients; with two bodies it doubles the one-body figure.
            Assert.Equal(silver.damage * 2 * StaticValues.psychicBallBodyCoefficient * StaticValues.psychicBallDamageMultiplier, ball.GetComponent<RoR2.Projectile.ProjectileDamage>().damage, 3);
            Host.Step(80);
            // The explosion, then the scattered members flying into it.
            Assert.True(Health(target) <= 100f - silver.damage * 2 * StaticValues.psychicBallBodyCoefficient * StaticValues.psychicBallDamageMultiplier + 0.01f);
        }

        [Fact]
        public void AThrownEnemyProjectileFliesBackForSilversTeam()
        {
            var silver = Silver();
            Host.Step(1, Buttons.Special);
            // Grab mode is turned on first, so the projectile spawned six units ahead is caught
            // within ten frames.
            var fireball = Host.SpawnProjectile(new Vector3(0f, 1f, 6f));
            Host.Step(10);
            Assert.Equal(1, PsychicHoldController.CountHeld(silver));
            var target = Enemy(new Vector3(0f, 0f, 20f));
            Host.Step(1, Buttons.Secondary);
            Host.Step(60);
            Assert.Equal(100f - StaticValues.psychicProjectileThrowDamageCoefficient * silver.damage, Health(target), 2);
            // Silver's health is still full, so the caught projectile never struck him on its way
            // in or back.
            Assert.Equal(silver.maxHealth, Health(silver), 2);
        }
    }
}
