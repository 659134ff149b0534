using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.Modules
{
    /// <summary>
    /// The game's standard toon shader ("hotpoo") and the materials the mod builds on it.
    /// </summary>
    internal static class Materials
    {
        private static Material hotpooMaterial;

        private static readonly List<Material> cachedMaterials = new List<Material>();

        private static Shader HotpooShader => LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");

        /// <summary>
        /// The base material every model material is copied from: white, untextured, no emission.
        /// </summary>
        internal static Material hotpoo
        {
            get
            {
                if (!hotpooMaterial)
                {
                    hotpooMaterial = new Material(HotpooShader) { name = "matSilverHotpoo" };
                    hotpooMaterial.SetColor("_Color", Color.white);
                    hotpooMaterial.SetColor("_EmColor", Color.black);
                    hotpooMaterial.SetFloat("_EmPower", 0f);
                    hotpooMaterial.SetFloat("_SpecularStrength", 0f);
                    hotpooMaterial.SetFloat("_SpecularExponent", 1f);
                    hotpooMaterial.EnableKeyword("DITHER");
                }
                return hotpooMaterial;
            }
        }

        /// <summary>
        /// Keeps a built material alive for the session; a material already kept is not added again.
        /// </summary>
        internal static void Register(Material material)
        {
            if (material && !cachedMaterials.Contains(material)) cachedMaterials.Add(material);
        }

        /// <summary>
        /// Moves a material onto the hotpoo shader, keeping its colour and main texture.
        /// </summary>
        internal static void SetHopooMaterial(Material material)
        {
            if (!material) return;
            Texture mainTexture = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
            Color color = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
            material.shader = HotpooShader;
            material.SetTexture("_MainTex", mainTexture);
            material.SetColor("_Color", color);
            material.EnableKeyword("DITHER");
            Register(material);
        }
    }
}
