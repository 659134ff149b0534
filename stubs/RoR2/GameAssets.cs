// Stand-in for the game's own assets and content (not the real game): blank placeholders at the paths and
// addresses the plug-in names, in the plainest form its code expects, plus the game's base content pack
// (the buffs, items and projectiles the plug-in looks up), Wwise's AkSoundEngine (which keeps the events
// posted) and RoR2BepInExPack's paths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        /// <summary>
        /// Only the paths filled in by GameAssets.Build resolve here, and any other path gives
        /// null. The game loads its real asset at that path.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object => GameAssets.Get(path) as T;
    }

    internal static class GameAssets
    {
        static Dictionary<string, UnityEngine.Object> assets;
        internal static UnityEngine.Object Get(string path) { Build(); return assets.TryGetValue(path, out var a) ? a : null; }

        static Sprite BlankSprite(string name)
        {
            var texture = new Texture2D(4, 4) { name = name };
            return Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        }

        static GameObject Projectile(string name, float radius)
        {
            var go = Engine.NewPrefab(name);
            go.layer = LayerIndex.projectile.intVal;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TeamFilter>();
            var rb = go.AddComponent<Rigidbody>();
            rb.useGravity = false;
            go.AddComponent<SphereCollider>().radius = radius;
            var ghost = Engine.NewPrefab(name + "Ghost");
            ghost.AddComponent<ProjectileGhostController>();
            ghost.AddComponent<MeshRenderer>();
            go.AddComponent<ProjectileController>().ghostPrefab = ghost;
            go.AddComponent<ProjectileDamage>();
            go.AddComponent<ProjectileSimple>();
            var fx = new GameObject("FX");
            fx.transform.SetParent(go.transform, false);
            fx.AddComponent<ParticleSystem>();
            fx.AddComponent<Light>();
            return go;
        }

        static GameObject Effect(string name, Material material)
        {
            var go = Engine.NewPrefab(name);
            go.AddComponent<EffectComponent>();
            go.AddComponent<VFXAttributes>();
            var child = new GameObject("Particles");
            child.transform.SetParent(go.transform, false);
            child.AddComponent<ParticleSystem>();
            child.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>A plain enemy: it walks by its input bank, takes damage on its hurtbox and dies into the generic death state.</summary>
        static GameObject Enemy(string name)
        {
            var body = Engine.NewPrefab(name);
            body.layer = LayerIndex.enemyBody.intVal;
            body.AddComponent<NetworkIdentity>();
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.radius = 0.6f;
            capsule.height = 2f;
            body.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            var characterBody = body.AddComponent<CharacterBody>();
            characterBody.baseNameToken = "LEMURIAN_BODY_NAME";
            characterBody.baseMaxHealth = 100f;
            characterBody.levelMaxHealth = 30f;
            characterBody.baseDamage = 11f;
            characterBody.baseMoveSpeed = 5f;
            var health = body.AddComponent<HealthComponent>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<CharacterDirection>();
            body.AddComponent<SkillLocator>();
            var machine = body.AddComponent<EntityStateMachine>();
            machine.customName = "Body";
            machine.initialStateType = machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.GenericCharacterMain));
            var death = body.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = machine;
            death.deathState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.GenericCharacterDeath));
            var model = new GameObject("mdl" + name);
            model.transform.SetParent(body.transform, false);
            model.AddComponent<CharacterModel>().body = characterBody;
            var box = new GameObject("HurtBox");
            box.layer = LayerIndex.entityPrecise.intVal;
            box.transform.SetParent(model.transform, false);
            var boxCollider = box.AddComponent<CapsuleCollider>();
            boxCollider.radius = 0.6f;
            boxCollider.height = 2f;
            var hurtBox = box.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.isBullseye = true;
            var group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            hurtBox.hurtBoxGroup = group;
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            return body;
        }

        static GameObject Chest(string name)
        {
            var chest = Engine.NewPrefab(name);
            chest.AddComponent<NetworkIdentity>();
            chest.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1f, 1f);
            // A blank box mesh the size of its collider.
            var box = new Mesh { name = name, vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -0.75f : 0.75f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f)).ToArray() };
            box.RecalculateBounds();
            chest.AddComponent<MeshFilter>().sharedMesh = box;
            chest.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "matChest1" };
            chest.AddComponent<ChestBehavior>();
            chest.AddComponent<PurchaseInteraction>().displayNameToken = "CHEST1_NAME";
            chest.AddComponent<SpecialObjectAttributes>();
            chest.AddComponent<Highlight>();
            return chest;
        }

        static void Build()
        {
            if (assets != null) return;
            assets = new Dictionary<string, UnityEngine.Object>();
            var standard = new Shader("Hopoo Games/Deferred/Standard", "_Color", "_MainTex", "_EmTex", "_EmColor", "_EmPower", "_SpecularStrength", "_SpecularExponent", "_EnableCutout", "_Cutoff", "_Cull", "_NormalTex", "_NormalStrength", "_FresnelRamp", "_FresnelBoost", "_Smoothness");
            var cloud = new Shader("Hopoo Games/FX/Cloud Remap", "_TintColor", "_MainTex", "_RemapTex", "_Cloud1Tex", "_Cloud2Tex", "_Boost", "_AlphaBoost", "_InvFade", "_Cull");
            var overlay = new Shader("Hopoo Games/FX/Cloud Intersection Remap", "_TintColor", "_MainTex", "_RemapTex", "_Boost", "_AlphaBoost", "_InvFade", "_Cull", "_ExternalAlpha");
            Shader.Register(standard); Shader.Register(cloud); Shader.Register(overlay);
            assets["Shaders/Deferred/HGStandard"] = standard;
            assets["RoR2/Base/Shaders/HGStandard.shader"] = standard;
            assets["Materials/matOnHelfire"] = new Material(overlay) { name = "matOnHelfire" };
            var cloudMaterial = new Material(cloud) { name = "matOmniExplosion" };

            var cloak = ScriptableObject.CreateInstance<BuffDef>();
            cloak.name = "bdCloakSpeed";
            cloak.iconSprite = BlankSprite("texBuffCloakSpeedIcon");
            RoR2Content.Buffs.CloakSpeed = cloak;
            assets["BuffDefs/CloakSpeed"] = cloak;

            var magazine = ScriptableObject.CreateInstance<ItemDef>();
            magazine.name = "SecondarySkillMagazine";
            magazine.nameToken = "ITEM_SECONDARYSKILLMAGAZINE_NAME";
            magazine.pickupIconSprite = BlankSprite("texMagazineIcon");
            RoR2Content.Items.SecondarySkillMagazine = magazine;

            var fireball = Projectile("LemurianBigFireball", 0.5f);
            var explosion = fireball.AddComponent<ProjectileImpactExplosion>();
            explosion.blastRadius = 3f;
            assets["Prefabs/Projectiles/LemurianBigFireball"] = fireball;

            var thrown = Projectile("ThrownObjectProjectile", 1f);
            var seat = thrown.AddComponent<VehicleSeat>();
            seat.exitVelocityFraction = 0f;
            thrown.AddComponent<ThrownObjectProjectileController>();
            thrown.GetComponent<Rigidbody>().useGravity = true;
            var landing = thrown.AddComponent<ProjectileImpactExplosion>();
            landing.blastRadius = 4f;
            landing.destroyOnEnemy = true;
            assets["Prefabs/Projectiles/ThrownObjectProjectile"] = thrown;

            var lemurian = Enemy("LemurianBody");
            assets["Prefabs/CharacterBodies/LemurianBody"] = lemurian;
            assets["Prefabs/NetworkedObjects/Chest1"] = Chest("Chest1");

            var huntress = Engine.NewPrefab("HuntressTrackingIndicator");
            var sprite = new GameObject("Sprite");
            sprite.transform.SetParent(huntress.transform, false);
            sprite.AddComponent<SpriteRenderer>().sprite = BlankSprite("texTrackingIndicator");
            var ring = new GameObject("Ring");
            ring.transform.SetParent(huntress.transform, false);
            ring.AddComponent<MeshRenderer>().sharedMaterial = new Material(cloud) { name = "matTrackingIndicator" };
            assets["Prefabs/HuntressTrackingIndicator"] = huntress;

            var crosshair = Engine.NewPrefab("StandardCrosshair");
            crosshair.AddComponent<RectTransform>();
            assets["Prefabs/Crosshair/StandardCrosshair"] = crosshair;

            var omniExplosion = Effect("OmniExplosionVFX", cloudMaterial);
            var merc = Effect("OmniImpactVFXSlashMerc", cloudMaterial);
            Addressables.Register(RoR2BepInExPack.GameAssetPaths.RoR2_Base_Common_VFX.OmniExplosionVFX_prefab, omniExplosion);
            Addressables.Register(RoR2BepInExPack.GameAssetPaths.RoR2_Base_Merc.OmniImpactVFXSlashMerc_prefab, merc);
            Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", standard);

            content = new ContentPack { identifier = "RoR2.BaseContent" };
            content.buffDefs.Add(new[] { cloak });
            content.bodyPrefabs.Add(new[] { lemurian });
            content.itemDefs.Add(new[] { magazine });
            content.projectilePrefabs.Add(new[] { fireball, thrown });
            content.effectDefs.Add(new[]
            {
                new EffectDef { prefab = omniExplosion, prefabName = omniExplosion.name, prefabEffectComponent = omniExplosion.GetComponent<EffectComponent>() },
                new EffectDef { prefab = merc, prefabName = merc.name, prefabEffectComponent = merc.GetComponent<EffectComponent>() }
            });
        }

        internal static ContentPack content;
        internal static ContentPack Content { get { Build(); return content; } }
    }

    /// <summary>The game's own content pack.</summary>
    internal class GameContent : IContentPackProvider
    {
        public string identifier => "RoR2.BaseContent";
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(GameAssets.Content, args.output); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }
}

namespace RoR2BepInExPack.GameAssetPaths
{
    public static class RoR2_Base_Common_VFX { public const string OmniExplosionVFX_prefab = "RoR2/Base/Common/VFX/OmniExplosionVFX.prefab"; }
    public static class RoR2_Base_Merc { public const string OmniImpactVFXSlashMerc_prefab = "RoR2/Base/Merc/OmniImpactVFXSlashMerc.prefab"; }
}

/// <summary>Stand-in for Wwise's sound engine: ids are hashed from event names; events posted are kept, nothing plays.</summary>
public static class AkSoundEngine
{
    static uint lastPlayingId;
    /// <summary>Stand-in only: the events posted, in order, for the host to read and clear.</summary>
    public static readonly List<string> posted = new List<string>();
    /// <summary>
    /// The game object is ignored and ids count up from 1. Wwise plays the event on that object and
    /// gives 0 when posting fails, which never happens here.
    /// </summary>
    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        posted.Add(eventName);
        return ++lastPlayingId;
    }
    public static uint GetIDFromString(string name)
    {
        // FNV-1 over the lower-cased name, as Wwise hashes event names.
        uint hash = 2166136261;
        foreach (char c in name.ToLowerInvariant()) { hash *= 16777619; hash ^= (byte)c; }
        return hash;
    }
    /// <summary>
    /// Both overloads do nothing in this stub. Wwise's own calls stop the sound playing under that
    /// id.
    /// </summary>
    public static void StopPlayingID(uint playingId) { }
    public static void StopPlayingID(uint playingId, int transitionDuration, int curve) { }
}
