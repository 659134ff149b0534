/*
 * The main movement state, which keeps the model aligned to the floor while active and turns that
 * off on exit.
 */
using EntityStates;
using UnityEngine;

namespace SilverTheHedgehog.SkillStates
{
    public class SilverMainState : GenericCharacterMain
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (modelLocator) modelLocator.normalizeToFloor = true;
        }

        public override void OnExit()
        {
            if (modelLocator) modelLocator.normalizeToFloor = false;
            base.OnExit();
        }
    }
}
