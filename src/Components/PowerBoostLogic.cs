using HedgehogUtils.Boost;
using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.Components
{
    /// <summary>
    /// Silver's boost meter. It adds the power boost, taken while health is high, and for the local
    /// player hands the boost bar HUD to Silver's HUD parts.
    /// </summary>
    public class PowerBoostLogic : BoostLogic
    {
        // Power boost holds at or above this share of combined health.
        const float powerBoostHealthFraction = 0.9f;

        public bool powerBoosting;

        public static bool ShouldPowerBoost(CharacterBody body)
        {
            return body && ShouldPowerBoost(body.healthComponent);
        }

        public static bool ShouldPowerBoost(HealthComponent healthComponent)
        {
            return healthComponent && healthComponent.alive && healthComponent.combinedHealthFraction >= powerBoostHealthFraction;
        }

        // The regen the body was built with.
        float regen;

        protected override void Awake()
        {
            base.Awake();
            regen = boostRegen;
        }

        // The meter does not refill on its own while grab mode is on or while hovering; the drains
        // that add boostRegen to cancel the regen then cancel nothing.
        protected override void FixedUpdate()
        {
            boostRegen = body && (body.HasBuff(Modules.Buffs.psychicGrabModeBuff) || body.HasBuff(Modules.Buffs.psychicHoverBuff)) ? 0f : regen;
            base.FixedUpdate();
        }

        public void UpdatePowerBoosting()
        {
            powerBoosting = ShouldPowerBoost(body);
        }

        protected override void Start()
        {
            base.Start();
            // Only the local player's meter has a bar to add to.
            if (!boostHUD) return;
            SilverBoostReserveHUD.Attach(boostHUD, this);
            SilverChargeBarHUD.Attach(boostHUD, this);
            SilverHoldCounterHUD.Attach(boostHUD, this);
            if (Modules.Assets.powerBoostHud)
            {
                GameObject particles = Instantiate(Modules.Assets.powerBoostHud, boostHUD.transform);
                particles.GetComponent<PowerBoostHUD>().logic = this;
            }
        }
    }
}
