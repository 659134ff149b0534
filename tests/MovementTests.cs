/*
 * Drives a simulated Silver body through fixed-timestep steps with held buttons and checks the
 * boost, the air hover and the boost HUD. Each test builds the body with Silver(), sets Host.move,
 * advances with Host.Step(count, buttons), then reads the state machine name, buffs, armor, move
 * speed and boostMeter. Expected numbers are built from StaticValues and Time.fixedDeltaTime, so a
 * change in tuning leaves them valid.
 */
using System.Linq;
using RoR2;
using SilverTheHedgehog.Components;
using SilverTheHedgehog.Example;
using SilverTheHedgehog.Modules;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SilverTheHedgehog.Tests
{
    public class BoostTests : Game
    {
        [Fact]
        public void UtilityBoostsFasterWithArmorWhileTheMeterDrains()
        {
            var silver = Silver();
            float walk = silver.moveSpeed;
            Host.move = Vector3.forward;
            // The drain expected below counts only the following 50 steps, so this first step is
            // kept apart from them.
            Host.Step(1, Buttons.Utility);
            Host.Step(50, Buttons.Utility);
            Assert.Equal("SilverBoost", State(silver, "Body"));
            Assert.True(silver.HasBuff(Buffs.boostBuff));
            Assert.Equal(50f, silver.armor, 3);
            Assert.Equal(walk * (1f + StaticValues.silverPowerBoostSpeed), silver.moveSpeed, 3);
            // If silverBoostNetDrain were 10 and a step lasted 0.02 s, the 50 steps would last 1 s
            // and leave 100 - 10 = 90.
            Assert.Equal(100f - StaticValues.silverBoostNetDrain * 50 * Time.fixedDeltaTime, Meter(silver).boostMeter, 1);
            var model = silver.modelLocator.modelTransform.GetComponent<CharacterModel>();
            Assert.Contains(model.temporaryOverlays, o => o.originalMaterial == Modules.Assets.PowerBoostOverlay);
            // Sixty steps without Utility must take the buff and the 50 armor away together.
            Host.Step(60);
            Assert.False(silver.HasBuff(Buffs.boostBuff));
            Assert.Equal(0f, silver.armor, 3);
        }

        [Fact]
        public void BelowHighHealthTheBoostIsPlain()
        {
            var silver = Silver();
            float walk = silver.moveSpeed;
            // Half of max health is low enough that the boost must fall back to the plain speed,
            // overlay and flag.
            silver.healthComponent.health = silver.maxHealth * 0.5f;
            Host.move = Vector3.forward;
            Host.Step(30, Buttons.Utility);
            // The cast holds only because Meter returns a PowerBoostLogic for Silver.
            Assert.False(((PowerBoostLogic)Meter(silver)).powerBoosting);
            var overlays = silver.modelLocator.modelTransform.GetComponent<CharacterModel>().temporaryOverlays;
            Assert.DoesNotContain(overlays, o => o.originalMaterial == Modules.Assets.PowerBoostOverlay);
            Assert.Contains(overlays, o => o.originalMaterial == HedgehogUtils.Assets.boostOverlay);
            Assert.Equal(walk * (1f + StaticValues.silverBoostSpeed), silver.moveSpeed, 3);
        }

        [Fact]
        public void AnAirBoostFallsWithLowGravity()
        {
            var silver = Silver();
            silver.transform.position = new Vector3(0f, 40f, 0f);
            // The two idle steps start the fall from 40 units before the boost begins.
            Host.Step(2);
            Host.move = Vector3.forward;
            Host.Step(1, Buttons.Utility);
            // The vertical speed is sampled after the first boost step, so only the next 10 steps
            // count toward the expected change.
            float y = silver.characterMotor.velocity.y;
            Host.Step(10, Buttons.Utility);
            Assert.Equal("SilverBoost", State(silver, "Body"));
            // Gravity is expected at 0.4 strength; for example, with gravity -30 and 0.02 s steps,
            // 10 steps change the speed by -30 * 0.4 * 10 * 0.02 = -2.4.
            Assert.Equal(y + Physics.gravity.y * 0.4f * 10 * Time.fixedDeltaTime, silver.characterMotor.velocity.y, 1);
        }
    }

    public class HoverTests : Game
    {
        [Fact]
        public void HoldingJumpInTheAirHoldsTheHeightAndSpendsBoost()
        {
            var silver = Silver();
            silver.transform.position = new Vector3(0f, 20f, 0f);
            // The 100 held steps from 20 units high are long enough for the jump to end and the
            // hover buff to come on.
            Host.Step(100, Buttons.Jump);
            Assert.True(silver.HasBuff(Buffs.psychicHoverBuff));
            float y = silver.transform.position.y;
            float meter = Meter(silver).boostMeter;
            Host.Step(50, Buttons.Jump);
            // While the hover holds, the height may move by no more than the one-decimal
            // tolerance.
            Assert.Equal(y, silver.transform.position.y, 1);
            Assert.Equal(meter - StaticValues.psychicHoverBoostPerSecond * 50 * Time.fixedDeltaTime, Meter(silver).boostMeter, 1);
            // Two steps without Jump are enough to drop the buff and start the fall.
            Host.Step(2);
            Assert.False(silver.HasBuff(Buffs.psychicHoverBuff));
            Assert.True(silver.transform.position.y < y);
        }

        [Fact]
        public void AnEmptyMeterEndsTheHover()
        {
            var silver = Silver();
            silver.transform.position = new Vector3(0f, 20f, 0f);
            Host.Step(100, Buttons.Jump);
            // A meter this low is spent within the next three hover steps.
            Meter(silver).boostMeter = 0.05f;
            Host.Step(3, Buttons.Jump);
            Assert.False(silver.HasBuff(Buffs.psychicHoverBuff));
        }
    }

    public class HudTests : Game
    {
        [Fact]
        public void TheBoostBarGetsTheReserveTheChargeBarAndTheHeldCounter()
        {
            var silver = Silver();
            var meter = Meter(silver);
            var hud = meter.boostHUD.transform;
            Assert.True(hud.GetComponentInChildren<PowerBoostHUD>());
            var fill = (RectTransform)hud.Find("Background/Fill");
            // The marker's position becomes a fraction of the bar: with a fill 200 wide, pivot 0
            // and the marker 60 to the right of the fill, (60 / 200) + 0 = 0.3.
            Assert.Equal(0.3f, (hud.Find("Background/SilverGrabFloorMarker").localPosition.x - fill.localPosition.x) / fill.rect.width + fill.pivot.x, 3);

            // Holding Primary and Secondary for 20 steps starts an orb charge, which fills the HUD
            // with one tick per charge level.
            Host.Step(20, Buttons.Primary | Buttons.Secondary);
            var ticks = hud.GetComponentsInChildren<Image>(true).Where(i => i.gameObject.name.StartsWith("Tick")).ToList();
            var times = StaticValues.psychicOrbChargeTime;
            Assert.Equal(times.Length, ticks.Count);
            // Tick i sits at the share of total charge time reached after level i; charge times
            // {1, 1, 2} put ticks at 0.25, 0.5 and 1.0.
            for (int i = 0; i < ticks.Count; i++) Assert.Equal(times.Take(i + 1).Sum() / times.Sum(), ticks[i].rectTransform.anchorMin.x, 3);
            Host.Step(30);

            Hit(Enemy(new Vector3(0f, 0f, 3f)), silver, 1000f);
            Host.Step(2);
            // Special is pressed once, after the hit, and the counter must then read one held body
            // out of psychicHoldMax.
            Host.Step(1, Buttons.Special);
            Host.Step(5);
            // Single requires the HUD to hold exactly one text element.
            Assert.Contains("1/" + StaticValues.psychicHoldMax, hud.GetComponentsInChildren<TMPro.TMP_Text>(true).Single().text);
            // A held body keeps 4 of Boost in reserve, shown on top of the meter.
            Assert.Equal((meter.boostMeter + 4f) / 100f, hud.Find("Background/SilverReservedFill").GetComponent<Image>().fillAmount, 3);
        }
    }
}
