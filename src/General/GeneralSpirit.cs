/*
 * Drives a General's body in the world: it reads its shared state record, moves and heals it, and
 * starts interaction. FixedUpdate re-reads the record at most every 0.2 s and only parses it when
 * its data revision changes. Only the owner moves the body: it idles at the home dock when work is
 * off, holds still while pending or with its inventory open, and otherwise flies along a bent
 * curve toward the current focus, kept within 30 m of home. Wand use starts GeneralSelection for
 * linking stations. GeneralSpiritVisual scales an embedded model to fit the prefab's capsule.
 */
namespace Fenvelor.General;

using System;
using System.Linq;
using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.Hauling;

/// <summary>World body of one General.</summary>
internal sealed class GeneralSpirit : MonoBehaviour, Interactable
{
    internal const float Speed = 3f;
    internal ZNetView View;
    internal GeneralState State;
    internal ZDO Record;
    private Character character;
    private Rigidbody body;
    private float nextRead;
    /// <summary>
    /// Flight state: distance travelled along a curve of total length from start to end, bent by
    /// bend; yaw is the facing kept between frames.
    /// </summary>
    private float speed, distance, length, yaw;
    private Vector3 start, end, bend;
    private Vector3 idleVelocity;
    private bool flying;
    /// <summary>
    /// DataRevision of the record last parsed into State, so unchanged records are not read again.
    /// </summary>
    private uint revision;
    internal string WorkStatus => Status(State);
    internal static string Status(GeneralState s) => s == null ? "Waiting for home" :
        s.Enabled ? s.Status : GeneralJob.Active(s) ? "Finishing current action; Work OFF next" : "Work OFF";

    /// <summary>
    /// A short headline for the General list, short enough to fit beside the
    /// name: <see cref="Status"/> is the full sentence for the panel itself.
    /// </summary>
    internal static string Activity(GeneralState s) => s == null ? "Idle" : !s.Enabled
        ? (GeneralJob.Active(s) ? "Finishing current action" : "Idle (work off)")
        : s.Step switch
        {
            GeneralStep.Source or GeneralStep.Station or GeneralStep.Collect or GeneralStep.ReturnInputs => "Working",
            GeneralStep.Craft => "Crafting",
            GeneralStep.Deliver => "Going to a chest",
            GeneralStep.Recover or GeneralStep.Dropping => "Recovering items",
            GeneralStep.Dead => "Empty",
            _ when s.Status.StartsWith("Choose a task", StringComparison.Ordinal) => "Needs a task",
            _ when s.Status.StartsWith("Choose a destination", StringComparison.Ordinal) => "Needs an output",
            _ => "Idle",
        };
    /// <summary>
    /// 2 for a follower that has a Leader, 1 otherwise.
    /// </summary>
    internal int Number => State != null && State.Leader != Guid.Empty ? 2 : 1;

    private void Awake()
    {
        View = GetComponent<ZNetView>();
        character = GetComponent<Character>();
        body = GetComponent<Rigidbody>();
        // Heal first runs after 1 s and then every 10 s; OnDestroy cancels it.
        InvokeRepeating(nameof(Heal), 1f, 10f);
    }

    private void Start()
    {
        var eye = transform.Find("GeneralEye");
        if (character && eye) character.m_head = character.m_eye = eye;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    { if (hold || user != Player.m_localPlayer) return false; GeneralPanel.Open(this); return true; }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    { if (user != Player.m_localPlayer || !FarmCommandWand.IsWand(item)) return false;
      if (!user.IsItemEquiped(item)) user.EquipItem(item);
      FarmCommandWand.Clear();
      // Opens station linking at slot 0 only when the spirit's record can be read.
      if (GeneralRecord.Read(GeneralRecord.For(this)) is { } s) GeneralSelection.Begin(this, s, 0, GeneralNetwork.Action.LinkStation, GeneralPort.Station);
      return true; }

    private void Heal()
    {
        if (!View || !View.IsValid() || !View.IsOwner() || !ZNet.instance || !EnvMan.instance ||
            !character || character.IsDead()) return;
        long now = GeneralNetwork.Now;
        // Elapsed time comes from the timestamp stored on the ZDO; with no stored timestamp it
        // defaults to now, so the first call heals for zero elapsed time.
        var zdo = View.GetZDO(); long last = zdo.GetLong("fenvelor.spirit.healedAt", now);
        zdo.Set("fenvelor.spirit.healedAt", now);
        // The tick difference is divided by 10,000,000 to get seconds; 100,000,000 ticks gives
        // 10.0 s.
        float amount = FarmSpirit.HealingAmount(character.GetHealth(), character.GetMaxHealth(), (now - last) / 10_000_000d, EnvMan.instance.m_dayLengthSec);
        if (amount > 0f) character.Heal(amount, false);
    }

    private void FixedUpdate()
    {
        if (!View || !View.IsValid() || !character || character.IsDead() || !ZNet.instance) return;
        if (Time.unscaledTime >= nextRead) { nextRead = Time.unscaledTime + .2f;
            if (Record is null || !Record.IsValid()) Record = GeneralRecord.For(this);
            if (Record is not null && (State is null || revision != Record.DataRevision)) { State = GeneralRecord.Read(Record); revision = Record.DataRevision; }
        }
        if (State == null || !State.Alive || !View.IsOwner() || !body) return;
        if (!State.Enabled && !GeneralJob.Active(State))
        {
            flying = false; speed = 0f;
            Vector3 dock = GeneralStations.WorkPoint(State.Home.Resolve(), State.Home.Position);
            // The dock is offset by a per-worker post position, so idle Generals sharing a home do
            // not stack.
            PostWork.IdleAtPost(character, body, View, dock - PostWork.Home(Vector3.zero, State.Worker), State.Worker,
                                3f, ref idleVelocity, ref yaw);
            return;
        }
        // A pending General, or one whose inventory is open, waits where it is.
        if (State.Pending || FarmWorkerInventory.IsOpen(Record, GeneralNetwork.Now))
        { flying = false; speed = 0f; return; }
        var focus = State.Step == GeneralStep.Configure ? null : State.Focus;
        // Chests and drop points use the ZDO's live position, or the stored one, raised 0.65 m;
        // other focuses use the station work point; with no focus the target is the home work
        // point.
        Vector3 target = focus switch { { Port: GeneralPort.Chest or GeneralPort.Drop } => (focus.ResolveZdo()?.GetPosition() ?? focus.Position) + Vector3.up * .65f,
            not null => GeneralStations.WorkPoint(focus.Resolve(), focus.Position), _ => GeneralStations.WorkPoint(State.Home.Resolve(), State.Home.Position) };
        target = Clamp(target);
        bool busy = focus != null;
        // 12.25 is 3.5 squared, so an idle General more than 3.5 m from its home point flies back.
        bool returning = !busy && (transform.position - target).sqrMagnitude > 12.25f;
        if (IdleGrace.Settling(View.GetZDO().m_uid, busy) && returning)
        { flying = false; speed = 0f; return; }
        Vector3 point;
        if (busy || returning)
        {
            // A new curve starts when the target moved more than 0.2 m (0.04 squared). The side
            // bend is 10% of the distance capped at 1.2 m, with the side picked by seed parity,
            // plus 0.25 m up; an 8 m trip bends 0.8 m. Length is measured over 20 segments.
            if (!flying || (end - target).sqrMagnitude > .04f) { flying = true; start = transform.position; end = target; distance = 0f;
                Vector3 axis = Vector3.Cross((end - start).normalized, Vector3.up); uint seed = FarmSpiritTravel.MotionSeed(State.Worker) ^ (uint)State.Revision;
                bend = axis * Mathf.Min(1.2f, Vector3.Distance(start, end) * .1f) * ((seed & 1) == 0 ? -1f : 1f) + Vector3.up * .25f;
                length = 0f; Vector3 previous = start;
                for (int i = 1; i <= 20; i++) { var p = HaulerSpirit.Curve(start, end, bend, i / 20f); length += Vector3.Distance(previous, p); previous = p; }
                length = Mathf.Max(.01f, length); }
            // Ease into flight and slow down when arriving.
            float remaining = Math.Max(0f, length - distance);
            // Accelerates at 12 m/s² up to Speed, and caps speed at sqrt(24 × remaining) to brake
            // near the end: 0.1 m left allows about 1.55 m/s. Progress advances at least 0.08 m/s
            // so the flight always finishes.
            speed = Mathf.MoveTowards(speed, Mathf.Min(Speed, Mathf.Sqrt(2f * 12f * remaining)), 12f * Time.fixedDeltaTime);
            distance = Math.Min(length, distance + Math.Max(.08f, speed) * Time.fixedDeltaTime);
            point = HaulerSpirit.Curve(start, end, bend, distance / length);
        }
        else { flying = false; speed = 0f; if (FarmSpiritTravel.IdleResting(ZNet.instance.GetTimeSeconds(), State.Worker)) return;
            Vector3 offset = FarmSpiritTravel.IdleTarget(Vector3.zero, 30f, ZNet.instance.GetTimeSeconds(), State.Worker);
            // Near home it drifts around the target by 30%, 20% and 30% of a 30 m idle offset,
            // smoothed by SmoothDamp.
            point = Vector3.SmoothDamp(transform.position, target + new Vector3(offset.x * 0.3f, offset.y * 0.2f, offset.z * 0.3f), ref idleVelocity, 0.28f, 3.5f, Time.fixedDeltaTime); }
        point = Clamp(point);
        // Keeps the body at least 0.38 m above the ground; a point still outside the home sphere
        // skips this frame's move.
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(point, out float ground)) point.y = Mathf.Max(point.y, ground + 0.38f);
        if (!State.Inside(point)) return;
        FarmSpiritTravel.FaceTarget(character, body, point, ref yaw, Time.fixedDeltaTime);
        body.position = point;
        // Writes position and rotation to the ZDO so other clients see the movement.
        transform.position = point; View.GetZDO().SetPosition(point); View.GetZDO().SetRotation(body.rotation);
    }

    private Vector3 Clamp(Vector3 p)
    {
        var home = State.Home.Position;
        // Pulls any point back to at most 30 m from home.
        return home + Vector3.ClampMagnitude(p - home, 30f);
    }
    private void OnDestroy() => CancelInvoke();
}

internal static class GeneralSpiritVisual
{
    internal const string Resource = "Fenvelor.Art.GeneralSpiritV011";
    internal const string ModelPath = "assets/fenvelor/blender/generalspiritv011/generalspiritv011.prefab";
    internal const string ModelName = "GeneralSpiritVisual";

    internal static GameObject Model() => EmbeddedArt.Asset<GameObject>(Resource, ModelPath);

    /// <summary>
    /// Throws when the prefab lacks a capsule or Character. Model vertices are gathered in the
    /// model root's space; the model is scaled so its height equals the capsule's and shifted so
    /// its lowest vertex sits at the capsule bottom. For example, a 2 m model on a 1 m capsule
    /// centred at 0.5 gets scale 0.5 and local y 0 when minY is 0.
    /// </summary>
    internal static void Apply(GameObject prefab)
    {
        var source = Model();
        var capsule = prefab.GetComponent<CapsuleCollider>();
        if (!capsule || !prefab.GetComponent<Character>())
            throw new InvalidOperationException("General model/native body unavailable.");
        var body = UnityEngine.Object.Instantiate(source, prefab.transform, false);
        body.name = ModelName;
        var vertices = source.GetComponentsInChildren<MeshFilter>()
            .SelectMany(m => m.sharedMesh.vertices.Select(v => source.transform.InverseTransformPoint(m.transform.TransformPoint(v)))).ToArray();
        float minY = vertices.Min(v => v.y), maxY = vertices.Max(v => v.y);
        float scale = capsule.height / (maxY - minY);
        body.transform.localScale = Vector3.one * scale;
        body.transform.localPosition = Vector3.up * (capsule.center.y - capsule.height * .5f - minY * scale);
        // Every model child takes the prefab's layer.
        foreach (var t in body.GetComponentsInChildren<Transform>(includeInactive: true)) t.gameObject.layer = prefab.layer;
        prefab.AddComponent<FarmSpiritSway>().Initialize(body.transform, capsule.center);
    }
}
