/*
 * Shared support code for the Silver character. It covers cost scaling from the utility skill's
 * cooldown scale, an optional scepter item lookup, colour palettes that switch between cyan and
 * gold, embedded-resource loading for textures and cached icon sprites, and builders for psychic
 * effect materials, particles and glow textures. The palette getters read the static gold flag on
 * every call, while the per-body colour methods ask SuperSilver instead. The scepter item index is
 * resolved once and kept in static fields. The VFX helpers fit together: Tinted takes a source
 * material such as FindGlowMaterial's result and a ramp from Ramp, and CreateParticles takes the
 * finished material.
 */
using RoR2;
using RoR2BepInExPack.GameAssetPaths;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace SilverTheHedgehog.Modules
{
    internal static class PsychicScaling
    {
        /// <summary>
        /// Lowest factor CooldownCostFactor can return, so cooldown reduction can at most halve a
        /// cost.
        /// </summary>
        internal const float minimumCostFactor = 0.5f;

        internal const float scepterRangeMultiplier = 1.5f;
        internal const int scepterExtraHeld = 2;
        internal const float scepterCostMultiplier = 0.5f;

        /// <summary>
        /// Returns the utility skill's cooldownScale clamped to the range 0.5 to 1. For example,
        /// 0.3 gives 0.5 and 0.8 stays 0.8. A missing body, skill locator or utility skill gives 1,
        /// which means no reduction.
        /// </summary>
        internal static float CooldownCostFactor(CharacterBody body)
        {
            var utility = body && body.skillLocator ? body.skillLocator.utility : null;
            if (!utility) return 1f;
            return Mathf.Clamp(utility.cooldownScale, minimumCostFactor, 1f);
        }

        /// <summary>
        /// scepterLooked and scepterIndex are static and shared by every body, so the catalog
        /// search runs at most once per process.
        /// </summary>
        private static bool scepterLooked;
        private static ItemIndex scepterIndex = (ItemIndex)(-1);

        /// <summary>
        /// False unless the scepter plugin flag is set and the body has an inventory. Any exception
        /// from the lookup is swallowed and also reads as false.
        /// </summary>
        internal static bool HasScepter(CharacterBody body)
        {
            if (!SilverTheHedgehogPlugin.ancientScepterLoaded || !body || !body.inventory) return false;
            try { return ScepterCount(body.inventory) > 0; }
            catch { return false; }
        }

        private static int ScepterCount(Inventory inventory)
        {
            // The search waits until the item catalog has items. Until then, scepterIndex stays at
            // -1 and the count is 0. The flag is set before searching, so a failed search is not
            // repeated.
            if (!scepterLooked && ItemCatalog.itemCount > 0)
            {
                scepterLooked = true;
                scepterIndex = ItemCatalog.FindItemIndex("ITEM_ANCIENT_SCEPTER");
                if (scepterIndex == (ItemIndex)(-1))
                {
                    // Fallback scan in case of unexpected naming across versions.
                    foreach (var item in ItemCatalog.allItemDefs)
                    {
                        // Case-insensitive substring match on the item's internal name. The first
                        // match in catalog order wins.
                        if (item && item.name.ToUpperInvariant().Contains("ANCIENT_SCEPTER"))
                        {
                            scepterIndex = item.itemIndex;
                            break;
                        }
                    }
                }
            }
            return scepterIndex == (ItemIndex)(-1) ? 0 : inventory.GetItemCount(scepterIndex);
        }
    }

    public static class SilverColors
    {
        public static readonly Color boost = new Color(0.20f, 1.00f, 0.90f, 1f);       // Psy Boost cyan
        public static readonly Color boostCore = new Color(0.85f, 1.00f, 1.00f, 1f);   // cyan-white
        public static readonly Color boostDark = new Color(0.00f, 0.45f, 0.50f, 1f);
        public static readonly Color powerBoost = new Color(0.55f, 1.00f, 1.00f, 1f);  // brighter Power Boost
        public static readonly Color powerBoostCore = new Color(1.00f, 1.00f, 1.00f, 1f);
        public static readonly Color powerBoostDark = new Color(0.05f, 0.55f, 0.65f, 1f);

        // Super Silver identity: gold. Everything psychic switches together.
        public static readonly Color goldPsychic = new Color(1.00f, 0.80f, 0.20f, 1f);

        /// <summary>
        /// Global switch read by the palette properties below. It is not tied to any particular
        /// body.
        /// </summary>
        internal static bool gold;

        /// <summary>
        /// Each getter picks its colour on every call, so flipping gold takes effect on the next
        /// read.
        /// </summary>
        public static Color psychic { get { return gold ? goldPsychic : boost; } }
        public static Color psychicDark { get { return gold ? new Color(0.55f, 0.30f, 0.00f, 1f) : boostDark; } }
        public static Color psychicCore { get { return gold ? new Color(1.00f, 0.97f, 0.75f, 1f) : boostCore; } }
        public static Color psychicPale { get { return gold ? new Color(0.92f, 0.84f, 0.58f, 1f) : new Color(0.62f, 0.86f, 0.88f, 1f); } }
        public static Color psychicPaleDark { get { return gold ? new Color(0.36f, 0.28f, 0.12f, 1f) : new Color(0.20f, 0.32f, 0.35f, 1f); } }
        public static Color psychicNext { get { return gold ? new Color(1.00f, 0.55f, 0.12f, 1f) : new Color(0.35f, 0.65f, 1f, 1f); } }
        public static Color psychicNextDark { get { return gold ? new Color(0.50f, 0.18f, 0.00f, 1f) : new Color(0.05f, 0.20f, 0.55f, 1f); } }

        // The energy colour for a given body: gold for a Super body, cyan for normal.
        public static Color Psychic(CharacterBody body)
        {
            return SuperSilver.IsSuper(body) ? goldPsychic : boost;
        }

        // The next-tier colour for a given body.
        public static Color PsychicNext(CharacterBody body)
        {
            // Same pair of colours as psychicNext, chosen per body instead of by the gold flag.
            return SuperSilver.IsSuper(body) ? new Color(1.00f, 0.55f, 0.12f, 1f) : new Color(0.35f, 0.65f, 1f, 1f);
        }
    }

    internal static class SilverResources
    {
        /// <summary>Embedded resource stream from this assembly.</summary>
        internal static Stream Resource(string name)
        {
            return typeof(SilverResources).Assembly.GetManifestResourceStream(
                "SilverTheHedgehog." + name);
        }

        /// <summary>
        /// Returns null when the resource is missing. Otherwise the 2x2 texture is a placeholder
        /// that LoadImage resizes to the decoded image, with mipmaps enabled.
        /// </summary>
        internal static Texture2D LoadTexture(string name)
        {
            using (var stream = Resource(name))
            {
                if (stream == null) return null;
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                ImageConversion.LoadImage(texture, data);
                // Only the last extension is stripped because the name has no path separators. For
                // example, "Icons.foo.png" becomes "Icons.foo".
                texture.name = Path.GetFileNameWithoutExtension(name);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                return texture;
            }
        }

        /// <summary>
        /// Caches failures as null too, so a missing icon is logged once and later calls return
        /// null without reloading.
        /// </summary>
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Icon straight from the mod's embedded Icons folder; the png is the shipped asset.
        /// </summary>
        public static Sprite Icon(string name)
        {
            if (icons.TryGetValue(name, out var cached)) return cached;
            Sprite sprite = null;
            try
            {
                var texture = LoadTexture("Icons." + name + ".png");
                if (texture)
                {
                    // Uses the full image, a centred pivot and 100 pixels per world unit.
                    sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f), 100f);
                    sprite.name = name;
                }
            }
            catch (Exception e) { Log.Error("[Silver] icone " + name + ": " + e); }

            if (!sprite) Log.Error("[Silver] icone nao encontrado no mod: " + name);
            icons[name] = sprite;
            return sprite;
        }
    }
    
    /// <summary>
    /// Helpers for Silver's psychic VFX that reuse vanilla RoR2 assets: the Cloud Remap
    /// shader driven by gradient ramps, plus simple particle and glow texture builders.
    /// </summary>
    internal static class SilverVfx
    {
        /// <summary>
        /// The keys run from two fully transparent entries, through 35% alpha, to the full colour,
        /// then the core colour, and end on white. The low end of the ramp is therefore invisible
        /// and the high end brightest.
        /// </summary>
        internal static Texture2D Ramp(Color color, Color coreColor)
        {
            var clear = new Color(color.r, color.g, color.b, 0f);
            return Assets.CreateRamp(new[]
            {
                clear, clear,
                new Color(color.r, color.g, color.b, 0.35f),
                color, coreColor, Color.white
            });
        }

        internal static Material FindGlowMaterial()
        {
            // WaitForCompletion blocks until the prefab is loaded.
            var prefab = Addressables.LoadAssetAsync<GameObject>(RoR2_Base_Common_VFX.OmniExplosionVFX_prefab).WaitForCompletion();
            Material fallback = null;
            if (prefab)
            {
                // Includes inactive children. The first material whose shader name contains "Cloud
                // Remap" and has _RemapTex is returned. Failing that, the first non-null material
                // with a shader is kept as the fallback, which may itself be null.
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var material in renderer.sharedMaterials)
                    {
                        if (!material || !material.shader) continue;
                        Log.Info("[Silver VFX] candidate material " + material.name + " / shader " + material.shader.name);
                        if (material.shader.name.Contains("Cloud Remap") && material.HasProperty("_RemapTex"))
                        {
                            Log.Info("[Silver VFX] using " + material.name);
                            return material;
                        }
                        if (!fallback) fallback = material;
                    }
                }
            }
            Log.Info("[Silver VFX] no Cloud Remap material found, using fallback " + (fallback ? fallback.name : "null"));
            return fallback;
        }

        internal static Material Tinted(Material source, Color color, Texture2D ramp, Texture2D texture)
        {
            // Works on a new material, so the source asset's shared material is left unchanged.
            // Without a source it uses the Sprites/Default shader.
            var material = source ? new Material(source) : new Material(Shader.Find("Sprites/Default"));
            // Each property is set only if the shader has it, so the same call works for Cloud
            // Remap and for the simpler fallback shaders. A null texture becomes plain white.
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture ? texture : Texture2D.whiteTexture);
            if (material.HasProperty("_Cloud1Tex")) material.SetTexture("_Cloud1Tex", Texture2D.whiteTexture);
            if (material.HasProperty("_Cloud2Tex")) material.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", color);
            if (material.HasProperty("_RemapTex")) material.SetTexture("_RemapTex", ramp);
            if (material.HasProperty("_Boost")) material.SetFloat("_Boost", 3f);
            if (material.HasProperty("_AlphaBoost")) material.SetFloat("_AlphaBoost", 1.5f);
            if (material.HasProperty("_InvFade")) material.SetFloat("_InvFade", 0f);
            // A value of 0 matches CullMode.Off, so both faces are drawn.
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            return material;
        }

        /// <summary>
        /// Configures a single non-looping burst of count particles at time 0 with no continuous
        /// emission. Zero speed, world simulation space and a disabled shape keep particles where
        /// they spawned. count must fit in a short for the burst.
        /// </summary>
        internal static void ConfigureBurst(ParticleSystem particles, int count, float lifetime)
        {
            var main = particles.main;
            main.loop = false;
            main.duration = 0.3f;
            main.startLifetime = lifetime;
            main.startSpeed = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Keeps at least one particle slot even when count is 0.
            main.maxParticles = Mathf.Max(count, 1);

            var emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });

            var shape = particles.shape;
            shape.enabled = false;
        }

        /// <summary>
        /// The colour keys are white, so only alpha changes over the particle lifetime: 1 at the
        /// start, 0.8 at 40% of the lifetime and 0 at the end.
        /// </summary>
        internal static ParticleSystem.MinMaxGradient FadeOut()
        {
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0f, 1f) });
            return new ParticleSystem.MinMaxGradient(gradient);
        }

        internal static GameObject CreateParticles(string name, Transform parent, Material material)
        {
            var gameObject = new GameObject(name);
            // Passing false keeps the new object's identity local transform, so it sits exactly on
            // the parent.
            gameObject.transform.SetParent(parent, false);
            var main = gameObject.AddComponent<ParticleSystem>().main;
            // Hierarchy scaling lets the parent's scale resize the particles.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.playOnAwake = true;
            // Adding a ParticleSystem also adds its ParticleSystemRenderer, so GetComponent finds
            // it here.
            var renderer = gameObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return gameObject;
        }

        /// <summary>
        /// Builds a 64x64 radial falloff that is brightest in the middle and fades to zero at
        /// radius 1. The corners are therefore fully transparent.
        /// </summary>
        internal static Texture2D CreateGlowTexture()
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps each pixel centre into the range -1 to 1 on both axes.
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float distance = Mathf.Sqrt(u * u + v * v);
                    float intensity = Mathf.Clamp01(1f - distance);
                    // Smooths the linear falloff with the curve i*i*(1.5 - 0.5*i). For example,
                    // distance 0.5 gives i = 0.5 and then 0.25 * 1.25 = 0.3125, while the centre
                    // gives 1.
                    intensity = intensity * intensity * (1.5f - 0.5f * intensity);
                    // RGB and alpha carry the same value, so the glow tints and fades together.
                    texture.SetPixel(x, y, new Color(intensity, intensity, intensity, intensity));
                }
            }
            // Uploads the SetPixel writes to the GPU. Without it the texture would not show them.
            texture.Apply();
            return texture;
        }
    }
 }
