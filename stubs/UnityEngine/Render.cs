// Stand-in for the Unity engine (UnityEngine): meshes, materials, renderers, lights, particles and animation values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        List<int[]> subs = new() { new int[0] };
        List<Vector2>[] uvs = new List<Vector2>[8];

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); subs.RemoveRange(value, subs.Count - value); }
        }
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh)
        {
            // An out-of-range submesh index grows subMeshCount here, while Unity logs an error and
            // leaves the mesh unchanged.
            if (submesh >= subs.Count) subMeshCount = submesh + 1;
            subs[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }
        public void GetUVs(int channel, List<Vector2> result)
        {
            result.Clear();
            if (uvs[channel] != null) result.AddRange(uvs[channel]);
        }
        /// <summary>
        /// The count of values is not checked against vertexCount here, while Unity reports an
        /// error when the two differ.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> values) => uvs[channel] = new List<Vector2>(values);
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        internal Mesh Copy() => new Mesh
        {
            name = name + " Instance", verts = verts, norms = norms, bounds = bounds,
            subs = subs.ToList(), uvs = uvs.Select(u => u == null ? null : new List<Vector2>(u)).ToArray(),
        };
    }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        bool ownMesh;   // m_Mesh is this filter's own copy
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; ownMesh = false; } }
        /// <summary>
        /// With no mesh assigned this returns null, while Unity creates a new empty mesh and
        /// assigns it to the filter.
        /// </summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh && !ownMesh) { m_Mesh = m_Mesh.Copy(); ownMesh = true; }
                return m_Mesh;
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        [SerializeField] Material[] m_Materials = new Material[0];
        readonly HashSet<Material> instances = new();   // materials this renderer made for itself

        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++)
                    if (m_Materials[i] && !instances.Contains(m_Materials[i]))
                    {
                        m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                        instances.Add(m_Materials[i]);
                    }
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    // Every material starts with _BaseColor white and _EmissiveColor black.
    public class Material : Object
    {
        Dictionary<string, object> props = new() { ["_BaseColor"] = Color.white, ["_EmissiveColor"] = Color.black };
        public Material(Material source) { name = source.name; props = new(source.props); }
        internal Material(string name) { this.name = name; }
        /// <summary>
        /// Only the two default colours and names already passed to a setter count here, while
        /// Unity asks the material's shader which properties it has.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name);
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetTexture(string name, Texture value) => props[name] = value;
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public static Texture2D whiteTexture => white ? white : white = new Texture2D(4, 4) { name = "white" };
        /// <summary>
        /// Width and height are ignored, and this stub texture keeps no size or pixel data.
        /// </summary>
        public Texture2D(int width, int height) { }
    }

    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows = LightShadows.None;
        public Texture cookie;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }

    // Settings live on the system; the modules write through to it, as Unity's do.
    public class ParticleSystem : Component
    {
        [SerializeField] internal bool loop = true, playOnAwake = true, emissionOn = true, shapeOn = true, colorOn;
        [SerializeField] internal float duration = 5f;
        [SerializeField] internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f, rateOverTime = 10f;
        [SerializeField] internal MinMaxGradient startColor = Color.white, colorOverTime = Color.white;
        [SerializeField] internal ParticleSystemSimulationSpace simulationSpace;
        [SerializeField] internal Burst[] bursts = new Burst[0];
        [SerializeField] internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        [SerializeField] internal float radius = 1f, arc = 360f;
        bool playing;
        float started;

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);

        // Playing since Play(), until Stop() or, when not looping, until the last particle has lived out.
        public bool isPlaying => playing && (loop || Time.time - started < duration + startLifetime.constantMax);

        ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true)
        {
            foreach (var p in Family(withChildren)) { p.playing = true; p.started = Time.time; }
        }
        /// <summary>
        /// stopBehavior is ignored and only the playing flag is cleared, while Unity's
        /// StopEmittingAndClear also removes the particles that are alive.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Family(withChildren)) p.playing = false;
        }

        static void Scale(ref MinMaxCurve c, float to)
        {
            float from = c.constantMax;
            if (from == 0) c.constant = to;
            else { c.constantMin *= to / from; c.constantMax = to; }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public float startSizeMultiplier { get => ps.startSize.constantMax; set => Scale(ref ps.startSize, value); }
            public float startSpeedMultiplier { get => ps.startSpeed.constantMax; set => Scale(ref ps.startSpeed, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionOn; set => ps.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => ps.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.shapeOn; set => ps.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float radius { get => ps.radius; set => ps.radius = value; }
            public float arc { get => ps.arc; set => ps.arc = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorOn; set => ps.colorOn = value; }
            public MinMaxGradient color { get => ps.colorOverTime; set => ps.colorOverTime = value; }
        }

        public struct Burst
        {
            public float time;
            public short minCount, maxCount;
            public Burst(float _time, short _minCount, short _maxCount) { time = _time; minCount = _minCount; maxCount = _maxCount; }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new(Color.white, 0), new(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new(1, 0), new(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Holds its keys sorted by time.
    public class AnimationCurve
    {
        Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => (Keyframe[])k.Clone(); set => k = value.OrderBy(x => x.time).ToArray(); }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    // Parameters only: nothing is animated.
    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new();
        /// <summary>
        /// Any name is stored here, while Unity warns when the controller has no parameter of that
        /// name.
        /// </summary>
        public void SetBool(string name, bool value) => bools[name] = value;
    }
}
