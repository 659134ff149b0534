// Stand-in for the game's combat and effects (not the real game): damage info and reports, the damage and
// death events, blast attacks on enemy hurtboxes in a radius, searches that filter hurtboxes by team,
// distance and angle, effects spawned from their prefabs, overlays, highlights and indicators that hold
// their values, BurnEffectController's burn overlay, and Util.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags] public enum DamageType : uint { Generic = 0 }
    [Flags] public enum DamageTypeExtended : uint { Generic = 0 }
    [Flags] public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Special = 8 }
    public enum DamageColorIndex : byte { Default }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        /// <summary>Stand-in only: the modded damage types R2API's DamageAPI adds, one bit each.</summary>
        internal ulong moddedMask;
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource; moddedMask = 0;
        }
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) { a.damageType |= b; return a; }
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
    }

    public struct ProcChainMask { public uint mask; }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public bool canRejectForce = true;
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Burn = 1 }
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public GameObject attacker;
        public CharacterBody attackerBody, victimBody;
        public HealthComponent victim;
        public TeamIndex attackerTeamIndex, victimTeamIndex;
        public float damageDealt, combinedHealthBeforeDamage;
        public DotController.DotIndex dotType;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            victimBody = victim ? victim.body : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            dotType = damageInfo.dotIndex;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager instanceValue;
        public static GlobalEventManager instance
        {
            get { if (!instanceValue) instanceValue = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>(); return instanceValue; }
        }
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        /// <summary>
        /// The stub raises the event only through this helper, while the game fires it from its own
        /// damage handling.
        /// </summary>
        internal static void RaiseDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void RaiseDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
        /// <summary>The on-hit item procs; the stand-in has no items that proc.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        /// <summary>
        /// This body is empty in the stub, whereas the game's OnHitAll applies the item effects
        /// that trigger on any hit, so nothing happens here beyond the call itself.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        static LayerIndex L(int i, string name) => new LayerIndex { intVal = i };
        public static readonly LayerIndex world = L(11, "World");
        public static readonly LayerIndex projectile = L(14, "Projectile");
        public static readonly LayerIndex playerBody = L(17, "PlayerBody");
        public static readonly LayerIndex enemyBody = L(18, "EnemyBody");
        public static readonly LayerIndex entityPrecise = L(22, "EntityPrecise");
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct Result { public int hitCount; public HitPoint[] hitPoints; }
        public struct HitPoint { public HurtBox hurtBox; public Vector3 hitPosition; public float distanceSqr; }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, procCoefficient = 1f, baseForce;
        public bool crit, canRejectForce = true;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public AttackerFiltering attackerFiltering;
        public ProcChainMask procChainMask;
        public EffectIndex impactEffect = EffectIndex.Invalid;

        /// <summary>Hits each enemy health component with a hurtbox in the radius once, with falloff, on the server.</summary>
        public Result Fire()
        {
            var hits = new List<HitPoint>();
            // On a client the stub returns no hits and deals no damage, while the game's
            // BlastAttack sends the blast to the server to be applied there.
            if (!NetworkServer.active) return new Result { hitPoints = new HitPoint[0] };
            var seen = new HashSet<HealthComponent>();
            foreach (var collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = collider.GetComponent<HurtBox>();
                if (!hurtBox || !hurtBox.healthComponent || !seen.Add(hurtBox.healthComponent)) continue;
                var health = hurtBox.healthComponent;
                bool self = attacker && health.gameObject == attacker;
                if (self && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
                if (!(self && attackerFiltering == AttackerFiltering.AlwaysHitSelf) && !FriendlyFireManager.ShouldSplashHitProceed(health, teamIndex)) continue;
                var point = collider.ClosestPoint(position);
                float distanceSqr = (point - position).sqrMagnitude;
                hits.Add(new HitPoint { hurtBox = hurtBox, hitPosition = point, distanceSqr = distanceSqr });
            }
            // The stub never spawns impactEffect at the hit points and never applies dotIndex,
            // whereas the game's blast attack spawns the set impact effect on each hit.
            foreach (var hit in hits)
            {
                float fraction = Mathf.Sqrt(hit.distanceSqr) / Mathf.Max(radius, 0.01f);
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(fraction) : falloffModel == FalloffModel.SweetSpot ? (fraction < 0.25f ? 1f : 0.5f) : 1f;
                var direction = (hit.hitPosition - position).normalized;
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit, position = hit.hitPosition,
                    force = direction * baseForce * falloff + bonusForce * falloff, procCoefficient = procCoefficient,
                    damageType = damageType, damageColorIndex = damageColorIndex, procChainMask = procChainMask, canRejectForce = canRejectForce
                };
                hit.hurtBox.healthComponent.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, hit.hurtBox.healthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(info, hit.hurtBox.healthComponent.gameObject);
            }
            return new Result { hitCount = hits.Count, hitPoints = hits.ToArray() };
        }
    }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }
    public enum EffectIndex { Invalid = -1 }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public Vector3 searchOrigin, searchDirection;
        public SortMode sortMode = SortMode.Distance;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, minAngleFilter, maxAngleFilter = 180f;
        public QueryTriggerInteraction queryTriggerInteraction;
        List<(HurtBox box, float distance, float dot)> candidates = new List<(HurtBox, float, float)>();

        /// <summary>Collects the main hurtboxes of live bodies on the filtered teams within the distance and angle limits.</summary>
        public void RefreshCandidates()
        {
            candidates.Clear();
            float minDot = Mathf.Cos(Mathf.Clamp(maxAngleFilter, 0f, 180f) * Mathf.Deg2Rad);
            float maxDot = Mathf.Cos(Mathf.Clamp(minAngleFilter, 0f, 180f) * Mathf.Deg2Rad);
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if (!teamMaskFilter.HasTeam(body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None)) continue;
                var group = body.hurtBoxGroup;
                var box = group ? group.mainHurtBox : null;
                if (!box || !box.collider || !box.collider.enabled) continue;
                var offset = box.transform.position - searchOrigin;
                float distance = offset.magnitude;
                if (distance < minDistanceFilter || distance > maxDistanceFilter) continue;
                float dot = distance > 1e-4f && searchDirection.sqrMagnitude > 0f ? Vector3.Dot(offset / distance, searchDirection.normalized) : 1f;
                if (dot < minDot - 1e-5f || dot > maxDot + 1e-5f) continue;
                if (filterByLoS && Physics.Raycast(searchOrigin, offset, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                candidates.Add((box, distance, dot));
            }
            switch (sortMode)
            {
                case SortMode.Distance: candidates = candidates.OrderBy(c => c.distance).ToList(); break;
                case SortMode.Angle: candidates = candidates.OrderByDescending(c => c.dot).ToList(); break;
                case SortMode.DistanceAndAngle: candidates = candidates.OrderBy(c => c.distance * (2f - c.dot)).ToList(); break;
            }
        }
        public void FilterOutGameObject(GameObject go) => candidates.RemoveAll(c => c.box.healthComponent && c.box.healthComponent.gameObject == go);
        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.box).ToArray();
    }

    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.Collide;
        List<HurtBox> candidates = new List<HurtBox>();
        public SphereSearch RefreshCandidates()
        {
            candidates = Physics.OverlapSphere(origin, radius, mask, queryTriggerInteraction).Select(c => c.GetComponent<HurtBox>()).Where(h => h).ToList();
            return this;
        }
        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask teamMask) { candidates.RemoveAll(h => !teamMask.HasTeam(h.teamIndex)); return this; }
        public HurtBox[] GetHurtBoxes() => candidates.ToArray();
        public void GetHurtBoxes(List<HurtBox> dest) => dest.AddRange(candidates);
    }

    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = Color.white;
        public GameObject rootObject;
        public short modelChildIndex = -1;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectComponent prefabEffectComponent;
        public string prefabName = "";
        public VFXAttributes prefabVfxAttributes;
        public string spawnSoundEventName = "";
        public EffectIndex index = EffectIndex.Invalid;
    }

    public class EffectComponent : MonoBehaviour
    {
        [NonSerialized] public EffectData effectData;
        public string soundName = "";
        public bool applyScale, parentToReferencedTransform, positionAtReferencedTransform, disregardZScale;
        void Start()
        {
            if (effectData != null && effectData.rootObject)
            {
                Transform target = effectData.rootObject.transform;
                if (effectData.modelChildIndex >= 0)
                {
                    var model = effectData.rootObject.GetComponent<ModelLocator>();
                    var locator = model && model.modelTransform ? model.modelTransform.GetComponent<ChildLocator>() : null;
                    if (locator && locator.FindChild(effectData.modelChildIndex)) target = locator.FindChild(effectData.modelChildIndex);
                }
                if (positionAtReferencedTransform) { transform.position = target.position; transform.rotation = target.rotation; }
                if (parentToReferencedTransform) transform.SetParent(target, true);
            }
            if (applyScale && effectData != null) transform.localScale = new Vector3(effectData.scale, effectData.scale, disregardZScale ? 1f : effectData.scale);
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }
        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public bool DoNotPool;
    }

    public static class EffectManager
    {
        /// <summary>
        /// The transmit flag is ignored in this stub: the effect is only created locally, whereas
        /// the game's EffectManager also sends it to other clients when transmit is true.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            if (EffectCatalog.FindEffectDef(effectPrefab) == null) { Debug.LogError("EffectManager: effect prefab " + effectPrefab.name + " is not registered in the EffectCatalog."); return; }
            var instance = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var component = instance.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData.Clone();
            else if (effectData.scale != 1f) instance.transform.localScale = Vector3.one * effectData.scale;
        }
        public static void SpawnEffect(EffectIndex index, EffectData effectData, bool transmit) { var def = EffectCatalog.GetEffectDef(index); if (def != null) SpawnEffect(def.prefab, effectData, transmit); }
        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit) => SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) => SimpleEffect(effectPrefab, hitPos, Util.QuaternionSafeLookRotation(normal), transmit);
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        [NonSerialized] float age;
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    public class Tracer : MonoBehaviour
    {
        public float speed = 1f, length = 1f;
    }

    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor { interactive, teleporter, pickup, custom, unavailable }
        public Color CustomColor;
        public HighlightColor highlightColor;
        public Renderer targetRenderer;
        public float strength = 1f;
        public bool isOn;
    }

    /// <summary>A visualizer that follows a target while active: built from its prefab, moved each step, removed when hidden.</summary>
    public class Indicator
    {
        static readonly List<Indicator> live = new List<Indicator>();
        static Indicator() { Engine.onPhysicsStep += () => { foreach (var i in live.ToArray()) i.Refresh(); }; }
        public GameObject owner, visualizerPrefab, visualizerInstance;
        Transform target;
        bool activeValue;
        public Indicator(GameObject owner, GameObject visualizerPrefab) { this.owner = owner; this.visualizerPrefab = visualizerPrefab; }
        public bool hasVisualizer => visualizerInstance;
        public bool active { get => activeValue; set { activeValue = value; if (value) { if (!live.Contains(this)) live.Add(this); } else live.Remove(this); Refresh(); } }
        public Transform targetTransform { get => target; set { target = value; Refresh(); } }
        void Refresh()
        {
            bool show = activeValue && target && visualizerPrefab;
            if (show && !visualizerInstance) visualizerInstance = UnityEngine.Object.Instantiate(visualizerPrefab, target.position, Quaternion.identity);
            if (visualizerInstance) visualizerInstance.SetActive(show);
            if (show) visualizerInstance.transform.position = target.position;
        }
    }

    public class TemporaryOverlayInstance
    {
        public Material originalMaterial, materialInstance;
        public bool destroyComponentOnEnd, transmit, animateShaderAlpha;
        public CharacterModel inspectorCharacterModel;
        public AnimationCurve alphaCurve;
        public float duration = 1f, stopwatch;
        public GameObject gameObject;
        public bool isActive;
        public void Start()
        {
            materialInstance = originalMaterial ? new Material(originalMaterial) : null;
            isActive = true;
            if (inspectorCharacterModel && !inspectorCharacterModel.temporaryOverlays.Contains(this)) inspectorCharacterModel.temporaryOverlays.Add(this);
            TemporaryOverlayManager.active.Add(this);
        }
        public void Destroy()
        {
            isActive = false;
            if (inspectorCharacterModel) inspectorCharacterModel.temporaryOverlays.Remove(this);
            TemporaryOverlayManager.active.Remove(this);
        }
        internal void Step(float dt)
        {
            stopwatch += dt;
            if (animateShaderAlpha && alphaCurve != null && materialInstance) materialInstance.SetFloat("_ExternalAlpha", alphaCurve.Evaluate(stopwatch / Mathf.Max(0.0001f, duration)));
            if (destroyComponentOnEnd && stopwatch >= duration) Destroy();
        }
    }

    public static class TemporaryOverlayManager
    {
        internal static readonly List<TemporaryOverlayInstance> active = new List<TemporaryOverlayInstance>();
        static TemporaryOverlayManager() { Engine.onPhysicsStep += () => { foreach (var o in active.ToArray()) o.Step(Time.fixedDeltaTime); }; }
        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject) => new TemporaryOverlayInstance { gameObject = gameObject };
    }

    public static class TrajectoryAimAssist
    {
        /// <summary>
        /// An empty body: the stub leaves aimRay unchanged, whereas the game bends the ray to help
        /// aim the projectile at a target.
        /// </summary>
        public static void ApplyTrajectoryAimAssist(ref Ray aimRay, GameObject projectilePrefab, GameObject owner, float scale = 1f) { }
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0;
            return AkSoundEngine.PostEvent(soundString, gameObject);
        }
        /// <summary>
        /// The RTPC name and value are dropped in this stub and only the event is posted, whereas
        /// the game also sets that RTPC on the object.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject, string rtpcName, float rtpcValue) => PlaySound(soundString, gameObject);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) => forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;
        public static GameObject FindNetworkObject(NetworkInstanceId id) => ClientScene.FindLocalObject(id);
        /// <summary>
        /// The master argument is ignored, so luck never changes the roll here, whereas the game's
        /// CheckRoll rerolls by the master's luck.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) => percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;
    }
}

namespace RoR2
{
    public class BurnEffectController : UnityEngine.MonoBehaviour
    {
        public class EffectParams
        {
            public UnityEngine.Material overlayMaterial;
        }
        public static EffectParams normalEffect = new EffectParams { overlayMaterial = new UnityEngine.Material(UnityEngine.Shader.Find("Hopoo Games/FX/Cloud Intersection Remap")) { name = "matOnFire" } };
    }
}
