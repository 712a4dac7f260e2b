// Stand-in for the Unity engine (UnityEngine): JsonUtility. Plain behaviour so the plug-in's code
// runs here: the fields Unity serializes (public or [SerializeField], not static, readonly or
// [NonSerialized]) of plain and [Serializable] types; primitives, strings, enums as numbers, arrays,
// List<T>, nested [Serializable] classes and structs, Vector2/3/4 and Quaternion as {"x":..},
// Color and Color32 as {"r":..}, engine objects as {"instanceID":n}. An instance id read back
// resolves to an object that ToJson has written and that still lives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        static readonly Dictionary<int, WeakReference<Object>> written = new Dictionary<int, WeakReference<Object>>();
        static readonly Dictionary<Type, string[]> builtIn = new Dictionary<Type, string[]>
        {
            [typeof(Vector2)] = new[] { "x", "y" }, [typeof(Vector3)] = new[] { "x", "y", "z" },
            [typeof(Vector4)] = new[] { "x", "y", "z", "w" }, [typeof(Quaternion)] = new[] { "x", "y", "z", "w" },
            [typeof(Color)] = new[] { "r", "g", "b", "a" }, [typeof(Color32)] = new[] { "r", "g", "b", "a" },
        };

        /// <summary>
        /// Unity also has ToJson(obj, prettyPrint) for indented output; this stub writes only
        /// compact JSON.
        /// </summary>
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteFields(sb, obj, obj.GetType(), 0);
            return sb.ToString();
        }

        /// <summary>
        /// Unity's FromJsonOverwrite, which fills an object that already exists, has no counterpart
        /// here, so each read builds a new object.
        /// </summary>
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException(type.Name + " is an engine object; read JSON into one that exists instead.");
            var reader = new Reader(json);
            var node = reader.Value();
            reader.End();
            if (!(node is Dictionary<string, object> map)) throw new ArgumentException("The JSON text is not an object.");
            var target = New(type);
            Fill(target, type, map);
            return target;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly && !f.IsNotSerialized && Serializable(f.FieldType, true)) yield return f;
        }

        static bool Serializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || builtIn.ContainsKey(t) || typeof(Object).IsAssignableFrom(t)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && Serializable(t.GetGenericArguments()[0], false);
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t);
        }

        static object New(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
        }

        static void WriteFields(StringBuilder sb, object obj, Type type, int depth)
        {
            sb.Append('{');
            var first = true;
            var names = builtIn.TryGetValue(type, out var n) ? n.Select(type.GetField) : Fields(type);
            foreach (var f in names)
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, f.GetValue(obj), f.FieldType, depth + 1);
            }
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object value, Type t, int depth)
        {
            if (t == typeof(string)) WriteString(sb, (string)value ?? "");
            else if (t == typeof(bool)) sb.Append((bool)value ? "true" : "false");
            else if (t == typeof(float)) sb.Append(Number((float)value));
            else if (t == typeof(double)) sb.Append(Number((double)value));
            else if (t == typeof(char)) sb.Append((int)(char)value);
            else if (t.IsPrimitive) sb.Append(Convert.ToString(value, C));
            else if (t.IsEnum) sb.Append(Convert.ToString(Convert.ChangeType(value, Enum.GetUnderlyingType(t)), C));
            else if (typeof(Object).IsAssignableFrom(t))
            {
                var o = value as Object;
                var id = o ? o.GetInstanceID() : 0;
                if (id != 0) written[id] = new WeakReference<Object>(o);
                sb.Append("{\"instanceID\":").Append(id).Append('}');
            }
            else if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = (value as IList)?.Cast<object>().ToArray() ?? new object[0];
                sb.Append('[');
                for (var i = 0; i < items.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteValue(sb, items[i], element, depth + 1);
                }
                sb.Append(']');
            }
            else if (depth > MaxDepth) sb.Append("{}");
            else WriteFields(sb, value ?? New(t), t, depth);
        }

        static string Number(double d) => double.IsNaN(d) ? "NaN" : double.IsPositiveInfinity(d) ? "Infinity" : double.IsNegativeInfinity(d) ? "-Infinity" : d.ToString("R", C);
        static string Number(float f) => float.IsNaN(f) || float.IsInfinity(f) ? Number((double)f) : f.ToString("R", C);

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var ch in s)
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default: if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4")); else sb.Append(ch); break;
                }
            sb.Append('"');
        }

        static void Fill(object target, Type type, Dictionary<string, object> map)
        {
            var names = builtIn.TryGetValue(type, out var n) ? n.Select(type.GetField) : Fields(type);
            foreach (var f in names)
                if (map.TryGetValue(f.Name, out var node))
                {
                    var value = Read(node, f.FieldType, f.GetValue(target));
                    if (value != Skip) f.SetValue(target, value);
                }
        }

        static readonly object Skip = new object();

        // Converts a parsed node to the field type; a node of the wrong shape leaves the field as is.
        static object Read(object node, Type t, object current)
        {
            if (t == typeof(string)) return node is string s ? s : Skip;
            if (t == typeof(bool)) return node is bool b ? b : Skip;
            if (t.IsPrimitive || t.IsEnum)
            {
                if (!(node is Num num)) return Skip;
                try
                {
                    if (t == typeof(float)) return (float)num.Double;
                    if (t == typeof(double)) return num.Double;
                    var whole = num.Text.IndexOfAny(new[] { '.', 'e', 'E', 'N', 'I' }) < 0 ? (object)decimal.Parse(num.Text, NumberStyles.Float, C) : Math.Truncate((decimal)num.Double);
                    if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(whole, C));
                    if (t == typeof(char)) return (char)Convert.ToInt32(whole, C);
                    return Convert.ChangeType(whole, t, C);
                }
                catch (OverflowException) { return Skip; }
            }
            if (typeof(Object).IsAssignableFrom(t))
            {
                if (!(node is Dictionary<string, object> r) || !r.TryGetValue("instanceID", out var idNode) || !(idNode is Num idNum)) return Skip;
                var id = (int)idNum.Double;
                return id != 0 && written.TryGetValue(id, out var weak) && weak.TryGetTarget(out var o) && o && t.IsInstanceOfType(o) ? o : null;
            }
            if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (!(node is List<object> items)) return Skip;
                var element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (var item in items)
                {
                    var v = Read(item, element, null);
                    list.Add(v == Skip ? (element.IsValueType ? Activator.CreateInstance(element) : element == typeof(string) ? "" : null) : v);
                }
                if (!t.IsArray) return list;
                var array = Array.CreateInstance(element, list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            if (!(node is Dictionary<string, object> map)) return Skip;
            var target = current ?? New(t);
            Fill(target, t, map);
            return target;
        }

        class Num { public string Text; public double Double; }

        class Reader
        {
            readonly string s;
            int i;
            public Reader(string s) { this.s = s; }
            Exception Error(string what) => new ArgumentException("Bad JSON at character " + i + ": " + what + ".");
            void Space() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
            public void End() { Space(); if (i < s.Length) throw Error("text after the end"); }
            char Peek() { Space(); if (i >= s.Length) throw Error("the text ends too soon"); return s[i]; }
            void Expect(char c) { if (Peek() != c) throw Error("'" + c + "' expected"); i++; }
            bool Word(string w) { if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false; i += w.Length; return true; }

            public object Value()
            {
                var c = Peek();
                if (c == '{')
                {
                    i++;
                    var map = new Dictionary<string, object>();
                    if (Peek() == '}') { i++; return map; }
                    while (true)
                    {
                        if (Peek() != '"') throw Error("a member without a quoted name");
                        var key = String();
                        Expect(':');
                        map[key] = Value();
                        if (Peek() == ',') { i++; continue; }
                        Expect('}');
                        return map;
                    }
                }
                if (c == '[')
                {
                    i++;
                    var list = new List<object>();
                    if (Peek() == ']') { i++; return list; }
                    while (true)
                    {
                        list.Add(Value());
                        if (Peek() == ',') { i++; continue; }
                        Expect(']');
                        return list;
                    }
                }
                if (c == '"') return String();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                var start = i;
                if (Word("NaN") || Word("Infinity") || Word("-Infinity")) { var t = s.Substring(start, i - start); return new Num { Text = t, Double = t == "NaN" ? double.NaN : t[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity }; }
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                var text = s.Substring(start, i - start);
                if (!double.TryParse(text, NumberStyles.Float, C, out var d)) throw Error("not a value");
                return new Num { Text = text, Double = d };
            }

            string String()
            {
                Expect('"');
                var sb = new StringBuilder();
                while (true)
                {
                    if (i >= s.Length) throw Error("a string without its closing quote");
                    var ch = s[i++];
                    if (ch == '"') return sb.ToString();
                    if (ch != '\\') { sb.Append(ch); continue; }
                    if (i >= s.Length) throw Error("an unknown escape in a string");
                    var e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, C, out var code)) throw Error("\\u needs four hex digits");
                            sb.Append((char)code); i += 4; break;
                        case '"': case '\\': case '/': sb.Append(e); break;
                        default: throw Error("an unknown escape in a string");
                    }
                }
            }
        }
    }
}
