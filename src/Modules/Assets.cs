/*
 * Builds and caches Silver's visual and audio assets: recolored materials, gradient ramp textures,
 * boost flash and aura effects, a homing reticle and a power-boost particle prefab. It also
 * registers effects, tracers and sound events with the content pack. Initialize loads the embedded
 * sound bank, then PopulateAssets builds the effect prefabs, reading ramps through lazily cached
 * static properties that create each texture on first access. Most materials come from
 * RecolorMaterial, which copies a base-game or HedgehogUtils material and writes a tint color and
 * ramp into whichever shader properties exist. Gold variants reuse the same builders while a
 * shared gold flag is switched on temporarily.
 */
using BepInEx;
using EntityStates;
using HedgehogUtils.Modules;
using HedgehogUtils.Modules.ComponentUtils;
using LookingGlass.ItemStatsNameSpace;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using SilverTheHedgehog.Components;
using SilverTheHedgehog.Rig;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static SilverTheHedgehog.SilverTheHedgehogPlugin;

namespace SilverTheHedgehog.Modules
{
    public static class Assets
    {
        public static GameObject boostAuraEffect;
        /// <summary>
        /// Power-boost particle prefab built by CreatePowerParticles; it stays null if building it
        /// threw.
        /// </summary>
        public static GameObject powerBoostHud;
        private static Texture2D boostRamp;
        private static Texture2D powerRamp;
        public static GameObject powerBoostFlashEffect;
        public static GameObject boostFlashEffect;
        public static GameObject powerBoostAuraEffect;
        public static GameObject superBoostFlashEffect;
        public static GameObject superBoostAuraEffect;
        private static Material superBoostOverlay;
        private static Texture2D superRamp;
        /// <summary>
        /// Set by PopulateAssets from a clone of the Huntress tracking indicator; it stays null
        /// when that prefab cannot be loaded.
        /// </summary>
        public static GameObject homingIndicatorPrefab;

        /// <summary>
        /// Setup for super form ramp, made to be orange and gold.
        /// </summary>
        static Texture2D SuperRamp
        {
            get
            {
                // Unity's overloaded bool check treats a destroyed texture like null, so the ramp
                // is rebuilt after destruction as well as on first read.
                if (!superRamp)
                {
                    // Dark orange to gold to near white; the gold middle key is the same color
                    // passed to the super flash and aura effects.
                    superRamp = BoostRamp("SilverSuperBoost",
                        new Color(0.55f, 0.3f, 0f, 1f),
                        SilverColors.goldPsychic,
                        new Color(1f, 0.97f, 0.75f, 1f)
                    );
                }
                return superRamp;
            }
        }
        /// <summary>
        /// Material for super form burn effect.
        /// </summary>
        public static Material SuperBoostOverlay
        {
            get
            {
                // When matOnHelfire fails to load, nothing is cached and null is returned, so each
                // later read tries the load again.
                if (!superBoostOverlay)
                {
                    var onHelfire = RoR2.LegacyResourcesAPI.Load<Material>("Materials/matOnHelfire");
                    if (onHelfire)
                    {
                        // Uses the super ramp so the burn overlay matches the super flash and
                        // aura.
                        superBoostOverlay = RecolorMaterial(onHelfire, SilverColors.goldPsychic, SuperRamp);
                        superBoostOverlay.name = "matSilverSuperBoostOverlay";
                    }
                }
                return superBoostOverlay;
            }
        }

        public static Texture2D BoostRampTex
        {
            get
            {
                if (!boostRamp)
                {
                    boostRamp = BoostRamp("SilverBoost", SilverColors.boostDark, SilverColors.boost, SilverColors.boostCore);
                }
                return boostRamp;
            }
        }

        public static Texture2D PowerRamp
        {
            get
            {
                if (!powerRamp)
                {
                    powerRamp = BoostRamp("SilverPowerBoost", SilverColors.powerBoostDark, SilverColors.powerBoost, SilverColors.powerBoostCore);
                }
                return powerRamp;
            }
        }

        private static Material powerBoostOverlay;
        public static Material PowerBoostOverlay
        {
            get
            {
                if (!powerBoostOverlay)
                {
                    var onHelfire = RoR2.LegacyResourcesAPI.Load<Material>("Materials/matOnHelfire");
                    if (onHelfire)
                    {
                        powerBoostOverlay = RecolorMaterial(onHelfire,
                            SilverColors.boost,
                            BoostRampTex);
                    }
                }
                return powerBoostOverlay;
            }
        }

        private static Material psychicPaleOutline;
        private static Material psychicStrongOutline;
        private static Material psychicNextOutline;
        private static Material psychicGlowOverlay;

        public static Material PsychicNextOutline
        {
            get
            {
                // BuildNextOutline returns null while the HedgehogUtils super-form overlay is
                // missing, which leaves the cache empty so a later read retries; the other psychic
                // getters behave the same way.
                if (!psychicNextOutline)
                {
                    psychicNextOutline = BuildNextOutline();
                }
                return psychicNextOutline;
            }
        }
        public static Material PsychicPaleOutline
        {
            get
            {
                if (!psychicPaleOutline)
                {
                    psychicPaleOutline = BuildPaleOutline();
                }
                return psychicPaleOutline;
            }
        }
        public static Material PsychicGlowOverlay
        {
            get
            {
                if (!psychicGlowOverlay)
                {
                    psychicGlowOverlay = BuildGlowOverlay();
                }
                return psychicGlowOverlay;
            }
        }
        public static Material PsychicStrongOutline
        {
            get
            {
                if (!psychicStrongOutline)
                {
                    psychicStrongOutline = BuildStrongOutline();
                }
                return psychicStrongOutline;
            }
        }

        /// <summary>
        /// Suffix appended to ramp and material names. It reads Gold only while Gold() has the flag
        /// switched on, so gold builds are named apart from the regular ones.
        /// </summary>
        static string PaletteName => SilverColors.gold ? "Gold" : "";

        /// <summary>
        /// Copies the HedgehogUtils super-form overlay, recolored with the psychic color and a new
        /// psychic ramp. Each call creates a fresh ramp texture and material, so the results are
        /// kept in the cache fields instead of rebuilt on every use.
        /// </summary>
        private static Material BuildStrongOutline()
        {
            if (!HedgehogUtils.Assets.superFormOverlay)
            {
                return null;
            }
            var material = RecolorMaterial(HedgehogUtils.Assets.superFormOverlay, SilverColors.psychic,
                BoostRamp("SilverPsychic" + PaletteName,
                    SilverColors.psychicDark,
                    SilverColors.psychic,
                    SilverColors.psychicCore));
            material.name = "matSilverPsychicOutline" + PaletteName;
            return material;
        }

        private static Material BuildNextOutline()
        {
            if (!HedgehogUtils.Assets.superFormOverlay)
            {
                return null;
            }
            var material = RecolorMaterial(HedgehogUtils.Assets.superFormOverlay, SilverColors.psychicNext,
                BoostRamp("SilverPsychicNext" + PaletteName,
                    SilverColors.psychicNextDark, SilverColors.psychicNext,
                    SilverColors.psychicCore));
            material.name = "matSilverPsychicNextOutline" + PaletteName;
            return material;
        }

        private static Material BuildPaleOutline()
        {
            if (!HedgehogUtils.Assets.superFormOverlay)
            {
                return null;
            }
            var material = RecolorMaterial(HedgehogUtils.Assets.superFormOverlay, SilverColors.psychicPale,
                BoostRamp("SilverPsychicPale" + PaletteName,
                    SilverColors.psychicPaleDark, SilverColors.psychicPale,
                    SilverColors.psychicCore));
            material.name = "matSilverPsychicPaleOutline" + PaletteName;
            return material;
        }
        /// <summary>
        /// Recolors the overlay material of BurnEffectController.normalEffect, and returns null
        /// when that effect or its overlay material is absent.
        /// </summary>
        private static Material BuildGlowOverlay()
        {
            var burn = BurnEffectController.normalEffect;
            if (burn == null || !burn.overlayMaterial)
            {
                return null;
            }
            var ramp = BoostRamp("SilverPsychicGlow" + PaletteName,
                SilverColors.psychicDark, SilverColors.psychic, SilverColors.psychicCore);
            var material = RecolorMaterial(burn.overlayMaterial, SilverColors.psychic, ramp);
            material.name = "matSilverPsychicGlow" + PaletteName;
            return material;
        }

        /// <summary>
        /// Runs a builder with SilverColors.gold forced on and stores the result in the given cache
        /// field. The finally block restores the flag even if the builder throws, so later non-gold
        /// builds are unaffected. A null result is not cached, so the build is tried again on the
        /// next call.
        /// </summary>
        static Material Gold(ref Material cache, Func<Material> build)
        {
            if (!cache)
            {
                bool saved = SilverColors.gold;
                SilverColors.gold = true;
                try { cache = build(); }
                finally { SilverColors.gold = saved; }
            }
            return cache;
        }

        /// <summary>
        /// Bodies that SuperSilver reports as super get the gold variant, and all other bodies get
        /// the regular cached material; both variants are built lazily on first request.
        /// </summary>
        public static Material PsychicStrongOutlineFor(CharacterBody body) => SuperSilver.IsSuper(body) ? Gold(ref strongOutlineGold, BuildStrongOutline) : PsychicStrongOutline;
        public static Material PsychicNextOutlineFor(CharacterBody body) => SuperSilver.IsSuper(body) ? Gold(ref nextOutlineGold, BuildNextOutline) : PsychicNextOutline;
        public static Material PsychicPaleOutlineFor(CharacterBody body) => SuperSilver.IsSuper(body) ? Gold(ref paleOutlineGold, BuildPaleOutline) : PsychicPaleOutline;
        public static Material PsychicGlowOverlayFor(CharacterBody body) => SuperSilver.IsSuper(body) ? Gold(ref glowOverlayGold, BuildGlowOverlay) : PsychicGlowOverlay;
        private static Material strongOutlineGold;
        private static Material nextOutlineGold;
        private static Material paleOutlineGold;
        private static Material glowOverlayGold;

        /// <summary>
        /// Fills a 256-by-8 texture with a left-to-right gradient: black to dark over the first 15
        /// percent, dark to main up to 60 percent, then main to core. For example, x = 128 gives t
        /// of about 0.502, about 78 percent of the way from dark to main. Alpha is t times 1.6,
        /// clamped, so it is 0 at the left edge and reaches 1 at t = 0.625, about x = 160.
        /// </summary>
        public static Texture2D BoostRamp(string name, Color dark, Color main, Color core)
        {
            // Clamp wrapping makes samples outside 0..1 return the end colors instead of wrapping
            // around to the other side.
            var tex = new Texture2D(256, 8, TextureFormat.RGBA32, false) { name = "texRamp" + name, wrapMode = TextureWrapMode.Clamp };
            for (int x = 0; x < 256; x++)
            {
                float t = x / 255f;
                Color color;
                if (t < 0.15f)
                    color = Color.Lerp(Color.black, dark, t / 0.15f);
                else if (t < 0.6f)
                    color = Color.Lerp(dark, main, (t - 0.15f) / 0.45f);
                else
                    color = Color.Lerp(main, core, (t - 0.6f) / 0.4f);
                color.a = Mathf.Clamp01(t * 1.6f);
                for (int y = 0; y < 8; y++)
                    tex.SetPixel(x, y, color);
            }
            // Apply uploads the SetPixel writes to the GPU; without it the texture renders with
            // its initial contents.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Loads the sound bank before building the asset prefabs, with a timer mark between the
        /// two steps.
        /// </summary>
        internal static void Initialize()
        {
            LoadSoundbank();
            LoadTimer.Mark("sound banks");
            PopulateAssets();
        }

        internal static void LoadSoundbank()
        {
            // The bank is an embedded resource; when the stream is null, nothing is added and
            // nothing is logged.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SilverTheHedgehog.SilverBank.bnk"))
            {
                if (stream != null)
                {
                    // Reads the whole bank into memory and hands the bytes to R2API's SoundAPI.
                    var audioBankData = new byte[stream.Length];
                    stream.Read(audioBankData, 0, audioBankData.Length);
                    SoundAPI.SoundBanks.Add(audioBankData);
                }
            }
        }
        internal static void PopulateAssets()
        {
            SilverModel.Init();

            // Flash and aura effects for the power tier
            powerBoostFlashEffect = HedgehogUtils.Assets.CreateBoostFlashEffect("SilverPowerBoostFlash",
                PowerRamp, Color.white, SilverColors.powerBoost, true, 1f);
            // Both power effects share PowerRamp; reading it here creates the texture if nothing
            // has read it before.
            powerBoostAuraEffect = HedgehogUtils.Assets.CreateBoostAuraEffect("SilverPowerBoostAura",
                PowerRamp, Color.white, SilverColors.powerBoost, SilverColors.powerBoost, 1f);

            // Flash and aura effects for the super tier
            superBoostFlashEffect = HedgehogUtils.Assets.CreateBoostFlashEffect("SilverSuperBoostFlash",
                SuperRamp, Color.white, SilverColors.goldPsychic, true, 1.1f);
            superBoostAuraEffect = HedgehogUtils.Assets.CreateBoostAuraEffect("SilverSuperBoostAura",
                SuperRamp, Color.white, SilverColors.goldPsychic, SilverColors.goldPsychic, 1.1f);

            // Homing lock-on reticle: Huntress's tracking indicator, recolored
            try
            {
                var huntress = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");
                if (huntress)
                {
                    // The clone is not registered for networking, and it is edited instead of the
                    // Huntress prefab itself.
                    homingIndicatorPrefab = PrefabAPI.InstantiateClone(huntress, "SilverHomingIndicator", false);
                    foreach (var sprite in homingIndicatorPrefab.GetComponentsInChildren<SpriteRenderer>(true))
                    {
                        // Only RGB is replaced, so each sprite keeps its own alpha.
                        sprite.color = new Color(SilverColors.boost.r, SilverColors.boost.g, SilverColors.boost.b, sprite.color.a);
                    }
                    foreach (var renderer in homingIndicatorPrefab.GetComponentsInChildren<Renderer>(true))
                    {
                        // Sprites were already tinted through their color in the loop above.
                        if (renderer is SpriteRenderer)
                        {
                            continue;
                        }
                        var materials = renderer.sharedMaterials;
                        for (int i = 0; i < materials.Length; i++)
                        {
                            if (!materials[i])
                            {
                                continue;
                            }
                            // Each slot gets a copy, so the tint does not alter the material the
                            // Huntress prefab still uses.
                            var material = new Material(materials[i]);
                            if (material.HasProperty("_TintColor"))
                            {
                                material.SetColor("_TintColor", SilverColors.boost);
                            }
                            if (material.HasProperty("_Color"))
                            {
                                material.SetColor("_Color", SilverColors.boost);
                            }
                            materials[i] = material;
                        }
                        // sharedMaterials hands out a copy of the array, so the edited array has
                        // to be written back.
                        renderer.sharedMaterials = materials;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is logged, and PopulateAssets carries on with the remaining effects.
                Log.Error("Failed to create the homing reticle: " + e);
            }

            // The plain boost effects get no ramp and a near-black color.
            boostFlashEffect = HedgehogUtils.Assets.CreateBoostFlashEffect("SilverBoostFlash", null,
                new Color(0.07f, 0.07f, 0.07f), Color.black, false, 0.9f);
            boostAuraEffect = HedgehogUtils.Assets.CreateBoostAuraEffect("SilverBoostAura", null, new Color(0.07f, 0.07f, 0.07f), Color.black, Color.black, 0.9f);
            try
            {
                // Wrapped so that a failure leaves powerBoostHud null instead of stopping asset
                // setup.
                powerBoostHud = CreatePowerParticles();
            }
            catch (Exception e)
            {
                Log.Error("[Silver] power boost HUD: " + e.ToString());
            }
        }
        /// <summary>
        /// Balls shown at your position while power boosting. Stopped until something plays it.
        /// </summary>
        private static GameObject CreatePowerParticles()
        {
            // The temporary object only serves as the source for the prefab clone and is destroyed
            // right after, so no copy stays in the scene.
            var root = new GameObject("SilverPowerParticles");
            var effect = PrefabAPI.InstantiateClone(root, "SilverPowerParticles", false);
            UnityEngine.Object.DestroyImmediate(root);

            // Anchors span the whole parent and the size delta is zero, so the rect stretches to
            // fill its parent.
            var rect = effect.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;

            // Adding a ParticleSystem also adds its ParticleSystemRenderer, which GetComponent
            // fetches further down.
            var particle = effect.AddComponent<ParticleSystem>();
            // Stopping and clearing here, together with playOnAwake off, means the system emits
            // nothing until Play is called.
            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = particle.main;
            main.duration = 1f;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = 0.2f;
            main.startSpeed = 0f;
            main.startSize = 0.7f;
            // Each ball starts at a random angle between 0 and a full turn in radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = SilverColors.boost;
            main.maxParticles = 10;
            main.scalingMode = ParticleSystemScalingMode.Local;
            // Local so the parent's rotation swirls the pattern instead of tilting each ball
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            var emission = particle.emission;
            // At 20 per second with a 0.2 second life, about 4 balls are alive at a time, well
            // under the cap of 10.
            emission.rateOverTime = 20f;

            var shape = particle.shape;
            // With the shape off, every particle spawns at the emitter origin and stays there
            // because its start speed is zero.
            shape.enabled = false;

            var size = particle.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier goes linearly from 0.55 to 1 over each ball's life, so a 0.7
            // ball grows from about 0.385 to 0.7.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.55f, 1f, 1f));

            var color = particle.colorOverLifetime;
            color.enabled = true;
            var fade = new Gradient();
            // Alpha rises from 0 to full in the first 17 percent of life, holds until 74 percent,
            // then eases to 0.69. The colors stay white so that startColor alone sets the hue.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.64f, 0.02f),
                    new GradientAlphaKey(1f, 0.17f),
                    new GradientAlphaKey(1f, 0.74f),
                    new GradientAlphaKey(0.69f, 1f)
                });
            color.color = new ParticleSystem.MinMaxGradient(fade);

            var rotation = particle.rotationOverLifetime;
            rotation.enabled = true;
            // Each ball spins at a random rate between these bounds, in radians per second, in
            // either direction.
            rotation.z = new ParticleSystem.MinMaxCurve(-2.618f, 2.618f);

            var renderer = effect.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.maxParticleSize = 1f;
            // Without a glow material, the renderer keeps its default material.
            var glow = SilverVfx.FindGlowMaterial();
            if (glow)
            {
                renderer.sharedMaterial = SilverVfx.Tinted(glow, SilverColors.boost,
                    SilverVfx.Ramp(SilverColors.boost, Color.white), CreateSwirlTexture());
            }
            effect.AddComponent<PowerBoostHUD>();
            return effect;
        }
        /// <summary>
        /// White ring whose alpha grows with the angle around the center.
        /// </summary>
        private static Texture2D CreateSwirlTexture()
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // +-1 from the center, angle as 0..1 around it
                    float u = ((x + 0.5f) / 128f) * 2f - 1f;
                    float v = ((y + 0.5f) / 128f) * 2f - 1f;
                    float radius = Mathf.Sqrt(u * u + v * v);
                    // Atan2 spans -pi..pi, so adding pi and dividing by a full turn maps the angle
                    // to 0..1, with the seam on the negative u side.
                    float angle = (Mathf.Atan2(v, u) + Mathf.PI) / (Mathf.PI * 2f);

                    // A band around radius 0.72, fading in along the turn
                    float petal = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.72f) / 0.16f);
                    // Petal is 1 at radius 0.72 and 0 from 0.16 away, so the band is 0.56..0.88.
                    // Example: radius 0.80 gives petal 0.5, and on the positive u axis the angle
                    // is 0.5, so alpha is 0.25 times about 0.354, roughly 0.088.
                    float swirl = petal * petal * Mathf.Pow(angle, 1.5f);
                    pixels[y * 128 + x] = new Color(1f, 1f, 1f, swirl);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }
        /// <summary>
        /// Spreads the keys evenly across 256 columns and lerps between neighbors, which needs at
        /// least two keys. With three keys, t runs 0..2; at x = 255 the Min keeps index at 1, so
        /// the last column is exactly keys[2] instead of reading past the array.
        /// </summary>
        public static Texture2D CreateRamp(Color[] keys)
        {
            var tex = new Texture2D(256, 8, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int x = 0; x < 256; x++)
            {
                float t = (x / 255f) * (keys.Length - 1);
                int index = Mathf.Min((int)t, keys.Length - 2);
                var color = Color.Lerp(keys[index], keys[index + 1], t - index);
                for (int y = 0; y < 8; y++)
                    tex.SetPixel(x, y, color);
            }
            tex.Apply();
            return tex;
        }
        /// <summary>
        /// Recolors every particle, line, trail, renderer and light on an effect, keeping its alpha fades.
        /// </summary>
        public static void RecolorEffect(GameObject effect, Color color, Texture2D ramp)
        {
            // The start color carries the new hue, and the color-over-lifetime gradient is swapped
            // for a white one with the same alpha, because Unity multiplies the two.
            foreach (var particle in effect.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main;
                main.startColor = color;
                var overLifetime = particle.colorOverLifetime;
                if (overLifetime.enabled)
                {
                    overLifetime.color = WhiteGradientKeepingAlpha(overLifetime.color);
                }
            }
            foreach (var renderer in effect.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i])
                    {
                        // Every slot is replaced with its own recolored copy, so materials shared
                        // between renderers end up as separate copies.
                        materials[i] = RecolorMaterial(materials[i], color, ramp);
                    }
                }
                renderer.sharedMaterials = materials;
            }
            foreach (var light in effect.GetComponentsInChildren<Light>(true))
            {
                light.color = color;
            }
        }
        /// <summary>
        /// White gradient with the original alpha fade, so the start color shows through.
        /// </summary>
        private static ParticleSystem.MinMaxGradient WhiteGradientKeepingAlpha(ParticleSystem.MinMaxGradient source)
        {
            GradientAlphaKey[] alphaKeys;
            // Gradient and RandomColor keep their keys in gradient, while TwoGradients uses only
            // the max gradient. The Color and TwoColors modes have no alpha keys and fall to the
            // default.
            switch (source.mode)
            {
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    alphaKeys = source.gradient?.alphaKeys;
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    alphaKeys = source.gradientMax?.alphaKeys;
                    break;
                default:
                    alphaKeys = null;
                    break;
            }
            if (alphaKeys == null || alphaKeys.Length == 0)
            {
                // When no keys are found, the fade is fully opaque from start to end.
                alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
            }
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, alphaKeys);
            return new ParticleSystem.MinMaxGradient(gradient);
        }
        /// <summary>
        /// Copies the material, writes the color to whichever of _TintColor, _Color and _EmColor
        /// the shader has, and puts the ramp in _RemapTex. The original is left unchanged, and each
        /// call makes a new material.
        /// </summary>
        public static Material RecolorMaterial(Material original, Color color, Texture2D ramp)
        {
            var material = new Material(original);
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", color);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            if (material.HasProperty("_EmColor"))
            {
                material.SetColor("_EmColor", color);
            }
            if (material.HasProperty("_RemapTex"))
            {
                material.SetTexture("_RemapTex", ramp);
            }
            return material;
        }
        /// <summary>
        /// Sets the material of the ParticleSystemRenderer on the child at pathToParticle to one
        /// loaded from Addressables, blocking until the load completes. The child is expected to
        /// carry that renderer. Returns the same prefab for chaining.
        /// </summary>
        public static GameObject MaterialSwap(GameObject prefab, string assetPath, string pathToParticle = "")
        {
            var particle = prefab.transform.Find(pathToParticle);

            if (particle)
            {
                var particleRenderer = particle.GetComponent<ParticleSystemRenderer>();
                particleRenderer.sharedMaterial = Addressables.LoadAssetAsync<Material>(assetPath).WaitForCompletion();
            }
            return prefab;
        }
        /// <summary>
        /// Same as the path overload, but with a material already in hand.
        /// </summary>
        public static GameObject MaterialSwap(GameObject prefab, Material material, string pathToParticle = "")
        {
            var particle = prefab.transform.Find(pathToParticle);

            if (particle)
            {
                var particleRenderer = particle.GetComponent<ParticleSystemRenderer>();
                particleRenderer.sharedMaterial = material;
            }
            return prefab;
        }
        /// <summary>
        /// Returns null when the base tracer is missing. Otherwise it clones the tracer with
        /// network registration, adds the effect components that are absent, and registers the
        /// clone as an effect. The clone must carry a Tracer component.
        /// </summary>
        private static GameObject CreateTracer(string originalTracerName, string newTracerName)
        {
            if (LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/" + originalTracerName) == null) { return null; }

            var newTracer = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/" + originalTracerName), newTracerName, true);
            if (!newTracer.GetComponent<EffectComponent>()) newTracer.AddComponent<EffectComponent>();
            if (!newTracer.GetComponent<VFXAttributes>()) newTracer.AddComponent<VFXAttributes>();
            if (!newTracer.GetComponent<NetworkIdentity>()) newTracer.AddComponent<NetworkIdentity>();

            newTracer.GetComponent<Tracer>().speed = 250f;
            newTracer.GetComponent<Tracer>().length = 50f;

            AddNewEffectDef(newTracer);

            return newTracer;
        }
        internal static NetworkSoundEventDef CreateNetworkSoundEventDef(string eventName)
        {
            var networkSoundEventDef = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            // The Wwise ID is derived from the event name, and the def is added to the content
            // pack before it is returned.
            networkSoundEventDef.akId = AkSoundEngine.GetIDFromString(eventName);
            networkSoundEventDef.eventName = eventName;

            Content.AddNetworkSoundEventDef(networkSoundEventDef);

            return networkSoundEventDef;
        }
        /// <summary>
        /// Passes each renderer's material to Materials.SetHopooMaterial. GetComponentsInChildren
        /// without includeInactive skips inactive children, and null renderers or materials are
        /// skipped.
        /// </summary>
        internal static void ConvertAllRenderersToHopooShader(GameObject objectToConvert)
        {
            if (objectToConvert)
            {
                foreach (Renderer renderer in objectToConvert.GetComponentsInChildren<Renderer>())
                {
                    if (renderer == null) continue;
                    // Reading renderer.material gives this renderer its own material instance, so
                    // the change does not reach other objects that share the original.
                    Material mat = renderer.material;
                    if (mat == null) continue;
                    {
                        Materials.SetHopooMaterial(mat);
                    }
                }
            }
        }
        /// <summary>
        /// Only MeshRenderers on active objects are collected, in hierarchy order; each one gets
        /// shadows on and accepts overlays.
        /// </summary>
        internal static CharacterModel.RendererInfo[] SetupRendererInfos(GameObject obj)
        {
            MeshRenderer[] renderers = obj.GetComponentsInChildren<MeshRenderer>();
            CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[renderers.Length];

            for (int i = 0; i < renderers.Length; i++)
            {
                rendererInfos[i] = new CharacterModel.RendererInfo
                {
                    defaultMaterial = renderers[i].material,
                    renderer = renderers[i],
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                };
            }
            return rendererInfos;
        }
        public static GameObject LoadSurvivorModel(string modelName, string cloneName = null)
        {
            // Names ending in Display build the display variant. The clone takes cloneName, or
            // modelName when none is given.
            return SilverModel.BuildModel(cloneName ?? modelName, modelName.EndsWith("Display"));
        }
        internal static GameObject LoadCrosshair(string crosshairName)
        {
            // Falls back to the standard crosshair when no prefab named crosshairName plus
            // Crosshair exists.
            if (LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + crosshairName + "Crosshair") == null)
            {
                return LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/StandardCrosshair");
            }
            else
            {
                return LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + crosshairName + "Crosshair");
            }
        }
        private static void AddNewEffectDef(GameObject effectPrefab)
        {
            AddNewEffectDef(effectPrefab, "");
        }
        /// <summary>
        /// Registers an effect with an empty spawn sound name.
        /// </summary>
        internal static void RegisterEffect(GameObject effectPrefab) => AddNewEffectDef(effectPrefab, "");
        private static void AddNewEffectDef(GameObject effectPrefab, string soundName)
        {
            // The component references and name come from the prefab as it is now, so components
            // added after this call are not recorded and missing ones are stored as null.
            Content.AddEffectDef(new EffectDef
            {
                prefab = effectPrefab,
                prefabEffectComponent = effectPrefab.GetComponent<EffectComponent>(),
                prefabName = effectPrefab.name,
                prefabVfxAttributes = effectPrefab.GetComponent<VFXAttributes>(),
                spawnSoundEventName = soundName
            });
        }
    }
}
