/*
 * Loads Unity asset bundles stored as manifest resources in the executing assembly and fetches
 * typed assets from them. Asset goes through Bundle, so the first request copies the whole
 * resource into memory and loads it, and later requests reuse the bundle cached under the resource
 * name.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Fenvelor.Farming
{
    // Loads asset bundles embedded as manifest resources in the plugin DLL, caching each one.
    internal static class EmbeddedArt
    {
        private static readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();

        internal static AssetBundle Bundle(string resource)
        {
            AssetBundle cached;
            // The Unity truthiness check means a cached bundle that has since been unloaded is
            // loaded again, and the new one replaces the dictionary entry.
            if (bundles.TryGetValue(resource, out cached) && cached) return cached;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) throw new System.InvalidOperationException("Embedded artwork missing: " + resource);
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    var loaded = AssetBundle.LoadFromMemory(memory.ToArray());
                    if (!loaded) throw new System.InvalidOperationException("Embedded bundle could not load: " + resource);
                    bundles[resource] = loaded;
                    return loaded;
                }
            }
        }

        internal static T Asset<T>(string resource, string path) where T : Object
        {
            var asset = Bundle(resource).LoadAsset<T>(path);
            // A missing asset throws with both names instead of returning null.
            if (!asset) throw new System.InvalidOperationException("Embedded asset missing: " + path + " in " + resource);
            return asset;
        }
    }
}
