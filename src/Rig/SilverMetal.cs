/*
 * Builds the Metal Silver skin. Each model group gets a recolored copy of its base material, and
 * some groups also get a gold Super variant. Separate cybernetic part meshes get their own
 * materials. Build fills two name-to-material maps plus partMaterials, and it must run before
 * RendererInfos or AttachParts can use them; Ready reports whether it has run. MeshReplacements
 * swaps each rig renderer between its metal shape and its original mesh by group index.
 * AttachParts hangs inactive part objects under bones, and Parts finds them again by name prefix
 * so the caller can switch them on.
 */
using System.Collections.Generic;
using RoR2;
using SilverTheHedgehog.Modules;
using UnityEngine;
using UnityEngine.Rendering;

namespace SilverTheHedgehog.Rig
{
    internal static class SilverMetal
    {
        /// <summary>
        /// The same prefix names the part objects created in AttachParts and keys their entries in
        /// both material maps. Parts searches by it, so these must stay consistent.
        /// </summary>
        public const string partPrefix = "Silver_metal_";
        public const string markerName = "Silver_metal_marker";

        public static readonly string[] hiddenQuills = { "MiddleLeftHair1", "MiddleRightHair1" };
        public static readonly string[] hiddenParts = { "Silver_ch_silver_fur" };
        /// <summary>
        /// Keyed by "Silver_" plus the group material name, or by partPrefix plus the part name. It
        /// stays null until Build's final step, which is what Ready tests.
        /// </summary>
        private static Dictionary<string, Material> look;
        /// <summary>
        /// Has the same keys as look, but holds the gold variant where one was made and otherwise
        /// the same normal material.
        /// </summary>
        private static Dictionary<string, Material> superLook;
        /// <summary>
        /// Indexed by Part.kind in the order bolt, claw, joint, palm, shoeCap, rune, so a kind must
        /// lie in 0..5.
        /// </summary>
        private static Material[] partMaterials;
        private static readonly Color silver = new Color(0.78f, 0.8f, 0.84f);
        private static readonly Color plate = new Color(0.6f, 0.62f, 0.67f);
        private static readonly Color muzzle = new Color(0.52f, 0.54f, 0.59f);
        private static readonly Color gunmetal = new Color(0.24f, 0.25f, 0.29f);
        private static readonly Color darkSteel = new Color(0.33f, 0.34f, 0.39f);
        private static readonly Color hand = new Color(0.86f, 0.88f, 0.92f);
        private static readonly Color lights = new Color(1f, 0.12f, 0.1f);
        private static readonly Color black = new Color(0.02f, 0.02f, 0.025f);
        private static readonly Color superGold = new Color(1f, 0.86f, 0.5f);
        private static readonly Color superLights = new Color(1f, 0.78f, 0.2f);

        /// <summary>
        /// Because look is assigned at the very end of Build, an exception thrown earlier in Build
        /// leaves this false.
        /// </summary>
        public static bool Ready => look != null;

        public static void Build()
        {
            // materials[i] is the base material for groups[i], so the loop below requires
            // materials to be at least as long as groups.
            Material[] materials = SilverModel.materials;
            SilverModelData.Group[] groups = SilverModelData.groups;
            Texture2D[] textures = SilverModelData.textures;
            // This is a copy of the first texture with its iris pixels passed through RedIris. It
            // is null when there are no textures or the first is null, and the pupils then keep
            // their existing texture.
            Texture2D lamps = textures.Length > 0 && textures[0]
                                  ? SilverModel.Recolor(textures[0], "_MetalIris", RedIris)
                                  : null;
            Dictionary<string, Material> normal = new Dictionary<string, Material>();
            Dictionary<string, Material> super = new Dictionary<string, Material>();
            for (int i = 0; i < groups.Length; i++)
            {
                string material = groups[i].material;
                // Copying leaves the base skin's shared material untouched, and the name suffix
                // tells the copies apart.
                Material metal = new Material(materials[i]);
                metal.name = materials[i].name + "_Metal";
                Material gold = null;
                // A material name not listed here keeps an unchanged copy with no gold variant, so
                // the super map falls back to that copy.
                switch (material)
                {
                    case "ch_silver_body":
                        Metal(metal, silver, 0.9f, 24f);
                        // Gold is made after Metal, so the Super copy inherits the specular
                        // strength and exponent just set.
                        gold = Gold(metal, 0.3f);
                        break;
                    case "ch_silver_chest":
                        Metal(metal, new Color(0.3f, 0.31f, 0.36f), 0.8f, 20f);
                        gold = Gold(metal, 0.25f);
                        break;
                    case "ch_silver_eventmouth":
                        Metal(metal, muzzle, 0.7f, 18f);
                        break;
                    case "ch_nose":
                        Metal(metal, black, 0.6f, 20f);
                        break;
                    case "ch_silver_skin":
                        Metal(metal, new Color(0.5f, 0.08f, 0.08f), 0.5f, 12f);
                        break;
                    case "ch_silver_eyes":
                        metal.SetColor("_Color", black);
                        metal.SetFloat("_SpecularStrength", 0.6f);
                        break;
                    case "ch_silver_pupils":
                        if (lamps)
                        {
                            metal.SetTexture("_MainTex", lamps);
                            metal.SetTexture("_EmTex", lamps);
                        }

                        metal.SetColor("_EmColor", lights);
                        metal.SetFloat("_EmPower", 2.5f);
                        break;
                    case "ch_silver_cloth":
                        Metal(metal, hand, 0.8f, 20f);
                        break;
                    case "ch_silver_bracelet":
                    case "ch_silver_bracelet_anklet":
                        Metal(metal, darkSteel, 0.9f, 24f);
                        break;
                    case "ch_silver_psiglow":
                    case "ch_silver_psiglow_anklet":
                        // os anéis PsiBrace em si
                        metal.SetColor("_Color", lights);
                        metal.SetColor("_EmColor", lights);
                        metal.SetFloat("_EmPower", 2.5f);
                        // The Super version here is built inline instead of with Gold: it swaps
                        // only the base and emission colors to superLights and keeps _EmPower at
                        // 2.5, while Gold would set power 1 and use the main texture as the
                        // emission texture.
                        gold = new Material(metal);
                        gold.name = metal.name + "_Super";
                        gold.SetColor("_Color", superLights);
                        gold.SetColor("_EmColor", superLights);
                        Materials.Register(gold);
                        break;
                    case "ch_silver_shoeblue":
                        Metal(metal, gunmetal, 0.8f, 20f);
                        break;
                    case "ch_silver_shoewhite":
                        metal.SetColor("_Color", lights);
                        // Scaling by 0.4 dims the glow: lights (1, 0.12, 0.1) becomes (0.4, 0.048,
                        // 0.04) in RGB, with emission power 1 instead of 2.5.
                        metal.SetColor("_EmColor", lights * 0.4f);
                        metal.SetFloat("_EmPower", 1f);
                        break;
                    case "ch_silver_metal":
                        // partes de metal nuas do corpo
                        Metal(metal, silver, 0.9f, 24f);
                        break;
                    case "ch_silver_sole":
                        Metal(metal, new Color(0.18f, 0.18f, 0.2f), 0.4f, 10f);
                        break;
                }

                Materials.Register(metal);
                normal["Silver_" + material] = metal;
                // Groups without a gold variant use the same material object in both maps.
                super["Silver_" + material] = gold ?? metal;
            }

            // Formas do Metal Silver.
            try
            {
                // On failure the error is logged and both collections are cleared.
                // MeshReplacements and AttachParts then find no shapes or parts, while the
                // recolored body materials still apply.
                SilverMetalMesh.Build();
            }
            catch (System.Exception e)
            {
                Log.Error("[Silver model] formas do Metal Silver: " + e);
                SilverMetalMesh.meshes.Clear();
                SilverMetalMesh.parts.Clear();
            }

            // Materiais das peças de cibernética.
            Material bolt = PartMaterial("matSilverMetalBolt", new Color(0.42f, 0.43f, 0.48f), 0.9f, 28f);
            Material claw = PartMaterial("matSilverMetalClaw", new Color(0.88f, 0.9f, 0.94f), 1f, 32f);
            Material joint = PartMaterial("matSilverMetalJoint", new Color(0.55f, 0.56f, 0.61f), 0.9f, 24f);
            Material palm = PartMaterial("matSilverMetalPalm", new Color(0.78f, 0.8f, 0.84f), 0.9f, 24f);
            Material shoeCap = PartMaterial("matSilverMetalShoeCap", gunmetal, 0.6f, 18f);
            // The rune keeps low specular and gains a strong red emission, matching the pupils and
            // PsiBrace rings.
            Material rune = PartMaterial("matSilverMetalRune", lights, 0.2f, 8f);
            rune.SetColor("_EmColor", lights);
            rune.SetFloat("_EmPower", 2.5f);
            partMaterials = new[] { bolt, claw, joint, palm, shoeCap, rune };
            foreach (SilverMetalMesh.Part part in SilverMetalMesh.parts)
            {
                // Both maps get the same part material, so the parts never turn gold in the Super
                // look.
                normal[partPrefix + part.name] = partMaterials[part.kind];
                super[partPrefix + part.name] = partMaterials[part.kind];
            }

            look = normal;
            superLook = super;
        }

        /// <summary>Material próprio de uma peça de cibernética.</summary>
        private static Material PartMaterial(string name, Color color, float specular, float exponent)
        {
            // Each part material is a copy of Materials.hotpoo with the DITHER keyword enabled and
            // its own color and specular settings, registered like the others.
            Material material = new Material(Materials.hotpoo);
            material.name = name;
            material.SetColor("_Color", color);
            material.EnableKeyword("DITHER");
            material.SetFloat("_SpecularStrength", specular);
            material.SetFloat("_SpecularExponent", exponent);
            Materials.Register(material);
            return material;
        }

        /// <summary>
        /// Troca de malha do próprio modelo, em tempo de jogo, para as formas do Metal Silver. Os nomes são os
        /// do SilverRig no PREFAB (Silver_body etc.). Só entram as partes que têm forma do Metal Silver; sem
        /// metal, elas voltam à malha original do Silver.
        /// </summary>
        public static SkinDef.MeshReplacement[] MeshReplacements(GameObject model, bool metal)
        {
            var list = new List<SkinDef.MeshReplacement>();
            // When the model or the original meshes are missing, an empty array is returned, never
            // null.
            if (!model || SilverModel.meshes == null)
            {
                return list.ToArray();
            }

            // Find with a plain name searches only direct children of the model.
            Transform rig = model.transform.Find("SilverRig");
            if (!rig)
            {
                return list.ToArray();
            }

            SilverModelData.Group[] groups = SilverModelData.groups;
            for (int i = 0; i < groups.Length; i++)
            {
                // Groups that have no metal shape are left out, so their renderers are not touched
                // by this replacement list.
                if (!SilverMetalMesh.meshes.TryGetValue(groups[i].material, out Mesh metalMesh))
                {
                    continue;
                }

                Transform node = rig.Find("Silver_" + groups[i].material);
                SkinnedMeshRenderer renderer = node ? node.GetComponent<SkinnedMeshRenderer>() : null;
                if (!renderer)
                {
                    continue;
                }

                // With metal false the renderer returns to SilverModel.meshes[i], which relies on
                // that array matching groups by index.
                list.Add(new SkinDef.MeshReplacement
                    {
                        renderer = renderer,
                        mesh = metal ? metalMesh : SilverModel.meshes[i]
                    });
            }

            return list.ToArray();
        }

        /// <summary>Aplica cor e brilho especular de metal ao material.</summary>
        private static void Metal(Material material, Color color, float specular, float exponent)
        {
            // Only the base color and specular values change; textures and emission stay as
            // copied.
            material.SetColor("_Color", color);
            material.SetFloat("_SpecularStrength", specular);
            material.SetFloat("_SpecularExponent", exponent);
        }

        /// <summary>Cópia retintada de dourado, para a pele Super Silver. A textura principal vira a de
        /// emissão, que brilha em dourado.</summary>
        private static Material Gold(Material source, float glow)
        {
            Material gold = new Material(source);
            gold.name = source.name + "_Super";
            gold.SetColor("_Color", superGold);
            // The main texture becomes the emission texture so textured areas glow gold. Without
            // one, the emission is a flat color. For the body, glow 0.3 gives an _EmColor of
            // superGold times 0.3, about (0.3, 0.258, 0.15).
            Texture mask = gold.GetTexture("_MainTex");
            if (mask)
            {
                gold.SetTexture("_EmTex", mask);
            }

            gold.SetColor("_EmColor", superGold * glow);
            gold.SetFloat("_EmPower", 1f);
            Materials.Register(gold);
            return gold;
        }

        /// <summary>Troca o dourado da íris pelo vermelho das lâmpadas do Metal.</summary>
        private static Color32 RedIris(Color32 c)
        {
            float r = c.r / 255f;
            float g = c.g / 255f;
            float b = c.b / 255f;
            // This test catches warm, gold-like pixels. For example, (230,180,60) gives r 0.902, g
            // 0.706, b 0.235, and r-b 0.667, so it passes. v is 0.902, and the byte casts truncate
            // the result to (241,23,18) with alpha kept. All other pixels are returned unchanged.
            if (r > 0.45f && g > 0.3f && b < 0.45f && r - b > 0.3f)
            {
                float v = Mathf.Max(r, g);
                return new Color32((byte)(Mathf.Clamp01(v * 1.05f) * 255), (byte)(v * 0.1f * 255),
                                   (byte)(v * 0.08f * 255), c.a);
            }

            return c;
        }


        /// <summary>
        /// Os materiais da pele Metal (ou a versão Super).
        /// </summary>
        public static CharacterModel.RendererInfo[] RendererInfos(GameObject model, bool super)
        {
            // This only picks which map to pass; both are null until Build has run.
            return SilverModel.RendererInfosWith(model, super ? superLook : look);
        }

        /// <summary>
        /// As peças de cibernética: malhas filhas dos bones do rig do Silver. Nascem DESLIGADAS, junto de um
        /// marcador também desligado.
        /// </summary>
        public static void AttachParts(Transform rig, Transform[] bones, int layer)
        {
            // Nothing is created before Build has run or when there is no rig.
            if (!Ready || !rig)
            {
                return;
            }

            // The marker is parented under the rig and set inactive, like the parts.
            var marker = new GameObject(markerName) { layer = layer };
            marker.transform.SetParent(rig, false);
            marker.SetActive(false);

            foreach (SilverMetalMesh.Part part in SilverMetalMesh.parts)
            {
                // FindNode turns the bone name into an index into bones. Negative, out-of-range or
                // missing bones and parts without a mesh are skipped.
                int node = SilverModelData.FindNode(part.bone);
                if (node < 0 || node >= bones.Length || !bones[node] || !part.mesh)
                {
                    continue;
                }

                var go = new GameObject(partPrefix + part.name) { layer = layer };
                go.transform.SetParent(bones[node], false);
                // transform NOVO, na origem do bone
                go.transform.localPosition = Vector3.zero;
                // Resetting the local transform means the part mesh's vertices are read in the
                // bone's own space.
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                go.AddComponent<MeshFilter>().sharedMesh = part.mesh;
                // MESH renderer comum, não skinned: a peça segue o bone inteira.
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = partMaterials[part.kind];
                // Parts cast shadows like the body renderers.
                renderer.shadowCastingMode = ShadowCastingMode.On;
                // Parts start inactive, and a caller enables them through the objects returned by
                // Parts.
                go.SetActive(false);
            }
        }

        public static GameObject[] Parts(GameObject model)
        {
            var list = new List<GameObject>();
            if (model)
            {
                // Passing true includes inactive objects, which is needed because the parts and
                // marker start inactive. The marker's name also begins with partPrefix, so it is
                // returned along with the parts.
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name.StartsWith(partPrefix))
                    {
                        list.Add(t.gameObject);
                    }
                }
            }

            return list.ToArray();
        }
    }
}
