/*
 * Wraps the shared brake state so the model stays aligned to the floor while braking, plays the
 * brake sound on entry, and shows no brake animation.
 */
using EntityStates;
using HedgehogUtils.Boost;
using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.SkillStates
{
    public class SilverBrake : HedgehogUtils.Boost.EntityStates.Brake
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (modelLocator) modelLocator.normalizeToFloor = true;
            Util.PlaySound("Play_hedgehogutils_brake", gameObject);
        }

        // No brake animation.
        public override void PlayAnimation(float duration, bool reverse) {}

        public override void OnExit()
        {
            // Turns floor alignment back off, matching OnEnter.
            if (modelLocator) modelLocator.normalizeToFloor = false;
            base.OnExit();
        }
    }
}
