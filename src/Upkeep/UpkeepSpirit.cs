/*
 * Runs a networked upkeep spirit. Every 0.2 seconds of unscaled time it refreshes its cached state
 * record and home post. On the owning client, each physics step picks a goal, moves toward it and
 * writes the new pose back to the spirit's ZDO. Goal, Clamp, HomeSpot and PostIdleTarget are
 * static, so the movement decision depends only on the values passed in. Awake schedules a
 * periodic heal. Interaction opens the cargo panel, and wand use goes to the selection logic.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using Fenvelor.Farming;
using UnityEngine;
using static Fenvelor.Farming.FarmCommandWand;
using static Fenvelor.Farming.FarmSpiritTravel;
using Object = UnityEngine.Object;

namespace Fenvelor.Upkeep;

internal sealed class UpkeepSpirit : MonoBehaviour, Interactable
{
    internal const string TokenKey = "fenvelor.upkeep.worker.v1";
    internal const string AnchorKey = "fenvelor.upkeep.anchor.v1";
    internal const string SlotKey = "fenvelor.upkeep.index.v1";
    internal const float Speed = 8f, IdleSpeed = 3.5f, HomeHeight = 1.6f, GroundClearance = .5f, WaterClearance = .6f, HomeRing = 3.5f, Roam = 1.5f;
    internal ZNetView View;
    internal UpkeepState State;
    private ZDO record, homePost;
    private Character character;
    private Rigidbody body;
    private readonly UpkeepFlight flight = new();
    private float nextRead, yawVelocity;
    private uint readRevision;
    /// <summary>
    /// Slot 0 shows as "Hallmender 1". A missing or invalid view falls back to slot 0, so the label
    /// still reads 1.
    /// </summary>
    internal string Label => "Hallmender " + ((View && View.IsValid() ? View.GetZDO().GetInt(SlotKey, 0) : 0) + 1);

    /// <summary>
    /// A disabled post overrides the stored status. A spirit that is mid-mend, mid-fetch or
    /// mid-delivery reports that it will finish that job first.
    /// </summary>
    internal string WorkStatus => PostWork.Disabled(homePost) ? (State?.CurrentAction == true ? "Finishing this job; Work OFF next" : "Work disabled - idle at shrine") : State?.Status ?? "Waiting for shrine";
    private void Awake()
    {
        View = GetComponent<ZNetView>();
        character = GetComponent<Character>();
        body = GetComponent<Rigidbody>();
        // Heal first runs after one second and then every ten seconds, until OnDestroy cancels it.
        InvokeRepeating(nameof(Heal), 1f, 10f);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Hold presses and other players fall through, so only a plain local interact opens the
        // panel.
        if (hold || user != Player.m_localPlayer) return false;
        UpkeepCargoPanel.Open(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user != Player.m_localPlayer || !IsWand(item)) return false;
        // Before the first throttled read, State is null, so the record is read on demand here. A
        // missing record passes a null post to the selection logic.
        var actual = State ?? UpkeepRecord.Read(UpkeepRecord.For(this));
        return UpkeepSelection.Use(actual == null ? null : UpkeepRecord.Post(actual), this, user, item);
    }

    private void Heal()
    {
        if (View == null || !View.IsValid() || !View.IsOwner() || ZNet.instance == null || EnvMan.instance == null || character == null || character.IsDead()) return;
        // The stored timestamp defaults to now, so the first heal sees zero elapsed time. Writing
        // now back means each call measures only the interval since the previous call.
        long now = UpkeepNetwork.Now, healed = View.GetZDO().GetLong("fenvelor.spirit.healedAt", now); View.GetZDO().Set("fenvelor.spirit.healedAt", now);
        float amount = FarmSpirit.HealingAmount(character.GetHealth(), character.GetMaxHealth(), (now - healed) / (double)TimeSpan.TicksPerSecond, EnvMan.instance.m_dayLengthSec);
        if (amount > 0f) character.Heal(amount, false);
    }

    private void FixedUpdate()
    {
        if (View == null || !View.IsValid() || character == null || character.IsDead() || ZNet.instance == null) return;
        if (Time.unscaledTime >= nextRead)
        {
            // Record reads are limited to five per second, while the movement below still runs
            // every physics step.
            nextRead = Time.unscaledTime + .2f;
            // If the record is gone, or ZDOMan no longer holds that instance for its id, it is
            // looked up again. State is dropped so it is reread from the new record.
            if (record == null || !record.IsValid() || ZDOMan.instance.GetZDO(record.m_uid) != record) { record = UpkeepRecord.For(this); State = null; }
            // State is parsed again only when the record's data revision has changed since the
            // last read.
            if (record != null && (State == null || record.DataRevision != readRevision)) { State = UpkeepRecord.Read(record); readRevision = record.DataRevision; }
            if (homePost == null || !homePost.IsValid() || ZDOMan.instance.GetZDO(homePost.m_uid) != homePost) homePost = State == null ? null : UpkeepRecord.Post(State);
        }
        // Only the owner moves the body. Other clients keep the refreshed state for labels and
        // status.
        if (State == null || !View.IsOwner() || body == null) return;
        bool settling = IdleGrace.Settling(View.GetZDO().m_uid, OnJob(State));
        if (!Goal(State, homePost, ZNet.instance.GetTimeSeconds(), FarmWorkerInventory.IsOpen(record, UpkeepNetwork.Now), settling, AtHome(transform.position, State.Anchor), out var destination, out bool flying, out float ceiling)) { flight.Hold(); return; }
        // Job and delivery flights use the post's attachment multiplier. Idle drifting uses the
        // fixed slower speed.
        float speed = flying ? Speed * UpkeepAttachment.Speed(homePost) : IdleSpeed;
        var step = Lift(flight.Step(transform.position, destination, speed, Time.fixedDeltaTime, flying, State.Anchor));
        // If FarmCensus rejects the step's point, the step is dropped and the spirit does not
        // move.
        if (!FarmCensus.Point(step).IsValid) return;
        FaceTarget(character, body, flying ? destination : step, ref yawVelocity, Time.fixedDeltaTime);
        // Body, transform and ZDO are set together, so physics, rendering and other clients agree
        // on the pose.
        body.position = step; transform.position = step; View.GetZDO().SetPosition(step); View.GetZDO().SetRotation(body.rotation);
    }

    internal static Vector3 Lift(Vector3 point)
    {
        // Example: with ground at 10, a point at y 9 is lifted to 10.5. The water line plus 0.6 is
        // a second floor that applies even where ground height is unavailable.
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(point, out float ground)) point.y = Mathf.Max(point.y, ground + GroundClearance);
        point.y = Mathf.Max(point.y, UpkeepFlight.WaterLine + WaterClearance);
        return point;
    }
    internal static bool OnJob(UpkeepState state) => state.Pending || state.Current is { } && state.Working || state.Phase == UpkeepState.Step.Deliver && (state.PendingChest ?? state.DeliverLink) != null;
    internal static bool Holding(UpkeepState state) => state.Phase == UpkeepState.Step.Search || state.Phase == UpkeepState.Step.Idle && state.TravelUntil > 0;
    internal static bool AtHome(Vector3 at, Vector3 anchor)
    {
        var offset = at - anchor; offset.y = 0;
        // 49 is seven squared, so "home" means within 7 metres of the anchor horizontally. Height
        // is ignored.
        return offset.sqrMagnitude <= 49f;
    }
    internal static bool Goal(UpkeepState state, ZDO homePost, double seconds, bool inventoryOpen, bool settling, bool home, out Vector3 target, out bool flying, out float radius)
    {
        // The leash is the post's radius plus 20, or 70 when there is no post.
        target = Vector3.zero; flying = false; radius = (homePost == null ? 50f : UpkeepPost.Radius(homePost)) + 20f;
        // Work OFF only takes effect for a living spirit between actions, so a running mend, fetch
        // or delivery still completes.
        bool disabled = state.Living && !state.CurrentAction && PostWork.Disabled(homePost);
        // While work is enabled, the spirit holds in place for any of these: a pending
        // transaction, an open inventory, searching, or idle with TravelUntil set.
        if (!disabled && (state.Pending || inventoryOpen) || !disabled && Holding(state)) return false;
        if (!disabled && state.Current is { } && state.Working) { target = state.Current.Spot; flying = true; }
        else if (!disabled && state.Phase == UpkeepState.Step.Deliver && (state.PendingChest ?? state.DeliverLink) != null) { target = state.DeliverSpot; flying = true; }
        else
        {
            // Settling only holds an enabled spirit. A disabled spirit keeps drifting to its idle
            // spot unless it is home and IdleResting says to rest.
            if (!disabled && settling || home && IdleResting(seconds, state.Worker)) return false;
            target = PostIdleTarget(state, seconds);
        }
        // Every target, including job spots, is pulled back inside the leash.
        target = Clamp(target, state.Anchor, radius);
        return true;
    }
    /// <summary>
    /// Only the horizontal offset is limited, and the point keeps its height. Example: with the
    /// anchor at the origin and radius 70, the point (100, 5, 0) becomes (70, 5, 0).
    /// </summary>
    internal static Vector3 Clamp(Vector3 point, Vector3 anchor, float radius)
    {
        var relative = new Vector3(point.x - anchor.x, 0, point.z - anchor.z);
        if (relative.sqrMagnitude <= radius * radius) return point;
        relative = relative.normalized * radius;
        return new Vector3(anchor.x + relative.x, point.y, anchor.z + relative.z);
    }
    internal static Vector3 HomeSpot(Vector3 anchor, int slot)
    {
        // Slots sit a quarter turn apart starting at 45 degrees. Slot 0 lands about (2.47, 1.6,
        // 2.47) from the anchor, and slots 0 to 3 fill the four diagonals.
        float angle = slot * Mathf.PI * .5f + Mathf.PI / 4;
        return anchor + new Vector3(Mathf.Cos(angle) * HomeRing, HomeHeight, Mathf.Sin(angle) * HomeRing);
    }
    internal static Vector3 PostIdleTarget(UpkeepState state, double seconds)
    {
        var drift = IdleTarget(Vector3.zero, 30f, seconds, state.Worker);
        // Horizontal drift is capped at length 1 and then scaled by Roam, keeping the spirit
        // within 1.5 metres of its home spot.
        var spread = Vector3.ClampMagnitude(new Vector3(drift.x, 0, drift.z), 1f) * Roam;
        // The 0.15 metre bob is phase-shifted by slot, so neighbouring spirits do not rise and
        // fall together.
        return HomeSpot(state.Anchor, state.Slot) + spread + Vector3.up * (.15f * Mathf.Sin((float)seconds * 1.7f + state.Slot));
    }
    private void OnDestroy() => CancelInvoke();
}

internal static class UpkeepSpiritVisual
{
    internal const string Resource = "Fenvelor.Art.UpkeepSpiritV001", ModelPath = "assets/fenvelor/blender/upkeepspiritv001/upkeepspiritv001.prefab", ModelName = "UpkeepSpiritModel", MalletName = "ImplementPivot", LanternName = "LanternPivot";
    internal const float Height = .917f, CapsuleHeight = 2f, CapsuleRadius = .5f;
    internal static GameObject Model() => EmbeddedArt.Asset<GameObject>(Resource, ModelPath);
    internal static void Apply(GameObject prefab)
    {
        var source = Model(); var collider = prefab.GetComponent<CapsuleCollider>();
        // Apply throws rather than leave a half-converted prefab when the model, capsule collider
        // or Character is missing.
        if (source == null || collider == null || prefab.GetComponent<Character>() == null) throw new InvalidOperationException("Hallmender model/native body unavailable.");
        // Native LOD groups and renderers are switched off before the model is added, so these
        // loops never touch the new model's renderers.
        foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false; renderer.forceRenderingOff = true;
        }
        var model = Object.Instantiate(source, prefab.transform, false); model.name = ModelName;
        // All mesh vertices are taken into the source root's space to measure the model's unscaled
        // vertical extent.
        var vertices = source.GetComponentsInChildren<MeshFilter>().SelectMany(m => m.sharedMesh.vertices.Select(v => source.transform.InverseTransformPoint(m.transform.TransformPoint(v)))).ToArray();
        // Example: a collider height of 2 and a mesh spanning y 0 to 2 give a target height of
        // 1.834 and a scale of 0.917.
        float bottom = vertices.Min(v => v.y), top = vertices.Max(v => v.y), height = collider.height * Height, scale = height / (top - bottom);
        // The scaled mesh bottom sits half the target height below the collider centre. With
        // centre y 1 in the example above, the offset is 1 - 0.917 = 0.083.
        model.transform.localScale = Vector3.one * scale; model.transform.localPosition = Vector3.up * (collider.center.y - height * .5f - bottom * scale);
        // Every model child takes the prefab's layer, so the whole model shares the body's layer.
        foreach (var child in model.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = prefab.layer;
        prefab.AddComponent<FarmSpiritSway>().Initialize(model.transform, collider.center);
    }
}
