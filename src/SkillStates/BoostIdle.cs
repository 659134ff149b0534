/*
 * Boost idle state that keeps the model normalized to the floor while active, clears the flag on
 * exit, and plays no enter animation.
 */
using EntityStates;
using HedgehogUtils.Boost;
using UnityEngine;
using SilverTheHedgehog.Rig;

namespace SilverTheHedgehog.SkillStates
{
    public class BoostIdle : HedgehogUtils.Boost.EntityStates.BoostIdle
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (modelLocator) modelLocator.normalizeToFloor = true;
        }

        public override void PlayBoostIdleEnterAnimation()
        {
        }

        public override void OnExit()
        {
            if (modelLocator) modelLocator.normalizeToFloor = false;
            base.OnExit();
        }
    }
}
