/*
 * Overlays a serpent route on the large map: either the route recorded or set up by the
 * wand-selected serpent, or a saved route opened at a Cartography Table. Watch, ViewAtTable and
 * the clear methods set shared static selection state and call Invalidate, which wipes the live
 * instance's caches. LateUpdate drops selections that no longer hold and samples the route every
 * half second. Project turns world points into normalized map coordinates when the data changes,
 * and Draw redraws when the data, pan or zoom changes. Draw clips each segment to the visible map
 * rectangle and batches them into SerpentMapLines meshes.
 */
using Fenvelor.Farming;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Serpents
{
    // Client-local large-map projection. No minimap data enters the ZDO.
    internal sealed class SerpentMap : MonoBehaviour
    {
        /// <summary>
        /// Selection state is static so the menu-facing methods can set it without an instance;
        /// when a table route is set, LateUpdate uses it instead of the watched serpent.
        /// </summary>
        private static SerpentBody watched;
        private static SerpentMap instance;
        private static MapTable table;
        private static SerpentRoute tableRoute;
        private static string tableName;
        /// <summary>
        /// The ZNet the selection was made in; when ZNet.instance differs, LateUpdate drops both
        /// selections so nothing carries over to another session.
        /// </summary>
        private static ZNet contextWorld;

        internal static bool HasSelection { get { return watched != null; } }
        internal static void Watch(SerpentBody body)
        {
            // Selecting a serpent closes any table view.
            table = null; tableRoute = null;
            watched = body;
            contextWorld = ZNet.instance;
            Invalidate();
        }
        internal static void ClearSelection()
        {
            watched = null;
            Invalidate();
        }
        // Picking a saved route on a Cartography Table shows that openly
        // imported route without selecting a serpent or forging a wand route.
        internal static void ViewAtTable(SerpentRoute savedRoute, MapTable source,
            string name)
        {
            string reason;
            // Incomplete routes and tables the local player cannot access are rejected, and the
            // existing selection is then left as it was.
            if (savedRoute == null || !savedRoute.Complete(out reason) ||
                !SerpentCartography.Access(source, Player.m_localPlayer)) return;
            watched = null;
            table = source;
            // LateUpdate compares route to tableRoute by reference, so each accepted call here
            // forces a fresh projection.
            tableRoute = savedRoute.Clone();
            tableName = name;
            contextWorld = ZNet.instance;
            Invalidate();
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        }
        internal static void ClearTable()
        {
            table = null;
            tableRoute = null;
            Invalidate();
        }

        private static void Invalidate()
        {
            // Without a live instance this does nothing; the static selection is then picked up by
            // the next instance's first sample.
            if (!instance) return;
            instance.sampled = null; instance.record = null;
            instance.payload = null;
            instance.route = null;
            // nextSample 0 forces a fresh sample on the next LateUpdate, and hiding root keeps the
            // old route off screen until then.
            instance.nextSample = 0f; instance.dirty = true;
            if (instance.root) instance.root.SetActive(false);
        }

        private readonly List<SerpentMapLines> chunks = new List<SerpentMapLines>();
        private readonly List<Vector2> points = new List<Vector2>();
        /// <summary>
        /// 257 points over a full turn: the last one repeats the first position at 2π, closing the
        /// 3000 m circle with 256 segments.
        /// </summary>
        private readonly Vector2[] circle = new Vector2[257];
        private SerpentBody sampled;
        /// <summary>
        /// record, sampled and payload remember what the current route was read from, so the state
        /// is parsed again only when one of them changes.
        /// </summary>
        private ZDO record;
        private byte[] payload;
        private float nextSample;
        private SerpentRoute route;
        private bool draft, dirty;
        private GameObject root;
        private RawImage mapImage;
        private Text status, depotA, depotB;
        private Vector2 a, b;
        /// <summary>
        /// Last uv window and overlay rect; a change means the map was panned, zoomed or resized
        /// and every line must be re-placed.
        /// </summary>
        private Rect previousUv, previousRect;
        /// <summary>
        /// Index of the SerpentMapLines chunk being filled during the current Draw.
        /// </summary>
        private int chunkIndex;

        private void Awake() { instance = this; }

        private void LateUpdate()
        {
            Player localPlayer = Player.m_localPlayer;
            // Runs before the next check: clearing watched here makes that check short-circuit
            // before it reads a missing or dead localPlayer.
            if (contextWorld != ZNet.instance || !localPlayer ||
                localPlayer.IsDead()) { ClearSelection(); ClearTable(); contextWorld = ZNet.instance; }
            if (watched &&
                (!watched.View || !watched.View.IsValid() || watched.Character.IsDead() ||
                 !FarmCommandWand.IsWand(localPlayer.GetRightItem()))) ClearSelection();
            bool mapVisible = Minimap.instance && Minimap.instance.m_largeRoot &&
                Minimap.instance.m_largeRoot.activeInHierarchy;
            // A table view ends as soon as the large map closes or access to the table is lost.
            if (tableRoute != null && (!mapVisible ||
                !SerpentCartography.Access(table, localPlayer))) ClearTable();
            if (Jotunn.Managers.GUIManager.IsHeadless() || !Player.m_localPlayer ||
                !Minimap.instance || !Minimap.instance.m_largeRoot ||
                !Minimap.instance.m_largeRoot.activeInHierarchy) { if (root) root.SetActive(false); return; }
            Minimap map = Minimap.instance; if (!map.m_mapImageLarge) return;
            // Sampling runs every 0.5 s of unscaled time, while projection and drawing below run
            // each frame but only do work when flagged.
            if (Time.unscaledTime >= nextSample)
            {
                nextSample = Time.unscaledTime + 0.5f;
                if (tableRoute != null)
                {
                    // Reference check: each ViewAtTable call installs a new route object and
                    // triggers reprojection.
                    if (!ReferenceEquals(route, tableRoute))
                    {
                        route = tableRoute;
                        draft = false;
                        dirty = true;
                    }
                }
                else
                {
                    ZDO current = watched && watched.View && watched.View.IsValid() ?
                        watched.View.GetZDO() : null;
                    // The raw state array is fetched first, so the record is parsed only when the
                    // ZDO, the serpent or this array (compared by reference) differs from the last
                    // sample.
                    byte[] bytes = current?.GetByteArray("fenvelor.serpent.state.v1");
                    if (!ReferenceEquals(current, record) || sampled != watched || bytes != payload)
                    {
                        record = current; sampled = watched; payload = bytes;
                        // A draft under setup is shown in preference to the serpent's committed
                        // route.
                        SerpentState state = current == null ? null : SerpentRecord.Read(current); route = state?.Draft ?? state?.Route;
                        draft = state?.Draft != null; dirty = true;
                    }
                }
            }
            if (route == null) { if (root) root.SetActive(false); return; }
            // Rebuilds the overlay when none exists or when the map image object was replaced.
            if (!root || mapImage != map.m_mapImageLarge) Create(map.m_mapImageLarge);
            root.SetActive(true);
            if (dirty) Project(map);
            Rect rect = ((RectTransform)root.transform).rect;
            // Every line is placed in rect space through the current uv window, so a pan, zoom or
            // resize needs a full redraw even when the data has not changed.
            if (dirty || mapImage.uvRect != previousUv || rect != previousRect) { Draw(map, rect); previousUv = mapImage.uvRect; previousRect = rect; dirty = false; }
        }

        private void Create(RawImage image)
        {
            // Destroying the old root also destroys its line chunks, hence the list is cleared
            // with it.
            if (root) Destroy(root); chunks.Clear(); mapImage = image;
            // RectMask2D clips the labels and line meshes to the map image.
            root = new GameObject("Fenvelor serpent route map", typeof(RectTransform), typeof(RectMask2D));
            RectTransform t = root.transform as RectTransform; t.SetParent(image.transform, false);
            // Stretched over the image with the same pivot, so root's rect coordinates match the
            // image's own.
            t.anchorMin = Vector2.zero; t.anchorMax = Vector2.one; t.offsetMin = t.offsetMax = Vector2.zero; t.pivot = image.rectTransform.pivot;
            depotA = Label("A", 22); depotB = Label("B", 22);
            status = Label("", 18); status.alignment = TextAnchor.UpperCenter;
            status.rectTransform.anchorMin = status.rectTransform.anchorMax = new Vector2(.5f, 1f);
            status.rectTransform.pivot = new Vector2(.5f, 1f);
            // The status text sits centred, 42 units below the top edge, with room for its two
            // lines.
            status.rectTransform.anchoredPosition = new Vector2(0, -42f);
            status.rectTransform.sizeDelta = new Vector2(660f, 66f);
            dirty = true;
        }

        private Text Label(string value, int size)
        {
            Text text = FarmUI.Instance.CreateText(value, root.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero,
                FarmUI.Instance.AveriaSerif, size, new Color(.55f, .95f, 1f), true, Color.black, 35f, 32f, false).GetComponent<Text>();
            text.raycastTarget = false; text.alignment = TextAnchor.MiddleCenter; return text;
        }

        private static Vector2 MapPoint(Minimap map, Vector3 world)
        {
            // Draw treats the returned values as normalized map-image coordinates and maps them
            // into rect space.
            map.WorldToMapPoint(world, out float x, out float y); return new Vector2(x, y);
        }

        private void Project(Minimap map)
        {
            points.Clear();
            foreach (Vector3 point in route.Points) points.Add(MapPoint(map, point));
            a = MapPoint(map, route.A.Anchor);
            depotB.text = route.Recording ? "Recording" : "B";
            depotB.rectTransform.sizeDelta = new Vector2(route.Recording ? 125f : 35f, 32f);
            // While recording, B follows the latest recorded point instead of the B depot anchor;
            // with no points yet it falls back to the anchor.
            b = MapPoint(map, route.Recording && route.Points.Count > 0 ? route.Points[route.Points.Count - 1] : route.B.Anchor);
            for (int i = 0; i < circle.Length; i++)
            {
                // The step is 2π/256, so i = 64 gives π/2 and i = 256 returns to the starting
                // angle.
                float angle = i * (Mathf.PI * 2f / (circle.Length - 1));
                circle[i] = MapPoint(map, CirclePoint(route.A.Anchor, angle));
            }
            // The title is the saved name for a table view, otherwise a setup or route title,
            // followed by the distance summary.
            status.text = (tableRoute != null ? tableName : draft ? "Serpent route setup" :
                "Serpent route") + " — " + DistanceSummary(route.Length);
        }

        internal static Vector3 CirclePoint(Vector3 anchor, float angle)
        {
            // A point 3000 m from the anchor in the horizontal plane, at the anchor's own height.
            return anchor + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3000f;
        }

        internal static string DistanceSummary(double length)
        {
            // Example: a length of 1234.4 gives "1234 / 3000 m", then a line break and "1766 m
            // remaining · Circle: 3000 m radius"; any length above 3000 shows 0 remaining.
            double maximum = 3000d;
            return length.ToString("0", CultureInfo.InvariantCulture) + " / " +
                maximum.ToString("0", CultureInfo.InvariantCulture) + " m\n" +
                Math.Max(0d, maximum - length).ToString("0", CultureInfo.InvariantCulture) + " m remaining · Circle: " +
                maximum.ToString("0", CultureInfo.InvariantCulture) + " m radius";
        }

        private void Draw(Minimap map, Rect rect)
        {
            foreach (SerpentMapLines c in chunks) c.Segments.Clear();
            chunkIndex = 0;
            // origin is where uv (0,0) lands in the rect, and right and up are the rect offsets of
            // one uv unit, so a normalized point p is drawn at origin + right·p.x + up·p.y.
            Vector2 origin = LocalPoint(Vector2.zero, mapImage.uvRect, rect);
            Vector2 right = LocalPoint(Vector2.right, mapImage.uvRect, rect) - origin;
            Vector2 up = LocalPoint(Vector2.up, mapImage.uvRect, rect) - origin;
            // During pre-anchor construction show only endpoint guidance; the
            // full 3 km range does not exist until its center is fixed.
            bool anchored = !draft || route.Step != SerpentRoute.SetupStep.DepotA ||
                route.A.Structure != null;
            // The range circle is drawn faint at width 1.25, the route itself brighter at width
            // 2.5.
            for (int i = 1; anchored && i < circle.Length; i++)
                Add(origin + right * circle[i - 1].x + up * circle[i - 1].y,
                    origin + right * circle[i].x + up * circle[i].y, rect,
                    new Color(.5f, .85f, 1f, .42f), 1.25f);
            for (int i = 1; anchored && i < points.Count; i++)
                Add(origin + right * points[i - 1].x + up * points[i - 1].y,
                    origin + right * points[i].x + up * points[i].y, rect, new Color(.4f, 1f, 1f, .95f), 2.5f);
            Place(depotA, origin + right * a.x + up * a.y, rect, anchored);
            // The B label and marker appear only once the route is past the DepotA step.
            Place(depotB, origin + right * b.x + up * b.y, rect,
                route.Step != SerpentRoute.SetupStep.DepotA);
            // Without an A anchor there is no meaningful range boundary yet.
            if (anchored) Marker(origin + right * a.x + up * a.y, rect, new Color(.75f, 1f, 1f));
            if (route.Step != SerpentRoute.SetupStep.DepotA)
                Marker(origin + right * b.x + up * b.y, rect, new Color(1f, .82f, .3f));
            // Chunks left empty after an earlier, longer draw are hidden rather than destroyed,
            // and every chunk is flagged to rebuild its mesh.
            foreach (SerpentMapLines chunk in chunks) { chunk.gameObject.SetActive(chunk.Segments.Count != 0); chunk.SetVerticesDirty(); }
            // Moving the labels to last sibling keeps them rendered above line chunks created
            // after them.
            depotA.transform.SetAsLastSibling(); depotB.transform.SetAsLastSibling(); status.transform.SetAsLastSibling();
        }

        // UV units use image-space coordinates; draw within that visible window.
        internal static Vector2 LocalPoint(Vector2 normalized, Rect uv, Rect bounds)
        {
            // Example: with uv xMin 0.25 and width 0.5, and bounds xMin −100 and width 200, a
            // normalized x of 0.5 maps to −100 + (0.25/0.5)·200 = 0, and 0.25 maps to the left
            // edge −100.
            return new Vector2(bounds.xMin + (normalized.x - uv.xMin) / uv.width * bounds.width,
                bounds.yMin + (normalized.y - uv.yMin) / uv.height * bounds.height);
        }

        private void Marker(Vector2 position, Rect bounds, Color color)
        {
            // Four segments join points at radius 6 on the axes to form a diamond; the first runs
            // from (6,0) to (0,6).
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI * .5f, rotated = angle + Mathf.PI * .5f;
                Add(position + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 6f,
                    position + new Vector2(Mathf.Cos(rotated), Mathf.Sin(rotated)) * 6f, bounds, color, 2.5f);
            }
        }

        private static void Place(Text label, Vector2 position, Rect bounds, bool present)
        {
            // A label is hidden when it is not wanted or when its point lies outside the visible
            // map; otherwise it sits 20 units above the point.
            label.gameObject.SetActive(present && bounds.Contains(position));
            label.rectTransform.localPosition = new Vector3(position.x, position.y + 20f, 0f);
        }

        private void Add(Vector2 from, Vector2 to, Rect bounds, Color color, float width)
        {
            // Segments that are fully outside, non-finite or shorter than 0.01 after clipping are
            // dropped here.
            if (!Clip(bounds, ref from, ref to)) return;
            // Chunks are created only when needed and are reused on later draws.
            if (chunks.Count <= chunkIndex)
            {
                GameObject go = new GameObject("Serpent route lines", typeof(RectTransform), typeof(CanvasRenderer));
                RectTransform t = go.transform as RectTransform; t.SetParent(root.transform, false);
                t.anchorMin = Vector2.zero; t.anchorMax = Vector2.one; t.offsetMin = t.offsetMax = Vector2.zero; t.pivot = ((RectTransform)root.transform).pivot;
                SerpentMapLines line = go.AddComponent<SerpentMapLines>(); line.raycastTarget = false; chunks.Add(line);
            }
            chunks[chunkIndex].Segments.Add(new SerpentMapLines.Segment { A = from, B = to, Color = color, Width = width });
            // A chunk takes 7000 segments, 28000 vertices at four per segment, before filling
            // moves to the next chunk, well under the 65535 vertices a 16-bit-indexed mesh can
            // address.
            if (chunks[chunkIndex].Segments.Count >= 7000) chunkIndex++;
        }

        internal static bool Clip(Rect bounds, ref Vector2 from, ref Vector2 to)
        {
            if (!Finite(from) || !Finite(to)) return false;
            // low and high bound the visible part as fractions along from→to; each Edge call
            // narrows them against one side of bounds.
            float low = 0f, high = 1f, dx = to.x - from.x, dy = to.y - from.y;
            if (!Edge(-dx, from.x - bounds.xMin, ref low, ref high) ||
                !Edge(dx, bounds.xMax - from.x, ref low, ref high) ||
                !Edge(-dy, from.y - bounds.yMin, ref low, ref high) ||
                !Edge(dy, bounds.yMax - from.y, ref low, ref high)) return false;
            // Example: bounds x 0..10, y 0..10, from (−5,5) to (5,5): the left edge raises low to
            // 0.5, the others leave high at 1, so the result is (0,5) to (5,5).
            Vector2 begin = from + low * new Vector2(dx, dy), end = from + high * new Vector2(dx, dy);
            from = begin; to = end; return (end - begin).sqrMagnitude > .0001f;
        }
        // Liang-Barsky parametric clipping against one boundary. It rejects
        // edges parallel to and outside that boundary, tightening low/high only
        // for edges entering or leaving.
        private static bool Edge(float p, float q, ref float low, ref float high)
        {
            // A segment parallel to this boundary is kept only if its start lies on the inner side
            // (q ≥ 0).
            if (Mathf.Abs(p) < .000001f) return q >= 0f;
            float r = q / p;
            // p < 0 means the segment enters through this boundary and may raise low; p > 0 means
            // it leaves and may lower high; crossing past the other limit leaves nothing visible.
            if (p < 0f) { if (r > high) return false; if (r > low) low = r; }
            else { if (r < low) return false; if (r < high) high = r; }
            return true;
        }
        private static bool Finite(Vector2 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) &&
                !float.IsInfinity(p.x) && !float.IsInfinity(p.y);
        }

        private void OnDestroy()
        {
            if (root) Destroy(root);
            // Only the registered instance clears the static state, so destroying a second copy
            // leaves the live one's selection intact.
            if (instance == this)
            {
                instance = null;
                watched = null;
                table = null;
                tableRoute = null;
                contextWorld = null;
            }
        }
    }

    // Reusable batch of line segments drawn as quads.
    internal sealed class SerpentMapLines : MaskableGraphic
    {
        internal struct Segment { internal Vector2 A, B; internal Color Color; internal float Width; }
        internal readonly List<Segment> Segments = new List<Segment>();

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            foreach (Segment segment in Segments)
            {
                // Each segment becomes a quad of the given width, pushed half the width to each
                // side along the perpendicular; Add only stores segments longer than 0.01, so the
                // direction is defined.
                Vector2 direction = (segment.B - segment.A).normalized;
                Vector2 side = new Vector2(-direction.y, direction.x) * (segment.Width * .5f);
                int index = mesh.currentVertCount;
                mesh.AddVert(segment.A - side, segment.Color, Vector2.zero);
                mesh.AddVert(segment.A + side, segment.Color, Vector2.zero);
                mesh.AddVert(segment.B + side, segment.Color, Vector2.zero);
                mesh.AddVert(segment.B - side, segment.Color, Vector2.zero);
                // Two triangles cover the corners in order A−side, A+side, B+side, B−side.
                mesh.AddTriangle(index, index + 1, index + 2);
                mesh.AddTriangle(index, index + 2, index + 3);
            }
        }
    }
}
