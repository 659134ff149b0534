/*
 * Each frame, Update first posts chat notices and updates the sounds. It then works out a target
 * level of 0–2 and the super form, and touches the overlays only when one of those changed.
 * AddOverlay fades a material in on the character model and FadeOut turns an existing overlay into
 * a self-removing fade. On destroy, the aura loop is stopped and the overlays are removed at once
 * without fading.
 */
using RoR2;
using SilverTheHedgehog.Modules;
using UnityEngine;

namespace SilverTheHedgehog.Components
{
    // Psychic Grab state on the survivor body, shown on every client:
    //   level 1 — outline while Psychic Hover, Boost, Boost idle or sprinting
    //   level 2 — outline plus the psychic glow overlay while grab mode is on
    // The overlays ride temporary overlays on the character model, faded in over fadeInTime.
    public class PsychicGrabModeVisual : MonoBehaviour
    {
        private CharacterBody body;
        private CharacterModel characterModel;
        private TemporaryOverlayInstance outline;
        private TemporaryOverlayInstance psychicGlow;
        /// <summary>
        /// The last level applied; Update compares it with the newly computed target and skips
        /// overlay work when they match.
        /// </summary>
        private int level;
        /// <summary>
        /// The form, super or not, that the current overlays were built for.
        /// </summary>
        private bool overlaySuper;

        private EntityStateMachine bodyMachine; // cached Body machine, for the Boost idle

        // Chat notices for Backup Magazine and extra Special charges; local sounds for
        // toggling grab mode, entering hover, and the aura loop while moving
        // (sprint, Psychic Hover, or Boost idle).
        private int magazines = -1;
        /// <summary>
        /// A value of −1 means not yet sampled, so the first reading only records a baseline and
        /// prints nothing.
        /// </summary>
        private int specialStock = -1;
        private bool soundGrabMode;
        private bool soundHover;
        private bool soundMoving;
        /// <summary>
        /// The playing ID of the aura loop; 0 means no loop is tracked.
        /// </summary>
        private uint auraLoopId;

        private const float fadeInTime = 0.35f;
        private const float fadeOutTime = 0.3f;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        private void NotifyMagazine()
        {
            // Only the locally controlled player body posts notices.
            if (!body.hasEffectiveAuthority || !body.isPlayerControlled || !body.inventory) { return; }
            int count = body.inventory.GetItemCount(RoR2.RoR2Content.Items.SecondarySkillMagazine);
            // It prints only when the count rises: going from 0 to 1 prints once, while 1 to 0
            // prints nothing and just lowers the baseline.
            if (magazines >= 0 && count > magazines)
            {
                Chat.AddMessage("<color=#7FFFF0>[Silver]</color> <style=cIsUtility>Backup Magazine</style>: Psychic Grab can hold <style=cIsUtility>+"
                    + 1 + "</style> more thing (now " + PsychicHold.MaxHeld(body) + ").");
            }
            magazines = count;

            // With no special skill slot, the max stock counts as 1.
            int maxStock = body.skillLocator && body.skillLocator.special ? body.skillLocator.special.maxStock : 1;
            if (specialStock >= 0 && maxStock > specialStock)
            {
                int stacks = PsychicHold.ExtraSpecialStacks(body);
                // The percentage is the complement of the cost multiplier: a multiplier of 0.8
                // gives (1 − 0.8) × 100 = 20% less.
                Chat.AddMessage("<color=#7FFFF0>[Silver]</color> Extra <style=cIsUtility>Special</style> charge: grabbing costs <style=cIsUtility>"
                    + Mathf.RoundToInt((1f - PsychicHold.CostMultiplier(body)) * 100f) + "% less Boost</style> and hits restore more Boost ("
                    + stacks + " stack" + (stacks == 1 ? "" : "s") + ").");
            }
            specialStock = maxStock;
        }

        // The Boost idle state counts as gliding as well.
        private bool InBoostIdle()
        {
            // Looked up lazily; the lookup is retried on each call while no machine is found.
            if (!bodyMachine) { bodyMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Body"); }
            return bodyMachine && bodyMachine.state is HedgehogUtils.Boost.EntityStates.BoostIdle;
        }

        private void Update()
        {
            if (!body) { return; }

            NotifyMagazine();
            UpdateSounds();

            // Grab mode wins with 2. Hover, boost, sprinting or Boost idle give 1. A dead body, or
            // one without a health component, stays at 0.
            int target = 0;
            if (body.healthComponent && body.healthComponent.alive)
            {
                if (body.HasBuff(Buffs.psychicGrabModeBuff)) { target = 2; }
                else if (body.HasBuff(Buffs.psychicHoverBuff) || body.HasBuff(Buffs.boostBuff) || body.isSprinting || InBoostIdle())
                { target = 1; }
            }

            bool superOn = SuperSilver.IsSuper(body);

            if (target == level && superOn == overlaySuper) { return; }

            if (!characterModel && body.modelLocator && body.modelLocator.modelTransform)
            {
                characterModel = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
            }
            // Returning before level is set means that, without a model yet, the change is retried
            // next frame.
            if (!characterModel) { return; }

            level = target;

            // the look is per-form: when super toggles, swap both overlays out
            if (superOn != overlaySuper)
            {
                // Both overlays are dropped so the code below recreates them from the new form's
                // materials.
                overlaySuper = superOn;
                if (outline != null) { FadeOut(outline); outline = null; }
                if (psychicGlow != null) { FadeOut(psychicGlow); psychicGlow = null; }
            }

            // If AddOverlay returns null because the material is missing, the slot stays empty
            // until the next level or form change.
            if (target >= 1 && outline == null) { outline = AddOverlay(Assets.PsychicStrongOutlineFor(body)); }
            else if (target == 0 && outline != null) { FadeOut(outline); outline = null; }

            if (target == 2 && psychicGlow == null) { psychicGlow = AddOverlay(Assets.PsychicGlowOverlayFor(body)); }
            else if (target < 2 && psychicGlow != null) { FadeOut(psychicGlow); psychicGlow = null; }
        }

        private void UpdateSounds()
        {
            bool alive = body.healthComponent && body.healthComponent.alive;

            bool grabMode = alive && body.HasBuff(Buffs.psychicGrabModeBuff);
            if (grabMode != soundGrabMode)
            {
                soundGrabMode = grabMode;
                // The off sound is skipped when the buff ends through death.
                if (grabMode) { Util.PlaySound("Play_silver_psych_on", base.gameObject); Util.PlaySound("Play_silver_psych_grab", base.gameObject); }
                else if (alive) { Util.PlaySound("Play_silver_psych_off", base.gameObject); }
            }

            bool hover = alive && body.HasBuff(Buffs.psychicHoverBuff);
            bool moving = alive && (body.isSprinting || hover || InBoostIdle());
            if (moving != soundMoving)
            {
                soundMoving = moving;
                // Any previous loop is stopped first, so at most one aura ID is held.
                StopAura();
                if (moving) { auraLoopId = Util.PlaySound("Play_silver_psych_aura", base.gameObject); }
            }

            if (hover != soundHover)
            {
                soundHover = hover;
                if (hover) { Util.PlaySound("Play_silver_psych_grab", base.gameObject); }
            }
        }

        private void StopAura()
        {
            if (auraLoopId != 0u) { AkSoundEngine.StopPlayingID(auraLoopId); auraLoopId = 0u; }
        }

        private TemporaryOverlayInstance AddOverlay(Material material)
        {
            if (!material) { return null; } // no material -> no overlay
            TemporaryOverlayInstance overlay = TemporaryOverlayManager.AddOverlay(characterModel.gameObject);
            overlay.originalMaterial = material;
            // The overlay is kept once the fade-in ends, so it stays visible until FadeOut or
            // TurnOff.
            overlay.destroyComponentOnEnd = false;
            overlay.inspectorCharacterModel = characterModel;
            // Transmit is off; each client builds its own overlays from the replicated buffs.
            overlay.transmit = false;
            overlay.animateShaderAlpha = true;
            overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            overlay.duration = fadeInTime;
            overlay.Start();
            return overlay;
        }

        private static void FadeOut(TemporaryOverlayInstance overlay)
        {
            if (overlay == null) { return; }
            overlay.animateShaderAlpha = true;
            overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
            // Resetting the stopwatch replays the new curve from full to zero over 0.3 s, after
            // which the overlay removes itself.
            overlay.stopwatch = 0f;
            overlay.duration = fadeOutTime;
            overlay.destroyComponentOnEnd = true;
        }

        /// <summary>
        /// It destroys the overlays immediately instead of fading them, since the component is
        /// going away.
        /// </summary>
        private void TurnOff() // instant, for component removal
        {
            level = 0;
            if (outline != null) { outline.Destroy(); outline = null; }
            if (psychicGlow != null) { psychicGlow.Destroy(); psychicGlow = null; }
        }

        private void OnDestroy()
        {
            StopAura();
            TurnOff();
        }
    }
}
