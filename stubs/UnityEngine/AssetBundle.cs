// Stand-in for the Unity engine (UnityEngine): asset bundles. Plain behaviour so the plug-in's code runs here.
//
// A bundle here is the stand-in's own line-based UTF-8 text format, not Unity's binary one.
// Line 1 is exactly "UnityTextBundle 1"; a file that does not start so is not a bundle (the load
// gives a null assetBundle, as Unity does). Lines starting with '#' and blank lines are skipped.
// Tokens are separated by spaces, so names hold no spaces. Records start at column 0 and their
// body lines are indented:
//   texture NAME W H [member=value ...]      a blank RGBA32 Texture2D, e.g. wrapMode=Clamp
//   material NAME SHADER [member=value ...]  new Material(Shader.Find(SHADER)); body lines:
//     float P v | color P r g b a | vector P x y z w | texture P TEXTURE | keyword K
//   mesh NAME [member=value ...]             e.g. bindposes=[...]; body lines (several of a kind append):
//     v x y z ...        vertices             n x y z ...   normals
//     c r g b a ...      colours              w b:w,b:w ... bone weights, one token per vertex
//     t S i j k ...      triangles of submesh S (subMeshCount = highest S + 1)
//     shape NAME i dx dy dz ...  blend shape, one frame at weight 100, sparse vertex deltas
//   prefab NAME                              a GameObject tree whose root is NAME; the indent
//     (spaces) is the depth, the root's children at 1:
//     NAME [x y z] [r=(ex,ey,ez)|r=(x,y,z,w)] [s=(x,y,z)] [active=false]   child GameObject
//     + TYPE member=value ...   component on the GameObject one level up (depth 1: the root)
//     . member=value ...        more members of the last component
// member=value sets a field (public or not, base classes included), else a settable property.
// Values follow the member's type: numbers, true/false, enum names, strings; vectors, colours and
// quaternions as (x,y,z[,w]) (three numbers for a quaternion are Euler angles); a Matrix4x4 as 16
// numbers in column order; arrays and lists as [a,b,...]; [Serializable] classes and structs as
// {member=value,...}; null. A GameObject, Transform or Component is named by its path from the
// prefab root (a/b) or by its name alone (the first in hierarchy order); a Mesh, Material or
// Texture by its asset name. Component types are found by full name in the loaded assemblies,
// short names in UnityEngine. When a prefab is complete, each SkinnedMeshRenderer whose mesh has no
// bind poses gets them from the authored pose (bone.worldToLocalMatrix * renderer.localToWorldMatrix).
// Every GameObject of a prefab is an asset (isAsset): it gets no messages. CRCs are not checked.
// RecompressAssetBundleAsync checks the first line and writes the same content to its new file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public struct BuildCompression
    {
        /// <summary>
        /// Here this is a default value that carries no settings, while Unity's preset selects LZ4
        /// compression for runtime use.
        /// </summary>
        public static readonly BuildCompression LZ4Runtime = default;
    }

    /// <summary>
    /// Unity's enum has more results, such as a CRC mismatch, and this stub never reports them.
    /// </summary>
    public enum AssetBundleLoadResult { Success, NotValidAssetBundle, FailedRead, FailedWrite }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRecompressOperation : AsyncOperation
    {
        public AssetBundleLoadResult result { get; internal set; }
        public string humanReadableResult { get; internal set; }
        public bool success => result == AssetBundleLoadResult.Success;
        internal void Done(AssetBundleLoadResult value, string text) { result = value; humanReadableResult = text; Finish(); }
    }

    public class AssetBundle : Object
    {
        const string Magic = "UnityTextBundle 1";
        readonly List<Object> assets = new List<Object>();
        AssetBundle() { }

        /// <summary>
        /// The crc argument is ignored in this stub, while Unity fails the load when a nonzero crc
        /// does not match. The file is read and parsed before this call returns, whereas Unity
        /// loads it in the background.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc = 0)
        {
            byte[] data = null;
            try { data = File.ReadAllBytes(path); }
            catch (Exception) { Debug.LogError("Cannot read the bundle file " + path); }
            return Request(data, Path.GetFileName(path));
        }

        /// <summary>
        /// The crc argument is ignored here. The whole stream is copied and parsed before this
        /// returns, while Unity reads the stream in the background.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc = 0)
        {
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            return Request(memory.ToArray(), "stream");
        }

        /// <summary>
        /// In this stub, method and expectedCRC are ignored and the work is done before the
        /// operation is returned. Unity instead recompresses in the background to the requested
        /// format and checks a nonzero expected CRC.
        /// </summary>
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath,
            BuildCompression method, uint expectedCRC = 0)
        {
            var operation = new AssetBundleRecompressOperation();
            byte[] data;
            try { data = File.ReadAllBytes(inputPath); }
            catch (Exception e) { operation.Done(AssetBundleLoadResult.FailedRead, "Failed to read " + inputPath + ": " + e.Message); return operation; }
            if (!IsBundle(data)) { operation.Done(AssetBundleLoadResult.NotValidAssetBundle, "Not a valid asset bundle: " + inputPath); return operation; }
            try { File.WriteAllBytes(outputPath, data); }
            catch (Exception e) { operation.Done(AssetBundleLoadResult.FailedWrite, "Failed to write " + outputPath + ": " + e.Message); return operation; }
            operation.Done(AssetBundleLoadResult.Success, "Success");
            return operation;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            (T)assets.FirstOrDefault(a => a is T && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));

        static bool IsBundle(byte[] data)
        {
            var head = Encoding.UTF8.GetBytes(Magic);
            return data != null && data.Length >= head.Length && head.SequenceEqual(data.Take(head.Length));
        }

        static AssetBundleCreateRequest Request(byte[] data, string name)
        {
            var request = new AssetBundleCreateRequest();
            if (data != null)
            {
                if (!IsBundle(data)) Debug.LogError(name + " is not a text bundle.");
                else
                {
                    var bundle = new AssetBundle { name = name };
                    try { new Loader(bundle.assets).Read(Encoding.UTF8.GetString(data)); request.assetBundle = bundle; }
                    catch (Exception e)
                    {
                        Debug.LogError(name + " is a broken text bundle: " + e.Message);
                        foreach (var asset in bundle.assets) if (asset) DestroyImmediate(asset);
                        DestroyImmediate(bundle);
                    }
                }
            }
            // The request is finished and the bundle fully built before it is returned, so waiting
            // on it never spans frames as it can in Unity.
            request.Finish();
            return request;
        }

        sealed class Loader
        {
            static readonly CultureInfo C = CultureInfo.InvariantCulture;
            const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            readonly List<Object> assets;
            // The record being read: a material, a mesh under construction, or a prefab.
            Material material;
            Mesh mesh;
            List<Vector3> vertices, normals;
            List<Color> colors;
            List<BoneWeight> weights;
            SortedDictionary<int, List<int>> triangles;
            List<KeyValuePair<string, Dictionary<int, Vector3>>> shapes;
            GameObject root;
            readonly List<GameObject> depth = new List<GameObject>();
            readonly List<GameObject> objects = new List<GameObject>();
            readonly List<(object target, List<(string key, object value)> members)> pending = new List<(object, List<(string, object)>)>();
            Component component;

            internal Loader(List<Object> assets) { this.assets = assets; }

            internal void Read(string text)
            {
                var lines = text.Split('\n');
                for (int number = 1; number < lines.Length; number++)
                {
                    string line = lines[number].TrimEnd('\r', ' ');
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                    try { Line(line); }
                    catch (Exception e) { throw new FormatException("line " + (number + 1) + ": " + (e is TargetInvocationException t ? t.InnerException : e).Message, e); }
                }
                End();
            }

            void Line(string line)
            {
                int indent = line.Length - line.TrimStart(' ').Length;
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (indent == 0)
                {
                    End();
                    var rest = new Reader(string.Join(" ", words.Skip(words[0] == "texture" ? 4 : words[0] == "material" ? 3 : 2)));
                    switch (words[0])
                    {
                        case "texture":
                            var texture = new Texture2D(Int(words[2]), Int(words[3]), TextureFormat.RGBA32, false) { name = words[1] };
                            Assign(texture, rest, true);
                            assets.Add(texture);
                            break;
                        case "material":
                            material = new Material(Shader.Find(words[2])) { name = words[1] };
                            Assign(material, rest, true);
                            assets.Add(material);
                            break;
                        case "mesh":
                            mesh = new Mesh { name = words[1] };
                            Assign(mesh, rest, true);
                            vertices = new List<Vector3>(); normals = new List<Vector3>(); colors = new List<Color>();
                            weights = new List<BoneWeight>(); triangles = new SortedDictionary<int, List<int>>();
                            shapes = new List<KeyValuePair<string, Dictionary<int, Vector3>>>();
                            break;
                        case "prefab":
                            root = NewObject(words[1], null);
                            assets.Add(root);
                            depth.Add(root);
                            break;
                        default: throw new FormatException("unknown record " + words[0]);
                    }
                }
                else if (material) MaterialLine(words);
                else if (mesh) MeshLine(words);
                else if (root) PrefabLine(indent, line.Trim());
                else throw new FormatException("indented line outside a record");
            }

            void MaterialLine(string[] w)
            {
                switch (w[0])
                {
                    case "float": material.SetFloat(w[1], Float(w[2])); break;
                    case "color": material.SetColor(w[1], new Color(Float(w[2]), Float(w[3]), Float(w[4]), Float(w[5]))); break;
                    case "vector": material.SetVector(w[1], new Vector4(Float(w[2]), Float(w[3]), Float(w[4]), Float(w[5]))); break;
                    case "texture": material.SetTexture(w[1], (Texture)Asset(w[2], typeof(Texture))); break;
                    case "keyword": material.EnableKeyword(w[1]); break;
                    default: throw new FormatException("unknown material line " + w[0]);
                }
            }

            void MeshLine(string[] w)
            {
                var f = "vnc".Contains(w[0]) ? w.Skip(1).Select(Float).ToArray() : null;
                switch (w[0])
                {
                    case "v": for (int i = 0; i + 2 < f.Length; i += 3) vertices.Add(new Vector3(f[i], f[i + 1], f[i + 2])); break;
                    case "n": for (int i = 0; i + 2 < f.Length; i += 3) normals.Add(new Vector3(f[i], f[i + 1], f[i + 2])); break;
                    case "c": for (int i = 0; i + 3 < f.Length; i += 4) colors.Add(new Color(f[i], f[i + 1], f[i + 2], f[i + 3])); break;
                    case "t":
                        if (!triangles.TryGetValue(Int(w[1]), out var list)) triangles.Add(Int(w[1]), list = new List<int>());
                        list.AddRange(w.Skip(2).Select(Int));
                        break;
                    case "w":
                        foreach (string vertex in w.Skip(1))
                        {
                            var pairs = vertex.Split(',').Select(p => p.Split(':')).OrderByDescending(p => p.Length > 1 ? Float(p[1]) : 1f).ToArray();
                            var weight = new BoneWeight();
                            for (int i = 0; i < pairs.Length && i < 4; i++)
                            {
                                int bone = Int(pairs[i][0]);
                                float value = pairs[i].Length > 1 ? Float(pairs[i][1]) : 1f;
                                if (i == 0) { weight.boneIndex0 = bone; weight.weight0 = value; }
                                else if (i == 1) { weight.boneIndex1 = bone; weight.weight1 = value; }
                                else if (i == 2) { weight.boneIndex2 = bone; weight.weight2 = value; }
                                else { weight.boneIndex3 = bone; weight.weight3 = value; }
                            }
                            weights.Add(weight);
                        }
                        break;
                    case "shape":
                        var deltas = new Dictionary<int, Vector3>();
                        for (int i = 2; i + 3 < w.Length; i += 4) deltas[Int(w[i])] = new Vector3(Float(w[i + 1]), Float(w[i + 2]), Float(w[i + 3]));
                        shapes.Add(new KeyValuePair<string, Dictionary<int, Vector3>>(w[1], deltas));
                        break;
                    default: throw new FormatException("unknown mesh line " + w[0]);
                }
            }

            void PrefabLine(int indent, string line)
            {
                if (line[0] == '.')
                {
                    if (!component) throw new FormatException("no component to continue");
                    Assign(component, new Reader(line.Substring(1)), false);
                    return;
                }
                if (indent > depth.Count) throw new FormatException("indented too deep");
                var owner = depth[indent - 1];
                if (line[0] == '+')
                {
                    var reader = new Reader(line.Substring(1));
                    component = owner.AddComponent(FindType(reader.Word()));
                    Assign(component, reader, false);
                    return;
                }
                var words = new Reader(line);
                var go = NewObject(words.Word(), owner);
                var position = new List<float>();
                while (!words.End && !words.AtAssignment) position.Add(Float(words.Word()));
                if (position.Count == 3) go.transform.localPosition = new Vector3(position[0], position[1], position[2]);
                else if (position.Count != 0) throw new FormatException("a position takes three numbers");
                foreach (var (key, value) in words.Assignments())
                {
                    if (key == "r") go.transform.localRotation = (Quaternion)Value(value, typeof(Quaternion));
                    else if (key == "s") go.transform.localScale = (Vector3)Value(value, typeof(Vector3));
                    else if (key == "active") go.SetActive((bool)Value(value, typeof(bool)));
                    else throw new FormatException("unknown GameObject setting " + key);
                }
                depth.RemoveRange(indent, depth.Count - indent);
                depth.Add(go);
            }

            GameObject NewObject(string name, GameObject parent)
            {
                var go = new GameObject(name);
                go.isAsset = true;
                if (parent) go.transform.SetParent(parent.transform, false);
                objects.Add(go);
                return go;
            }

            // Members of assets are set at once; those of prefab components when the whole tree
            // exists, so that references may point at objects further down the file.
            void Assign(object target, Reader reader, bool now)
            {
                var members = reader.Assignments();
                if (now) foreach (var (key, value) in members) Set(target, key, value);
                else if (members.Count > 0) pending.Add((target, members));
            }

            void End()
            {
                if (mesh)
                {
                    mesh.vertices = vertices.ToArray();
                    if (normals.Count > 0) mesh.normals = normals.ToArray();
                    if (colors.Count > 0) mesh.colors = colors.ToArray();
                    if (weights.Count > 0) mesh.boneWeights = weights.ToArray();
                    mesh.subMeshCount = triangles.Count == 0 ? 1 : triangles.Keys.Max() + 1;
                    foreach (var pair in triangles) mesh.SetTriangles(pair.Value, pair.Key, false);
                    foreach (var shape in shapes)
                    {
                        var deltas = new Vector3[vertices.Count];
                        foreach (var delta in shape.Value) deltas[delta.Key] = delta.Value;
                        mesh.AddBlendShapeFrame(shape.Key, 100f, deltas, null, null);
                    }
                    mesh.RecalculateBounds();
                    assets.Add(mesh);
                }
                if (root)
                {
                    foreach (var (target, members) in pending) foreach (var (key, value) in members) Set(target, key, value);
                    foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        var bones = renderer.bones;
                        if (renderer.sharedMesh && renderer.sharedMesh.bindposes.Length == 0 && bones.Length > 0)
                            renderer.sharedMesh.bindposes = bones.Select(b => b.worldToLocalMatrix * renderer.transform.localToWorldMatrix).ToArray();
                    }
                }
                material = null; mesh = null; root = null; component = null;
                depth.Clear(); objects.Clear(); pending.Clear();
            }

            static float Float(string s) => float.Parse(s, NumberStyles.Float, C);
            static int Int(string s) => int.Parse(s, C);

            static Type FindType(string name)
            {
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(name.Contains(".") ? name : "UnityEngine." + name, false))
                    .FirstOrDefault(t => t != null);
                if (type == null || !typeof(Component).IsAssignableFrom(type)) throw new FormatException("no component type " + name);
                return type;
            }

            void Set(object target, string name, object value)
            {
                for (var type = target.GetType(); type != null; type = type.BaseType)
                {
                    var field = type.GetField(name, Fields);
                    if (field != null) { field.SetValue(target, Value(value, field.FieldType)); return; }
                }
                var property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property == null || !property.CanWrite) throw new FormatException("no member " + name + " on " + target.GetType().Name);
                property.SetValue(target, Value(value, property.PropertyType));
            }

            object Asset(string name, Type type) =>
                assets.FirstOrDefault(a => a.name == name && type.IsInstanceOfType(a)) ?? throw new FormatException("no " + type.Name + " asset " + name);

            object Scene(string name, Type type)
            {
                var go = name.Contains("/") ? root.transform.Find(name)?.gameObject : objects.FirstOrDefault(o => o.name == name);
                if (!go) throw new FormatException("no object " + name + " in the prefab");
                if (type == typeof(GameObject)) return go;
                if (type == typeof(Transform)) return go.transform;
                return go.GetComponents<Component>().FirstOrDefault(type.IsInstanceOfType) ?? throw new FormatException("no " + type.Name + " on " + name);
            }

            // Turns a parsed value (a word, a list, or a list of member pairs) into an instance of
            // the member's type.
            object Value(object value, Type type)
            {
                if (value is string word)
                {
                    if (word == "null" && !type.IsValueType) return null;
                    if (type == typeof(string)) return word;
                    if (type.IsEnum) return Enum.Parse(type, word, true);
                    if (type.IsPrimitive) return System.Convert.ChangeType(word, type, C);
                    if (typeof(Object).IsAssignableFrom(type))
                    {
                        if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)) return Scene(word, type);
                        if (type == typeof(Shader)) return Shader.Find(word);
                        return Asset(word, type);
                    }
                }
                if (value is List<object> list)
                {
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(type.GetElementType(), list.Count);
                        for (int i = 0; i < list.Count; i++) array.SetValue(Value(list[i], type.GetElementType()), i);
                        return array;
                    }
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var items = (IList)Activator.CreateInstance(type);
                        foreach (var item in list) items.Add(Value(item, type.GetGenericArguments()[0]));
                        return items;
                    }
                    var f = list.Select(x => Float((string)x)).ToArray();
                    if (type == typeof(Vector2)) return new Vector2(f[0], f[1]);
                    if (type == typeof(Vector3)) return new Vector3(f[0], f[1], f[2]);
                    if (type == typeof(Vector4)) return new Vector4(f[0], f[1], f[2], f[3]);
                    if (type == typeof(Color)) return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f);
                    if (type == typeof(Quaternion)) return f.Length == 3 ? Quaternion.Euler(f[0], f[1], f[2]) : new Quaternion(f[0], f[1], f[2], f[3]);
                    if (type == typeof(Matrix4x4))
                    {
                        var matrix = new Matrix4x4();
                        for (int i = 0; i < 16; i++) matrix[i] = f[i];
                        return matrix;
                    }
                }
                if (value is List<(string key, object value)> members)
                {
                    var instance = Activator.CreateInstance(type);
                    foreach (var (key, item) in members) Set(instance, key, item);
                    return instance;
                }
                throw new FormatException("cannot read " + (value is string s ? s : "a list") + " as " + type.Name);
            }
        }

        // Reads "key=value ..." with values: word | [v,v,...] | (v,v,...) | {key=value,...}.
        sealed class Reader
        {
            readonly string text;
            int index;
            internal Reader(string text) { this.text = text; }
            void Skip() { while (index < text.Length && char.IsWhiteSpace(text[index])) index++; }
            internal bool End { get { Skip(); return index >= text.Length; } }
            internal bool AtAssignment
            {
                get
                {
                    Skip();
                    for (int i = index; i < text.Length && !char.IsWhiteSpace(text[i]); i++) if (text[i] == '=') return true;
                    return false;
                }
            }

            internal string Word()
            {
                Skip();
                int start = index;
                while (index < text.Length && !char.IsWhiteSpace(text[index]) && ",=)]}".IndexOf(text[index]) < 0) index++;
                if (index == start) throw new FormatException("expected a value at '" + text.Substring(start) + "'");
                return text.Substring(start, index - start);
            }

            void Expect(char c)
            {
                Skip();
                if (index >= text.Length || text[index] != c) throw new FormatException("expected '" + c + "' in " + text);
                index++;
            }

            bool Take(char c)
            {
                Skip();
                if (index < text.Length && text[index] == c) { index++; return true; }
                return false;
            }

            internal List<(string key, object value)> Assignments()
            {
                var result = new List<(string, object)>();
                while (!End)
                {
                    string key = Word();
                    Expect('=');
                    result.Add((key, Value()));
                }
                return result;
            }

            object Value()
            {
                if (Take('{'))
                {
                    var members = new List<(string key, object value)>();
                    while (!Take('}'))
                    {
                        string key = Word();
                        Expect('=');
                        members.Add((key, Value()));
                        Take(',');
                    }
                    return members;
                }
                bool square = Take('[');
                if (square || Take('('))
                {
                    var list = new List<object>();
                    char close = square ? ']' : ')';
                    while (!Take(close))
                    {
                        list.Add(Value());
                        Take(',');
                    }
                    return list;
                }
                return Word();
            }
        }
    }
}
