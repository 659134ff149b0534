// Stand-in for the game's entity states and skills (not the real game): state machines that run states,
// the character main state turning input into movement, jumps and skills, and skills that check stock and
// cooldown and set their state on their named machine.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public string typeName;
        public SerializableEntityStateType(Type stateType) { typeName = stateType?.AssemblyQualifiedName ?? ""; }
        public SerializableEntityStateType(string typeName) { this.typeName = typeName; }
        public Type stateType
        {
            get => string.IsNullOrEmpty(typeName) ? null : Type.GetType(typeName);
            set => typeName = value?.AssemblyQualifiedName ?? "";
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; set; }
        public float age { get; set; }
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;
        public CharacterMotor characterMotor => outer ? outer.GetComponent<CharacterMotor>() : null;
        public CharacterDirection characterDirection => outer ? outer.GetComponent<CharacterDirection>() : null;
        public InputBankTest inputBank => outer ? outer.GetComponent<InputBankTest>() : null;
        public Rigidbody rigidbody => outer ? outer.GetComponent<Rigidbody>() : null;
        public ModelLocator modelLocator => outer ? outer.GetComponent<ModelLocator>() : null;
        public HealthComponent healthComponent => outer ? outer.GetComponent<HealthComponent>() : null;
        public SkillLocator skillLocator => outer ? outer.GetComponent<SkillLocator>() : null;
        public TeamComponent teamComponent => outer ? outer.GetComponent<TeamComponent>() : null;
        public CameraTargetParams cameraTargetParams => outer ? outer.GetComponent<CameraTargetParams>() : null;
        /// <summary>
        /// Always true in this stub, for every state and object, unlike the game, where isAuthority
        /// is true only on the side that holds network authority for the object.
        /// </summary>
        public bool isAuthority => true;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        public static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;
        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (body) { attackSpeedStat = body.attackSpeed; damageStat = body.damage; critStat = body.crit; moveSpeedStat = body.moveSpeed; }
        }
        public bool isGrounded => !characterMotor || characterMotor.isGrounded;
        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        public TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;
        public bool RollCrit() => characterBody && characterBody.RollCrit();
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class Idle : EntityState { }
    public class Uninitialized : EntityState { }
    public class FrozenState : BaseState { }

    public class BaseCharacterMain : BaseState
    {
        public bool hasCharacterMotor => characterMotor;
        public bool hasCharacterDirection => characterDirection;
    }

    /// <summary>The main state of a character: moves by the input bank, jumps, sprints, and fires held skills.</summary>
    public class GenericCharacterMain : BaseCharacterMain
    {
        protected bool jumpInputReceived, sprintInputReceived;
        protected Vector3 moveVector, aimDirection;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }
        public virtual void GatherInputs()
        {
            var bank = inputBank;
            if (!bank) return;
            moveVector = bank.moveVector;
            aimDirection = bank.aimDirection;
            jumpInputReceived = bank.jump.justPressed;
            sprintInputReceived = bank.sprint.down;
        }
        public virtual void HandleMovements()
        {
            if (hasCharacterMotor) characterMotor.moveDirection = moveVector;
            if (hasCharacterDirection) characterDirection.moveVector = moveVector;
            var body = characterBody;
            if (body && body.isSprinting != sprintInputReceived) { body.isSprinting = sprintInputReceived; body.RecalculateStats(); }
            if (jumpInputReceived && hasCharacterMotor && body && characterMotor.jumpCountValue < body.maxJumpCount) ProcessJump();
        }
        public virtual void ProcessJump()
        {
            var motor = characterMotor;
            motor.velocity.y = characterBody.jumpPower;
            motor.isGrounded = false;
            motor.jumpCountValue++;
        }
        public virtual void PerformInputs()
        {
            var locator = skillLocator;
            var bank = inputBank;
            if (!locator || !bank) return;
            Fire(locator.primary, bank.skill1);
            Fire(locator.secondary, bank.skill2);
            Fire(locator.utility, bank.skill3);
            Fire(locator.special, bank.skill4);
        }
        void Fire(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef || !button.down) return;
            if (skill.skillDef.mustKeyPress && !button.justPressed) return;
            if (CanExecuteSkill(skill)) skill.ExecuteIfReady();
        }
        public virtual bool CanExecuteSkill(GenericSkill skill) => true;
    }

    /// <summary>The base death state: the body stops, and the server removes it once the state decides.</summary>
    public class GenericCharacterDeath : BaseState
    {
        public virtual bool shouldAutoDestroy => true;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) { characterMotor.moveDirection = Vector3.zero; }
            var group = characterBody ? characterBody.hurtBoxGroup : null;
            if (group) group.hurtBoxesDeactivatorCounter++;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && shouldAutoDestroy && fixedAge >= 4f) DestroyBodyAsapServer();
        }
        public void DestroyBodyAsapServer()
        {
            if (NetworkServer.active && gameObject) UnityEngine.Object.Destroy(gameObject);
        }
        public void DestroyModel()
        {
            var model = GetModelTransform();
            if (model) UnityEngine.Object.Destroy(model.gameObject);
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace RoR2
{

    public static class EntityStateCatalog
    {
        internal static readonly HashSet<Type> stateTypes = new HashSet<Type>();
        public static EntityStates.EntityState InstantiateState(EntityStates.SerializableEntityStateType type) => InstantiateState(type.stateType);
        public static EntityStates.EntityState InstantiateState(Type type) => type == null ? null : (EntityStates.EntityState)Activator.CreateInstance(type);
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public EntityStates.SerializableEntityStateType initialStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
        public EntityStates.SerializableEntityStateType mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
        [NonSerialized] public EntityStates.EntityState state;
        [NonSerialized] public EntityStates.EntityState nextState;
        [NonSerialized] public bool destroying;

        public static EntityStateMachine FindByCustomName(GameObject obj, string customName)
        {
            if (!obj) return null;
            foreach (var machine in obj.GetComponents<EntityStateMachine>()) if (machine.customName == customName) return machine;
            return null;
        }

        void Awake() { state = new EntityStates.Uninitialized { outer = this }; }
        void Start()
        {
            if (nextState == null && state is EntityStates.Uninitialized) SetState(EntityStateCatalog.InstantiateState(initialStateType) ?? new EntityStates.Idle());
        }
        public void SetNextState(EntityStates.EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }
        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType) ?? new EntityStates.Idle());
        public bool CanInterruptState(EntityStates.InterruptPriority priority) => (nextState ?? state).GetMinimumInterruptPriority() <= priority;
        public bool SetInterruptState(EntityStates.EntityState newState, EntityStates.InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newState);
            return true;
        }
        public void SetState(EntityStates.EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            var old = state;
            if (old != null && !(old is EntityStates.Uninitialized)) old.OnExit();
            state = newState;
            newState.OnEnter();
        }
        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
        void Update()
        {
            if (nextState != null) SetState(nextState);
            state?.Update();
        }
        void OnDestroy()
        {
            destroying = true;
            if (state != null && !(state is EntityStates.Uninitialized)) state.OnExit();
            state = null;
        }
    }


    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName = "";
        public SkillFamily _skillFamily;
        [NonSerialized] SkillDef overrideDef;
        [NonSerialized] public float rechargeStopwatch;
        [NonSerialized] int stockValue = -1;
        [NonSerialized] public float cooldownScale = 1f, flatCooldownReduction;
        [NonSerialized] public int bonusStockFromBody;
        public SkillFamily skillFamily => _skillFamily;
        /// <summary>The skill the body has: an override, or the variant picked for the loadout (the first unless set).</summary>
        public SkillDef skillDef => overrideDef ? overrideDef : _skillFamily ? _skillFamily.SelectedSkillDef : null;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        public string skillNameToken => skillDef ? skillDef.skillNameToken : "";
        public string skillDescriptionToken => skillDef ? skillDef.skillDescriptionToken : "";
        public Sprite icon => skillDef ? skillDef.icon : null;
        public int maxStock => skillDef ? skillDef.baseMaxStock + bonusStockFromBody + StockFromItems() : 1;
        int StockFromItems()
        {
            var body = characterBody;
            if (!body || !body.inventory || !body.skillLocator || body.skillLocator.secondary != this) return 0;
            return body.inventory.GetItemCount(RoR2Content.Items.SecondarySkillMagazine);
        }
        public int stock { get { if (stockValue < 0) stockValue = maxStock; return stockValue; } set => stockValue = Mathf.Clamp(value, 0, Mathf.Max(maxStock, value)); }
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float finalRechargeInterval => Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction);
        public bool IsReady() => skillDef && stock >= skillDef.requiredStock;
        /// <summary>Fires the skill when it has the stock and its machine accepts the interrupt; hooks run around it.</summary>
        public bool ExecuteIfReady() => On.RoR2.GenericSkill.Run(this, self => self.BaseExecuteIfReady());
        bool BaseExecuteIfReady()
        {
            var def = skillDef;
            if (!def || !IsReady()) return false;
            var machine = stateMachine;
            if (!machine) return false;
            var next = EntityStateCatalog.InstantiateState(def.activationState);
            if (next is EntityStates.BaseSkillState skillState) skillState.activatorSkillSlot = this;
            if (!machine.SetInterruptState(next, def.interruptPriority)) return false;
            stock -= def.stockToConsume;
            if (def.cancelSprintingOnActivation && characterBody) characterBody.isSprinting = false;
            if (def.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
            return true;
        }
        public void RunRecharge(float dt)
        {
            if (stock >= maxStock || baseRechargeInterval <= 0f) { rechargeStopwatch = 0f; if (stock < maxStock && skillDef && skillDef.baseRechargeInterval <= 0f) stockValue = maxStock; return; }
            rechargeStopwatch += dt;
            if (rechargeStopwatch >= finalRechargeInterval) { rechargeStopwatch = 0f; stockValue = Mathf.Min(maxStock, stock + (skillDef ? skillDef.rechargeStock : 1)); }
        }
        void FixedUpdate() => RunRecharge(Time.fixedDeltaTime);
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName = "", skillNameToken = "", skillDescriptionToken = "";
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public EntityStates.SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public EntityStates.InterruptPriority interruptPriority = EntityStates.InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool isCombatSkill = true, cancelSprintingOnActivation = true, canceledFromSprinting, forceSprintDuringState, fullRestockOnAssign = true;
        public bool beginSkillCooldownOnSkillEnd, resetCooldownTimerOnUse, mustKeyPress;
        public int skillIndex = -1;
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        /// <summary>Stand-in only: the variant a loadout picked; the default when unset.</summary>
        public int selectedVariantIndex = -1;
        public SkillDef defaultSkillDef => variants.Length > defaultVariantIndex ? variants[defaultVariantIndex].skillDef : null;
        public SkillDef SelectedSkillDef => selectedVariantIndex >= 0 && selectedVariantIndex < variants.Length ? variants[selectedVariantIndex].skillDef : defaultSkillDef;
    }
}
