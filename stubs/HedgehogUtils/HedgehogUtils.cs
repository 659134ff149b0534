// Working replacement for the HedgehogUtils mod library (not the real mod), written from the plug-in's
// calls: its buffs, the boost meter with its bar on the HUD, the boost, boost idle and brake states, the
// death state, the transformation into the Super form, launches that fly a body along a direction and
// hurt what they meet, and the effects and lock-on indicator it hands out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HedgehogUtils.Launch;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace HedgehogUtils
{
    [BepInPlugin("com.ds_gaming.HedgehogUtils", "HedgehogUtils", "1.0.0")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.damagetype")]
    public class HedgehogUtilsPlugin : BaseUnityPlugin, IContentPackProvider
    {
        internal static HedgehogUtilsPlugin instance;
        internal static readonly ContentPack content = new ContentPack();
        public string identifier => "com.ds_gaming.HedgehogUtils";

        void Awake()
        {
            instance = this;
            Buffs.Create();
            Assets.Create();
            LaunchManager.Create();
            content.entityStateTypes.Add(new[] { typeof(Boost.EntityStates.Boost), typeof(Boost.EntityStates.BoostIdle), typeof(Boost.EntityStates.Brake), typeof(Miscellaneous.Death), typeof(Launched) });
            ContentManager.collectContentPackProviders += add => add(this);
            On.RoR2.CharacterDeathBehavior.OnDeath += HoldBackDeath;
        }

        /// <summary>A body under suppressDeathBuff or mid-launch does not die yet; the check waits one step, so a buff added right after the killing blow still holds it.</summary>
        static void HoldBackDeath(On.RoR2.CharacterDeathBehavior.orig_OnDeath orig, CharacterDeathBehavior self)
        {
            instance.StartCoroutine(DeathAfterStep(orig, self));
        }
        static IEnumerator DeathAfterStep(On.RoR2.CharacterDeathBehavior.orig_OnDeath orig, CharacterDeathBehavior self)
        {
            yield return new WaitForFixedUpdate();
            if (!self) yield break;
            var body = self.GetComponent<CharacterBody>();
            if (body && (body.HasBuff(Buffs.suppressDeathBuff) || body.HasBuff(Buffs.launchedBuff))) yield break;
            orig(self);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(content, args.output); args.output.identifier = identifier; yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }

    public static class Buffs
    {
        public static BuffDef launchedBuff, suppressDeathBuff, superFormBuff;
        static BuffDef Make(string name, bool hidden)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.isHidden = hidden;
            HedgehogUtilsPlugin.content.buffDefs.Add(new[] { buff });
            return buff;
        }
        internal static void Create()
        {
            launchedBuff = Make("bdHedgehogLaunched", true);
            suppressDeathBuff = Make("bdHedgehogSuppressDeath", true);
            superFormBuff = Make("bdHedgehogSuperForm", false);
        }
    }

    public static class Helpers
    {
        /// <summary>A skill description's last line: what the scepter adds to the skill.</summary>
        public static string ScepterDescription(string text) => "\n<style=cIsUtility>With the scepter:</style> " + text;
    }

    /// <summary>Sits on the lock-on indicator: recolours its sprites and replays its lock-on animation.</summary>
    public class LockOnIndicator : MonoBehaviour
    {
        [NonSerialized] public float lockOnAge = float.PositiveInfinity;
        public void SetColors(Color color, Color color2)
        {
            var sprites = GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < sprites.Length; i++) sprites[i].color = i == 0 ? color : color2;
        }
        public void UpdateTarget() => lockOnAge = 0f;
        void Update() { lockOnAge += Time.deltaTime; transform.localScale = Vector3.one * (1f + Mathf.Max(0f, 0.5f - lockOnAge)); }
    }

    public static class Assets
    {
        public static Material superFormOverlay, boostOverlay;
        public static GameObject lockOnIndicator, defaultBoostFlash, defaultBoostAura;
        internal static void Create()
        {
            var shader = Shader.Find("Hopoo Games/FX/Cloud Remap");
            superFormOverlay = new Material(shader) { name = "matSuperFormOverlay" };
            boostOverlay = new Material(shader) { name = "matBoostOverlay" };
            lockOnIndicator = Engine.NewPrefab("HedgehogLockOnIndicator");
            lockOnIndicator.AddComponent<LockOnIndicator>();
            for (int i = 0; i < 2; i++)
            {
                var sprite = new GameObject("Sprite" + i);
                sprite.transform.SetParent(lockOnIndicator.transform, false);
                sprite.AddComponent<SpriteRenderer>();
            }
            defaultBoostFlash = CreateBoostFlashEffect("HedgehogBoostFlash", null, Color.white, Color.cyan, false, 1f);
            defaultBoostAura = CreateBoostAuraEffect("HedgehogBoostAura", null, Color.white, Color.cyan, Color.cyan, 1f);
        }

        static GameObject Effect(string name, Texture2D ramp, Color color, float scale)
        {
            var effect = PrefabAPI.InstantiateClone(new GameObject(name), name, false);
            effect.AddComponent<EffectComponent>().applyScale = false;
            effect.AddComponent<VFXAttributes>();
            effect.AddComponent<DestroyOnTimer>().duration = 1f;
            effect.transform.localScale = Vector3.one * scale;
            var particles = effect.AddComponent<ParticleSystem>();
            var main = particles.main;
            main.startColor = color;
            var material = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap"));
            material.SetTexture("_RemapTex", ramp);
            material.SetColor("_TintColor", color);
            effect.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            HedgehogUtilsPlugin.content.effectDefs.Add(new[] { new EffectDef { prefab = effect, prefabName = name, prefabEffectComponent = effect.GetComponent<EffectComponent>(), prefabVfxAttributes = effect.GetComponent<VFXAttributes>() } });
            return effect;
        }

        /// <summary>The burst shown when a boost starts, registered as an effect.</summary>
        public static GameObject CreateBoostFlashEffect(string name, Texture2D ramp, Color color, Color coreColor, bool bright, float scale)
            => Effect(name, ramp, bright ? Color.Lerp(color, coreColor, 0.5f) : coreColor, scale);

        /// <summary>The aura worn while boosting; it follows the body until the boost ends.</summary>
        public static GameObject CreateBoostAuraEffect(string name, Texture2D ramp, Color color, Color coreColor, Color lightColor, float scale)
        {
            var aura = Effect(name, ramp, coreColor, scale);
            UnityEngine.Object.DestroyImmediate(aura.GetComponent<DestroyOnTimer>());
            aura.AddComponent<Light>().color = lightColor;
            return aura;
        }
    }
}

// The plug-in imports these namespaces; it uses nothing from them.
namespace HedgehogUtils.Modules { internal static class ModuleInfo { } }
namespace HedgehogUtils.Modules.ComponentUtils { internal static class ComponentInfo { } }

namespace HedgehogUtils.Boost
{
    /// <summary>The boost meter of a body: refills by boostRegen each second, and for the local player shows its bar on the HUD.</summary>
    public class BoostLogic : NetworkBehaviour
    {
        public float maxBoostMeter = 100f, boostRegen = 10f;
        public global::EntityStates.SerializableEntityStateType boostIdleState = new global::EntityStates.SerializableEntityStateType(typeof(EntityStates.BoostIdle));
        public global::EntityStates.SerializableEntityStateType brakeState = new global::EntityStates.SerializableEntityStateType(typeof(EntityStates.Brake));
        [NonSerialized] public float boostMeter = -1f;
        [NonSerialized] public CharacterBody body;
        [NonSerialized] public GameObject boostHUD;
        public float predictedMeter => boostMeter;
        public bool boostExists => body && body.skillLocator && body.skillLocator.utility && body.skillLocator.utility.skillDef
            && typeof(EntityStates.Boost).IsAssignableFrom(body.skillLocator.utility.skillDef.activationState.stateType ?? typeof(object));
        public bool boostAvailable => boostExists && boostMeter > 0f;

        protected virtual void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (boostMeter < 0f) boostMeter = maxBoostMeter;
        }

        protected virtual void Start()
        {
            if (body && body.isPlayerControlled && body.hasEffectiveAuthority) boostHUD = CreateHUD();
        }

        protected virtual void FixedUpdate()
        {
            if (NetworkServer.active) AddBoost(boostRegen * Time.fixedDeltaTime);
        }

        protected virtual void Update()
        {
            if (!boostHUD) return;
            var fill = boostHUD.transform.Find("Background/Fill");
            if (fill) fill.GetComponent<Image>().fillAmount = maxBoostMeter > 0f ? predictedMeter / maxBoostMeter : 0f;
            boostHUD.SetActive(boostExists);
        }

        protected virtual void OnDestroy() { if (boostHUD) Destroy(boostHUD); }

        GameObject CreateHUD()
        {
            var canvas = new GameObject("HedgehogBoostCanvas", typeof(RectTransform), typeof(Canvas));
            var hud = new GameObject("BoostMeter", typeof(RectTransform));
            var rect = (RectTransform)hud.transform;
            rect.SetParent(canvas.transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.3f);
            rect.sizeDelta = new Vector2(240f, 24f);
            var background = new GameObject("Background", typeof(RectTransform));
            var backgroundRect = (RectTransform)background.transform;
            backgroundRect.SetParent(rect, false);
            backgroundRect.anchorMin = Vector2.zero; backgroundRect.anchorMax = Vector2.one; backgroundRect.sizeDelta = Vector2.zero;
            background.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            var fill = new GameObject("Fill", typeof(RectTransform));
            var fillRect = (RectTransform)fill.transform;
            fillRect.SetParent(backgroundRect, false);
            fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one; fillRect.sizeDelta = Vector2.zero;
            var image = fill.AddComponent<Image>();
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Horizontal;
            image.fillOrigin = 0;
            image.color = new Color(0.3f, 0.8f, 1f);
            return hud;
        }

        public void AddBoost(float amount) => boostMeter = Mathf.Clamp(boostMeter + amount, 0f, maxBoostMeter);
        public void RemoveBoost(float amount) => boostMeter = Mathf.Clamp(boostMeter - amount, 0f, maxBoostMeter);

        /// <summary>The boost's speed: adds the coefficient to the body's move speed multiplier.</summary>
        public static void BoostStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args, float speedCoefficient)
        {
            if (body) args.moveSpeedMultAdd += speedCoefficient;
        }
    }
}

namespace HedgehogUtils.Boost.EntityStates
{
    /// <summary>Runs while Utility is held: applies its buff, drains the meter, shows the boost effects; ends on release or an empty meter.</summary>
    public class Boost : global::EntityStates.GenericCharacterMain
    {
        public BoostLogic boostLogic;
        public bool airBoosting;
        protected virtual BuffDef buff => null;
        protected virtual float boostMeterDrain => 20f;
        TemporaryOverlayInstance overlay;
        GameObject aura;

        public override void OnEnter()
        {
            base.OnEnter();
            boostLogic = GetComponent<BoostLogic>();
            airBoosting = !isGrounded;
            if (NetworkServer.active && buff) characterBody.AddBuff(buff);
            if (airBoosting) PlayAirBoostAnimation(); else PlayBoostAnimation();
            CreateBoostVFX();
            if (airBoosting && characterMotor && inputBank)
            {
                var forward = inputBank.aimDirection; forward.y = 0f;
                characterMotor.velocity = forward.normalized * characterBody.moveSpeed;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && boostLogic) boostLogic.RemoveBoost(boostMeterDrain * Time.fixedDeltaTime);
            if (!isAuthority) return;
            bool held = inputBank && inputBank.skill3.down;
            if (!held || !boostLogic || !boostLogic.boostAvailable)
            {
                var horizontal = characterMotor ? new Vector3(characterMotor.velocity.x, 0f, characterMotor.velocity.z) : Vector3.zero;
                if (isGrounded && horizontal.sqrMagnitude > 4f && boostLogic) outer.SetNextState(global::RoR2.EntityStateCatalog.InstantiateState(boostLogic.brakeState));
                else outer.SetNextStateToMain();
            }
            else if (isGrounded && inputBank.moveVector.sqrMagnitude < 0.01f && boostLogic)
                outer.SetNextState(global::RoR2.EntityStateCatalog.InstantiateState(boostLogic.boostIdleState));
        }

        public override void OnExit()
        {
            RemoveBoostVFX();
            if (NetworkServer.active && buff) characterBody.RemoveBuff(buff);
            base.OnExit();
        }

        public virtual void PlayBoostAnimation() { }
        public virtual void PlayAirBoostAnimation() { }
        public virtual Material GetOverlayMaterial() => Assets.boostOverlay;
        public virtual GameObject GetAuraPrefab() => Assets.defaultBoostAura;
        public virtual GameObject GetFlashPrefab() => Assets.defaultBoostFlash;
        public virtual string GetSoundString() => "Play_hedgehogutils_boost";

        protected virtual void CreateBoostVFX()
        {
            var material = GetOverlayMaterial();
            var model = GetModelTransform() ? GetModelTransform().GetComponent<CharacterModel>() : null;
            if (material && model)
            {
                overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
                overlay.originalMaterial = material;
                overlay.destroyComponentOnEnd = false;
                overlay.inspectorCharacterModel = model;
                overlay.Start();
            }
            var auraPrefab = GetAuraPrefab();
            if (auraPrefab)
            {
                aura = UnityEngine.Object.Instantiate(auraPrefab, transform);
                aura.transform.localPosition = Vector3.zero;
            }
            var flash = GetFlashPrefab();
            if (flash) EffectManager.SpawnEffect(flash, new EffectData { origin = characterBody.corePosition, rotation = Quaternion.identity, rootObject = gameObject }, false);
            Util.PlaySound(GetSoundString(), gameObject);
        }

        public void RemoveBoostVFX()
        {
            if (overlay != null) { overlay.Destroy(); overlay = null; }
            if (aura) { UnityEngine.Object.Destroy(aura); aura = null; }
        }
    }

    /// <summary>Utility held while standing still: no drain; moving boosts again, releasing returns to the main state.</summary>
    public class BoostIdle : global::EntityStates.GenericCharacterMain
    {
        public override void OnEnter()
        {
            base.OnEnter();
            PlayBoostIdleEnterAnimation();
        }
        public virtual void PlayBoostIdleEnterAnimation() { }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !inputBank) return;
            var logic = GetComponent<BoostLogic>();
            if (!inputBank.skill3.down || !logic || !logic.boostAvailable) outer.SetNextStateToMain();
            else if (inputBank.moveVector.sqrMagnitude > 0.01f && skillLocator && skillLocator.utility && skillLocator.utility.skillDef)
                outer.SetNextState(global::RoR2.EntityStateCatalog.InstantiateState(skillLocator.utility.skillDef.activationState));
        }
    }

    /// <summary>The stop after a fast boost: slows the body to a halt, then returns to the main state.</summary>
    public class Brake : global::EntityStates.BaseState
    {
        public float duration = 0.4f;
        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation(duration, false);
        }
        public virtual void PlayAnimation(float duration, bool reverse) { }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                var v = characterMotor.velocity;
                var slowed = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), Vector3.zero, 60f * Time.fixedDeltaTime);
                characterMotor.velocity = new Vector3(slowed.x, v.y, slowed.z);
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
    }
}

namespace HedgehogUtils.Miscellaneous
{
    /// <summary>The death state: plays the death animation and removes the body when its timer ends.</summary>
    public class Death : global::EntityStates.GenericCharacterDeath
    {
        public float duration = 2f;
        public override bool shouldAutoDestroy => false;
        public override void OnEnter()
        {
            base.OnEnter();
            PlayDeathAnimation();
        }
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= duration) DestroyBodyAsapServer();
        }
    }
}

namespace HedgehogUtils.Forms.EntityStates
{
    /// <summary>The transformation: a short wind-up that ends by granting the Super form buff and returning to the main state.</summary>
    public class TransformationBase : global::EntityStates.BaseState
    {
        public float duration = 1f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge < duration) return;
            if (NetworkServer.active) characterBody.AddBuff(Buffs.superFormBuff);
            if (isAuthority) outer.SetNextStateToMain();
        }
    }
}

namespace HedgehogUtils.Launch
{
    /// <summary>The passenger state of a launched body: it rides the launch and does nothing of its own.</summary>
    public class Launched : global::EntityStates.BaseState
    {
        public override global::EntityStates.InterruptPriority GetMinimumInterruptPriority() => global::EntityStates.InterruptPriority.Vehicle;
    }

    /// <summary>A launch in flight: moves by movementVector each step, hurts the attacker's enemies it meets once each, and lets its passenger go at the world or when its time is up.</summary>
    public class LaunchProjectileController : MonoBehaviour
    {
        [NonSerialized] public CharacterBody attacker;
        [NonSerialized] public Vector3 movementVector;
        [NonSerialized] public float damage;
        [NonSerialized] public bool crit;
        public float lifetime = 1.2f;
        [NonSerialized] float age;
        [NonSerialized] readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();

        void FixedUpdate()
        {
            var seat = GetComponent<VehicleSeat>();
            var passenger = seat ? seat.passengerInfo.body : null;
            float dt = Time.fixedDeltaTime;
            age += dt;
            var step = movementVector * dt;
            bool blocked = step.sqrMagnitude > 0f && Physics.Raycast(transform.position, step, step.magnitude + 0.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (!blocked) transform.position += step;
            if (NetworkServer.active && attacker)
            {
                var team = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.None;
                foreach (var collider in Physics.OverlapSphere(transform.position, 2f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    var box = collider.GetComponent<HurtBox>();
                    var health = box ? box.healthComponent : null;
                    if (!health || !health.alive || (passenger && health == passenger.healthComponent) || !hit.Add(health)) continue;
                    if (!FriendlyFireManager.ShouldDirectHitProceed(health, team)) continue;
                    health.TakeDamage(new DamageInfo { attacker = attacker.gameObject, inflictor = gameObject, damage = damage, crit = crit, position = transform.position, procCoefficient = 1f, damageType = DamageTypeCombo.GenericSecondary });
                }
            }
            if (blocked || age >= lifetime) End(seat, passenger);
        }

        void End(VehicleSeat seat, CharacterBody passenger)
        {
            if (seat && seat.hasPassenger) seat.EjectPassenger();
            if (passenger)
            {
                passenger.RemoveBuff(Buffs.launchedBuff);
                if (passenger.healthComponent && !passenger.healthComponent.alive)
                {
                    var death = passenger.GetComponent<CharacterDeathBehavior>();
                    if (death) death.OnDeath();
                }
            }
            Destroy(gameObject);
        }
    }

    public static class LaunchManager
    {
        public static GameObject launchProjectilePrefab;
        public const float launchSpeed = 60f;

        internal static void Create()
        {
            var prefab = PrefabAPI.InstantiateClone(new GameObject("HedgehogLaunchProjectile"), "HedgehogLaunchProjectile", true);
            var rb = prefab.AddComponent<Rigidbody>();
            rb.useGravity = false;
            rb.isKinematic = true;
            prefab.AddComponent<SphereCollider>().radius = 1f;
            prefab.AddComponent<VehicleSeat>().passengerState = new global::EntityStates.SerializableEntityStateType(typeof(Launched));
            var hitbox = new GameObject("Hitbox");
            hitbox.transform.SetParent(prefab.transform, false);
            var group = prefab.AddComponent<HitBoxGroup>();
            group.groupName = "Launch";
            group.hitBoxes = new[] { hitbox.AddComponent<HitBox>() };
            prefab.AddComponent<LaunchProjectileController>();
            launchProjectilePrefab = prefab;
            HedgehogUtilsPlugin.content.networkedObjectPrefabs.Add(new[] { prefab });
        }

        /// <summary>False for a missing or boss body, or one already launched.</summary>
        public static bool TargetCanBeLaunched(CharacterBody target)
            => target && !target.isChampion && !target.HasBuff(Buffs.launchedBuff) && (target.characterMotor || target.rigidbody);

        /// <summary>Seats the target in a new launch flying along the direction from where it is; launchedBuff is on it at once.</summary>
        public static GameObject Launch(CharacterBody target, CharacterBody attacker, Vector3 direction, float damage, bool crit, float speed = launchSpeed)
        {
            if (!NetworkServer.active || !TargetCanBeLaunched(target) || !launchProjectilePrefab) return null;
            var launch = UnityEngine.Object.Instantiate(launchProjectilePrefab, target.corePosition, Util.QuaternionSafeLookRotation(direction));
            var controller = launch.GetComponent<LaunchProjectileController>();
            controller.attacker = attacker;
            controller.movementVector = direction.normalized * speed;
            controller.damage = damage;
            controller.crit = crit;
            launch.GetComponent<VehicleSeat>().AssignPassenger(target.gameObject);
            target.AddBuff(Buffs.launchedBuff);
            NetworkServer.Spawn(launch);
            return launch;
        }
    }
}
