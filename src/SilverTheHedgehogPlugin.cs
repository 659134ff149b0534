/*
 * Registers the Silver survivor mod with BepInEx and wires its gameplay rules into Risk of Rain 2
 * through hooks. Awake detects optional plugins, then sets up assets, config, states, buffs,
 * damage types, projectiles, tokens, item displays, the network message, the character and the
 * content pack in order, and installs the hooks last. The damage hook and the boost refill act
 * only on the server. A shared dictionary of recent Silver hits links a grab-mode hit to a later
 * kill so the victim can be made vulnerable to Psychic Hold. Other hooks gate skills, interaction,
 * footsteps, stats, unlocks and a once-per-run chat warning.
 */
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using R2API;
using R2API.Networking;
using R2API.Utils;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System;
using SilverTheHedgehog.Components;
using ItemDisplays = SilverTheHedgehog.Modules.ItemDisplays;
using LoadTimer = SilverTheHedgehog.Modules.LoadTimer;
using SilverResources = SilverTheHedgehog.Modules.SilverResources;
using Survivors = SilverTheHedgehog.Modules.Survivors;
using Tokens = SilverTheHedgehog.Modules.Tokens;
using Buffs = SilverTheHedgehog.Modules.Buffs;
using ContentPacks = SilverTheHedgehog.Modules.ContentPacks;
using States = SilverTheHedgehog.Modules.States;
using Assets = SilverTheHedgehog.Modules.Assets;
using DamageTypes = SilverTheHedgehog.Modules.DamageTypes;
using PsychicHold = SilverTheHedgehog.Modules.PsychicHold;
using PsychicProjectiles = SilverTheHedgehog.Modules.PsychicProjectiles;
using LookingGlass.LookingGlassLanguage;
using RiskOfOptions;
using RiskOfOptions.Options;
using HedgehogUtils.Boost;



namespace SilverTheHedgehog
{
    // Hard dependencies must be present for the plugin to load; the soft ones only affect load
    // order when installed, and Awake checks for them again.
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.unlockable", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.items", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.skins", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.sound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.director", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.damagetype", BepInDependency.DependencyFlags.HardDependency)]

    [BepInDependency("com.ds_gaming.HedgehogUtils", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.weliveinasociety.CustomEmotesAPI", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.DestroyedClone.AncientScepter", BepInDependency.DependencyFlags.SoftDependency)]


    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]

    public class SilverTheHedgehogPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.galderio.SilverTheHedgehog";
        public const string MODNAME = "SilverTheHedgehog";


        // Every player must run the same mod version, so changing this string makes older and
        // newer installs unable to play together.
        public const string MODVERSION = "0.0.3";


        public const string DEVELOPER_PREFIX = "GALDERIO";


        // soft dependency bools
        public static bool emoteAPILoaded = false;

        public static bool lookingGlassLoaded = false;

        public static bool riskOfOptionsLoaded = false;

        public static bool ancientScepterLoaded = false;

        public static SilverTheHedgehogPlugin instance;

        // Starts as None, is looked up by MODNAME the first time DamageRefillsBoost runs, and is
        // then reused.
        private static BodyIndex silverBodyIndex = BodyIndex.None;

        // Maps each victim to the fixed time of its latest non-rejected grab-mode hit that it
        // survived; TakeDamage reads the entry when the victim dies and removes it.
        private static readonly Dictionary<HealthComponent, float> recentSilverHits = new Dictionary<HealthComponent, float>();

        void Awake()
        {
            // TryLaunchBallKill starts its coroutine on instance, and every Log call needs Init to
            // have run.
            instance = this;
            Log.Init(Logger);
            
            // The soft-dependency flags are set before the rest of setup so that
            // RiskOfOptionsSetup and Hook can skip integrations whose plugins are absent.
            emoteAPILoaded = Chainloader.PluginInfos.ContainsKey("com.weliveinasociety.CustomEmotesAPI");
            Log.Message("Emote API exists? " + emoteAPILoaded);
            lookingGlassLoaded = Chainloader.PluginInfos.ContainsKey("droppod.lookingglass");
            Log.Message("Looking Glass exists? " + lookingGlassLoaded);
            riskOfOptionsLoaded = Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");
            ancientScepterLoaded = Chainloader.PluginInfos.ContainsKey("com.DestroyedClone.AncientScepter");
            Log.Message("Risk of Options exists? " + riskOfOptionsLoaded);

            LoadTimer.Mark("start");
            Assets.Initialize();
            LoadTimer.Mark("Assets.Initialize");


            Modules.Config.ReadConfig();
            States.RegisterStates();
            Buffs.RegisterBuffs();


            DamageTypes.Initialize();

            PsychicHold.Initialize();


            PsychicProjectiles.Create();
            LoadTimer.Mark("Psychic projectiles");

            Tokens.AddTokens();

            ItemDisplays.PopulateDisplays();
            LoadTimer.Mark("ItemDisplays.PopulateDisplays");


            // Registers PsychicThrowMessage with the networking API so that it can be sent and
            // received between peers.
            NetworkingAPI.RegisterMessageType<PsychicThrowMessage>();


            new Survivors.SilverTheHedgehogCharacter().Initialize();
            LoadTimer.Mark("SilverTheHedgehogCharacter");
            new ContentPacks().Initialize();
            LoadTimer.Mark("ContentPacks");


            if (riskOfOptionsLoaded) RiskOfOptionsSetup();
            // Hooks are installed after every module they reference has been initialized.
            Hook();
        }

        void FixedUpdate()
        {
            // Runs every physics tick on the plugin object: first the Psychic Hold update, then
            // the sweep of stale held interactables.
            PsychicHold.ServerFixedUpdate();
            PsychicHoldController.SweepStaleInteractables();
        }


        void Hook()
        {
            On.RoR2.FootstepHandler.Footstep_string_GameObject += SilverFootstep;
            On.RoR2.HealthComponent.TakeDamage += TakeDamage;
            On.RoR2.HealthComponent.TakeDamage += Components.ThrownProjectileHitGuard.RejectHitsOnTeam;
            // onServerDamageDealt delivers one damage report per hit on the server and drives the
            // boost refill; GetStatCoefficients supplies the boost-buff stats.
            RoR2.GlobalEventManager.onServerDamageDealt += DamageRefillsBoost;
            R2API.RecalculateStatsAPI.GetStatCoefficients += RecalculateStats;
            On.RoR2.GenericSkill.ExecuteIfReady += BlockSkillsWhileCharging;
            On.RoR2.InteractionDriver.FindBestInteractableObject += NoInteractingHeldObjects;
            On.RoR2.UserProfile.OnLogin += ConfigUnlocks;
            RoR2.CharacterBody.onBodyStartGlobal += WarnChestHidingMods;
            RoR2.Run.onRunStartGlobal += ResetChestWarning;

            // Looking Glass tokens are registered on RoR2Application.onLoad, after languages are
            // available, and only when that plugin is present.
            if (lookingGlassLoaded) RoR2.RoR2Application.onLoad += LookingGlassSetup;
        }

        public static void LookingGlassSetup()
        {
            // Only the English language gets these tooltips, and nothing is registered if it is
            // missing. The +50 armor text matches the armor that RecalculateStats adds.
            if (RoR2.Language.languagesByName.TryGetValue("en", out var lg_lang))
            {
                RegisterLookingGlassBuff(lg_lang, Buffs.boostBuff, "Silver Boost", $"Gain <style=cIsUtility>+{50f} armor</style> and <style=cIsUtility>movement speed</style>.");
                RegisterLookingGlassBuff(lg_lang, Buffs.psychicGrabModeBuff, "Psychic Grab", "Grabbing nearby enemies' bodies and projectiles. No passive Boost regeneration.");
            }
        }

        private static void RegisterLookingGlassBuff(RoR2.Language language, RoR2.BuffDef buff, string name, string description)
        {
            // Tokens are keyed by the buff's internal name with NAME_ and DESCRIPTION_ prefixes.
            LookingGlassLanguageAPI.SetupToken(language, $"NAME_{buff.name}", name);
            LookingGlassLanguageAPI.SetupToken(language, $"DESCRIPTION_{buff.name}", description);
        }

        static void RiskOfOptionsSetup()
        {
            ModSettingsManager.SetModIcon(SilverResources.Icon("texSilverPortrait"));

            ModSettingsManager.AddOption(new CheckBoxOption(Modules.Config.EnableLogs()));

            ModSettingsManager.AddOption(new CheckBoxOption(Modules.Config.ForceUnlockVeniceSkin()));

            // Each toggle's SettingChanged handler forwards to the character's unlock method, so
            // flipping it in the options menu acts during the session instead of waiting for the
            // next login.
            Modules.Config.ForceUnlockVeniceSkin().SettingChanged += (sender, e) => {

                Survivors.SilverTheHedgehogCharacter.UnlockVeniceSkinConfig(sender, e);
            };

            ModSettingsManager.AddOption(new CheckBoxOption(Modules.Config.ForceUnlockMastery()));

            Modules.Config.ForceUnlockMastery().SettingChanged += (sender, e) => {

                Survivors.SilverTheHedgehogCharacter.UnlockMasteryConfig(sender, e);
            };

            ModSettingsManager.AddOption(new CheckBoxOption(Modules.Config.ForceUnlockMetalSkin()));

            Modules.Config.ForceUnlockMetalSkin().SettingChanged += (sender, e) => {

                Survivors.SilverTheHedgehogCharacter.UnlockMetalSkinConfig(sender, e);
            };

            ModSettingsManager.AddOption(new CheckBoxOption(Modules.Config.ForceUnlockKnife()));

            Modules.Config.ForceUnlockKnife().SettingChanged += (sender, e) => {

                Survivors.SilverTheHedgehogCharacter.UnlockKnifeConfig(sender, e);
            };
        }

        void ConfigUnlocks(On.RoR2.UserProfile.orig_OnLogin orig, RoR2.UserProfile self)
        {
            // orig runs first so the normal login completes before the checks. Each unlock is
            // granted only when its toggle is on and the profile lacks it, so repeated logins
            // never grant anything twice.
            orig(self);

            if (!self.HasAchievement("GALDERIOSILVERFALSESONSKINUNLOCKABLE") && Modules.Config.ForceUnlockVeniceSkin().Value)
            {
                self.AddAchievement("GALDERIOSILVERFALSESONSKINUNLOCKABLE", true);
            }

            if (!self.HasAchievement("GALDERIOSILVERMASTERYUNLOCKABLE") && Modules.Config.ForceUnlockMastery().Value)
            {
                self.AddAchievement("GALDERIOSILVERMASTERYUNLOCKABLE", true);
            }

            if (!self.HasAchievement("GALDERIOSILVERSOLUSSKINUNLOCKABLE") && Modules.Config.ForceUnlockMetalSkin().Value)
            {
                self.AddAchievement("GALDERIOSILVERSOLUSSKINUNLOCKABLE", true);
            }

            if (!self.HasAchievement("GALDERIOSILVERKNIFEUNLOCKABLE") && Modules.Config.ForceUnlockKnife().Value)
            {
                self.AddAchievement("GALDERIOSILVERKNIFEUNLOCKABLE", true);
            }
        }

        private void RecalculateStats(CharacterBody self, RecalculateStatsAPI.StatHookEventArgs stats)
        {
            if (!self)
            {
                return;
            }

            if (self.HasBuff(Buffs.boostBuff))
            {
                // Power boost selects the faster speed value, and both cases get a flat +50 armor
                // while the boost buff is active.
                BoostLogic.BoostStats(self, stats, PowerBoostLogic.ShouldPowerBoost(self) ? Modules.StaticValues.silverPowerBoostSpeed : Modules.StaticValues.silverBoostSpeed);
                stats.armorAdd += 50f;
            }
        }

        private void SilverFootstep(On.RoR2.FootstepHandler.orig_Footstep_string_GameObject orig, RoR2.FootstepHandler self, string childName, UnityEngine.GameObject footstepEffect)
        {
            // Bodies without a SilverAnimator keep their normal footsteps. Silver's footsteps play
            // only while the base clip is walk, so every other clip stays silent.
            var animator = self ? self.GetComponentInParent<SilverTheHedgehog.Rig.SilverAnimator>() : null;
            if (animator && animator.BaseClip != "walk") return;
            orig(self, childName, footstepEffect);
        }

        private UnityEngine.GameObject NoInteractingHeldObjects(On.RoR2.InteractionDriver.orig_FindBestInteractableObject orig, RoR2.InteractionDriver self)
        {
            UnityEngine.GameObject best = orig(self);
            if (!best) return best;
            // The chosen object may be a child collider whose EntityLocator points at the root
            // entity. The held set may store either object, so both are checked.
            UnityEngine.GameObject canonical = best;
            var locator = best.GetComponent<RoR2.EntityLocator>();
            if (locator && locator.entity) canonical = locator.entity;
            if (SilverTheHedgehog.Components.PsychicHoldController.heldInteractables.Contains(best) || SilverTheHedgehog.Components.PsychicHoldController.heldInteractables.Contains(canonical))
                return null;
            // An object with SpecialObjectAttributes that sits in a vehicle seat as passenger is
            // also excluded; returning null leaves the driver with no target.
            if (canonical.GetComponent<RoR2.SpecialObjectAttributes>() && RoR2.VehicleSeat.FindVehicleSeatWithPassenger(canonical, null))
                return null;
            return best;
        }

        // chestWarningShown is reset at each run start. chestHidingModSearched makes the plugin
        // scan happen once per session, even when no mod is found and chestHidingMod stays null.
        private static bool chestWarningShown;
        private static string chestHidingMod;
        private static bool chestHidingModSearched;

        private static void ResetChestWarning(RoR2.Run run) { chestWarningShown = false; }

        internal static string FindChestHidingMod()
        {
            if (chestHidingModSearched) return chestHidingMod;
            chestHidingModSearched = true;
            foreach (BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                if (info == null || info.Metadata == null) continue;
                // GUID and display name are joined and lowercased, so one substring test covers
                // both without regard to case; the first matching plugin wins.
                string guid = (info.Metadata.GUID + " " + info.Metadata.Name).ToLowerInvariant();
                if (guid.Contains("qolchests") || guid.Contains("emptychestsbegone") || guid.Contains("hideopenedchests")
                    || guid.Contains("removeemptychests") || guid.Contains("hideemptychests"))
                {
                    chestHidingMod = info.Metadata.Name;
                    break;
                }
            }
            return chestHidingMod;
        }

        private static void WarnChestHidingMods(RoR2.CharacterBody body)
        {
            // Only the local player's own Silver body, identified by its name token, triggers the
            // warning, and at most once per run.
            if (chestWarningShown || !body || !body.isPlayerControlled || !body.hasEffectiveAuthority) return;
            if (body.baseNameToken != "GALDERIO_SILVER_THE_HEDGEHOG_BODY_NAME") return;
            string mod = FindChestHidingMod();
            if (string.IsNullOrEmpty(mod)) return;
            chestWarningShown = true;
            RoR2.Chat.AddMessage("<color=#7FFFF0>[Silver]</color> <color=#FFD27F>" + mod + "</color> hides opened chests. Silver can't grab hidden objects, so you'll have fewer things to throw. Consider turning that option off while playing Silver.");
        }

        private void TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, RoR2.HealthComponent self, RoR2.DamageInfo damage)
        {
            // Sampled before orig because orig can kill the target, and the later check needs this
            // hit's change from alive to dead.
            bool wasAlive = self && self.alive;

            orig(self, damage);

            // Everything below is server-only and needs a damage info and a live body.
            if (!UnityEngine.Networking.NetworkServer.active || damage == null || !self || !self.body) return;

            // A hit counts as coming from grab mode when the attacker object carries
            // PsychicGrabModeVisual.
            bool fromGrab = damage.attacker && damage.attacker.GetComponent<SilverTheHedgehog.Components.PsychicGrabModeVisual>();

            // Record recent Silver-attributed hits.
            if (fromGrab && !damage.rejected && self.alive)
            {
                recentSilverHits[self] = UnityEngine.Time.fixedTime;
                // Once more than 256 victims are tracked, the whole map is emptied instead of
                // being pruned by age.
                if (recentSilverHits.Count > 256) recentSilverHits.Clear();
            }

            // Continue only when this very hit killed the target: alive before, dead after, not
            // rejected, and not already launched.
            if (!wasAlive || self.alive || damage.rejected || self.body.HasBuff(HedgehogUtils.Buffs.launchedBuff)) return;

            // A ball-launch kill takes priority: once the launch starts, the victim's entry is
            // dropped and no vulnerability is applied. If the launch is refused, control falls
            // through to the vulnerability check.
            if (R2API.DamageAPI.HasModdedDamageType(ref damage.damageType, DamageTypes.psychicBallLaunchOnKill) && TryLaunchBallKill(self.body, damage))
            {
                recentSilverHits.Remove(self);
                return;
            }

            // PsychicHold vulnerability: a grab kill, a recent Silver hit, or a hold-on-kill damage type.
            bool fromRecentHit = recentSilverHits.TryGetValue(self, out float hitTime) && UnityEngine.Time.fixedTime - hitTime <= Modules.StaticValues.psychicRecentHitWindow;
            recentSilverHits.Remove(self);
            // While suppressVulnerable is set, none of the three triggers applies.
            if (!PsychicHold.suppressVulnerable)
            {
                if (fromGrab || fromRecentHit || R2API.DamageAPI.HasModdedDamageType(ref damage.damageType, DamageTypes.psychicHoldOnKill)) PsychicHold.MakeVulnerable(self.body);
            }
        }

        private static bool TryLaunchBallKill(RoR2.CharacterBody victim, RoR2.DamageInfo damage)
        {
            RoR2.CharacterBody attacker = damage.attacker ? damage.attacker.GetComponent<RoR2.CharacterBody>() : null;
            // Refuse when there is no attacker body, when the victim already has the
            // suppress-death buff from an earlier launch, rides a vehicle, or is rejected by the
            // launch manager. Returning false lets TakeDamage try vulnerability instead.
            if (!attacker || !victim || victim.HasBuff(HedgehogUtils.Buffs.suppressDeathBuff) || victim.currentVehicle || !HedgehogUtils.Launch.LaunchManager.TargetCanBeLaunched(victim)) return false;

            // The direction points horizontally away from the hit point. When victim and hit point
            // are within 0.1 units horizontally, a random heading is used so normalizing never
            // gets a zero vector.
            UnityEngine.Vector3 away = victim.corePosition - damage.position;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                float angle = UnityEngine.Random.Range(0f, 2f * UnityEngine.Mathf.PI);
                away = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), 0f, UnityEngine.Mathf.Sin(angle));
            }
            // A random upward lift between 0.35 and 0.8 is added, then the sum is normalized.
            // Example: away (3,0,4) normalizes to (0.6,0,0.8); with lift 0.5 this gives
            // (0.6,0.5,0.8), length about 1.118, so roughly (0.54,0.45,0.72).
            UnityEngine.Vector3 direction = (away.normalized + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.35f, 0.8f)).normalized;

            // The buff goes on before the launch starts, and its presence makes any later call for
            // this victim refuse.
            victim.AddBuff(HedgehogUtils.Buffs.suppressDeathBuff);
            // The launch is deferred to the next frame on the plugin's coroutine runner. It aims
            // 30 units along the direction and uses the attacker's damage stat and the original
            // crit.
            instance.StartCoroutine(PsychicHoldController.LaunchNextFrame(victim, attacker, victim.corePosition + direction * 30f, attacker.damage * 1f, damage.crit, null));
            return true;
        }


        private void DamageRefillsBoost(RoR2.DamageReport report)
        {
            // server-side. Regens boost by performing attacks.

            if (!UnityEngine.Networking.NetworkServer.active || report == null || report.damageInfo == null) return;

            if (silverBodyIndex == BodyIndex.None) silverBodyIndex = BodyCatalog.FindBodyIndex(MODNAME);

            RoR2.CharacterBody body = report.attackerBody;
            // Only Silver's own hits on other bodies count.
            if (!body || body == report.victimBody || body.bodyIndex != silverBodyIndex) return;
            // DoT ticks, proc-chained hits and hits with no proc coefficient never refill boost.
            if (report.dotType != DotController.DotIndex.None || report.damageInfo.procChainMask.mask != 0u || report.damageInfo.procCoefficient <= 0f) return;

            RoR2.DamageSource src = report.damageInfo.damageType.damageSource;
            int specials = SilverTheHedgehog.Modules.PsychicHold.ExtraSpecialStacks(body);

            // Only hits tagged Primary and not Special refill here. A hit tagged both falls to the
            // next branch and refills only if it is also Secondary and Silver has special stacks.
            if ((src & RoR2.DamageSource.Primary) != 0 && (src & RoR2.DamageSource.Special) == 0)
            {
                // knife swing; tagged no-refill knife hits generate none
                if (R2API.DamageAPI.HasModdedDamageType(ref report.damageInfo.damageType, DamageTypes.psychicKnifeNoRefill)) return;
                var boostLogic = body.GetComponent<HedgehogUtils.Boost.BoostLogic>();
                if (boostLogic && boostLogic.boostExists)
                {
                    float extraRefill = 1f + Modules.StaticValues.psychicSpecialPrimaryRefillPerStack * specials;
                    // The refill is 1% of the meter, times the proc coefficient capped at 1, times
                    // the stack bonus. Example: max meter 100, proc 1 and two stacks at per-stack
                    // rate P give 1 × (1 + 2P) boost.
                    boostLogic.AddBoost(boostLogic.maxBoostMeter * 0.01f * UnityEngine.Mathf.Min(1f, report.damageInfo.procCoefficient) * FightBoostScale(body) * extraRefill);
                }
            }
            else if ((src & RoR2.DamageSource.Secondary) != 0 && specials > 0)
            {
                // secondary hits that carry a special stack
                var boostLogic = body.GetComponent<HedgehogUtils.Boost.BoostLogic>();
                // The secondary refill is 1% of the meter times the per-stack rate times the stack
                // count times the capped proc coefficient; with zero stacks this branch is
                // skipped.
                if (boostLogic && boostLogic.boostExists)
                    boostLogic.AddBoost(boostLogic.maxBoostMeter * 0.01f * Modules.StaticValues.psychicSpecialSecondaryRefillPerStack * specials * UnityEngine.Mathf.Min(1f, report.damageInfo.procCoefficient));
            }
        }

        private static float FightBoostScale(RoR2.CharacterBody body)
        {
            // Returns 1, so it leaves the primary refill unchanged.
            return 1f;
        }

        private bool BlockSkillsWhileCharging(On.RoR2.GenericSkill.orig_ExecuteIfReady orig, RoR2.GenericSkill self)
        {
            // Returning false from this hook means the skill does not run on this call; all other
            // skills pass straight to orig.
            if (self && self.characterBody)
            {
                var body = self.characterBody;
                var locator = body.skillLocator;
                if (locator)
                {
                    // While charging, block the secondary and utility skills.
                    if (self == locator.secondary || self == locator.utility)
                    {
                        var weapon = RoR2.EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
                        // Being in PsychicBlastCharge does not block by itself; the charge state
                        // decides through BlocksOtherSkills.
                        if (weapon && weapon.state is SilverTheHedgehog.SkillStates.PsychicBlastCharge chargeState && chargeState.BlocksOtherSkills) return false;
                        // Holding the primary in grab mode blocks the secondary.
                        if (self == locator.secondary && body.inputBank && body.inputBank.skill1.down && body.GetComponent<SilverTheHedgehog.Components.PsychicGrabModeVisual>()) return false;
                        // The secondary is also blocked while PsychicBlastFire reports it locked
                        // for this body.
                        if (self == locator.secondary && SilverTheHedgehog.SkillStates.PsychicBlastFire.SecondaryLocked(body)) return false;
                    }
                }
            }

            return orig(self);
        }
    }

}
