/*
 * Draws three animated strands from the character's center to a planting spot while that
 * character's saved planting action is in its casting stage. Update first hides everything unless
 * the local player, a valid network view and a living character are present within 60 m. It then
 * rereads the recovery record on a timer and caches the result in casting and target. Create
 * lazily builds the line renderers and their shared material on the first frame that needs them.
 * After that, Draw rewrites the strand points every frame and Show toggles them.
 */
using Fenvelor.Farming;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenvelor.Planting;

// Pure presentation for a verified planting action. It never changes casting,
// planting, or inventory.
internal sealed class PlantCastingVisual : MonoBehaviour
{
    private FarmSpirit spirit;
    private Character character;
    private Material material;
    private LineRenderer[] wisps;
    /// <summary>
    /// Unscaled time of the next record read, so the reread timer is unaffected by Time.timeScale.
    /// </summary>
    private float nextRead;
    private bool casting;
    /// <summary>
    /// Cached between reads so the frames in between keep drawing toward the same point.
    /// </summary>
    private Vector3 target;

    private void Awake()
    {
        this.spirit = this.GetComponent<FarmSpirit>();
        this.character = this.GetComponent<Character>();
    }

    private void Update()
    {
        if (!Player.m_localPlayer || !this.spirit || !this.spirit.View ||
            !this.spirit.View.IsValid() || !this.character || this.character.IsDead() ||
            Vector3.Distance(Player.m_localPlayer.transform.position,
                this.transform.position) > 60f)
        {
            this.Show(false);
            return;
        }

        // The saved planting action is reread at 5 Hz; this path only reads.
        if (Time.unscaledTime >= this.nextRead)
        {
            this.nextRead = Time.unscaledTime + 0.2f;
            // Cleared before the checks so any failed condition below leaves the wisps hidden
            // until the next read.
            this.casting = false;
            var zdo = FarmRecoveryRecord.Find(this.spirit);
            var state = FarmRecoveryRecord.Read(zdo);
            if (state != null && ZNet.instance &&
                !FarmWorkerInventory.IsOpen(zdo, ZNet.instance.GetTime().Ticks) &&
                PlantState.TryRead(state.Planting, out var action) &&
                action.Stage == PlantState.Step.Casting)
            {
                if (action.Kind == PlantState.Job.Plant ||
                    action.Kind == PlantState.Job.Pick ||
                    action.Kind == PlantState.Job.Tree)
                {
                    // The strands aim 0.35 m above the stored plant position.
                    this.target = action.PlantPosition + Vector3.up * 0.35f;
                    this.casting = FarmCensus.Point(this.target).IsValid;
                }
            }
        }

        if (!this.casting)
        {
            this.Show(false);
            return;
        }

        // Create returns false only when the shader is missing; wisps then stay null and creation
        // is retried next frame.
        if (this.wisps == null && !this.Create()) return;
        this.Show(true);
        this.Draw(this.character.GetCenterPoint(), this.target, Time.time);
    }

    private bool Create()
    {
        var shader = Shader.Find("Sprites/Default");
        if (!shader) return false;
        this.material = new Material(shader) { name = "Plant casting wisps", color = Color.white };
        this.wisps = new LineRenderer[3];
        for (int i = 0; i < this.wisps.Length; i++)
        {
            var wisp = new GameObject("Green casting wisp");
            wisp.transform.SetParent(this.transform, false);
            var line = wisp.AddComponent<LineRenderer>();
            line.sharedMaterial = this.material;
            line.useWorldSpace = true;
            line.positionCount = 20;
            line.widthMultiplier = 0.023f;
            // The tint depends on whether the spirit's own ZDO counts as a tree; the strand fades
            // from alpha 0.08 at the character to 0.65 at the target.
            var color = PlantTwinVisual.Color(this.spirit && this.spirit.View &&
                PlantTwins.IsTree(this.spirit.View.GetZDO()));
            line.startColor = new Color(color.r, color.g, color.b, 0.08f);
            line.endColor = new Color(color.r, color.g, color.b, 0.65f);
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = LightProbeUsage.Off;
            line.reflectionProbeUsage = ReflectionProbeUsage.Off;
            this.wisps[i] = line;
        }
        return true;
    }

    private void Draw(Vector3 origin, Vector3 end, float time)
    {
        var direction = (end - origin).normalized;
        var side = Vector3.Cross(direction, Vector3.up).normalized;
        // A vertical beam makes the cross product with up nearly zero, so a fixed horizontal axis
        // is used instead.
        if (side.sqrMagnitude < .1f) side = Vector3.right;
        var up = Vector3.Cross(side, direction).normalized;

        for (int w = 0; w < this.wisps.Length; w++)
        {
            for (int i = 0; i < this.wisps[w].positionCount; i++)
            {
                // With 20 points, t runs from 0 at i = 0 to 1 at i = 19.
                var t = (float)i / (this.wisps[w].positionCount - 1);
                // Each strand is offset by an equal share of a full turn. The
                // endpoints taper to zero radius.
                var phase = t * Mathf.PI * 3f - time * 4f +
                    w * Mathf.PI * 2f / this.wisps.Length;
                // The radius peaks at 0.13 m halfway along, where sin(π/2) = 1.
                var radius = Mathf.Sin(t * Mathf.PI) * .13f;
                var point = Vector3.Lerp(origin, end, t) +
                    (side * Mathf.Sin(phase) + up * Mathf.Cos(phase)) * radius;
                this.wisps[w].SetPosition(i, point);
            }
        }
    }

    private void Show(bool visible)
    {
        // Before Create has run there is nothing to toggle.
        if (this.wisps == null) return;
        foreach (var wisp in this.wisps) if (wisp) wisp.enabled = visible;
    }

    private void OnDisable()
    {
        // Re-enabling stays hidden until the next timed read sets casting again.
        this.casting = false;
        this.Show(false);
    }

    private void OnDestroy()
    {
        // The material was made with new Material, so it is freed here; the strand objects are
        // children and go with this GameObject.
        if (this.material) Object.Destroy(this.material);
    }
}
