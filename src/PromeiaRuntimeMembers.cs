using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;

namespace PromeiaSuit
{
    /// <summary>
    /// Reads members of game objects by name, so fields that differ between game versions or
    /// voice back-ends can be tried without compile-time references.
    /// </summary>
    public static class PromeiaRuntimeMembers
    {
        // A null entry records that the type has no such member, so it is not searched again.
        private static readonly Dictionary<(Type, string), MemberInfo> members = new Dictionary<(Type, string), MemberInfo>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // A destroyed Unity object reads as null, like a missing one.
        private static bool Absent(object instance) => instance == null || instance is UnityEngine.Object unityObject && !unityObject;

        public static object Read(object instance, string name)
        {
            if (Absent(instance)) return null;
            var key = (instance.GetType(), name);
            if (!members.TryGetValue(key, out var member))
                // Fields first, then properties; both search base types and non-public members.
                members[key] = member = (MemberInfo)AccessTools.Field(key.Item1, name) ?? AccessTools.Property(key.Item1, name);
            switch (member)
            {
                case FieldInfo field: return field.GetValue(instance);
                case PropertyInfo property: return property.GetValue(instance);
                default: return null;
            }
        }

        /// <summary>
        /// True when the member exists and its value is a T or converts to one, e.g. a double
        /// amplitude read as float.
        /// </summary>
        public static bool TryRead<T>(object instance, string name, out T value)
        {
            value = default(T);
            var raw = Read(instance, name);
            if (raw is T typed) { value = typed; return true; }
            if (!(raw is IConvertible) || !typeof(IConvertible).IsAssignableFrom(typeof(T))) return false;
            try { value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); return true; }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException) { return false; }
        }

        /// <summary>
        /// Invokes an instance method taking one string; null when the object or method is absent.
        /// Exceptions thrown by the method reach the caller wrapped in TargetInvocationException.
        /// </summary>
        public static object CallString(object instance, string method, string argument)
        {
            if (Absent(instance)) return null;
            var key = (instance.GetType(), method);
            if (!methods.TryGetValue(key, out var info))
                methods[key] = info = AccessTools.Method(key.Item1, method, new[] { typeof(string) });
            return info?.Invoke(instance, new object[] { argument });
        }

        public static void Clear() { members.Clear(); methods.Clear(); }
    }
}
