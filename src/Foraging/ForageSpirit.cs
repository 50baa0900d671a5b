/*
 * Moves one forage worker spirit from its replicated state record, and builds the spirit's visual
 * model. Each physics step re-reads the record at most every 0.2 seconds. Only the network owner
 * then goes on: Goal picks a target, Next gives a waypoint, and the spirit either jumps there or
 * takes one smoothed, radius-clamped step, writing position and rotation back to its ZDO. A
 * repeating Heal call restores health based on the time since the last heal. ForageSpiritVisual
 * hides the prefab's own renderers and fits an embedded model to the capsule collider.
 */
using System;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using UnityEngine;

namespace Fenvelor.Foraging;

// Wildbringer worker: live FixedUpdate plan; only the owner moves it.
internal sealed class ForageSpirit : MonoBehaviour, Interactable
{
    internal const string TokenKey = "fenvelor.forage.worker.v1"; internal const string AnchorKey = "fenvelor.forage.anchor.v1"; internal const string SlotKey = "fenvelor.forage.index.v1";
    /// <summary>
    /// readRevision caches the record's DataRevision so State is deserialized again only when the
    /// record changes; nextRead throttles those checks.
    /// </summary>
    internal ZNetView View; internal ForageState State; private ZDO record, homePost; private Character character; private Rigidbody body; private float nextRead, yawVelocity; private Vector3 velocity; private uint readRevision;
    internal const float Speed = 8f, IdleSpeed = 3.5f;
    internal const float HomeHeight = 1.6f, GroundClearance = 0.5f, WaterClearance = 0.6f, HomeRing = 3.5f, Roam = 1.5f;
    /// <summary>
    /// The stored slot index is zero-based, so index 0 shows as "Wildbringer 1"; an invalid view
    /// also shows 1.
    /// </summary>
    internal string Label => "Wildbringer " + (View && View.IsValid() ? View.GetZDO().GetInt(SlotKey, 0) + 1 : 1);
    /// <summary>
    /// While work is disabled, a spirit in the Pick or Deliver phase finishes that action first.
    /// With work enabled and no state read yet, it shows "Waiting for shrine".
    /// </summary>
    internal string WorkStatus => !PostWork.Disabled(homePost) ? (State?.Status ?? "Waiting for shrine") :
        State?.CurrentAction == true ? "Finishing this pick; Work OFF next" : "Work disabled - idle at shrine";
    /// <summary>
    /// Heal first runs after 1 second and then every 10 seconds until OnDestroy cancels it.
    /// </summary>
    private void Awake() { View = GetComponent<ZNetView>(); character = GetComponent<Character>(); body = GetComponent<Rigidbody>(); InvokeRepeating(nameof(Heal), 1f, 10f); }
    public bool Interact(Humanoid user, bool hold, bool alt) { if (hold || user != (Humanoid)Player.m_localPlayer) return false; ForageCargoPanel.Open(this); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user != (Humanoid)Player.m_localPlayer || !FarmCommandWand.IsWand(item)) return false;
        // Falls back to reading the record directly when FixedUpdate has not filled State yet; a
        // null post is passed on if no state exists.
        ForageState current = State ?? ForageRecord.Read(ForageRecord.For(this));
        return ForageSelection.Use(current == null ? null : ForageRecord.Post(current), this, user, item);
    }
    private void Heal()
    {
        if (!View || !View.IsValid() || !View.IsOwner() || !ZNet.instance || !EnvMan.instance || !character || character.IsDead()) return;
        long now = ForageNetwork.Now; ZDO zdo = View.GetZDO();
        // The stored timestamp defaults to now, so the first call sees zero elapsed time;
        // overwriting it makes each call measure only the interval since the previous one.
        long healed = zdo.GetLong("fenvelor.spirit.healedAt", now); zdo.Set("fenvelor.spirit.healedAt", now);
        // The time difference is divided by 10,000,000 before being used as elapsed time, so a
        // difference of 100,000,000 becomes 10.0.
        float amount = FarmSpirit.HealingAmount(character.GetHealth(), character.GetMaxHealth(), (now - healed) / 10000000.0, EnvMan.instance.m_dayLengthSec);
        if (amount > 0f) character.Heal(amount, false);
    }
    private void FixedUpdate()
    {
        if (!View || !View.IsValid() || !character || character.IsDead() || !ZNet.instance) return;
        if (Time.unscaledTime >= nextRead)
        {
            nextRead = Time.unscaledTime + 0.2f;
            // If ZDOMan no longer returns this same instance for the uid, the record is looked up
            // again and State is dropped so the next line re-reads it.
            if (record == null || !record.IsValid() || ZDOMan.instance.GetZDO(record.m_uid) != record) { record = ForageRecord.For(this); State = null; }
            if (record != null && (State == null || record.DataRevision != readRevision)) { State = ForageRecord.Read(record); readRevision = record.DataRevision; }
            // The home post can only be resolved from a read State; without one it stays null.
            if (homePost == null || !homePost.IsValid() || ZDOMan.instance.GetZDO(homePost.m_uid) != homePost) homePost = State == null ? null : ForageRecord.Post(State);
        }
        // Non-owners stop here, so they keep State current for Label and WorkStatus but never
        // write position.
        if (State == null || !View.IsOwner() || !body) return;
        ZDO spirit = View.GetZDO();
        bool settle = IdleGrace.Settling(spirit.m_uid, OnJob(State));
        // With no goal the spirit stops and is marked not blocked.
        if (!Goal(State, homePost, ZNet.instance.GetTimeSeconds(), FarmWorkerInventory.IsOpen(record, ForageNetwork.Now), settle, out Vector3 target, out bool flying, out float radius))
        {
            velocity = Vector3.zero; MiningDungeon.Blocked(spirit, false); return;
        }
        // When no path exists, the spirit is marked blocked but still turns toward the target, and
        // its rotation is synced.
        if (!Next(spirit.m_uid, transform.position, target, out Vector3 waypoint, out bool jump))
        {
            velocity = Vector3.zero; MiningDungeon.Blocked(spirit, true);
            FarmSpiritTravel.FaceTarget(character, body, target, ref yawVelocity, Time.fixedDeltaTime); spirit.SetRotation(body.rotation); return;
        }
        if (jump)
        {
            // A jump is applied only when the destination point is valid; otherwise the frame is
            // skipped without touching velocity.
            if (!FarmCensus.Point(waypoint).IsValid) return;
            velocity = Vector3.zero; MiningDungeon.Blocked(spirit, false); body.position = waypoint; transform.position = waypoint;
            spirit.SetPosition(waypoint); return;
        }
        // Pick and delivery travel uses Speed (8), idle drift uses IdleSpeed (3.5), and both are
        // multiplied by the post attachment factor.
        float speed = (flying ? Speed : IdleSpeed) * ForageAttachment.Speed(homePost);
        bool interior = MiningDungeon.Interior(transform.position);
        // Indoors the spirit steps straight with MoveTowards. Outdoors it uses SmoothDamp with
        // 0.28 s smoothing toward the lifted waypoint, and the clamped result is lifted again
        // because clamping can drop it below ground or water clearance.
        Vector3 next = interior ? MiningDungeon.Clamp(Vector3.MoveTowards(transform.position, waypoint, speed * Time.fixedDeltaTime), State.Anchor, radius) : Lift(MiningDungeon.Clamp(Vector3.SmoothDamp(transform.position, Lift(waypoint), ref velocity, 0.28f, speed, Time.fixedDeltaTime), State.Anchor, radius));
        // Zeroing velocity indoors makes outdoor SmoothDamp restart from rest.
        if (interior) velocity = Vector3.zero;
        // An interior step through an obstruction is refused, and a new path is requested.
        if (interior && !Clear(transform.position, next)) { MiningDungeon.Blocked(spirit, true); MiningDungeon.Repath(spirit.m_uid); return; }
        if (!FarmCensus.Point(next).IsValid) return;
        // A working spirit faces its job target; an idle one faces its next step.
        MiningDungeon.Blocked(spirit, false); FarmSpiritTravel.FaceTarget(character, body, flying ? target : next, ref yawVelocity, Time.fixedDeltaTime);
        body.position = next; transform.position = next; spirit.SetPosition(next); spirit.SetRotation(body.rotation);
    }
    /// <summary>
    /// Both navigation helpers run the call inside a Pass scope built with true and disposed right
    /// after.
    /// </summary>
    internal static bool Next(ZDOID id, Vector3 from, Vector3 target, out Vector3 waypoint, out bool jump)
    { using MiningCryptNavigation.Pass pass = new(true); return MiningDungeon.Next(id, from, target, out waypoint, out jump); }
    internal static bool Clear(Vector3 from, Vector3 to)
    { using MiningCryptNavigation.Pass pass = new(true); return MiningCryptMotion.Clear(from, to); }
    /// <summary>
    /// Outdoors a point is raised to at least ground plus 0.5 and water level plus 0.6; with no
    /// ZoneSystem the water level defaults to 30. Example: ground 25 and water 30 give y of at
    /// least 30.6.
    /// </summary>
    internal static Vector3 Lift(Vector3 point)
    {
        if (MiningDungeon.Interior(point)) return point;
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(point, out float ground)) point.y = Mathf.Max(point.y, ground + GroundClearance);
        float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
        point.y = Mathf.Max(point.y, water + WaterClearance);
        return point;
    }
    /// <summary>
    /// True for a pending transaction, for Travel or Pick with a job, or for Deliver with a pending
    /// or delivery chest link.
    /// </summary>
    internal static bool OnJob(ForageState state)
    {
        if (state.Pending || state.Current != null && state.Working) return true;
        return state.Phase == ForageState.Step.Deliver && (state.PendingChest ?? state.DeliverLink) != null;
    }
    /// <summary>
    /// Search, or Idle with a TravelUntil set, keeps the spirit where it is.
    /// </summary>
    internal static bool Holding(ForageState state) => state.Phase == ForageState.Step.Search || state.Phase == ForageState.Step.Idle && state.TravelUntil > 0;
    internal static bool Goal(ForageState state, ZDO homePost, double seconds, bool inventoryOpen, bool settling, out Vector3 target, out bool flying, out float radius)
    {
        // Radius is the post radius plus 20, or 520 without a post.
        target = Vector3.zero; flying = false; radius = (homePost != null ? ForagePost.Radius(homePost) : 500) + 20;
        // Disabled only applies to a living spirit that is not mid-pick or mid-delivery; it skips
        // the pending, holding and settling stops and sends the spirit to its idle spot.
        bool disabled = state.Living && !state.CurrentAction && PostWork.Disabled(homePost);
        // The operators group as (not disabled and (pending or inventory open)) or (not disabled
        // and holding).
        if (!disabled && (state.Pending || inventoryOpen) || !disabled && Holding(state)) return false;
        FarmStorageState.Link chest = state.PendingChest ?? state.DeliverLink;
        if (!disabled && state.Current != null && state.Working) { target = state.Current.Spot; flying = true; }
        else if (!disabled && state.Phase == ForageState.Step.Deliver && chest != null) { target = state.DeliverSpot; flying = true; }
        else
        {
            // Idle resting stops movement even while disabled.
            if (!disabled && settling || FarmSpiritTravel.IdleResting(seconds, state.Worker)) return false;
            target = PostIdleTarget(state, seconds);
        }
        target = MiningDungeon.Clamp(target, state.Anchor, radius);
        return true;
    }
    /// <summary>
    /// Moves at most the base speed times the multiplier times elapsed seconds, with elapsed capped
    /// to 1 s. Example: flying, multiplier 1, elapsed 3 gives 8 units, then the result is clamped
    /// to the anchor radius.
    /// </summary>
    internal static Vector3 Step(Vector3 from, Vector3 target, Vector3 anchor, float radius, bool flying, float speed, float elapsed)
        => MiningDungeon.Clamp(Vector3.MoveTowards(from, target, (flying ? Speed : IdleSpeed) * speed * Mathf.Clamp(elapsed, 0f, 1f)), anchor, radius);
    internal static Vector3 HomeSpot(Vector3 anchor, int slot)
    {
        // Eight positions spaced 45 degrees apart, offset by half a step, so slot 0 sits at 22.5
        // degrees, 3.5 units out and 1.6 up.
        float angle = slot * (Mathf.PI * 2f / 8f) + Mathf.PI / 8f;
        return anchor + new Vector3(Mathf.Cos(angle) * HomeRing, HomeHeight, Mathf.Sin(angle) * HomeRing);
    }

    internal static Vector3 PostIdleTarget(ForageState state, double seconds)
    {
        // The wander offset is flattened and capped at length 1 and then scaled by Roam, so drift
        // stays within 1.5 of the home spot. The vertical bob of ±0.15 is phase-shifted per slot.
        Vector3 wander = FarmSpiritTravel.IdleTarget(Vector3.zero, 30, seconds, state.Worker);
        Vector3 horizontal = Vector3.ClampMagnitude(new(wander.x, 0f, wander.z), 1f) * Roam;
        return HomeSpot(state.Anchor, state.Slot) + horizontal +
            Vector3.up * (0.15f * Mathf.Sin((float)seconds * 1.7f + state.Slot));
    }
    private void OnDestroy() => CancelInvoke();
}

internal static class ForageSpiritVisual
{
    internal const string Resource = "Fenvelor.Art.ForageSpiritV001";
    internal const string ModelPath = "assets/fenvelor/blender/foragespiritv001/foragespiritv001.prefab";
    internal const string ModelName = "ForageSpiritModel", BasketName = "Fragment basket";
    internal const float Height = 0.917f;
    internal static GameObject Model() => EmbeddedArt.Asset<GameObject>(Resource, ModelPath);
    /// <summary>
    /// Throws unless the model, capsule and Character all exist. The model is scaled so its mesh
    /// height equals capsule height × 0.917, with its lowest point at the capsule bottom. Example:
    /// capsule height 2 and center y 1 give a target of 1.834; a mesh spanning y 0 to 0.917 gets
    /// scale 2 and local y 1 − 0.917 − 0 = 0.083.
    /// </summary>
    internal static void Apply(GameObject prefab)
    {
        GameObject source = Model(); CapsuleCollider body = prefab.GetComponent<CapsuleCollider>();
        if (!source || !body || !prefab.GetComponent<Character>())
            throw new InvalidOperationException("Wildbringer model/native body unavailable.");
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = false; renderer.forceRenderingOff = true; }
        GameObject model = UnityEngine.Object.Instantiate(source, prefab.transform, false); model.name = ModelName;
        // Vertex positions are measured in the model root's space across every mesh, so child
        // transforms count toward the height.
        Vector3[] vertices = source.GetComponentsInChildren<MeshFilter>().SelectMany(m => m.sharedMesh.vertices.Select(v =>
            source.transform.InverseTransformPoint(m.transform.TransformPoint(v)))).ToArray();
        float min = vertices.Min(v => v.y), max = vertices.Max(v => v.y), target = body.height * Height, scale = target / (max - min);
        model.transform.localScale = Vector3.one * scale; model.transform.localPosition =
            Vector3.up * (body.center.y - target * 0.5f - min * scale);
        // Every child takes the prefab's layer.
        foreach (Transform child in model.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = prefab.layer;
        if (!model.transform.Find(BasketName)) throw new InvalidOperationException("Wildbringer model has no Fragment basket.");
        model.AddComponent<FarmShrineMotion>();
        prefab.AddComponent<FarmSpiritSway>().Initialize(model.transform, body.center);
    }
}
