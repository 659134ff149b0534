/*
 * Specializes the shared boost state with this mod's boost buff, a meter drain tied to regen,
 * lighter gravity in the air, and visuals that switch between normal, power and super variants.
 * Each tick it compares the logic's powerBoosting flag with the health-based check. On a mismatch
 * it rebuilds the VFX; CreateBoostVFX refreshes the flag and starts a 0.4 s cooldown so the swap
 * cannot repeat every tick. The overlay, aura and flash getters try the super asset first, then
 * power, then normal.
 */
using EntityStates;
using RoR2;
using SilverTheHedgehog.Components;
using SilverTheHedgehog.Modules;
using UnityEngine;

namespace SilverTheHedgehog.SkillStates
{
    public class SilverBoost : HedgehogUtils.Boost.EntityStates.Boost
    {
        const float boostChangeCooldown = 0.4f;
        float boostChangeCooldownTimer;
        bool boostChangeEffect;

        protected override BuffDef buff => Buffs.boostBuff;

        protected override float boostMeterDrain
        {
            get
            {
                var drain = base.boostMeterDrain;
                // A positive base drain is replaced by regen plus silverBoostNetDrain, so drain
                // exceeds regen by exactly that constant; zero or negative drain passes through
                // unchanged.
                if (drain > 0f && boostLogic) drain = boostLogic.boostRegen + StaticValues.silverBoostNetDrain;
                return drain;
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Floor alignment stays on while boosting and is turned off again in OnExit.
            if (modelLocator) modelLocator.normalizeToFloor = true;
            if (airBoosting) characterMotor.disableAirControlUntilCollision = false;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (isAuthority && hasCharacterMotor && !isGrounded && !characterMotor.isFlying)
            {
                // gravity.y is negative, so this adds upward speed that cancels 60% of gravity
                // each tick while airborne and not flying.
                characterMotor.velocity.y -= Physics.gravity.y * 0.6f * Time.fixedDeltaTime;
            }

            if (boostChangeCooldownTimer > 0) boostChangeCooldownTimer -= Time.fixedDeltaTime;
            // The XOR is true only when the current flag and the health check disagree, which
            // triggers the swap.
            if (boostChangeCooldownTimer <= 0 &&
                ((PowerBoostLogic)boostLogic).powerBoosting ^ PowerBoostLogic.ShouldPowerBoost(healthComponent))
            {
                RemoveBoostVFX();
                // This flag stays true only until CreateBoostVFX clears it, so GetSoundString
                // returns the ting sound only during the rebuild.
                boostChangeEffect = true;
                CreateBoostVFX();
            }
        }

        public override void OnExit()
        {
            if (modelLocator) modelLocator.normalizeToFloor = false;
            base.OnExit();
        }

        // No boost animations.
        public override void PlayBoostAnimation() {}
        public override void PlayAirBoostAnimation() {}

        protected override void CreateBoostVFX()
        {
            ((PowerBoostLogic)boostLogic).UpdatePowerBoosting();
            base.CreateBoostVFX();
            boostChangeCooldownTimer = boostChangeCooldown;
            boostChangeEffect = false;
        }

        public override Material GetOverlayMaterial()
        {
            // Super wins when its asset exists; a missing super asset falls through to the power
            // or normal choice.
            if (SuperSilver.IsSuper(characterBody) && Assets.SuperBoostOverlay)
                return Assets.SuperBoostOverlay;
            if (((PowerBoostLogic)boostLogic).powerBoosting)
                return Assets.PowerBoostOverlay ? Assets.PowerBoostOverlay : base.GetOverlayMaterial();
            return base.GetOverlayMaterial();
        }

        public override GameObject GetAuraPrefab()
        {
            if (SuperSilver.IsSuper(characterBody) && Assets.superBoostAuraEffect)
                return Assets.superBoostAuraEffect;
            if (((PowerBoostLogic)boostLogic).powerBoosting)
                return Assets.powerBoostAuraEffect;
            return Assets.boostAuraEffect;
        }

        public override GameObject GetFlashPrefab()
        {
            if (SuperSilver.IsSuper(characterBody) && Assets.superBoostFlashEffect)
                return Assets.superBoostFlashEffect;
            if (((PowerBoostLogic)boostLogic).powerBoosting)
                return Assets.powerBoostFlashEffect;
            return Assets.boostFlashEffect;
        }

        public override string GetSoundString() =>
            boostChangeEffect ? "Play_silver_psych_ting" : "Play_silver_psych_boost";
    }
}
