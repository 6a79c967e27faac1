// Stand-in for the BepInEx loader: the plug-in base class, its attribute, and a loader for one plug-in assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Loads the assembly (or takes the loaded one of that name) and adds each [BepInPlugin] class to a new
        // DontDestroyOnLoad GameObject, where its Awake runs; Start follows on the next frame.
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath)
        {
            string fullPath = Path.GetFullPath(assemblyPath);
            // The plug-in's own dependencies (0Harmony) are found beside it, as in a plugins folder.
            string folder = Path.GetDirectoryName(fullPath);
            AssemblyLoadContext.Default.Resolving += (context, wanted) =>
            {
                string candidate = Path.Combine(folder, wanted.Name + ".dll");
                return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
            };
            string name = AssemblyName.GetAssemblyName(fullPath).Name;
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(fullPath);
            var plugins = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    continue;
                }
                Debug.Log("[BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                var holder = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                plugins.Add((BaseUnityPlugin)holder.AddComponent(type));
            }
            return plugins;
        }
    }
}
