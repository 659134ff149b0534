// Stand-in for Unity's rendering types (not the real engine): meshes, materials, textures, renderers,
// particles, lights, trails and cameras hold their values; nothing is drawn. Texture2D keeps its pixels,
// and ImageConversion.LoadImage decodes PNG through StbImageSharp.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CullMode { Off, Back = 2 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1, Trilinear }
    public enum LightType { Point = 2 }
    public enum LineTextureMode { Stretch }
    public enum LineAlignment { View }

    public class Shader : Object
    {
        internal readonly HashSet<string> properties;
        public Shader(string name, params string[] properties) { this.name = name; this.properties = new HashSet<string>(properties); }
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        /// <summary>Finds a shader registered under its name (the game stand-in registers the game's), or a plain one.</summary>
        public static Shader Find(string name)
        {
            // A name that was never registered gives a new plain shader with only _MainTex and
            // _Color in this stub, unlike Unity, which returns null.
            if (!known.TryGetValue(name, out var shader)) known[name] = shader = new Shader(name, "_MainTex", "_Color");
            return shader;
        }
        public static void Register(Shader shader) => known[shader.name] = shader;
    }

    public class Material : Object
    {
        Shader shaderValue;
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        internal HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { shaderValue = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shaderValue = source.shaderValue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            name = source.name;
        }
        internal override Object CloneAsset() => new Material(this);
        public Shader shader { get => shaderValue; set => shaderValue = value; }
        public bool HasProperty(string property) => shaderValue && shaderValue.properties.Contains(property);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : Color.clear;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetInt(string property, int value) => values[property] = (float)value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = new Color32[width * height];
        }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        internal override Object CloneAsset()
        {
            var copy = new Texture2D(width, height, format, false) { name = name, wrapMode = wrapMode, filterMode = filterMode };
            copy.pixels = (Color32[])pixels.Clone();
            return copy;
        }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255); }
                return white;
            }
        }
        /// <summary>
        /// Coordinates outside the texture are ignored here. Unity clamps or repeats them according
        /// to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// The Apply overloads do nothing in this stub, and the pixels simply stay in the array. In
        /// Unity, Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int width, int height) { this.width = width; this.height = height; pixels = new Color32[width * height]; return true; }
        public void Resize(int width, int height) => Reinitialize(width, height);
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture and resizes it to the image.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data) => LoadImage(texture, data, false);
        /// <summary>
        /// markNonReadable is ignored here, so the texture stays readable. In Unity, passing true
        /// makes the texture's pixel data unreadable after loading.
        /// </summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                texture.Reinitialize(image.Width, image.Height);
                // Unity's rows run bottom to top; the decoder's run top to bottom.
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0; x < image.Width; x++)
                    {
                        int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                        texture.pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                    }
                return true;
            }
            catch (Exception) { return false; }
        }
    }


    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
    }


    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])(value ?? new int[0]).Clone(); }
        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// Both SetTriangles overloads ignore the submesh index and replace the single triangle
        /// list. Unity sets the triangles of the given submesh only.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => tris = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => tris = (int[])t.Clone();
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// This does nothing in this stub, while Unity computes tangents from the mesh.
        /// </summary>
        public void RecalculateTangents() { }
        public void MarkDynamic() { }
        /// <summary>
        /// The colors and the bounds are left as they were here, whereas Unity's Clear removes all
        /// vertex data, colors included.
        /// </summary>
        public void Clear() { verts = new Vector3[0]; tris = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; boneWeights = new BoneWeight[0]; }
    }

    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        [SerializeField] internal Material[] materials_ = new Material[0];
        /// <summary>The box of the renderer's mesh (its MeshFilter's, or a skinned renderer's own), moved and scaled by its transform.</summary>
        public Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                var mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                var scale = transform.lossyScale;
                // Only position and lossy scale are applied, so a rotated renderer keeps its
                // unrotated box. Unity's world bounds enclose the rotated mesh.
                return new Bounds(transform.position + Vector3.Scale(mesh.bounds.center, scale),
                    Vector3.Scale(mesh.bounds.size, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z))));
            }
        }
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial
        {
            get => materials_.Length > 0 ? materials_[0] : null;
            set { if (materials_.Length == 0) materials_ = new Material[1]; materials_[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])materials_.Clone(); set => materials_ = (Material[])(value ?? new Material[0]).Clone(); }
        /// <summary>Like Unity: reading it gives this renderer its own instance of the material.</summary>
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m && !m.name.EndsWith(" (Instance)")) { m = new Material(m) { name = m.name + " (Instance)" }; sharedMaterial = m; }
                return m;
            }
            set => sharedMaterial = value;
        }
        /// <summary>
        /// Reading this in this stub returns copies of the shared materials and creates no
        /// instances, unlike Unity, which gives the renderer its own material instances.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
    }
    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer
    {
        public float time = 5f, minVertexDistance = 0.1f, widthMultiplier = 1f;
        public AnimationCurve widthCurve = AnimationCurve.Linear(0, 1, 1, 1);
        public Gradient colorGradient = new Gradient();
        public bool autodestruct, emitting = true;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        /// <summary>
        /// This does nothing here, since the stub stores no trail points. Unity's Clear removes the
        /// trail's points.
        /// </summary>
        public void Clear() { }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The first active, enabled camera found is returned here, whether or not it is tagged.
        /// Unity returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.isActiveAndEnabled);
        public static Camera[] allCameras => FindObjectsOfType<Camera>();
    }

    public class Animator : Behaviour
    {
        public bool fireEvents = true;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants = 3 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard }
    public enum ParticleSystemRenderSpace { Local = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public float maxParticleSize = 0.5f, lengthScale = 2f, velocityScale;
        public Mesh mesh;
        public Material trailMaterial;
    }

    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { this.constant = constantMax = constant; mode = ParticleSystemCurveMode.Constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; constant = max; mode = ParticleSystemCurveMode.TwoConstants; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; mode = ParticleSystemCurveMode.Curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float t) => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(t) * curveMultiplier : constant;
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMax;
            public MinMaxGradient(Color color) : this() { this.color = colorMax = color; mode = ParticleSystemGradientMode.Color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; color = max; mode = ParticleSystemGradientMode.TwoColors; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradientMax = gradient; mode = ParticleSystemGradientMode.Gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, short count) : this() { this.time = time; this.count = count; }
        }

        /// <summary>The values every module of one particle system writes through to.</summary>
        [Serializable]
        public class Data
        {
            public bool loop = true, playOnAwake = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, startRotation = 0f, gravity = 0f;
            public bool startSize3D;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemSimulationSpace simulationSpace;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, radiusThickness = 1f;
            public bool sizeEnabled, colorEnabled, rotationEnabled;
            public MinMaxCurve size = 1f, rotationZ = 0f;
            public MinMaxGradient overLifetimeColor = Color.white;
        }

        [SerializeField] internal Data data = new Data();
        internal bool playing;
        public bool isPlaying => playing;
        /// <summary>
        /// Only this system is started here. Unity's parameterless Play also plays the child
        /// systems.
        /// </summary>
        public void Play() => playing = true;
        public void Play(bool withChildren) { playing = true; if (withChildren) foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps.playing = true; }
        /// <summary>
        /// Only this system is stopped here. Unity's parameterless Stop also stops the children,
        /// and it stops emitting rather than clearing.
        /// </summary>
        public void Stop() => playing = false;
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// The behavior argument is ignored here, because the stub only clears the playing flag and
        /// keeps no particles to clear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { playing = false; if (withChildren) foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps.playing = false; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

        public struct MainModule
        {
            readonly Data d;
            internal MainModule(ParticleSystem p) { d = p.data; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public float duration { get => d.duration; set => d.duration = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public bool startSize3D { get => d.startSize3D; set => d.startSize3D = value; }
            public MinMaxCurve startSizeX { get => d.startSizeX; set => d.startSizeX = value; }
            public MinMaxCurve startSizeY { get => d.startSizeY; set => d.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => d.startSizeZ; set => d.startSizeZ = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravity; set => d.gravity = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
        }
        public struct EmissionModule
        {
            readonly Data d;
            internal EmissionModule(ParticleSystem p) { d = p.data; }
            public bool enabled { get => d.emissionEnabled; set => d.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => d.rateOverTime.constant; set => d.rateOverTime.constant = value; }
            public MinMaxCurve rateOverDistance { get => d.rateOverDistance; set => d.rateOverDistance = value; }
            public int burstCount { get => d.bursts.Length; set => Array.Resize(ref d.bursts, value); }
            public void SetBursts(Burst[] bursts) => d.bursts = (Burst[])bursts.Clone();
            public Burst GetBurst(int index) => d.bursts[index];
            public void SetBurst(int index, Burst burst) { if (index >= d.bursts.Length) Array.Resize(ref d.bursts, index + 1); d.bursts[index] = burst; }
        }
        public struct ShapeModule
        {
            readonly Data d;
            internal ShapeModule(ParticleSystem p) { d = p.data; }
            public bool enabled { get => d.shapeEnabled; set => d.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly Data d;
            internal SizeOverLifetimeModule(ParticleSystem p) { d = p.data; }
            public bool enabled { get => d.sizeEnabled; set => d.sizeEnabled = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly Data d;
            internal ColorOverLifetimeModule(ParticleSystem p) { d = p.data; }
            public bool enabled { get => d.colorEnabled; set => d.colorEnabled = value; }
            public MinMaxGradient color { get => d.overLifetimeColor; set => d.overLifetimeColor = value; }
        }
        public struct RotationOverLifetimeModule
        {
            readonly Data d;
            internal RotationOverLifetimeModule(ParticleSystem p) { d = p.data; }
            public bool enabled { get => d.rotationEnabled; set => d.rotationEnabled = value; }
            public MinMaxCurve z { get => d.rotationZ; set => d.rotationZ = value; }
        }
    }
}
