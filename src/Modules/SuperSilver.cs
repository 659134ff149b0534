/*
 * Turns super form into range and radius multipliers. SlapRange and BlastRadius return 1 normally,
 * or a StaticValues multiplier while the body has the super-form buff. GrabRange does the same and
 * then multiplies in the scepter bonus, so a super body without a scepter gets 2.
 */
using RoR2;

namespace SilverTheHedgehog.Modules
{
    internal static class SuperSilver
    {
        internal static bool IsSuper(CharacterBody body)
        {
            // A missing body or buff definition yields false before HasBuff is called.
            return body && HedgehogUtils.Buffs.superFormBuff && body.HasBuff(HedgehogUtils.Buffs.superFormBuff);
        }

        internal static float GrabRange(CharacterBody body)
        {
            float multiplier = IsSuper(body) ? StaticValues.superGrabRangeMultiplier : 1f;
            if (PsychicScaling.HasScepter(body))
            {
                multiplier *= PsychicScaling.scepterRangeMultiplier;
            }
            return multiplier;
        }

        internal static float SlapRange(CharacterBody body)
        {
            return IsSuper(body) ? StaticValues.superSlapRangeMultiplier : 1f;
        }

        internal static float BlastRadius(CharacterBody body)
        {
            return IsSuper(body) ? StaticValues.superBlastRadiusMultiplier : 1f;
        }
    }
}
