/*
 * Parses the embedded silver_p06.bin once into static arrays that the rig code reads. These hold a
 * node hierarchy, skinning bind poses, mesh groups, decoded textures and animation clips keyed by
 * name. Read walks the format strictly in sequence with no offsets, so each section must be
 * consumed fully before the next, and SplitLegParts then rewrites the group list. The loaded flag
 * tells callers whether the arrays are usable, and tried limits the whole attempt to one run,
 * success or not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace SilverTheHedgehog.Rig
{
    // Reads silver_p06.bin, embedded in the mod: skeleton, skinned mesh groups, textures and
    // animation clips.
    internal static class SilverModelData
    {
        /// <summary>
        /// Local transform relative to parent, which is -1 at a root. The animator uses these as
        /// its rest pose.
        /// </summary>
        internal sealed class Node
        {
            public string name;
            public int parent;
            public Vector3 pos;
            public Quaternion rot;
            public Vector3 scale;
        }

        /// <summary>
        /// One material's mesh. The per-vertex arrays are parallel, and triangles index into them
        /// three at a time.
        /// </summary>
        internal sealed class Group
        {
            public string material;
            public int texture;
            public Color color;
            public int mode;
            public float cutoff;
            public Vector3[] vertices;
            public Vector3[] normals;
            public Vector2[] uv;
            public BoneWeight[] weights;
            public int[] triangles;
        }

        /// <summary>
        /// frames is the clip's sample count. The animator maps clip time onto it, and each channel
        /// animates one node.
        /// </summary>
        internal sealed class Clip
        {
            public string name;
            public float length;
            public bool loop;
            public int frames;
            public Channel[] channels;
        }

        public enum ChannelType { Rotation, Position, Scale }

        /// <summary>
        /// data is flat: 4 floats per key for rotation and 3 for position or scale, count keys in
        /// all.
        /// </summary>
        internal struct Channel
        {
            public int node;
            public ChannelType type;
            public int count; // keyframes
            public float[] data;
        }

        public static Node[] nodes;
        public static int[] boneNodes;
        public static Matrix4x4[] bindposes;
        public static Group[] groups;
        public static Texture2D[] textures;
        /// <summary>
        /// Keyed by clip name and never cleared. A later clip with the same name replaces an
        /// earlier one.
        /// </summary>
        public static readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();
        public static bool loaded;
        /// <summary>
        /// Set before the first attempt, so a failed load is not retried; later calls just return
        /// loaded.
        /// </summary>
        private static bool tried;

        public static bool Load()
        {
            if (tried)
            {
                return loaded;
            }
            tried = true;
            try
            {
                // The data rides inside the dll.
                const string resource = "SilverTheHedgehog.silver_p06.bin";
                // The resource name is the assembly's namespace plus the file name. A missing
                // resource logs an error and leaves loaded false.
                using (var src = typeof(SilverModelData).Assembly.GetManifestResourceStream(resource))
                {
                    if (src == null)
                    {
                        Log.Error("[Silver model] silver_p06.bin nao esta embutido no mod");
                        return false;
                    }
                    using (var staged = new MemoryStream())
                    {
                        src.CopyTo(staged);
                        staged.Position = 0;
                        using (var r = new BinaryReader(staged))
                        {
                            Read(r);
                            // Splitting runs before loaded is set. Any exception while reading or
                            // splitting leaves loaded false, even if some arrays were already
                            // filled.
                            SplitLegParts();
                            loaded = true;
                            Log.Info("[Silver model] carregado: " + nodes.Length + " ossos, " + groups.Length + " malhas, " + clips.Count + " animacoes");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("[Silver model] falha ao carregar: " + e);
                loaded = false;
            }
            return loaded;
        }

        private static string ReadString(BinaryReader r)
        {
            // Strings are an Int32 byte length followed by that many UTF-8 bytes.
            int len = r.ReadInt32();
            return Encoding.UTF8.GetString(r.ReadBytes(len));
        }

        private static Vector3 V3(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        private static void Read(BinaryReader r)
        {
            // The four-character tag must read SLV1, or parsing stops with an exception.
            var magic = new string(r.ReadChars(4));
            if (magic != "SLV1")
            {
                throw new Exception("formato inesperado: " + magic);
            }
            int nodeCount = r.ReadInt32();
            nodes = new Node[nodeCount];
            for (int i = 0; i < nodeCount; i++)
            {
                var n = new Node();
                n.name = ReadString(r);
                n.parent = r.ReadInt32();
                n.pos = V3(r);
                n.rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                n.scale = V3(r);
                nodes[i] = n;
            }
            // Each bind pose is three rows of four floats. The bottom row is fixed to (0, 0, 0,
            // 1), making an affine matrix.
            int boneCount = r.ReadInt32();
            boneNodes = new int[boneCount];
            bindposes = new Matrix4x4[boneCount];
            for (int i = 0; i < boneCount; i++)
            {
                boneNodes[i] = r.ReadInt32();
                var m = Matrix4x4.identity;
                for (int row = 0; row < 3; row++)
                {
                    m.SetRow(row, new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                }
                m.SetRow(3, new Vector4(0, 0, 0, 1));
                bindposes[i] = m;
            }
            int groupCount = r.ReadInt32();
            groups = new Group[groupCount];
            for (int i = 0; i < groupCount; i++)
            {
                var g = new Group();
                g.material = ReadString(r);
                g.texture = r.ReadInt32();
                g.color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                g.mode = r.ReadInt32();
                g.cutoff = r.ReadSingle();
                // Vertex data comes in blocks: all positions, then all normals, then all UVs, then
                // four bone indices per vertex, then four weights per vertex.
                int vc = r.ReadInt32();
                g.vertices = new Vector3[vc];
                g.normals = new Vector3[vc];
                g.uv = new Vector2[vc];
                g.weights = new BoneWeight[vc];
                for (int v = 0; v < vc; v++)
                {
                    g.vertices[v] = V3(r);
                }
                for (int v = 0; v < vc; v++)
                {
                    g.normals[v] = V3(r);
                }
                for (int v = 0; v < vc; v++)
                {
                    g.uv[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                var bi = new int[vc * 4];
                for (int v = 0; v < bi.Length; v++)
                {
                    bi[v] = r.ReadInt32();
                }
                for (int v = 0; v < vc; v++)
                {
                    g.weights[v] = new BoneWeight
                    {
                        boneIndex0 = bi[v * 4], weight0 = r.ReadSingle(),
                        boneIndex1 = bi[v * 4 + 1], weight1 = r.ReadSingle(),
                        boneIndex2 = bi[v * 4 + 2], weight2 = r.ReadSingle(),
                        boneIndex3 = bi[v * 4 + 3], weight3 = r.ReadSingle()
                    };
                }
                int ic = r.ReadInt32();
                g.triangles = new int[ic];
                for (int v = 0; v < ic; v++)
                {
                    // Indices are stored as UInt16, so a group can address at most 65536 vertices.
                    g.triangles[v] = r.ReadUInt16();
                }
                groups[i] = g;
            }
            int texCount = r.ReadInt32();
            textures = new Texture2D[texCount];
            for (int i = 0; i < texCount; i++)
            {
                // size is used only in the texture's name and error message. The image bytes
                // follow behind their own Int32 length, and the texture is kept with mipmaps even
                // when decoding fails.
                int size = r.ReadInt32();
                var bytes = r.ReadBytes(r.ReadInt32());
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!tex.LoadImage(bytes))
                {
                    Log.Error("[Silver model] textura " + size + " nao abriu");
                }
                tex.name = "texSilverP06_" + size;
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                textures[i] = tex;
            }
            int clipCount = r.ReadInt32();
            for (int c = 0; c < clipCount; c++)
            {
                var clip = new Clip();
                clip.name = ReadString(r);
                clip.length = r.ReadSingle();
                clip.loop = r.ReadInt32() != 0;
                clip.frames = r.ReadInt32();
                int cc = r.ReadInt32();
                clip.channels = new Channel[cc];
                for (int i = 0; i < cc; i++)
                {
                    var ch = new Channel();
                    ch.node = r.ReadInt32();
                    char t = (char)r.ReadByte();
                    // The type byte is 'r' for rotation and 'p' for position; any other byte means
                    // scale.
                    ch.type = t == 'r' ? ChannelType.Rotation : t == 'p' ? ChannelType.Position : ChannelType.Scale;
                    ch.count = r.ReadInt32();
                    int width = ch.type == ChannelType.Rotation ? 4 : 3;
                    ch.data = new float[ch.count * width];
                    for (int k = 0; k < ch.data.Length; k++)
                    {
                        ch.data[k] = r.ReadSingle();
                    }
                    clip.channels[i] = ch;
                }
                clips[clip.name] = clip;
            }
        }

        // The bracelet and psi glow groups cover both the wrists and the ankles. Triangles bound
        // wholly to leg bones move into a group of their own, named with "_anklet"; the wrist
        // part stays in the original group.
        private static void SplitLegParts()
        {
            // The anklet group shares the original vertex, normal, UV and weight arrays; only the
            // triangle lists differ. It is placed right after its source, and groups with no leg
            // triangles are kept unchanged.
            var fixedGroups = new List<Group>();
            foreach (var g in groups)
            {
                if (g.material != "ch_silver_bracelet" && g.material != "ch_silver_psiglow")
                {
                    fixedGroups.Add(g);
                    continue;
                }
                var arm = new List<int>();
                var leg = new List<int>();
                for (int i = 0; i + 2 < g.triangles.Length; i += 3)
                {
                    // A triangle counts as leg only when all three of its vertices are dominated
                    // by leg bones. Mixed triangles stay in the wrist part, and a trailing partial
                    // triangle is ignored.
                    bool onLeg = IsLegNode(DominantNode(g.weights[g.triangles[i]])) && IsLegNode(DominantNode(g.weights[g.triangles[i + 1]])) && IsLegNode(DominantNode(g.weights[g.triangles[i + 2]]));
                    var half = onLeg ? leg : arm;
                    half.Add(g.triangles[i]);
                    half.Add(g.triangles[i + 1]);
                    half.Add(g.triangles[i + 2]);
                }
                if (leg.Count == 0)
                {
                    fixedGroups.Add(g);
                    continue;
                }
                g.triangles = arm.ToArray();
                fixedGroups.Add(g);
                fixedGroups.Add(new Group
                {
                    material = g.material + "_anklet",
                    texture = g.texture,
                    color = g.color,
                    mode = g.mode,
                    cutoff = g.cutoff,
                    vertices = g.vertices,
                    normals = g.normals,
                    uv = g.uv,
                    weights = g.weights,
                    triangles = leg.ToArray()
                });
            }
            groups = fixedGroups.ToArray();
        }

        /// <summary>
        /// The highest weight wins, and ties keep the lower slot. The winning bone slot is mapped
        /// through boneNodes to a node index, or -1 when out of range.
        /// </summary>
        public static int DominantNode(BoneWeight w)
        {
            int bone = w.boneIndex0;
            float best = w.weight0;
            if (w.weight1 > best)
            {
                bone = w.boneIndex1;
                best = w.weight1;
            }
            if (w.weight2 > best)
            {
                bone = w.boneIndex2;
                best = w.weight2;
            }
            if (w.weight3 > best)
            {
                bone = w.boneIndex3;
            }
            return bone >= 0 && bone < boneNodes.Length ? boneNodes[bone] : -1;
        }

        private static bool IsLegNode(int node)
        {
            if (node < 0 || node >= nodes.Length)
            {
                return false;
            }
            var name = nodes[node].name;
            // Case-sensitive substring tests on the node name.
            return name.Contains("Anklet") || name.Contains("Leg") || name.Contains("Foot") || name.Contains("Toe") || name.Contains("Knee");
        }

        // The bone index for a node, or -1 when the node rides the rig without vertices bound.
        public static int BoneIndexOf(int node)
        {
            // Linear search returning the first bone slot bound to the node.
            for (int i = 0; i < boneNodes.Length; i++)
            {
                if (boneNodes[i] == node)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Linear search by exact name returning the first match. It returns -1 before anything is
        /// loaded or when no node matches.
        /// </summary>
        public static int FindNode(string name)
        {
            if (nodes == null)
            {
                return -1;
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i].name == name)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
