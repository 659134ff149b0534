using EntityStates;
using UnityEngine;

namespace SilverTheHedgehog.SkillStates
{
    public static class SkillAirStop
    {
        /// <summary>
        /// With the defaults, at age 0.175 the velocity is halfway from startVelocity to wish. At a
        /// move speed of 7 with full input, wish is 1.05 horizontally.
        /// </summary>
        public static void Apply(BaseState state, Vector3 startVelocity, float age, float easeTime = 0.35f, float keepMoveFraction = 0.15f)
        {
            var motor = state.characterMotor;
            if (!motor) return;
            Vector3 wish = state.inputBank
                ? state.inputBank.moveVector.normalized * state.characterBody.moveSpeed * keepMoveFraction
                : Vector3.zero;
            // Faint downward pull so the character doesn't float off ramps during the action.
            wish.y = -0.5f;
            motor.velocity = Vector3.Lerp(startVelocity, wish, Mathf.Clamp01(age / easeTime));
        }

        // Yaw-only facing toward the aim direction; only the authority writes characterDirection.
        public static void FaceAim(BaseState state)
        {
            var direction = state.characterDirection;
            var inputBank = state.inputBank;
            if (!state.isAuthority || !direction || !inputBank) return;
            var face = inputBank.aimDirection;
            face.y = 0f;
            // Skips near-vertical aim, where the flattened length is under 0.1, to avoid unstable
            // normalizing.
            if (face.sqrMagnitude > 0.01f)
                direction.forward = face.normalized;
        }
    }
}
