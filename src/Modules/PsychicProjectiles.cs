/*
 * Builds, at load, every projectile prefab and visual effect prefab for the psychic attacks, and
 * hands them out as two bundles: one for the normal form and one for the super form. Create runs
 * Build twice, the second time with SilverColors.gold set. After each pass, Snapshot copies the
 * static working fields into a Set, and Restore finally writes the normal bundle back into those
 * fields. Build clones the LemurianBigFireball projectile into blast, orb, knife and ball prefabs,
 * strips its visuals and attaches ghosts built in code. The impact, slap, muzzle, hand and charge
 * effects are assembled from particle systems, lights and generated textures. Callers pick a
 * bundle through For, either by body or by flag.
 */
using HG;
using System;
using System.Reflection;
using R2API;
using static R2API.DamageAPI;
using RoR2;
using RoR2BepInExPack;
using RoR2.Projectile;
using SilverTheHedgehog.Components;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SilverTheHedgehog.Modules {
    internal static class PsychicProjectiles {
        /// <summary>
        /// Holds the value the current Build pass is producing. After Create it holds the
        /// normal-form value, as does every static prefab and effect field that Set mirrors.
        /// Callers that need super versions must go through For instead.
        /// </summary>
        internal static GameObject blastPrefab = null;

        /// <summary>
        /// Indexed from zero by orb charge level. Entry n is built from the nth row of the
        /// StaticValues orb tables and explodes with impact effect n + 1.
        /// </summary>
        internal static GameObject[] orbPrefabs;
        internal static GameObject knifeTapPrefab = null;
        /// <summary>
        /// One charged knife per entry of the knife damage table, in the same order; knifeTapPrefab
        /// is the single uncharged throw.
        /// </summary>
        internal static GameObject[] knifePrefabs;
        internal static GameObject ballPrefab = null;

        /// <summary>
        /// Kept outside Set, so Restore does not put them back. After Create they hold what the
        /// last Build pass to reach their assignment left there.
        /// </summary>
        static GameObject orbGhost = null;
        static Material ghostMaterial = null;
        internal static GameObject muzzleTap = null;
        internal static GameObject muzzleCharged = null;
        /// <summary>
        /// Index 0 is used by the tap blast and as the fizzle. Index n + 1 goes with orb level n,
        /// so the array is one longer than the orb damage table of its form.
        /// </summary>
        static GameObject[] impactEffects = null;
        static Texture2D ringTexture = null;
        /// <summary>
        /// Reads the static array, so after Create this yields the normal-form effect;
        /// Set.fizzleEffect gives each form its own.
        /// </summary>
        internal static GameObject fizzleEffect => Impact(0);
        internal static GameObject slapEffect = null;
        internal static GameObject slapEffectCharged = null;
        internal static GameObject slapHandGlow = null;
        internal static GameObject chargeLevelEffect = null;
        internal static GameObject chargeMaxEffect = null;

        /// <summary>
        /// Both are filled by Create. superSet stays null when the super pass throws before its
        /// snapshot, and For then falls back to normalSet.
        /// </summary>
        static Set normalSet;
        static Set superSet;
        /// <summary>
        /// Chooses the bundle from whether SuperSilver reports this body as super.
        /// </summary>
        internal static Set For(CharacterBody body) => For(SuperSilver.IsSuper(body));
        /// <summary>
        /// Returns superSet only when super is asked for and that set exists; otherwise it returns
        /// normalSet. Before Create has stored normalSet, each call builds a new Snapshot of the
        /// static fields. At that point the fields hold the StaticValues damage and charge tables
        /// and null for every prefab.
        /// </summary>
        internal static Set For(bool super) => super && superSet != null ? superSet : normalSet ?? Snapshot();
        /// <summary>
        /// Copies references, not contents. Build always allocates fresh prefab and effect arrays,
        /// so a later pass never writes into the arrays of a Set already saved. The damage tables,
        /// though, are the StaticValues arrays themselves. isSuper is left false here.
        /// </summary>
        static Set Snapshot() => new Set {
            tapDamage = tapDamage,
            orbDamage = orbDamage,
            orbChargeTime = orbChargeTime,
            knifeTapPrefab = knifeTapPrefab,
            knifePrefabs = knifePrefabs,
            knifeTapDamage = knifeTapDamage,
            knifeDamage = knifeDamage,
            knifeChargeTime = knifeChargeTime,
            blastPrefab = blastPrefab,
            orbPrefabs = orbPrefabs,
            ballPrefab = ballPrefab,
            muzzleTap = muzzleTap,
            muzzleCharged = muzzleCharged,
            impactEffects = impactEffects,
            slapEffect = slapEffect,
            slapEffectCharged = slapEffectCharged,
            slapHandGlow = slapHandGlow,
            chargeLevelEffect = chargeLevelEffect,
            chargeMaxEffect = chargeMaxEffect
        };
        /// <summary>
        /// Exact inverse of Snapshot over the same fields. A field added to Set has to be added to
        /// both methods, or the super pass's value will stay in the static field after Create.
        /// </summary>
        static void Restore(Set set) {
            tapDamage = set.tapDamage;
            orbDamage = set.orbDamage;
            orbChargeTime = set.orbChargeTime;
            knifeTapPrefab = set.knifeTapPrefab;
            knifePrefabs = set.knifePrefabs;
            knifeTapDamage = set.knifeTapDamage;
            knifeDamage = set.knifeDamage;
            knifeChargeTime = set.knifeChargeTime;
            blastPrefab = set.blastPrefab;
            orbPrefabs = set.orbPrefabs;
            ballPrefab = set.ballPrefab;
            muzzleTap = set.muzzleTap;
            muzzleCharged = set.muzzleCharged;
            impactEffects = set.impactEffects;
            slapEffect = set.slapEffect;
            slapEffectCharged = set.slapEffectCharged;
            slapHandGlow = set.slapHandGlow;
            chargeLevelEffect = set.chargeLevelEffect;
            chargeMaxEffect = set.chargeMaxEffect;
        }
        /// <summary>
        /// The normal pass is snapshotted before the super pass overwrites the shared static
        /// fields. The finally block clears SilverColors.gold and restores the normal values even
        /// when the super pass throws. Build(false) runs outside the try, so an exception from it
        /// leaves Create with neither set stored.
        /// </summary>
        internal static void Create() {
            Build(false);
            normalSet = Snapshot();
            // True only while the super pass runs, so every colour the builders read from
            // SilverColors during that pass is taken under this setting.
            SilverColors.gold = true;
            try {
                Build(true);
                superSet = Snapshot();
                // Snapshot never sets isSuper, so the super bundle is marked here.
                superSet.isSuper = true;
            } catch (Exception exception) {
                Log.Error("[Silver] efeitos do Super Silver: " + exception);
            } finally {
                SilverColors.gold = false;
                Restore(normalSet);
            }
        }
        /// <summary>
        /// One pass in a fixed order. Visuals come first, because the projectile prefabs below take
        /// their explosion effects and ghost material from the fields this step stores. Then come
        /// the blast and orb prefabs, the knives, and last the ball. The visual step and the knife
        /// step each catch and log their own exceptions. The projectile steps are not guarded, so
        /// an exception there ends the pass.
        /// </summary>
        static void Build(bool super) {
            string sfx = super ? "Super" : "";
            // Both multipliers stay 1 in the normal pass. In the super pass one widens the super
            // tap blast's explosion radius and the other scales both slap effects.
            float radiusMul = super ? StaticValues.superBlastRadiusMultiplier : 1f;
            float effectMul = super ? StaticValues.superSlapRangeMultiplier : 1f;
            // Every projectile in both passes is a clone of this one prefab. Without it the pass
            // returns here, and Create then snapshots whatever the fields already hold.
            GameObject original = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/LemurianBigFireball");
            if (!original) {
                Log.Error("[Silver] LemurianBigFireball nao encontrado; Primary sem projetil.");
                return;
            }
            try {
                // One glow material and colour ramp feed every effect in the pass. The ghost
                // material uses the soft glow texture, and the ring material uses the generated
                // ring texture.
                Material glowMaterial = SilverVfx.FindGlowMaterial();
                Texture2D glowTex = SilverVfx.CreateGlowTexture();
                Texture2D ramp = SilverVfx.Ramp(SilverColors.psychic, SilverColors.psychicCore);
                Material ghostMat = SilverVfx.Tinted(glowMaterial, SilverColors.psychic, ramp, glowTex);
                // Stored statically because CreateBlast reads ghostMaterial to build a per-scale
                // ghost for each blast.
                ghostMaterial = ghostMat;
                orbGhost = CreateOrbGhost("SilverPsychicOrbGhost" + sfx, ghostMat);

                ringTexture = CreateRingTexture();
                Material ringMat = SilverVfx.Tinted(glowMaterial, SilverColors.psychic, ramp, ringTexture);
                // One more entry than the current form's orb damage table: index 0 for the tap,
                // then one per orb level.
                impactEffects = new GameObject[(super ? StaticValues.superOrbDamage : StaticValues.psychicOrbDamage).Length + 1];
                for (int level = 0; level < impactEffects.Length; level++) {
                    // Normal impacts take their detail from the index. Super impacts are all built
                    // at detail level 5 and differ only through Exaggerate. For index 2 that gives
                    // scale 2 × (1 + 2 × 0.25) = 3 and particle counts times 2 + 2 = 4.
                    impactEffects[level] = CreateImpactEffect("SilverPsychicImpactL" + level + sfx, ghostMat, ringMat, super ? 5 : level);
                    if (super) Exaggerate(impactEffects[level], 2f * (1f + level * 0.25f), 2f + level);
                    Assets.RegisterEffect(impactEffects[level]);
                }
                // The ball's impact is a level-5 effect, enlarged 1.6× with twice the particles in
                // normal form, and doubled again in super form.
                ballImpact = CreateImpactEffect("SilverPsychicBallImpact" + sfx, ghostMat, ringMat, 5);
                Exaggerate(ballImpact, super ? 3.2f : 1.6f, super ? 4f : 2f);
                Assets.RegisterEffect(ballImpact);
                slapEffect = CreateSlapEffect("SilverPsychicSlap" + sfx, ghostMat, ringMat, effectMul);
                // The charged slap's size is the base size times the charged-to-normal slap range
                // ratio. For example, ranges of 12 and 8 give 1.5, so the effect grows with the
                // reach.
                slapEffectCharged = CreateSlapEffect("SilverPsychicSlapCharged" + sfx, ghostMat, ringMat, effectMul * StaticValues.psychicSlapChargedRange / StaticValues.psychicSlapRange);
                slapHandGlow = CreateHandGlow("SilverPsychicSlapHand" + sfx, ghostMat);
                // The charged muzzle flash is always 1.6; in super form the tap flash matches it
                // before Exaggerate enlarges both further.
                muzzleTap = CreateMuzzleEffect("SilverPsychicMuzzleTap" + sfx, ghostMat, ringMat, super ? 1.6f : 1f);
                muzzleCharged = CreateMuzzleEffect("SilverPsychicMuzzleCharged" + sfx, ghostMat, ringMat, 1.6f);
                chargeLevelEffect = CreateChargeEffect("SilverPsychicChargeLevel" + sfx, ghostMat, ringMat, false);
                chargeMaxEffect = CreateChargeEffect("SilverPsychicChargeMax" + sfx, ghostMat, ringMat, true);
                // These enlargements happen only in the super pass; the normal effects keep their
                // base sizes.
                if (super) {
                    Exaggerate(slapEffect, 1.6f, 2.5f);
                    Exaggerate(slapEffectCharged, 1.6f, 3f);
                    Exaggerate(slapHandGlow, 1.8f, 2f);
                    Exaggerate(muzzleTap, 2f, 2.5f);
                    Exaggerate(muzzleCharged, 2.8f, 3f);
                    Exaggerate(chargeLevelEffect, 2f, 2.5f);
                    Exaggerate(chargeMaxEffect, 2.8f, 3f);
                }
                // Only the slap and muzzle effects are registered here; the impacts were
                // registered in the loop above.
                Assets.RegisterEffect(slapEffect);
                Assets.RegisterEffect(slapEffectCharged);
                Assets.RegisterEffect(muzzleTap);
                Assets.RegisterEffect(muzzleCharged);
            } catch (Exception exception) {
                Log.Error("[Silver] visual do orbe psiquico falhou: " + exception);
            }

            if (!super) {
                // In the normal pass the tables are the StaticValues arrays themselves, not
                // copies.
                tapDamage = StaticValues.psychicBlastDamage;
                orbDamage = StaticValues.psychicOrbDamage;
                orbChargeTime = StaticValues.psychicOrbChargeTime;

                // The tap blast uses its own scale, radius, speed, lifetime and proc values with
                // the index-0 impact, and it never homes.
                blastPrefab = CreateBlast(original, "SilverPsychicBlast", StaticValues.psychicBlastScale, StaticValues.psychicBlastRadius, StaticValues.psychicBlastSpeed, StaticValues.psychicBlastLifetime, false, 0f, Impact(0), StaticValues.psychicBlastProcCoefficient);
                orbPrefabs = new GameObject[StaticValues.psychicOrbDamage.Length];
                for (int level = 0; level < orbPrefabs.Length; level++) {
                    // Levels are counted from 1 here. For example, if psychicOrbHomingFromLevel
                    // were 3, entries 0 and 1 would fly straight and entries 2 onward would home.
                    bool homing = level + 1 >= StaticValues.psychicOrbHomingFromLevel;
                    orbPrefabs[level] = CreateBlast(original, "SilverPsychicOrbL" + (level + 1), StaticValues.psychicOrbScale[level], StaticValues.psychicOrbRadius[level], StaticValues.psychicOrbSpeed[level], StaticValues.psychicOrbLifetime, homing, 0f, Impact(level + 1), StaticValues.psychicOrbProcCoefficient[level]);
                }
            } else {
                // The super tap borrows the top normal orb row: its damage, scale, proc
                // coefficient and radius (times radiusMul). It takes its speed from the third orb
                // speed entry, and it homes. With a three-entry normal table, max is 2.
                int max = StaticValues.psychicOrbDamage.Length - 1;
                tapDamage = StaticValues.psychicOrbDamage[max];
                orbDamage = StaticValues.superOrbDamage;
                orbChargeTime = StaticValues.superOrbChargeTime;
                blastPrefab = CreateBlast(original, "SilverPsychicBlastSuper", StaticValues.psychicOrbScale[max], StaticValues.psychicOrbRadius[max] * radiusMul, StaticValues.psychicOrbSpeed[2], StaticValues.psychicOrbLifetime, true, 0f, Impact(0), StaticValues.psychicOrbProcCoefficient[max]);
                orbPrefabs = new GameObject[StaticValues.superOrbDamage.Length];
                for (int level = 0; level < orbPrefabs.Length; level++) {
                    // Super orbs are named from L6 upward with the Super suffix, so their names
                    // differ from the normal L1 to Ln prefabs. All of them home, and each explodes
                    // with the super impact at the same index + 1.
                    orbPrefabs[level] = CreateBlast(original, "SilverPsychicOrbL" + (level + 6) + sfx, StaticValues.superOrbScale[level], StaticValues.superOrbRadius[level], StaticValues.superOrbSpeed[level], StaticValues.superOrbLifetime, true, 0f, Impact(level + 1), StaticValues.superOrbProcCoefficient[level]);
                }
            }

            try {
                // Guarded separately, so a knife failure leaves the knife fields as they were and
                // the ball is still built.
                BuildKnives(original, super, sfx);
            } catch (Exception exception) {
                Log.Error("[Silver] Psychic Knife" + sfx + ": " + exception);
            }
            // CreateBlast checks the SilverPsychicBall name prefix, so the ball gets the shared
            // orbGhost and no proximity fuse. It homes only in super form, gets the world grace,
            // and explodes with ballImpact. If ballImpact is missing, it uses the last impact
            // effect in the array.
            ballPrefab = CreateBlast(original, "SilverPsychicBall" + sfx, 1f, StaticValues.psychicBallRadiusBase, StaticValues.psychicBallSpeed, StaticValues.psychicBallLifetime, super, StaticValues.psychicBallWorldGrace, ballImpact ?? Impact(impactEffects != null ? impactEffects.Length - 1 : 0));
            // Prediction is switched off for the ball, while the blasts and knives keep it on.
            ballPrefab.GetComponent<ProjectileController>().allowPrediction = false;
            // Replaces the Primary source that CreateBlast set, so ball hits count as Secondary
            // damage.
            ballPrefab.GetComponent<ProjectileDamage>().damageType.damageSource = DamageSource.Secondary;
            ballPrefab.AddComponent<PsychicBallProjectile>();
            var ballHolder = ballPrefab.GetComponent<ModdedDamageTypeHolderComponent>();
            // CreateBlast already added psychicHoldOnKill to this holder, so the ball carries both
            // modded damage types.
            if (ballHolder) ballHolder.Add(DamageTypes.psychicBallLaunchOnKill);
        }
        static GameObject knifeHitEffect = null;
        /// <summary>
        /// Clones one hit effect lazily and caches it, so both passes share the same prefab
        /// whatever the form. If the asset is missing, this returns null without caching; if an
        /// exception occurs, the cache is cleared. Either way a later call tries again, and
        /// BuildKnives then falls back to the index-0 impact.
        /// </summary>
        static GameObject KnifeHitEffect() {
            if (knifeHitEffect) return knifeHitEffect;
            try {
                // Loads the asset synchronously; WaitForCompletion blocks until the addressable
                // load finishes.
                GameObject fx = Addressables.LoadAssetAsync<GameObject>(RoR2BepInExPack.GameAssetPaths.RoR2_Base_Merc.OmniImpactVFXSlashMerc_prefab).WaitForCompletion();
                if (!fx) return null;
                // Cloned with network registration off, as a local effect prefab.
                knifeHitEffect = PrefabAPI.InstantiateClone(fx, "SilverPsychicKnifeHit", false);
                var effectComponent = knifeHitEffect.GetComponent<EffectComponent>();
                // The sound component is added only when the source effect has no EffectComponent
                // or its EffectComponent names no sound, so the clone gets a sound from
                // PsychicKnifeHitSound only when it carries none of its own.
                if (!effectComponent || string.IsNullOrEmpty(effectComponent.soundName)) knifeHitEffect.AddComponent<PsychicKnifeHitSound>();
                Log.Info("[Silver] efeito de acerto da Psychic Knife: OmniImpactVFXSlashMerc (som do efeito: " + (effectComponent && !string.IsNullOrEmpty(effectComponent.soundName) ? effectComponent.soundName : "nenhum") + ")");
                Assets.RegisterEffect(knifeHitEffect);
            } catch (Exception exception) { Log.Error("[Silver] efeito de acerto da Psychic Knife: " + exception); knifeHitEffect = null; }
            return knifeHitEffect;
        }
        // The blade's trail: soft across the width, fading towards the back.
        static Texture2D trailTexture = null;
        /// <summary>
        /// Alpha is a wide soft band (weight 0.7) plus a narrow bright core across the width. That
        /// is multiplied by 1 − u² along the length, clamped to 1, and written into every channel.
        /// At v = 0.5 the width term is e^-1 × 0.7 + e^-7.5 ≈ 0.26; halfway back (u = 0.5) that
        /// drops to 0.26 × 0.75 ≈ 0.19.
        /// </summary>
        static Texture2D CreateTrailTexture() {
            Texture2D texture = new Texture2D(128, 32, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 32; y++) {
                for (int x = 0; x < 128; x++) {
                    float u = (x + 0.5f) / 128f;                 // 0 = front of the trail, 1 = back
                    float v = (y + 0.5f) / 32f * 2f - 1f;        // -1..1 across the width
                    float width = Mathf.Exp(-v * v * 4f) * 0.7f + Mathf.Exp(-v * v * 30f);
                    float along = 1f - u * u;                    // brighter near the front
                    float a = Mathf.Clamp01(width * along);
                    texture.SetPixel(x, y, new Color(a, a, a, a));
                }
            }
            // Apply uploads the pixels set above; until it runs, SetPixel changes stay on the CPU
            // copy only.
            texture.Apply();
            return texture;
        }
        /// <summary>
        /// The blade and trail textures are generated once and reused across passes. Both
        /// materials, however, are re-tinted on every call, so the super knives pick up the colours
        /// active during the super pass. knifeTrailMaterial must be assigned before any CreateKnife
        /// call, because CreateKnifeGhost reads it from the static field.
        /// </summary>
        static void BuildKnives(GameObject original, bool super, string sfx) {
            Material glowMaterial = SilverVfx.FindGlowMaterial();
            Texture2D ramp = SilverVfx.Ramp(SilverColors.psychic, SilverColors.psychicCore);
            if (!bladeTexture) bladeTexture = CreateBladeTexture();
            Material bladeMaterial = SilverVfx.Tinted(glowMaterial, SilverColors.psychic, ramp, bladeTexture);
            if (!trailTexture) trailTexture = CreateTrailTexture();
            knifeTrailMaterial = SilverVfx.Tinted(glowMaterial, SilverColors.psychic, ramp, trailTexture);
            // Every knife of this pass shares one hit effect; the index-0 impact stands in when
            // the cloned hit effect could not be built.
            GameObject hit = KnifeHitEffect() ?? Impact(0);
            if (!super) {
                knifeTapDamage = StaticValues.knifeTapDamage;
                knifeDamage = StaticValues.knifeDamage;
                knifeChargeTime = StaticValues.knifeChargeTime;
                knifeTapPrefab = CreateKnife(original, "SilverPsychicKnife", StaticValues.knifeTapWidth, StaticValues.knifeTapHeight, StaticValues.knifeTapSpeed, StaticValues.knifeTapRange, StaticValues.knifeTapPierce, StaticValues.knifeTapProcCoefficient, bladeMaterial, hit);
                // One charged knife per entry of the damage table, each using the matching row of
                // the width, height, speed, range, pierce and proc tables.
                knifePrefabs = new GameObject[StaticValues.knifeDamage.Length];
                for (int level = 0; level < knifePrefabs.Length; level++) {
                    knifePrefabs[level] = CreateKnife(original, "SilverPsychicKnifeL" + (level + 1), StaticValues.knifeWidth[level], StaticValues.knifeHeight[level], StaticValues.knifeSpeed[level], StaticValues.knifeRange[level], StaticValues.knifePierce[level], StaticValues.knifeProcCoefficient[level], bladeMaterial, hit);
                }
            } else {
                knifeTapDamage = StaticValues.superKnifeTapDamage;
                knifeDamage = StaticValues.superKnifeDamage;
                knifeChargeTime = StaticValues.superKnifeChargeTime;
                // The super tap knife takes the second normal knife proc coefficient.
                knifeTapPrefab = CreateKnife(original, "SilverPsychicKnife" + sfx, StaticValues.superKnifeTapWidth, StaticValues.superKnifeTapHeight, StaticValues.superKnifeTapSpeed, StaticValues.superKnifeTapRange, StaticValues.superKnifeTapPierce, StaticValues.knifeProcCoefficient[1], bladeMaterial, hit);
                knifePrefabs = new GameObject[StaticValues.superKnifeDamage.Length];
                for (int level = 0; level < knifePrefabs.Length; level++) {
                    // The proc index is clamped to the last entry of the normal table, so a longer
                    // super table reuses it. With three normal entries, super index 3 uses index
                    // 2.
                    knifePrefabs[level] = CreateKnife(original, "SilverPsychicKnifeL" + (level + 1) + sfx, StaticValues.superKnifeWidth[level], StaticValues.superKnifeHeight[level], StaticValues.superKnifeSpeed[level], StaticValues.superKnifeRange[level], StaticValues.superKnifePierce[level], StaticValues.knifeProcCoefficient[Mathf.Min(level, StaticValues.knifeProcCoefficient.Length - 1)], bladeMaterial, hit);
                }
            }
        }
        /// <summary>
        /// Turns the fireball clone into a straight, silent projectile that does not explode. Its
        /// visuals, lights, explosion and sound components are removed, a small trigger and fixed
        /// flight values are set, and a blade ghost is attached. PsychicKnifeProjectile then
        /// receives the blade's half-extents, the pierce count and the hit effects. The clone must
        /// carry ProjectileDamage and ProjectileController, which are used without a check.
        /// </summary>
        static GameObject CreateKnife(GameObject original, string name, float width, float height, float speed, float range, int pierce, float procCoefficient, Material bladeMaterial, GameObject hitEffect) {
            GameObject knife = PrefabAPI.InstantiateClone(original, name);
            foreach (ParticleSystem ps in knife.GetComponentsInChildren<ParticleSystem>(true)) UnityEngine.Object.DestroyImmediate(ps);
            foreach (Renderer renderer in knife.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(renderer);
            foreach (Light light in knife.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(light);
            // With ProjectileImpactExplosion gone, the clone no longer explodes on contact.
            foreach (ProjectileImpactExplosion explosion in knife.GetComponentsInChildren<ProjectileImpactExplosion>(true)) UnityEngine.Object.DestroyImmediate(explosion);
            // Thin trigger at the tip.
            knife.transform.localScale = Vector3.one;
            var collider = knife.GetComponent<SphereCollider>();
            if (collider) {
                // A radius of 0.1 at scale 1 keeps the trigger small; the blade's visible size
                // comes only from the ghost.
                collider.radius = 0.1f;
                collider.center = Vector3.zero;
                collider.isTrigger = true;
            }
            var rigidbody = knife.GetComponent<Rigidbody>();
            if (rigidbody) { rigidbody.useGravity = false; rigidbody.drag = 0f; }
            // Range is converted to flight time, with speed floored at 1 so a zero speed cannot
            // divide by zero. Range 60 at speed 120 gives 0.5 s; at speed 0 it would give 60 s.
            float lifeSpan = range / Mathf.Max(1f, speed);
            var simple = knife.GetComponent<ProjectileSimple>();
            if (simple) {
                simple.desiredForwardSpeed = speed;
                simple.lifetime = lifeSpan;
                simple.enableVelocityOverLifetime = false;
                simple.oscillate = false;
                simple.deltaHeight = 0f;
                // Direction and speed are fixed at launch, so knives never steer.
                simple.updateAfterFiring = false;
            }
            var damage = knife.GetComponent<ProjectileDamage>();
            // Assigning Generic replaces the fireball's damage type before the source is set to
            // Primary.
            damage.damageType = DamageType.Generic;
            damage.damageType.damageSource = DamageSource.Primary;
            var controller = knife.GetComponent<ProjectileController>();
            controller.procCoefficient = procCoefficient;
            controller.startSound = "";
            controller.allowPrediction = true;
            controller.flightSoundLoop = null;
            // A sword is silent: kill every sound component the thrown weapon would play (flight loop + start).
            foreach (var component in knife.GetComponentsInChildren<MonoBehaviour>(true)) {
                // Matches by the concrete type name, so these sound components are removed without
                // the code referring to their types.
                string typeName = component.GetType().Name;
                if (typeName == "AkEvent" || typeName == "AkAmbient" || typeName == "PlaySoundOnEvent" || typeName == "LoopSoundPlayer") UnityEngine.Object.DestroyImmediate(component);
            }
            // The ghost gets the flight time and speed so its trail can be sized;
            // ClearGhostReference then makes the controller use this prefab.
            GameObject ghost = CreateKnifeGhost(name + "Ghost", bladeMaterial, width, height, lifeSpan, speed);
            if (ghost) {
                controller.ghostPrefab = ghost;
                ClearGhostReference(controller);
            }
            var trait = knife.AddComponent<PsychicKnifeProjectile>();
            // Width and height are halved here, so PsychicKnifeProjectile receives half-extents.
            // The same effect serves for hits on enemies and on the world.
            trait.halfWidth = width * 0.5f;
            trait.halfHeight = height * 0.5f;
            trait.pierce = pierce;
            trait.hitEffect = hitEffect;
            trait.worldEffect = hitEffect;
            // Registered as projectile content; the blast and ball prefabs are registered the same
            // way at the end of CreateBlast.
            Content.AddProjectilePrefab(knife);
            return knife;
        }
        // The sword's ghost: two crossed blade panels, a forward trail and a light.
        static GameObject CreateKnifeGhost(string name, Material bladeMaterial, float width, float height, float lifetime, float speed) {
            // The empty holder is cloned into an unnetworked prefab and then destroyed, leaving
            // only the clone. The same pattern is used by every builder below.
            GameObject holder = new GameObject(name);
            GameObject ghost = PrefabAPI.InstantiateClone(holder, name, false);
            UnityEngine.Object.Destroy(holder);
            var ghostController = ghost.AddComponent<ProjectileGhostController>();
            // The ghost ignores the projectile's scale; CreateKnife sets that to 1 anyway, and the
            // blade's size comes from the X child.
            ghostController.inheritScaleFromProjectile = false;
            // DoNotPool keeps the ghost out of effect pooling.
            ghost.AddComponent<VFXAttributes>().DoNotPool = true;
            GameObject x = new GameObject("X");
            x.transform.SetParent(ghost.transform, false);
            // The height never drops below 0.45 × width. For example, width 4 with height 1 gives
            // an X scale of 4 by 1.8.
            x.transform.localScale = new Vector3(width, Mathf.Max(height, width * 0.45f), 1f);
            Mesh mesh = BladeMesh();
            for (int i = 0; i < 2; i++) {
                GameObject panel = new GameObject("Blade" + i);
                panel.transform.SetParent(x.transform, false);
                // The two panels share one mesh and are turned +45° and −45° about local Z, so
                // they cross into an X inside the scaled child.
                panel.transform.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? 45f : -45f);
                panel.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer renderer = panel.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = bladeMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            // PsychicKnifeGhostFx receives the X transform, the flight time and the trail settings
            // computed below.
            var fx = ghost.AddComponent<PsychicKnifeGhostFx>();
            fx.x = x.transform;
            fx.lifetime = lifetime;
            fx.trailMaterial = knifeTrailMaterial;
            fx.trailColor = SilverColors.psychic;
            // Width 4 gives 0.04 + 16 × 0.0045 = 0.112. Width 2 gives 0.058, which is raised to
            // the 0.08 floor. The 2.2 cap is reached near width 22.
            fx.trailWidth = Mathf.Clamp(0.04f + width * width * 0.0045f, 0.08f, 2.2f);
            // Faster blades get shorter trails: speed 20 gives 0.2 s, while speed 100 gives 0.04
            // s, raised to the 0.16 s floor.
            fx.trailTime = Mathf.Clamp(4f / Mathf.Max(1f, speed), 0.16f, 0.35f);
            Light light = ghost.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = SilverColors.psychic;
            // Width 2 gives 3, raised to 4; width 20 gives 30, capped at 20.
            light.range = Mathf.Clamp(width * 1.5f, 4f, 20f);
            light.intensity = 2f;
            return ghost;
        }
        static Texture2D bladeTexture = null;
        /// <summary>
        /// Assigned by BuildKnives and read by CreateKnifeGhost.
        /// </summary>
        static Material knifeTrailMaterial = null;
        // Double-sided panel (+-0.71 by +-0.11) centred on its origin, so the instance scale sets the size and
        // the instance rotation sets the angle.
        static Mesh bladeMesh = null;
        /// <summary>
        /// Built once and shared by every blade ghost of both forms. Before the X scale, the panel
        /// is about 1.41 long and 0.22 thick.
        /// </summary>
        static Mesh BladeMesh() {
            if (bladeMesh) return bladeMesh;
            const float h = 0.7071f;
            const float t = 0.11f;
            bladeMesh = new Mesh();
            bladeMesh.name = "SilverKnifeBlade";
            bladeMesh.vertices = new[] {
                new Vector3(-h, -t, 0f), new Vector3(h, -t, 0f), new Vector3(h, t, 0f), new Vector3(-h, t, 0f)
            };
            bladeMesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            bladeMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // The first two triangles wind one way and the last two the other, which makes the
            // quad render from both sides.
            bladeMesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            bladeMesh.RecalculateBounds();
            return bladeMesh;
        }
        // Tapered at both ends, widest in the middle, with a bright spine along the centre.
        static Texture2D CreateBladeTexture() {
            // half is the blade's half-width at position u: sin(πu) raised to 0.6, which is 1
            // mid-blade and near 0 at both ends. m is the distance from the spine measured in that
            // half-width. Mid-blade at v = 0.5 this gives m = 0.5, core e^-0.75 ≈ 0.47, and alpha
            // ≈ 0.47 × 0.75 + e^-6.25 ≈ 0.36.
            Texture2D texture = new Texture2D(256, 32, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 32; y++) {
                for (int x = 0; x < 256; x++) {
                    float u = (x + 0.5f) / 256f;                       // 0..1 along the blade
                    float v = (y + 0.5f) / 32f * 2f - 1f;              // -1..1 across the width
                    float half = Mathf.Pow(Mathf.Sin(u * Mathf.PI), 0.6f);
                    // Where the half-width is practically zero, m becomes 99, so the pixel comes
                    // out transparent instead of dividing by zero.
                    float m = half > 0.001f ? Mathf.Abs(v) / half : 99f;
                    float core = Mathf.Exp(-m * m * 3f);
                    float spine = Mathf.Exp(-m * m * 25f);
                    float a = Mathf.Clamp01(core * 0.75f + spine);
                    texture.SetPixel(x, y, new Color(a, a, a, a));
                }
            }
            texture.Apply();
            return texture;
        }
        /// <summary>
        /// Start with the normal StaticValues tables, so they hold normal-form values even before
        /// Create. Build replaces them on each pass, and Restore puts the normal ones back.
        /// </summary>
        static float knifeTapDamage = StaticValues.knifeTapDamage;
        static float[] knifeDamage = StaticValues.knifeDamage;
        static float[] knifeChargeTime = StaticValues.knifeChargeTime;
        static float tapDamage = StaticValues.psychicBlastDamage;
        static float[] orbDamage = StaticValues.psychicOrbDamage;
        static float[] orbChargeTime = StaticValues.psychicOrbChargeTime;
        /// <summary>
        /// Everything one form needs: prefabs, effects, and the damage and charge tables. isSuper
        /// is true only on the bundle Create builds for the super form. The fields are public and
        /// hold shared references, so writing into an array through a Set also changes it for the
        /// static fields, and for the normal tables also in StaticValues.
        /// </summary>
        internal sealed class Set {
            public GameObject blastPrefab;
            public GameObject[] orbPrefabs;
            public GameObject ballPrefab;
            public GameObject muzzleTap;
            public GameObject muzzleCharged;
            public GameObject[] impactEffects;
            public GameObject slapEffect;
            public GameObject slapEffectCharged;
            public GameObject slapHandGlow;
            public GameObject chargeLevelEffect;
            public GameObject chargeMaxEffect;
            public float tapDamage;
            public float[] orbDamage;
            public float[] orbChargeTime;
            public GameObject knifeTapPrefab;
            public GameObject[] knifePrefabs;
            public float knifeTapDamage;
            public float[] knifeDamage;
            public float[] knifeChargeTime;
            public bool isSuper;
            /// <summary>
            /// Index 0 of this bundle's own impact array, or null when it is missing or empty.
            /// </summary>
            public GameObject fizzleEffect => impactEffects != null && impactEffects.Length > 0 ? impactEffects[0] : null;
        }

        /// <summary>
        /// Enlarges an effect prefab in place. All current children move under a new child scaled
        /// by scale, particle caps, bursts and emission rates grow by burst, and lights widen. A
        /// null or destroyed effect is ignored.
        /// </summary>
        static void Exaggerate(GameObject effect, float scale, float burst) {
            if (!effect) return;
            Transform parent = effect.transform;
            GameObject amplifier = new GameObject("Exaggerated");
            amplifier.transform.SetParent(parent, false);
            // Walks backwards because reparenting removes children from the list being walked. The
            // amplifier, which was added last, is skipped.
            for (int i = parent.childCount - 1; i >= 0; i--) { Transform child = parent.GetChild(i); if (child != amplifier.transform) child.SetParent(amplifier.transform, false); }
            amplifier.transform.localScale = Vector3.one * scale;
            foreach (ParticleSystem ps in effect.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule main = ps.main;
                // Hierarchy mode makes particles follow the amplifier's scale. It also replaces
                // the Shape mode that the hand glow and charge builders set.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Max keeps the cap from shrinking if burst were below 1. A cap of 20 with burst
                // 2.5 becomes 50.
                main.maxParticles = Mathf.Max(main.maxParticles, Mathf.CeilToInt(main.maxParticles * burst));
                ParticleSystem.EmissionModule em = ps.emission;
                // Only bursts of more than one particle grow, so single-particle flash and ring
                // bursts stay single. A count of 8 with burst 2.5 becomes ceil(20) = 20, and 10 ×
                // 3 becomes 30. Only the constant value of each count is read.
                for (int b = 0; b < em.burstCount; b++) { ParticleSystem.Burst burst2 = em.GetBurst(b); float c = burst2.count.constant; if (c > 1f) { burst2.count = new ParticleSystem.MinMaxCurve(Mathf.Ceil(c * burst)); em.SetBurst(b, burst2); } }
                if (em.rateOverTimeMultiplier > 0f) em.rateOverTimeMultiplier *= burst;
            }
            // This includes a light on the root, which is not reparented. Range grows with scale,
            // while intensity always rises by half.
            foreach (Light light in effect.GetComponentsInChildren<Light>(true)) { light.range *= scale; light.intensity *= 1.5f; }
        }
        /// <summary>
        /// Gives null instead of throwing when the array does not exist yet or the index is past
        /// its end.
        /// </summary>
        static GameObject Impact(int index) => impactEffects != null && index < impactEffects.Length ? impactEffects[index] : null;
        /// <summary>
        /// Turns the fireball clone into an exploding projectile. Visuals and lights are stripped,
        /// and the collider keeps a fixed world size at any scale. The explosion is set to full
        /// damage with no falloff, using the given radius and effect. Flight settings, a ghost, a
        /// proximity fuse and optional homing are then attached. The clone must carry
        /// ProjectileImpactExplosion, ProjectileDamage and ProjectileController.
        /// </summary>
        static GameObject CreateBlast(GameObject original, string name, float scale, float radius, float speed, float lifetime, bool homing, float worldGrace, GameObject impactEffect, float procCoefficient = 1f) {
            GameObject blast = PrefabAPI.InstantiateClone(original, name);
            foreach (ParticleSystem ps in blast.GetComponentsInChildren<ParticleSystem>(true)) UnityEngine.Object.DestroyImmediate(ps);
            foreach (Renderer renderer in blast.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(renderer);
            foreach (Light light in blast.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(light);
            blast.transform.localScale = Vector3.one * scale;
            var collider = blast.GetComponent<SphereCollider>();
            if (collider) {
                // Only the exact name SilverPsychicBlast gets the tap collider radius;
                // SilverPsychicBlastSuper and the orbs get the projectile radius.
                float worldCollider = name == "SilverPsychicBlast" ? StaticValues.psychicTapColliderRadius : StaticValues.psychicProjectileColliderRadius;
                // Dividing by scale keeps the world radius constant: a world radius of 0.5 at
                // scale 2 gives a local radius of 0.25. The scale is floored at 0.01.
                collider.radius = worldCollider / Mathf.Max(0.01f, scale);
                collider.center = Vector3.zero;
            }
            var rigidbody = blast.GetComponent<Rigidbody>();
            // Continuous dynamic detection keeps fast projectiles from skipping past thin
            // colliders between physics steps.
            if (rigidbody) { rigidbody.useGravity = false; rigidbody.drag = 0f; rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic; }
            var explosion = blast.GetComponent<ProjectileImpactExplosion>();
            explosion.blastDamageCoefficient = 1f;
            explosion.blastProcCoefficient = 1f;
            explosion.blastRadius = radius;
            explosion.bonusBlastForce = Vector3.zero;
            explosion.childrenCount = 0;
            explosion.childrenProjectilePrefab = null;
            explosion.fireChildren = false;
            explosion.falloffModel = BlastAttack.FalloffModel.None;
            // The projectile is destroyed on its first enemy or world contact, with no delay after
            // impact.
            explosion.destroyOnEnemy = true;
            explosion.destroyOnWorld = true;
            explosion.lifetime = lifetime;
            explosion.lifetimeAfterImpact = 0f;
            explosion.timerAfterImpact = false;
            // The fireball's impactEffect slot is cleared, so the given effect, played on
            // explosion, is the only visual left on the prefab.
            explosion.impactEffect = null;
            explosion.explosionEffect = impactEffect;
            var damage = blast.GetComponent<ProjectileDamage>();
            damage.damageType = DamageType.Generic;
            damage.damageType.damageSource = DamageSource.Primary;
            // Every blast, orb and ball carries psychicHoldOnKill.
            blast.AddComponent<ModdedDamageTypeHolderComponent>().Add(DamageTypes.psychicHoldOnKill);
            var simple = blast.GetComponent<ProjectileSimple>();
            if (simple) {
                simple.desiredForwardSpeed = speed;
                // ProjectileSimple lives 0.1 s longer than the explosion's lifetime, so the
                // explosion's timer runs out first.
                simple.lifetime = lifetime + 0.1f;
                simple.enableVelocityOverLifetime = false;
                simple.oscillate = false;
                simple.deltaHeight = 0f;
                simple.updateAfterFiring = homing;
            }
            var controller = blast.GetComponent<ProjectileController>();
            controller.procCoefficient = procCoefficient;
            controller.startSound = "";
            controller.allowPrediction = true;
            // Ball prefabs, and any blast built when no ghost material exists, share orbGhost,
            // which follows the projectile's scale. Every other blast gets its own ghost fixed at
            // its scale, so the ghost's light range also follows that scale.
            GameObject ghost = name.StartsWith("SilverPsychicBall") || !ghostMaterial ? orbGhost : CreateOrbGhost(name + "Ghost", ghostMaterial, scale);
            if (ghost) { controller.ghostPrefab = ghost; ClearGhostReference(controller); }
            // The grace component is added only for a positive value; only the ball passes one.
            if (worldGrace > 0f) blast.AddComponent<ProjectileWorldGrace>().grace = worldGrace;
            if (!name.StartsWith("SilverPsychicBall"))
                blast.AddComponent<PsychicProximityFuse>().radius = name == "SilverPsychicBlast" ? StaticValues.psychicTapFuseRadius : StaticValues.psychicOrbFuseRadiusBase + StaticValues.psychicOrbFuseRadiusPerScale * scale;
            if (homing) {
                if (simple) simple.updateAfterFiring = true;
                // The target component is added only if the clone lacks one, because the finder
                // and the steering share it.
                if (!blast.GetComponent<ProjectileTargetComponent>()) blast.AddComponent<ProjectileTargetComponent>();
                var finder = blast.AddComponent<ProjectileDirectionalTargetFinder>();
                // The finder looks up to 60 units ahead inside a 40° cone every 0.15 s, and only
                // while no target is held. It may drop a target, needs line of sight, and accepts
                // fliers at any height.
                finder.lookRange = 60f;
                finder.lookCone = 40f;
                finder.targetSearchInterval = 0.15f;
                finder.onlySearchIfNoTarget = true;
                finder.allowTargetLoss = true;
                finder.testLoS = true;
                finder.ignoreAir = false;
                finder.flierAltitudeTolerance = float.PositiveInfinity;
                var steering = blast.AddComponent<ProjectileSteerTowardTarget>();
                // Steering turns on all axes at the shared orb turn speed.
                steering.rotationSpeed = StaticValues.psychicOrbTurnSpeed;
                steering.yAxisOnly = false;
            }
            Content.AddProjectilePrefab(blast);
            return blast;
        }
        /// <summary>
        /// The default fixedScale of −1 makes the ghost inherit the projectile's scale; a positive
        /// value freezes it at that scale instead.
        /// </summary>
        static GameObject CreateOrbGhost(string name, Material material, float fixedScale = -1f) {
            GameObject holder = new GameObject(name);
            GameObject ghost = PrefabAPI.InstantiateClone(holder, name, false);
            UnityEngine.Object.Destroy(holder);
            var ghostController = ghost.AddComponent<ProjectileGhostController>();
            ghostController.inheritScaleFromProjectile = fixedScale <= 0f;
            if (fixedScale > 0f) ghost.transform.localScale = Vector3.one * fixedScale;
            ghost.AddComponent<VFXAttributes>().DoNotPool = true;
            // About 120 × 0.08 ≈ 10 core particles are alive at once, under the cap of 20. The
            // core is unshaped and in local space, so it stays centred on the orb.
            ParticleSystem core = SilverVfx.CreateParticles("Core", ghost.transform, material).GetComponent<ParticleSystem>();
            ParticleSystem.MainModule main = core.main;
            main.startLifetime = 0.08f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 1.8f);
            main.startColor = Color.white;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 20;
            ParticleSystem.EmissionModule emission = core.emission;
            emission.rateOverTime = 120f;
            ParticleSystem.ShapeModule shape = core.shape;
            shape.enabled = false;
            // About 40 × 0.2 = 8 translucent halo particles are alive at once, under the cap of
            // 12.
            ParticleSystem halo = SilverVfx.CreateParticles("Halo", ghost.transform, material).GetComponent<ParticleSystem>();
            ParticleSystem.MainModule haloMain = halo.main;
            haloMain.startLifetime = 0.2f;
            haloMain.startSpeed = 0f;
            haloMain.startSize = new ParticleSystem.MinMaxCurve(2.6f, 3.2f);
            haloMain.startColor = new Color(SilverColors.psychic.r, SilverColors.psychic.g, SilverColors.psychic.b, 0.45f);
            haloMain.simulationSpace = ParticleSystemSimulationSpace.Local;
            haloMain.maxParticles = 12;
            ParticleSystem.EmissionModule haloEmission = halo.emission;
            haloEmission.rateOverTime = 40f;
            ParticleSystem.ShapeModule haloShape = halo.shape;
            haloShape.enabled = false;
            ParticleSystem sparks = SilverVfx.CreateParticles("Sparks", ghost.transform, material).GetComponent<ParticleSystem>();
            ParticleSystem.MainModule sparkMain = sparks.main;
            sparkMain.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
            sparkMain.startSpeed = new ParticleSystem.MinMaxCurve(1f, 3f);
            sparkMain.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.22f);
            sparkMain.startColor = new ParticleSystem.MinMaxGradient(SilverColors.psychicCore, Color.white);
            // World space leaves the sparks behind as the orb moves, which forms a short trail
            // from the 0.6 sphere.
            sparkMain.simulationSpace = ParticleSystemSimulationSpace.World;
            sparkMain.maxParticles = 40;
            ParticleSystem.EmissionModule sparkEmission = sparks.emission;
            sparkEmission.rateOverTime = 30f;
            ParticleSystem.ShapeModule sparkShape = sparks.shape;
            sparkShape.shapeType = ParticleSystemShapeType.Sphere;
            sparkShape.radius = 0.6f;
            Light light = ghost.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = SilverColors.psychic;
            // Scale 2 gives 6 × 1.5 = 9; scale 0.3 gives 6 × 0.5 = 3. A scale-inheriting ghost
            // keeps 6.
            light.range = fixedScale > 0f ? 6f * Mathf.Clamp(fixedScale, 0.5f, 1.5f) : 6f;
            light.intensity = 2f;
            return ghost;
        }
        /// <summary>
        /// Set in Build and read there for the ball; it is not part of Set.
        /// </summary>
        static GameObject ballImpact = null;
        /// <summary>
        /// level sets how much is layered in. Every level has a flash sphere, rays and a fading
        /// light. Level 1 and up add a ground shockwave and falling sparks; level 3 and up add a
        /// second ring, a bright core and high intensity. At level 0 that is 8 rays and a light of
        /// range 10 and intensity 3. At level 5 it is 28 rays, 50 sparks, range 30, intensity 8 and
        /// a 0.6 s fade.
        /// </summary>
        static GameObject CreateImpactEffect(string name, Material material, Material ringMaterial, int level) {
            GameObject holder = new GameObject(name);
            GameObject effect = PrefabAPI.InstantiateClone(holder, name, false);
            UnityEngine.Object.Destroy(holder);
            var comp = effect.AddComponent<EffectComponent>();
            // applyScale lets the scale in the spawning EffectData resize each instance.
            comp.applyScale = true;
            comp.parentToReferencedTransform = false;
            comp.positionAtReferencedTransform = false;
            var attr = effect.AddComponent<VFXAttributes>();
            attr.vfxPriority = VFXAttributes.VFXPriority.Always;
            attr.vfxIntensity = level >= 3 ? VFXAttributes.VFXIntensity.High : VFXAttributes.VFXIntensity.Medium;
            // At 1.2 s, the timer outlasts the longest particles here, the sparks at up to 0.6 s.
            effect.AddComponent<DestroyOnTimer>().duration = 1.2f;
            // Used only for spark speeds: at level 4, scale 2 gives speeds of 8 to 24.
            float scale = 1f + level * 0.25f;
            ParticleSystem burst = SilverVfx.CreateParticles("Sphere", effect.transform, material).GetComponent<ParticleSystem>();
            SilverVfx.ConfigureBurst(burst, 1, 0.3f + level * 0.04f);
            ParticleSystem.MainModule bm = burst.main;
            bm.startSize = 2.4f;
            bm.startColor = Color.white;
            ParticleSystem.SizeOverLifetimeModule bs = burst.sizeOverLifetime;
            bs.enabled = true;
            // The sphere grows from half to full size as it fades.
            bs.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1f));
            ParticleSystem.ColorOverLifetimeModule bcol = burst.colorOverLifetime;
            bcol.enabled = true;
            bcol.color = SilverVfx.FadeOut();
            ParticleSystem rays = SilverVfx.CreateParticles("Rays", effect.transform, material).GetComponent<ParticleSystem>();
            SilverVfx.ConfigureBurst(rays, 8 + level * 4, 0.25f);
            ParticleSystem.MainModule rm = rays.main;
            rm.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.25f + level * 0.04f);
            rm.startSize3D = true;
            rm.startSizeX = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
            rm.startSizeY = new ParticleSystem.MinMaxCurve(1.2f, 2.2f + level * 0.3f);
            rm.startSizeZ = 1f;
            // Each ray gets a random angle over a full turn.
            rm.startRotation = new ParticleSystem.MinMaxCurve(0f, (float)(Math.PI * 2));
            rm.startColor = new ParticleSystem.MinMaxGradient(Color.white, SilverColors.psychic);
            ParticleSystem.ColorOverLifetimeModule ccol = rays.colorOverLifetime;
            ccol.enabled = true;
            ccol.color = SilverVfx.FadeOut();
            if (level >= 1) {
                // The shockwave lasts a little longer at each level: 0.4 s at level 1 and 0.6 s at
                // level 5.
                AddRing(effect.transform, ringMaterial, "Shockwave", 0.35f + level * 0.05f, 2.2f, 1f);
                GameObject sparkObject = SilverVfx.CreateParticles("Sparks", effect.transform, material);
                ParticleSystem sparks = sparkObject.GetComponent<ParticleSystem>();
                // Spark count rises by 8 per level, from 18 at level 1.
                SilverVfx.ConfigureBurst(sparks, 10 + level * 8, 0.5f);
                ParticleSystem.MainModule sm = sparks.main;
                sm.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
                sm.startSpeed = new ParticleSystem.MinMaxCurve(4f * scale, 12f * scale);
                sm.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
                sm.startColor = new ParticleSystem.MinMaxGradient(SilverColors.psychicCore, Color.white);
                // A touch of gravity arcs the outward sparks downward.
                sm.gravityModifier = 0.6f;
                ParticleSystem.ShapeModule ss = sparks.shape;
                ss.enabled = true;
                ss.shapeType = ParticleSystemShapeType.Sphere;
                ss.radius = 0.2f;
                ParticleSystemRenderer sr = sparkObject.GetComponent<ParticleSystemRenderer>();
                sr.renderMode = ParticleSystemRenderMode.Stretch;
                sr.lengthScale = 3f;
                ParticleSystem.ColorOverLifetimeModule scol = sparks.colorOverLifetime;
                scol.enabled = true;
                scol.color = SilverVfx.FadeOut();
            }
            if (level >= 3) {
                // The second ring is wider and fainter than the first.
                AddRing(effect.transform, ringMaterial, "Shockwave2", 0.7f, 2.8f, 0.6f);
                ParticleSystem cross = SilverVfx.CreateParticles("Core", effect.transform, material).GetComponent<ParticleSystem>();
                SilverVfx.ConfigureBurst(cross, 1, 0.18f);
                ParticleSystem.MainModule crm = cross.main;
                crm.startSize = 1.2f;
                crm.startColor = Color.white;
                ParticleSystem.ColorOverLifetimeModule ccol2 = cross.colorOverLifetime;
                ccol2.enabled = true;
                ccol2.color = SilverVfx.FadeOut();
            }
            Light light = effect.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = SilverColors.psychic;
            light.range = 10f + level * 4f;
            light.intensity = 3f + level;
            // The light fade runs 0.3 s plus 0.06 s per level.
            effect.AddComponent<FadeLight>().duration = 0.3f + level * 0.06f;
            return effect;
        }
        /// <summary>
        /// size multiplies the wave rings' distance and size, the spark count and speed, and the
        /// light, while the flash grows only with √size. applyScale is off, so the size is fixed
        /// per prefab. Size 1 gives rings 1 and 3.5 units ahead, 30 sparks and no third wave. Any
        /// size above 1 adds a third wave 6.5 × size ahead, and size 4 gives a 4.4 flash.
        /// </summary>
        static GameObject CreateSlapEffect(string name, Material material, Material ringMaterial, float size) {
            GameObject holder = new GameObject(name);
            GameObject slap = PrefabAPI.InstantiateClone(holder, name, false);
            UnityEngine.Object.Destroy(holder);
            EffectComponent comp = slap.AddComponent<EffectComponent>();
            comp.applyScale = false;
            comp.parentToReferencedTransform = false;
            comp.positionAtReferencedTransform = false;
            var attr = slap.AddComponent<VFXAttributes>();
            attr.vfxPriority = VFXAttributes.VFXPriority.Always;
            attr.vfxIntensity = VFXAttributes.VFXIntensity.Medium;
            slap.AddComponent<DestroyOnTimer>().duration = 1f;
            ParticleSystem flash = SilverVfx.CreateParticles("Flash", slap.transform, material).GetComponent<ParticleSystem>();
            SilverVfx.ConfigureBurst(flash, 1, 0.18f);
            ParticleSystem.MainModule fm = flash.main;
            fm.startSize = 2.2f * Mathf.Sqrt(size);
            fm.startColor = Color.white;
            ParticleSystem.ColorOverLifetimeModule fcol = flash.colorOverLifetime;
            fcol.enabled = true;
            fcol.color = SilverVfx.FadeOut();
            AddWaveRing(slap.transform, ringMaterial, "Wave1", 1f * size, 0.3f, 2.5f * size, 1f);
            AddWaveRing(slap.transform, ringMaterial, "Wave2", 3.5f * size, 0.4f, 4.5f * size, 0.6f);
            if (size > 1f) AddWaveRing(slap.transform, ringMaterial, "Wave3", 6.5f * size, 0.5f, 6f * size, 0.4f);
            GameObject sparkObject = SilverVfx.CreateParticles("Sparks", slap.transform, material);
            ParticleSystem sparks = sparkObject.GetComponent<ParticleSystem>();
            SilverVfx.ConfigureBurst(sparks, Mathf.RoundToInt(30f * size), 0.4f);
            ParticleSystem.MainModule sm = sparks.main;
            sm.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.4f);
            sm.startSpeed = new ParticleSystem.MinMaxCurve(18f * size, 34f * size);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            sm.startColor = new ParticleSystem.MinMaxGradient(SilverColors.psychicCore, Color.white);
            ParticleSystem.ShapeModule ss = sparks.shape;
            ss.enabled = true;
            // A 36° cone sprays the sparks forward, along the same axis as the rings.
            ss.shapeType = ParticleSystemShapeType.Cone;
            ss.angle = 36f;
            ss.radius = 0.3f;
            ParticleSystemRenderer sr = sparkObject.GetComponent<ParticleSystemRenderer>();
            sr.renderMode = ParticleSystemRenderMode.Stretch;
            sr.lengthScale = 4f;
            ParticleSystem.ColorOverLifetimeModule scol = sparks.colorOverLifetime;
            scol.enabled = true;
            scol.color = SilverVfx.FadeOut();
            Light slapLight = slap.AddComponent<Light>();
            slapLight.type = LightType.Point;
            slapLight.color = SilverColors.psychic;
            slapLight.range = 12f * size;
            slapLight.intensity = 4f * size;
            slap.AddComponent<FadeLight>().duration = 0.3f;
            return slap;
        }
        /// <summary>
        /// parentToReferencedTransform keeps the flash attached to the transform it is spawned on.
        /// The final loop puts every particle system into local space, so the whole effect moves
        /// with that transform. With size 1.6, the flare count is round(8) = 8 and the spark count
        /// round(25.6) = 26.
        /// </summary>
        static GameObject CreateMuzzleEffect(string name, Material material, Material ringMaterial, float size) {
            GameObject holder = new GameObject(name);
            GameObject effect = PrefabAPI.InstantiateClone(holder, name, false);
            UnityEngine.Object.Destroy(holder);
            EffectComponent comp = effect.AddComponent<EffectComponent>();
            comp.applyScale = false;
            comp.parentToReferencedTransform = true;
            comp.positionAtReferencedTransform = false;
            VFXAttributes attr = effect.AddComponent<VFXAttributes>();
            attr.vfxPriority = VFXAttributes.VFXPriority.Always;
            attr.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            // Pooling is off, as for the ghosts.
            attr.DoNotPool = true;
            effect.AddComponent<DestroyOnTimer>().duration = 0.8f;
            ParticleSystem core = SilverVfx.CreateParticles("Core", effect.transform, material).GetComponent<ParticleSystem>();
            SilverVfx.ConfigureBurst(core, 1, 0.08f);
            ParticleSystem.MainModule cm = core.main;
            cm.startSize = 1.4f * size;
            cm.startColor = Color.white;
            ParticleSystem.SizeOverLifetimeModule cs = core.sizeOverLifetime;
            cs.enabled = true;
            cs.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.4f));
            ParticleSystem glow = SilverVfx.CreateParticles("Glow", effect.transform, material).GetComponent<ParticleSystem>();
            SilverVfx.ConfigureBurst(glow, 1, 0.14f);
            ParticleSystem.MainModule gm = glow.main;
            gm.startSize = 2.6f * size;
            gm.startColor = new Color(SilverColors.psychic.r, SilverColors.psychic.g, SilverColors.psychic.b, 0.85f);
            ParticleSystem.ColorOverLifetimeModule gcol = glow.colorOverLifetime;
            gcol.enabled = true;
            gcol.color = SilverVfx.FadeOut();
            // Launch flare: bright streaks firing forward, away from the weapon.
            GameObject flareObject = SilverVfx.CreateParticles("Flare", effect.transform, material);
            ParticleSystem flare = flareObject.GetComponent<ParticleSystem>();
            // A narrow 12° cone keeps the flare streaks close to the firing direction.
            SilverVfx.ConfigureBurst(flare, Mathf.RoundToInt(5f * size), 0.1f);
            ParticleSystem.MainModule fm = flare.main;
            fm.startSpeed = new ParticleSystem.MinMaxCurve(10f * size, 18f * size);
            fm.startSize = new ParticleSystem.MinMaxCurve(0.5f * size, 0.8f * size);
            fm.startColor = new ParticleSystem.MinMaxGradient(Color.white, SilverColors.psychicCore);
            ParticleSystem.ShapeModule fshape = flare.shape;
            fshape.enabled = true;
            fshape.shapeType = ParticleSystemShapeType.Cone;
            fshape.angle = 12f;
            fshape.radius = 0.05f;
            ParticleSystemRenderer frenderer = flareObject.GetComponent<ParticleSystemRenderer>();
            frenderer.renderMode = ParticleSystemRenderMode.Stretch;
            frenderer.lengthScale = 2.5f;
            frenderer.velocityScale = 0.05f;
            ParticleSystem.ColorOverLifetimeModule fcol = flare.colorOverLifetime;
            fcol.enabled = true;
            fcol.color = SilverVfx.FadeOut();
            GameObject sparkObject = SilverVfx.CreateParticles("Sparks", effect.transform, material);
            ParticleSystem sparks = sparkObject.GetComponent<ParticleSystem>();
            SilverVfx.ConfigureBurst(sparks, Mathf.RoundToInt(16f * size), 0.25f);
            ParticleSystem.MainModule sm = sparks.main;
            sm.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.25f);
            sm.startSpeed = new ParticleSystem.MinMaxCurve(18f * size, 32f * size);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
            sm.startColor = new ParticleSystem.MinMaxGradient(SilverColors.psychicCore, Color.white);
            ParticleSystem.ShapeModule ss = sparks.shape;
            ss.enabled = true;
            ss.shapeType = ParticleSystemShapeType.Cone;
            ss.angle = 22f;
            ss.radius = 0.1f;
            ParticleSystemRenderer sr = sparkObject.GetComponent<ParticleSystemRenderer>();
            sr.renderMode = ParticleSystemRenderMode.Stretch;
            sr.lengthScale = 4f;
            ParticleSystem.ColorOverLifetimeModule scol = sparks.colorOverLifetime;
            scol.enabled = true;
            scol.color = SilverVfx.FadeOut();
            // Two forward rings: the nearer one is larger, the farther one smaller and fainter.
            AddWaveRing(effect.transform, ringMaterial, "Ring", 0.5f * size, 0.16f, 2f * size, 0.9f);
            AddWaveRing(effect.transform, ringMaterial, "Ring2", 1.6f * size, 0.2f, 1.3f * size, 0.6f);
            Light light = effect.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = SilverColors.psychic;
            light.range = 9f * size;
            light.intensity = 5f;
            effect.AddComponent<FadeLight>().duration = 0.15f;
            // Runs last so it also covers the rings added just above.
            foreach (ParticleSystem ps in effect.GetComponentsInChildren<ParticleSystem>(true)) { ParticleSystem.MainModule m = ps.main; m.simulationSpace = ParticleSystemSimulationSpace.Local; }
            return effect;
        }
        /// <summary>
        /// Places one ring on the parent's local forward axis at distance; it grows from 0.3 of its
        /// size to full while fading.
        /// </summary>
        static void AddWaveRing(Transform parent, Material ringMaterial, string name, float distance, float lifetime, float size, float alpha) {
            GameObject ring = SilverVfx.CreateParticles(name, parent, ringMaterial);
            ring.transform.localPosition = new Vector3(0f, 0f, distance);
            ParticleSystem ps = ring.GetComponent<ParticleSystem>();
            SilverVfx.ConfigureBurst(ps, 1, lifetime);
            ParticleSystem.MainModule m = ps.main;
            m.startSize = size;
            m.startColor = new Color(1f, 1f, 1f, alpha);
            ParticleSystem.SizeOverLifetimeModule s = ps.sizeOverLifetime;
            s.enabled = true;
            s.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.3f, 1f, 1f));
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            c.color = SilverVfx.FadeOut();
            // The ring plane sits forward of the hand: keep local-facing so it turns with the character.
            ParticleSystemRenderer renderer = ring.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.Local;
        }
        /// <summary>
        /// A looping glow with no EffectComponent or DestroyOnTimer, so it keeps emitting until its
        /// instance is destroyed. Shape scaling stops a scaled parent from resizing the particles,
        /// but in super form Exaggerate switches this to Hierarchy.
        /// </summary>
        static GameObject CreateHandGlow(string name, Material material) {
            GameObject holder = new GameObject(name);
            GameObject hand = PrefabAPI.InstantiateClone(holder, name, false);
            UnityEngine.Object.Destroy(holder);
            ParticleSystem core = SilverVfx.CreateParticles("Core", hand.transform, material).GetComponent<ParticleSystem>();
            ParticleSystem.MainModule main = core.main;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.loop = true;
            main.duration = 1f;
            main.startLifetime = 0.12f;
            main.startSpeed = 0f;
            main.startSize = 0.45f;
            // Near-white core with a touch of cyan.
            main.startColor = new Color(0.85f, 1f, 1f, 1f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 20;
            ParticleSystem.EmissionModule emission = core.emission;
            emission.rateOverTime = 40f;
            ParticleSystem.ShapeModule shape = core.shape;
            shape.enabled = false;
            ParticleSystem trail = SilverVfx.CreateParticles("Trail", hand.transform, material).GetComponent<ParticleSystem>();
            ParticleSystem.MainModule trx = trail.main;
            trx.scalingMode = ParticleSystemScalingMode.Shape;
            trx.loop = true;
            trx.duration = 1f;
            trx.startLifetime = 0.35f;
            trx.startSpeed = 0f;
            trx.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.28f);
            trx.startColor = new ParticleSystem.MinMaxGradient(SilverColors.psychic, SilverColors.psychicCore);
            // World-space particles are emitted 30 per second plus 25 per unit the hand moves, so
            // a swing leaves a trail; they are capped at 200.
            trx.simulationSpace = ParticleSystemSimulationSpace.World;
            trx.maxParticles = 200;
            ParticleSystem.EmissionModule tre = trail.emission;
            tre.rateOverTime = 30f;
            tre.rateOverDistance = 25f;
            ParticleSystem.ShapeModule trs = trail.shape;
            trs.enabled = false;
            ParticleSystem.SizeOverLifetimeModule trolt = trail.sizeOverLifetime;
            trolt.enabled = true;
            // Trail particles shrink linearly to a tenth of their size as they fade.
            trolt.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.1f));
            ParticleSystem.ColorOverLifetimeModule trc = trail.colorOverLifetime;
            trc.enabled = true;
            trc.color = SilverVfx.FadeOut();
            Light light = hand.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = SilverColors.psychic;
            light.range = 3f;
            light.intensity = 2f;
            return hand;
        }
        /// <summary>
        /// Builds the flash for a charge step (max false) or for reaching full charge (max true).
        /// The max version has more and larger sparks, a flash that grows instead of shrinking, a
        /// ground ring, and a brighter, longer light.
        /// </summary>
        static GameObject CreateChargeEffect(string name, Material material, Material ringMaterial, bool max) {
            GameObject holder = new GameObject(name);
            GameObject effect = PrefabAPI.InstantiateClone(holder, name, false);
            UnityEngine.Object.Destroy(holder);
            ParticleSystem sparks = SilverVfx.CreateParticles("Sparks", effect.transform, material).GetComponent<ParticleSystem>();
            SilverVfx.ConfigureBurst(sparks, max ? 40 : 22, max ? 0.45f : 0.3f);
            ParticleSystem.MainModule sm = sparks.main;
            sm.simulationSpace = ParticleSystemSimulationSpace.Local;
            sm.scalingMode = ParticleSystemScalingMode.Shape;
            // Level-up sparks converge inward on the hand; the max burst flies outward.
            sm.startSpeed = max
                ? new ParticleSystem.MinMaxCurve(7f, 11f)
                : new ParticleSystem.MinMaxCurve(-6.5f, -5f);
            sm.startSize = max
                ? new ParticleSystem.MinMaxCurve(0.2f, 0.4f)
                : new ParticleSystem.MinMaxCurve(0.15f, 0.28f);
            sm.startColor = new ParticleSystem.MinMaxGradient(SilverColors.psychic, SilverColors.psychicCore);
            ParticleSystem.ShapeModule ss = sparks.shape;
            ss.enabled = true;
            ss.shapeType = ParticleSystemShapeType.Sphere;
            // Level-up sparks start on the surface of a 1.7 sphere, since a thickness of 0 means
            // the shell only. At 5 to 6.5 units per second for 0.3 s they cover 1.5 to 1.95, which
            // brings them to about the centre. The max burst fills a 0.3 sphere instead.
            ss.radius = max ? 0.3f : 1.7f;
            ss.radiusThickness = max ? 1f : 0f;
            ParticleSystem.SizeOverLifetimeModule sv = sparks.sizeOverLifetime;
            sv.enabled = true;
            sv.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, max ? 0.2f : 0.5f));
            ParticleSystem.ColorOverLifetimeModule sc = sparks.colorOverLifetime;
            sc.enabled = true;
            sc.color = SilverVfx.FadeOut();
            ParticleSystemRenderer sr = sparks.GetComponent<ParticleSystemRenderer>();
            sr.renderMode = ParticleSystemRenderMode.Stretch;
            sr.velocityScale = 0.04f;
            sr.lengthScale = 1.5f;
            ParticleSystem flash = SilverVfx.CreateParticles("Flash", effect.transform, material).GetComponent<ParticleSystem>();
            SilverVfx.ConfigureBurst(flash, 1, max ? 0.3f : 0.2f);
            ParticleSystem.MainModule fm = flash.main;
            fm.simulationSpace = ParticleSystemSimulationSpace.Local;
            fm.scalingMode = ParticleSystemScalingMode.Shape;
            fm.startSize = max ? 3.2f : 1.4f;
            fm.startColor = new Color(0.85f, 1f, 1f, max ? 0.9f : 0.6f);
            ParticleSystem.SizeOverLifetimeModule fv = flash.sizeOverLifetime;
            fv.enabled = true;
            // The max flash swells from 0.3 to full size; the step flash shrinks from full to a
            // tenth.
            fv.size = new ParticleSystem.MinMaxCurve(1f, max
                ? AnimationCurve.EaseInOut(0f, 0.3f, 1f, 1f)
                : AnimationCurve.EaseInOut(0f, 1f, 1f, 0.1f));
            ParticleSystem.ColorOverLifetimeModule fc = flash.colorOverLifetime;
            fc.enabled = true;
            fc.color = SilverVfx.FadeOut();
            if (max) {
                AddRing(effect.transform, ringMaterial, "Ring", 0.4f, 4f, 0.8f);
            }
            Light light = effect.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = SilverColors.psychic;
            light.range = max ? 9f : 5f;
            light.intensity = max ? 6f : 3f;
            effect.AddComponent<FadeLight>().duration = max ? 0.45f : 0.25f;
            // The 1.2 s timer outlasts every particle and the light fade above.
            effect.AddComponent<DestroyOnTimer>().duration = 1.2f;
            return effect;
        }
        /// <summary>
        /// Places one ring at the parent's origin; it grows from 15% to full size while fading.
        /// </summary>
        static void AddRing(Transform parent, Material ringMaterial, string name, float lifetime, float size, float alpha) {
            GameObject ring = SilverVfx.CreateParticles(name, parent, ringMaterial);
            ParticleSystem ps = ring.GetComponent<ParticleSystem>();
            SilverVfx.ConfigureBurst(ps, 1, lifetime);
            ParticleSystem.MainModule m = ps.main;
            m.startSize = size;
            m.startColor = new Color(1f, 1f, 1f, alpha);
            ParticleSystem.SizeOverLifetimeModule s = ps.sizeOverLifetime;
            s.enabled = true;
            s.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.15f, 1f, 1f));
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = SilverVfx.FadeOut();
            // Lie flat on the ground plane.
            ring.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        }
        // Soft ring texture for the shockwaves.
        static Texture2D CreateRingTexture() {
            // Alpha is a Gaussian ring peaking at radius 0.82 of the half-width, with width 0.07.
            // At r = 0.89 it is e^-1 ≈ 0.37, and at r = 0.96 it is e^-4 ≈ 0.02. Pixels beyond r =
            // 1, the corners, are cleared.
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 128; y++) {
                for (int x = 0; x < 128; x++) {
                    float dx = ((x + 0.5f) / 128f) * 2f - 1f;
                    float dy = ((y + 0.5f) / 128f) * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Exp(-Mathf.Pow((r - 0.82f) / 0.07f, 2f));
                    if (r > 1f) a = 0f;
                    texture.SetPixel(x, y, new Color(a, a, a, a));
                }
            }
            texture.Apply();
            return texture;
        }
        // Clear the optional addressable ghost reference so the assigned ghostPrefab is used.
        static void ClearGhostReference(ProjectileController controller) {
            // GetField with only a name finds public fields only. The first name found wins, and
            // if neither field exists, the controller is left unchanged.
            var field = typeof(ProjectileController).GetField("ghostPrefabAddress") ?? typeof(ProjectileController).GetField("ghostPrefabReference");
            if (field != null) field.SetValue(controller, null);
        }
    }
}
