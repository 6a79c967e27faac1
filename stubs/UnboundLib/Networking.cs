// Replacement for UnboundLib: NetworkingManager RPCs, offline only (this client is every client).
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace UnboundLib.Networking
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UnboundRPC : Attribute
    {
    }

    public static class NetworkingManager
    {
        // Sent to every client including the sender: offline, that is a local call.
        public static void RPC(Type targetType, string methodName, params object[] data)
        {
            Invoke(targetType, methodName, data);
        }

        // Receivers Others reaches nobody offline; any other receiver group is this client.
        public static void RPC(Type targetType, string methodName, RaiseEventOptions options, params object[] data)
        {
            if (options != null && options.Receivers == ReceiverGroup.Others)
            {
                return;
            }
            Invoke(targetType, methodName, data);
        }

        private static void Invoke(Type targetType, string methodName, object[] data)
        {
            data = data ?? new object[0];
            var method = Array.Find(targetType.GetMethods(BindingFlags.Public | BindingFlags.Static),
                m => m.Name == methodName && m.GetCustomAttribute<UnboundRPC>() != null && m.GetParameters().Length == data.Length);
            if (method == null)
            {
                Debug.LogError("[Unbound] No [UnboundRPC] method " + targetType.Name + "." + methodName + " taking " + data.Length + " argument(s).");
                return;
            }
            try
            {
                method.Invoke(null, data);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        }
    }
}
