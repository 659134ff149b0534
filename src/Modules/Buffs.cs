/*
 * Creates Silver's three buff definitions and registers each with the content pack, keeping them
 * in static fields for later use.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.Modules
{
    public static class Buffs
    {
        internal static BuffDef boostBuff;

        // Icon falls back to the CloakSpeed sprite when texPsychicGrabBuff is missing
        internal static BuffDef psychicGrabModeBuff;

        internal static BuffDef psychicHoverBuff;

        internal static void RegisterBuffs()
        {
            // The CloakSpeed icon is reused for the boost and hover buffs, and is the fallback for
            // grab mode.
            Sprite cloakSprite = LegacyResourcesAPI.Load<BuffDef>("BuffDefs/CloakSpeed").iconSprite;
            boostBuff = AddNewBuff("bdSilverBoost", cloakSprite, SilverColors.psychic, false, false);
            Sprite psychicGrabMode = SilverResources.Icon("texPsychicGrabBuff");
            psychicGrabModeBuff = AddNewBuff("bdSilverPsychicGrabMode", psychicGrabMode ? psychicGrabMode : cloakSprite, new Color(0.35f, 1f, 0.95f), false, false);
            // The hover buff is hidden, so it does not appear among the displayed buffs.
            psychicHoverBuff = AddNewBuff("bdSilverPsychicHover", cloakSprite, new Color(0.35f, 1f, 0.95f), false, false, true);
        }

        internal static BuffDef AddNewBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff)
        {
            // The five-argument form always creates a visible buff.
            return AddNewBuff(buffName, buffIcon, buffColor, canStack, isDebuff, false);
        }

        internal static BuffDef AddNewBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff, bool isHidden)
        {
            BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            // A null eliteDef keeps the buff from being tied to any elite.
            buffDef.eliteDef = null;
            buffDef.iconSprite = buffIcon;
            buffDef.isHidden = isHidden;

            Content.AddBuffDef(buffDef);
            return buffDef;
        }
    }
}
