/*
 * Draws a fishing line and a float from the spirit's rod tip to its cast spot while the stored
 * state shows it casting, and hides the slack line renderer meanwhile. Update rereads the state
 * every 0.2 s through Target, builds the line and float on first use, and animates them each
 * frame. Everything is hidden when the local player is over 60 m away or the spirit is dead or
 * invalid. An execution order of 100 makes this run after scripts at the default order in each
 * frame.
 */
using Fenvelor.Farming;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenvelor.Fishing;

[DefaultExecutionOrder(100)]
internal sealed class FishingCastingVisual : MonoBehaviour
{
    private FishingSpirit spirit;
    private Character character;
    private Material material;
    private LineRenderer line;
    private Transform bobber, tip;
    private Renderer slack;
    /// <summary>
    /// Unscaled time of the next state read; casting and target keep the last result between reads.
    /// </summary>
    private float nextRead;
    private bool casting;
    private Vector3 target;

    private void Awake()
    {
        spirit = GetComponent<FishingSpirit>();
        character = GetComponent<Character>();
        tip = FishingSpiritVisual.Tip(transform);
        slack = FishingSpiritVisual.Slack(transform);
    }

    private void Update()
    {
        if (!Player.m_localPlayer || !spirit || !spirit.View || !spirit.View.IsValid() ||
            !character || character.IsDead() ||
            (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > 3600f)
        {
            casting = false;
            Show(false);
            return;
        }

        if (Time.unscaledTime >= nextRead)
        {
            nextRead = Time.unscaledTime + .2f;
            casting = Target(spirit.State, out target);
        }

        if (!casting)
        {
            Show(false);
            return;
        }

        // Create is tried again each frame until the shader is found.
        if (!line && !Create())
        {
            return;
        }

        Show(true); Draw(tip ? tip.position : character.GetCenterPoint(), target, Time.time);
    }

    internal static bool Target(FishingState state, out Vector3 point)
    {
        point = Vector3.zero; FishingState.Job job = state?.Current;
        // A line is shown only during the Cast phase of a Cast job, and only at a spot the census
        // accepts.
        if (job == null || state.Phase != FishingState.Step.Cast ||
            job.Kind != FishingState.Task.Cast) return false;
        point = job.Spot; return FarmCensus.Point(point).IsValid;
    }

    private bool Create()
    {
        Shader shader = Shader.Find("Sprites/Default");
        if (!shader)
        {
            return false;
        }

        material = new Material(shader) { name = "Fishing line", color = Color.white };
        GameObject leadHost = new("Fishing line");
        leadHost.transform.SetParent(transform, false);
        line = leadHost.AddComponent<LineRenderer>();
        line.sharedMaterial = material; line.useWorldSpace = true; line.positionCount = 12;
        line.widthMultiplier = .012f;
        line.startColor = new Color(.9f, .9f, .85f, .7f);
        line.endColor = new Color(.9f, .9f, .85f, .9f);
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.lightProbeUsage = LightProbeUsage.Off;
        line.reflectionProbeUsage = ReflectionProbeUsage.Off;

        GameObject host = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The sphere's colliders are removed so the float only draws.
        foreach (Collider existing in host.GetComponents<Collider>()) Destroy(existing);
        host.name = "Fishing float"; host.transform.SetParent(leadHost.transform, false);
        host.transform.localScale = Vector3.one * .14f;
        Renderer rendered = host.GetComponent<Renderer>();
        if (rendered)
        {
            rendered.sharedMaterial = new Material(shader)
            {
                color = new Color(.85f, .2f, .15f, 1f)
            };
            rendered.shadowCastingMode = ShadowCastingMode.Off;
        }

        bobber = host.transform;
        return true;
    }

    private void Draw(Vector3 origin, Vector3 end, float time)
    {
        // The float bobs between 0.01 and 0.09 above the spot, as 0.05 plus 0.04 times a sine of
        // time.
        end.y += .05f + .04f * Mathf.Sin(time * 2.3f);
        if (bobber)
        {
            bobber.position = end;
        }

        // Each of the 12 points is lerped from origin to end and lowered by a sine sag that is
        // zero at both ends; the point at ratio 5/11 sinks about 0.35.
        for (int index = 0; index < line.positionCount; index++)
        {
            float ratio = index / (float)(line.positionCount - 1);
            line.SetPosition(index, Vector3.Lerp(origin, end, ratio) +
                                    Vector3.down * (Mathf.Sin(ratio * Mathf.PI) * .35f));
        }
    }

    private void Show(bool visible)
    {
        if (line)
        {
            line.enabled = visible;
        }

        if (bobber)
        {
            bobber.gameObject.SetActive(visible);
        }
        // The slack renderer shows exactly when the cast line is hidden.
        if (slack) slack.enabled = !visible;
    }

    private void OnDisable()
    {
        // Disabling hides the line and float so they do not stay on screen.
        casting = false;
        Show(false);
    }

    private void OnDestroy()
    {
        // Destroys the material Create made for the line.
        if (material)
        {
            Destroy(material);
        }
    }
}
