/*
 * Lets the character hover while airborne and holding jump. The authority client pins vertical
 * velocity so the body never sinks below the highest point reached during the hover. Start and
 * stop are sent to the server, which adds or removes psychicHoverBuff and charges a start cost.
 * While the buff is on, the server drains boost each tick and ends the hover when the meter
 * empties. Without BoostLogic, or when boost does not exist, hover needs no boost.
 */
using System;
using System.Linq;
using UnityEngine;
using RoR2;
using HedgehogUtils.Boost;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;
using SilverTheHedgehog.Modules;

namespace SilverTheHedgehog.Components
{
    public class SilverHover : MonoBehaviour
    {
        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest inputBank;
        private BoostLogic boostLogic;
        private bool hovering;
        private float hoverY;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            inputBank = GetComponent<InputBankTest>();
            boostLogic = GetComponent<BoostLogic>();
        }

        /// <summary>
        /// The server reads the authoritative meter, and clients read the predicted meter.
        /// </summary>
        private bool HasBoost()
        {
            if (!boostLogic || !boostLogic.boostExists) return true;
            if (!boostLogic.boostAvailable) return false;
            return (NetworkServer.active ? boostLogic.boostMeter : boostLogic.predictedMeter) > 0f;
        }

        /// <summary>
        /// Starting requires the start cost scaled by CooldownCostFactor, not just a non-empty
        /// meter.
        /// </summary>
        private bool HasStartBoost()
        {
            if (!boostLogic || !boostLogic.boostExists) return true;
            return boostLogic.boostAvailable && (NetworkServer.active ? boostLogic.boostMeter : boostLogic.predictedMeter) >= StaticValues.psychicHoverStartCost * PsychicScaling.CooldownCostFactor(body);
        }

        private bool CanHover()
        {
            if (!motor || !inputBank || !inputBank.jump.down || motor.isGrounded || motor.isFlying || body.currentVehicle) return false;
            if (!body.healthComponent || !body.healthComponent.alive) return false;
            return HasBoost();
        }

        private void FixedUpdate()
        {
            if (!body) return;
            // Movement runs on whichever peer controls the body, and the boost drain runs on the
            // server.
            if (body.hasEffectiveAuthority) AuthorityFixedUpdate();
            if (NetworkServer.active && body.HasBuff(Buffs.psychicHoverBuff) && boostLogic && boostLogic.boostExists)
            {
                boostLogic.RemoveBoost(StaticValues.psychicHoverBoostPerSecond * Time.fixedDeltaTime);
                if (boostLogic.boostMeter <= 0f) ServerSetHovering(body, false);
            }
        }

        private void AuthorityFixedUpdate()
        {
            // Once hovering, the hover continues while CanHover holds. Starting also needs the
            // body not to be rising and enough boost for the start cost.
            bool want = CanHover() && (hovering || motor.velocity.y <= 0f && HasStartBoost());
            if (want != hovering)
            {
                hovering = want;
                // Reset on every start and stop, so a new hover holds at the height where it
                // began.
                hoverY = transform.position.y;
                new PsychicThrowMessage(body.netId, want ? PsychicThrowMessage.Action.HoverStart : PsychicThrowMessage.Action.HoverStop,
                    body.corePosition, body.transform.forward).Send(R2API.Networking.NetworkDestination.Server);
            }
            if (!hovering) return;
            float y = transform.position.y;
            // The hold height only ratchets up, so rising during a hover raises it.
            if (y > hoverY) hoverY = y;
            float keep = Mathf.Max(motor.velocity.y, 0f);
            // This is the speed that would return to hoverY in one fixed step, capped at 3. For
            // example, being 0.1 below with a 0.02 s step gives 5, which is capped to 3. Since
            // neither term is negative, the body never moves downward while hovering.
            float buoy = Mathf.Min((hoverY - y) / Time.fixedDeltaTime, 3f);
            motor.velocity.y = Mathf.Max(keep, buoy);
        }

        /// <summary>
        /// Turning hover on adds a single buff and charges the scaled start cost, but only if the
        /// server meter is above zero. Turning it off strips every stack of the buff.
        /// </summary>
        internal static void ServerSetHovering(CharacterBody target, bool on)
        {
            if (!NetworkServer.active || !target) return;
            if (on)
            {
                if (!target.HasBuff(Buffs.psychicHoverBuff) && HasServerBoost(target))
                {
                    target.AddBuff(Buffs.psychicHoverBuff);
                    BoostLogic boost = target.GetComponent<BoostLogic>();
                    if (boost && boost.boostExists) boost.RemoveBoost(StaticValues.psychicHoverStartCost * PsychicScaling.CooldownCostFactor(target));
                }
                return;
            }
            while (target.HasBuff(Buffs.psychicHoverBuff)) target.RemoveBuff(Buffs.psychicHoverBuff);
        }

        private static bool HasServerBoost(CharacterBody target)
        {
            BoostLogic boost = target.GetComponent<BoostLogic>();
            return !boost || !boost.boostExists || (boost.boostAvailable && boost.boostMeter > 0f);
        }

        private void OnDisable()
        {
            // Clears the buff on the server if the component is disabled mid-hover.
            if (NetworkServer.active && body) ServerSetHovering(body, false);
        }
    }
}
