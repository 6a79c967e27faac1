// Stand-in for the Unity engine (UnityEngine): GameObject (components, activation, scenes). Not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;

        internal Scene(bool valid)
        {
            this.valid = valid;
        }

        // False only for asset templates.
        public bool IsValid() => valid;
    }
}

namespace UnityEngine
{
    internal enum SceneKind : byte
    {
        Scene,
        DontDestroy,
        Asset
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();   // alive, in creation order

        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal SceneKind sceneKind;
        Transform tr;

        public GameObject(string name) : this(typeof(Transform), name)
        {
        }

        public GameObject(string name, params Type[] components)
            : this(components != null && components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), name)
        {
            if (components == null) return;
            foreach (var type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        // A bare object: no components besides its transform, no messages.
        internal GameObject(Type transformType, string name)
        {
            objectName = name ?? "";
            All.Add(this);
            tr = (Transform)Attach(transformType);
        }

        public Transform transform => tr;

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy => !wasDestroyed && sceneKind != SceneKind.Asset && ActiveChain;

        // activeSelf of this object and all its parents (assets included).
        internal bool ActiveChain
        {
            get
            {
                for (var t = tr; t != null; t = t.parentTransform)
                {
                    if (!t.attachedObject.activeSelfFlag) return false;
                }
                return true;
            }
        }

        internal bool IsAsset => sceneKind == SceneKind.Asset;

        public SceneManagement.Scene scene => new SceneManagement.Scene(sceneKind != SceneKind.Asset);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            bool now = activeInHierarchy;
            if (!was && now) Activate(this);
            else if (was && !now) Deactivate(this);
        }

        internal void SetSceneKind(SceneKind kind)
        {
            sceneKind = kind;
            foreach (var child in tr.children) child.attachedObject.SetSceneKind(kind);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = Attach(componentType);
            c.OnAttached();
            if (c is Behaviour b && activeInHierarchy && !b.wasDestroyed) b.RunAwakeAndEnable();
            return c;
        }

        // Creates and attaches a component without messages.
        internal Component Attach(Type type)
        {
            var c = (Component)NewInstance(type);
            c.attachedObject = this;
            components.Add(c);
            if (c is Behaviour b) EngineLoop.Register(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
            {
                if (c is T t) return t;
            }
            return default;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, false);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found, bool first)
        {
            if (!includeInactive && !go.ActiveChain) return;
            foreach (var c in go.components)
            {
                if (c is T t)
                {
                    found.Add(t);
                    if (first) return;
                }
            }
            foreach (var child in go.tr.children)
            {
                Collect(child.attachedObject, includeInactive, found, first);
                if (first && found.Count > 0) return;
            }
        }

        // Self first, then the parents (inactive ones too).
        public T GetComponentInParent<T>()
        {
            // This stub also searches parents whose objects are inactive, unlike Unity's
            // GetComponentInParent without includeInactive, which skips inactive objects.
            for (var t = tr; t != null; t = t.parentTransform)
            {
                var c = t.attachedObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // ---- activation and destruction ----

        // The object has just become active in the hierarchy: Awake (first time) and OnEnable, down the hierarchy.
        internal static void Activate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (c is Behaviour b && !b.wasDestroyed && b.attachedObject == go) b.RunAwakeAndEnable();
            }
            foreach (var child in go.tr.children.ToArray())
            {
                if (go.activeInHierarchy && child.attachedObject.activeSelfFlag && child.parentTransform == go.tr) Activate(child.attachedObject);
            }
        }

        // The object has just become inactive: OnDisable and coroutines stopped, down the hierarchy.
        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is Behaviour b) b.RunDisable();
            }
            foreach (var child in go.tr.children.ToArray()) Deactivate(child.attachedObject);
        }

        internal static void DestroyTree(GameObject go)
        {
            if (go.wasDestroyed) return;
            if (go.activeInHierarchy) Deactivate(go);
            SendDestroy(go);
            var t = go.tr;
            t.parentTransform?.children.Remove(t);
            t.parentTransform = null;
        }

        static void SendDestroy(GameObject go)
        {
            if (go.wasDestroyed) return;
            foreach (var c in go.components.ToArray())
            {
                if (c is Behaviour b && b.awakeSent && !b.wasDestroyed) EngineLoop.Send(b, EngineLoop.Message.OnDestroy);
            }
            foreach (var child in go.tr.children.ToArray()) SendDestroy(child.attachedObject);
            go.wasDestroyed = true;
            All.Remove(go);
            foreach (var c in go.components)
            {
                c.wasDestroyed = true;
                if (c is Behaviour b) b.Unlink();
            }
        }
    }
}
