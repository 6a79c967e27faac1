// Stand-in for Photon PUN, offline only: PhotonView with view ids and RPCs run at once on this client.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();

        // Not public or serialized, so an Instantiate copy starts without an id.
        private int viewId;

        // Registered when set (even on an inactive object), so Find sees it at once.
        public int ViewID
        {
            get { return viewId; }
            set
            {
                if (viewId != 0 && views.TryGetValue(viewId, out var old) && ReferenceEquals(old, this))
                {
                    views.Remove(viewId);
                }
                viewId = value;
                if (value != 0)
                {
                    views[value] = this;
                }
            }
        }

        public bool IsMine
        {
            get { return true; }
        }

        // Null when no live view has that id.
        public static PhotonView Find(int viewId)
        {
            if (!views.TryGetValue(viewId, out var view))
            {
                return null;
            }
            if (view == null || view.viewId != viewId)
            {
                views.Remove(viewId);
                return null;
            }
            return view;
        }

        private void Awake()
        {
            // An Instantiate copy or a view without an id gets a fresh one; an id set before Awake is kept.
            var holder = viewId == 0 ? null : Find(viewId);
            ViewID = viewId == 0 || (holder != null && holder != this) ? PhotonNetwork.AllocateViewID(false) : viewId;
        }

        private void OnDestroy()
        {
            if (viewId != 0 && views.TryGetValue(viewId, out var view) && ReferenceEquals(view, this))
            {
                views.Remove(viewId);
            }
        }

        // Offline: invokes the method of that name and argument count (any access) on each component of
        // this GameObject at once.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters = parameters ?? new object[0];
            bool found = false;
            foreach (var component in GetComponents<MonoBehaviour>())
            {
                var method = FindMethod(component.GetType(), methodName, parameters.Length);
                if (method == null)
                {
                    continue;
                }
                found = true;
                try
                {
                    method.Invoke(method.IsStatic ? null : component, parameters);
                }
                catch (TargetInvocationException exception) when (exception.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                }
            }
            if (!found)
            {
                Debug.LogError("[Photon] PhotonView " + viewId + " on " + gameObject.name + ": no method " + methodName + " taking " + parameters.Length + " argument(s).");
            }
        }

        private static MethodInfo FindMethod(Type type, string name, int count)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            for (; type != null; type = type.BaseType)
            {
                foreach (var method in type.GetMethods(flags))
                {
                    if (method.Name == name && method.GetParameters().Length == count)
                    {
                        return method;
                    }
                }
            }
            return null;
        }
    }
}
