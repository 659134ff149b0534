// Stand-in for the game's character parts (not the real game): bodies with buffs and stats, health that
// takes damage and kills at zero, hurtboxes, teams, the motor that moves by velocity with gravity over the
// world, input, masters, models and the death behaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }
    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum ItemIndex { None = -1 }

    public struct TeamMask
    {
        public byte a;
        public static TeamMask all => new TeamMask { a = 0x1F };
        public bool HasTeam(TeamIndex team) => team >= 0 && (a & (1 << (int)team)) != 0;
        public void RemoveTeam(TeamIndex team) { if (team >= 0) a &= (byte)~(1 << (int)team); }
        public static TeamMask GetEnemyTeams(TeamIndex team) { var m = all; m.RemoveTeam(team); m.RemoveTeam(TeamIndex.Neutral); return m; }
        public static TeamMask GetUnprotectedTeams(TeamIndex team) { var m = all; m.RemoveTeam(team); return m; }
    }

    public class TeamComponent : MonoBehaviour
    {
        [SerializeField] TeamIndex team = TeamIndex.None;
        public TeamIndex teamIndex { get => team; set => team = value; }
        public CharacterBody body => GetComponent<CharacterBody>();
    }

    public class TeamFilter : MonoBehaviour
    {
        [SerializeField] TeamIndex team = TeamIndex.None;
        public TeamIndex teamIndex { get => team; set => team = value; }
    }

    public static class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam)
        {
            if (!victim) return false;
            var team = victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamIndex.None;
            // Same-team hits are always blocked unless the attacker has no team; the game lets
            // them through when its friendly-fire mode is on, which this stub never checks.
            return team != attackerTeam || attackerTeam == TeamIndex.None;
        }
        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeam) => ShouldDirectHitProceed(victim, attackerTeam);
    }

    [Serializable]
    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden;
        public EliteDef eliteDef;
        public Sprite iconSprite;
        public bool isElite => eliteDef;
    }
    public class EliteDef : ScriptableObject { }

    public class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken = "", subtitleNameToken = "";
        public BodyIndex bodyIndex = BodyIndex.None;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public GameObject defaultCrosshairPrefab;
        public Transform aimOriginTransform, coreTransform;
        public bool isChampion;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseAcceleration = 80f, baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor, sprintingSpeedMultiplier = 1.45f;
        public int baseJumpCount = 1;
        public float spreadBloomDecayTime = 0.45f;

        [NonSerialized] public float maxHealth, regen, moveSpeed, acceleration, jumpPower, damage, attackSpeed, crit, armor, level = 1f;
        [NonSerialized] public int maxJumpCount = 1;
        [NonSerialized] int[] buffs = new int[0];
        [NonSerialized] bool statsDirty = true;
        [NonSerialized] public bool isSprinting;
        [NonSerialized] public VehicleSeat currentVehicle;
        [NonSerialized] public CharacterMaster master;
        [NonSerialized] public float spreadBloomAngle, aimTimer;

        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Inventory inventory => master ? master.inventory : null;
        public HurtBoxGroup hurtBoxGroup => modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        /// <summary>
        /// Always true here, as if this host owned every body; in the game it holds only for the
        /// client or server with authority over the object.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public bool hasAuthority => true;
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition { get { var c = GetComponent<CapsuleCollider>(); return transform.position + Vector3.down * (c ? c.height * 0.5f : 0f); } }
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        public float radius { get { var c = GetComponent<CapsuleCollider>(); return c ? c.radius : 1f; } }
        public float bestFitRadius { get { var c = GetComponent<CapsuleCollider>(); return c ? Mathf.Max(c.radius, c.height * 0.5f) : 1f; } }

        void Awake() { if (buffs.Length < BuffCatalog.buffCount) Array.Resize(ref buffs, BuffCatalog.buffCount); }
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void Start()
        {
            RecalculateStats();
            var health = healthComponent;
            if (health && health.health <= 0f) health.health = maxHealth;
            onBodyStartGlobal?.Invoke(this);
        }
        void FixedUpdate()
        {
            if (statsDirty) RecalculateStats();
            aimTimer = Mathf.Max(0f, aimTimer - Time.fixedDeltaTime);
            spreadBloomAngle = Mathf.Max(0f, spreadBloomAngle - Time.fixedDeltaTime / Mathf.Max(0.01f, spreadBloomDecayTime));
        }

        int Index(BuffIndex index)
        {
            int i = (int)index;
            if (i >= buffs.Length) Array.Resize(ref buffs, Mathf.Max(i + 1, BuffCatalog.buffCount));
            return i;
        }
        public bool HasBuff(BuffDef def) => def && HasBuff(def.buffIndex);
        public bool HasBuff(BuffIndex index) => index != BuffIndex.None && GetBuffCount(index) > 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public int GetBuffCount(BuffIndex index) => index == BuffIndex.None ? 0 : buffs[Index(index)];
        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }
        public void AddBuff(BuffIndex index)
        {
            if (index == BuffIndex.None) return;
            var def = BuffCatalog.GetBuffDef(index);
            int i = Index(index);
            buffs[i] = def && !def.canStack ? 1 : buffs[i] + 1;
            statsDirty = true;
        }
        public void RemoveBuff(BuffDef def) { if (def) RemoveBuff(def.buffIndex); }
        public void RemoveBuff(BuffIndex index)
        {
            if (index == BuffIndex.None) return;
            int i = Index(index);
            if (buffs[i] > 0) buffs[i]--;
            statsDirty = true;
        }
        public void SetBuffCount(BuffIndex index, int count) { if (index == BuffIndex.None) return; buffs[Index(index)] = Mathf.Max(0, count); statsDirty = true; }
        public IEnumerable<BuffIndex> activeBuffsList
        {
            get { for (int i = 0; i < buffs.Length; i++) if (buffs[i] > 0) yield return (BuffIndex)i; }
        }

        public void MarkAllStatsDirty() => statsDirty = true;
        /// <summary>Recomputes the stats from the base values and level; hooks (R2API's stat hook among them) run around it.</summary>
        public void RecalculateStats() => On.RoR2.CharacterBody.Run(this, BaseRecalculateStats);
        /// <summary>
        /// Builds stats only from base values, level and sprinting; no item or buff changes a stat
        /// here, unlike the game's RecalculateStats, so any other change must come through the stat
        /// hook.
        /// </summary>
        static void BaseRecalculateStats(CharacterBody self)
        {
            self.statsDirty = false;
            float levelUps = self.level - 1f;
            float oldMax = self.maxHealth;
            self.maxHealth = self.baseMaxHealth + self.levelMaxHealth * levelUps;
            self.regen = self.baseRegen + self.levelRegen * levelUps;
            self.moveSpeed = (self.baseMoveSpeed + self.levelMoveSpeed * levelUps) * (self.isSprinting ? self.sprintingSpeedMultiplier : 1f);
            self.acceleration = self.baseAcceleration;
            self.jumpPower = self.baseJumpPower + self.levelJumpPower * levelUps;
            self.damage = self.baseDamage + self.levelDamage * levelUps;
            self.attackSpeed = self.baseAttackSpeed + self.levelAttackSpeed * levelUps;
            self.crit = self.baseCrit + self.levelCrit * levelUps;
            self.armor = self.baseArmor + self.levelArmor * levelUps;
            self.maxJumpCount = self.baseJumpCount;
            var health = self.healthComponent;
            if (health && oldMax > 0f && self.maxHealth > oldMax) health.health += self.maxHealth - oldMax;
        }

        public bool RollCrit() => Util.CheckRoll(crit, master);
        public void AddSpreadBloom(float value) => spreadBloomAngle = Mathf.Min(1f, spreadBloomAngle + value);
        public void SetAimTimer(float duration) => aimTimer = Mathf.Max(aimTimer, duration);
    }


    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public TeamIndex teamIndex = TeamIndex.Player;
        [NonSerialized] public GameObject bodyInstanceObject;
    }
    public class PlayerCharacterMasterController : MonoBehaviour { }

    public class HealthComponent : MonoBehaviour
    {
        [NonSerialized] public float health;
        [NonSerialized] bool killed;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f && !killed;
        public float fullHealth => body ? body.maxHealth : 100f;
        public float combinedHealthFraction => health / Mathf.Max(1f, fullHealth);

        /// <summary>Takes health (armor reduces it as in the game), kills at zero, raises the damage and death events; hooks run around it.</summary>
        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Run(this, damageInfo, BaseTakeDamage);
        static void BaseTakeDamage(HealthComponent self, DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !self.alive || damageInfo == null) return;
            if (damageInfo.rejected) return;
            // Armor and crit are the only modifiers; no shield or barrier absorbs any of the
            // damage first, as they do in the game's HealthComponent.
            float damage = damageInfo.damage;
            var body = self.body;
            if (body)
            {
                float armor = body.armor;
                damage *= armor >= 0f ? 1f - armor / (armor + 100f) : 2f - 100f / (100f - armor);
            }
            if (damageInfo.crit) damage *= 2f;
            damage = Mathf.Max(1f, damage);
            float before = self.health;
            self.health -= damage;
            if (damageInfo.force != Vector3.zero) self.TakeDamageForce(damageInfo.force, false, false);
            var report = new DamageReport(damageInfo, self, damage, before);
            GlobalEventManager.RaiseDamageDealt(report);
            if (self.health <= 0f) self.Die(report);
        }

        void Die(DamageReport report)
        {
            if (killed) return;
            health = 0f;
            killed = true;
            GlobalEventManager.RaiseDeath(report);
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            else if (!body) Destroy(gameObject);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            var info = new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = health, position = transform.position, damageType = damageType };
            health = 0f;
            Die(new DamageReport(info, this, info.damage, info.damage));
        }

        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            var motor = body ? body.characterMotor : null;
            if (motor)
            {
                motor.velocity += force / Mathf.Max(1f, motor.mass);
                if (disableAirControlUntilCollision) motor.disableAirControlUntilCollision = true;
                return;
            }
            var rb = GetComponent<Rigidbody>();
            if (rb) rb.velocity += force / Mathf.Max(1f, rb.mass);
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex => healthComponent && healthComponent.body ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        [SerializeField] int deactivatorCounter;
        public int hurtBoxesDeactivatorCounter
        {
            get => deactivatorCounter;
            set
            {
                deactivatorCounter = value;
                foreach (var h in hurtBoxes) if (h && h.collider) h.collider.enabled = deactivatorCounter <= 0;
            }
        }
    }

    public class HitBox : MonoBehaviour { }
    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName = "";
        public HitBox[] hitBoxes = new HitBox[0];
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection;
        public float mass = 100f, airControl = 0.25f;
        public bool disableAirControlUntilCollision, isFlying, useGravity = true;
        [NonSerialized] public bool isGrounded;
        [NonSerialized] public int jumpCountValue;
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>() ?? gameObject.AddComponent<KinematicCharacterMotor>();
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool hasEffectiveAuthority => true;


        /// <summary>
        /// Moves the transform directly and finds ground with one short raycast against the world
        /// layer, with no collision against walls or other bodies; the game's motor resolves
        /// movement through the kinematic controller's collision solving.
        /// </summary>
        void FixedUpdate()
        {
            var motor = Motor;
            float dt = Time.fixedDeltaTime;
            // With movement solving off the body does not move at all here; in the game that
            // switch only stops collision solving, and the motor keeps moving through obstacles.
            if (!motor.movementSolving) return;
            var b = body;
            float speed = b ? b.moveSpeed : 7f;
            var target = new Vector3(moveDirection.x, 0f, moveDirection.z) * speed;
            var horizontal = new Vector3(velocity.x, 0f, velocity.z);
            float accel = (b ? b.acceleration : 80f) * (isGrounded ? 1f : (disableAirControlUntilCollision ? 0f : airControl));
            horizontal = Vector3.MoveTowards(horizontal, target, accel * dt);
            velocity = new Vector3(horizontal.x, isFlying ? moveDirection.y * speed : velocity.y, horizontal.z);
            if (!isFlying && useGravity && !isGrounded) velocity.y += Physics.gravity.y * dt;
            transform.position += velocity * dt;
            bool wasGrounded = isGrounded;
            isGrounded = false;
            if (motor.groundSolving && !isFlying && velocity.y <= 0.01f)
            {
                var foot = b ? b.footPosition : transform.position;
                var offset = transform.position - foot;
                if (Physics.Raycast(foot + Vector3.up * 1f, Vector3.down, out var hit, 1.05f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    transform.position = hit.point + offset;
                    velocity.y = 0f;
                    isGrounded = true;
                    jumpCountValue = 0;
                    disableAirControlUntilCollision = false;
                }
            }
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;
        public float turnSpeed = 360f;
        [SerializeField] Vector3 forwardValue = Vector3.forward;
        public Vector3 forward
        {
            get => forwardValue;
            set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) forwardValue = value.normalized; if (targetTransform) targetTransform.rotation = Quaternion.LookRotation(forwardValue); }
        }
        void Update()
        {
            if (moveVector.sqrMagnitude > 1e-6f) forward = Vector3.RotateTowards(forwardValue, moveVector, turnSpeed * Mathf.Deg2Rad * Time.deltaTime, 0f);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            bool wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector;
        [SerializeField] Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set { if (value.sqrMagnitude > 1e-8f) aim = value.normalized; } }
        public Vector3 aimOrigin
        {
            get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; }
        }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
        public bool normalizeToFloor;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
        [NonSerialized] public readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();
        void Awake() { if (!body) body = GetComponentInParent<CharacterBody>(); }
        /// <summary>Puts each renderer info's default material on its renderer, as the game does when a skin changes.</summary>
        void Start()
        {
            foreach (var info in baseRendererInfos)
                if (info.renderer) info.renderer.sharedMaterial = info.defaultMaterial;
        }
    }
    public class ItemDisplayRuleSet : ScriptableObject
    {
        public ItemDisplayRule[] rules = new ItemDisplayRule[0];
    }
    [Serializable]
    public struct ItemDisplayRule
    {
        public GameObject followerPrefab;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public int FindChildIndex(string name) => Array.FindIndex(transformPairs, p => p.name == name);
        public Transform FindChild(string name) { int i = FindChildIndex(name); return i >= 0 ? transformPairs[i].transform : null; }
        public Transform FindChild(int index) => index >= 0 && index < transformPairs.Length ? transformPairs[index].transform : null;
    }

    public class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString = "";
        [NonSerialized] public int footstepCount;
        /// <summary>Plays a footstep at the named child; hooks run around it. The stand-in counts it and plays nothing.</summary>
        public void Footstep(string childName, GameObject footstepEffect) => On.RoR2.FootstepHandler.Run(this, childName, footstepEffect, (self, c, e) =>
        {
            self.footstepCount++;
            if (!string.IsNullOrEmpty(self.baseFootstepString)) Util.PlaySound(self.baseFootstepString, self.gameObject);
        });
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public Transform cameraPivotTransform;
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        /// <summary>Sends the death state machine to the death state and the others to idle; hooks run around it.</summary>
        public void OnDeath() => On.RoR2.CharacterDeathBehavior.Run(this, self =>
        {
            if (self.deathStateMachine && self.deathState.stateType != null)
                self.deathStateMachine.SetNextState(EntityStateCatalog.InstantiateState(self.deathState));
            foreach (var machine in self.idleStateMachine) if (machine) machine.SetNextState(new Idle());
            var health = self.GetComponent<HealthComponent>();
            if (health && health.alive) health.health = 0f;
        });
    }

    public class Inventory : MonoBehaviour
    {
        [NonSerialized] int[] items = new int[0];
        public int GetItemCount(ItemDef def) => def ? GetItemCount(def.itemIndex) : 0;
        public int GetItemCount(ItemIndex index) => index >= 0 && (int)index < items.Length ? items[(int)index] : 0;
        public void GiveItem(ItemDef def, int count = 1) { if (def) GiveItem(def.itemIndex, count); }
        public void GiveItem(ItemIndex index, int count = 1)
        {
            if (index < 0) return;
            if ((int)index >= items.Length) Array.Resize(ref items, (int)index + 1);
            items[(int)index] = Mathf.Max(0, items[(int)index] + count);
            foreach (var body in CharacterBody.readOnlyInstancesList) if (body.inventory == this) body.MarkAllStatsDirty();
        }
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken = "";
        public Sprite pickupIconSprite;
    }
}

namespace KinematicCharacterController
{
    /// <summary>Stand-in for the character controller's motor: teleports and switches the body's collision and solving.</summary>
    public class KinematicCharacterMotor : MonoBehaviour
    {
        [NonSerialized] internal bool capsuleCollisions = true, movementSolving = true, groundSolving = true;
        /// <summary>
        /// bypassInterpolation is ignored and only the transform is set, unlike the kinematic
        /// controller, which updates its own tracked position and uses the flag to skip
        /// interpolation.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
        public void SetCapsuleCollisionsActivation(bool active)
        {
            capsuleCollisions = active;
            var capsule = GetComponent<CapsuleCollider>();
            if (capsule) capsule.enabled = active;
        }
        public void SetMovementCollisionsSolvingActivation(bool active) => movementSolving = active;
        public void SetGroundSolvingActivation(bool active) => groundSolving = active;
    }
}
