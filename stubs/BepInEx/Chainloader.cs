// Stand-in for BepInEx's chainloader: loads the plugin assemblies of a folder and starts each plugin
// on a new GameObject, a plugin that another names in BepInDependency first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        public static void Start(string pluginFolder)
        {
            Plugins.Clear();
            var byGuid = new SortedDictionary<string, Type>(StringComparer.Ordinal);
            // Only the folder's top level is searched here, while BepInEx also scans the
            // subfolders of its plugins folder.
            foreach (string file in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                foreach (Type type in PluginTypes(file))
                    byGuid[type.GetCustomAttribute<BepInPlugin>().GUID] = type;
            }

            var ordered = new List<Type>();
            var seen = new HashSet<Type>();
            void Visit(Type type)
            {
                if (!seen.Add(type)) return;
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out Type needed)) Visit(needed);
                }
                ordered.Add(type);
            }
            foreach (Type type in byGuid.Values) Visit(type);

            foreach (Type type in ordered)
            {
                // Each plugin gets its own GameObject here, while BepInEx 5 adds all plugins to
                // one shared manager object.
                var plugin = new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID);
                Plugins.Add((BaseUnityPlugin)plugin.AddComponent(type));
            }
        }

        private static IEnumerable<Type> PluginTypes(string file)
        {
            try
            {
                Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
                // Only assemblies built against the loader can hold plugins.
                if (assembly.GetReferencedAssemblies().All(a => a.Name != "BepInEx"))
                    return Enumerable.Empty<Type>();
                return assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) &&
                    t.GetCustomAttribute<BepInPlugin>() != null);
            }
            catch (Exception e) when (e is BadImageFormatException || e is FileLoadException || e is ReflectionTypeLoadException)
            {
                return Enumerable.Empty<Type>();
            }
        }
    }
}
