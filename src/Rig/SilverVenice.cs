/*
 * Builds the Venice look for the Silver model: a recolored copy of every base material, a matching
 * super-form set, and yellow strap and buckle meshes fitted around each leg. Build copies
 * SilverModel.materials group by group and recolors the boot, anklet, chest, fur and pupil
 * materials. It then generates the strap meshes from the bind-pose ankle vertices. Both
 * dictionaries are assigned at the end, so Ready turns true only after the whole build.
 * AttachParts adds inactive strap and buckle objects under the leg bones of a built character, and
 * Parts finds them later by name.
 */
using System.Collections.Generic;
using RoR2;
using SilverTheHedgehog.Modules;
using UnityEngine;
using UnityEngine.Rendering;

namespace SilverTheHedgehog.Rig {
    /// <summary>
    /// Versao com estilo Venice: botas pretas e faixas amarelas com fivela na perna.
    /// </summary>
    internal static class SilverVenice {

        /// <summary>
        /// Every object AttachParts creates is named with this prefix, which is how Parts finds
        /// them.
        /// </summary>
        public const string partPrefix = "Silver_venice_";

        // Bota toda preta, biqueira e sola cinza
        private static readonly Color black      = new Color(0.085f, 0.085f, 0.11f, 1f);
        /// <summary>
        /// Used as both the color and the emission color of the psiglow anklet.
        /// </summary>
        private static readonly Color red        = new Color(0.85f, 0.12f, 0.15f, 1f);
        private static readonly Color toeGray    = new Color(0.74f, 0.76f, 0.80f, 1f);
        private static readonly Color soleGray   = new Color(0.42f, 0.43f, 0.47f, 1f);
        private static readonly Color chestYellow = new Color(1.00f, 0.86f, 0.42f, 1f);

        // A faixa de estilo, amarela, e a fivela de metal
        private static readonly Color strapYellow = new Color(1.00f, 0.80f, 0.18f, 1f);
        private static readonly Color buckleGray  = new Color(0.62f, 0.60f, 0.55f, 1f);

        // Posicao X de cada faixa na perna e a largura dela
        private static readonly Vector2[] straps = {
            new Vector2(-0.076f, 0.017f),   // fina, frente
            new Vector2(-0.112f, 0.017f),   // a principal
            new Vector2(-0.148f, 0.017f)    // fina, fundo
        };

        // Folga da faixa sobre a perna e a espessura dela
        private const float offset = 0.004f;
        /// <summary>
        /// Radial distance between a strap's inner and outer surfaces. Offset is added to the leg
        /// radius first, so a strap spans from offset to offset plus thickness above the leg.
        /// </summary>
        private const float thickness = 0.006f;

        /// <summary>
        /// Maps each renderer name to its material: "Silver_" plus the group material name, plus
        /// the strap and buckle names. Non-null only after Build finishes.
        /// </summary>
        private static Dictionary<string, Material> look;
        /// <summary>
        /// Same keys as look, used for the super form.
        /// </summary>
        private static Dictionary<string, Material> superLook;
        private static Material strapMaterial;
        private static Material buckleMaterial;

        // As faixas e as fivelas vao no osso da perna
        private static readonly string[] legBones = { "LeftLeg", "RightLeg" };
        // O osso do tornozelo: os vertices dele tambem medem a perna
        private static readonly string[] ankletBones = { "Anklet_L", "Anklet_R" };
        /// <summary>
        /// Index 0 is the left leg and 1 the right, matching legBones, ankletBones and the mesh
        /// arrays.
        /// </summary>
        private static readonly string[] sides = { "L", "R" };

        // Partes que o Venice entrega com a propria cor, no lugar da cor do personagem
        private static readonly HashSet<string> bootParts = new HashSet<string> {
            "ch_silver_shoeblue", "ch_silver_shoewhite",
            "ch_silver_bracelet_anklet", "ch_silver_psiglow_anklet",
            "ch_silver_metal", "ch_silver_sole"
        };

        /// <summary>
        /// An entry stays null for a side whose bone or ankle vertices were not found, and Attach
        /// then skips that side.
        /// </summary>
        private static readonly Mesh[] strapMeshes  = new Mesh[2];
        private static readonly Mesh[] buckleMeshes = new Mesh[2];

        /// <summary>
        /// True once Build has published its dictionaries.
        /// </summary>
        public static bool Ready => look != null;

        public static void Build() {
            // mats and supers are read with the same index as groups, so they need an entry for
            // each group.
            Material[] mats = SilverModel.materials;
            Material[] supers = SilverModel.superMaterials;
            SilverModelData.Group[] groups = SilverModelData.groups;
            Texture2D[] textures = SilverModelData.textures;

            // Only the first texture is recolored, pixel by pixel through BlueIris, and only when
            // that texture exists.
            Texture2D irisTex = textures.Length > 0 && textures[0]
                ? SilverModel.Recolor(textures[0], "_VeniceIris", BlueIris)
                : null;

            // Filled as locals and published to the static fields at the end, so Ready stays false
            // until everything is built.
            var look = new Dictionary<string, Material>();
            var superLook = new Dictionary<string, Material>();

            for (int i = 0; i < groups.Length; i++) {
                string name = groups[i].material;
                // A copy, so the base materials keep their own colors.
                Material m = new Material(mats[i]);
                m.name = mats[i].name + "_Venice";

                // Materials not listed here keep the copied values unchanged.
                switch (name) {
                    case "ch_silver_shoeblue":
                    case "ch_silver_shoewhite":
                        m.SetColor("_Color", black);
                        break;
                    case "ch_silver_bracelet_anklet":
                        m.SetColor("_Color", black);
                        m.SetFloat("_SpecularStrength", 0.2f);
                        break;
                    case "ch_silver_psiglow_anklet":
                        m.SetColor("_Color", red);
                        m.SetColor("_EmColor", red);
                        m.SetFloat("_EmPower", 1.2f);
                        break;
                    case "ch_silver_metal":
                        m.SetColor("_Color", toeGray);
                        break;
                    case "ch_silver_sole":
                        m.SetColor("_Color", soleGray);
                        break;
                    case "ch_silver_chest":
                    case "ch_silver_fur":
                        m.SetColor("_Color", chestYellow);
                        break;
                    case "ch_silver_pupils":
                        if (irisTex)
                            m.SetTexture("_MainTex", irisTex);
                        break;
                }

                Materials.Register(m);
                look["Silver_" + name] = m;
                // Boot parts use the Venice copy in the super form too, so the black boots carry
                // over. Other parts keep the super material at the same index, or the Venice copy
                // when there are no super materials.
                superLook["Silver_" + name] = bootParts.Contains(name) || supers == null
                    ? m
                    : supers[i];
            }

            // A faixa de estilo, mate e amarela, e a fivela de metal pouco brilhante
            strapMaterial  = PlainMaterial("matSilverVeniceStrap",  strapYellow, 0.3f);
            // Both the strap and buckle materials are shared by the two legs and by both looks.
            buckleMaterial = PlainMaterial("matSilverVeniceBuckle", buckleGray,  0.5f);
            BuildStrapMeshes();

            // These keys are the same names AttachParts gives the strap and buckle objects.
            for (int side = 0; side < 2; side++) {
                look["Silver_venice_straps_" + sides[side]]  = strapMaterial;
                look["Silver_venice_buckles_" + sides[side]] = buckleMaterial;
                superLook["Silver_venice_straps_" + sides[side]]  = strapMaterial;
                superLook["Silver_venice_buckles_" + sides[side]] = buckleMaterial;
            }

            SilverVenice.look = look;
            SilverVenice.superLook = superLook;
        }

        public static CharacterModel.RendererInfo[] RendererInfos(GameObject model, bool super) =>
            SilverModel.RendererInfosWith(model, super ? superLook : look);

        /// <summary>
        /// Searches inactive children too, because the attached parts start inactive.
        /// </summary>
        public static GameObject[] Parts(GameObject model) {
            var parts = new List<GameObject>();
            if (model)
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith(partPrefix))
                        parts.Add(t.gameObject);
            return parts.ToArray();
        }

        /// <summary>
        /// As faixas e as fivelas, no personagem ja montado, presas ao osso da perna:
        /// acompanham o personagem e escondem quando ele esconde.
        /// </summary>
        public static void AttachParts(Transform[] bones, int layer) {
            // Before Build runs, the meshes and materials do not exist, so nothing is attached.
            if (!Ready)
                return;

            for (int side = 0; side < 2; side++) {
                // The node index from FindNode also indexes bones; an out-of-range or empty entry
                // skips that side.
                int node = SilverModelData.FindNode(legBones[side]);
                if (node < 0 || node >= bones.Length || !bones[node])
                    continue;

                Attach(bones[node], "Silver_venice_straps_" + sides[side], strapMeshes[side], strapMaterial, layer);
                Attach(bones[node], "Silver_venice_buckles_" + sides[side], buckleMeshes[side], buckleMaterial, layer);
            }
        }

        /// <summary>
        /// A missing mesh means BuildStrapMeshes skipped that side, so no object is created.
        /// </summary>
        private static void Attach(Transform bone, string name, Mesh mesh, Material material, int layer) {
            if (!mesh)
                return;

            var go = new GameObject(name) { layer = layer };
            // The meshes were built in this bone's local space, so an identity local transform
            // puts them on the leg.
            go.transform.SetParent(bone, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // The mesh and material are shared, not copied, by every character they are attached
            // to.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.On;
            go.SetActive(false);   // liga quando o personagem monta
        }

        private static Material PlainMaterial(string name, Color color, float specular) {
            // A copy of the hotpoo material with only its name, color, dither keyword and specular
            // changed.
            Material m = new Material(Materials.hotpoo);
            m.name = name;
            m.SetColor("_Color", color);
            // Sem DITHER o cutout deixa buracos quando o objeto esta longe.
            m.EnableKeyword("DITHER");
            m.SetFloat("_SpecularStrength", specular);
            m.SetFloat("_SpecularExponent", 8f);
            Materials.Register(m);
            return m;
        }

        // Troca os tons quentes da iris pelo azul Venice, preservando o brilho de cada pixel
        private static Color32 BlueIris(Color32 c) {
            // Only warm pixels change: red above 0.45, green above 0.30, blue below 0.45, and red
            // more than 0.3 above blue. The brighter of red and green becomes the new blue and is
            // scaled by 0.30 and 0.78 for red and green. For example, (255, 170, 0) becomes (76,
            // 198, 255). Alpha is kept.
            float r = c.r / 255f, g = c.g / 255f, b = c.b / 255f;
            if (r > 0.45f && g > 0.30f && b < 0.45f && r - b > 0.3f) {
                float v = Mathf.Max(r, g);
                return new Color32(
                    (byte)(v * 0.30f * 255f),
                    (byte)(v * 0.78f * 255f),
                    (byte)(Mathf.Clamp01(v) * 255f),
                    c.a);
            }
            return c;
        }

        // ------------------------------------------------------------------
        // Meshes
        // ------------------------------------------------------------------

        private sealed class Builder {
            /// <summary>
            /// Collects flat-shaded quads, where every quad gets its own four vertices that share
            /// one normal.
            /// </summary>
            public readonly List<Vector3> vertices = new List<Vector3>();
            public readonly List<Vector3> normals = new List<Vector3>();
            public readonly List<int> triangles = new List<int>();

            // inside: um ponto do interior da perna, pra orientar o lado de fora
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside) {
                Vector3 n = Vector3.Cross(b - a, c - a);
                Vector3 center = (a + b + c + d) * 0.25f;
                // A normal pointing toward inside means the winding faces the leg, so b and d are
                // swapped to reverse the winding and the normal is flipped.
                if (Vector3.Dot(n, center - inside) < 0f) {
                    Vector3 t = b; b = d; d = t;
                    n = -n;
                }
                n.Normalize();
                int i = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                for (int k = 0; k < 4; k++)
                    normals.Add(n);
                // Two triangles, a-b-c and a-c-d, cover the quad.
                triangles.Add(i);     triangles.Add(i + 1); triangles.Add(i + 2);
                triangles.Add(i);     triangles.Add(i + 2); triangles.Add(i + 3);
            }

            public Mesh ToMesh(string name) {
                Mesh m = new Mesh();
                m.name = name;
                m.SetVertices(vertices);
                m.SetNormals(normals);
                m.SetTriangles(triangles, 0);
                m.RecalculateBounds();
                return m;
            }
        }

        private static void BuildStrapMeshes() {
            for (int side = 0; side < 2; side++) {
                int legNode = SilverModelData.FindNode(legBones[side]);
                int ankletNode = SilverModelData.FindNode(ankletBones[side]);
                // BoneIndexOf maps the node to its slot in bindposes. A negative value skips this
                // side and leaves its meshes null.
                int boneIndex = SilverModelData.BoneIndexOf(legNode);
                if (legNode < 0 || boneIndex < 0) {
                    Log.Warning("[Silver model] Venice: osso " + legBones[side] + " nao encontrado");
                    continue;
                }

                // The bind pose turns model-space vertices into this bone's local space, so the
                // meshes can sit under the bone at identity.
                Matrix4x4 toLocal = SilverModelData.bindposes[boneIndex];

                // O tornozelo: so a geometria das pecas do tornozelo e do pe.
                var ankle = new List<Vector3>();
                // Only ankle and foot geometry measures the leg, so the straps fit the ankle.
                string[] ankletMaterials = { "ch_silver_bracelet_anklet", "ch_silver_shoeblue", "ch_silver_shoewhite", "ch_silver_psiglow_anklet" };
                foreach (SilverModelData.Group group in SilverModelData.groups) {
                    if (System.Array.IndexOf(ankletMaterials, group.material) < 0)
                        continue;

                    for (int v = 0; v < group.vertices.Length; v++) {
                        // A vertex counts when its dominant node is the leg or the anklet.
                        int dominant = SilverModelData.DominantNode(group.weights[v]);
                        if (dominant == legNode || dominant == ankletNode)
                            ankle.Add(toLocal.MultiplyPoint3x4(group.vertices[v]));
                    }
                }
                // With no ankle vertices, this side gets no meshes.
                if (ankle.Count == 0)
                    continue;

                var strapBuilder = new Builder();
                var buckleBuilder = new Builder();
                foreach (Vector2 band in straps) {
                    Band(strapBuilder, ankle, band.x, band.y);
                    // A fivela fica colada por fora da faixa, na frente
                    Buckle(buckleBuilder, band.x, Radius(ankle, band.x, band.y, 0f, 15f) + 0.009f);
                }

                strapMeshes[side] = strapBuilder.ToMesh("SilverVeniceStraps_" + sides[side]);
                buckleMeshes[side] = buckleBuilder.ToMesh("SilverVeniceBuckles_" + sides[side]);
            }
        }

        // Angulo de um ponto ao redor do eixo X: 0 na frente, +90 em cima, -90 embaixo,
        // 180 atras
        private static float Angle(Vector3 p) =>
            Mathf.Atan2(p.y, -p.z) * Mathf.Rad2Deg;

        // Raio da perna naquele angulo: o maior dos pontos da faixa perto do angulo, ou o
        // maior de todos os pontos da faixa, pras faixas acompanharem a perna
        private static float Radius(List<Vector3> points, float x, float width, float angle, float spread) {
            // A point belongs to the band when its X is within 0.9 of the width from x, for
            // example within 0.0153 for a width of 0.017. Its radius is its distance from the X
            // axis.
            float nearAngle = 0f, fallback = 0f;
            foreach (Vector3 point in points) {
                if (Mathf.Abs(point.x - x) > width * 0.9f)
                    continue;
                float r = new Vector2(point.y, point.z).magnitude;
                fallback = Mathf.Max(fallback, r);

                // DeltaAngle wraps around 180, so 170 and -170 count as 20 degrees apart.
                if (Mathf.Abs(Mathf.DeltaAngle(Angle(point), angle)) <= spread)
                    nearAngle = Mathf.Max(nearAngle, r);
            }

            // Falls back to the widest point in the band, and then to 0.06 when the band has no
            // points.
            return nearAngle > 0f ? nearAngle
                : fallback > 0f ? fallback : 0.06f;
        }

        // Ponto no cilindro da perna
        private static Vector3 OnLeg(float x, float angle, float radius) {
            // The inverse of Angle: 0 gives (x, 0, -radius) at the front and 90 gives (x, radius,
            // 0) on top.
            float a = angle * Mathf.Deg2Rad;
            return new Vector3(x, Mathf.Sin(a) * radius, -Mathf.Cos(a) * radius);
        }

        // Um arco no cilindro da perna cobrindo 160 graus, centrado na frente
        private static void Band(Builder b, List<Vector3> points, float x, float width) {
            // The band runs from left to right along X, centered on x.
            float left = x - width * 0.5f, right = x + width * 0.5f;
            Vector3 inside = new Vector3(x, 0f, 0f);
            // Uses 14 segments over -80 to 80 degrees, about 11.4 degrees each.
            const int steps = 14;
            const float span = 80f;

            float[] top = new float[steps + 1];
            for (int i = 0; i <= steps; i++) {
                float angle = Mathf.Lerp(-span, span, i / (float) steps);
                // The spread passed here is steps, so each sample uses points within 14 degrees of
                // its angle, and the radius follows the leg's shape at each sample.
                top[i] = Radius(points, x, width, angle, steps) + SilverVenice.offset;
            }
            for (int i = 0; i < steps; i++) {
                float a0 = Mathf.Lerp(-span, span, i / (float) steps);
                float a1 = Mathf.Lerp(-span, span, (i + 1) / (float) steps);
                float t0 = top[i], t1 = top[i + 1];

                // Corners at the sampled radius plus thickness form the outer surface.
                Vector3 ld0 = OnLeg(left, a0, t0 + thickness), ld1 = OnLeg(left, a1, t1 + thickness);
                Vector3 rd0 = OnLeg(right, a0, t0 + thickness), rd1 = OnLeg(right, a1, t1 + thickness);
                // Corners at the sampled radius, where the strap meets the leg.
                Vector3 ll0 = OnLeg(left, a0, t0),              ll1 = OnLeg(left, a1, t1);
                Vector3 rl0 = OnLeg(right, a0, t0),             rl1 = OnLeg(right, a1, t1);

                // Each segment adds the outer face and the two side faces. Inside lies on the X
                // axis, so their normals point away from it.
                b.Quad(ld0, rd0, rd1, ld1, inside);   // pra fora
                b.Quad(ll0, ld0, ld1, ll1, inside);   // o lado de cima
                b.Quad(rl0, rd0, rd1, rl1, inside);   // o lado de baixo
            }

            // As duas pontas fechadas, orientadas pelo centro do arco
            float centerTop = top[steps / 2];
            // A front point on the strap's inner surface, used as the inside reference for the end
            // caps so they face away along the arc.
            Vector3 ct = OnLeg(x, 0f, centerTop);
            // End cap at -80 degrees, spanning from the inner to the outer radius.
            b.Quad(OnLeg(left, -span, top[0]), OnLeg(right, -span, top[0]),
                   OnLeg(right, -span, top[0] + thickness), OnLeg(left, -span, top[0] + thickness), ct);
            // End cap at +80 degrees.
            b.Quad(OnLeg(left, span, top[steps]), OnLeg(right, span, top[steps]),
                   OnLeg(right, span, top[steps] + thickness), OnLeg(left, span, top[steps] + thickness), ct);
        }

        // A fivela: uma caixa fina colada por fora da faixa, na frente da perna
        private static void Buckle(Builder b, float x, float radius) {
            Vector3 V(float px, float py, float pz) => new Vector3(px, py, pz);
            // The box is 0.024 wide along X and 0.026 tall along Y, centered on the band.
            float west = x - 0.012f, east = x + 0.012f, bottom = -0.013f, top = 0.013f;
            // The box sits at the front along negative Z, from the given radius out to 0.006
            // beyond it.
            float inner = -radius, outer = -radius - 0.006f;   // dentro e fora da faixa
            // The center lies inside the box, so every face is turned outward.
            Vector3 center = new Vector3(x, 0f, (inner + outer) * 0.5f);
            // The six faces in order: outer, inner, bottom, top, west and east.
            b.Quad(V(west, bottom, outer), V(east, bottom, outer), V(east, top, outer), V(west, top, outer), center);
            b.Quad(V(west, bottom, inner), V(east, bottom, inner), V(east, top, inner), V(west, top, inner), center);
            b.Quad(V(west, bottom, inner), V(east, bottom, inner), V(east, bottom, outer), V(west, bottom, outer), center);
            b.Quad(V(west, top, inner), V(east, top, inner), V(east, top, outer), V(west, top, outer), center);
            b.Quad(V(west, bottom, inner), V(west, top, inner), V(west, top, outer), V(west, bottom, outer), center);
            b.Quad(V(east, bottom, inner), V(east, top, inner), V(east, top, outer), V(east, bottom, outer), center);
        }
    }
}
