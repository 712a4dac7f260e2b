/*
 * Reads fields or properties, and calls methods taking one string, on objects by member name. Each
 * accessor is built once per runtime type and name and kept in static dictionaries. Getter
 * compiles an expression tree for a field, a property or both, and falls back to reflection if
 * compiling throws. Read and TryRead wrap Getter, and CallString does the same for methods. A name
 * that matches nothing is cached as null, so later lookups return null or false without searching
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace ZenreVex
{
    public static class WeldariaRuntimeMembers
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// A generic static class gives each T its own type-to-name-to-getter dictionary, so
        /// getters for different result types never mix.
        /// </summary>
        static class Cache<T>
        {
            internal static readonly Dictionary<Type, Dictionary<string, Func<object, T>>> Types =
                new Dictionary<Type, Dictionary<string, Func<object, T>>>();
        }

        static readonly Dictionary<Type, Dictionary<string, Func<object, string, object>>> Calls =
            new Dictionary<Type, Dictionary<string, Func<object, string, object>>>();

        public static Func<object, T> Getter<T>(Type type, string name)
        {
            if (!Cache<T>.Types.TryGetValue(type, out var members))
            {
                members = new Dictionary<string, Func<object, T>>();
                Cache<T>.Types.Add(type, members);
            }
            if (members.TryGetValue(name, out var cached))
            {
                return cached;
            }

            // A null result from Build is stored too, so a name with no fitting member is searched
            // for only once per type.
            cached = Build<T>(type, name);
            members.Add(name, cached);
            return cached;
        }

        static Func<object, T> Build<T>(Type type, string name)
        {
            Func<object, T> build = null;
            // The flags cover public and non-public instance members; static members are not
            // found.
            var field = type.GetField(name, Flags);
            var property = type.GetProperty(name, Flags);
            var target = Expression.Parameter(typeof(object), "target");
            var typed = Expression.Convert(target, type);
            Expression expression = null;
            // A field counts only if its type can be assigned to T. With T of object any field
            // qualifies, and the Convert boxes value types.
            if (field != null && typeof(T).IsAssignableFrom(field.FieldType))
            {
                expression = Expression.Convert(Expression.Field(typed, field), typeof(T));
            }
            if (property != null && property.GetIndexParameters().Length == 0 && property.GetGetMethod(true) != null
                && typeof(T).IsAssignableFrom(property.PropertyType))
            {
                var value = Expression.Convert(Expression.Property(typed, property), typeof(T));
                // When both a field and a property fit, a value-type T always takes the field. A
                // reference T takes the field unless it is null, and then the property: a null
                // field with a property holding "x" gives "x".
                expression = expression == null
                    ? value
                    : typeof(T).IsValueType ? expression : Expression.Coalesce(expression, value);
            }

            if (expression != null)
            {
                try
                {
                    build = Expression.Lambda<Func<object, T>>(expression, target).Compile();
                }
                catch
                {
                    // If compiling throws, the same member is read through reflection, field
                    // first. A value that is not a T yields default(T).
                    build = o =>
                    {
                        object value = field?.GetValue(o) ?? property?.GetValue(o, null);
                        return value is T typedValue ? typedValue : default;
                    };
                }
            }
            return build;
        }

        public static object Read(object target, string name)
        {
            // The getter is looked up by the target's runtime type, so members of a derived type
            // are found even when the caller holds a base reference.
            return target == null ? null : Getter<object>(target.GetType(), name)?.Invoke(target);
        }

        public static bool TryRead<T>(object target, string name, out T value)
        {
            value = default;
            if (target == null)
            {
                return false;
            }
            // False comes only from a null target or from no fitting member; a member whose value
            // is null or default still gives true.
            var read = Getter<T>(target.GetType(), name);
            if (read == null)
            {
                return false;
            }
            value = read(target);
            return true;
        }

        public static object CallString(object target, string name, string argument)
        {
            if (target == null)
            {
                return null;
            }
            var type = target.GetType();
            if (!Calls.TryGetValue(type, out var members))
            {
                members = new Dictionary<string, Func<object, string, object>>();
                Calls.Add(type, members);
            }
            if (!members.TryGetValue(name, out var call))
            {
                call = BuildCall(type, name);
                members.Add(name, call);
            }
            return call?.Invoke(target, argument);
        }

        static Func<object, string, object> BuildCall(Type type, string name)
        {
            // Only a method taking exactly one string parameter matches. Void methods get no call,
            // so CallString returns null for them.
            var method = type.GetMethod(name, new[] { typeof(string) });
            if (method == null || method.ReturnType == typeof(void))
            {
                return null;
            }
            var target = Expression.Parameter(typeof(object), "target");
            var argument = Expression.Parameter(typeof(string), "argument");
            try
            {
                // The return value is converted to object, so value-type results come back boxed.
                return Expression.Lambda<Func<object, string, object>>(
                    Expression.Convert(Expression.Call(Expression.Convert(target, type), method, argument),
                    typeof(object)), target, argument).Compile();
            }
            catch
            {
                // If compiling throws, the method is called through reflection with the string
                // wrapped in an argument array.
                return (o, s) => method.Invoke(o, new object[] { s });
            }
        }

        /// <summary>
        /// Only the getter caches for object, bool and float are emptied here, together with the
        /// call cache.
        /// </summary>
        public static void Clear()
        {
            Cache<object>.Types.Clear();
            Cache<bool>.Types.Clear();
            Cache<float>.Types.Clear();
            Calls.Clear();
        }
    }
}
