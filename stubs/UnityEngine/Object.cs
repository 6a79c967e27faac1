// Stand-in for the Unity engine (UnityEngine): Object (Unity null, Destroy, Instantiate, finding objects). Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Only None and DontUnloadUnusedAsset are defined in this stub; Unity's HideFlags has further
    /// flags, such as HideInHierarchy and DontSave.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        static int nextId;
        internal readonly int instanceId = ++nextId;   // also the creation order
        internal bool wasDestroyed;
        internal string objectName = "";

        public HideFlags hideFlags { get; set; }

        // Components share their GameObject's name.
        internal virtual Object NameHolder => this;

        public string name
        {
            get { return NameHolder.objectName; }
            set { NameHolder.objectName = value ?? ""; }
        }

        public int GetInstanceID() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Unity null: a wasDestroyed object equals null.
        static bool IsNull(Object o) => (object)o == null || o.wasDestroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        // ---- destroying ----

        static readonly List<(Object target, double due)> pendingDestroys = new List<(Object, double)>();

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        // Takes effect at the end of the frame whose game time reaches now + t.
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            pendingDestroys.Add((obj, Time.Now + Math.Max(0f, t)));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) DestroyNow(obj);
        }

        // End-of-frame pass; destroys queued by OnDestroy for "now" run in the same pass.
        internal static void RunDueDestroys()
        {
            for (int round = 0; round < 10; round++)
            {
                var due = pendingDestroys.Where(p => p.due <= Time.Now + 1e-9).ToList();
                if (due.Count == 0) return;
                pendingDestroys.RemoveAll(p => p.due <= Time.Now + 1e-9);
                foreach (var p in due)
                {
                    if (!IsNull(p.target)) DestroyNow(p.target);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go) GameObject.DestroyTree(go);
            else if (obj is Transform t) Engine.Log("Can't destroy the Transform of '" + t.name + "'; destroy the GameObject instead.");
            else if (obj is Component c) c.DestroyComponent();
            else obj.wasDestroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go) || go.IsAsset) return;
            go.transform.Root.gameObject.SetSceneKind(SceneKind.DontDestroy);
        }

        // ---- finding ----

        // Live scene objects on active GameObjects (not assets, not inactive ones).
        public static T[] FindObjectsOfType<T>() where T : Object => CollectObjects<T>(go => go.activeInHierarchy);

        internal static T[] CollectObjects<T>(Func<GameObject, bool> filter) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.wasDestroyed || !filter(go)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components)
                {
                    if (c is T tc && !c.wasDestroyed) found.Add(tc);
                }
            }
            return found.ToArray();
        }

        // ---- Instantiate: copies a whole hierarchy ----

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent);

        static T Clone<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CopyTree(source, map);
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map, 0);
            }
            root.objectName = source.objectName + "(Clone)";
            var rt = root.transform;
            if (parent != null)
            {
                rt.Attach(parent);
                root.SetSceneKind(parent.gameObject.sceneKind);
            }
            else
            {
                rt.localPosition = source.transform.position;
                rt.localRotation = source.transform.rotation;
            }
            if (root.activeInHierarchy) GameObject.Activate(root);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject from, Dictionary<object, object> map)
        {
            var copy = new GameObject(from.transform.GetType(), from.objectName);
            map[from] = copy;
            map[from.transform] = copy.transform;
            copy.activeSelfFlag = from.activeSelfFlag;
            copy.hideFlags = from.hideFlags;
            foreach (var c in from.components)
            {
                if (c is Transform || c.wasDestroyed) continue;
                var cc = copy.Attach(c.GetType());
                map[c] = cc;
                if (c is Behaviour b) ((Behaviour)cc).enabledFlag = b.enabledFlag;
            }
            foreach (var child in from.transform.children)
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        internal static object NewInstance(Type type)
        {
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
        }

        static readonly Dictionary<Type, FieldInfo[]> serializedFields = new Dictionary<Type, FieldInfo[]>();

        // Public and [SerializeField] instance fields, inherited ones included; delegates, readonly and [NonSerialized] ones not.
        static FieldInfo[] SerializedFields(Type type)
        {
            if (serializedFields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                }
            }
            return serializedFields[type] = list.ToArray();
        }

        static readonly object Skip = new object();

        static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            foreach (var f in SerializedFields(from.GetType()))
            {
                var value = CopyValue(f.GetValue(from), map, depth);
                if (value != Skip) f.SetValue(to, value);
            }
        }

        // Objects inside the copied hierarchy are re-pointed to their copies; arrays, lists and [Serializable]
        // classes are cloned; other class instances are not serialized in Unity, so the copy keeps its own.
        static object CopyValue(object value, Dictionary<object, object> map, int depth)
        {
            // A null field stays null in the copy; Unity's Instantiate copies through
            // serialization, which has no null for [Serializable] class fields, so there the clone
            // gets a fresh default instance instead.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
            var type = value.GetType();
            if (type.IsValueType || value is string) return value;
            if (value is Delegate || depth > 10) return Skip;
            if (value is Array array && array.Rank == 1)
            {
                var clone = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    var element = CopyValue(array.GetValue(i), map, depth + 1);
                    if (element == Skip) return Skip;
                    clone.SetValue(element, i);
                }
                return clone;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var clone = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                {
                    var element = CopyValue(item, map, depth + 1);
                    if (element == Skip) return Skip;
                    clone.Add(element);
                }
                return clone;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false) || type.IsArray || (type.Namespace ?? "").StartsWith("System")) return Skip;
            var instance = NewInstance(type);
            CopyFields(value, instance, map, depth + 1);
            return instance;
        }
    }

    public static class Resources
    {
        // Everything alive: inactive objects and asset templates too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.CollectObjects<T>(go => true);
    }

    // Shared helpers of the engine stand-in.
    internal static class Engine
    {
        internal static void Log(string message) => Console.Error.WriteLine(message);

        internal static void LogException(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Console.Error.WriteLine(e);
        }
    }
}
