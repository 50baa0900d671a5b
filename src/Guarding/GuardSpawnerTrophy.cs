/*
 * Shows a spawner's fitted trophy floating above it, on clients that have a screen. Update reads
 * the trophy name from the spawner's ZDO twice a second and calls Show only when it changes. Show
 * replaces the holder object with a copy of the trophy's attach model, sized from its part bounds
 * and centred with Fit. After that, LateUpdate sets the holder's bob and turn each frame with
 * Place. A failed build removes the holder and logs a warning.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Guarding
{
    /// <summary>
    /// The trophy a spawner is fitted with, shown over it, turning slowly and bobbing. The
    /// trophy's attach model is copied under the "TrophyAnchor" node, or over the piece when
    /// there is no such node, centred and scaled to fit. Headless servers never run this.
    /// </summary>
    sealed class GuardSpawnerTrophy : MonoBehaviour
    {
        internal const string AnchorName = "TrophyAnchor";
        internal const string HolderName = "FenvelorTrophy";
        internal const float Sphere = 1f;
        /// <summary>
        /// The trophy's longest side aims for 0.8 m.
        /// </summary>
        internal const float Size = Sphere * 0.8f;
        /// <summary>The limits of the scale a trophy is fitted with.</summary>
        internal const float MinScale = 0.5f;
        internal const float MaxScale = 2f;
        /// <summary>Resting height over the piece when it has no anchor node.</summary>
        internal const float AnchorHeight = 3.4f;
        /// <summary>
        /// One full turn every 18 seconds; the bob is 3 cm high and lasts 5.5 s per cycle.
        /// </summary>
        internal const float TurnSeconds = 18f;
        internal const float Bob = 0.03f;
        internal const float Period = 5.5f;

        ZNetView view;
        Transform anchor;
        Transform holder;
        /// <summary>
        /// The last trophy name built. It starts empty, so no model exists until a trophy is set.
        /// </summary>
        string shown = "";
        float nextRead;
        float phase;
        bool screen;

        void Awake()
        {
            view = GetComponent<ZNetView>();
            screen = !GUIManager.IsHeadless();
            // Instance ID mod 628, times 0.01, gives 0 to 6.27 radians (about one full cycle), so
            // neighbouring spawners don't bob or turn in step.
            phase = (uint)GetInstanceID() % 628u * 0.01f;
        }

        static Transform Find(Transform root, string name)
        {
            // Searches inactive children too and returns the first match.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) if (child.name == name) return child;
            return null;
        }

        /// <summary>The scale that fits the bounds into Size, kept between MinScale and MaxScale and
        /// never past one metre, and the offset that centres them.</summary>
        internal static void Fit(Vector3 low, Vector3 high, out float scale, out Vector3 offset)
        {
            Vector3 size = high - low;
            float span = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // Example: a span of 0.4 m gives 0.8/0.4 = 2, at the top limit. A zero, NaN or
            // infinite span keeps scale 1.
            scale = span > 0.001f && !float.IsNaN(span) && !float.IsInfinity(span) ? Mathf.Clamp(Size / span, MinScale, MaxScale) : 1f;
            // Example: a span of 4 m gives 0.2, raised to 0.5, which is 2 m wide, so scale becomes
            // 1/4 = 0.25 to stay at one metre.
            if (span * scale > 1f) scale = 1f / span;
            // The centre of the bounds, negated and scaled, moves the model's middle onto the
            // holder's origin.
            offset = -(low + high) * 0.5f * scale;
            if (float.IsNaN(offset.x) || float.IsNaN(offset.y) || float.IsNaN(offset.z)) offset = Vector3.zero;
        }

        /// <summary>Slow turn and a small bob, both offset by the piece's own phase.</summary>
        internal static float Turn(float time, float phase) => (time / TurnSeconds * 360f + phase * Mathf.Rad2Deg) % 360f;
        internal static float Lift(float time, float phase) => Mathf.Sin(time * Mathf.PI * 2f / Period + phase) * Bob;

        void Update()
        {
            // Unscaled time keeps polling at 0.5 s whatever the game's time scale.
            if (!screen || Time.unscaledTime < nextRead) return;
            nextRead = Time.unscaledTime + 0.5f;
            if (!view || !view.IsValid() || !ObjectDB.instance) return;
            string trophy = GuardSpawner.Trophy(view.GetZDO());
            if (trophy == shown) return;
            shown = trophy;
            Show(trophy);
        }

        void Show(string trophy)
        {
            // The old model goes first, so clearing the trophy also clears it from view.
            if (holder)
            {
                Destroy(holder.gameObject);
                holder = null;
            }
            if (trophy.Length == 0) return;

            try
            {
                if (!anchor) anchor = Find(transform, AnchorName);
                GameObject owner = ObjectDB.instance.GetItemPrefab(trophy);
                GameObject attach = owner ? ItemStand.GetAttachPrefab(owner) : null;
                if (!attach) return;

                holder = new GameObject(HolderName).transform;
                // Kept inactive while built, so a half-placed model never renders.
                holder.gameObject.SetActive(false);
                holder.SetParent(anchor ? anchor : transform, false);
                GameObject piece = GuardWeaponVisual.Copy(owner, attach, holder, gameObject.layer);

                // Low starts at +max and high at −max, so the first corner sets both.
                Vector3 low = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), high = -low;
                bool any = false;
                foreach (GuardWeaponPose.Part part in GuardWeaponVisual.Parts(piece.transform, holder))
                {
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // Bits 0, 1 and 2 of corner pick min or max on x, y and z, covering all
                        // eight box corners, each mapped through part.ToHand.
                        Vector3 point = part.ToHand.MultiplyPoint3x4(new Vector3((corner & 1) == 0 ? part.Min.x : part.Max.x, (corner & 2) == 0 ? part.Min.y : part.Max.y, (corner & 4) == 0 ? part.Min.z : part.Max.z));
                        low = Vector3.Min(low, point);
                        high = Vector3.Max(high, point);
                        any = true;
                    }
                }
                // A model with no measurable parts is discarded.
                if (!any)
                {
                    Destroy(holder.gameObject);
                    holder = null;
                    return;
                }

                Fit(low, high, out float scale, out Vector3 correction);
                // Fit's offset already includes the scale; dividing by scale restores unscaled
                // units for the piece's position, while the holder carries the scale.
                piece.transform.localPosition += correction / scale;
                float under = holder.parent.lossyScale.x;
                // Divides out the parent's world x-scale so the chosen scale holds in world terms;
                // a parent at 2 with scale 1 gives local 0.5.
                holder.localScale = Vector3.one * (under > 0.001f ? scale / under : scale);
                // Placed before activation, so the first visible frame is already in position.
                Place();
                holder.gameObject.SetActive(true);
            }
            catch (Exception error)
            {
                if (holder)
                {
                    Destroy(holder.gameObject);
                    holder = null;
                }
                Jotunn.Logger.LogWarning("Fenvelor guard: the trophy " + trophy + " can't be shown over its spawner: " + error.Message);
            }
        }

        void Place()
        {
            // With no anchor node, the holder rests 3.4 m above the piece, plus the bob.
            holder.localPosition = (anchor ? Vector3.zero : Vector3.up * AnchorHeight) + Vector3.up * Lift(Time.time, phase);
            holder.localRotation = Quaternion.AngleAxis(Turn(Time.time, phase), Vector3.up);
        }

        void LateUpdate()
        {
            if (holder) Place();
        }
    }
}
