/*
 * Runs a held skill that gathers psychic-held objects and throws them when the button is let go.
 * On entry it records the body's velocity and sends Ready. Each tick it eases that velocity toward
 * a near-stop and turns to face the aim. While the button is held, the authority sends Gather on a
 * timer scaled by attack speed until the held count stops exceeding the gathered count. On release
 * it sends Throw along the current aim ray and returns to the main state after a scaled duration.
 * Send calls PsychicHold directly on a host and otherwise messages the server.
 */
using EntityStates;
using RoR2;
using SilverTheHedgehog.Components;
using SilverTheHedgehog.Modules;
using SilverTheHedgehog.Rig;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace SilverTheHedgehog.SkillStates
{
    public class PsychicThrow : BaseSkillState
    {
        /// <summary>
        /// Set once by Release; after that the authority only counts releaseAge, and the gather
        /// pose and gather timer are skipped.
        /// </summary>
        bool released;
        float releaseAge;
        /// <summary>
        /// Velocity at entry, which SkillAirStop.Apply blends away from over time.
        /// </summary>
        Vector3 startVelocity;
        /// <summary>
        /// Starts at 0, so the first gather fires on the first eligible tick after the gather
        /// delay.
        /// </summary>
        float gatherTimer;
        /// <summary>
        /// 0 means no charge sound is playing; otherwise it is the playing id that StopChargeSound
        /// uses to stop it.
        /// </summary>
        uint chargeSoundId;

        public override void OnEnter()
        {
            base.OnEnter();
            startVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
            if (characterMotor) characterMotor.disableAirControlUntilCollision = false;
            characterBody.SetAimTimer(2f);
            SilverAnimator.Find(GetModelTransform())?.ThrowStart();
            // Only the authority sends, so the server gets one Ready per use.
            if (isAuthority) Send(PsychicThrowMessage.Action.Ready);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            characterBody.SetAimTimer(2f);
            SkillAirStop.Apply(this, startVelocity, fixedAge);
            SkillAirStop.FaceAim(this);

            // Two or more objects gathered: switch to the hold-up pose.
            if (!released && PsychicHoldController.CountGathered(characterBody) >= 2)
            {
                SilverAnimator.Find(GetModelTransform())?.ThrowGather();
                // This branch runs every tick while two or more objects are gathered, on every
                // peer, so the id check keeps the charge sound from being started again.
                if (chargeSoundId == 0) chargeSoundId = Util.PlaySound("Play_silver_psych_charge", gameObject);
            }

            if (!isAuthority)
                return;

            if (!released)
            {
                // Letting go of the secondary button is the only path to Release during normal
                // play.
                if (!inputBank.skill2.down)
                {
                    Release();
                    return;
                }
                // Gather one more object every 0.15s (scaled by attack speed) while held, until all are gathered
                if (fixedAge >= StaticValues.psychicBallGatherDelay &&
                    PsychicHoldController.CountHeld(characterBody) > PsychicHoldController.CountGathered(characterBody))
                {
                    gatherTimer -= Time.fixedDeltaTime;
                    if (gatherTimer <= 0f)
                    {
                        // The wait is divided by attack speed, so attack speed 2 halves the time
                        // between gathers.
                        gatherTimer = StaticValues.psychicBallGatherInterval / attackSpeedStat;
                        Util.PlaySound("Play_silver_psych_toss", gameObject);
                        Util.PlaySound("Play_silver_psych_ting", gameObject);
                        Util.PlaySound("Play_silver_psych_slap", gameObject);
                        Send(PsychicThrowMessage.Action.Gather);
                        SilverAnimator.Find(GetModelTransform())?.ThrowGather();
                    }
                }
            }
            else if ((releaseAge += Time.fixedDeltaTime) >= StaticValues.psychicThrowDuration / attackSpeedStat)
            {
                // The throw pose lasts psychicThrowDuration / attackSpeedStat after release;
                // higher attack speed ends the state sooner.
                outer.SetNextStateToMain();
            }
        }

        void Release()
        {
            released = true;
            SilverAnimator.Find(GetModelTransform())?.ThrowRelease();
            StopChargeSound();
            Util.PlaySound("Play_silver_psych_throw", gameObject);
            Send(PsychicThrowMessage.Action.Throw);
        }

        void Send(PsychicThrowMessage.Action action)
        {
            // The aim ray is read at send time, so a throw uses the direction at the moment of
            // release.
            var aim = GetAimRay();
            // A host runs the server-side PsychicHold call directly; a client sends the action
            // with its body netId and aim to the server instead.
            if (NetworkServer.active)
            {
                switch (action)
                {
                    case PsychicThrowMessage.Action.Throw:
                        PsychicHold.ServerThrow(characterBody, aim.origin, aim.direction);
                        break;
                    case PsychicThrowMessage.Action.Gather:
                        PsychicHold.ServerGather(characterBody);
                        break;
                    // Ready, and any other action value, falls through to ServerReady.
                    default:
                        PsychicHold.ServerReady(characterBody);
                        break;
                }
            }
            else
            {
                new PsychicThrowMessage(characterBody.netId, action, aim.origin, aim.direction).Send(NetworkDestination.Server);
            }
        }

        void StopChargeSound()
        {
            if (chargeSoundId != 0)
            {
                AkSoundEngine.StopPlayingID(chargeSoundId);
                // Resetting to 0 lets both Release and OnExit call this without stopping a stale
                // id twice.
                chargeSoundId = 0;
            }
        }

        public override void OnExit()
        {
            StopChargeSound();
            // interrupted (death, etc.): don't strand the objects
            if (isAuthority && !released) Release();
            // Called again so every peer leaves the throw pose, including non-authority peers that
            // never ran Release.
            SilverAnimator.Find(GetModelTransform())?.ThrowRelease();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
