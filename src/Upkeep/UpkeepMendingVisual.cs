/*
 * When the spirit's repair-plus-fuel count rises, plays the placement effect of the last target
 * piece, but only while the local player is within 60 units; it checks the state every 0.2
 * seconds.
 */
using UnityEngine;
namespace Fenvelor.Upkeep;
internal sealed class UpkeepMendingVisual : MonoBehaviour
{
    private const float Reach = 60f;
    private UpkeepSpirit spirit;
    private float nextRead;
    /// <summary>
    /// -1 means no baseline yet, so the first read only records the count and plays nothing.
    /// </summary>
    private int seen = -1;
    private void Awake()
    {
        spirit = GetComponent<UpkeepSpirit>();
    }
    private void Update()
    {
        if (Time.unscaledTime < nextRead)
            return;
        nextRead = Time.unscaledTime + .2f;
        UpkeepState state = spirit ? spirit.State : null;
        if (state == null)
            return;
        int repairs = state.Repaired + state.Fueled;
        // With seen at 4 and repairs at 5 this counts as a change; Reach is compared squared,
        // 3600.
        bool changed = seen >= 0 && repairs > seen;
        seen = repairs;
        if (!changed || !Player.m_localPlayer ||
            (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude > Reach * Reach)
            return;
        GameObject obj = ZNetScene.instance
            ? ZNetScene.instance.FindInstance(state.LastTarget)
            : null;
        Piece piece = obj ? obj.GetComponent<Piece>() : null;
        if (piece)
            piece.m_placeEffect.Create(piece.transform.position,
                                       piece.transform.rotation,
                                       null, 1f);
    }
}
