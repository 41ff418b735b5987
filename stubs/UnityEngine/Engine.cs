// Stand-in for the Unity engine: the engine's bookkeeping behind Object.cs (live objects, the messages sent by
// reflection, activation, destruction, Instantiate) and Unity's serialization rules (which fields are serialized,
// used by Instantiate and JsonUtility).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Engine
    {
        static readonly object s_Lock = new object();
        static readonly List<Object> s_Objects = new List<Object>();          // GameObjects and ScriptableObjects
        static readonly List<Behaviour> s_Behaviours = new List<Behaviour>(); // in creation order
        static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(Object o)
        {
            lock (s_Lock)
            {
                if (o is Behaviour b) s_Behaviours.Add(b);
                else if (!(o is Component)) s_Objects.Add(o);
            }
        }
        static void Unregister(Object o)
        {
            lock (s_Lock)
            {
                if (o is Behaviour b) s_Behaviours.Remove(b);
                else s_Objects.Remove(o);
            }
        }
        internal static Behaviour[] Behaviours()
        {
            lock (s_Lock) return s_Behaviours.ToArray();
        }

        internal static T[] FindObjects<T>() where T : Object
        {
            Object[] all;
            lock (s_Lock) all = s_Objects.ToArray();
            var result = new List<T>();
            foreach (var o in all)
            {
                if (o is GameObject go)
                {
                    if (!go.activeInHierarchy) continue;
                    if (go is T g) result.Add(g);
                    foreach (var c in go.m_Components)
                        if (c is T t && c.IsAlive) result.Add(t);
                }
                else if (o is T t && o.IsAlive) result.Add(t);
            }
            return result.ToArray();
        }

        /// <summary>Calls a message (Awake, Start, Update...) as Unity does: any access level, the most derived
        /// declaration, no parameters. An exception is logged, not thrown. Returns what the method returned.</summary>
        internal static object Send(Object target, string message)
        {
            var type = target.GetType();
            MethodInfo m;
            lock (s_Methods)
            {
                if (!s_Methods.TryGetValue((type, message), out m))
                {
                    for (var t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    s_Methods[(type, message)] = m;
                }
            }
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static void AwakeAndEnable(Behaviour b)
        {
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Send(b, "Awake");
            }
            if (b.m_Enabled && b.IsAlive && b.m_GameObject.activeInHierarchy) Enable(b);
        }
        internal static void Enable(Behaviour b)
        {
            if (b.m_EnabledCalled) return;
            b.m_EnabledCalled = true;
            Send(b, "OnEnable");
        }
        internal static void Disable(Behaviour b)
        {
            if (!b.m_EnabledCalled) return;
            b.m_EnabledCalled = false;
            Send(b, "OnDisable");
        }

        /// <summary>The object's activeInHierarchy changed: Awake/OnEnable or OnDisable down the hierarchy. As in
        /// Unity, on activation the engine's own components (Animator) of the whole hierarchy come up before any
        /// script's Awake runs.</summary>
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            if (nowActive) Activate(go);
            Walk(go, nowActive);
        }
        static void Walk(GameObject go, bool nowActive)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is Behaviour b) || !b.IsAlive) continue;
                if (nowActive)
                {
                    if (b is MonoBehaviour && go.activeInHierarchy) AwakeAndEnable(b);
                }
                else
                {
                    Disable(b);
                    (b as MonoBehaviour)?.StopAllCoroutines();
                }
            }
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_Active) Walk(child.m_GameObject, nowActive);
        }
        static void Activate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
                if (c is Behaviour b && !(b is MonoBehaviour) && b.IsAlive && go.activeInHierarchy) AwakeAndEnable(b);
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_Active) Activate(child.m_GameObject);
        }

        internal static void QueueDestroy(Object obj, float time)
        {
            lock (s_Lock) s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, time));
        }
        /// <summary>Destroys what Destroy queued and is due; the frame loop calls it at the end of a frame.</summary>
        internal static void ProcessPendingDestroys()
        {
            List<Object> due;
            lock (s_Lock)
            {
                due = s_PendingDestroy.Where(p => p.Value <= Time.time).Select(p => p.Key).ToList();
                s_PendingDestroy.RemoveAll(p => p.Value <= Time.time);
            }
            foreach (var o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj.IsAlive) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) ActiveChanged(go, false);
                    DestroyTree(go);
                    go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
                    go.m_Transform.m_Parent = null;
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead (" + t.name + ").");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.m_GameObject.m_Components.Remove(c);
                    break;
                case ScriptableObject so:
                    Send(so, "OnDisable");
                    Send(so, "OnDestroy");
                    so.m_Destroyed = true;
                    Unregister(so);
                    break;
                default:
                    obj.m_Destroyed = true;
                    Unregister(obj);
                    break;
            }
        }
        static void DestroyTree(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray()) DestroyComponent(c);
            foreach (var child in go.m_Transform.m_Children.ToArray()) DestroyTree(child.m_GameObject);
            go.m_Destroyed = true;
            Unregister(go);
        }
        static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                Disable(b);
                (b as MonoBehaviour)?.StopAllCoroutines();
                if (b.m_Awoken) Send(b, "OnDestroy");
                Unregister(b);
            }
            c.m_Destroyed = true;
        }

        // ---- Instantiate ----

        internal static Object Clone(Object original, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(RefComparer.Instance);
            switch (original)
            {
                case GameObject go:
                    return CloneGameObject(go, parent, map);
                case Component c:
                    CloneGameObject(c.m_GameObject, parent, map);
                    return map[c];
                default:
                    var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                    map[original] = copy;
                    Serialization.CopyFields(original, copy, map, 0);
                    copy.m_Name = original.m_Name + "(Clone)";
                    Register(copy);
                    if (copy is ScriptableObject)
                    {
                        Send(copy, "Awake");
                        Send(copy, "OnEnable");
                    }
                    return copy;
            }
        }

        /// <summary>Copies the hierarchy, then the serialized fields (references into the copied hierarchy point at
        /// the copies), names the root "name(Clone)", puts it under parent and wakes what is active.</summary>
        static GameObject CloneGameObject(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var root = CopyTree(src, map);
            // Transforms are skipped here, so a cloned Transform keeps whatever values a new
            // Transform gets. Unity's Instantiate copies the source's local position, rotation and
            // scale into the clone.
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c && !(c is Transform))
                    Serialization.CopyFields(c, pair.Value, map, 0);
            root.m_Name = src.m_Name + "(Clone)";
            if (parent != null)
            {
                root.m_Transform.m_Parent = parent;
                parent.m_Children.Add(root.m_Transform);
            }
            if (root.activeInHierarchy) ActiveChanged(root, true);
            return root;
        }
        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.m_Name) { m_Active = src.m_Active };
            map[src] = go;
            map[src.m_Transform] = go.m_Transform;
            foreach (var sc in src.m_Components)
            {
                if (sc is Transform || !sc.IsAlive) continue;
                var c = (Component)Activator.CreateInstance(sc.GetType(), true);
                c.m_GameObject = go;
                if (c is Behaviour b) b.m_Enabled = ((Behaviour)sc).m_Enabled;
                go.m_Components.Add(c);
                Register(c);
                map[sc] = c;
            }
            foreach (var child in src.m_Transform.m_Children)
            {
                if (!child.m_GameObject.IsAlive) continue;
                var cc = CopyTree(child.m_GameObject, map);
                cc.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(cc.m_Transform);
            }
            return go;
        }

        sealed class RefComparer : IEqualityComparer<Object>
        {
            public static readonly RefComparer Instance = new RefComparer();
            public bool Equals(Object x, Object y) => ReferenceEquals(x, y);
            public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
        }
    }

    /// <summary>Unity's serialization rules: a field is serialized when it is public or [SerializeField], not static,
    /// const, readonly or [NonSerialized], and of a serializable type (primitive, string, enum, UnityEngine.Object,
    /// [Serializable] class or struct from outside the .NET libraries, or a one-dimensional array / List of those).</summary>
    internal static class Serialization
    {
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
                        && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
                        && IsSerializable(f.FieldType))
                        yield return f;
        }

        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t)) return true;
            var element = ElementType(t);
            if (element != null) return ElementType(element) == null && IsSerializable(element);
            return IsSerializableCustom(t);
        }
        static bool IsSerializableCustom(Type t) =>
            t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface && !t.IsPrimitive
            && !typeof(Delegate).IsAssignableFrom(t) && !t.ContainsGenericParameters
            && t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System");

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : typeof(int[]);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in SerializedFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, depth));
        }

        /// <summary>A value as Unity's serializer gives it back: null strings become "", null arrays, lists and
        /// serializable classes become empty ones, references into the copied hierarchy are remapped.</summary>
        static object CopyValue(object v, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = v as Object;
                if (o == null) return null;
                return map.TryGetValue(o, out var mapped) ? mapped : o;
            }
            if (type == typeof(string)) return v ?? "";
            if (type.IsPrimitive || type.IsEnum) return v;
            var element = ElementType(type);
            if (type.IsArray)
            {
                var source = (Array)v;
                var array = Array.CreateInstance(element, source?.Length ?? 0);
                for (int i = 0; i < array.Length; i++) array.SetValue(CopyValue(source.GetValue(i), element, map, depth), i);
                return array;
            }
            if (element != null)
            {
                var list = (IList)Activator.CreateInstance(type);
                if (v != null)
                    foreach (var e in (IList)v) list.Add(CopyValue(e, element, map, depth));
                return list;
            }
            if (depth >= 10) return type.IsValueType ? Activator.CreateInstance(type) : null;
            var copy = Activator.CreateInstance(type, true);
            if (v != null) CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
