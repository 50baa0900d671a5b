/*
 * Checks that the plugin, loaded alone into a fresh world, leaves none of its Harmony patches or
 * Jotunn event handlers once its object is destroyed. It runs in its own "lifecycle" collection,
 * so it starts and stops the world itself instead of using the shared Loaded fixture; parallel
 * runs are off for the whole assembly. Both lists are filtered to the plugin's assembly, so
 * patches and handlers from other assemblies never count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace Fenvelor.Tests
{
    /// <summary>
    /// A collection with no fixture, so the test here owns its world from start to stop.
    /// </summary>
    [CollectionDefinition("lifecycle")]
    public sealed class LifecycleCollection { }

    /// <summary>The plug-in on its own world: Awake patches and subscribes, OnDestroy undoes both.</summary>
    [Collection("lifecycle")]
    public sealed class LifecycleTests
    {
        private static readonly Assembly Plugin = typeof(FenvelorPlugin).Assembly;

        /// <summary>
        /// Walks every method Harmony has patched and collects each prefix, postfix, transpiler and
        /// finalizer whose patch method is declared in the plugin. Each is listed as "owner on
        /// Type.Method" for the failure text.
        /// </summary>
        private static List<string> PatchesLeft() => Harmony.GetAllPatchedMethods()
            .SelectMany(m => { Patches p = Harmony.GetPatchInfo(m); return p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers).Select(x => (m, x)); })
            .Where(t => t.x.PatchMethod.DeclaringType.Assembly == Plugin)
            .Select(t => t.x.owner + " on " + t.m.DeclaringType + "." + t.m.Name).ToList();

        private static List<string> HandlersLeft()
        {
            var left = new List<string>();
            // Reads the non-public static event fields of Jotunn's managers by reflection. A null
            // field has no subscribers and is skipped.
            foreach (var (type, name) in new[] { (typeof(PrefabManager), "OnVanillaPrefabsAvailable"), (typeof(PrefabManager), "OnPrefabsRegistered"), (typeof(ItemManager), "OnItemsRegistered"), (typeof(PieceManager), "OnPiecesRegistered") })
            {
                var handlers = (Delegate)type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                if (handlers == null) continue;
                // Only delegates whose method lives in the plugin's assembly are reported.
                left.AddRange(handlers.GetInvocationList().Where(d => d.Method.DeclaringType.Assembly == Plugin).Select(d => name + ": " + d.Method.DeclaringType + "." + d.Method.Name));
            }
            return left;
        }

        [Fact]
        public void OnDestroyUnpatchesAndUnsubscribes()
        {
            StandInWorld.Start();
            var plugin = StandInWorld.LoadPlugin(Plugin).Single();
            StandInWorld.RaiseJotunnEvents();
            StandInWorld.RunFrames(2);
            // Patches must exist after loading, so an empty list later means they were undone
            // rather than never made.
            Assert.NotEmpty(PatchesLeft());

            // Destroying the plug-in's object runs OnDestroy; the world's Stop then clears the rest.
            UnityEngine.Object.Destroy(plugin.gameObject);
            // Both lists are taken after Destroy but before Stop, so Stop's own clearing cannot
            // hide anything OnDestroy left behind.
            List<string> patches = PatchesLeft(), handlers = HandlersLeft();
            StandInWorld.Stop();

            Assert.True(patches.Count == 0, "patches left: " + string.Join("; ", patches));
            Assert.True(handlers.Count == 0, "handlers left: " + string.Join("; ", handlers));
        }
    }
}
