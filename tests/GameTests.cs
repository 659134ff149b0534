/*
 * Runs xUnit checks on unlocks, the settings page, logging, English buff names and world
 * behaviour. Every class derives from Game, whose Host drives the run frame by frame with button
 * inputs and spawns chests, projectiles and items. Tests that switch a shared config option put it
 * back in a finally block, so a failed assert leaves the next test with the option off.
 */
using System;
using System.IO;
using System.Linq;
using R2API.Networking.Interfaces;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using SilverTheHedgehog.Components;
using SilverTheHedgehog.Example;
using SilverTheHedgehog.Modules;
using SilverTheHedgehog.Modules.Survivors;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SilverTheHedgehog.Tests
{
    public class UnlockTests : Game
    {
        /// <summary>
        /// Counts as unlocked only when both the achievement and its reward unlockable, named by
        /// appending rewardSuffix, are on the profile, so granting just one of them fails the
        /// check.
        /// </summary>
        static bool Unlocked(UserProfile profile, string achievement) => profile.HasAchievement(achievement) && profile.HasUnlockable(achievement + SilverTheHedgehogCharacter.rewardSuffix);

        [Fact]
        public void SwitchingAnUnlockOptionOnGrantsItsUnlockable()
        {
            // Single throws unless exactly one checkbox has this name, so a renamed or duplicated
            // option fails at the lookup, not at the assert.
            var option = ModSettingsManager.pages["SilverTheHedgehog"].options.OfType<CheckBoxOption>().Single(o => o.Name == "Unlock Venice Skin");
            option.Value = true;
            // The assert comes straight after the value change with no frame stepped, so the grant
            // must happen as the option is switched on.
            try { Assert.True(Unlocked(Host.user.userProfile, SilverTheHedgehogCharacter.veniceAchievement)); }
            finally { option.Value = false; }
        }

        [Fact]
        public void AnOptionOnAtLoginGrantsItsUnlockable()
        {
            var profile = new UserProfile();
            // The option is set before AddUser so the login path sees it, and the asserts run
            // after it is switched back off, which shows the grant stays on the profile.
            Modules.Config.ForceUnlockMetalSkin().Value = true;
            try { LocalUserManager.AddUser(profile); }
            finally { Modules.Config.ForceUnlockMetalSkin().Value = false; }
            Assert.True(Unlocked(profile, SilverTheHedgehogCharacter.metalAchievement));
            // The knife achievement stays locked, so a login grant covers only the option that is
            // on, not every unlock.
            Assert.False(profile.HasAchievement(SilverTheHedgehogCharacter.knifeAchievement));
        }

        [Fact]
        public void AchievementsGrantWhilePlayingSilver()
        {
            var silver = Silver();
            var user = LocalUserManager.AddUser(new UserProfile());
            // Setting cachedBody ties the user to this body, so achievements earned by it are
            // credited to this profile.
            user.cachedBody = silver;
            var boss = Enemy(new Vector3(0f, 0f, 30f));
            boss.name = "FalseSonBossBody";
            // The kill has a null attacker, so Venice is granted by the death of a body with this
            // name while the user plays Silver, not by who lands the hit.
            Hit(boss, null, 10000f);
            Assert.True(Unlocked(user.userProfile, SilverTheHedgehogCharacter.veniceAchievement));
            Host.run.selectedDifficulty = DifficultyIndex.Normal;
            var ending = ScriptableObject.CreateInstance<GameEndingDef>();
            ending.isWin = true;
            // The same winning ending is used twice: on Normal mastery stays locked, and only the
            // Hard run grants it.
            Host.run.BeginGameOver(ending);
            Assert.False(user.userProfile.HasAchievement(SilverTheHedgehogCharacter.masteryAchievement));
            Host.run.selectedDifficulty = DifficultyIndex.Hard;
            Host.run.BeginGameOver(ending);
            Assert.True(Unlocked(user.userProfile, SilverTheHedgehogCharacter.masteryAchievement));
        }

        [Fact]
        public void ThrowingTenEnemyProjectilesInOneBallUnlocksTheKnife()
        {
            var silver = Silver();
            var user = LocalUserManager.AddUser(new UserProfile());
            user.cachedBody = silver;
            // Each magazine raises the hold limit by one, so this many magazines lifts the limit
            // from psychicHoldMax to exactly knifeUnlockProjectiles.
            silver.inventory.GiveItem(RoR2Content.Items.SecondarySkillMagazine, StaticValues.knifeUnlockProjectiles - StaticValues.psychicHoldMax);
            Host.Step(1, Buttons.Special);
            // Grab mode is already on from the previous step; the projectiles spread one unit
            // apart along x, from -5 upward, seven units ahead.
            for (int i = 0; i < StaticValues.knifeUnlockProjectiles; i++) Host.SpawnProjectile(new Vector3(i - 5f, 1f, 7f));
            Host.Step(30);
            Assert.Equal(StaticValues.knifeUnlockProjectiles, PsychicHoldController.CountHeld(silver));
            // Holding Secondary packs the held projectiles into a ball; the two further frames let
            // the throw resolve before the unlock is checked.
            Host.Step(100, Buttons.Secondary);
            Host.Step(2);
            Assert.True(Unlocked(user.userProfile, SilverTheHedgehogCharacter.knifeAchievement));
        }
    }

    public class SettingsTests : Game
    {
        [Fact]
        public void TheSettingsPageHasTheIconAndFiveCheckboxes()
        {
            var page = ModSettingsManager.pages["SilverTheHedgehog"];
            Assert.Equal("texSilverPortrait", page.icon.name);
            // Exactly five checkboxes, so adding or removing a toggle breaks this test.
            Assert.Equal(5, page.options.OfType<CheckBoxOption>().Count());
        }

        [Fact]
        public void EnableLogsGatesMessagesAndWarnings()
        {
            // Console output is captured for the test and restored in finally, and EnableLogs is
            // reset to off even if logging throws.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Modules.Config.EnableLogs().Value = false;
                Log.Message("hidden message");
                Log.Warning("hidden warning");
                Log.Info("info line");
                Modules.Config.EnableLogs().Value = true;
                Log.Message("shown message");
            }
            finally { Modules.Config.EnableLogs().Value = false; Console.SetOut(console); }
            string text = output.ToString();
            // One check covers both the message and the warning written while logs were off; Info
            // is written either way.
            Assert.DoesNotContain("hidden", text);
            Assert.Contains("info line", text);
            Assert.Contains("shown message", text);
        }

        [Fact]
        public void LookingGlassShowsTheBuffsInEnglish()
        {
            Assert.Equal("Silver Boost", Language.english.GetLocalizedStringByToken("NAME_bdSilverBoost"));
            Assert.Contains("50 armor", Language.english.GetLocalizedStringByToken("DESCRIPTION_bdSilverBoost"));
            Assert.Equal("Psychic Grab", Language.english.GetLocalizedStringByToken("NAME_bdSilverPsychicGrabMode"));
        }
    }

    public class WorldTests : Game
    {
        /// <summary>
        /// The chest is offered first, and once held it is not offered even when moved right in
        /// front of Silver, so the hold itself removes it from interaction.
        /// </summary>
        [Fact]
        public void AHeldChestOffersNoInteraction()
        {
            var silver = Silver();
            var chest = Host.SpawnChest(new Vector3(0f, 0f, 2f));
            var driver = silver.GetComponent<InteractionDriver>();
            Host.Step(1);
            Assert.Equal(chest, driver.FindBestInteractableObject());
            Host.Step(1, Buttons.Special);
            Host.Step(15);
            Assert.Contains(chest, PsychicHoldController.heldInteractables);
            chest.transform.position = silver.corePosition + Vector3.forward;
            Assert.Null(driver.FindBestInteractableObject());
        }

        [Fact]
        public void AChestHidingModIsNamedInChatOncePerRun()
        {
            // A fresh Run plus one frame starts a new run; two Silver spawns then add a single
            // chat line, showing the notice is given once per run. The run object is destroyed
            // afterwards so it does not carry into other tests.
            var run = new GameObject("NewRun").AddComponent<Run>();
            Host.Step(1);
            int before = Chat.log.Count;
            Silver();
            Silver();
            Assert.Equal(before + 1, Chat.log.Count);
            Assert.Contains("HideOpenedChests", Chat.log.Last());
            UnityEngine.Object.Destroy(run.gameObject);
        }

        [Fact]
        public void DeathPlaysOutAndRemovesTheBody()
        {
            var silver = Silver();
            Hit(silver, null, 10000f);
            Host.Step(3);
            Assert.Equal("SilverDeath", State(silver, "Body"));
            Host.Step(150);
            // Still present 153 frames after the lethal hit; by 303 frames the destroyed body
            // tests as false through Unity's object truth check.
            Assert.True(silver);
            Host.Step(150);
            Assert.False(silver);
        }

        [Fact]
        public void AClientMessageActsOnTheServer()
        {
            var silver = Silver();
            // No frame is stepped before the buff check, so a message sent to the server acts at
            // once here.
            new PsychicThrowMessage(silver.netId, PsychicThrowMessage.Action.ToggleGrabMode, silver.corePosition, Vector3.forward).Send(R2API.Networking.NetworkDestination.Server);
            Assert.True(silver.HasBuff(Buffs.psychicGrabModeBuff));
            // The body is lifted 20 units and given two frames before HoverStart is sent.
            silver.transform.position = new Vector3(0f, 20f, 0f);
            Host.Step(2);
            new PsychicThrowMessage(silver.netId, PsychicThrowMessage.Action.HoverStart, silver.corePosition, Vector3.forward).Send(R2API.Networking.NetworkDestination.Server);
            Assert.True(silver.HasBuff(Buffs.psychicHoverBuff));
        }

        [Fact]
        public void WithTheScepterSilverHoldsTwoMoreForHalfTheBoost()
        {
            var silver = Silver();
            Assert.True(Host.Give("ITEM_ANCIENT_SCEPTER", 1));
            Host.Step(1, Buttons.Special);
            // Four more projectiles than the base limit are spawned, so the held count shows the
            // raised cap, not the number on offer.
            for (int i = 0; i < StaticValues.psychicHoldMax + 4; i++) Host.SpawnProjectile(new Vector3(i - 6f, 1f, 7f));
            Host.Step(30);
            // The scepter raises the limit by two. For instance, seven held at half cost leave 100
            // - 7 * 2.5 = 82.5 of the meter.
            int held = StaticValues.psychicHoldMax + 2;
            Assert.Equal(held, PsychicHoldController.CountHeld(silver));
            // An enemy projectile costs 5 of Boost to grab; the scepter halves it.
            Assert.Equal(100f - held * 5f * 0.5f, Meter(silver).boostMeter, 1);
        }
    }
}
