/*
 * Extends the shared death state with a death sound, no death animation, a delayed timeline and
 * its own vertical fall. Each tick it subtracts that tick's time from fixedAge before
 * base.FixedUpdate runs. This holds the base timeline in place for up to 4 s while airborne, then
 * 1.5 s, then 0.79 s more. On the authority the body falls straight down with no horizontal
 * motion.
 */
using EntityStates;
using RoR2;
using SilverTheHedgehog.Rig;
using UnityEngine;

namespace SilverTheHedgehog.SkillStates
{
    public class SilverDeath : HedgehogUtils.Miscellaneous.Death
    {
        float fallSpeed;
        float airHold;
        const float groundExtra = 1.5f;
        float groundHold;
        const float legacyExtra = 0.79f;
        float legacyHold;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_silver_dead", gameObject);
            // Only downward speed carries over; an upward velocity at death starts the fall at 0.
            if (characterMotor) fallSpeed = Mathf.Min(0f, characterMotor.velocity.y);
        }

        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f) {}

        public override void FixedUpdate()
        {
            // Hold this frame while fallen in midair, up to 4 extra seconds.
            if (airHold < 4f && !SilverAnimator.IsGroundedForDeath(characterBody))
            {
                airHold += Time.fixedDeltaTime;
                fixedAge -= Time.fixedDeltaTime;
            }
            else if (groundHold < groundExtra)
            {
                groundHold += Time.fixedDeltaTime;
                fixedAge -= Time.fixedDeltaTime;
            }
            else if (legacyHold < legacyExtra)
            {
                legacyHold += Time.fixedDeltaTime;
                fixedAge -= Time.fixedDeltaTime;
            }
            base.FixedUpdate();
            if (characterMotor && isAuthority)
            {
                if (characterMotor.isGrounded)
                {
                    fallSpeed = 0f;
                    return;
                }
                // Speed grows by gravity each tick and is capped at -40; for example, -0.4 per
                // tick reaches the cap after 100 ticks.
                fallSpeed = Mathf.Max(fallSpeed + Physics.gravity.y * Time.fixedDeltaTime, -40f);
                characterMotor.velocity = new Vector3(0f, fallSpeed, 0f);
            }
        }
    }
}
