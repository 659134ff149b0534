/*
 * Registers Silver's entity state types with the content pack and defines SkillDefInfo, a plain
 * holder for the settings used to build a skill definition. SkillDefInfo can be made empty,
 * keeping its field defaults, or through the full constructor, which sets a free-to-use
 * configuration: no stock needed or consumed, no recharge interval, and interruptible by anything.
 */
using EntityStates;
using SilverTheHedgehog.SkillStates;
using UnityEngine;

namespace SilverTheHedgehog.Modules
{
    public static class States
    {
        /// <summary>
        /// Adds each state type by its Type so the game can create these states.
        /// </summary>
        internal static void RegisterStates()
        {
            Content.AddEntityState(typeof(SilverMainState));
            Content.AddEntityState(typeof(Death));
            
            Content.AddEntityState(typeof(SilverDeath));
            Content.AddEntityState(typeof(PsychicBlast));
            Content.AddEntityState(typeof(PsychicBlastCharge));
            Content.AddEntityState(typeof(PsychicBlastFire));
            Content.AddEntityState(typeof(PsychicKnife));
            Content.AddEntityState(typeof(PsychicKnifeCharge));
            Content.AddEntityState(typeof(PsychicKnifeFire));
            Content.AddEntityState(typeof(PsychicSlap));
            Content.AddEntityState(typeof(PsychicSlapFire));
            Content.AddEntityState(typeof(PsychicThrow));
            Content.AddEntityState(typeof(PsychicGrabToggle));
            Content.AddEntityState(typeof(SilverBoost));


            Content.AddEntityState(typeof(BoostIdle));
            Content.AddEntityState(typeof(SilverBrake));
        }
    }
    internal class SkillDefInfo
    {
        /// <summary>
        /// Leaves every field at its initializer value, for example one stock and sprint cancelling
        /// on.
        /// </summary>
        public SkillDefInfo()
        {
        }

        public SkillDefInfo(string skillNameToken, string skillDescriptionToken, Sprite skillIcon, SerializableEntityStateType activationState, string activationStateMachineName = "Weapon", bool agile = false)
        {
            // The name token doubles as the internal skill name.
            skillName = skillNameToken;
            this.skillNameToken = skillNameToken;
            this.skillDescriptionToken = skillDescriptionToken;
            this.skillIcon = skillIcon;
            this.activationState = activationState;
            this.activationStateMachineName = activationStateMachineName;
            interruptPriority = InterruptPriority.Any;
            isCombatSkill = true;
            // With zero required stock, zero stock consumed and no recharge interval, the skill
            // can be activated without waiting.
            baseRechargeInterval = 0f;
            requiredStock = 0;
            stockToConsume = 0;
            // Agile skills keep the body sprinting and gain the KEYWORD_AGILE keyword token. Other
            // skills cancel sprint on activation.
            cancelSprintingOnActivation = !agile;
            if (agile) keywordTokens = new string[] { "KEYWORD_AGILE" };
        }

        public string skillName;

        public string skillNameToken;

        public string skillDescriptionToken;

        /// <summary>
        /// Starts as an empty array, so it is never null unless it is set to null.
        /// </summary>
        public string[] keywordTokens = new string[] { };

        public Sprite skillIcon;

        public SerializableEntityStateType activationState;

        public string activationStateMachineName;

        public int baseMaxStock = 1;

        public int rechargeStock = 1;

        public int requiredStock = 1;

        public int stockToConsume = 1;

        public bool isCombatSkill = true;

        public bool cancelSprintingOnActivation = true;

        public bool canceledFromSprinting;

        public bool forceSprintDuringState;

        public bool fullRestockOnAssign = true;

        public InterruptPriority interruptPriority;

        public float baseRechargeInterval;

        public bool beginSkillCooldownOnSkillEnd;

        public bool resetCooldownTimerOnUse;

        public bool mustKeyPress;
    }
}
