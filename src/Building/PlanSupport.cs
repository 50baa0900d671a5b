using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Building
{
    /// <summary>The game's own support calculation, run for a piece that doesn't exist yet.</summary>
    internal static class PlanSupport
    {
        /// <summary>
        /// Per-material limits: Max is what a grounded piece gets, a piece below Min can't stand,
        /// and Horizontal and Vertical are the share of support lost per unit of distance.
        /// </summary>
        internal struct Material
        {
            internal float Max;
            internal float Min;
            internal float Horizontal;
            internal float Vertical;
        }

        internal struct Contact
        {
            internal float Support;
            internal float Distance;
            internal Vector3 Point;
        }

        internal struct Bound
        {
            internal Vector3 Center;
            internal Vector3 Half;
            internal Quaternion Rotation;
        }

        private static int mask;
        private static int plansMask;

        /// <summary>
        /// Zero means the mask has not been looked up yet.
        /// </summary>
        internal static int Mask => mask == 0 ? mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain") : mask;

        // The ordinary mask together with the layer plans sit on.
        private static int PlansMask => plansMask == 0 ? plansMask = Mask | LayerMask.GetMask(BuildPieceLayer) : plansMask;

        // The layer plans are put on.
        private const string BuildPieceLayer = "piece_nonsolid";

        /// <summary>
        /// Minus one means the layer has not been looked up yet.
        /// </summary>
        internal static int NonSolid => nonSolid < 0 ? nonSolid = LayerMask.NameToLayer(BuildPieceLayer) : nonSolid;

        private static int terrain = -1;

        private static int Terrain => terrain < 0 ? terrain = LayerMask.NameToLayer("terrain") : terrain;

        internal static Material Of(WearNTear.MaterialType type)
        {
            if (type == WearNTear.MaterialType.Wood)
                return new Material { Max = 100.0f, Min = 10.0f, Vertical = 0.125f, Horizontal = 0.2f };
            if (type == WearNTear.MaterialType.HardWood)
                return new Material { Max = 140.0f, Min = 10.0f, Vertical = 0.1f, Horizontal = 0.16666667f };
            if (type == WearNTear.MaterialType.Stone)
                return new Material { Max = 1000.0f, Min = 100.0f, Vertical = 0.125f, Horizontal = 1.0f };
            if (type == WearNTear.MaterialType.Iron)
                return new Material { Max = 1500.0f, Min = 20.0f, Vertical = 0.07692308f, Horizontal = 0.07692308f };
            if (type == WearNTear.MaterialType.Marble)
                return new Material { Max = 1500.0f, Min = 100.0f, Vertical = 0.125f, Horizontal = 0.5f };
            if (type == WearNTear.MaterialType.Ancient)
                return new Material { Max = 2000.0f, Min = 100.0f, Vertical = 0.1f, Horizontal = 0.33333334f };
            if (type == WearNTear.MaterialType.Magic)
                return new Material { Max = 5000.0f, Min = 100.0f, Vertical = 0.06666667f, Horizontal = 0.25f };
            if (type == WearNTear.MaterialType.ClothHanging)
                return new Material { Max = 1000.0f, Min = 100.0f, Vertical = 0.125f, Horizontal = 0.33333334f };
            if (type == WearNTear.MaterialType.Leather)
                return new Material { Max = 200.0f, Min = 10.0f, Vertical = 0.07692308f, Horizontal = 0.2f };

            // Any other material gets all zeros, so both Max and Min are zero.
            return new Material();
        }

        /// <summary>Whether a piece's wear asks for the support a plan is given.</summary>
        internal static bool Needs(WearNTear template)
        {
            return template && template.m_noSupportWear;
        }

        /// <summary>
        /// A piece whose wear asks for no support always stands; a wooden one needs at least 10.
        /// </summary>
        internal static bool Stands(WearNTear template, float support)
        {
            return !Needs(template) || support >= Of(template.m_materialType).Min;
        }

        /// <summary>
        /// Grounded gives Max at once, and no contacts give 0. Wood with a contact of 100 at
        /// distance 2 keeps 100 - 0.2 * 2 * 100 = 60 sideways, and 100 - 0.125 * 2 * 100 = 75 from
        /// straight below.
        /// </summary>
        internal static float Combine(Material m, Vector3 com, IList<Contact> touches, bool grounded)
        {
            if (grounded)
            {
                return m.Max;
            }

            float value = 0.0f;
            points.Clear();
            values.Clear();

            foreach (Contact touch in touches)
            {
                value = Mathf.Max(value, touch.Support - m.Horizontal * touch.Distance * touch.Support);

                // A contact 5 cm or more above the centre of mass keeps only its horizontal value
                // and joins no pair.
                if (touch.Point.y >= com.y + 0.05f)
                {
                    // Nothing is being held up by what is above it.
                    continue;
                }

                Vector3 toPoint = (touch.Point - com).normalized;
                if (toPoint.y < 0)
                {
                    // Which of the two values applies depends on the angle between the
                    // piece's top and the direction the support runs in: straight up is
                    // vertical support, and a sideways gap is just horizontal support.
                    float angle = Mathf.Acos(1.0f - Mathf.Abs(toPoint.y)) / (Mathf.PI * 0.5f);
                    // With toPoint.y = -1, acos(0) / (π/2) = 1 and the vertical rate applies in
                    // full; as y nears 0 the horizontal rate takes over.
                    float mixed = Mathf.Lerp(m.Horizontal, m.Vertical, angle);
                    value = Mathf.Max(value, touch.Support - mixed * touch.Distance * touch.Support);
                }

                points.Add(touch.Point);
                // Values for pairing always use the vertical rate, whatever the contact's angle.
                values.Add(touch.Support - m.Vertical * touch.Distance * touch.Support);
            }

            // Contacts are compared in the horizontal plane. Two that are 100° or more apart give
            // their average, and only when it beats the best so far.
            for (int first = 0; first < points.Count - 1; ++first)
            {
                Vector3 toFirst = points[first] - com;
                toFirst.y = 0;

                // Two supports spread far enough apart can be counted together.
                for (int second = first + 1; second < points.Count; ++second)
                {
                    float both = (values[first] + values[second]) * 0.5f;
                    if (both <= value)
                    {
                        continue;
                    }

                    Vector3 toSecond = points[second] - com;
                    toSecond.y = 0;
                    if (Vector3.Angle(toFirst, toSecond) >= 100.0f)
                    {
                        value = both;
                    }
                }
            }

            // Never more than the material's Max.
            return Mathf.Min(value, m.Max);
        }

        /// <summary>
        /// Triggers and colliders on rigid bodies never count, and disabled colliders count only
        /// when they are boxes.
        /// </summary>
        internal static List<Bound> Bounds(IEnumerable<Collider> colliders)
        {
            List<Bound> all = new();
            foreach (Collider collider in colliders)
            {
                if (!collider || collider.isTrigger || collider.attachedRigidbody)
                {
                    continue;
                }
                if (!collider.enabled && !(collider is BoxCollider))
                {
                    continue;
                }

                Bound bound;
                if (collider is BoxCollider box)
                {
                    Transform transform = box.transform;
                    Vector3 lossy = transform.lossyScale;
                    bound.Rotation = transform.rotation;
                    bound.Center = transform.position + transform.TransformVector(box.center);
                    // size is the full box, so this is a full extent until it is halved below.
                    bound.Half = new Vector3(lossy.x * box.size.x, lossy.y * box.size.y, lossy.z * box.size.z);
                }
                else
                {
                    // Other shapes use their world axis-aligned bounds, so they need no rotation.
                    bound.Rotation = Quaternion.identity;
                    bound.Center = collider.bounds.center;
                    bound.Half = collider.bounds.size;
                }

                // The game's test, a little wider on every side, halved for the overlap box.
                bound.Half = (bound.Half + Vector3.one * 0.3f) * 0.5f;
                // A box of size 2 x 1 x 2 at scale 1 ends up with half extents (2.3, 1.3, 2.3) *
                // 0.5 = (1.15, 0.65, 1.15).
                all.Add(bound);
            }

            return all;
        }

        internal static Vector3 Com(Transform at, WearNTear template)
        {
            // With no template, this is the position itself.
            return at.position + at.rotation * (template ? template.m_comOffset : Vector3.zero);
        }

        /// <param name="plans">Whether another plan counts as support.</param>
        /// <param name="self">The plan being measured, which must not count as its own support.</param>
        internal static float Measure(Transform at, ICollection<Collider> own, WearNTear template, bool plans, BuildPlan self = null)
        {
            // A piece that needs no support gets its material's Max, or 0 when there is no
            // template.
            if (!Needs(template))
            {
                return template ? Of(template.m_materialType).Max : 0.0f;
            }

            Material m = Of(template.m_materialType);
            Vector3 com = Com(at, template);

            // The lists are shared, so each call overwrites the contacts of the one before.
            contacts.Clear();
            bool grounded = Gather(Bounds(own), own, com, template, plans, self, contacts);

            return Combine(m, com, contacts, grounded);
        }

        /// <returns>Whether any of these bounds touches the ground, which the game counts as full support.</returns>
        internal static bool Gather(IEnumerable<Bound> bounds, ICollection<Collider> own, Vector3 com, WearNTear template, bool plans, BuildPlan self, List<Contact> into)
        {
            int mask = plans ? PlansMask : Mask;
            int plansLayer = PlanSupport.NonSolid;
            int groundLayer = Terrain;

            foreach (Bound bound in bounds)
            {
                // At most 128 colliders per bound are looked at, in a buffer shared by every call.
                int found = Physics.OverlapBoxNonAlloc(bound.Center, bound.Half, touching, bound.Rotation, mask);
                for (int index = 0; index < found; ++index)
                {
                    Collider hit = touching[index];
                    if (hit.attachedRigidbody || hit.isTrigger)
                    {
                        continue;
                    }
                    // A piece's own colliders never support it.
                    if (own != null && own.Contains(hit))
                    {
                        continue;
                    }

                    // The first ground hit ends the search. Contacts added before it don't matter,
                    // since grounded gives Max.
                    if (hit.gameObject.layer == groundLayer)
                    {
                        return true;
                    }

                    if (hit.gameObject.layer == plansLayer)
                    {
                        // A plan only counts as support once whatever it sits on is enough,
                        // which is what stops a stack of plans from holding itself up.
                        BuildPlan plan = plans ? hit.GetComponentInParent<BuildPlan>() : null;
                        if (plan && plan != self && plan.Supports)
                        {
                            into.Add(Touch(com, plan.Com, plan.transform.position, plan.Support, hit, template));
                        }

                        continue;
                    }

                    WearNTear wear = hit.GetComponentInParent<WearNTear>();
                    if (!wear)
                    {
                        // Anything solid that is not a piece counts as ground.
                        return true;
                    }
                    // A piece marked as not supporting is ignored.
                    if (!wear.m_supports)
                    {
                        continue;
                    }

                    into.Add(Touch(com, wear.GetCOM(), wear.transform.position, wear.GetSupport(), hit, template));
                }
            }

            return false;
        }

        private static Contact Touch(Vector3 com, Vector3 otherCom, Vector3 otherAt, float support, Collider collider, WearNTear template)
        {
            // Slightly further than the real distance, so that a contact right on the
            // boundary is never counted as taking the whole weight instead of a part of it.
            float distance = Vector3.Distance(com, otherCom) + 0.1f;
            float distanceToPosition = Vector3.Distance(com, otherAt) + 0.1f;
            // The shorter distance wins unless the piece forces the centre-of-mass one: centres 3
            // apart and positions 2 apart give 2.1 rather than 3.1.
            if (distanceToPosition < distance && !template.m_forceCorrectCOMCalculation)
            {
                distance = distanceToPosition;
            }

            return new Contact
            {
                Support = support,
                Distance = distance,
                Point = SupportPoint(com, otherCom, collider),
            };
        }

        /// <summary>Where on another piece its support is taken from.</summary>
        private static Vector3 SupportPoint(Vector3 com, Vector3 otherCom, Collider collider)
        {
            MeshCollider mesh = collider as MeshCollider;
            // When the downward ray finds nothing within 10 units, the midpoint of the two centres
            // of mass is used.
            if (mesh != null && !mesh.convex)
            {
                // A concave mesh collider can only be asked by ray.
                return mesh.Raycast(new Ray(com, Vector3.down), out RaycastHit hit, 10.0f) ? hit.point : (com + otherCom) * 0.5f;
            }

            // Other colliders give their point nearest the centre of mass.
            return collider.ClosestPoint(com);
        }

        private static readonly Collider[] touching = new Collider[128];
        private static readonly List<Contact> contacts = new();
        private static readonly List<Vector3> points = new();
        private static readonly List<float> values = new();
        private static int nonSolid = -1;
    }
}
