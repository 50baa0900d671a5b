/*
 * Animates a working mining spirit with a pickaxe swing and body lunge in LateUpdate. It also
 * draws amber wisps from the spirit to its dig or extraction point, with sparks at each strike.
 * Update reads the spirit's state every 0.2 s to choose a target and creates the line renderers
 * lazily. It hides everything when the spirit is dead or invalid or the local player is more than
 * 60 m away. All motion comes from Swing applied to Time.time, giving two strikes per second.
 */
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.Mining
{
    /// <summary>
    /// Order 100 makes Update and LateUpdate run after default-order components, so the lunge is
    /// applied after their changes to the model.
    /// </summary>
    [DefaultExecutionOrder(100)]
    internal sealed class MiningCastingVisual : MonoBehaviour
    {
        internal const float StrikesPerSecond = 2f;
        private MiningSpirit spirit; private Character character; private FarmSpiritSway sway; private Transform model, pickaxe;
        private Quaternion pickaxeRest; private Material material; private LineRenderer[] wisps, sparks; private Vector3[] sparkDirections;
        private float nextRead; private bool casting; private Vector3 target;
        private void Awake() { spirit = GetComponent<MiningSpirit>(); character = GetComponent<Character>(); sway = GetComponent<FarmSpiritSway>(); }
        private void Start()
        {
            model = transform.Find("MiningSpiritModel"); pickaxe = model ? model.Find("ImplementPivot") : null;
            if (pickaxe) pickaxeRest = pickaxe.localRotation;
        }
        /// <summary>
        /// A swing of 0 gives -30 degrees and a full swing of 1 gives 55 degrees.
        /// </summary>
        internal static float PickaxeAngle(float swing) { return Mathf.Lerp(-30f, 55f, swing); }
        /// <summary>
        /// Negative sine halves are clamped to 0, and the sixth power sharpens each pulse. At time
        /// 0.125 the sine is 1 and the swing is 1. At 0.25 and over the rest of each 0.5 s cycle
        /// the swing is 0.
        /// </summary>
        internal static float Swing(float time) { return Mathf.Pow(Mathf.Max(0f, Mathf.Sin(time * Mathf.PI * 2f * StrikesPerSecond)), 6f); }
        private void Update()
        {
            if (!Player.m_localPlayer || !spirit || !spirit.View || !spirit.View.IsValid() || !character || character.IsDead() || (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > 3600f) { casting = false; Show(false); return; }
            // The target is refreshed five times a second and kept fixed between reads.
            if (Time.unscaledTime >= nextRead) { nextRead = Time.unscaledTime + .2f; casting = Target(spirit.State, out target); }
            if (!casting) { Show(false); return; }
            // If Create fails because the shader is missing, nothing is drawn and it is tried
            // again next frame.
            if (wisps == null && !Create()) return;
            Show(true); Draw(character.GetCenterPoint(), target, Time.time);
        }
        internal static bool Target(MiningState state, out Vector3 point)
        {
            point = Vector3.zero; MiningState.Job job = state != null ? state.Current : null; if (job == null) return false;
            // During Extract the beam aims at the job centre. During Dig it aims there only while
            // a cut is in its Digging stage.
            if (state.Phase == MiningState.Step.Extract && MiningExcavation.IsSection(job.Section)) { point = job.Center; return FarmCensus.Point(point).IsValid; }
            if (state.Phase != MiningState.Step.Dig || !MiningExcavation.IsCut(job.Section) || job.Stage != MiningState.Stage.Digging) return false;
            // The point is dropped onto the terrain height when the heightmap has one. Otherwise
            // the job's own height is used.
            float height; point = new Vector3(job.Center.x, Heightmap.GetHeight(job.Center, out height) ? height : job.Center.y, job.Center.z);
            return FarmCensus.Point(point).IsValid;
        }
        private void LateUpdate()
        {
            if (pickaxe) pickaxe.localRotation = casting ? pickaxeRest * Quaternion.AngleAxis(PickaxeAngle(Swing(Time.time)), Vector3.right) : pickaxeRest;
            if (!casting || !model || !sway || !sway.isActiveAndEnabled) return;
            // The direction is flattened to the horizontal in local space. It falls back to
            // forward when the target is almost straight above or below.
            float swing = Swing(Time.time); Vector3 direction = transform.InverseTransformDirection(target - transform.position); direction.y = 0;
            direction = direction.sqrMagnitude > .01f ? direction.normalized : Vector3.forward;
            // At full swing the model dips 0.14 and leans 0.10 toward the target, tilting 22
            // degrees about the horizontal axis across that direction.
            model.localPosition += (Vector3.down * .14f + direction * .10f) * swing;
            model.localRotation = Quaternion.AngleAxis(22f * swing, Vector3.Cross(Vector3.up, direction)) * model.localRotation;
        }
        private bool Create()
        {
            Shader shader = Shader.Find("Sprites/Default"); if (!shader) return false;
            material = new Material(shader) { name = "Mining casting wisps", color = Color.white }; Color tint = MiningSpiritVisual.Tint;
            wisps = new LineRenderer[3]; for (int i = 0; i < wisps.Length; i++) wisps[i] = Line("Amber casting wisp", 20, .026f, new Color(tint.r, tint.g, tint.b, .10f), new Color(tint.r, tint.g, tint.b, .75f));
            sparks = new LineRenderer[5]; sparkDirections = new Vector3[sparks.Length];
            // The five sparks fan out 72 degrees apart, starting at 0.4 rad, and the 0.9 y
            // component tilts each one upward.
            for (int i = 0; i < sparks.Length; i++) { sparks[i] = Line("Mining spark", 2, .035f, new Color(1f, .95f, .70f, .95f), new Color(tint.r, tint.g * .7f, .1f, 0f)); float angle = i * Mathf.PI * 2f / sparks.Length + .4f; sparkDirections[i] = new Vector3(Mathf.Cos(angle), .9f, Mathf.Sin(angle)).normalized; }
            return true;
        }
        private LineRenderer Line(string name, int points, float width, Color start, Color end)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(transform, false); LineRenderer line = go.AddComponent<LineRenderer>(); line.sharedMaterial = material;
            line.useWorldSpace = true; line.positionCount = points; line.widthMultiplier = width; line.startColor = start; line.endColor = end;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return line;
        }
        private void Draw(Vector3 origin, Vector3 end, float time)
        {
            float swing = Swing(time); Vector3 direction = (end - origin).normalized; Vector3 side = Vector3.Cross(direction, Vector3.up).normalized;
            // If the beam is nearly vertical, the cross product with up collapses, so a fixed
            // right vector is used as the side axis.
            if (side.sqrMagnitude < .1f) side = Vector3.right; Vector3 lift = Vector3.Cross(side, direction).normalized;
            for (int w = 0; w < wisps.Length; w++)
            {
                wisps[w].widthMultiplier = .026f * (1f + swing * 1.4f);
                for (int p = 0; p < wisps[w].positionCount; p++)
                {
                    // Each wisp is a helix around the beam, offset by a third of a turn from the
                    // others and scrolling with time.
                    float t = p / (float)(wisps[w].positionCount - 1), phase = t * Mathf.PI * 3f - time * 5f + w * Mathf.PI * 2f / wisps.Length;
                    // The radius is zero at both ends and up to 0.14 in the middle, shrinking to
                    // 0.06 at the peak of a strike.
                    float radius = Mathf.Sin(t * Mathf.PI) * (.14f - .08f * swing);
                    wisps[w].SetPosition(p, Vector3.Lerp(origin, end, t) + (side * Mathf.Sin(phase) + lift * Mathf.Cos(phase)) * radius);
                }
            }
            // Sparks show only near a strike peak, and their length grows from 0.25 toward 0.6
            // with the swing.
            bool flash = swing > .35f;
            for (int s = 0; s < sparks.Length; s++)
            {
                sparks[s].enabled = flash;
                if (flash) { float length = .25f + .35f * swing; sparks[s].SetPosition(0, end + sparkDirections[s] * .08f); sparks[s].SetPosition(1, end + sparkDirections[s] * length); }
            }
        }
        /// <summary>
        /// Show(true) turns on only the wisps. Sparks are switched per frame by Draw.
        /// </summary>
        private void Show(bool visible) { if (wisps != null) foreach (LineRenderer line in wisps) if (line) line.enabled = visible; if (!visible && sparks != null) foreach (LineRenderer line in sparks) if (line) line.enabled = false; }
        private void OnDisable() { casting = false; Show(false); }
        /// <summary>
        /// The material is created at runtime, so it is destroyed here. The line objects are
        /// children and go with the spirit.
        /// </summary>
        private void OnDestroy() { if (material) Destroy(material); }
    }
}
