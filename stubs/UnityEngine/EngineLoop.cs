// Stand-in for the Unity engine (UnityEngine): the frame loop and the messages it sends (Awake, Start, Update...). Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Update, LateUpdate and OnGUI run by this order (lower first), then by creation order.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    public static class EngineLoop
    {
        internal enum Message
        {
            Awake,
            OnEnable,
            Start,
            Update,
            LateUpdate,
            OnGUI,
            OnDisable,
            OnDestroy
        }

        static readonly string[] messageNames = Enum.GetNames(typeof(Message));
        static readonly Dictionary<Type, MethodInfo[]> messageCache = new Dictionary<Type, MethodInfo[]>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();   // by execution order, then creation
        static Behaviour[] snapshot;

        // Start for new behaviours, Update, coroutines, LateUpdate, OnGUI, then the destroys due.
        public static void RunFrame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            foreach (var b in Snapshot())
            {
                if (!b.startSent && b.isActiveAndEnabled)
                {
                    b.startSent = true;
                    Send(b, Message.Start);
                }
            }
            Pass(Message.Update);
            Coroutines.Tick();
            Pass(Message.LateUpdate);
            GUI.BeginFrame();
            try
            {
                Pass(Message.OnGUI);
                if (GUI.Repaint()) Pass(Message.OnGUI);
            }
            finally
            {
                GUI.EndFrame();
            }
            Object.RunDueDestroys();
        }

        // Frames until `seconds` of game time passed.
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            int frames = (int)Math.Ceiling(seconds / dt - 1e-4);
            for (int i = 0; i < frames; i++) RunFrame(dt);
        }

        // True as soon as done() is true; false when maxSeconds of game time passed first.
        public static bool RunUntil(Func<bool> done, float maxSeconds, float dt = 1f / 60f)
        {
            if (done()) return true;
            int frames = (int)Math.Ceiling(maxSeconds / dt - 1e-4);
            for (int i = 0; i < frames; i++)
            {
                RunFrame(dt);
                if (done()) return true;
            }
            return false;
        }

        // Destroys every scene object except DontDestroyOnLoad ones and asset templates (OnDisable/OnDestroy run).
        public static void ClearScene()
        {
            for (int round = 0; round < 5; round++)
            {
                bool any = false;
                foreach (var go in GameObject.All.ToArray())
                {
                    if (go.wasDestroyed || go.sceneKind != SceneKind.Scene || go.transform.parentTransform != null) continue;
                    any = true;
                    Object.DestroyNow(go);
                }
                if (!any) return;
            }
        }

        // Turns a hierarchy into an asset template: out of the scene, no messages, survives ClearScene,
        // found only by Resources.FindObjectsOfTypeAll, scene.IsValid() false. Instantiate makes live copies.
        // Build it inactive (or call this right after creating the root): AddComponent on an active object runs Awake at once.
        public static void MakeAsset(GameObject go)
        {
            if (go == null) return;
            if (go.activeInHierarchy) GameObject.Deactivate(go);
            go.transform.Detach();
            go.SetSceneKind(SceneKind.Asset);
        }

        static void Pass(Message message)
        {
            foreach (var b in Snapshot())
            {
                if (b.messageMethods[(int)message] != null && b.startSent && b.isActiveAndEnabled) Send(b, message);
            }
        }

        static Behaviour[] Snapshot() => snapshot ??= behaviours.ToArray();

        internal static void Register(Behaviour b)
        {
            var type = b.GetType();
            b.messageMethods = Messages(type);
            b.executionOrder = type.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].executionOrder > b.executionOrder) i--;
            behaviours.Insert(i, b);
            snapshot = null;
        }

        internal static void Unregister(Behaviour b)
        {
            if (behaviours.Remove(b)) snapshot = null;
        }

        // Message methods by name: private ones and ones declared on base classes too, no parameters.
        static MethodInfo[] Messages(Type type)
        {
            if (messageCache.TryGetValue(type, out var methods)) return methods;
            methods = new MethodInfo[messageNames.Length];
            for (int m = 0; m < methods.Length; m++)
            {
                for (var t = type; t != null && t != typeof(Behaviour); t = t.BaseType)
                {
                    methods[m] = t.GetMethod(messageNames[m], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (methods[m] != null) break;
                }
            }
            return messageCache[type] = methods;
        }

        // An exception is logged and does not stop the frame. An IEnumerator Start runs as a coroutine.
        internal static void Send(Behaviour b, Message message)
        {
            var method = b.messageMethods[(int)message];
            if (method == null) return;
            try
            {
                var result = method.Invoke(b, null);
                if (result is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (Exception e)
            {
                Engine.LogException(e);
            }
        }
    }
}
