/*
 * Initialize is the single entry point, and order matters in it. The four unlockables come first
 * because the knife variant and three skins point at them. The body prefab comes before the skills
 * and skins that attach to it and its model. The survivor entry comes last because it reads the
 * finished body and display prefabs. One skin array serves both the body model and the display.
 * The Unlock handlers stand apart from building and turn config options into achievements for
 * logged-in profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.Skills;
using SilverTheHedgehog.Components;
using SilverTheHedgehog.Rig;
using SilverTheHedgehog.SkillStates;
using UnityEngine;

namespace SilverTheHedgehog.Modules.Survivors
{
    /// <summary>
    /// Builds Silver for the game: the body and display prefabs, his skills, skins and unlockables,
    /// and the survivor entry, all registered through Content.
    /// </summary>
    internal class SilverTheHedgehogCharacter
    {
        /// <summary>
        /// The body prefab, and so the body catalog entry that Host looks up, carries this name.
        /// </summary>
        internal const string bodyName = SilverTheHedgehogPlugin.MODNAME;
        /// <summary>
        /// Every language token here starts with this, as in the prefix plus NAME for the body's
        /// name.
        /// </summary>
        private const string prefix = SilverTheHedgehogPlugin.DEVELOPER_PREFIX + "_SILVER_THE_HEDGEHOG_BODY_";

        internal const string masteryAchievement = "GALDERIOSILVERMASTERYUNLOCKABLE";
        internal const string veniceAchievement = "GALDERIOSILVERFALSESONSKINUNLOCKABLE";
        internal const string metalAchievement = "GALDERIOSILVERSOLUSSKINUNLOCKABLE";
        internal const string knifeAchievement = "GALDERIOSILVERKNIFEUNLOCKABLE";
        // An achievement grants the unlockable of the same name with this suffix.
        internal const string rewardSuffix = "_REWARD_ID";

        /// <summary>
        /// Filled by Initialize: CreateSurvivor reads bodyPrefab and displayPrefab, and the skills
        /// and skins read the unlockables.
        /// </summary>
        internal static GameObject bodyPrefab;
        internal static GameObject displayPrefab;
        internal static UnlockableDef masteryUnlockableDef;
        internal static UnlockableDef veniceUnlockableDef;
        internal static UnlockableDef metalUnlockableDef;
        internal static UnlockableDef knifeUnlockableDef;

        internal void Initialize()
        {
            masteryUnlockableDef = CreateUnlockable(masteryAchievement, "texFutureSkin");
            veniceUnlockableDef = CreateUnlockable(veniceAchievement, "texVeniceSkin");
            metalUnlockableDef = CreateUnlockable(metalAchievement, "texMetalSkin");
            knifeUnlockableDef = CreateUnlockable(knifeAchievement, "texPsychicKnifeIcon");

            bodyPrefab = CreateBodyPrefab();
            // The model comes from the ModelLocator that CreateBodyPrefab set up, so that locator
            // must already hold the loaded model.
            GameObject model = bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            CreateSkills(bodyPrefab);
            SkinDef[] skins = CreateSkins(model);
            // The same skin array is also handed to the display below, so one skin index picks the
            // same skin on both.
            model.GetComponent<ModelSkinController>().skins = skins;

            displayPrefab = Assets.LoadSurvivorModel(bodyName + "Display");
            var displayModel = displayPrefab.AddComponent<CharacterModel>();
            // The display gets its own CharacterModel, built over its own renderers.
            displayModel.baseRendererInfos = SilverModel.RendererInfos(displayPrefab);
            displayPrefab.AddComponent<ModelSkinController>().skins = skins;

            Content.AddCharacterBodyPrefab(bodyPrefab);
            CreateSurvivor();
        }

        private static UnlockableDef CreateUnlockable(string achievement, string icon)
        {
            var unlockableDef = ScriptableObject.CreateInstance<UnlockableDef>();
            // The names follow from the achievement. For the knife, the unlockable is
            // GALDERIOSILVERKNIFEUNLOCKABLE_REWARD_ID and its name token is
            // ACHIEVEMENT_GALDERIOSILVERKNIFEUNLOCKABLE_NAME.
            unlockableDef.cachedName = achievement + rewardSuffix;
            unlockableDef.nameToken = "ACHIEVEMENT_" + achievement + "_NAME";
            unlockableDef.achievementIcon = SilverResources.Icon(icon);
            Content.AddUnlockableDef(unlockableDef);
            return unlockableDef;
        }

        private static GameObject CreateBodyPrefab()
        {
            // The temporary scene object only seeds the clone.
            var seed = new GameObject(bodyName);
            GameObject body = PrefabAPI.InstantiateClone(seed, bodyName, true);
            // The seed is destroyed right after cloning, so it never outlives this call.
            UnityEngine.Object.DestroyImmediate(seed);
            body.layer = LayerIndex.playerBody.intVal;

            var capsule = body.AddComponent<CapsuleCollider>();
            // A capsule of radius 0.5 and height 1.8, centred on the body's origin, so its bottom
            // lies 0.9 below it; the model base below uses the same figure.
            capsule.radius = 0.5f;
            capsule.height = 1.8f;
            body.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;

            var characterBody = body.AddComponent<CharacterBody>();
            characterBody.baseNameToken = prefix + "NAME";
            characterBody.subtitleNameToken = prefix + "SUBTITLE";
            characterBody.bodyColor = SilverColors.boost;
            characterBody.portraitIcon = SilverResources.Icon("texSilverPortrait")?.texture;
            characterBody.defaultCrosshairPrefab = Assets.LoadCrosshair("Standard");
            // Stats grow by the level values for each level above the first: at level 3, health is
            // 110 + 2 × 33 = 176 and damage is 12 + 2 × 2.4 = 16.8.
            characterBody.baseMaxHealth = 110f;
            characterBody.levelMaxHealth = 33f;
            characterBody.baseRegen = 1.5f;
            characterBody.levelRegen = 0.3f;
            characterBody.baseDamage = 12f;
            characterBody.levelDamage = 2.4f;
            characterBody.baseMoveSpeed = 7f;
            characterBody.baseJumpPower = 15f;
            characterBody.baseCrit = 1f;
            characterBody.baseJumpCount = 1;
            // Sprinting multiplies the base speed of 7 by 1.45, giving 10.15.
            characterBody.sprintingSpeedMultiplier = 1.45f;

            body.AddComponent<HealthComponent>();
            body.AddComponent<CharacterMotor>().mass = 100f;
            body.AddComponent<KinematicCharacterMotor>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<CameraTargetParams>();
            body.AddComponent<InteractionDriver>();
            body.AddComponent<SkillLocator>();

            // Skills pick their machine by these custom names: Body for the slap and boost, Weapon
            // for the blast, knife and grab. Host also finds Body and Weapon by name, so renaming
            // either breaks those lookups.
            var bodyMachine = body.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            // SilverMainState is both where the Body machine starts and where it returns.
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(SilverMainState));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(SilverMainState));
            var weaponMachine = body.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));

            // On death the Body machine enters SilverDeath, and the Weapon machine is set idle.
            var death = body.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(SilverDeath));
            death.idleStateMachine = new[] { weaponMachine };

            // Silver regenerates Boost at half the usual rate; attacks are his main refill.
            var boostLogic = body.AddComponent<PowerBoostLogic>();
            // The multiplier scales whatever regen the component starts with, not a fixed number.
            boostLogic.boostRegen *= StaticValues.silverBoostRegenMultiplier;
            boostLogic.boostIdleState = new SerializableEntityStateType(typeof(SkillStates.BoostIdle));
            boostLogic.brakeState = new SerializableEntityStateType(typeof(SilverBrake));
            body.AddComponent<SilverHover>();
            body.AddComponent<PsychicGrabModeVisual>();
            body.AddComponent<HomingTracker>();
            body.AddComponent<SilverPrimaryInput>();

            // The model's feet sit at the bottom of the body's capsule.
            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(body.transform, false);
            // The base sits half the capsule height below the origin: -1.8 × 0.5 = -0.9, the
            // capsule's bottom. The model hangs from this base, and CharacterDirection turns the
            // base.
            modelBase.transform.localPosition = new Vector3(0f, -capsule.height * 0.5f, 0f);
            body.AddComponent<CharacterDirection>().targetTransform = modelBase.transform;
            GameObject model = Assets.LoadSurvivorModel("mdl" + bodyName);
            // Parented without keeping its world position, so the model keeps its local placement
            // under the base.
            model.transform.SetParent(modelBase.transform, false);
            var modelLocator = body.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase.transform;

            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = characterBody;
            characterModel.baseRendererInfos = SilverModel.RendererInfos(model);
            characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            model.AddComponent<ModelSkinController>();
            model.AddComponent<SilverSuperLook>();
            model.AddComponent<FootstepHandler>().baseFootstepString = "Play_player_footstep";
            // Runs after the HealthComponent was added above, because the hurt box points at it.
            SetupHurtBoxes(model, body.GetComponent<HealthComponent>());
            return body;
        }

        private static void SetupHurtBoxes(GameObject model, HealthComponent healthComponent)
        {
            // The model must have a MainHurtbox child in its ChildLocator; that one object becomes
            // the only hurt box, moved to the entityPrecise layer.
            var holder = model.GetComponent<ChildLocator>().FindChild("MainHurtbox");
            holder.gameObject.layer = LayerIndex.entityPrecise.intVal;
            var group = model.AddComponent<HurtBoxGroup>();
            var hurtBox = holder.gameObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = healthComponent;
            hurtBox.hurtBoxGroup = group;
            // As the group's only box, it is also the main box and the bullseye.
            hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
        }

        private static void CreateSkills(GameObject body)
        {
            var locator = body.GetComponent<SkillLocator>();

            // The blast is variant 0 and so the default; the knife is variant 1 and needs
            // knifeUnlockableDef, which Initialize has already made by this point.
            SkillDef blast = CreateSkillDef(new SkillDefInfo(prefix + "PRIMARY_NAME", prefix + "PRIMARY_DESCRIPTION",
                SilverResources.Icon("texPsychicBlastIcon"), new SerializableEntityStateType(typeof(PsychicBlast)), "Weapon", true));
            SkillDef knife = CreateSkillDef(new SkillDefInfo(prefix + "PRIMARY_KNIFE_NAME", prefix + "PRIMARY_KNIFE_DESCRIPTION",
                SilverResources.Icon("texPsychicKnifeIcon"), new SerializableEntityStateType(typeof(PsychicKnife)), "Weapon", true));
            locator.primary = CreateGenericSkill(body, "Primary", new SkillFamily.Variant { skillDef = blast },
                new SkillFamily.Variant { skillDef = knife, unlockableDef = knifeUnlockableDef });

            // The slap itself turns into a throw while something is held.
            var slapInfo = new SkillDefInfo(prefix + "SECONDARY_NAME", prefix + "SECONDARY_DESCRIPTION",
                SilverResources.Icon("texPsychicSlapIcon"), new SerializableEntityStateType(typeof(PsychicSlap)), "Body");
            // mustKeyPress makes the slap fire once per press rather than repeat while held; the
            // boost and grab set the same.
            slapInfo.mustKeyPress = true;
            locator.secondary = CreateGenericSkill(body, "Secondary", new SkillFamily.Variant { skillDef = CreateSkillDef(slapInfo) });

            var boostInfo = new SkillDefInfo(prefix + "UTILITY_BOOST_NAME", prefix + "UTILITY_BOOST_DESCRIPTION",
                SilverResources.Icon("texBoostIcon"), new SerializableEntityStateType(typeof(SilverBoost)), "Body", true);
            boostInfo.mustKeyPress = true;
            locator.utility = CreateGenericSkill(body, "Utility", new SkillFamily.Variant { skillDef = CreateSkillDef(boostInfo) });

            var grabInfo = new SkillDefInfo(prefix + "SPECIAL_NAME", prefix + "SPECIAL_DESCRIPTION",
                SilverResources.Icon("texPsychicGrabIcon"), new SerializableEntityStateType(typeof(PsychicGrabToggle)), "Weapon", true);
            grabInfo.mustKeyPress = true;
            locator.special = CreateGenericSkill(body, "Special", new SkillFamily.Variant { skillDef = CreateSkillDef(grabInfo) });
        }

        /// <summary>
        /// Copies every SkillDefInfo field onto a new SkillDef, using skillName as both the asset
        /// name and the skill name, then registers it with Content.
        /// </summary>
        private static SkillDef CreateSkillDef(SkillDefInfo info)
        {
            var skillDef = ScriptableObject.CreateInstance<SkillDef>();
            skillDef.name = info.skillName;
            skillDef.skillName = info.skillName;
            skillDef.skillNameToken = info.skillNameToken;
            skillDef.skillDescriptionToken = info.skillDescriptionToken;
            skillDef.keywordTokens = info.keywordTokens;
            skillDef.icon = info.skillIcon;
            skillDef.activationState = info.activationState;
            skillDef.activationStateMachineName = info.activationStateMachineName;
            skillDef.baseMaxStock = info.baseMaxStock;
            skillDef.rechargeStock = info.rechargeStock;
            skillDef.requiredStock = info.requiredStock;
            skillDef.stockToConsume = info.stockToConsume;
            skillDef.isCombatSkill = info.isCombatSkill;
            skillDef.cancelSprintingOnActivation = info.cancelSprintingOnActivation;
            skillDef.canceledFromSprinting = info.canceledFromSprinting;
            skillDef.forceSprintDuringState = info.forceSprintDuringState;
            skillDef.fullRestockOnAssign = info.fullRestockOnAssign;
            skillDef.interruptPriority = info.interruptPriority;
            skillDef.baseRechargeInterval = info.baseRechargeInterval;
            skillDef.beginSkillCooldownOnSkillEnd = info.beginSkillCooldownOnSkillEnd;
            skillDef.resetCooldownTimerOnUse = info.resetCooldownTimerOnUse;
            skillDef.mustKeyPress = info.mustKeyPress;
            Content.AddSkillDef(skillDef);
            return skillDef;
        }

        private static GenericSkill CreateGenericSkill(GameObject body, string slot, params SkillFamily.Variant[] variants)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            // The names come from the slot: Primary gives a family named MODNAME plus
            // PrimaryFamily and a skill named MODNAME plus Primary, which DescribeLoad prints.
            family.name = bodyName + slot + "Family";
            family.variants = variants;
            Content.AddSkillFamily(family);
            var skill = body.AddComponent<GenericSkill>();
            skill.skillName = bodyName + slot;
            // The family is written straight into the component's field, on the prefab, before any
            // instance exists.
            skill._skillFamily = family;
            return skill;
        }

        // Default, Silver's Future, Venice and Metal. Every skin names each part it shows or hides,
        // so switching between them at run time leaves nothing of the last one behind.
        private static SkinDef[] CreateSkins(GameObject model)
        {
            // The part lists are gathered from the model once and shared by all four skins.
            var future = SilverFuture.Parts(model);
            var venice = SilverVenice.Parts(model);
            var metal = SilverMetal.Parts(model);
            var furHiddenByFuture = SilverFuture.HiddenParts(model);
            var furHiddenByMetal = new List<GameObject>();
            // Inactive children are searched too, matched by name against SilverMetal.hiddenParts;
            // a name with no matching child adds nothing, and several children sharing a name are
            // all added.
            foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
                if (Array.IndexOf(SilverMetal.hiddenParts, child.name) >= 0) furHiddenByMetal.Add(child.gameObject);

            // Default turns every costume part off and both fur lists on, bringing back what
            // Future or Metal hid. Like Future and Venice, it uses the mesh replacements built for
            // false; only Metal passes true.
            SkinDef defaultSkin = CreateSkin("DEFAULT", "texDefaultSkin", null, model, SilverModel.RendererInfos(model),
                Activations(future, false, venice, false, metal, false, furHiddenByFuture.Concat(furHiddenByMetal), true), SilverMetal.MeshReplacements(model, false));
            // Future shows its own parts and hides the fur it covers; Venice shows its own parts
            // and keeps that same fur on.
            SkinDef futureSkin = CreateSkin("FUTURE", "texFutureSkin", masteryUnlockableDef, model, SilverModel.RendererInfos(model),
                Activations(future, true, venice, false, metal, false, furHiddenByFuture, false), SilverMetal.MeshReplacements(model, false));
            SkinDef veniceSkin = CreateSkin("VENICE", "texVeniceSkin", veniceUnlockableDef, model, SilverVenice.RendererInfos(model, false),
                Activations(future, false, venice, true, metal, false, furHiddenByFuture, true), SilverMetal.MeshReplacements(model, false));
            // Metal uses its own renderer infos and mesh replacements, and hides the fur found by
            // name above.
            SkinDef metalSkin = CreateSkin("METAL", "texMetalSkin", metalUnlockableDef, model, SilverMetal.RendererInfos(model, false),
                Activations(future, false, venice, false, metal, true, furHiddenByMetal, false), SilverMetal.MeshReplacements(model, true));
            // Array order is skin index order: 0 Default, 1 Future, 2 Venice, 3 Metal.
            return new[] { defaultSkin, futureSkin, veniceSkin, metalSkin };
        }

        /// <summary>
        /// Builds one activation per part, in the order future, Venice, metal, fur, each with its
        /// list's flag; a part that sits in two lists gets two entries.
        /// </summary>
        private static SkinDef.GameObjectActivation[] Activations(GameObject[] future, bool futureOn, GameObject[] venice, bool veniceOn,
            GameObject[] metal, bool metalOn, IEnumerable<GameObject> fur, bool furOn)
        {
            var list = new List<SkinDef.GameObjectActivation>();
            foreach (var part in future) list.Add(new SkinDef.GameObjectActivation { gameObject = part, shouldActivate = futureOn });
            foreach (var part in venice) list.Add(new SkinDef.GameObjectActivation { gameObject = part, shouldActivate = veniceOn });
            foreach (var part in metal) list.Add(new SkinDef.GameObjectActivation { gameObject = part, shouldActivate = metalOn });
            foreach (var part in fur) list.Add(new SkinDef.GameObjectActivation { gameObject = part, shouldActivate = furOn });
            return list.ToArray();
        }

        private static SkinDef CreateSkin(string token, string icon, UnlockableDef unlockableDef, GameObject model,
            CharacterModel.RendererInfo[] rendererInfos, SkinDef.GameObjectActivation[] activations, SkinDef.MeshReplacement[] meshReplacements)
        {
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = bodyName + token + "Skin";
            // For FUTURE, the name token is the prefix plus FUTURE_SKIN_NAME, the text that Host's
            // skin match searches.
            skin.nameToken = prefix + token + "_SKIN_NAME";
            skin.icon = SilverResources.Icon(icon);
            skin.unlockableDef = unlockableDef;
            // Every skin is rooted at the body's model.
            skin.rootObject = model;
            skin.rendererInfos = rendererInfos;
            skin.gameObjectActivations = activations;
            skin.meshReplacements = meshReplacements;
            return skin;
        }

        private static void CreateSurvivor()
        {
            var survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.name = bodyName;
            survivorDef.cachedName = bodyName;
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = SilverColors.boost;
            survivorDef.displayNameToken = prefix + "NAME";
            survivorDef.descriptionToken = prefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = prefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = prefix + "OUTRO_FAILURE";
            survivorDef.desiredSortPosition = 100f;
            Content.AddSurvivorDef(survivorDef);
        }

        /// <summary>
        /// These take the EventHandler shape so they can be attached to an option's change event.
        /// Sender and arguments are ignored, and the option's current value decides.
        /// </summary>
        internal static void UnlockVeniceSkinConfig(object sender, EventArgs e) => GrantFromConfig(Config.ForceUnlockVeniceSkin(), veniceAchievement);

        internal static void UnlockMasteryConfig(object sender, EventArgs e) => GrantFromConfig(Config.ForceUnlockMastery(), masteryAchievement);

        internal static void UnlockMetalSkinConfig(object sender, EventArgs e) => GrantFromConfig(Config.ForceUnlockMetalSkin(), metalAchievement);

        internal static void UnlockKnifeConfig(object sender, EventArgs e) => GrantFromConfig(Config.ForceUnlockKnife(), knifeAchievement);

        // Switching an option on grants its achievement to every logged-in profile that lacks it.
        // Switching it off revokes nothing.
        private static void GrantFromConfig(ConfigEntry<bool> option, string achievement)
        {
            // An option that is off grants nothing.
            if (!option.Value) return;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                // Null profiles are skipped, and a profile that already has the achievement is
                // left alone, so repeated calls never add it twice.
                if (user.userProfile != null && !user.userProfile.HasAchievement(achievement)) user.userProfile.AddAchievement(achievement, true);
            }
        }
    }
}
