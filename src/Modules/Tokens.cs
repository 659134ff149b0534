/*
 * Registers Silver's display text with R2API's LanguageAPI: name, description, lore, endings, skin
 * and achievement names, and every skill name and description. Most body tokens share one prefix,
 * while achievement tokens use their own full keys. Skill descriptions are built with
 * string.Format from StaticValues, scaling coefficients by 100 into percentages and reading level
 * counts from table lengths, so retuning StaticValues updates the text. Text for a key exists only
 * once AddTokens has run.
 */
using System;
using R2API;

namespace SilverTheHedgehog.Modules
{
    internal static class Tokens
    {
        internal static void AddTokens()
        {
            // Each key built from this prefix ends in a part such as NAME or PRIMARY_DESCRIPTION,
            // giving keys like GALDERIO_SILVER_THE_HEDGEHOG_BODY_NAME, so any lookup has to use
            // the same full string.
            string prefix = "GALDERIO_SILVER_THE_HEDGEHOG_BODY_";
            // Two line breaks put a blank line between the tips in the description;
            // Environment.NewLine follows the platform's line ending.
            string paragraph = Environment.NewLine + Environment.NewLine;

            // The color tag opened after the first sentence stays open over all the tips and
            // closes after the last one, so the tips show in one color and the first sentence does
            // not. Tip figures such as the 75% ball damage are typed in rather than read from
            // StaticValues.
            string description = "Silver is a psychic hedgehog from the future who fights from a distance, grabbing what his enemies leave behind and throwing it back at them.<color=#CCD3E0>" + paragraph
                + "< ! > Your Boost meter recharges slowly on its own. Tapping your Primary is the main way to refill it: every hit restores a little." + paragraph
                + "< ! > Enemies killed by your attacks float for a moment. Turn on Psychic Grab to pull them, enemy projectiles and map objects into your orbit." + paragraph
                + "< ! > Thrown chests and barrels land and still work: you can open them where they fall." + paragraph
                + "< ! > Grabbing costs Boost and reserves some for the throw. The pale part of the meter is reserved: it comes back if you let go." + paragraph
                + "< ! > Hold Secondary with several things grabbed to pack them into one big ball. It deals 75% of the combined damage of everything inside." + paragraph
                + "< ! > Hold Jump in the air to hover. It costs a little Boost and stops your regeneration.</color>" + paragraph;

            LanguageAPI.Add(prefix + "NAME", "Silver");
            LanguageAPI.Add(prefix + "DESCRIPTION", description);
            LanguageAPI.Add(prefix + "SUBTITLE", "Psychic Hedgehog from the Future");
            // The cMono style tags wrap the header and footer lines, and \n breaks lines here
            // instead of Environment.NewLine.
            LanguageAPI.Add(prefix + "LORE", "<style=cMono>Recovered from a spatial anomaly, Abyssal Depths.\nMaterial of origin: unknown. Text auto-translated.\nSender: unidentified. Recipient: unidentified.</style>\n\nYou did it again, didn't you? Gone without a word. I know that look you get right before you vanish, like our problems are just a puzzle you can still solve if you go back far enough. I told everyone you'd be home before the next ashfall.\n\nIt's been forty days. Last time you did something like this, it barely took a week.\n\nSomething is wrong. Every other time you changed something, we felt it here. The air would get lighter, or a street that was rubble would just... be a street again. This time, nothing. The sky is the same color it has always been. The broken buildings are where they always were. It's as if nobody went back at all.\n\nI keep telling everyone you're just taking longer. That it's a bigger fix this time. But I've started to wonder if you ever reached the past. What if you went somewhere else instead? Somewhere this world can't reach. I don't know how to explain it. You don't feel far away in time. You feel far away in every way.\n\nI keep a light on by the window every night. The others still ask about you. I tell them you're out there fixing things in the past for us again. I want that to be true... but...\n\nSo here's what I'm asking. Wherever or whenever you are, if you can't come back to us, don't stop. Don't spend the rest of your life looking over your shoulder at a future you can't reach. If you found a world that can still be saved, save that one instead.\n\nWe'll be fine. We always manage. You gave us enough hope to keep on going.\n\nJust promise me you won't gi-\n\n<style=cMono>[Remaining text lost through time and space.]</style>");
            LanguageAPI.Add(prefix + "OUTRO_FLAVOR", "..and so he left, looking towards a better future.");
            LanguageAPI.Add(prefix + "OUTRO_FAILURE", "..and so he vanished, wondering what could have changed.");

            LanguageAPI.Add(prefix + "DEFAULT_SKIN_NAME", "Default");
            LanguageAPI.Add(prefix + "FUTURE_SKIN_NAME", "Silver's Future");
            // Achievement tokens are full keys without the body prefix.
            LanguageAPI.Add("ACHIEVEMENT_GALDERIOSILVERMASTERYUNLOCKABLE_NAME", "Silver: Mastery");
            LanguageAPI.Add("ACHIEVEMENT_GALDERIOSILVERMASTERYUNLOCKABLE_DESCRIPTION", "As Silver, beat the game or obliterate on Monsoon.");
            LanguageAPI.Add(prefix + "VENICE_SKIN_NAME", "Venice the Mink");
            LanguageAPI.Add(prefix + "METAL_SKIN_NAME", "Metal Silver");
            LanguageAPI.Add("ACHIEVEMENT_GALDERIOSILVERSOLUSSKINUNLOCKABLE_NAME", "Silver: Steel Resolve");
            LanguageAPI.Add("ACHIEVEMENT_GALDERIOSILVERSOLUSSKINUNLOCKABLE_DESCRIPTION", "As Silver, defeat the Solus Heart.");
            LanguageAPI.Add("ACHIEVEMENT_GALDERIOSILVERKNIFEUNLOCKABLE_NAME", "Silver: Sharpened Thoughts");
            // knifeUnlockProjectiles fills the count, giving "throw 10 enemy projectiles back at
            // once".
            LanguageAPI.Add("ACHIEVEMENT_GALDERIOSILVERKNIFEUNLOCKABLE_DESCRIPTION", string.Format("As Silver, throw {0} enemy projectiles back at once.", StaticValues.knifeUnlockProjectiles));
            LanguageAPI.Add("ACHIEVEMENT_GALDERIOSILVERFALSESONSKINUNLOCKABLE_NAME", "Silver: Lost Prototype");
            LanguageAPI.Add("ACHIEVEMENT_GALDERIOSILVERFALSESONSKINUNLOCKABLE_DESCRIPTION", "As Silver, defeat the False Son.");

            // The orb level count comes from the damage table's length, so adding a level to
            // psychicOrbDamage changes both the shown count and which entry is read as the top
            // damage: with five entries the text says 5 levels and prints 12 × 100 = 1200%.
            int orbLevels = StaticValues.psychicOrbDamage.Length;
            LanguageAPI.Add(prefix + "PRIMARY_NAME", "Psychic Blast");
            // The blast figure is 1.4 × 100 = 140%, and the homing level 4 is printed as it
            // stands, with no offset.
            LanguageAPI.Add(prefix + "PRIMARY_DESCRIPTION",
                string.Format("<style=cIsUtility>Hold</style> to fire small blasts for <style=cIsDamage>{0}% damage</style> that <style=cIsUtility>restore Boost</style> on hit. ", StaticValues.psychicBlastDamage * 100f)
                + string.Format("Hold <style=cIsUtility>Primary + Secondary</style> to spend Boost charging up to {0} levels; release either to fire a bigger, slower orb for up to <style=cIsDamage>{1}% damage</style>. ", orbLevels, StaticValues.psychicOrbDamage[orbLevels - 1] * 100f)
                + string.Format("From level {0}, the orb <style=cIsUtility>homes in</style> on the targeted enemy.", StaticValues.psychicOrbHomingFromLevel));

            // Same pattern for the knife: three entries give 3 levels, and the last knifeDamage
            // entry, 10, prints as 1000% for the top-level slash.
            int knifeLevels = StaticValues.knifeDamage.Length;
            LanguageAPI.Add(prefix + "PRIMARY_KNIFE_NAME", "Psychic Knife");
            // The tap line uses knifeTapDamage and knifeTapPierce, printing 220% damage and up to
            // 3 enemies.
            LanguageAPI.Add(prefix + "PRIMARY_KNIFE_DESCRIPTION",
                string.Format("<style=cIsUtility>Hold</style> to fire fast X-shaped cuts for <style=cIsDamage>{0}% damage</style> that <style=cIsDamage>pierce</style> up to {1} enemies and <style=cIsUtility>restore a little Boost</style> on hit. ", StaticValues.knifeTapDamage * 100f, StaticValues.knifeTapPierce)
                + string.Format("Hold <style=cIsUtility>Primary + Secondary</style> to spend Boost charging up to {0} levels; each level makes the cut <style=cIsDamage>wider</style>, stronger, faster, longer-ranged and pierce more. ", knifeLevels)
                + string.Format("At level {0}, a close-range slash for <style=cIsDamage>{1}% damage</style> that hits <style=cIsDamage>everything</style> in front of you.", knifeLevels, StaticValues.knifeDamage[knifeLevels - 1] * 100f));

            LanguageAPI.Add(prefix + "SECONDARY_NAME", "Psychic Slap");
            // SECONDARY_THROW_NAME has no description token of its own; the single Secondary
            // description covers both slap and throw.
            LanguageAPI.Add(prefix + "SECONDARY_THROW_NAME", "Psychic Throw");
            // The slap and throw figures are single coefficients times 100 (100%, 300%, 600%,
            // 350%); the ball figures multiply the body or projectile coefficient by
            // psychicBallDamageMultiplier first, giving 4 × 0.75 × 100 = 300% and 2.5 × 0.75 × 100
            // = 187.5%.
            LanguageAPI.Add(prefix + "SECONDARY_DESCRIPTION",
                string.Format("A weak psychic slap for <style=cIsDamage>{0}% damage</style> that <style=cIsUtility>knocks enemies back</style>. Hold to reach farther and hit for <style=cIsDamage>{1}%</style>. Enemies it kills are <style=cIsUtility>launched</style>. Costs no Boost. ", StaticValues.psychicSlapDamage * 100f, StaticValues.psychicSlapChargedDamage * 100f)
                + string.Format("While holding things, <style=cIsUtility>throw</style> one instead (<style=cIsDamage>{0}%</style> per body, <style=cIsDamage>{1}%</style> per projectile or object), ", StaticValues.psychicThrowDamageCoefficient * 100f, StaticValues.psychicProjectileThrowDamageCoefficient * 100f)
                + string.Format("or hold to pack them into <style=cIsDamage>one ball</style> that explodes for <style=cIsDamage>{0}%</style> per body and <style=cIsDamage>{1}%</style> per projectile or object.", StaticValues.psychicBallBodyCoefficient * StaticValues.psychicBallDamageMultiplier * 100f, StaticValues.psychicBallProjectileCoefficient * StaticValues.psychicBallDamageMultiplier * 100f));

            LanguageAPI.Add(prefix + "UTILITY_BOOST_NAME", "Boost");
            // This description is plain text: the 50 armor figure is not read from StaticValues.
            LanguageAPI.Add(prefix + "UTILITY_BOOST_DESCRIPTION", "Spend your <style=cIsUtility>Boost meter</style> to run faster and gain <style=cIsUtility>50 armor</style>. In the air, boost forward with <style=cIsUtility>low gravity</style>.");

            LanguageAPI.Add(prefix + "SPECIAL_NAME", "Psychic Grab");
            // The hold limit 8 and the boost floor 0.3 × 100 = 30% come from StaticValues.
            LanguageAPI.Add(prefix + "SPECIAL_DESCRIPTION",
                string.Format("Toggle. While on, <style=cIsUtility>grab</style> nearby floating enemies, <style=cIsUtility>enemy projectiles</style> and <style=cIsUtility>map objects</style> (chests, barrels, drones...), holding up to {0}. ", StaticValues.psychicHoldMax)
                + string.Format("Each grab costs Boost and can't take the meter below {0}%. No passive Boost regeneration while on. Turning it off, or running out of Boost, drops everything.", StaticValues.psychicGrabBoostFloor * 100f));

            LanguageAPI.Add(prefix + "SCEPTER_SPECIAL_NAME", "Psychic Dominion");
            // The scepter version repeats the base text without the drop sentence and appends the
            // bonus line through HedgehogUtils.Helpers.ScepterDescription. Its 50%, 2 and 50% are
            // literals passed to string.Format, not values read from PsychicScaling or
            // StaticValues, so they need editing by hand to stay in step with the scepter tuning.
            LanguageAPI.Add(prefix + "SCEPTER_SPECIAL_DESCRIPTION",
                string.Format("Toggle. While on, <style=cIsUtility>grab</style> nearby floating enemies, <style=cIsUtility>enemy projectiles</style> and <style=cIsUtility>map objects</style>, holding up to {0}. ", StaticValues.psychicHoldMax)
                + string.Format("Each grab costs Boost and can't take the meter below {0}%. No passive Boost regeneration while on.", StaticValues.psychicGrabBoostFloor * 100f)
                + HedgehogUtils.Helpers.ScepterDescription(string.Format("Grab from {0}% farther, hold {1} more things and pay {2}% less Boost to grab.", 50f, 2, 50f)));
        }
    }
}
