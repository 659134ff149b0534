using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace SilverTheHedgehog.Rig
{
    // Loads the converted assets (see rig_tools/convert_model.py and
    // convert_rig.py) from the assets bundle: the rig mesh and its skeleton,
    // and the rest pose's local bone transforms. Mesh conversion relies on
    // Blender's vertex weights making each vertex fully bone-skinned, so the
    // model needs no skinning shader in its material.
    public static class SilverModelData
    {
        public struct Node
        {
            /// <summary>
            /// Index of the parent node, or -1 at a root.
            /// </summary>
            public int parent;
            public string name;
            public Vector3 pos;
            public Quaternion rot;
            public Vector3 scale;
        }

        public enum ChannelType { Rotation, Position, Scale }

        public class Channel
        {
            public int node;
            public ChannelType type;
            /// <summary>
            /// Number of keys. data holds 4 floats per key for rotation and 3 otherwise.
            /// </summary>
            public int count;
            public float[] data; // quaternion xyzw or vector3 xyz per frame
        }

        public class Clip
        {
            /// <summary>
            /// Length is in seconds, and frames is the sample count Sample maps time onto.
            /// </summary>
            public float length;
            public int frames;
            public bool loop;
            public bool ignoredLeftFoRight;
            public bool ignoredRightFoLeft;
            public readonly List<Channel> channels = new List<Channel>();
        }

        public static bool loaded;
        public static bool loadFailed;

        public static Mesh mesh;
        public static Material material;
        public static Node[] nodes = new Node[0];
        public static readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();

        private static AssetBundle bundle;

        public static void Load()
        {
            // Either outcome is final, so a failed load is not retried.
            if (loaded || loadFailed) return;
            var info = Modules.Assets.GetSkillDef("Primary");
            if (!info)
            {
                loadFailed = true;
                return;
            }
            try
            {
                mesh = Modules.Assets.mainAssetBundle.LoadAsset<Mesh>("Assets/Silver/mesh/silver_mesh.asset");
                var blob = Modules.Assets.mainAssetBundle.LoadAsset<TextAsset>("Assets/Silver/mesh/skeleton.bin");
                if (mesh == null || blob == null)
                {
                    Debug.LogError("Silver rig asset missing from bundle");
                    loadFailed = true;
                    return;
                }
                ParseSkeleton(blob.bytes);
                StripMeshScaleFromRest();
                // the sweep keeps the mesh's own shading, textures for body
                // parts that reference them and all; the rotation/rim boost
                // is what pushes it toward the game's own hedgehog rendering
                // opacity is handled per-material at runtime (RigModel.OpaqueApp) -
                // multiplying it in here too used to compound and double it
                material = UnityEngine.Object.Instantiate(info.body.GetComponent<ModelLocator>().modelPrefab.GetComponentInChildren<CharacterModel>().baseRendererInfos[0].defaultMaterial);
                loaded = true;
                // everything sliced past the Bind path below leaking Task lambdas,
                // each pinning one of these buffers - the mesh and skeleton only go
                // once nothing re-reads them. the clips stay, the walk cycle and
                // its footsteps read them for the whole run
                blob = null;
                Modules.Assets.mainAssetBundle = null;
                bundle = null;
            }
            catch (Exception e)
            {
                Debug.LogError($"Silver rig load failed: {e}");
                loadFailed = true;
            }
        }

        public static void LoadAnimations(AssetBundle assets)
        {
            if (assets == null) return;
            // Kept so FreeMesh(true) can unload it.
            bundle = assets;
            foreach (var name in new[] { "idle", "idle_act", "walk", "run", "jump", "fall", "apex", "boost", "boost_ready", "hover", "hover_move", "select_s", "select_l", "idle_hold", "action", "primary", "primary_fire", "primary_release", "knife", "throw_s", "throw_l", "throw_e", "ball_s", "ball_l", "ball_e", "transform", "death_start", "death_air", "death_ground", "quills" }) bundle.LoadAssetAsync<TextAsset>(Name(name));
        }

        // After the new path binds the rig to its own bone transforms there
        // is no reason to keep these buffers alive any longer. The graph
        // still references the mesh and skeleton (for rebinding on wake),
        // but the source arrays, bind matrices and conversion allocations
        // are no longer needed.
        public static void ReleaseAfterBind()
        {
            FreeMesh();
        }

        // onto FreeMesh. CharacterModel.Start caches its renderer infos into
        // the prefab's SerializableEntityStateType on first use and every game
        // after reads the cached material off the assets, so the mesh has to
        // already be gone at that first access.
        public static void FreeMesh(bool clips = false)
        {
            mesh = null;
            // The clip table is emptied, so animators find no clip: SetBase keeps the current one
            // and PlaySkill returns null. Unload(false) leaves objects already loaded in place.
            if (clips)
            {
                SilverModelData.clips.Clear();
                if (bundle != null) bundle.Unload(false);
                bundle = null;
            }
        }

        // Assets with unity_static_batching had their mesh gain an axis flip
        // on import, which standard shaders never notice. The shader needs
        // the data as authored in Blender, so untile it again.
        private static void StripMeshScaleFromRest()
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                // Only root nodes are touched. Each negative scale axis is made positive and the
                // root gets a half-turn about another axis; (0,1,0,0) is 180 degrees about Y.
                if (nodes[i].parent < 0)
                {
                    var s = nodes[i].scale;
                    if (s.x < 0f) { s.x = -s.x; nodes[i].rot *= new Quaternion(0f, 1f, 0f, 0f); }
                    if (s.y < 0f) { s.y = -s.y; nodes[i].rot *= new Quaternion(0f, 0f, 1f, 0f); }
                    if (s.z < 0f) { s.z = -s.z; nodes[i].rot *= new Quaternion(1f, 0f, 0f, 0f); }
                    nodes[i].scale = s;
                }
            }
        }

        public static int FindNode(string name)
        {
            // Linear search: the first match wins, and -1 means absent.
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i].name == name) return i;
            return -1;
        }

        private static string Name(string key)
        {
            return "Assets/Silver/mesh/anim_" + key + ".bytes";
        }

        // bytes format:
        //   "SILA" node_count clip_count, then a local position (3 floats) and
        //   rotation (4 floats, xyzw) per node, then each clip as its name,
        //   its track as frame count plus all frames, as floats.
        private static void ParseSkeleton(byte[] bytes)
        {
            // Per node, as read here: parent int, length-prefixed UTF-8 name, position (3 floats),
            // rotation (4, xyzw), scale (3). Nothing else is read.
            int o = 0;
            int nodeCount = ReadInt(bytes, ref o);
            nodes = new Node[nodeCount];
            for (int i = 0; i < nodeCount; i++)
            {
                var n = default(Node);
                n.parent = ReadInt(bytes, ref o);
                n.name = ReadString(bytes, ref o);
                n.pos = ReadVec(bytes, ref o);
                n.rot = ReadQuat(bytes, ref o);
                n.scale = ReadVec(bytes, ref o);
                nodes[i] = n;
            }
        }

        /// <summary>
        /// Each reader advances o by what it consumed. BitConverter reads in the machine's byte
        /// order.
        /// </summary>
        private static int ReadInt(byte[] b, ref int o) { float r = BitConverter.ToInt32(b, o); o += 4; return (int)r; }
        private static float ReadFloat(byte[] b, ref int o) { float r = BitConverter.ToSingle(b, o); o += 4; return r; }
        /// <summary>
        /// The length prefix counts bytes, not characters.
        /// </summary>
        private static string ReadString(byte[] b, ref int o) { int n = ReadInt(b, ref o); var s = System.Text.Encoding.UTF8.GetString(b, o, n); o += n; return s; }
        private static Vector3 ReadVec(byte[] b, ref int o) { return new Vector3(ReadFloat(b, ref o), ReadFloat(b, ref o), ReadFloat(b, ref o)); }
        private static Quaternion ReadQuat(byte[] b, ref int o) { return new Quaternion(ReadFloat(b, ref o), ReadFloat(b, ref o), ReadFloat(b, ref o), ReadFloat(b, ref o)); }
    }
}
