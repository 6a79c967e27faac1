// Stand-in for the Unity engine (UnityEngine): Component, Behaviour, MonoBehaviour. Not the real engine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject attachedObject;

        internal override Object NameHolder => (object)attachedObject != null ? attachedObject : this;

        public GameObject gameObject => attachedObject;

        public Transform transform => attachedObject?.transform;

        public T GetComponent<T>() => attachedObject.GetComponent<T>();

        public T[] GetComponents<T>() => attachedObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => attachedObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => attachedObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => attachedObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => attachedObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => attachedObject.GetComponentInParent<T>();

        // Stand-in hook: runs right after AddComponent attached the component, before Awake, whether or not the
        // object is active (e.g. to add companion components). Not run for the copies Instantiate makes.
        internal virtual void OnAttached()
        {
        }

        internal void DestroyComponent()
        {
            if (this is Behaviour b)
            {
                b.RunDisable();
                if (b.awakeSent) EngineLoop.Send(b, EngineLoop.Message.OnDestroy);
                b.Unlink();
            }
            wasDestroyed = true;
            attachedObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        internal bool awakeSent;
        internal bool startSent;
        internal bool enableSent;            // OnEnable ran without a matching OnDisable yet
        internal int executionOrder;
        internal System.Reflection.MethodInfo[] messageMethods;

        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (wasDestroyed || attachedObject == null || !awakeSent || !attachedObject.activeInHierarchy) return;
                if (value) Enable();
                else Disable();
            }
        }

        public bool isActiveAndEnabled => enabledFlag && !wasDestroyed && attachedObject != null && attachedObject.activeInHierarchy;

        // The object is active in the hierarchy: Awake once, then OnEnable if enabled.
        internal void RunAwakeAndEnable()
        {
            if (!awakeSent)
            {
                awakeSent = true;
                EngineLoop.Send(this, EngineLoop.Message.Awake);
            }
            if (isActiveAndEnabled) Enable();
        }

        void Enable()
        {
            if (enableSent) return;
            enableSent = true;
            EngineLoop.Send(this, EngineLoop.Message.OnEnable);
        }

        void Disable()
        {
            if (!enableSent) return;
            enableSent = false;
            EngineLoop.Send(this, EngineLoop.Message.OnDisable);
        }

        // The object became inactive or is being destroyed.
        internal virtual void RunDisable()
        {
            Disable();
        }

        internal void Unlink()
        {
            wasDestroyed = true;
            EngineLoop.Unregister(this);
            (this as MonoBehaviour)?.StopAllCoroutines();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> runningCoroutines;

        // Runs the first step at once; null when the object is inactive (as Unity).
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);

        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(routine);

        public void StopAllCoroutines()
        {
            if (runningCoroutines == null) return;
            foreach (var c in runningCoroutines.ToArray()) Coroutines.Stop(c);
        }

        internal override void RunDisable()
        {
            base.RunDisable();
            StopAllCoroutines();
        }
    }
}
