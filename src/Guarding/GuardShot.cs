using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Fenvelor.Guarding;

/// <summary>
/// A missile in flight: the projectile's own look homing on the target's
/// centre, moving on our own clock. The look is a clone of the real projectile
/// prefab (looks only - colliders, rigidbodies, sounds and scripts are stripped),
/// so a husk's arrow flies as an arrow and a sap clot as a clot.
/// </summary>
internal sealed class GuardShot : MonoBehaviour
{
    /// <summary>
    /// Flight time cap in seconds. When it runs out, the shot jumps to its goal and lands there.
    /// </summary>
    internal const float Life = 4f;

    private Character target;
    private Vector3 aim;
    private Vector3 offset;
    private float speed;
    private float wait;
    private float age;
    private Action<Vector3> landed;
    private GameObject look;

    internal static void Launch(GuardArms arms, Vector3 from, Character target, Vector3 aim,
        Action<Vector3> landed)
    {
        if (arms == null) return;
        // The looks are for clients. A dedicated server still runs the flight,
        // so the hit is where it looks to everyone.
        bool looks = !GUIManager.IsHeadless();
        // A headless server flies a single shot. Clients fly at least one, the first of them
        // carrying the hit.
        int shots = looks ? Mathf.Max(1, arms.Looks) : 1;
        for (int i = 0; i < shots; i++)
        {
            var go = new GameObject("Fenvelor shot");
            go.transform.position = from;
            var heading = aim - from;
            if (heading.sqrMagnitude > 0.0001f) go.transform.rotation = Quaternion.LookRotation(heading);
            var shot = go.AddComponent<GuardShot>();
            shot.target = target;
            shot.aim = aim;
            // Never slower than 15 units per second.
            shot.speed = Mathf.Max(15f, arms.Speed);
            // With three looks the waits are 0, 0.08 and 0.16 s.
            shot.wait = i * Stagger;
            // One damage per volley; the rest are looks, scattered around the aim.
            shot.landed = i == 0 ? landed : null;
            // Extra looks aim inside a 0.25-unit sphere around the target.
            shot.offset = i == 0 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * Scatter;
            shot.look = looks ? Look(arms.Projectile, go.transform) : null;
            // A delayed look stays hidden until its wait runs out.
            if (shot.look && shot.wait > 0) shot.look.SetActive(false);
        }
    }

    internal const float Stagger = 0.08f;
    internal const float Scatter = 0.25f;

    private void Update()
    {
        float dt = Time.deltaTime;
        if (wait > 0)
        {
            wait -= dt;
            if (wait > 0) return;
            if (look) look.SetActive(true);
        }
        // Home on the living target's centre; the hit lands where the shot
        // arrives, or where it is when its life runs out.
        if (target && !target.IsDead()) aim = target.GetCenterPoint();
        var goal = aim + offset;
        var mine = transform.position;
        var to = goal - mine;
        age += dt;
        float step = speed * dt;
        // Arrival means the goal is within this frame's step. At 15 units/s and 0.02 s that is 0.3
        // units.
        if (to.sqrMagnitude <= step * step || age >= Life)
        {
            transform.position = goal;
            // The callback is cleared before it runs, so a hit lands at most once. A throwing
            // callback is logged and the shot is still destroyed.
            var hit = landed;
            landed = null;
            try { hit?.Invoke(aim); } catch (Exception ex)
            {
                Logger.LogWarning($"Fenvelor guard: a shot's hit failed: {ex.Message}");
            }
            Destroy(gameObject);
            return;
        }
        transform.rotation = Quaternion.LookRotation(to);
        transform.position = mine + to.normalized * step;
    }

    // One stripped template per projectile prefab, shot looks cloned off it.
    private static readonly Dictionary<string, GameObject> looks = new();
    private static GameObject holder;

    /// <summary>
    /// A look with no engine code behind it: colliders, rigidbodies and joints
    /// go, ZNetViews go (a second instance of a net object is not wanted), and
    /// so do all scripts and audio sources. The renderers, trails and particle
    /// systems are what the shot is.
    /// </summary>
    internal static GameObject Look(GameObject prefab, Transform parent)
    {
        if (!prefab) return null;
        try
        {
            // Templates are keyed by prefab name and rebuilt when the holder is gone.
            if (!looks.TryGetValue(prefab.name, out var template) || holder == null || !holder)
                looks[prefab.name] = template = Template(prefab);
            // A prefab that failed once gives null here while the holder lives, with no retry.
            if (!template) return null;
            var go = GameObject.Instantiate(template, parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            return go;
        }
        catch (Exception ex)
        {
            looks[prefab.name] = null;
            Logger.LogWarning($"Fenvelor guard: no looks for the shot {prefab.name}: {ex.Message}");
            return null;
        }
    }

    private static GameObject Template(GameObject prefab)
    {
        if (!holder)
        {
            holder = new GameObject("Fenvelor shot looks");
            // Clones made under an inactive holder never wake, so their scripts are removed before
            // they run.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            // Cached templates were children of the old holder.
            looks.Clear();
        }
        var t = GameObject.Instantiate(prefab, holder.transform);
        // Keeps the prefab's name so shot clones carry it instead of the clone suffix.
        t.name = prefab.name;
        foreach (var mb in t.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb && mb is not ZNetView) UnityEngine.Object.DestroyImmediate(mb);
        foreach (var zdo in t.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(zdo);
        foreach (var c in t.GetComponentsInChildren<Component>(true))
        {
            // Joints go before rigidbodies, since a joint requires its rigidbody and Unity refuses
            // to remove a required component first.
            if (c is Joint || c is Collider || c is AudioSource) UnityEngine.Object.DestroyImmediate(c);
        }
        foreach (var rb in t.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
        return t;
    }
}
