/*
 * Animates the shrine's direct children whose names start with "Fragment ": each bobs and sways
 * about the local pose captured in Start. Lift and Yaw are static, so the same motion can be
 * computed from a time and a phase alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal sealed class FarmShrineMotion : MonoBehaviour
    {
        internal const string FragmentPrefix = "Fragment ";
        internal const float Bob = 0.02f;   // meters above the rest point
        internal const float Turn = 3f;     // sway to each side
        internal const float Period = 5.5f; // one full swing, in seconds
        /// <summary>
        /// Radians per second: 2π / 5.5 ≈ 1.14, so one Lift cycle takes 5.5 s.
        /// </summary>
        private const float Speed = 2f * Mathf.PI / Period;

        private Transform[] fragments;
        private Vector3[] rest;
        private Quaternion[] restRotation;
        private float[] phase;

        private void Start()
        {
            List<Transform> found = new List<Transform>();
            foreach (Transform child in transform)
                if (child.name.StartsWith(FragmentPrefix, StringComparison.Ordinal)) found.Add(child);
            fragments = found.ToArray();
            rest = fragments.Select(f => f.localPosition).ToArray();
            restRotation = fragments.Select(f => f.localRotation).ToArray();
            // Each fragment's phase is 1.7 rad after the one before, so fragments move out of
            // step.
            phase = fragments.Select((f, i) => i * 1.7f).ToArray();
        }

        internal static float Lift(float time, float phase) => Mathf.Sin(time * Speed + phase) * Bob;

        /// <summary>
        /// Halving the angle makes one sway take 11 s, twice the bob period, peaking at ±3 degrees.
        /// </summary>
        internal static float Yaw(float time, float phase) => Mathf.Sin((time * Speed + phase) * 0.5f) * Turn;

        private void LateUpdate()
        {
            if (fragments == null) return;
            float time = Time.time;
            for (int i = 0; i < fragments.Length; i++)
            {
                // Skips fragments destroyed since Start.
                if (!fragments[i]) continue;
                fragments[i].localPosition = rest[i] + Vector3.up * Lift(time, phase[i]);
                // The yaw is applied after the rest rotation, so each fragment turns about its own
                // local up axis.
                fragments[i].localRotation = restRotation[i] * Quaternion.Euler(0f, Yaw(time, phase[i]), 0f);
            }
        }
    }
}
