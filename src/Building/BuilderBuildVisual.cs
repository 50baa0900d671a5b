/*
 * Plays a finished piece's place effect for a local player within 60 m whenever the spirit's built
 * count rises, finding the piece through the state's last target.
 */
using UnityEngine;

namespace Fenvelor.Building;

/// <summary>Build sound and effect at the finished placement.</summary>
internal sealed class BuilderBuildVisual : MonoBehaviour
{
    private const float Reach = 60f;
    private BuilderSpirit spirit;
    private float nextRead;
    /// <summary>
    /// Starts at -1, so the first read only records the current count and plays nothing.
    /// </summary>
    private int seen = -1;

    private void Awake() { spirit = GetComponent<BuilderSpirit>(); }

    private void Update()
    {
        // The state is polled every 0.2 s of unscaled time rather than every frame.
        if (Time.unscaledTime < nextRead) return;
        nextRead = Time.unscaledTime + 0.2f;
        BuilderState state = spirit ? spirit.State : null;
        if (state == null) return;
        bool newPlacement = seen >= 0 && state.Built > seen;
        seen = state.Built;
        // The count is stored before the distance check, so a rise seen while out of range is not
        // replayed later.
        if (!newPlacement || !Player.m_localPlayer || (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > Reach * Reach) return;
        GameObject piece = ZNetScene.instance ? ZNetScene.instance.FindInstance(state.LastTarget) : null;
        Piece completed = piece ? piece.GetComponent<Piece>() : null;
        if (completed)
            completed.m_placeEffect.Create(completed.transform.position, completed.transform.rotation, completed.transform);
    }
}
