/*
 * Keeps the tuning numbers for Silver's kit in one place, as plain constants for single values and
 * parallel arrays for abilities that charge through levels. Nothing here computes anything.
 * SuperSilver reads the super-form multipliers to scale ranges, and Tokens pulls damage figures,
 * counts and level totals into the skill text, so a change here moves both gameplay and the shown
 * descriptions. Coefficients are written as fractions, and Tokens multiplies them by 100 to print
 * percentages.
 */
namespace SilverTheHedgehog.Modules
{
    /// <summary>
    /// The const fields are copied into each place that uses them at compile time, while the static
    /// readonly arrays are created once when the class is first used and are read at run time.
    /// </summary>
    internal static class StaticValues
    {
        /// <summary>
        /// Printed as the hold limit in both the Special and the scepter Special description; the
        /// scepter text adds its own literal 2 on top of it.
        /// </summary>
        internal const int psychicHoldMax = 8;
        internal const int psychicHoldPerMagazine = 1;
        internal const float psychicSpecialCostReductionPerStack = 0.25f;
        internal const float psychicSpecialPrimaryRefillPerStack = 0.5f;
        internal const float psychicSpecialSecondaryRefillPerStack = 1f;
        internal const float psychicRecentHitWindow = 3f;
        internal const float psychicBlastProcCoefficient = 0.7f;
        internal const float psychicBlastFrontDistance = 1f;
        internal const float psychicBlastFrontHeight = 0.1f;
        internal const float psychicHoldOrbitSpeed = 90f;
        /// <summary>
        /// Per-body throw coefficient; the Secondary description prints it times 100, so 6 shows as
        /// 600%. Projectile and object throws use psychicProjectileThrowDamageCoefficient, shown as
        /// 350%.
        /// </summary>
        internal const float psychicThrowDamageCoefficient = 6f;
        internal const float psychicThrowDuration = 0.3f;
        internal const float psychicThrowReadyDistance = 1.5f;
        internal const float psychicGrabBoostCost = 6f;
        internal const float psychicThrowBoostReserve = 4f;
        internal const float silverBoostRegenMultiplier = 0.5f;
        internal const float silverBoostMeterDrain = 36f;
        internal const float silverBoostNetDrain = 15f;
        internal const float silverBoostSpeed = 0.25f;
        internal const float silverPowerBoostSpeed = 0.5f;
        internal const float silverAirBoostGravityScale = 0.4f;
        internal const float psychicHoverBoostPerSecond = 7f;
        /// <summary>
        /// Uncharged slap coefficient, shown as 100% in the Secondary text;
        /// psychicSlapChargedDamage supplies the 300% figure for the held slap.
        /// </summary>
        internal const float psychicSlapDamage = 1f;
        internal const float psychicSlapProcCoefficient = 0.5f;
        internal const float psychicSlapRange = 12f;
        internal const float psychicSlapAngle = 90f;
        internal const float psychicSlapCloseRadius = 3f;
        internal const float psychicSlapCloseForward = 1.5f;
        internal const float psychicSlapKnockSpeed = 30f;
        internal const float psychicSlapLift = 10f;
        internal const float psychicSlapMaxMass = 400f;
        internal const float psychicSlapEndLag = 0.3f;
        internal const float psychicSlapTapThreshold = 0.15f;
        internal const float psychicSlapMinCharge = 0.25f;
        internal const float psychicSlapChargeTime = 0.7f;
        internal const float psychicSlapChargedRange = 28f;
        internal const float psychicSlapChargedDamage = 3f;
        internal const float psychicSlapLaunchDamage = 3f;
        internal const float psychicHoverStartCost = 6f;
        internal const float psychicBallGatherDelay = 0.3f;
        internal const float psychicBallGatherInterval = 0.15f;
        internal const float psychicBallClusterSpacing = 0.55f;
        /// <summary>
        /// Scales both ball coefficients below it in the Secondary description: 4 × 0.75 × 100
        /// gives 300% per body and 2.5 × 0.75 × 100 gives 187.5% per projectile or object, matching
        /// the 75% in the character description.
        /// </summary>
        internal const float psychicBallDamageMultiplier = 0.75f;
        internal const float psychicBallBodyCoefficient = 4f;
        internal const float psychicBallProjectileCoefficient = 2.5f;
        internal const float psychicBallRadiusBase = 6f;
        internal const float psychicBallRadiusPerItem = 1.5f;
        internal const float psychicBallSpeed = 45f;
        internal const float psychicBallLifetime = 4f;
        internal const float psychicBallWorldGrace = 0.4f;
        internal const float psychicBallMaxColliderRadius = 2f;
        internal const float psychicProjectileGrabBoostCost = 3f;
        internal const float psychicProjectileThrowBoostReserve = 2f;
        internal const float psychicProjectileThrowDamageCoefficient = 3.5f;
        internal const float psychicProjectileGrabRadius = 8f;
        internal const float psychicProjectileGrabInterval = 0.05f;
        internal const float psychicProjectileMinThrowSpeed = 40f;
        internal const float psychicInteractableGrabRadius = 8f;
        internal const float psychicInteractableThrowSpeed = 55f;
        internal const float psychicInteractableDropSpeed = 4f;
        internal const float psychicInteractableScatterSpeed = 22f;
        internal const float psychicInteractableRegrabDelay = 2f;
        internal const float psychicInteractableImpactRadius = 4f;
        internal const float psychicInteractableBounceSpeed = 12f;
        internal const float psychicInteractableMaxFlight = 1.25f;
        internal const float psychicBallScatterDamage = 1f;
        internal const float psychicVulnerableDuration = 2f;
        internal const float psychicVulnerableBlinkTime = 0.6f;
        internal const float psychicGrabRadius = 5f;
        internal const float psychicGrabInterval = 0.25f;
        /// <summary>
        /// A fraction of the meter, not a percentage: Tokens multiplies it by 100, so 0.3 reads as
        /// 30% in both grab descriptions.
        /// </summary>
        internal const float psychicGrabBoostFloor = 0.3f;
        internal const float psychicHoldingRefillMultiplier = 1f;
        internal const float psychicBlastFireInterval = 0.3f;
        internal const float psychicBlastEndLag = 0.4f;
        internal const float psychicBlastSpawnForward = 1f;
        internal const float psychicTapColliderRadius = 0.2f;
        internal const float psychicTapFuseRadius = 1f;
        internal const float psychicOrbFuseRadiusBase = 0.5f;
        internal const float psychicOrbFuseRadiusPerScale = 0.6f;
        internal const float psychicSecondaryComboWindow = 0.1f;
        internal const float psychicChargedSecondaryLockout = 0.35f;
        /// <summary>
        /// Tap-fire blast coefficient; the Primary text prints 1.4 × 100 = 140% damage.
        /// </summary>
        internal const float psychicBlastDamage = 1.4f;
        internal const float psychicBlastScale = 0.3f;
        internal const float psychicBlastRadius = 3f;
        internal const float psychicBlastSpeed = 100f;
        internal const float psychicBlastLifetime = 1.2f;
        /// <summary>
        /// Printed as the level number from which the charged orb homes, out of the five levels the
        /// orb tables define.
        /// </summary>
        internal const int psychicOrbHomingFromLevel = 4;
        internal const float psychicOrbLifetime = 5f;
        internal const float psychicProjectileColliderRadius = 0.2f;
        internal const float psychicOrbWorldGrace = 0.5f;
        internal const float psychicOrbBoostPerSecond = 20f;
        internal const float psychicOrbTurnSpeed = 360f;
        internal const float homingBaseRange = 8f;
        internal const float homingRangePerSpeed = 2f;
        internal const int superHoldMax = 999;
        /// <summary>
        /// Only read by SuperSilver.GrabRange, which uses this instead of 1 while the super-form
        /// buff is present; the next two constants play the same part for SlapRange and
        /// BlastRadius.
        /// </summary>
        internal const float superGrabRangeMultiplier = 2f;
        internal const float superSlapRangeMultiplier = 1.6f;
        internal const float superBlastRadiusMultiplier = 1.5f;
        internal const float superOrbLifetime = 8f;
        internal const float superEffectScale = 2f;
        internal const float superThrowHomingRange = 60f;
        internal const float superThrowHomingTurn = 540f;
        internal const float superReflectRadius = 14f;
        internal const float superReflectDamageCoefficient = 2.5f;
        internal const float superReflectMinSpeed = 60f;
        internal const float superQuillsHigh = 0.45f;
        internal const float superQuillsMiddle = 0.45f;
        internal const float superQuillsLow = 0.45f;
        internal const float superQuillsBack = 0.45f;
        internal const float superQuillsCurve = 0.35f;
        internal const float superQuillsCurveBack = 0.4f;
        internal const float superQuillsCurveLow = 0.3f;
        /// <summary>
        /// Used with knifeTapPierce in the knife Primary text, which prints 220% damage piercing up
        /// to 3 enemies.
        /// </summary>
        internal const float knifeTapDamage = 2.2f;
        internal const float knifeTapInterval = 0.45f;
        internal const float knifeTapSpeed = 140f;
        internal const float knifeTapRange = 60f;
        internal const float knifeTapWidth = 1.6f;
        internal const float knifeTapHeight = 1.2f;
        internal const int knifeTapPierce = 3;
        internal const float knifeTapProcCoefficient = 0.5f;
        internal const float superKnifeTapDamage = 4.5f;
        internal const float superKnifeTapSpeed = 200f;
        internal const float superKnifeTapRange = 90f;
        internal const float superKnifeTapWidth = 3.5f;
        internal const float superKnifeTapHeight = 1.8f;
        internal const int superKnifeTapPierce = 10;
        /// <summary>
        /// Inserted into the knife achievement description, so it reads as throwing 10 enemy
        /// projectiles back at once.
        /// </summary>
        internal const int knifeUnlockProjectiles = 10;

        /// <summary>
        /// One group of parallel tables, one entry per orb charge level, five entries each. Tokens
        /// takes the level count from psychicOrbDamage.Length and the top damage from its last
        /// entry (12 → 1200%), so every table here needs the same number of entries and a new level
        /// means a new entry in each. Readonly only fixes the array references; their entries can
        /// still be written.
        /// </summary>
        internal static readonly float[] psychicOrbProcCoefficient = new float[] { 0.8f, 1f, 1.2f, 1.4f, 1.6f };
        internal static readonly float[] psychicOrbDamage = new float[] { 2f, 3.5f, 5.5f, 8f, 12f };
        internal static readonly float[] psychicOrbScale = new float[] { 0.4f, 0.7f, 1f, 1.4f, 1.9f };
        internal static readonly float[] psychicOrbRadius = new float[] { 5f, 7f, 9f, 12f, 15f };
        /// <summary>
        /// Speed falls from 45 to 20 as the level rises while scale and radius grow, which is the
        /// bigger, slower orb the Primary text describes.
        /// </summary>
        internal static readonly float[] psychicOrbSpeed = new float[] { 45f, 38f, 32f, 26f, 20f };
        /// <summary>
        /// The first charge-time entry is 0 here and in the super orb, knife and super knife
        /// tables.
        /// </summary>
        internal static readonly float[] psychicOrbChargeTime = new float[] { 0f, 0.5f, 0.6f, 0.9f, 1.2f };

        /// <summary>
        /// Super-form counterpart of the orb group, with three entries per table instead of five;
        /// the six tables line up by index in the same way.
        /// </summary>
        internal static readonly float[] superOrbDamage = new float[] { 20f, 32f, 55f };
        internal static readonly float[] superOrbScale = new float[] { 2.8f, 4f, 6f };
        internal static readonly float[] superOrbRadius = new float[] { 26f, 36f, 50f };
        internal static readonly float[] superOrbSpeed = new float[] { 18f, 14f, 10f };
        internal static readonly float[] superOrbChargeTime = new float[] { 0f, 0.8f, 1.2f };
        internal static readonly float[] superOrbProcCoefficient = new float[] { 2f, 2.5f, 3f };

        /// <summary>
        /// Knife charge levels, three entries per table; Tokens uses knifeDamage.Length as the
        /// level count and its last entry for the top-level damage, 10 → 1000%.
        /// </summary>
        internal static readonly float[] knifeDamage = new float[] { 5f, 6f, 10f };
        internal static readonly float[] knifeWidth = new float[] { 4f, 7f, 12f };
        internal static readonly float[] knifeHeight = new float[] { 1.6f, 2.2f, 3f };
        internal static readonly float[] knifeRange = new float[] { 15f, 40f, 70f };
        internal static readonly float[] knifeSpeed = new float[] { 25f, 70f, 120f };
        /// <summary>
        /// Pierce counts are ints, unlike the other tables; the top entry is 999 against 6 and 12
        /// below it.
        /// </summary>
        internal static readonly int[] knifePierce = new int[] { 6, 12, 999 };
        internal static readonly float[] knifeProcCoefficient = new float[] { 1f, 1f, 1f };
        internal static readonly float[] knifeChargeTime = new float[] { 0f, 0.6f, 1f };

        /// <summary>
        /// Super-form knife tables, three entries each and aligned by index like the knife group,
        /// with every pierce entry set to 999.
        /// </summary>
        internal static readonly float[] superKnifeDamage = new float[] { 12f, 15f, 26f };
        internal static readonly float[] superKnifeWidth = new float[] { 8f, 14f, 22f };
        internal static readonly float[] superKnifeHeight = new float[] { 2.5f, 3.5f, 5f };
        internal static readonly float[] superKnifeRange = new float[] { 25f, 65f, 100f };
        internal static readonly float[] superKnifeSpeed = new float[] { 40f, 110f, 180f };
        internal static readonly int[] superKnifePierce = new int[] { 999, 999, 999 };
        internal static readonly float[] superKnifeChargeTime = new float[] { 0f, 0.5f, 0.8f };
    }
}
