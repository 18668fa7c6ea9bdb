// Stand-in for Unity's engine API: Object.Instantiate's deep copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal sealed class RefEq : IEqualityComparer<object>, IEqualityComparer<Object>
    {
        internal static readonly RefEq Instance = new RefEq();

        public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }

        public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }

        public bool Equals(Object a, Object b) { return ReferenceEquals(a, b); }

        public int GetHashCode(Object o) { return RuntimeHelpers.GetHashCode(o); }
    }

    internal static class Clone
    {
        private static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

        internal static Object Make(Object original, Transform parent, bool worldStays, Tuple<Vector3, Quaternion> pose)
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var map = new Dictionary<object, object>(RefEq.Instance);
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (Object)s_memberwise.Invoke(original, null);
                copy.Renew();
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject)
                {
                    Lifecycle.Call(copy, "Awake");
                    Lifecycle.Call(copy, "OnEnable");
                }
                return copy;
            }
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyTree(src, map, pairs);
            foreach (var p in pairs)
            {
                CopyFields(p.Key, p.Value, map);
            }
            root.name = src.name + "(Clone)";
            Transform t = root.transform, st = src.transform;
            if (pose != null)
            {
                t.SetParent(parent, false);
                t.position = pose.Item1;
                t.rotation = pose.Item2;
            }
            else if (parent != null && !worldStays)
            {
                t.SetParent(parent, false);
            }
            else
            {
                t.localPosition = st.position;
                t.localRotation = st.rotation;
                t.localScale = st.lossyScale;
                t.SetParent(parent, true);
            }
            if (root.activeInHierarchy)
            {
                var list = new List<MonoBehaviour>();
                Lifecycle.Collect(root, list);
                foreach (MonoBehaviour mb in list)
                {
                    Lifecycle.Wake(mb);
                }
            }
            return (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name);
            go.layer = src.layer;
            go.tag = src.tag;
            go.m_active = src.m_active;
            Transform st = src.transform, dt = go.transform;
            dt.localPosition = st.localPosition;
            dt.localRotation = st.localRotation;
            dt.localScale = st.localScale;
            map[src] = go;
            map[st] = dt;
            foreach (Component c in src.m_components)
            {
                if (c is Transform)
                {
                    continue;
                }
                var copy = (Component)s_memberwise.Invoke(c, null);
                copy.Renew();
                copy.m_gameObject = go;
                go.m_components.Add(copy);
                if (copy is MonoBehaviour mb)
                {
                    mb.m_awoken = false;
                    mb.m_started = false;
                    Lifecycle.s_behaviours.Add(mb);
                }
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in st.m_children)
            {
                Transform ct = CopyTree(child.gameObject, map, pairs).transform;
                ct.m_parent = dt;
                dt.m_children.Add(ct);
            }
            return go;
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (!s_fields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                    && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                }
                s_fields[type] = fields = list.ToArray();
            }
            return fields;
        }

        /// <summary>
        /// Every instance field is copied here, private ones included; Unity's Instantiate goes
        /// through serialization, so fields it does not serialize, such as private fields without
        /// SerializeField or fields marked NonSerialized, are not carried over.
        /// </summary>
        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(src.GetType()))
            {
                f.SetValue(dst, Copy(f.GetValue(src), map));
            }
        }

        private static bool Plain(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal))
            {
                return true;
            }
            if (!type.IsValueType)
            {
                return false;
            }
            if (!s_plain.TryGetValue(type, out bool plain))
            {
                s_plain[type] = true;
                plain = true;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    plain &= Plain(f.FieldType);
                }
                s_plain[type] = plain;
            }
            return plain;
        }

        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null)
            {
                return null;
            }
            Type type = v.GetType();
            if (Plain(type))
            {
                return v;
            }
            if (v is Delegate)
            {
                return null;
            }
            if (map.TryGetValue(v, out object done))
            {
                return done;
            }
            if (v is Object)
            {
                return v;
            }
            if (v is Array arr)
            {
                var a = Array.CreateInstance(type.GetElementType(), arr.Length);
                map[v] = a;
                for (int i = 0; i < arr.Length; i++)
                {
                    a.SetValue(Copy(arr.GetValue(i), map), i);
                }
                return a;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(type);
                map[v] = l;
                foreach (object o in (IList)v)
                {
                    l.Add(Copy(o, map));
                }
                return l;
            }
            // Dictionaries are deep-copied here, although Unity's serializer does not serialize
            // them.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var d = (IDictionary)Activator.CreateInstance(type);
                map[v] = d;
                foreach (DictionaryEntry e in (IDictionary)v)
                {
                    d[Copy(e.Key, map)] = Copy(e.Value, map);
                }
                return d;
            }
            if (type.IsValueType || (type.Assembly != typeof(object).Assembly && type.IsDefined(typeof(SerializableAttribute), false)))
            {
                object c = s_memberwise.Invoke(v, null);
                if (!type.IsValueType)
                {
                    map[v] = c;
                }
                CopyFields(v, c, map);
                return c;
            }
            // A reference to a class without Serializable stays shared with the original here;
            // Unity does not serialize such fields, so its clone does not get them.
            return v;
        }
    }
}
