// The host's part, as the game and BepInEx do it around the plug-in: load the plug-ins through the
// chainloader, finish the game's loading, start a run, spawn Silver as the local player, place enemies,
// chests and enemy projectiles, feed input and run fixed steps.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SilverTheHedgehog.Example
{
    /// <summary>
    /// Each button is a separate bit, so several combine with |, and Step tests each one with
    /// &amp;. For example, Primary | Jump is 17, which presses skill1 and jump in the same step.
    /// </summary>
    [Flags]
    public enum Buttons { None = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Jump = 16, Sprint = 32 }

    public static class Host
    {
        public static readonly string[] optionalMods = { "lookingglass", "riskofoptions", "scepter", "hideopenedchests" };
        /// <summary>
        /// Made by Load. SpawnSilver gives it Silver's body, and Describe lists its profile's
        /// achievements.
        /// </summary>
        public static LocalUser user;
        public static Run run;
        /// <summary>
        /// The body that Step drives and that Give, Super, SpawnProjectile and Describe read.
        /// SpawnSilver sets it and Clear nulls it; Unity's object test also treats a destroyed body
        /// as none.
        /// </summary>
        public static CharacterBody silver;
        /// <summary>
        /// Written into Silver's input bank before every fixed step. SpawnSilver resets aim to
        /// forward and move to zero.
        /// </summary>
        public static Vector3 aim = Vector3.forward;
        public static Vector3 move;
        /// <summary>
        /// A 2000 by 1 by 2000 box centred at y = -0.5, so its top face lies at y = 0 for
        /// everything spawned above it.
        /// </summary>
        static GameObject ground;

        /// <summary>Loads HedgehogUtils and Silver, and each optional mod named, then finishes loading and starts a run. Runs once.</summary>
        public static void Load(IEnumerable<string> mods)
        {
            // Checked before anything is made, so a repeat call leaves the ground and the plug-ins
            // as they are.
            if (RoR2Application.loadFinished) return;
            ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);

            var types = PluginTypes(typeof(R2API.LanguageAPI), typeof(HedgehogUtils.HedgehogUtilsPlugin), typeof(SilverTheHedgehogPlugin)).ToList();
            // Lower-cased into a set, so case and repeats make no difference, and names not tested
            // below are ignored.
            var named = new HashSet<string>(mods.Select(m => m.ToLowerInvariant()));
            if (named.Contains("lookingglass")) types.AddRange(PluginTypes(typeof(LookingGlass.LookingGlassPlugin)));
            if (named.Contains("riskofoptions")) types.AddRange(PluginTypes(typeof(RiskOfOptions.ModSettingsManager)));
            if (named.Contains("scepter")) types.AddRange(PluginTypes(typeof(AncientScepter.AncientScepterPlugin)));
            if (named.Contains("hideopenedchests")) types.AddRange(PluginTypes(typeof(HideOpenedChests.HideOpenedChestsPlugin)));
            Chainloader.LoadPlugins(types);

            // Loading finishes only after the plug-ins are loaded, so what they set up while
            // loading, such as ContentPacks' provider, is already in place.
            RoR2Application.FinishLoading();
            user = LocalUserManager.AddUser(new UserProfile { name = "Player" });
            run = new GameObject("Run").AddComponent<Run>();
            Engine.RunFixedSteps(1);
        }

        /// <summary>
        /// Each type stands for its whole assembly: every type in that assembly marked with
        /// BepInPlugin is returned, so an assembly with several plug-ins yields them all.
        /// </summary>
        static IEnumerable<Type> PluginTypes(params Type[] fromAssemblies)
            => fromAssemblies.SelectMany(t => t.Assembly.GetTypes()).Where(t => Attribute.IsDefined(t, typeof(BepInEx.BepInPlugin)));

        /// <summary>
        /// Spawns Silver from his body prefab as the local player, in the named skin (Default, Future, Venice or Metal),
        /// with the Psychic Knife for the primary when asked for, as the game's loadout picks a variant.
        /// </summary>
        public static CharacterBody SpawnSilver(string skin = "Default", bool knife = false)
        {
            // Found by the same name that SilverTheHedgehogCharacter gives the prefab,
            // SilverTheHedgehogPlugin.MODNAME.
            var prefab = BodyCatalog.FindBodyPrefab(SilverTheHedgehogPlugin.MODNAME);
            var master = new GameObject("SilverMaster");
            master.AddComponent<Inventory>();
            master.AddComponent<PlayerCharacterMasterController>();
            var characterMaster = master.AddComponent<CharacterMaster>();
            // The body's 1.8-high capsule is centred on its origin, so at y = 0.9 its bottom rests
            // on the ground's top face at y = 0.
            var body = UnityEngine.Object.Instantiate(prefab, Vector3.up * 0.9f, Quaternion.identity).GetComponent<CharacterBody>();
            body.master = characterMaster;
            characterMaster.bodyInstanceObject = body.gameObject;
            var skins = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            // A case-ignoring substring match on the name token, where the first match wins:
            // "metal" finds the token ending METAL_SKIN_NAME. No match gives -1, which Math.Max
            // turns into skin 0.
            int index = Array.FindIndex(skins.skins, s => s.nameToken.IndexOf(skin, StringComparison.OrdinalIgnoreCase) >= 0);
            skins.ApplySkin(Math.Max(0, index));
            var primary = body.skillLocator.primary.skillFamily;
            // Only the knife's token ends in PRIMARY_KNIFE_NAME; the blast's ends in PRIMARY_NAME.
            // With knife false the index is -1, as it also is when nothing matches.
            primary.selectedVariantIndex = knife ? Array.FindIndex(primary.variants, v => v.skillDef.skillNameToken.EndsWith("PRIMARY_KNIFE_NAME")) : -1;
            NetworkServer.Spawn(body.gameObject);
            silver = body;
            aim = Vector3.forward;
            move = Vector3.zero;
            user.cachedBody = body;
            return body;
        }

        public static CharacterBody SpawnEnemy(Vector3 position)
        {
            var prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody");
            var body = UnityEngine.Object.Instantiate(prefab, position + Vector3.up * 1f, Quaternion.identity);
            NetworkServer.Spawn(body);
            return body.GetComponent<CharacterBody>();
        }

        public static GameObject SpawnChest(Vector3 position)
        {
            var chest = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/Chest1"), position + Vector3.up * 0.5f, Quaternion.identity);
            NetworkServer.Spawn(chest);
            return chest;
        }

        /// <summary>Fires an enemy fireball from the position at Silver.</summary>
        public static GameObject SpawnProjectile(Vector3 position)
        {
            var prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/LemurianBigFireball");
            // Aimed at Silver's core; without Silver, the fireball flies along +z.
            var toward = silver ? silver.corePosition - position : Vector3.forward;
            var projectile = UnityEngine.Object.Instantiate(prefab, position, Util.QuaternionSafeLookRotation(toward));
            // The Monster team makes it hostile to Silver, whose prefab is on the Player team. The
            // damage of 10 and speed of 8 set below replace the prefab's values before the spawn.
            projectile.GetComponent<TeamFilter>().teamIndex = TeamIndex.Monster;
            var damage = projectile.GetComponent<ProjectileDamage>();
            damage.damage = 10f;
            var simple = projectile.GetComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = 8f;
            NetworkServer.Spawn(projectile);
            return projectile;
        }

        /// <summary>Gives Silver count of the item with that catalog name, one a step as picking them up does; false for an unknown name or no Silver.</summary>
        public static bool Give(string item, int count)
        {
            // An unknown name fails before Silver is checked; a count of zero or less gives
            // nothing yet still returns true.
            var index = ItemCatalog.FindItemIndex(item);
            if (index == ItemIndex.None || !silver) return false;
            for (int i = 0; i < count; i++)
            {
                silver.inventory.GiveItem(index);
                // Giving count items costs count fixed steps, so giving 5 advances the game by 5
                // steps.
                Step(1);
            }
            return true;
        }

        /// <summary>Transforms Silver as HedgehogUtils transforms a body, or ends the Super form when he has it; false with no Silver.</summary>
        public static bool Super()
        {
            if (!silver) return false;
            // Without the buff, the Body machine named in CreateBodyPrefab is given HedgehogUtils'
            // transformation state as its next state.
            if (silver.HasBuff(HedgehogUtils.Buffs.superFormBuff)) silver.RemoveBuff(HedgehogUtils.Buffs.superFormBuff);
            else EntityStateMachine.FindByCustomName(silver.gameObject, "Body").SetNextState(new HedgehogUtils.Forms.EntityStates.TransformationBase());
            return true;
        }

        /// <summary>Switches the named checkbox on Silver's Risk of Options page as a player does; false without the page or that option.</summary>
        public static bool SetOption(string name, bool value)
        {
            // Silver's page is keyed SilverTheHedgehog. Names are compared ignoring case and only
            // checkboxes are searched, so an option of another kind reads as missing.
            if (!RiskOfOptions.ModSettingsManager.pages.TryGetValue("SilverTheHedgehog", out var page)) return false;
            var option = page.options.OfType<RiskOfOptions.Options.CheckBoxOption>().FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            if (option == null) return false;
            option.Value = value;
            return true;
        }

        /// <summary>Runs n fixed steps with the buttons held, the aim and the movement as set.</summary>
        public static void Step(int n, Buttons held = Buttons.None)
        {
            // Buttons are pushed again every step, so a button held across n steps reads as one
            // press followed by holding. Skills with mustKeyPress, the slap, boost and grab, fire
            // again only after a step with that button up.
            for (int i = 0; i < n; i++)
            {
                if (silver && silver.inputBank)
                {
                    var bank = silver.inputBank;
                    bank.aimDirection = aim;
                    bank.moveVector = move;
                    bank.skill1.PushState((held & Buttons.Primary) != 0);
                    bank.skill2.PushState((held & Buttons.Secondary) != 0);
                    bank.skill3.PushState((held & Buttons.Utility) != 0);
                    bank.skill4.PushState((held & Buttons.Special) != 0);
                    bank.jump.PushState((held & Buttons.Jump) != 0);
                    bank.sprint.PushState((held & Buttons.Sprint) != 0);
                }
                Engine.RunFixedSteps(1);
            }
        }

        /// <summary>Destroys every body, chest, projectile and seat in the scene, for a fresh start.</summary>
        public static void Clear()
        {
            // Each list is copied before destroying, so the loop never walks the live instance
            // list.
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray()) UnityEngine.Object.Destroy(body.gameObject);
            foreach (var chest in InstanceTracker.GetInstancesList<ChestBehavior>().ToArray()) UnityEngine.Object.Destroy(chest.gameObject);
            foreach (var projectile in InstanceTracker.GetInstancesList<ProjectileController>().ToArray()) UnityEngine.Object.Destroy(projectile.gameObject);
            foreach (var seat in UnityEngine.Object.FindObjectsOfType<VehicleSeat>()) UnityEngine.Object.Destroy(seat.gameObject);
            silver = null;
            // Destroy only takes effect after the current frame, so steps run before returning.
            Engine.RunFixedSteps(2);
        }

        /// <summary>What the loaded game holds of Silver: his body and survivor, skins and skills, and what the optional mods show of him.</summary>
        public static string DescribeLoad()
        {
            var text = new StringBuilder();
            // The survivor is the one whose body prefab is Silver's; with none, it shows as -.
            var index = BodyCatalog.FindBodyIndex(SilverTheHedgehogPlugin.MODNAME);
            var survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s.bodyPrefab == BodyCatalog.GetBodyPrefab(index));
            text.AppendLine($"Loaded  body={SilverTheHedgehogPlugin.MODNAME} (index {(int)index}) survivor={(survivor ? Language.GetString(survivor.displayNameToken) : "-")} "
                + $"skins=[{string.Join(", ", SkinCatalog.GetBodySkinDefs(index).Select(s => Language.GetString(s.nameToken)))}]");
            var prefab = BodyCatalog.GetBodyPrefab(index);
            // One line per skill slot: the GenericSkill's name, which is MODNAME plus the slot,
            // then its variants' names.
            if (prefab)
                foreach (var skill in prefab.GetComponents<GenericSkill>())
                    text.AppendLine($"  {skill.skillName}: {string.Join(" / ", skill.skillFamily.variants.Select(v => Language.GetString(v.skillDef.skillNameToken)))}");
            // Written only when Silver has a settings page: its icon's name and every checkbox
            // with its value.
            if (RiskOfOptions.ModSettingsManager.pages.TryGetValue("SilverTheHedgehog", out var page))
                text.AppendLine($"Settings icon={(page.icon ? page.icon.name : "-")} " + string.Join(", ", page.options.OfType<RiskOfOptions.Options.CheckBoxOption>().Select(o => o.Name + "=" + o.Value)));
            // Written only when the plug-in with GUID droppod.lookingglass is loaded: the NAME_
            // and DESCRIPTION_ language strings of two of Silver's buffs.
            if (Chainloader.PluginInfos.ContainsKey("droppod.lookingglass"))
                foreach (var buff in new[] { "bdSilverBoost", "bdSilverPsychicGrabMode" })
                    text.AppendLine($"LookingGlass {Language.GetString("NAME_" + buff)}: {Language.GetString("DESCRIPTION_" + buff)}");
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// A one-call snapshot: Silver's state, look and HUD, then every other body, each
        /// projectile and chest, and the sounds posted since the previous call.
        /// </summary>
        public static string Describe()
        {
            var text = new StringBuilder();
            if (silver)
            {
                var bodyState = EntityStateMachine.FindByCustomName(silver.gameObject, "Body");
                var weaponState = EntityStateMachine.FindByCustomName(silver.gameObject, "Weapon");
                var boost = silver.GetComponent<HedgehogUtils.Boost.BoostLogic>();
                // A buff with three stacks reads as its name followed by x3; a single stack shows
                // the name alone.
                var buffs = silver.activeBuffsList.Select(b => BuffCatalog.GetBuffDef(b).name + (silver.GetBuffCount(b) > 1 ? "x" + silver.GetBuffCount(b) : ""));
                var prompt = silver.GetComponent<InteractionDriver>().FindBestInteractableObject();
                // Without BoostLogic, both meter values print as zero.
                text.AppendLine($"Silver  Body={Name(bodyState)} Weapon={Name(weaponState)} boost={(boost ? boost.boostMeter : 0f):F1}/{(boost ? boost.maxBoostMeter : 0f):F0} "
                    + $"held={Components.PsychicHoldController.CountHeld(silver)} health={silver.healthComponent.health:F1} armor={silver.armor:F0} speed={silver.moveSpeed:F2} "
                    + $"pos={silver.transform.position} buffs=[{string.Join(",", buffs)}] prompt={(prompt ? prompt.name : "-")}");
                var model = silver.modelLocator.modelTransform;
                var skins = model.GetComponent<ModelSkinController>();
                var animator = Rig.SilverAnimator.Find(model);
                // Material names from visible renderers and from temporary overlays, with missing
                // materials dropped and repeats merged.
                var look = model.GetComponentsInChildren<Renderer>().Where(r => r.isVisible).SelectMany(r => r.sharedMaterials)
                    .Concat(model.GetComponent<CharacterModel>().temporaryOverlays.Select(o => o.originalMaterial)).Where(m => m).Select(m => m.name).Distinct();
                text.AppendLine($"        skin={Language.GetString(skins.skins[skins.currentSkinIndex].nameToken)} clip={(animator ? animator.BaseClip : "-")} "
                    + $"look=[{string.Join(",", look)}] unlocked=[{string.Join(",", user.userProfile.achievementsList)}]");
                if (boost && boost.boostHUD) text.AppendLine(DescribeHud(boost.boostHUD.transform));
            }
            else text.AppendLine("Silver  (gone)");
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body != silver)
                    text.AppendLine($"{body.name,-24} health={body.healthComponent.health:F1} pos={body.transform.position} state={Name(EntityStateMachine.FindByCustomName(body.gameObject, "Body"))}");
            foreach (var projectile in InstanceTracker.GetInstancesList<ProjectileController>())
                text.AppendLine($"{projectile.name,-24} projectile pos={projectile.transform.position}");
            foreach (var chest in InstanceTracker.GetInstancesList<ChestBehavior>())
                text.AppendLine($"{chest.name,-24} chest held={Components.PsychicHoldController.heldInteractables.Contains(chest.gameObject)} pos={chest.transform.position}");
            text.AppendLine($"sounds  [{string.Join(", ", AkSoundEngine.posted.GroupBy(e => e).Select(g => g.Key + (g.Count() > 1 ? " x" + g.Count() : "")))}]");
            // Emptied after each report, so every call shows only the sounds posted since the last
            // one.
            AkSoundEngine.posted.Clear();
            return text.ToString().TrimEnd();
        }

        /// <summary>What the boost bar shows: the reserve fill, the floor marker's place along the bar, the charge bar and the held counter.</summary>
        static string DescribeHud(Transform hud)
        {
            var reserve = hud.Find("Background/SilverReservedFill").GetComponent<UnityEngine.UI.Image>();
            var fill = (RectTransform)hud.Find("Background/Fill");
            var marker = hud.Find("Background/SilverGrabFloorMarker");
            // Both are children of Background, so the x offset between them, divided by the fill's
            // width and plus its pivot, gives the marker's fraction along the bar. With pivot 0.5,
            // width 200, fill at x 0 and marker at x 50, that is 50 / 200 + 0.5 = 0.75.
            float floor = (marker.localPosition.x - fill.localPosition.x) / fill.rect.width + fill.pivot.x;
            var charge = hud.Find("SilverChargeBar");
            var chargeFill = (RectTransform)charge.Find("Fill");
            int ticks = charge.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("Tick"));
            var counter = hud.Find("SilverHoldCounter");
            // A dash marks a part that is not showing: reserve while its image is disabled, charge
            // while its group's alpha is 0, counter while inactive. The charge value is its fill's
            // right anchor.
            return $"hud     reserve={(reserve.enabled ? reserve.fillAmount.ToString("F2") : "-")} floor={floor:F2} "
                + $"charge={(charge.GetComponent<CanvasGroup>().alpha > 0f ? chargeFill.anchorMax.x.ToString("F2") : "-")} ticks={ticks} "
                + $"counter={(counter.gameObject.activeSelf ? counter.GetComponentInChildren<TMPro.TMP_Text>(true).text : "-")}";
        }

        /// <summary>
        /// The class name of the machine's current state, or - when the machine or its state is
        /// missing.
        /// </summary>
        static string Name(EntityStateMachine machine) => machine && machine.state != null ? machine.state.GetType().Name : "-";
    }
}
