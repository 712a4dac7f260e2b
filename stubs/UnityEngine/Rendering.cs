// Stand-in for the Unity engine (UnityEngine): meshes, renderers, materials, shaders and property blocks.
// Plain data so the plug-in's mesh and material passes compute real results here. Nothing is drawn.
// Stand-in only: none.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Bone4 = 4 }

    public sealed class Mesh : Object
    {
        sealed class BlendShape { public string name; public List<float> weights = new List<float>(); public List<Vector3[]> vertices = new List<Vector3[]>(), normals = new List<Vector3[]>(), tangents = new List<Vector3[]>(); }

        Vector3[] vertexData = new Vector3[0], normalData = new Vector3[0];
        Vector4[] tangentData = new Vector4[0];
        Color[] colorData = new Color[0];
        BoneWeight[] weightData = new BoneWeight[0];
        Matrix4x4[] bindData = new Matrix4x4[0];
        List<int[]> submeshes = new List<int[]> { new int[0] };
        List<BlendShape> shapes = new List<BlendShape>();

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        T[] Attribute<T>(T[] a, string what)
        {
            if (a == null || a.Length == 0) return new T[0];
            if (a.Length == vertexData.Length) return Copy(a);
            Debug.LogError(name + ": " + what + " needs one entry per vertex; not set.");
            return null;
        }

        /// <summary>
        /// This stub has no vertex limit; a Unity mesh with its default 16-bit index format holds
        /// at most 65535 vertices.
        /// </summary>
        public Vector3[] vertices
        {
            get => Copy(vertexData);
            set
            {
                vertexData = Copy(value);
                // Resizing the vertex array resizes the other vertex attributes with it, as in Unity.
                int n = vertexData.Length;
                if (normalData.Length > 0) Array.Resize(ref normalData, n);
                if (tangentData.Length > 0) Array.Resize(ref tangentData, n);
                if (colorData.Length > 0) Array.Resize(ref colorData, n);
                if (weightData.Length > 0) Array.Resize(ref weightData, n);
            }
        }
        public Vector3[] normals { get => Copy(normalData); set => normalData = Attribute(value, "normals") ?? normalData; }
        public Vector4[] tangents { get => Copy(tangentData); set => tangentData = Attribute(value, "tangents") ?? tangentData; }
        public Color[] colors { get => Copy(colorData); set => colorData = Attribute(value, "colors") ?? colorData; }
        public BoneWeight[] boneWeights { get => Copy(weightData); set => weightData = Attribute(value, "boneWeights") ?? weightData; }
        public Matrix4x4[] bindposes { get => Copy(bindData); set => bindData = Copy(value); }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
            }
        }
        /// <summary>
        /// Read-only in this stub; Unity's Mesh.triangles can also be set, which replaces all
        /// submeshes with one.
        /// </summary>
        public int[] triangles => submeshes.SelectMany(s => s).ToArray();
        public int[] GetTriangles(int submesh) => Copy(submeshes[submesh]);
        public uint GetIndexCount(int submesh) => (uint)submeshes[submesh].Length;
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= submeshes.Count) { Debug.LogError(name + " has no submesh " + submesh + "; triangles not set."); return; }
            triangles = Copy(triangles);
            if (triangles.Length % 3 != 0) { Debug.LogError(name + ": " + triangles.Length + " indices do not make whole triangles; triangles not set."); return; }
            if (triangles.Any(i => i < 0 || i >= vertexData.Length)) { Debug.LogError(name + ": a triangle index is past the vertices; triangles not set."); return; }
            submeshes[submesh] = triangles;
            if (calculateBounds) RecalculateBounds();
        }

        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { bounds = default; return; }
            Vector3 min = vertexData[0], max = vertexData[0];
            foreach (var v in vertexData) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public int blendShapeCount => shapes.Count;
        public string GetBlendShapeName(int shapeIndex) => shapes[shapeIndex].name;
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if ((deltaVertices?.Length ?? 0) != vertexData.Length) throw new ArgumentException("A blend shape frame needs one offset per vertex.");
            var shape = shapes.Find(s => s.name == shapeName);
            if (shape == null) shapes.Add(shape = new BlendShape { name = shapeName });
            else if (frameWeight <= shape.weights[shape.weights.Count - 1]) throw new ArgumentException("Each blend shape frame needs a higher weight than the one before.");
            shape.weights.Add(frameWeight);
            shape.vertices.Add(Copy(deltaVertices));
            shape.normals.Add(Copy(deltaNormals));
            shape.tangents.Add(Copy(deltaTangents));
        }

        protected internal override Object CloneData()
        {
            return new Mesh
            {
                vertexData = Copy(vertexData), normalData = Copy(normalData), tangentData = Copy(tangentData),
                colorData = Copy(colorData), weightData = Copy(weightData), bindData = Copy(bindData),
                submeshes = submeshes.Select(Copy).ToList(), bounds = bounds,
                shapes = shapes.Select(s => new BlendShape
                {
                    name = s.name, weights = s.weights.ToList(), vertices = s.vertices.Select(Copy).ToList(),
                    normals = s.normals.Select(Copy).ToList(), tangents = s.tangents.Select(Copy).ToList()
                }).ToList()
            };
        }
    }

    public class Renderer : Component
    {
        Material[] materials_ = new Material[0];
        // Never changed in place once set, so a copy made by Instantiate may share it.
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material[] sharedMaterials
        {
            get => (Material[])materials_.Clone();
            set => materials_ = value == null ? new Material[0] : (Material[])value.Clone();
        }
        /// <summary>
        /// This stub has only the shared accessors; Unity's Renderer.material and materials, which
        /// hand out per-renderer copies, are absent here.
        /// </summary>
        public Material sharedMaterial
        {
            get => materials_.Length > 0 ? materials_[0] : null;
            set
            {
                materials_ = materials_.Length == 0 ? new Material[1] : (Material[])materials_.Clone();
                materials_[0] = value;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.CopyFrom(block);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = properties == null || properties.isEmpty ? null : new MaterialPropertyBlock();
            block?.CopyFrom(properties);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] bones_ = new Transform[0];
        float[] weights = new float[0];
        bool hasBounds;
        Bounds bounds_;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Transform[] bones
        {
            get => (Transform[])bones_.Clone();
            set => bones_ = value == null ? new Transform[0] : (Transform[])value.Clone();
        }
        // Until it is set, the local bounds are the mesh's bounds.
        public Bounds localBounds
        {
            get => hasBounds ? bounds_ : sharedMesh ? sharedMesh.bounds : default;
            set { bounds_ = value; hasBounds = true; }
        }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < weights.Length ? weights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (!sharedMesh || index < 0 || index >= sharedMesh.blendShapeCount)
            {
                Debug.LogError(name + " has no blend shape " + index + ".");
                return;
            }
            if (index >= weights.Length) Array.Resize(ref weights, sharedMesh.blendShapeCount);
            weights[index] = value;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        Shader() { }

        // Every shader runs here: the stand-in compiles none.
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any non-null name gives a shader in this stub, made on first use and reused after
            // that; Unity's Shader.Find returns null when no shader has that name.
            if (!shaders.TryGetValue(name, out var shader) || !shader) shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (ids)
            {
                // IDs in this stub count up from 1 in the order that names are first seen; as in
                // Unity, the same name gives the same ID for the whole run.
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    // A material knows the properties it was given (by the bundle or by Set calls).
    public class Material : Object
    {
        Dictionary<int, float> floats = new Dictionary<int, float>();
        Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        Dictionary<string, string> tags = new Dictionary<string, string>();
        List<string> keywords = new List<string>();
        HashSet<string> disabledPasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shader = source.shader;
            floats = new Dictionary<int, float>(source.floats);
            vectors = new Dictionary<int, Vector4>(source.vectors);
            textures = new Dictionary<int, Texture>(source.textures);
            tags = new Dictionary<string, string>(source.tags);
            keywords = new List<string>(source.keywords);
            disabledPasses = new HashSet<string>(source.disabledPasses, StringComparer.OrdinalIgnoreCase);
            queue = source.queue;
        }
        protected internal override Object CloneData() => new Material(this);

        public Shader shader { get; set; }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Unity asks the shader whether it declares the property; in this stub only a value set on
        /// this material counts, so a new material has no properties at all.
        /// </summary>
        public bool HasProperty(int nameID) => floats.ContainsKey(nameID) || vectors.ContainsKey(nameID) || textures.ContainsKey(nameID);

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float v) ? v : 0f;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;

        // Colours and vectors share one store, as in Unity.
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) { vectors.TryGetValue(nameID, out var v); return new Color(v.x, v.y, v.z, v.w); }
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => SetVector(nameID, new Vector4(value.r, value.g, value.b, value.a));

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // -1 means the shader's queue, which is the geometry queue (2000) here.
        public int renderQueue { get => queue < 0 ? 2000 : queue; set => queue = value; }

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val;
        }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName);
        }
        public bool GetShaderPassEnabled(string passName) => !disabledPasses.Contains(passName);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty => values.Count == 0;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other != null) foreach (var pair in other.values) values[pair.Key] = pair.Value;
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;

        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => values.TryGetValue(nameID, out var v) && v is Vector4 f ? f : default;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}
