/*
 * Animates a shrine's fragment children around their rest poses. Start collects the direct
 * children whose names begin with the prefix and records each one's rest position, rotation and
 * phase. LateUpdate then sets every pose as its rest pose plus an offset from Lift and Yaw, so the
 * motion never accumulates.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Farming;

/// <summary>Gently bobs and turns the shrine's fragment children around their rest poses,
/// each with its own phase.</summary>
internal sealed class FarmShrineMotion : MonoBehaviour
{
    /// <summary>The fragments are the holder's children, and only they move.</summary>
    internal const string FragmentPrefix = "Fragment ";
    /// <summary>
    /// Lift amplitude is in local units, yaw amplitude in degrees, and the cycle length in seconds.
    /// </summary>
    internal const float Bob = .02f, Turn = 3f, Period = 5.5f;
    private Transform[] fragments;
    private Vector3[] rest;
    private Quaternion[] restRotation;
    private float[] phase;

    private void Start()
    {
        var found = new System.Collections.Generic.List<Transform>();
        foreach (Transform child in transform)
            if (child.name.StartsWith(FragmentPrefix, StringComparison.Ordinal)) found.Add(child);
        fragments = found.ToArray();
        rest = fragments.Select(f => f.localPosition).ToArray();
        restRotation = fragments.Select(f => f.localRotation).ToArray();
        // Phases are 1.7 rad apart, so fragment 2 starts at 3.4.
        phase = fragments.Select((f, index) => index * 1.7f).ToArray();
    }

    internal static float Lift(float time, float phase) =>
        Mathf.Sin(time * (2f * Mathf.PI / Period) + phase) * Bob;

    /// <summary>
    /// Runs at half the angular rate of Lift, so a full turn cycle takes 11 s.
    /// </summary>
    internal static float Yaw(float time, float phase) =>
        Mathf.Sin((time * (2f * Mathf.PI / Period) + phase) * .5f) * Turn;

    private void LateUpdate()
    {
        // Nothing moves before Start has run.
        if (fragments == null) return;
        float time = Time.time;
        for (int index = 0; index < fragments.Length; index++)
            if (fragments[index])
            {
                fragments[index].localPosition = rest[index] + Vector3.up * Lift(time, phase[index]);
                fragments[index].localRotation = restRotation[index]
                    * Quaternion.Euler(0f, Yaw(time, phase[index]), 0f);
            }
    }
}
