using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Building;

// The math placing a blueprint leans on.
internal static class BlueprintMath
{
    /// <summary>
    /// Known false pins a node at zero and stops it lending support. Needs false pins it at Fixed,
    /// and Grounded pins it at its material's Max. Solve changes only the remaining nodes.
    /// </summary>
    internal sealed class Node
    {
        internal PlanSupport.Material Material;
        internal bool Known = true;
        internal bool Needs;
        internal bool Supports;
        internal bool Grounded;
        internal float Fixed;
        internal Vector3 Com;
        internal readonly List<PlanSupport.Contact> External = new List<PlanSupport.Contact>();
        internal readonly List<Link> Links = new List<Link>();
    }

    /// <summary>
    /// Other is an index into the same node list that is passed to Solve.
    /// </summary>
    internal struct Link
    {
        internal int Other;
        internal float Distance;
        internal Vector3 Point;
    }

    // The length of a link: to the other piece's centre of mass, or to its position when
    // that is nearer, unless the caller forces the former.
    internal static float Distance(Vector3 com, Vector3 otherCom, Vector3 otherAt, bool forceCorrect)
    {
        // The 0.1 added to both keeps a link from having zero length, so coincident points give
        // 0.1.
        float toCom = Vector3.Distance(com, otherCom) + 0.1f;
        float toAt = Vector3.Distance(com, otherAt) + 0.1f;
        // This is written as a negated less-than, so a tie or a NaN falls to the centre-of-mass
        // distance.
        return !(toAt < toCom) || forceCorrect ? toCom : toAt;
    }

    // The fixed point of each piece's support, found by repeated passes. Pieces are visited
    // lowest first, so support reaching a piece from below is already counted when the pieces
    // above it are visited; the passes repeat because a piece's value only grows as its
    // neighbours' do.
    internal static float[] Solve(IList<Node> nodes, Func<int, Link, Vector3> point = null)
    {
        var s = new float[nodes.Count];
        Vector3 C(int i, Link l) => point != null ? point(i, l) : l.Point;

        for (int i = 0; i < nodes.Count; i++)
        {
            var n = nodes[i];
            s[i] = !n.Known ? 0f : !n.Needs ? n.Fixed : n.Grounded ? n.Material.Max : 0f;
        }

        var order = new int[nodes.Count];
        var mass = new float[nodes.Count];
        for (int i = 0; i < nodes.Count; i++) { order[i] = i; mass[i] = nodes[i].Com.y; }
        // Sorting the heights carries order along with them, so order lists the nodes lowest
        // first.
        Array.Sort(mass, order);

        // Values only ever climb and each is capped by its material, so the passes settle;
        // the cap bounds them for large clusters and clusters with no ground to draw on.
        var external = new List<PlanSupport.Contact>();
        // The cap is the node count plus eight, never over 2000: 10 nodes allow 18 passes, and
        // 5000 allow 2000.
        for (int pass = 0, cap = Math.Min(nodes.Count + 8, 2000); pass < cap; pass++)
        {
            bool changed = false;
            foreach (int i in order)
            {
                var n = nodes[i];
                if (!n.Known || !n.Needs || n.Grounded) continue;
                // One list is reused for every node on every pass. It holds the node's own
                // contacts plus one for each neighbour that helps.
                external.Clear();
                external.AddRange(n.External);
                foreach (var l in n.Links)
                {
                    var o = nodes[l.Other];
                    // Only neighbours that can support and already hold some support contribute.
                    if (!o.Known || !o.Supports || s[l.Other] <= 0f) continue;
                    // This reads values already raised earlier in the same pass, so support can
                    // climb a stack within one pass.
                    external.Add(new PlanSupport.Contact { Support = s[l.Other], Distance = l.Distance, Point = C(i, l) });
                }
                float next = PlanSupport.Combine(n.Material, n.Com, external, false);
                // Strictly greater, past a little float noise: equality is settled, and a
                // noise-sized rise each pass is not, and would run to the cap for nothing.
                if (next <= s[i] + 0.001f) continue;
                s[i] = next;
                changed = true;
            }
            if (!changed) break;
        }
        return s;
    }

    // Whether a piece would stand: known, and either needing no support or holding at least
    // its material's minimum.
    internal static bool Ready(Node node, float value) =>
        node.Known && (!node.Needs || value >= node.Material.Min);

    // The box in place: where it was centred, turned through the same amount.
    internal static PlanSupport.Bound Move(PlanSupport.Bound local, Vector3 at, Quaternion rotation) =>
        new PlanSupport.Bound { Center = at + rotation * local.Center, Half = local.Half, Rotation = rotation * local.Rotation };

    // The point on the box nearest another point, through its own axes.
    internal static Vector3 Closest(PlanSupport.Bound box, Vector3 point)
    {
        var r = box.Rotation;
        // The conjugate undoes the rotation only when it has unit length, so box rotations are
        // expected to be normalised.
        var p = new Quaternion(-r.x, -r.y, -r.z, r.w) * (point - box.Center);
        // A point already inside the box comes back unchanged.
        p = new Vector3(Mathf.Clamp(p.x, -box.Half.x, box.Half.x), Mathf.Clamp(p.y, -box.Half.y, box.Half.y),
            Mathf.Clamp(p.z, -box.Half.z, box.Half.z));
        return box.Center + box.Rotation * p;
    }

    // How far the box reaches along each world axis from its own centre, so a turned box is
    // measured by its true extent rather than taken for an axis-aligned one.
    internal static Vector3 Reach(PlanSupport.Bound box)
    {
        var r = box.Rotation;
        var fx = r * new Vector3(box.Half.x, 0f, 0f);
        var fy = r * new Vector3(0f, box.Half.y, 0f);
        var fz = r * new Vector3(0f, 0f, box.Half.z);
        // Summing the absolute parts bounds a turned box. Half extents (1, 1, 1) turned 45 degrees
        // about y reach about 1.414 along x and z.
        return new Vector3(
            Mathf.Abs(fx.x) + Mathf.Abs(fy.x) + Mathf.Abs(fz.x),
            Mathf.Abs(fx.y) + Mathf.Abs(fy.y) + Mathf.Abs(fz.y),
            Mathf.Abs(fx.z) + Mathf.Abs(fy.z) + Mathf.Abs(fz.z));
    }

    // Whether two boxes touch at all: a quick check on their world-axis reach, then the
    // fifteen separating axes, the three facing ways of each box and the nine edge pairs.
    internal static bool Overlap(PlanSupport.Bound a, PlanSupport.Bound b)
    {
        var ra = Reach(a);
        var rb = Reach(b);
        var d = b.Center - a.Center;
        // Passing this check only means the boxes may touch, while being apart on any world axis
        // settles it.
        if (Mathf.Abs(d.x) > ra.x + rb.x || Mathf.Abs(d.y) > ra.y + rb.y || Mathf.Abs(d.z) > ra.z + rb.z) return false;

        var ax = new[] { a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward };
        var bx = new[] { b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward };

        bool Apart(Vector3 axis)
        {
            // Parallel edges give a near-zero cross product, which is skipped rather than taken as
            // separating, since the face axes already cover that case.
            if (axis.sqrMagnitude < 1e-8f) return false;
            float ea = Mathf.Abs(Vector3.Dot(ax[0], axis)) * a.Half.x + Mathf.Abs(Vector3.Dot(ax[1], axis)) * a.Half.y +
                       Mathf.Abs(Vector3.Dot(ax[2], axis)) * a.Half.z;
            float eb = Mathf.Abs(Vector3.Dot(bx[0], axis)) * b.Half.x + Mathf.Abs(Vector3.Dot(bx[1], axis)) * b.Half.y +
                       Mathf.Abs(Vector3.Dot(bx[2], axis)) * b.Half.z;
            // The test is strictly greater, so boxes that only touch count as overlapping.
            return Mathf.Abs(Vector3.Dot(d, axis)) > ea + eb;
        }

        for (int i = 0; i < 3; i++)
            if (Apart(ax[i]) || Apart(bx[i])) return false;
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                if (Apart(Vector3.Cross(ax[i], bx[j]))) return false;
        return true;
    }
}
