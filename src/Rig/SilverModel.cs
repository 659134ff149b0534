/*
 * Builds the character's skinned model from embedded model data. Init loads the data and, if that
 * works, makes one mesh and one material per material group, then a recoloured super material set
 * and three skin builds, each guarded so a failure is logged and skipped. BuildModel makes a body
 * GameObject with hurtbox, focus and camera points, builds the bone hierarchy and skinned
 * renderers under a child named rigName, and fills a ChildLocator. RendererInfos,
 * RendererInfosWith and SuperRendererInfos read the renderers back from that rig, swapping
 * materials by renderer name where asked. The static arrays are shared state indexed in step with
 * SilverModelData.groups, so Init must run before BuildModel for a rig to exist.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using SilverTheHedgehog.Modules;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace SilverTheHedgehog.Rig
{
    // The character's model, built from the embedded model data. The meshes and materials are
    // built once and shared by every model built afterwards.
    internal static class SilverModel
    {
        /// <summary>
        /// RendererInfos finds the rig by this name, and the ROOT locator entry falls back to it,
        /// so both depend on it staying in step with BuildRig.
        /// </summary>
        public const string rigName = "SilverRig";

        /// <summary>
        /// Index i of materials and meshes belongs to SilverModelData.groups[i]; BuildRig pairs
        /// them by that index.
        /// </summary>
        internal static Material[] materials;
        internal static Mesh[] meshes;
        /// <summary>
        /// Left null when BuildSuperMaterials throws, which makes SuperRendererInfos return null.
        /// </summary>
        internal static Material[] superMaterials;
        /// <summary>
        /// Applied only to the rig child, so the hurtbox and the camera points, which sit on the
        /// body itself, are not scaled by it.
        /// </summary>
        private const float rigScale = 1.2636f;
        // The rig's own scale is the physical one; the displayed model reads a little higher so
        // the character is legible in the menu.
        private const float displayScale = 1.2f;

        // The hurtbox is a capsule built here, around the torso.
        private const float hurtboxRadius = 0.25f;
        /// <summary>
        /// With the centre at 0.732 and height 1.45 along local Y, the capsule spans about 0.007 to
        /// 1.457 in body space.
        /// </summary>
        private const float hurtboxHeight = 1.45f;
        private static readonly Vector3 hurtboxCenter = new Vector3(0, 0.732f, -0.037f);
        private static readonly Vector3 focusPoint = new Vector3(0, 0.863f, 0);
        /// <summary>
        /// Given in body space; BuildModel subtracts focusPoint because the camera point is
        /// parented to the focus point, giving a local offset of (-0.476, 0.126, 0.932).
        /// </summary>
        private static readonly Vector3 cameraPosition = new Vector3(-0.476f, 0.989f, 0.932f);

        /// <summary>
        /// Only true once the data has loaded and BuildShared has assigned materials, so a failed
        /// Load keeps it false.
        /// </summary>
        public static bool Ready => SilverModelData.loaded && materials != null;

        // Loads the embedded model data and builds the shared meshes and materials.
        public static void Init()
        {
            // On a failed load nothing is built and the shared arrays stay null.
            if (!SilverModelData.Load())
            {
                return;
            }
            LoadTimer.Mark("Silver model data");
            BuildShared();
            LoadTimer.Mark("Silver meshes and materials");
        }

        private static void BuildShared()
        {
            // Both arrays are sized to the group count so every later loop can index them by
            // group.
            var groups = SilverModelData.groups;
            materials = new Material[groups.Length];
            meshes = new Mesh[groups.Length];
            for (int i = 0; i < groups.Length; i++)
            {
                var g = groups[i];
                var mesh = new Mesh();
                mesh.name = "SilverP06_" + g.material;
                mesh.vertices = g.vertices;
                mesh.normals = g.normals;
                mesh.uv = g.uv;
                // Bone weights refer to bone indices, which line up with the shared bindposes and
                // with the bone array BuildRig builds from boneNodes.
                mesh.boneWeights = g.weights;
                mesh.bindposes = SilverModelData.bindposes;
                // Triangles are set after the vertex data, since Unity checks their indices
                // against the vertex count already assigned.
                mesh.triangles = g.triangles;
                mesh.RecalculateBounds();
                // Tangents are computed from the normals and UVs, so they must come after both are
                // set.
                mesh.RecalculateTangents();
                meshes[i] = mesh;
                materials[i] = CreateMaterial(g);
            }
            // Each build is wrapped on its own, so a failure in one is logged without stopping the
            // rest or the base model; superMaterials is reset so a half-filled array is never
            // used.
            try { BuildSuperMaterials(); }
            catch (Exception e) { Log.Error("[Silver model] materiais do Super Silver: " + e); superMaterials = null; }
            try { SilverVenice.Build(); }
            catch (Exception e) { Log.Error("[Silver model] skin Venice: " + e); }
            try { SilverFuture.Build(); }
            catch (Exception e) { Log.Error("[Silver model] skin Silver's Future: " + e); }
            try { SilverMetal.Build(); }
            catch (Exception e) { Log.Error("[Silver model] skin Metal Silver: " + e); }
        }

        // The transformation turns the body red-gold. The textures are rewritten once into
        // material copies; the rig, meshes and bindposes are the base model's, untouched.
        private static void BuildSuperMaterials()
        {
            var textures = SilverModelData.textures;
            // Parallel to textures; only indices 0, 1 and 3 get a recoloured copy, the rest stay
            // null and their groups keep the base texture.
            var recolored = new Texture2D[textures.Length];
            for (int i = 0; i < textures.Length; i++)
            {
                // Missing textures are skipped, leaving a null slot.
                if (!textures[i])
                {
                    continue;
                }
                if (i == 0)
                {
                    recolored[i] = Recolor(textures[i], "_SuperIris", RedIris);
                }
                else if (i == 1 || i == 3)
                {
                    recolored[i] = Recolor(textures[i], "_SuperGold", TealToGold);
                }
            }
            var groups = SilverModelData.groups;
            superMaterials = new Material[groups.Length];
            for (int i = 0; i < groups.Length; i++)
            {
                // A copy of the base material, so it keeps the keywords, cutout and specular
                // settings CreateMaterial gave it.
                var m = new Material(materials[i]);
                m.name = materials[i].name + "_Super";
                var g = groups[i];
                // Groups with a texture index of -1, out of range, or pointing at an unrecoloured
                // slot keep their base texture.
                if (g.texture >= 0 && g.texture < recolored.Length && recolored[g.texture])
                {
                    m.SetTexture("_MainTex", recolored[g.texture]);
                    // The emission map is swapped only when it was the same base texture, as on
                    // the glow groups, so any other emission map stays.
                    if (m.GetTexture("_EmTex") == (Texture)textures[g.texture])
                    {
                        m.SetTexture("_EmTex", recolored[g.texture]);
                    }
                }
                // Each material group gets its own glow colour: the body, the chest, the fur
                // and the psi glow.
                var name = g.material;
                // The checks run in order and the first match wins, so a name holding two of these
                // words gets the earlier one's glow.
                if (name.Contains("silver_body"))
                {
                    // hurtboxRadius is used here only as the number 0.25; Glow multiplies the
                    // colour by it, so the body's emission is about (0.25, 0.22, 0.125).
                    Glow(m, new Color(1f, 0.88f, 0.5f, 1f), hurtboxRadius);
                }
                else if (name.Contains("silver_chest"))
                {
                    Glow(m, new Color(1f, 0.93f, 0.66f, 1f), hurtboxRadius);
                }
                else if (name.Contains("silver_fur"))
                {
                    Glow(m, new Color(1f, 0.84f, 0.2f, 1f), 0.35f);
                }
                else if (name.Contains("psiglow"))
                {
                    // Only the colours change here; the emission texture and the power of 2.5 come
                    // from the copied base material.
                    var psi = new Color(1f, 0.78f, 0.2f, 1f);
                    m.SetColor("_Color", psi);
                    m.SetColor("_EmColor", psi);
                }
                Materials.Register(m);
                superMaterials[i] = m;
            }
        }

        /// <summary>
        /// Uses the main texture as the emission map and scales the colour by glow, alpha included,
        /// at a fixed emission power of 1.
        /// </summary>
        private static void Glow(Material material, Color color, float glow)
        {
            material.SetColor("_Color", color);
            var tex = material.GetTexture("_MainTex");
            if (tex)
            {
                material.SetTexture("_EmTex", tex);
            }
            material.SetColor("_EmColor", color * glow);
            material.SetFloat("_EmPower", 1f);
        }

        // Warm iris pixels go red; everything else is left as it is.
        private static Color32 RedIris(Color32 c)
        {
            // Red must be high, blue low and well below red. For (255, 204, 51) the test passes, v
            // is 1, and the result is (255, 30, 25) with alpha kept.
            float r = c.r / 255f, g = c.g / 255f, b = c.b / 255f;
            if (r > 0.45f && g > 0.3f && b < 0.45f && r - b > 0.3f)
            {
                float v = Mathf.Max(r, g);
                // Only the red channel is clamped, because 1.05 times v can pass 1; the other
                // factors keep green and blue under 0.12.
                return new Color32((byte)(Mathf.Clamp01(v * 1.05f) * 255f), (byte)(v * 0.12f * 255f), (byte)(v * 0.1f * 255f), c.a);
            }
            return c;
        }

        // Teal pixels turn gold.
        private static Color32 TealToGold(Color32 c)
        {
            float r = c.r / 255f, g = c.g / 255f, b = c.b / 255f;
            // Green and blue must both clearly exceed red. For (0, 255, 255) v is 1 and the result
            // is (255, 198, 30), the casts truncating 198.9 and 30.6.
            if (g > r + 0.15f && b > r + 0.1f)
            {
                float v = Mathf.Max(g, b);
                return new Color32((byte)(Mathf.Clamp01(v) * 255f), (byte)(v * 0.78f * 255f), (byte)(v * 0.12f * 255f), c.a);
            }
            return c;
        }

        // A copy of the texture with every pixel mapped; the source texture is untouched.
        internal static Texture2D Recolor(Texture2D source, string suffix, Func<Color32, Color32> map)
        {
            // GetPixels32 needs a CPU-readable source texture, and Unity throws if it is not.
            var pixels = source.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = map(pixels[i]);
            }
            // Built with mipmaps; Apply(true) regenerates them from the mapped pixels and uploads
            // the result.
            var result = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
            result.SetPixels32(pixels);
            result.Apply(true);
            result.name = source.name + suffix;
            result.wrapMode = source.wrapMode;
            result.filterMode = source.filterMode;
            result.anisoLevel = source.anisoLevel;
            return result;
        }

        // The renderer infos with the super materials in place, or null when they were not built.
        public static CharacterModel.RendererInfo[] SuperRendererInfos(GameObject model)
        {
            if (superMaterials == null)
            {
                return null;
            }
            // Keys match the renderer names BuildRig gives ("Silver_" plus the group's material);
            // if two groups share a material name, the later one overwrites the entry.
            var byName = new Dictionary<string, Material>();
            for (int i = 0; i < superMaterials.Length; i++)
            {
                byName["Silver_" + SilverModelData.groups[i].material] = superMaterials[i];
            }
            return RendererInfosWith(model, byName);
        }

        /// <summary>
        /// Starts from RendererInfos and replaces defaultMaterial only where a renderer's name is a
        /// key, so unmatched renderers such as skin parts keep their shared material.
        /// </summary>
        public static CharacterModel.RendererInfo[] RendererInfosWith(GameObject model, Dictionary<string, Material> byName)
        {
            var list = RendererInfos(model);
            if (byName == null)
            {
                return list;
            }
            for (int i = 0; i < list.Length; i++)
            {
                // RendererInfo is a struct, so the write goes through the array element in place
                // rather than through a copy.
                if (list[i].renderer && byName.TryGetValue(list[i].renderer.name, out var m))
                {
                    list[i].defaultMaterial = m;
                }
            }
            return list;
        }

        private static Material CreateMaterial(SilverModelData.Group group)
        {
            // Every group material is a copy of the Materials.hotpoo template with group-specific
            // settings on top.
            var m = new Material(Materials.hotpoo);
            m.name = "matSilverP06_" + group.material;
            // An out-of-range texture index yields null, and the material then runs on its colour
            // alone.
            var texture = group.texture >= 0 && group.texture < SilverModelData.textures.Length ? SilverModelData.textures[group.texture] : null;
            var color = group.color;
            // The group colour's stored alpha is ignored.
            color.a = 1f;
            m.SetColor("_Color", color);
            if (texture)
            {
                m.SetTexture("_MainTex", texture);
            }
            // Dithering, and dull speculars so nothing shines like plastic. Metal and the
            // bracelet are shinier.
            m.EnableKeyword("DITHER");
            m.SetFloat("_SpecularStrength", 0.12f);
            m.SetFloat("_SpecularExponent", 6f);
            var name = group.material;
            // Mode 2 and fur groups get alpha cutout at the group's threshold, and _Cull 0 turns
            // off face culling so both sides draw.
            if (group.mode == 2 || name.Contains("fur"))
            {
                m.EnableKeyword("CUTOUT");
                m.SetFloat("_EnableCutout", 1f);
                m.SetFloat("_Cutoff", group.cutoff);
                m.SetInt("_Cull", 0);
            }
            // Glow groups emit their own texture tinted by the group colour at power 2.5.
            if (name.Contains("psiglow") || name.Contains("redglow"))
            {
                if (texture)
                {
                    m.SetTexture("_EmTex", texture);
                }
                m.SetColor("_EmColor", color);
                m.SetFloat("_EmPower", 2.5f);
            }
            // Set after the defaults so metal and bracelet groups override them.
            if (name.Contains("metal") || name.Contains("bracelet"))
            {
                m.SetFloat("_SpecularStrength", 0.45f);
                m.SetFloat("_SpecularExponent", 12f);
            }
            Materials.Register(m);
            return m;
        }

        // Builds the model GameObject: hurtbox, focus and camera points, rig, renderers and the
        // child locator.
        public static GameObject BuildModel(string name, bool display)
        {
            if (!Ready)
            {
                // Without the data no rig is built and the character loads without a model.
                Log.Error("[Silver model] dados do modelo nao carregaram; o Silver fica sem modelo");
            }
            // The temporary object only seeds PrefabAPI.InstantiateClone; it is destroyed right
            // after, and the clone is what gets built and returned.
            var model = new GameObject(name);
            var body = PrefabAPI.InstantiateClone(model, name, false);
            UnityEngine.Object.DestroyImmediate(model);

            var t = body.transform;
            if (display)
            {
                // The rig scale stacks on top, so display meshes end up at about 1.2 × 1.2636 ≈
                // 1.516.
                t.localScale = Vector3.one * displayScale;
            }

            var childLocatorEntries = new List<ChildLocator.NameTransformPair>();
            var hurtboxHolder = new GameObject("MainHurtbox");
            hurtboxHolder.transform.SetParent(t, false);
            hurtboxHolder.transform.localPosition = hurtboxCenter;
            var collider = hurtboxHolder.AddComponent<CapsuleCollider>();
            collider.radius = hurtboxRadius;
            collider.height = hurtboxHeight;
            collider.direction = 1; // local Y
            childLocatorEntries.Add(new ChildLocator.NameTransformPair { name = "MainHurtbox", transform = hurtboxHolder.transform });

            var focusHolder = new GameObject("FocusPoint");
            focusHolder.transform.SetParent(t, false);
            focusHolder.transform.localPosition = focusPoint;
            var cameraHolder = new GameObject("CameraPosition");
            cameraHolder.transform.SetParent(focusHolder.transform, true);
            // The local offset is the body-space camera point minus the focus point, so the camera
            // ends up at cameraPosition relative to the body.
            cameraHolder.transform.localPosition = cameraPosition - focusPoint;

            if (!display)
            {
                // Only the non-display model gets an Animator.
                body.AddComponent<Animator>();
            }

            var bones = BuildRig(body);
            if (bones != null)
            {
                // Named landmarks the abilities and projectiles aim at.
                int rootNode = SilverModelData.FindNode("silver_Root");
                // Falls back to the rig child when the data has no silver_Root node.
                childLocatorEntries.Add(new ChildLocator.NameTransformPair { name = "ROOT", transform = rootNode >= 0 ? bones[rootNode] : t.Find(rigName) });
                // childBones pairs a locator name (column 0) with a node name (column 1); names
                // whose node is missing from the data are skipped silently, so the locator may
                // lack them.
                for (int i = 0; i < childBones.GetLength(0); i++)
                {
                    int node = SilverModelData.FindNode(childBones[i, 1]);
                    if (node >= 0)
                    {
                        childLocatorEntries.Add(new ChildLocator.NameTransformPair { name = childBones[i, 0], transform = bones[node] });
                    }
                }
            }

            // Added even when no rig was built; it then holds only MainHurtbox.
            var childLocator = body.AddComponent<ChildLocator>();
            childLocator.transformPairs = childLocatorEntries.ToArray();

            if (bones != null)
            {
                // The animator receives the node-indexed bone array, the same order as
                // SilverModelData.nodes.
                body.AddComponent<SilverAnimator>().Bind(bones);
            }
            Log.Info("[Silver model] modelo montado: " + name);
            return body;
        }

        // The skeleton as GameObjects and the mesh groups skinned to it.
        private static Transform[] BuildRig(GameObject model)
        {
            // Without the data there is no rig, and BuildModel leaves out the bone entries and the
            // animator.
            if (!Ready)
            {
                return null;
            }
            var root = model.transform;
            var rig = new GameObject(rigName)
            {
                layer = model.layer
            };
            rig.transform.SetParent(root, false);
            rig.transform.localPosition = Vector3.zero;
            rig.transform.localRotation = Quaternion.identity;
            rig.transform.localScale = Vector3.one * rigScale;

            var nodes = SilverModelData.nodes;
            var bones = new Transform[nodes.Length];
            // All bones are created before any parenting because a node's parent index may point
            // later in the array.
            for (int i = 0; i < nodes.Length; i++)
            {
                var go = new GameObject(nodes[i].name);
                go.layer = model.layer;
                bones[i] = go.transform;
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                var n = nodes[i];
                Transform parent = n.parent >= 0 ? bones[n.parent] : rig.transform;
                // worldPositionStays false, so the stored position, rotation and scale apply as
                // local values under the parent.
                bones[i].SetParent(parent, false);
                bones[i].localPosition = n.pos;
                bones[i].localRotation = n.rot;
                bones[i].localScale = n.scale;
            }

            // Maps each skinning bone index to its node through boneNodes; this order must match
            // the bindposes and the weights' indices.
            var boneArray = new Transform[SilverModelData.boneNodes.Length];
            for (int i = 0; i < boneArray.Length; i++)
            {
                boneArray[i] = bones[SilverModelData.boneNodes[i]];
            }
            int rootNodeIndex = SilverModelData.FindNode("silver_Root");
            var rootBone = rootNodeIndex >= 0 ? bones[rootNodeIndex] : rig.transform;

            for (int i = 0; i < meshes.Length; i++)
            {
                // This name is what SuperRendererInfos and the skins' material maps use to find
                // the renderer.
                var g = new GameObject("Silver_" + SilverModelData.groups[i].material);
                g.layer = model.layer;
                g.transform.SetParent(rig.transform, false);
                var r = g.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = meshes[i];
                r.bones = boneArray;
                r.rootBone = rootBone;
                r.sharedMaterial = materials[i];
                // With updateWhenOffscreen off, the fixed bounds set next are used for culling
                // instead of being recomputed from the bones every frame.
                r.updateWhenOffscreen = false;
                // Fixed local bounds around the body.
                r.localBounds = new Bounds(new Vector3(0, 0.7f, 0), new Vector3(3f, 3f, 3f));
                r.shadowCastingMode = ShadowCastingMode.On;
            }
            // The skins' extra parts hang off the bones.
            SilverVenice.AttachParts(bones, model.layer);
            SilverFuture.AttachParts(rig.transform, bones, model.layer);
            SilverMetal.AttachParts(rig.transform, bones, model.layer);
            return bones;
        }

        // Every skinned renderer under the rig plus the skins' extra parts, each with its own
        // material.
        public static CharacterModel.RendererInfo[] RendererInfos(GameObject model)
        {
            var infos = new List<CharacterModel.RendererInfo>();
            // A null model or one without a rig child yields an empty array.
            var rig = model ? model.transform.Find(rigName) : null;
            if (!rig)
            {
                return infos.ToArray();
            }
            // Passing true includes inactive renderers, so hidden skin parts still get an entry.
            foreach (var renderer in rig.GetComponentsInChildren<Renderer>(true))
            {
                // Every skinned renderer is taken, while other renderers count only when their
                // name carries a skin prefix.
                if (renderer is SkinnedMeshRenderer || renderer.name.StartsWith("Silver_venice_") || renderer.name.StartsWith("Silver_future_") || renderer.name.StartsWith("Silver_metal_"))
                {
                    infos.Add(new CharacterModel.RendererInfo
                    {
                        renderer = renderer,
                        defaultMaterial = renderer.sharedMaterial,
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false
                    });
                }
            }
            return infos.ToArray();
        }

        // Child locator name to the node it points at.
        private static readonly string[,] childBones = new string[,]
        {
            { "Head", "Head" },                 { "Neck", "Neck" },                 { "Chest", "Spine1" },
            { "Stomach", "Spine" },             { "Pelvis", "Hips" },               { "HandL", "LeftHand" },
            { "HandR", "RightHand" },           { "UpperArmL", "LeftArm" },         { "UpperArmR", "RightArm" },
            { "LowerArmL", "LeftForeArm" },     { "LowerArmR", "RightForeArm" },    { "ShoulderL", "LeftShoulder" },
            { "ShoulderR", "RightShoulder" },   { "ThighL", "LeftUpLeg" },          { "ThighR", "RightUpLeg" },
            { "CalfL", "LeftLeg" },             { "CalfR", "RightLeg" },            { "FootL", "LeftFoot" },
            { "FootR", "RightFoot" },           { "ToeL", "LeftToeBase" },          { "ToeR", "RightToeBase" },
            { "Tail", "Tail" }
        };
    }
}
