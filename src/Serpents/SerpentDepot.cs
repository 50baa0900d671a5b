/*
 * Registers a buildable serpent depot that can only be placed over deep enough water, and builds
 * its mesh from code. Start hooks prefab registration and a Harmony postfix on placement; Register
 * configures and adds the piece once. Each live depot gives its ZDO a GUID, which route links
 * store with a position and uid hint so later lookups can find the same depot again. Depots can be
 * named through a text prompt, and their model bobs and tilts with the waves on clients that draw
 * graphics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.Serpents
{
    sealed class SerpentDepot : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// IdentityKey and NameKey are ZDO keys: one holds the depot's GUID and the other holds its
        /// player-given name.
        /// </summary>
        internal const string Name = "Fenvelor_SerpentDepot", IdentityKey = "fenvelor.serpent.depot", NameKey = "fenvelor.depot.name.v1";
        internal ZNetView View { get; private set; }
        internal static bool Ready { get; private set; }
        internal const float MinimumDepth = .75f;
        /// <summary>
        /// Compared with ZDO.GetPrefab in Eligible, so it must be the same stable hash of the piece
        /// name.
        /// </summary>
        private static readonly int Prefab = StringExtensionMethods.GetStableHashCode(Name);
        private static Harmony harmony;
        private Transform model;
        /// <summary>
        /// Smoothed vertical offset of the model from the piece's own height, carried between
        /// frames.
        /// </summary>
        private float ride;

        internal static void Start()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            harmony = new Harmony("com.calnotro.fenvelor.serpentdepot");
            // The postfix runs after vanilla placement checks, so Placement can only add a depth
            // rule on top of them.
            harmony.Patch(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"), postfix: new HarmonyMethod(typeof(SerpentDepot), nameof(Placement)));
        }
        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            harmony?.UnpatchSelf();
            harmony = null;
        }
        private static void Register()
        {
            // Unsubscribes first, so registration runs at most once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                CustomPiece piece = new CustomPiece(Name, "wood_pole", new PieceConfig
                {
                    Name = "Serpent depot", PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor", Enabled = true,
                    Description = "A stop for tamed sea serpents, built on the water. Record a serpent's route between two depots; chests within 30 m of each send or receive its cargo.",
                    Requirements = new[] { new RequirementConfig("Wood", 20, 0, true), new RequirementConfig("Iron", 6, 0, true), new RequirementConfig("Chain", 4, 0, true) }
                });
                Configure(piece.PiecePrefab);
                if (!PieceManager.Instance.AddPiece(piece)) throw new InvalidOperationException("Serpent depot registration failed");
                // Ready stays false if configuring the prefab or adding the piece throws.
                Ready = true;
            }
            catch (Exception error) { Ready = false; Jotunn.Logger.LogError("Serpent depot unavailable: " + error); }
        }
        internal static void Configure(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            WearNTear wear = prefab.GetComponent<WearNTear>();
            ZNetView view = prefab.GetComponent<ZNetView>();
            // The flags below change these three components, so a base prefab missing any of them
            // is rejected rather than half-configured.
            if (!piece || !wear || !view) throw new InvalidOperationException("Native depot building contracts missing");
            piece.m_waterPiece = true;
            piece.m_noInWater = false;
            piece.m_groundOnly = piece.m_groundPiece = piece.m_cultivatedGroundOnly = false;
            piece.m_clipEverything = piece.m_noClipping = true;
            piece.m_notOnWood = piece.m_notOnTiltingSurface = false;
            wear.m_noSupportWear = wear.m_noRoofWear = wear.m_supports = false;
            view.m_persistent = true;
            while (prefab.transform.childCount > 0) UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(0).gameObject);
            Farming.BlenderPieceVisual.Install(prefab, Farming.BlenderPieceVisual.SerpentDepot);
            if (!prefab.GetComponent<SerpentDepot>()) prefab.AddComponent<SerpentDepot>();
        }
        internal static Material[] Materials()
        {
            Material[] accepted = FarmUpgradeRegistration.Asset<GameObject>(0, "visual.prefab").GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials).Where(m => m).Distinct().ToArray();
            // First throws if any of the four materials is missing. The order matters because
            // SerpentDepotArt.Build gives materials[i] to part i: timber, stone, bronze, inlay.
            return new[] { accepted.First(m => m.name.Contains("TimberAndRope")), accepted.First(m => m.name.Contains("FarmStone")), accepted.First(m => m.name.Contains("AgedBronze")), accepted.First(m => m.name.Contains("FarmInlay")) };
        }
        private void Awake()
        {
            View = GetComponent<ZNetView>();
            // Sets an identity at once and checks it again every second, because only the owner
            // may write it and ownership can move to this client later.
            if (View && View.IsValid()) { EnsureIdentity(); InvokeRepeating(nameof(EnsureIdentity), 1f, 1f); }
            // Headless servers keep model null, so Update returns at once and does no wave work
            // there.
            if (View && View.IsValid() && !GUIManager.IsHeadless() && transform.childCount > 0) model = transform.GetChild(0);
        }
        private void Update()
        {
            if (!model || !ZoneSystem.instance) return;
            Vector3 here = transform.position;
            here.y = ZoneSystem.instance.m_waterLevel - .1f;
            float surface = Floating.GetLiquidLevel(here, 1f, LiquidType.Water);
            // GetLiquidLevel answers -9999 or lower when no water is found, so the model is left
            // where it is.
            if (surface <= -9999f) return;
            float px = Floating.GetLiquidLevel(here + Vector3.right * .9f, 1f, LiquidType.Water), pz = Floating.GetLiquidLevel(here + Vector3.forward * .9f, 1f, LiquidType.Water);
            // Moves the model toward the water surface at a rate of four per second. The offset is
            // clamped to -2..4 m so a bad reading cannot throw it far away.
            ride = Mathf.Lerp(ride, Mathf.Clamp(surface - transform.position.y, -2f, 4f), Mathf.Clamp01(Time.deltaTime * 4f));
            model.localPosition = Vector3.up * ride;
            if (px <= -9999f || pz <= -9999f) return;
            // The slope comes from two samples 0.9 m along x and z. For example, a surface 0.09 m
            // lower on +x gives (0.09, 0.9, 0), which is about 5.7° of lean.
            Vector3 tilt = new Vector3(surface - px, .9f, surface - pz).normalized;
            // Caps the lean at 12° before it is blended into the piece's own rotation.
            Quaternion target = Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, tilt), 12f);
            model.rotation = Quaternion.Slerp(model.rotation, target * transform.rotation, Mathf.Clamp01(Time.deltaTime * 3f));
        }
        private void EnsureIdentity()
        {
            // Writes a new 32-hex-digit GUID only if none is stored yet, so an existing identity
            // is never replaced.
            if (View && View.IsValid() && View.IsOwner() && Eligible(View.GetZDO()) && !Identity(View.GetZDO(), out _)) View.GetZDO().Set(IdentityKey, Guid.NewGuid().ToString("N"));
        }
        internal static bool Eligible(ZDO record) => record != null && record.IsValid() && record.GetPrefab() == Prefab;
        internal static bool Identity(ZDO record, out Guid id) => FarmStorage.Identity(record, IdentityKey, out id);
        /// <summary>
        /// Returns null for non-depot records, records without an identity, or player 0, so callers
        /// can treat null as "cannot link".
        /// </summary>
        internal static FarmStorageState.Link Link(ZDO record, long player)
        {
            return Eligible(record) && Identity(record, out Guid id) && player != 0L
                ? new FarmStorageState.Link { Chest = id, Hint = record.m_uid, Position = record.GetPosition(), Player = player, Prefab = Prefab }
                : null;
        }
        internal static ZDO Nearest(Vector3 position, float radius, Guid except, long player)
        {
            List<ZDO> records = new List<ZDO>();
            // Gives up with null if the census is not ready, instead of acting on a partial list.
            if (FarmCensus.CollectPrefab(position, radius, Prefab, records) != FarmCensus.State.Ready) return null;
            // Skips the depot whose id is except, then checks range, access and water again, and
            // picks the closest depot that passes.
            return records.Where(z => Eligible(z) && Identity(z, out Guid id) && id != except && SerpentRoute.Distance(position, z.GetPosition()) <= radius && FarmSettingsNetwork.HasAccess(z.GetPosition(), player) && WaterPosition(z.GetPosition())).OrderBy(z => SerpentRoute.Distance(position, z.GetPosition())).FirstOrDefault();
        }
        internal static string Named(ZDO record) => record?.GetString(NameKey, "") ?? "";
        internal static string Label(SerpentRoute.Depot end, string letter)
        {
            if (end?.Structure == null) return "Depot " + letter;
            ZDO record = ZDOMan.instance?.GetZDO(end.Structure.Hint);
            // The stored uid hint is trusted only if the record there still has the linked GUID;
            // otherwise the depot is searched for by position.
            if (!Eligible(record) || !Identity(record, out Guid id) || id != end.Structure.Chest) record = Resolve(end.Structure);
            string name = Named(record);
            return name.Length > 0 ? name : "Depot " + letter;
        }
        internal static string Say(string status, SerpentRoute route)
        {
            if (string.IsNullOrEmpty(status) || route == null) return status ?? "";
            foreach ((SerpentRoute.Depot end, string letter) in new[] { (route.A, "A"), (route.B, "B") })
            {
                string label = Label(end, letter);
                // Swaps the placeholder for a custom name in either capitalization. For example,
                // "Waiting at depot A" with A named "North Pier" becomes "Waiting at North Pier".
                if (label != "Depot " + letter) status = status.Replace("depot " + letter, label).Replace("Depot " + letter, label);
            }
            return status;
        }
        internal static void Ask(SerpentDepot depot)
        {
            // Names are limited to 24 characters; the Receiver writes the result back to this
            // depot's ZDO.
            if (depot && depot.View && depot.View.IsValid() && TextInput.instance) TextInput.instance.RequestText(new Receiver(depot.View), "Name this depot", 24);
        }
        internal static ZDO Resolve(FarmStorageState.Link link)
        {
            // Searches only 2 m around the stored position, so a depot that has moved farther than
            // that is not found.
            return link != null && link.Prefab == Prefab && link.Chest != Guid.Empty ? FarmStorage.Find(link.Position, 2f, IdentityKey, link.Chest, Prefab) : null;
        }
        /// <summary>
        /// Needs a known ground height, finite values and at least 0.75 m between water and ground.
        /// For example, water 30 and ground 29.3 gives 0.7, which is rejected.
        /// </summary>
        internal static bool DepthAllowed(bool known, float ground, float water) => known && !float.IsNaN(ground) && !float.IsInfinity(ground) && !float.IsNaN(water) && !float.IsInfinity(water) && water - ground >= MinimumDepth;
        internal static bool TryDepth(Vector3 position, out float depth)
        {
            depth = 0f;
            if (!ZoneSystem.instance || !SerpentBody.Finite(position)) return false;
            Vector3 surface = position;
            surface.y = ZoneSystem.instance.m_waterLevel - .1f;
            float water = Floating.GetLiquidLevel(surface, 0f, LiquidType.Water);
            // Fails when there is no water or no ground height, so callers never get a depth built
            // from sentinel values.
            if (water <= -9999f || !ZoneSystem.instance.GetGroundHeight(position, out float ground)) return false;
            depth = water - ground;
            return !float.IsNaN(depth) && !float.IsInfinity(depth);
        }
        /// <summary>
        /// Uses 0.5 m, looser than the 0.75 m placement rule, and also requires the position to be
        /// within 4 m of sea level.
        /// </summary>
        internal static bool WaterPosition(Vector3 position) => TryDepth(position, out float depth) && depth >= .5f && Mathf.Abs(position.y - ZoneSystem.instance.m_waterLevel) <= 4f;
        static void Placement(Player __instance)
        {
            GameObject ghost = __instance.m_placementGhost;
            if (!ghost || !ghost.activeSelf || !ghost.GetComponent<SerpentDepot>() || !ZoneSystem.instance) return;
            Vector3 position = ghost.transform.position;
            // Placement uses the fixed sea level rather than wave height, and also rejects ghosts
            // more than 0.5 m above or below it.
            if (!DepthAllowed(ZoneSystem.instance.GetGroundHeight(position, out float ground), ground, ZoneSystem.instance.m_waterLevel) || Mathf.Abs(position.y - ZoneSystem.instance.m_waterLevel) > .5f) __instance.m_placementStatus = Player.PlacementStatus.Invalid;
            // Only ever sets Invalid here; a depot that passes keeps whatever status vanilla
            // already set.
            __instance.SetPlacementGhostValid(__instance.m_placementStatus == Player.PlacementStatus.Valid);
        }
        string Given => View && View.IsValid() ? Named(View.GetZDO()) : "";
        public string GetHoverName() { return Given.Length > 0 ? Given : "Serpent depot"; }
        public string GetHoverText() { return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Configure"); }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player, on a single press, can open the panel on a real piece; ghosts
            // are refused.
            if (hold || user != Player.m_localPlayer || !View || !View.IsValid() || View.m_ghost) return false;
            SerpentDepotPanel.Open(this); return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public float GetHoverOffset() { return 1.6f; }
        sealed class Receiver : TextReceiver
        {
            private readonly ZNetView view;
            internal Receiver(ZNetView view) { this.view = view; }
            public string GetText() { return view && view.IsValid() ? Named(view.GetZDO()) : ""; }
            /// <summary>
            /// Claims ownership before writing, so this client is the one that updates the name.
            /// The text goes through ChestNames.Clean first.
            /// </summary>
            public void SetText(string text) { if (view && view.IsValid()) { view.ClaimOwnership(); view.GetZDO().Set(NameKey, Hauling.ChestNames.Clean(text)); } }
        }
    }
    /// <summary>
    /// Builds the depot mooring from cube primitives in four material groups, caching the combined
    /// meshes so every depot shares them.
    /// </summary>
    internal static class SerpentDepotArt
    {
        private static Mesh[] meshes;
        internal static GameObject Build(GameObject parent, Material[] materials)
        {
            // Exactly four non-null materials are needed, one for each mesh group built in
            // Geometry.
            if (materials == null || materials.Length != 4 || materials.Any(m => !m)) throw new ArgumentException("Four accepted depot materials required");
            // Meshes are built once and reused as shared meshes, so they must not be changed for
            // one depot alone.
            if (meshes == null) meshes = Geometry();
            GameObject root = new GameObject("Serpent depot mooring"); root.transform.SetParent(parent.transform, false); root.layer = parent.layer;
            string[] parts = { "Hewn float", "Stone keel and tablet", "Bronze bindings", "Lightning rune" };
            for (int i = 0; i < meshes.Length; i++)
            {
                GameObject part = new GameObject(parts[i]); part.transform.SetParent(root.transform, false); part.layer = parent.layer;
                part.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                part.AddComponent<MeshRenderer>().sharedMaterial = materials[i];
            }
            return root;
        }
        private static Mesh[] Geometry()
        {
            // Groups are wood (0), stone (1), bronze (2) and rune inlay (3), in the same order as
            // parts and materials in Build.
            List<CombineInstance>[] g = { new List<CombineInstance>(), new List<CombineInstance>(), new List<CombineInstance>(), new List<CombineInstance>() };
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f, b = (i + 1) * Mathf.PI / 4f;
                // Eight beams along the chords between 45° steps of a unit circle form an
                // octagonal float ring; each chord is about 0.765 m long.
                Beam(g[0], new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)), new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b)), .28f, .36f);
            }
            foreach (float z in new[] { -.42f, 0f, .42f }) Box(g[0], new Vector3(0f, .12f, z), new Vector3(1.6f, .16f, .25f));
            Box(g[1], new Vector3(0f, -.35f, 0f), new Vector3(.62f, .8f, .62f), Quaternion.Euler(0f, 45f, 0f));
            foreach (float side in new[] { -.32f, .32f })
            {
                // Posts lean from x = ±0.48 at the base to ±0.32 at 2 m high, with bronze bands at
                // three heights.
                Beam(g[0], new Vector3(side * 1.5f, .2f, 0f), new Vector3(side, 2f, 0f), .15f, .19f);
                foreach (float y in new[] { .43f, 1.08f, 1.88f }) Box(g[2], new Vector3(side, y, 0f), new Vector3(.19f, .09f, .24f));
            }
            Box(g[1], new Vector3(0f, 1.5f, 0f), new Vector3(.55f, .82f, .2f));
            Box(g[2], new Vector3(0f, 1.04f, 0f), new Vector3(.79f, .12f, .27f));
            Box(g[2], new Vector3(0f, 1.97f, 0f), new Vector3(.71f, .09f, .26f));
            foreach (float face in new[] { -.108f, .108f })
            {
                // The tablet is 0.2 m deep, so faces at ±0.108 sit just outside it. Three beams
                // join the four points into a zigzag on each side.
                Vector3[] rune = { new Vector3(.1f, 1.81f, face), new Vector3(-.13f, 1.5f, face), new Vector3(.09f, 1.5f, face), new Vector3(-.1f, 1.18f, face) };
                for (int i = 1; i < rune.Length; i++) Beam(g[3], rune[i - 1], rune[i], .042f, .016f);
            }
            Mesh[] output = new Mesh[g.Length];
            for (int i = 0; i < g.Length; i++)
            {
                output[i] = new Mesh { name = "Fenvelor serpent depot " + i };
                // Each group becomes one mesh with a single submesh, and the temporary cube copies
                // are destroyed once combined.
                output[i].CombineMeshes(g[i].ToArray(), true, true); output[i].RecalculateBounds();
                foreach (CombineInstance c in g[i]) UnityEngine.Object.DestroyImmediate(c.mesh);
            }
            return output;
        }
        /// <summary>
        /// Makes a box of the given width and depth whose height is the distance from a to b. It is
        /// centered between them and rotated so its up axis points from a to b.
        /// </summary>
        private static void Beam(List<CombineInstance> parts, Vector3 a, Vector3 b, float width, float depth) => Box(parts, (a + b) * .5f, new Vector3(width, (b - a).magnitude, depth), Quaternion.FromToRotation(Vector3.up, b - a));
        private static void Box(List<CombineInstance> parts, Vector3 position, Vector3 size, Quaternion? rotation = null)
        {
            GameObject shape = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Copies the cube mesh so its UVs can be edited without changing Unity's shared
            // primitive.
            Mesh mesh = UnityEngine.Object.Instantiate(shape.GetComponent<MeshFilter>().sharedMesh);
            Vector2[] uv = mesh.uv; Vector3[] normals = mesh.normals;
            for (int i = 0; i < uv.Length; i++)
            {
                // Picks the two box sizes that lie across each face from its normal, so texture
                // density follows real size: one texture repeat per 4 m, plus a small offset. A
                // 1.6 × 0.25 top face spans 0.4 × 0.0625 in UV.
                Vector2 face = Mathf.Abs(normals[i].y) > .5f ? new Vector2(size.x, size.z) : Mathf.Abs(normals[i].x) > .5f ? new Vector2(size.z, size.y) : new Vector2(size.x, size.y);
                uv[i] = new Vector2(.03f, .04f) + Vector2.Scale(uv[i], face * .25f);
            }
            mesh.uv = uv; mesh.colors = Enumerable.Repeat(Color.white, mesh.vertexCount).ToArray(); mesh.RecalculateTangents();
            // The unit cube is scaled by size here, so size is the box's full extent in metres.
            parts.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.TRS(position, rotation ?? Quaternion.identity, size) });
            // Destroys the temporary primitive GameObject, collider included; only the copied mesh
            // is kept.
            UnityEngine.Object.DestroyImmediate(shape);
        }
    }
}
