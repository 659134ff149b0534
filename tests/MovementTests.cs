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
            Host.Step(1, Buttons.Utility);
            Host.Step(50, Buttons.Utility);
            Assert.Equal("SilverBoost", State(silver, "Body"));
            Assert.True(silver.HasBuff(Buffs.boostBuff));
            Assert.Equal(50f, silver.armor, 3);
            Assert.Equal(walk * (1f + StaticValues.silverPowerBoostSpeed), silver.moveSpeed, 3);
            Assert.Equal(100f - StaticValues.silverBoostNetDrain * 50 * Time.fixedDeltaTime, Meter(silver).boostMeter, 1);
            var model = silver.modelLocator.modelTransform.GetComponent<CharacterModel>();
            Assert.Contains(model.temporaryOverlays, o => o.originalMaterial == Modules.Assets.PowerBoostOverlay);
            Host.Step(60);
            Assert.False(silver.HasBuff(Buffs.boostBuff));
            Assert.Equal(0f, silver.armor, 3);
        }

        [Fact]
        public void BelowHighHealthTheBoostIsPlain()
        {
            var silver = Silver();
            float walk = silver.moveSpeed;
            silver.healthComponent.health = silver.maxHealth * 0.5f;
            Host.move = Vector3.forward;
            Host.Step(30, Buttons.Utility);
            Assert.False(((PowerBoostLogic)Meter(silver)).powerBoosting);
            Assert.DoesNotContain(silver.modelLocator.modelTransform.GetComponent<CharacterModel>().temporaryOverlays, o => o.originalMaterial == Modules.Assets.PowerBoostOverlay);
            Assert.Equal(walk * (1f + StaticValues.silverBoostSpeed), silver.moveSpeed, 3);
        }

        [Fact]
        public void AnAirBoostFallsWithLowGravity()
        {
            var silver = Silver();
            silver.transform.position = new Vector3(0f, 40f, 0f);
            Host.Step(2);
            Host.move = Vector3.forward;
            Host.Step(1, Buttons.Utility);
            float y = silver.characterMotor.velocity.y;
            Host.Step(10, Buttons.Utility);
            Assert.Equal("SilverBoost", State(silver, "Body"));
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
            Host.Step(100, Buttons.Jump);
            Assert.True(silver.HasBuff(Buffs.psychicHoverBuff));
            float y = silver.transform.position.y;
            float meter = Meter(silver).boostMeter;
            Host.Step(50, Buttons.Jump);
            Assert.Equal(y, silver.transform.position.y, 1);
            Assert.Equal(meter - StaticValues.psychicHoverBoostPerSecond * 50 * Time.fixedDeltaTime, Meter(silver).boostMeter, 1);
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
            var hud = Meter(silver).boostHUD;
            Assert.True(hud.GetComponent<SilverBoostReserveHUD>());
            Assert.True(hud.transform.Find("Background/SilverGrabFloorMarker"));
            Assert.True(hud.GetComponent<SilverChargeBarHUD>());
            Assert.True(hud.GetComponent<SilverHoldCounterHUD>());
            Assert.True(hud.GetComponentInChildren<PowerBoostHUD>());
            Host.Step(1, Buttons.Special);
            Host.Step(3);
            var label = hud.GetComponentsInChildren<TMPro.TMP_Text>(true).Single();
            Assert.Contains("0/" + StaticValues.psychicHoldMax, label.text);
            Host.Step(20, Buttons.Primary | Buttons.Secondary);
            Assert.Equal(StaticValues.psychicOrbChargeTime.Length, hud.GetComponentsInChildren<Image>(true).Count(i => i.gameObject.name.StartsWith("Tick")));
        }
    }
}
