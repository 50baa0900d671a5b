/*
 * Dresses a Serpent GameObject with harness artwork and drives the effects tied to it. Apply
 * builds travel saddles and hidden cargo saddles, either from prefabs loaded out of embedded asset
 * bundles or from meshes assembled in code. It mounts each saddle on a skinned bone and records
 * the results on a SerpentHarness component. That component polls every half second and flips
 * lantern lights and the shared emission colours between day and night through SetGlow. Strike
 * stamps a tick timestamp into the ZDO under StrikeKey, and ObserveWildStrike plays a short
 * lightning effect once per distinct recent stamp. Materials, meshes, bundles, prefabs and the
 * emission map are static caches shared by every serpent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Fenvelor.Farming;
using UnityEngine;
namespace Fenvelor.Serpents
{
    internal static class SerpentVisual
    {
        // Replicated over ZDO to every client in range.
        internal const string StrikeKey = "rb_serpent_lightning";

        /// <summary>
        /// The first three are taken once from the farm upgrade visual prefab and reused for every
        /// serpent. The bolt material is created on the first played strike.
        /// </summary>
        private static Material timber, bronze, rune, bolt;
        /// <summary>
        /// Fallback harness meshes in wood, metal and inlay order, built once and shared by every
        /// Build call.
        /// </summary>
        private static Mesh[] meshes;
        /// <summary>
        /// Each bundle is kept after loading; LoadPrefab stores it here through its ref parameter.
        /// </summary>
        private static AssetBundle cargoBundle, travelBundle;
        private static GameObject cargoPrefab, travelPrefab;
        /// <summary>
        /// Set on the first load attempt, so a missing or broken asset is tried and logged only
        /// once; later calls return the cached null.
        /// </summary>
        private static bool cargoTried, travelTried;
        /// <summary>
        /// Indexed [saddle][part], with one entry per Saddles row and three parts matching the
        /// wood, metal and inlay order.
        /// </summary>
        private static Mesh[][] cargoMeshes;

        internal static void Apply(GameObject serpent, out GameObject[] travel,
            out GameObject[] cargo)
        {
            // An existing SerpentHarness means this serpent is already dressed, so its arrays are
            // handed back instead of building a second set.
            var existingHarness = serpent.GetComponent<SerpentHarness>();
            if (existingHarness)
            {
                travel = existingHarness.Travel;
                cargo = existingHarness.Cargo;
                return;
            }
            // The out parameters start as empty arrays, so callers still get non-null arrays if
            // building fails and the outer catch swallows the error.
            travel = System.Array.Empty<GameObject>();
            cargo = System.Array.Empty<GameObject>();
            try
            {
                try
                {
                    // Materials are looked up only while one is missing. First throws when no
                    // material name matches; the inner catch logs that, and building continues
                    // with whatever materials are already cached.
                    if (!timber || !bronze || !rune)
                    {
                        var originalSaddle = FarmUpgradeRegistration.Asset<GameObject>(0,
                            "visual.prefab");
                        var source = originalSaddle.GetComponentsInChildren<Renderer>(true)
                            .SelectMany(r => r.sharedMaterials).Where(m => m).Distinct().ToArray();
                        timber = source.First(m => m.name.Contains("TimberAndRope"));
                        bronze = source.First(m => m.name.Contains("AgedBronze"));
                        rune = source.First(m => m.name.Contains("FarmInlay"));
                    }
                }
                catch (System.Exception e)
                {
                    Jotunn.Logger.LogWarning("Accepted harness materials unavailable (fallback harnesses only): " + e.Message);
                }
                travel = BuildTravel(serpent, timber, bronze, rune);
                cargo = BuildCargo(serpent, timber, bronze, rune);
                // Cargo saddles start inactive, so after Apply only the travel saddles are
                // visible.
                foreach (var harness in cargo) harness.SetActive(false);
                // The component is added only after both builds succeed, so a throw before this
                // point leaves the serpent without one and a later Apply tries again.
                var controller = serpent.AddComponent<SerpentHarness>();
                controller.Travel = travel;
                controller.Cargo = cargo;
                controller.Collect();
            }
            catch (System.Exception error)
            {
                Jotunn.Logger.LogWarning("Serpent harness artwork unavailable: " + error.Message);
            }
        }

        /// <summary>
        /// Maps each glowing shared material to its original emission colour. SetGlow restores that
        /// colour at night and writes black by day.
        /// </summary>
        private static readonly Dictionary<Material, Color> nightEmission = new Dictionary<Material, Color>();

        internal static GameObject CargoPrefab()
        {
            // Returns the cached prefab on success, or null after any earlier attempt, so the
            // embedded bundle is read at most once.
            if (cargoPrefab || cargoTried) return cargoPrefab;
            cargoTried = true;
            return cargoPrefab = LoadPrefab("Fenvelor.Art.SerpentCargo",
                "assets/fenvelor/blender/serpentcargov001/serpentcargov001.prefab", ref cargoBundle, "cargo");
        }

        internal static GameObject TravelPrefab()
        {
            if (travelPrefab || travelTried) return travelPrefab;
            travelTried = true;
            travelPrefab = LoadPrefab("Fenvelor.Art.SerpentTravel",
                "assets/fenvelor/blender/serpenttravelv002/serpenttravelv002.prefab", ref travelBundle, "travel");
            // Only travel prefab materials are registered for the night toggle; cargo materials
            // keep whatever emission they were loaded with.
            if (travelPrefab) RecordGlow(travelPrefab);
            return travelPrefab;
        }

        /// <summary>
        /// Copies the manifest resource into a byte array and loads an AssetBundle from it. The
        /// result is null when the resource is absent, the bundle fails to load, or the asset path
        /// is not in the bundle. Any exception is logged with the label and also gives null.
        /// </summary>
        private static GameObject LoadPrefab(string resource, string asset, ref AssetBundle bundle, string label)
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null) return null;
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                        return bundle ? bundle.LoadAsset<GameObject>(asset) : null;
                    }
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("Serpent " + label + " artwork unavailable: " + e.Message);
                return null;
            }
        }

        private static void RecordGlow(GameObject prefab)
        {
            // Every renderer is visited, including inactive ones, so a material shared by several
            // renderers is met more than once.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m && !nightEmission.ContainsKey(m) && m.HasProperty("_EmissionColor"))
                    {
                        var c = m.GetColor("_EmissionColor");
                        // Materials whose emission is already black are not recorded, so SetGlow
                        // never touches them.
                        if (c.maxColorComponent <= 0f) continue;
                        nightEmission[m] = c;
                        // The current global state is applied at once, so a prefab loaded by day
                        // starts dark.
                        m.SetColor("_EmissionColor", glowDark ? c : Color.black);
                    }
        }

        // Night is EnvMan's decision.
        internal static bool IsDark()
        {
            // Without an EnvMan instance this reports daylight, which leaves glow and lanterns
            // off.
            return EnvMan.instance && !EnvMan.IsDaylight();
        }

        // A bool compared every 0.5 s per harness; the Color emission is then written only on change.
        private static bool glowDark;

        internal static void SetGlow(bool dark)
        {
            // Every harness calls this each half second. Only the first call after a change
            // reaches the loop, so the colour writes happen once per transition.
            if (dark == glowDark) return;
            glowDark = dark;
            foreach (var pair in nightEmission)
                if (pair.Key) pair.Key.SetColor("_EmissionColor", dark ? pair.Value : Color.black);
        }

        /// <summary>
        /// Last strike timestamp played for each ZDO, so a replicated stamp shows its effect only
        /// once on this client.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> wildStrikes = new Dictionary<ZDOID, long>();

        internal static void ClearWildStrikes()
        {
            wildStrikes.Clear();
        }

        internal static void Strike(Character character)
        {
            var sync = character ? character.GetComponent<ZNetView>() : null;
            // Only the owner of a valid view may write the stamp, and only for objects whose
            // prefab hash is that of "Serpent".
            if (!sync || !sync.IsValid() || !sync.IsOwner() ||
                sync.GetZDO().GetPrefab() != "Serpent".GetStableHashCode() || !ZNet.instance) return;
            var now = ZNet.instance.GetTime().Ticks;
            // The stamp is ZNet time in ticks, which other clients compare against their own time
            // in ObserveWildStrike.
            sync.GetZDO().Set(StrikeKey, now);
            // Serpents marked by SerpentBody hand the effect to that component. Others play it
            // here, which also records the stamp so a later poll does not replay it.
            if (SerpentBody.Marked(sync.GetZDO()))
            {
                var body = SerpentBody.Ensure(character);
                if (body) body.ObserveStrike();
                return;
            }
            ObserveWildStrike(character);
        }

        /// <summary>
        /// Can run on any client, since it only reads the ZDO. A stamp plays when it is nonzero,
        /// differs from the last one seen for this uid, and is between zero and three seconds old.
        /// </summary>
        internal static void ObserveWildStrike(Character character)
        {
            var sync = character ? character.GetComponent<ZNetView>() : null;
            if (!sync || !sync.IsValid() || !ZNet.instance) return;
            var zdo = sync.GetZDO();
            long timestamp = zdo.GetLong(StrikeKey, 0L), seen;
            if (timestamp == 0L || (wildStrikes.TryGetValue(zdo.m_uid, out seen) && seen == timestamp)) return;
            long elapsed = ZNet.instance.GetTime().Ticks - timestamp;
            // 30,000,000 ticks is 3 s. A stamp seen 1.2 s late gives elapsed 12,000,000 and plays.
            // One seen 3.5 s late gives 35,000,000, is dropped and not recorded. A negative
            // elapsed, from the stamp running ahead of local time, is dropped too.
            if (elapsed < 0L || elapsed >= 30000000L) return;
            wildStrikes[zdo.m_uid] = timestamp;
            PlayStrike(character);
        }

        internal static void PlayStrike(Character character)
        {
            // Skipped when there is no graphics device, since no visual output exists then.
            if (!character || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;
            if (!bolt) bolt = new Material(Shader.Find("Sprites/Default")) { name = "Fenvelor lightning light" };
            // The effect object is not parented to the character. It stays where the strike
            // happened and destroys itself after 0.45 s.
            var side = new GameObject("Fenvelor taming lightning");
            side.transform.position = character.transform.position;
            var line = side.AddComponent<LineRenderer>();
            line.sharedMaterial = bolt;
            line.useWorldSpace = false;
            line.positionCount = 9; line.startWidth = 0.16f; line.endWidth = 0.055f;
            line.startColor = new Color(0.55f, 0.9f, 1f, 1f); line.endColor = Color.white;
            // Nine local-space points fall from y = 22 down to the character's origin. Points 0 to
            // 7 are pushed sideways by sin and cos for a jagged look. For example, i = 0 gives (0,
            // 22, 0.45), i = 4 gives y = 11, and i = 8 lands exactly on (0, 0, 0).
            for (int i = 0; i < 9; i++)
                line.SetPosition(i, new Vector3(i == 8 ? 0f : Mathf.Sin(i * 2.7f) * 0.65f,
                    22f * (1f - i / 8f), i == 8 ? 0f : Mathf.Cos(i * 3.1f) * 0.45f));
            var glow = side.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.4f, 0.75f, 1f); glow.range = 12f; glow.intensity = 3f;
            // SerpentLightning fades the light intensity and line alpha to zero over 0.4 s, just
            // before the 0.45 s destroy.
            side.AddComponent<SerpentLightning>();
            Object.Destroy(side, 0.45f);
        }

        /// <summary>
        /// Each row covers serpent-local z from Z, the front and inclusive, back to Start,
        /// exclusive. Every Start equals the next row's Z, so the rows tile z from -0.67 to -10.23
        /// with no gaps.
        /// </summary>
        private static readonly (string Bone, float Z, float Start)[] Segments =
        {
            ("Head", -0.67f, -1.54f), ("Tail1", -1.54f, -2.64f), ("Tail2", -2.64f, -3.86f),
            ("Tail3", -3.86f, -5.85f), ("Tail4", -5.85f, -7.7f), ("Tail5", -7.7f, -10.23f)
        };
        // Three load-carrying saddles lying across the middle of Tail3/4/5.
        private static readonly (string Bone, float Z, float HalfWidth)[] Saddles =
            { ("Tail3", -4.85f, .75f), ("Tail4", -6.8f, .86f), ("Tail5", -8.95f, 1f) };
        /// <summary>
        /// Returns the bone whose span holds z. For example, -4.85 gives Tail3, and the boundary
        /// -1.54 gives Tail1 because Head's lower end is exclusive. Values in front of -0.67 map to
        /// Head, and values at or behind -10.23 map to Tail5.
        /// </summary>
        internal static string BoneFor(float z)
        {
            foreach (var segment in Segments)
                if (z <= segment.Z && z > segment.Start) return segment.Bone;
            return z > Segments[0].Z ? Segments[0].Bone : Segments[Segments.Length - 1].Bone;
        }
        /// <summary>
        /// Picks the bone from the rest position's z, then mounts the part as the builders do.
        /// </summary>
        internal static void MountAtRest(Transform part, GameObject serpent, Vector3 restPosition)
        {
            Mount(part, serpent.transform, serpent.GetComponentInChildren<SkinnedMeshRenderer>(true),
                BoneFor(restPosition.z), restPosition);
        }

        // Prefab seats when present, else the hand-built harness as a fallback.
        internal static GameObject[] BuildTravel(GameObject serpent, Material wood, Material metal, Material inlay)
        {
            // Each direct child of the prefab becomes one saddle. Its localPosition in the prefab
            // is taken as the serpent-local rest position and used to pick the bone. Children get
            // the serpent's layer. Their lights start off, and SerpentHarness.Collect and Update
            // turn them on at night.
            var prefab = TravelPrefab();
            var skin = serpent.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Without the prefab, the result is a one-element array holding the hand-built
            // harness.
            if (!prefab) return new[] { Build(serpent, wood, metal, inlay) };
            var result = new List<GameObject>();
            foreach (Transform child in prefab.transform)
            {
                var position = child.localPosition;
                var mount = Object.Instantiate(child.gameObject);
                mount.name = "Fenvelor travel saddle " + (result.Count + 1);
                foreach (var part in mount.GetComponentsInChildren<Transform>(true))
                    part.gameObject.layer = serpent.layer;
                foreach (var light in mount.GetComponentsInChildren<Light>(true)) light.enabled = false;
                Mount(mount.transform, serpent.transform, skin, BoneFor(position.z), position);
                result.Add(mount);
            }
            return result.ToArray();
        }

        internal static GameObject[] BuildCargo(GameObject serpent, Material wood, Material metal,
            Material inlay)
        {
            var prefab = CargoPrefab();
            var skin = serpent.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // The prefab path mirrors BuildTravel: one saddle per child, mounted by its local z.
            if (prefab)
            {
                var imported = new List<GameObject>();
                foreach (Transform child in prefab.transform)
                {
                    var restPosition = child.localPosition;
                    var harness = Object.Instantiate(child.gameObject);
                    harness.name = "Fenvelor cargo saddle " + (imported.Count + 1);
                    foreach (var part in harness.GetComponentsInChildren<Transform>(true))
                        part.gameObject.layer = serpent.layer;
                    Mount(harness.transform, serpent.transform, skin, BoneFor(restPosition.z), restPosition);
                    imported.Add(harness);
                }
                return imported.ToArray();
            }
            // If the embedded asset is unavailable, fall back to three built construction meshes.
            if (cargoMeshes == null)
                cargoMeshes = Saddles.Select(s => MakeCargoMeshes(s.HalfWidth)).ToArray();
            // This order matches the part order of MakeCargoMeshes: timber strap and chests,
            // bronze bindings, rune locks.
            var materials = new[] { wood, metal, inlay };
            var harnesses = new GameObject[Saddles.Length];
            for (int index = 0; index < Saddles.Length; index++)
            {
                var root = new GameObject("Fenvelor cargo saddle " + (index + 1));
                root.layer = serpent.layer;
                // The fallback mounts on the bone named in Saddles, at x = y = 0 and that row's z.
                // For example, Tail4 sits at -6.8, the same bone BoneFor would pick.
                Mount(root.transform, serpent.transform, skin, Saddles[index].Bone,
                    new Vector3(0f, 0f, Saddles[index].Z));
                string[] names = { "Strap and chests", "Bronze bindings", "Rune locks" };
                for (int part = 0; part < 3; part++)
                {
                    var child = new GameObject(names[part]) { layer = serpent.layer };
                    child.transform.SetParent(root.transform, false);
                    // The meshes are shared across every serpent, so they must not be edited or
                    // destroyed per harness.
                    child.AddComponent<MeshFilter>().sharedMesh = cargoMeshes[index][part];
                    child.AddComponent<MeshRenderer>().sharedMaterial = materials[part];
                }
                harnesses[index] = root;
            }
            return harnesses;
        }

        // Parent a runtime mount to the Serpent's real neck/body bone by capturing its bind pose.
        private static void Mount(Transform part, Transform serpent, SkinnedMeshRenderer skin,
            string boneName, Vector3 restPosition)
        {
            // Looks up the bone by name. With no skin or mesh the index stays -1, and the
            // short-circuit keeps skin.sharedMesh from being read.
            int bone = skin && skin.sharedMesh ? System.Array.FindIndex(skin.bones,
                b => b && b.name == boneName) : -1;
            // A missing bone or an index past the bindposes array falls back to plain parenting
            // under the serpent root at the rest position, so the part does not follow the body's
            // bending.
            if (bone < 0 || bone >= skin.sharedMesh.bindposes.Length)
            {
                part.SetParent(serpent, false);
                part.localPosition = restPosition;
                return;
            }
            // Express the rest position in the bone's bind-pose space.
            var local = skin.sharedMesh.bindposes[bone] * skin.transform.worldToLocalMatrix
                * serpent.localToWorldMatrix * Matrix4x4.Translate(restPosition);
            // The matrix chain takes the rest point from serpent space to world space, then to
            // skin space, then through the bind pose into bone space. Once parented, the part sits
            // where the rest point lies in the bind pose and follows that bone as it animates.
            part.SetParent(skin.bones[bone], false);
            // Column 3 holds the translation. Rotation and lossyScale carry over any orientation
            // and scale the chain picked up.
            part.localPosition = local.GetColumn(3);
            part.localRotation = local.rotation;
            part.localScale = local.lossyScale;
        }

        // Three pre-combined meshes in the three runic materials of the other farm upgrades:
        // dark timber, verdigris bronze, bright inlay.
        private static Mesh[] MakeCargoMeshes(float halfWidth)
        {
            // One CombineInstance list per material slot, combined into one mesh each at the end.
            var parts = new[] { new List<CombineInstance>(), new List<CombineInstance>(), new List<CombineInstance>() };
            // Twelve 30° beams trace a closed ellipse around the body: x radius halfWidth + 0.05
            // and y radius 0.6, centred 0.23 below the bone. For Tail3, halfWidth 0.75 gives an x
            // radius of 0.8.
            float outer = halfWidth + .05f;
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI / 6f, b = (i + 1) * Mathf.PI / 6f;
                Beam(parts[0], new Vector3(Mathf.Cos(a) * outer, -.23f + Mathf.Sin(a) * .6f, 0f),
                    new Vector3(Mathf.Cos(b) * outer, -.23f + Mathf.Sin(b) * .6f, 0f), .07f, .22f);
            }
            foreach (float side in new[] { -1f, 1f })
            {
                // Chests hang on both sides, 0.36 beyond the half width. For example, Tail5 with
                // halfWidth 1 puts them at x = ±1.36.
                float x = side * (halfWidth + .36f);
                Box(parts[0], new Vector3(x, -.04f, 0f), new Vector3(.6f, .5f, .96f), Quaternion.identity);
                Box(parts[0], new Vector3(x, .26f, 0f), new Vector3(.66f, .11f, 1.02f), Quaternion.identity);
                Box(parts[0], new Vector3(x, .345f, 0f), new Vector3(.44f, .07f, 1.02f), Quaternion.identity);
                Box(parts[0], new Vector3(x, .04f, 0f), new Vector3(.7f, .76f, .2f), Quaternion.identity);
                foreach (float z in new[] { -.33f, .33f }) Box(parts[1], new Vector3(x, .04f, z), new Vector3(.69f, .74f, .07f), Quaternion.identity);
                // The hook sits 0.35 further out. Its bronze plate and rotated rune lock are
                // nudged outward again by 0.02 and 0.05 so they sit on the outer face.
                float hookX = x + side * .35f;
                Box(parts[1], new Vector3(hookX + side * .02f, .1f, 0f), new Vector3(.05f, .2f, .16f), Quaternion.identity);
                Box(parts[2], new Vector3(hookX + side * .05f, .1f, 0f), new Vector3(.02f, .085f, .085f),
                    Quaternion.Euler(45f, 0f, 0f));
            }
            var meshes = new Mesh[3];
            for (int i = 0; i < parts.Length; i++)
            {
                meshes[i] = new Mesh { name = "Fenvelor serpent cargo saddle " + i };
                meshes[i].CombineMeshes(parts[i].ToArray(), true, true);
                meshes[i].RecalculateBounds();
                // The per-box meshes are only inputs to CombineMeshes, so they are destroyed once
                // the combined mesh exists.
                foreach (var piece in parts[i]) Object.DestroyImmediate(piece.mesh);
            }
            return meshes;
        }

        // Fallback harness: girth rings, seats and rune inlays parented to the serpent.
        internal static GameObject Build(GameObject serpent, Material wood, Material metal, Material inlay)
        {
            // Built once and shared. The root is parented straight to the serpent root rather than
            // to a bone, so this harness does not bend with the body.
            if (meshes == null) meshes = MakeMeshes();
            var root = new GameObject("Fenvelor runic harness");
            root.transform.SetParent(serpent.transform, false);
            var materials = new[] { wood, metal, inlay };
            for (int i = 0; i < meshes.Length; i++)
            {
                var child = new GameObject(new[] { "Straps and seats", "Bronze bindings", "Rune inlays" }[i])
                { layer = serpent.layer };
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                child.AddComponent<MeshRenderer>().sharedMaterial = materials[i];
            }
            return root;
        }

        private static Mesh[] MakeMeshes()
        {
            var parts = new[] { new List<CombineInstance>(), new List<CombineInstance>(), new List<CombineInstance>() };
            // Two girth stations. The front one, z > -2, gets its seat at x = +0.95 and the rear
            // one at -0.95, so the seats sit on alternate sides.
            foreach (float z in new[] { -1.4f, -3.15f })
            {
                float seat = z > -2f ? .95f : -.95f;
                // Eight 45° beams form a ring of x radius 0.92 and y radius 0.63, centred at y =
                // 0.15.
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4f, b = (i + 1) * Mathf.PI / 4f;
                    var p1 = new Vector3(Mathf.Cos(a) * .92f, .15f + Mathf.Sin(a) * .63f, z);
                    var p2 = new Vector3(Mathf.Cos(b) * .92f, .15f + Mathf.Sin(b) * .63f, z);
                    Beam(parts[0], p1, p2, .085f, .22f);
                }
                Box(parts[0], new Vector3(seat, .82f, z), new Vector3(1.04f, .13f, .72f), Quaternion.identity);
                foreach (float side in new[] { -.46f, .46f })
                {
                    Box(parts[1], new Vector3(seat + side, .91f, z), new Vector3(.08f, .08f, .82f), Quaternion.identity);
                    // Mathf.Sign pins these bindings to x = ±0.9 on the ring, whichever seat side
                    // the station uses.
                    Box(parts[1], new Vector3(Mathf.Sign(side) * .9f, .22f, z), new Vector3(.14f, .27f, .32f), Quaternion.identity);
                }
                // Four points on the seat top at y = 0.9 give three thin inlay beams, a small
                // zigzag rune.
                var points = new[] {
                    new Vector3(seat - .12f, .9f, z + .28f), new Vector3(seat + .06f, .9f, z + .14f),
                    new Vector3(seat - .03f, .9f, z + .14f), new Vector3(seat + .13f, .9f, z - .02f)
                };
                for (int i = 1; i < points.Length; i++) Beam(parts[2], points[i - 1], points[i],
                    .023f, .023f);
            }
            var meshes = new Mesh[3];
            for (int i = 0; i < parts.Length; i++)
            {
                meshes[i] = new Mesh { name = "Fenvelor serpent harness " + i };
                meshes[i].CombineMeshes(parts[i].ToArray(), true, true);
                meshes[i].RecalculateBounds();
                foreach (var instance in parts[i]) Object.DestroyImmediate(instance.mesh);
            }
            return meshes;
        }

        // Thick box members, not thin strand line segments.
        private static void Beam(List<CombineInstance> set, Vector3 a, Vector3 b,
            float thickness, float depth)
        {
            // The box's local Y is stretched to the distance from a to b and rotated onto that
            // direction, then centred at the midpoint. Thickness is along x and depth along z.
            var direction = b - a;
            Box(set, (a + b) * .5f, new Vector3(thickness, direction.magnitude, depth),
                Quaternion.FromToRotation(Vector3.up, direction));
        }

        // Faceted box with every face UV-mapped so its dark timber/bronze/rune colours render.
        private static void Box(List<CombineInstance> set, Vector3 position, Vector3 size,
            Quaternion rotation)
        {
            // A unit cube centred at the origin. Each face gets its own four vertices, so normals
            // and UVs stay per face and the shading is flat.
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            var corners = new[] {
                new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, -.5f, -.5f), new Vector3(.5f, .5f, -.5f),
                new Vector3(-.5f, .5f, -.5f), new Vector3(-.5f, -.5f, .5f), new Vector3(.5f, -.5f, .5f),
                new Vector3(.5f, .5f, .5f), new Vector3(-.5f, .5f, .5f) };
            var faces = new[] { new[] { 0, 3, 2, 1 }, new[] { 5, 6, 7, 4 }, new[] { 4, 7, 3, 0 },
                new[] { 1, 2, 6, 5 }, new[] { 3, 7, 6, 2 }, new[] { 4, 0, 1, 5 } };
            for (int f = 0; f < faces.Length; f++)
            {
                int start = vertices.Count;
                foreach (int i in faces[f]) vertices.Add(corners[i]);
                // Faces 0 and 1 face along z and map x by y. Faces 2 and 3 face along x and map z
                // by y. Faces 4 and 5 are top and bottom and map x by z.
                var extent = f < 2 ? new Vector2(size.x, size.y) : f < 4 ? new Vector2(size.z, size.y)
                    : new Vector2(size.x, size.z);
                foreach (var u in new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right })
                    uv.Add(new Vector2(.03f, .04f) + Vector2.Scale(u, extent) * .25f);
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var mesh = new Mesh();
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.colors = Enumerable.Repeat(Color.white, vertices.Count).ToArray();
            mesh.RecalculateNormals(); mesh.RecalculateTangents();
            // The TRS matrix scales the unit cube to size and places it when the meshes are
            // combined.
            set.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.TRS(position, rotation,
                size) });
        }
    }

    internal sealed class SerpentHarness : MonoBehaviour
    {
        /// <summary>
        /// Filled by Apply, which reads them back when the serpent is dressed again.
        /// </summary>
        internal GameObject[] Travel = System.Array.Empty<GameObject>();
        internal GameObject[] Cargo = System.Array.Empty<GameObject>();
        private Light[] lanterns = System.Array.Empty<Light>();
        private float nextCheck;

        /// <summary>
        /// Must run after Travel is assigned. Lanterns are gathered only from travel saddles,
        /// including inactive children.
        /// </summary>
        internal void Collect()
        {
            lanterns = Travel.Where(part => part).SelectMany(part => part.GetComponentsInChildren<Light>(true)).ToArray();
            foreach (var lantern in lanterns) lantern.enabled = false; // daylight is the common case
        }

        private void Update()
        {
            // Polls every 0.5 s of Time.time. Because nextCheck starts at 0, the first Update
            // checks at once.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + .5f;
            bool dark = SerpentVisual.IsDark();
            SerpentVisual.SetGlow(dark);
            foreach (var lantern in lanterns)
                if (lantern && lantern.enabled != dark) lantern.enabled = dark;
        }
    }

    // The storm arc: a jagged bolt from the sky with a 0.4 s fade; the object is destroyed at 0.45 s.
    internal sealed class SerpentLightning : MonoBehaviour
    {
        private float age;

        private void Update()
        {
            // Age adds up frame time, and fade falls linearly to zero at 0.4 s. At age 0.1, fade
            // is 0.75 and intensity 2.25.
            age += Time.deltaTime;
            var line = GetComponent<LineRenderer>();
            var light = GetComponent<Light>();
            float fade = Mathf.Clamp01(1f - age / .4f);
            if (light) light.intensity = 3f * fade;
            if (line)
            {
                var c = line.startColor;
                c.a = fade;
                // Both ends take the start colour with the faded alpha. After the first frame, the
                // white end is replaced by the blue start colour.
                line.startColor = line.endColor = c;
            }
        }
    }
}
