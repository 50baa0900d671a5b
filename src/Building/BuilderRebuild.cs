/*
 * Turns the collapse of a player-built piece into a build plan at the same spot and rotation.
 * Start patches the game's piece removal and destruction. The removal prefix and finalizer mark
 * the piece that RPC_Remove is removing, in a shared field, so that Destroying ignores it. For
 * every other destruction, Destroying checks ownership, creator, age, shrine coverage and whether
 * the hammer offers the piece before it asks BuildPlan for a plan. Stop undoes the patches and
 * clears the field.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ZDOExtraData = global::ZDOExtraData;

namespace Fenvelor.Building
{
/// <summary>Falling real structures leave the world as their buildable self.</summary>
static class BuilderRebuild
{
    // Inside this window after placement the hammer's own removal stands.
    internal const float FreshSeconds = 30F;
    static HarmonyLib.Harmony harmony;
    /// <summary>
    /// Holds a piece only while RPC_Remove runs on it, so the destruction that removal causes makes
    /// no plan.
    /// </summary>
    static WearNTear removing;

    internal static void Start()
    {
        try
        {
            harmony = new HarmonyLib.Harmony("com.calnotro.fenvelor.builder.rebuild");
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "RPC_Remove"),
                prefix: new HarmonyMethod(typeof(BuilderRebuild), nameof(Removing)),
                finalizer: new HarmonyMethod(typeof(BuilderRebuild), nameof(Removed)));
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "Destroy", new Type[] { typeof(HitData), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(BuilderRebuild), nameof(Destroying)));
        }
        catch (Exception ex) { Stop(); Jotunn.Logger.LogError("Fenvelor rebuild unavailable: " + ex); }
    }
    /// <summary>
    /// Start also calls this when patching fails, so no half-applied patch set stays behind.
    /// </summary>
    internal static void Stop()
    {
        try { harmony?.UnpatchSelf(); }
        catch (Exception ex) { Jotunn.Logger.LogWarning("Rebuild unpatch failed: " + ex); }
        harmony = null;
        removing = null;
    }
    static void Removing(WearNTear __instance) { removing = __instance; }
    /// <summary>
    /// This runs even when RPC_Remove throws, so the marker never outlives the call. The exception
    /// is returned unchanged and still propagates.
    /// </summary>
    static Exception Removed(Exception __exception) { removing = null; return __exception; }

    // A thing that has not stood for thirty seconds and was not hit leaves
    // no plan.
    internal static bool FellFresh(long builtAt, long now, bool hit)
    {
        // Time is counted at 10,000,000 ticks per second, so the window is 300,000,000 ticks.
        // Example: built at 1,000,000,000 and now 1,200,000,000, not hit: 200,000,000 <
        // 300,000,000, so the result is true and no plan is made. A builtAt of zero always gives
        // false.
        return !hit && builtAt > 0 && now - builtAt < (long)(FreshSeconds * 10000000D);
    }

    /// <summary>
    /// __0 is the HitData of the destruction; null counts as not hit.
    /// </summary>
    static void Destroying(WearNTear __instance, HitData __0)
    {
        try
        {
            if (!__instance || __instance == removing || !BuilderRegistration.Ready ||
                !ZNet.instance || !ZNetScene.instance)
                return;
            ZNetView view = __instance.m_nview;
            // Only the peer owning the piece's ZDO acts on the destruction.
            if (!view || !view.IsValid() || !view.IsOwner())
                return;
            Piece piece = __instance.GetComponent<Piece>();
            // Pieces with no creator, plans themselves, ships and carts make no plan.
            if (!piece || piece.GetCreator() == 0L ||
                __instance.GetComponent<BuildPlan>() || __instance.GetComponent<Ship>() || __instance.GetComponent<Vagon>())
                return;
            ZDO zdo = view.GetZDO();
            if (FellFresh(zdo.GetLong("rb_builder_built_at", 0L), BuilderNetwork.Now, __0 != null))
                return;
            Vector3 position = __instance.transform.position;
            Quaternion rotation = __instance.transform.rotation;
            // Only where a shrine asked for rebuilding.
            if (!Rebuilds(position))
                return;
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // No plan unless the hammer offers the prefab, and none when a plan already stands at
            // this position and rotation.
            if (!prefab || !MeasuringRod.InHammer(prefab.name) || BuildPlan.PlannedAt(prefab, position, rotation))
                return;
            if (!BuildPlan.Create(prefab, position, rotation, 1, piece.GetCreator(),
                    zdo.GetInt(ZDOVars.s_creatorIndex, -1),
                    zdo.GetString(ZDOVars.s_creatorName, ""), 0F))
                Jotunn.Logger.LogWarning("Fenvelor rebuild: no plan could be made for " + prefab.name + " at " + position.ToString("F1"));
        }
        catch (Exception ex) { Jotunn.Logger.LogWarning("Fenvelor rebuild: " + ex); }
    }

    static bool Rebuilds(Vector3 at)
    {
        // True as soon as any loaded shrine with rebuilding switched on has the point inside its
        // own radius.
        foreach (BuilderPost post in BuilderPost.Loaded)
            if (post && post.View && post.View.IsValid() && BuilderPost.Rebuilds(post.View.GetZDO()) &&
                BuilderPost.Inside(post.transform.position, at, BuilderPost.Radius(post.View.GetZDO())))
                return true;
        return false;
    }
}
}
