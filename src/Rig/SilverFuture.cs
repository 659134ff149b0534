using System.Collections.Generic;
using UnityEngine;

namespace SilverTheHedgehog.Rig {
    /// <summary>Silver's Future: a torn cloth cape simulated on the model's rig.</summary>
    internal static class SilverFuture {
        /// <summary>Name prefix of the cape's objects.</summary>
        public const string partPrefix = "Silver_future_";

        /// <summary>Colour of the cape.</summary>
        private static readonly Color capeColor = new Color(0.09f, 0.09f, 0.105f, 1f);

        /// <summary>Model pieces found by name by <see cref="HiddenParts"/>.</summary>
        public static readonly string[] hiddenParts = { "Silver_ch_silver_fur" };

        private static Material capeMaterial;
        /// <summary>
        /// False until Build has run, and AttachParts does nothing before then.
        /// </summary>
        public static bool Ready => capeMaterial;

        /// <summary>The cape's material: the hotpoo toon, cutout with a ragged silhouette and a flat look.</summary>
        public static void Build() {
            // A copy, so these settings leave the shared hotpoo material unchanged.
            Material material = new Material(Modules.Materials.hotpoo);
            material.name = "matSilverFutureCape";
            material.SetColor("_Color", capeColor);
            // The ragged hems come from the texture's alpha.
            material.SetTexture("_MainTex", RaggedTexture(256));
            // Faint, broad specular.
            material.EnableKeyword("DITHER");
            material.SetFloat("_SpecularStrength", 0.12f);
            material.SetFloat("_SpecularExponent", 5f);
            // Alpha cutout at 0.5 carves the silhouette.
            material.EnableKeyword("CUTOUT");
            material.SetFloat("_EnableCutout", 1f);
            material.SetFloat("_Cutoff", 0.5f);
            // Back faces are culled; the reversed second sheet in the mesh shows the other side.
            material.SetInt("_Cull", (int) UnityEngine.Rendering.CullMode.Back);
            Modules.Materials.Register(material);
            capeMaterial = material;
        }

        /// <summary>Sine hash and value noise, so the tears are a pure function of the UV on every client.</summary>
        private static float Hash1(float x) { float s = Mathf.Sin(x * 127.1f + 311.7f) * 43758.5453f; return s - Mathf.Floor(s); }
        private static float Noise1(float x) {
            float i = Mathf.Floor(x), f = x - i;
            // Smoothstep fade, so the noise has no kinks at integer points.
            f = f * f * (3f - 2f * f);
            return Mathf.Lerp(Hash1(i), Hash1(i + 1f), f);
        }
        private static float Hash2(float x, float y) { float s = Mathf.Sin(x * 127.1f + y * 311.7f) * 43758.5453f; return s - Mathf.Floor(s); }
        private static float Noise2(float x, float y) {
            float ix = Mathf.Floor(x), iy = Mathf.Floor(y), fx = x - ix, fy = y - iy;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Mathf.Lerp(Hash2(ix, iy), Hash2(ix + 1f, iy), fx), b = Mathf.Lerp(Hash2(ix, iy + 1f), Hash2(ix + 1f, iy + 1f), fx);
            return Mathf.Lerp(a, b, fy);
        }

        /// <summary>Cut-out shape in cloth UVs (u across the opening, v along the drape): a ragged hem,
        /// holes below the top 40%, sides cut away below 22% of the drape, and deeper notches at the hem.</summary>
        public static bool Torn(float u, float v) {
            // The hem depth runs from 0.06 to 0.34 of v, from three noise octaves along u.
            float rag = 0.06f + 0.16f * Noise1(u * 16f) + 0.08f * Noise1(u * 53f) + 0.04f * Noise1(u * 131f);
            if (v > 1f - rag) return true;
            // Holes only below the top 40%.
            if (v > 0.4f && Noise2(u * 9f, v * 5f) * 0.65f + Noise2(u * 23f, v * 13f) * 0.35f > 0.74f) return true;
            // halfGap lies between 0.165 and 0.27, so below 22% of the drape only u from about
            // 0.23 to 0.77, around the back columns, is kept.
            float halfGap = 0.27f - 0.07f * Noise1(v * 17f + 3f) - 0.035f * Noise1(v * 41f + 7f);
            if (v > 0.22f && Mathf.Abs(u - 0.5f) > halfGap) return true;
            // Notches: where Noise1(u × 37) exceeds 0.85, the cut rises by up to another 0.18
            // above the hem.
            return Noise1(u * 37f) > 0.85f && v > 1f - rag - 0.18f * Noise1(u * 11f + 5f);
        }

        /// <summary>Near-white cloth with soft light-and-dark patches, the silhouette in alpha.</summary>
        private static Texture2D RaggedTexture(int size) {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
            tex.name = "texSilverFutureCape";
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++) {
                // Dividing by size − 1 places the first and last texels at exactly 0 and 1,
                // matching the mesh UV range.
                float v = y / (size - 1f);
                for (int x = 0; x < size; x++) {
                    float u = x / (size - 1f);
                    bool cut = Torn(u, v);
                    float shade = Mathf.Clamp01(0.72f + 0.28f
                        * (Noise2(u * 7f, v * 4f) * 0.6f + Noise2(u * 31f, v * 19f) * 0.4f));
                    // shade stays between 0.72 and 1, which is bytes 183 to 255.
                    byte c = (byte) (shade * 255f);
                    pixels[y * size + x] = new Color32(c, c, c, (byte) (cut ? 0 : 255));
                }
            }
            tex.SetPixels32(pixels);
            // The texture was created with mips, and Apply(true) fills them from these pixels.
            tex.Apply(true);
            // Clamp stops bilinear sampling at v = 0 from blending with the cut-away top edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        /// <summary>Objects on a model whose names are listed in <see cref="hiddenParts"/>.</summary>
        public static GameObject[] HiddenParts(GameObject model) {
            var found = new System.Collections.Generic.List<GameObject>();
            if (model)
                foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
                    if (System.Array.IndexOf(hiddenParts, child.name) >= 0) found.Add(child.gameObject);
            return found.ToArray();
        }

        /// <summary>The cape's pieces already on a model.</summary>
        public static GameObject[] Parts(GameObject model) {
            var found = new List<GameObject>();
            if (model)
                foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
                    if (child.name.StartsWith(partPrefix)) found.Add(child.gameObject);
            return found.ToArray();
        }

        /// <summary>Bone for a node name, straight from the model's own skeleton.</summary>
        private static Transform Bone(Transform[] bones, string name) {
            int node = SilverModelData.FindNode(name);
            // A negative node or one past the bone array gives null.
            return node < 0 || node >= bones.Length ? null : bones[node];
        }

        /// <summary>Adds the cape to the model's rig: a child of the rig whose particles are simulated in
        /// SilverCape on the model's bones, oriented from the Spine1 bind pose. It starts inactive.</summary>
        public static void AttachParts(Transform rig, Transform[] bones, int layer) {
            if (!Ready || !rig) return;
            Transform spine1 = Bone(bones, "Spine1");
            // Index into bindposes, separate from the node index used for the transform.
            int bone = SilverModelData.BoneIndexOf(SilverModelData.FindNode("Spine1"));
            if (!spine1 || bone < 0) { Log.Warning("[Silver model] Silver's Future: osso Spine1 nao encontrado, sem manto"); return; }

            // The name starts with partPrefix, so Parts finds it.
            var anchor = new GameObject("Silver_future_cape") { layer = layer };
            anchor.transform.SetParent(rig, false);
            anchor.transform.localPosition = Vector3.zero;
            // The anchor sits exactly on the rig, and WriteMesh writes vertices in this space.
            anchor.transform.localRotation = Quaternion.identity;
            anchor.transform.localScale = Vector3.one;
            anchor.AddComponent<MeshFilter>();
            Renderer renderer = anchor.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = capeMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            SilverCape cloth = anchor.AddComponent<SilverCape>();
            cloth.rig = rig;
            cloth.spine1 = spine1;
            cloth.neck = Bone(bones, "Neck");
            cloth.head = Bone(bones, "Head");
            cloth.spine = Bone(bones, "Spine");
            cloth.hips = Bone(bones, "Hips");
            cloth.upLegL = Bone(bones, "LeftUpLeg");
            cloth.legL = Bone(bones, "LeftLeg");
            cloth.upLegR = Bone(bones, "RightUpLeg");
            cloth.legR = Bone(bones, "RightLeg");
            Matrix4x4 bind = SilverModelData.bindposes[bone];
            // A bind pose maps mesh space into the bone's space, so these are the model's forward
            // and up as seen from Spine1. Frame turns them back with Spine1's current rotation.
            cloth.localForward = bind.MultiplyVector(Vector3.forward).normalized;
            cloth.localUp = bind.MultiplyVector(Vector3.up).normalized;
            // Activating the object runs OnEnable, and the cloth is then built from the current
            // pose on the next LateUpdate.
            anchor.SetActive(false);
        }
    }
}
