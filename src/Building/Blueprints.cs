using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Building
{
    /// <summary>
    /// Blueprints: build what you have already built. Saved blueprints show as rows
    /// on the measuring rod's menu; picking one places all of its plans at once around
    /// the cursor. The copy tool sits first in the same menu, and copies what stands
    /// inside a scrollable circle into a new blueprint named as you like. Pieces that
    /// already stand where a part goes are left as they are.
    /// </summary>
    internal static class Blueprints
    {
        internal const string CategoryName = "Blueprints";
        internal const string CopyLabel = "Copy blueprint";
        internal const string CopyPrefab = "Fenvelor_BlueprintCopy";
        internal const string PrefabPrefix = "Fenvelor_Blueprint_";

        internal const float MinRadius = 2f;
        internal const float MaxRadius = 30f;
        internal const float DefaultRadius = 10f;

        internal const float CheckSeconds = 0.1f;
        internal const float RecheckSeconds = 1f;

        /// <summary>How far the height key lifts the blueprint per scroll step.</summary>
        internal const float LiftStep = 0.25f;
        internal const float MaxLift = 10f;

        internal const float RestBand = 0.15f;
        internal const int WholeParts = 500;
        internal const int SliceMs = 4;
        internal const int PasteAFrame = 100;
        internal const float GridCell = 4f;
        internal const string StillPlacing = "Still placing the last blueprint's plans";

        internal const string HeightKeyName = "BlueprintHeightKey";

        private static BepInEx.Configuration.ConfigEntry<KeyCode> heightKey;

        internal static KeyCode HeightKey => heightKey == null ? KeyCode.LeftAlt : heightKey.Value;

        internal static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            if (config == null) { return; }
            heightKey = config.Bind("Stonelayer", HeightKeyName, KeyCode.LeftAlt,
                "While placing a blueprint with the measuring rod, hold this key and scroll to raise or lower the whole blueprint.");
        }

        /// <summary>A key's short name for hints: both Alt, Shift and Ctrl keys by their common name, any other by its KeyCode name.</summary>
        internal static string KeyWords(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                    return "Alt";
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    return "Shift";
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                    return "Ctrl";
                default:
                    return key.ToString();
            }
        }

        internal static string HeightWords(float lift)
        {
            // Under 1 cm counts as the starting height. "0.##" drops trailing zeros, so 0.75 reads
            // "raised 0.75 m" and 1.5 reads "1.5 m".
            if (Mathf.Abs(lift) < 0.01f)
            {
                return "Blueprint back at its starting height";
            }
            return "Blueprint " + (lift > 0f ? "raised " : "lowered ") + Mathf.Abs(lift).ToString("0.##", CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>The lift per blueprint, so the height a blueprint was lifted to isn't forgotten by picking another and coming back.</summary>
        private static readonly Dictionary<Blueprint, float> lifts = new Dictionary<Blueprint, float>();

        /// <summary>Every blueprint read from the blueprint folder, with unique names.</summary>
        private static readonly List<Blueprint> all = new List<Blueprint>();

        /// <summary>Which blueprint a menu piece holds, by the piece's own prefab name.</summary>
        private static readonly Dictionary<string, Blueprint> byPrefab = new Dictionary<string, Blueprint>();

        /// <summary>The menu piece for each blueprint.</summary>
        private static readonly Dictionary<Blueprint, GameObject> menu = new Dictionary<Blueprint, GameObject>();

        private static float radius = DefaultRadius;
        private static float ringRadius = -1f;
        private static readonly Dictionary<GameObject, Shape> shapes = new Dictionary<GameObject, Shape>();
        private static readonly Collider[] restHits = new Collider[32];

        private static Harmony harmony;
        private static float lift;

        private sealed class Layout
        {
            internal Blueprint Print;
            internal GameObject[] Prefabs;
            internal BlueprintMath.Node[] Nodes;
            internal bool[] InternalGround;
            internal Vector3[] ComLocal;

            /// <summary>Each part's support boxes (its colliders grown by 0.3 m), moved to where the part sits in the blueprint.</summary>
            internal PlanSupport.Bound[][] Boxes;

            internal WearNTear[] Templates;

            /// <summary>The preview models; a blueprint over WholeParts parts gets them a slice at a time.</summary>
            internal GameObject[] Models;

            /// <summary>Which parts were green at the last check.</summary>
            internal bool[] Ready;

            /// <summary>Which green parts only wait for their crafting station to be in range.</summary>
            internal bool[] Waits;

            /// <summary>What each model is painted as.</summary>
            internal PlanGhost.Look[] Painted;

            /// <summary>How many parts have been through Build so far.</summary>
            internal int Built;
            internal int Frames;
            internal double GatherMs;
            internal bool Logged;

            /// <summary>The widest flat distance from the cursor to any part's origin: what the area search must cover, whatever the blueprint is turned to.</summary>
            internal float Reach;

            /// <summary>Each part's support as the last check found it.</summary>
            internal float[] Support;

            /// <summary>Highest foot of the blueprint's resting parts, so the lift starts from the ground it was copied from.</summary>
            internal float Ground;

            /// <summary>Each part's crafting station by name (null if it needs none).</summary>
            internal string[] Station;

            /// <summary>The crafting station each part itself is, if any, so stations in the blueprint count as in range.</summary>
            internal CraftingStation[] Provides;

            /// <summary>Green parts waiting for a station out of range, and the first such station's name.</summary>
            internal int Waiting;
            internal string Lacking;

            /// <summary>Each part's Piece, for the placement rules.</summary>
            internal Piece[] Pieces;

            internal int Next = -1;
            internal List<string> Unknown = new List<string>();
        }

        /// <summary>What a part prefab occupies, as seen from its own origin and already scaled the way placed copies scale; resolved once per prefab and cached.</summary>
        private sealed class Shape
        {
            internal WearNTear Template;
            internal List<PlanSupport.Bound> Larger = new List<PlanSupport.Bound>();
            internal List<PlanSupport.Bound> Plain = new List<PlanSupport.Bound>();

        }

        /// <summary>A paste running over several frames, for blueprints too big to lay at once.</summary>
        private sealed class Job
        {
            internal Layout Lay;
            internal float[] Support;
            internal Vector3 Origin;
            internal Quaternion Turn;
            internal Spots Taken;
            internal long Id;
            internal int Index;
            internal string Creator;
            internal int Next;
            internal int Placed;
            internal int There;
            internal int Failed;
            internal int Frames;
            internal float Started;
            internal double WorstMs;
        }

        /// <summary>Steps the running paste once a frame.</summary>
        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                Blueprints.Step();
            }
        }

        private static GameObject ghost;
        private static BoundaryRing ring;
        private static Vector3 ringAt;
        private static Material ringMaterial;
        private static Layout layout;
        private static Vector3 checkedAt;
        private static Quaternion checkedTurn;
        private static float checkedTime;
        private static string refusal;

        /// <summary>
        /// True only while the local player's placement ghost is the blueprint ghost laid out here
        /// and is shown.
        /// </summary>
        internal static bool Pasting =>
            layout != null && ghost != null && ghost.activeSelf
            && Player.m_localPlayer != null && Player.m_localPlayer.m_placementGhost == ghost;

        private static Job job;
        private static GameObject runner;

        internal static void Start()
        {
            try
            {
                harmony = new Harmony("com.calnotro.fenvelor.blueprints");
                harmony.Patch(AccessTools.Method(typeof(PieceTable), "UpdateAvailable"),
                    prefix: new HarmonyMethod(typeof(Blueprints), nameof(KnownBefore)),
                    postfix: new HarmonyMethod(typeof(Blueprints), nameof(KnownAfter)));
                harmony.Patch(AccessTools.Method(typeof(Player), "SetupPlacementGhost"),
                    postfix: new HarmonyMethod(typeof(Blueprints), nameof(GhostMade)));
                // A failure here only loses the tab. The side list is used instead.
                try { BlueprintTab.Patch(harmony); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Blueprints tab unavailable, using the side list: " + e); }
            }
            catch (Exception e)
            {
                // Undoes whatever patches went in before the failure.
                Stop();
                Jotunn.Logger.LogError("Fenvelor blueprints unavailable: " + e);
            }
        }

        internal static void Stop()
        {
            try { harmony?.UnpatchSelf(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Blueprints unpatch failed: " + e); }
            harmony = null;
            Forget();
            EndJob();
            BlueprintTab.Forget();
        }

        private static void Forget()
        {
            ghost = null;
            ring = null;
            ringRadius = -1f;
            layout = null;
            refusal = null;
        }

        /// <summary>
        /// The rod's blueprint pieces: the copy tool first, then every blueprint
        /// built so far, by name. Returns them instead of setting the table so the
        /// caller can use the same set.
        /// </summary>
        internal static IEnumerable<GameObject> MenuPieces()
        {
            if (!loaded) { Load(); }

            // The category is added once, and only when the tab isn't there. If adding fails, Misc
            // is used.
            if (!BlueprintTab.Installed && category == null)
            {
                try { category = PieceManager.Instance.AddPieceCategory(CategoryName); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Blueprints category unavailable: " + e); category = Piece.PieceCategory.Misc; }
            }

            Sprite c = RodIcon();

            if (copyTool == null)
            {
                copyTool = MenuPiece(CopyPrefab, CopyLabel,
                    "Scroll to size the circle, then click to copy every building piece and plan inside it into a blueprint.", c);
            }

            List<GameObject> pieces = new List<GameObject>() { copyTool };

            foreach (Blueprint print in all.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                GameObject list;
                // Each blueprint keeps its menu piece. New ones get a prefab name from a rising
                // counter, so no two share one.
                if (!menu.TryGetValue(print, out list) || list == null)
                {
                    string prefab = PrefabPrefix + (++nextId);
                    list = MenuPiece(prefab, print.Name, Describe(print), IconOf(print) ?? c);
                    menu[print] = list;
                    byPrefab[prefab] = print;
                }
                pieces.Add(list);
            }

            // Set again on every call, since the category depends on whether the tab is installed.
            Piece.PieceCategory current = MenuCategory();
            foreach (GameObject piece in pieces)
            {
                Piece p = piece != null ? piece.GetComponent<Piece>() : null;
                if (p != null) { p.m_category = current; }
            }

            return pieces;
        }

        internal static string Describe(Blueprint print)
        {
            return print.Parts.Count + (print.Parts.Count == 1 ? " piece" : " pieces")
                + ". Click to place it all as plans; scroll turns it, " + KeyWords(HeightKey) + " + scroll raises or lowers it."
                + " Red parts would have nothing holding them up there.";
        }

        private static GameObject MenuPiece(string prefab, string label, string description, Sprite icon)
        {
            if (holder == null)
            {
                holder = new GameObject("Fenvelor blueprint holder");
                // Inactive, so the menu pieces under it never run in the scene. DontDestroyOnLoad
                // keeps them across scene loads.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            GameObject list = new GameObject(prefab);
            list.transform.SetParent(holder.transform, false);

            Piece piece = list.AddComponent<Piece>();
            piece.m_name = label;
            piece.m_description = description;
            piece.m_icon = icon;
            piece.m_category = MenuCategory();
            piece.m_enabled = true;
            piece.m_clipEverything = true;
            piece.m_allowedInDungeons = true;
            // No requirements, so picking the entry costs nothing.
            piece.m_resources = new Piece.Requirement[0];
            return list;
        }

        private static GameObject copyTool;
        private static Piece.PieceCategory? category;
        private static int lastTurn;
        private static int nextId;
        private static GameObject holder;

        private static Piece.PieceCategory MenuCategory()
        {
            return BlueprintTab.Installed ? Piece.PieceCategory.Misc : (category ?? Piece.PieceCategory.Misc);
        }

        private static Sprite RodIcon()
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Fenvelor_MeasuringRod") : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0
                ? drop.m_itemData.m_shared.m_icons[0] : null;
        }

        /// <summary>A blueprint's own icon: that of the piece it holds most of.</summary>
        private static Sprite IconOf(Blueprint print)
        {
            if (!ZNetScene.instance) { return null; }

            // The most common prefab first, falling back to less common ones until one has an
            // icon.
            foreach (string name in print.Parts.GroupBy(p => p.Prefab).OrderByDescending(g => g.Count()).Select(g => g.Key))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
                if (piece != null && piece.m_icon) { return piece.m_icon; }
            }
            return null;
        }

        /// <summary>Whether a menu entry is one of the blueprint pieces.</summary>
        internal static bool IsMenuPiece(string prefabName)
        {
            return prefabName == CopyPrefab || (prefabName != null && byPrefab.ContainsKey(prefabName));
        }

        /// <summary>
        /// Before the rod's table updates what is available, adds the blueprint
        /// pieces' names to the known set, remembering only the names this ADDS so
        /// they are removed again afterwards.
        /// </summary>
        private static void KnownBefore(PieceTable __instance, HashSet<string> __0, out List<string> __state)
        {
            __state = null;
            // Only the rod's table is touched. A null state makes the postfix do nothing.
            if (!__instance || __instance != MeasuringRod.Table() || __0 == null) { return; }

            __state = new List<string>();
            foreach (GameObject piece in __instance.m_pieces)
            {
                if (piece && IsMenuPiece(piece.name))
                {
                    Piece p = piece.GetComponent<Piece>();
                    // HashSet.Add is false for a name already known, so only names added here are
                    // recorded, and the postfix removes just those.
                    if (p && __0.Add(p.m_name)) { __state.Add(p.m_name); }
                }
            }
        }

        private static void KnownAfter(HashSet<string> __0, List<string> __state)
        {
            if (__state == null || __0 == null) { return; }
            foreach (string name in __state) { __0.Remove(name); }
        }

        /// <summary>
        /// Reads the blueprint folder once. Names are made unique among the
        /// blueprints read so far.
        /// </summary>
        private static void Load()
        {
            // Set before reading, so a failed read isn't retried on every menu build.
            loaded = true;
            all.Clear();
            try
            {
                if (!Directory.Exists(Blueprint.Folder)) { return; }
                foreach (string path in Directory.GetFiles(Blueprint.Folder, "*.blueprint"))
                {
                    try
                    {
                        Blueprint print = Blueprint.Read(File.ReadAllText(path), path);
                        // Files that parse to nothing or to no parts are skipped.
                        if (print == null || print.Parts.Count == 0)
                        {
                            Jotunn.Logger.LogWarning("Not a blueprint this version can read: " + path);
                            continue;
                        }
                        // A duplicate name is renamed by Unique against the blueprints read before
                        // it.
                        print.Name = Blueprint.Unique(print.Name, all.Select(p => p.Name));
                        all.Add(print);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Jotunn.Logger.LogWarning("Blueprint unreadable: " + path + " (" + e.Message + ")"); }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Jotunn.Logger.LogWarning("Blueprints folder unreadable: " + e.Message); }
        }

        private static bool loaded;

        /// <summary>Writes a new blueprint file, numbering the name when a file of that name exists.</summary>
        private static bool Save(Blueprint print, out string problem)
        {
            problem = null;
            try
            {
                Directory.CreateDirectory(Blueprint.Folder);
                string path = Path.Combine(Blueprint.Folder, Blueprint.FileName(print.Name));
                int copy = 2;
                // Numbering starts at 2, before the extension, and rises until a free name is
                // found.
                while (File.Exists(path))
                {
                    path = Path.Combine(Blueprint.Folder, Path.GetFileNameWithoutExtension(Blueprint.FileName(print.Name)) + " " + copy + ".blueprint");
                    copy++;
                }
                File.WriteAllText(path, print.Write());
                print.File = path;
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                problem = e.Message;
                return false;
            }
        }

        /// <summary>
        /// After the rod's ghost is set up: remembers it when it is the copy tool
        /// (with its circle) or a blueprint (laid out around the cursor).
        /// </summary>
        private static void GhostMade(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }

            GameObject made = __instance.m_placementGhost;
            // Old state is cleared first, so a ghost that isn't ours leaves nothing stale behind.
            Forget();

            if (made == null || !MeasuringRod.Held(__instance)) { return; }

            if (made.name == CopyPrefab)
            {
                ghost = made;
                // Scroll steps are measured from this rotation.
                lastTurn = __instance.m_placeRotation;

                if (ringMaterial == null) { ringMaterial = new Material(Shader.Find("Sprites/Default")); }
                Color hue = BuilderRegistration.Tint;
                ring = new BoundaryRing(made.transform, ringMaterial, "Blueprint copy circle", new Color(hue.r, hue.g, hue.b, 0.9f));
                return;
            }

            Blueprint print;
            if (byPrefab.TryGetValue(made.name, out print))
            {
                ghost = made;
                layout = Lay(print, made.transform);
                lastTurn = __instance.m_placeRotation;
                float lifted;
                lift = lifts.TryGetValue(print, out lifted) ? lifted : 0f;
            }
        }

        /// <summary>
        /// Per-frame handling of a blueprint ghost: the copy circle is sized by
        /// scrolling, a blueprint turns with the scroll or is raised and lowered
        /// while the height key is held, and is then checked. False when the ghost
        /// isn't one of the blueprint pieces.
        /// </summary>
        internal static bool Ghost(Player player)
        {
            GameObject placed = player.m_placementGhost;
            if (placed == null || !IsMenuPiece(placed.name)) { return false; }

            // The ghost changed without the postfix seeing it, so it is set up again here.
            if (placed != ghost)
            {
                GhostMade(player);
            }

            if (placed.name == CopyPrefab)
            {
                int turn = player.m_placeRotation;
                if (turn != lastTurn)
                {
                    // Each scroll step changes the radius by 1 m, clamped to 2..30. Resetting the
                    // rotation keeps the circle ghost from turning. Example: 10 m with two steps
                    // up becomes 12 m.
                    radius = Mathf.Clamp(radius + (turn - lastTurn), MinRadius, MaxRadius);
                    player.m_placeRotation = lastTurn;
                    player.Message(MessageHud.MessageType.Center, "Copy circle: " + radius.ToString("0") + " m");
                }

                // A hidden ghost draws the circle at radius 0.
                float drawn = placed.activeSelf ? radius : 0f;
                Vector3 at = placed.transform.position;
                // A full redraw when the radius changes or the centre moves more than 5 cm (0.0025
                // is 0.05 squared). Otherwise the ring is only resized in place.
                if (ring != null && (drawn != ringRadius || (at - ringAt).sqrMagnitude > 0.0025f))
                {
                    ring.Draw(at, drawn, false);
                    ringAt = at;
                    ringRadius = drawn;
                }
                else if (ring != null && drawn > 0f)
                {
                    ring.Resize(at, drawn);
                }

                if (placed.activeSelf) { player.SetPlacementGhostValid(true); }
                return true;
            }

            if (layout == null) { return true; }

            if (layout.Built < layout.Models.Length)
            {
                // One slice of the models each frame until they're all made, so a
                // big blueprint builds its preview across the first frames.
                Build(layout, placed.transform, SliceMs);
            }

            int turned = player.m_placeRotation;
            // Only while the height key is held and the player takes input. Otherwise the scroll
            // turns the blueprint as usual.
            if (turned != lastTurn && Input.GetKey(HeightKey) && player.TakeInput())
            {
                int steps = turned - lastTurn;
                // Example: from 0, three steps up give 0.75 m. Clamped to ±10 m.
                lift = Mathf.Clamp(lift + steps * LiftStep, -MaxLift, MaxLift);
                // Kept per blueprint, so picking it again restores this height.
                lifts[layout.Print] = lift;
                player.m_placeRotation = lastTurn;
                turned = lastTurn;

                // The scroll step was taken for lifting: undo the turn it gave the ghost.
                placed.transform.rotation = Quaternion.Euler(0f, -player.m_placeRotationDegrees * steps, 0f) * placed.transform.rotation;
                player.Message(MessageHud.MessageType.Center, HeightWords(lift));
            }
            lastTurn = turned;

            if (!placed.activeSelf) { return true; }

            // Shifts the ghost so the lift counts from the ground the blueprint was copied from.
            // Example: Ground 0.5 and lift 0.75 move it up 0.25 m.
            placed.transform.position += Vector3.up * (lift - layout.Ground);

            // When the rod has already refused the spot, the blueprint's own refusal is dropped
            // and the rod's status stands.
            if (player.m_placementStatus != Player.PlacementStatus.Valid)
            {
                refusal = null;
                return true;   // the rod already says where nothing can go
            }

            Check(placed.transform, false);
            // The ghost is marked valid first and made Invalid only by this blueprint's own
            // refusal.
            player.SetPlacementGhostValid(true);
            if (refusal != null)
            {
                player.m_placementStatus = Player.PlacementStatus.Invalid;
            }
            return true;
        }

        /// <summary>
        /// Lays a blueprint out under the ghost: each part's prefab, shape, support
        /// needs and the links between parts. Pieces the builder can't place yet are
        /// listed as unknown. Blueprints up to WholeParts parts get their models
        /// here; bigger ones a slice a frame.
        /// </summary>
        private static Layout Lay(Blueprint print, Transform parent)
        {
            Player player = Player.m_localPlayer;
            HashSet<string> hammer = MeasuringRod.HammerNames();
            int count = print.Parts.Count;

            Layout lay = new Layout
            {
                Print = print,
                Prefabs = new GameObject[count],
                Nodes = new BlueprintMath.Node[count],
                InternalGround = new bool[count],
                ComLocal = new Vector3[count],
                Boxes = new PlanSupport.Bound[count][],
                Templates = new WearNTear[count],
                Models = new GameObject[count],
                Ready = new bool[count],
                Waits = new bool[count],
                Painted = new PlanGhost.Look[count],
                Support = new float[count],
                Station = new string[count],
                Provides = new CraftingStation[count],
                Pieces = new Piece[count],
            };
            List<PlanSupport.Bound>[] plain = new List<PlanSupport.Bound>[count];
            Dictionary<string, bool> reachable = new Dictionary<string, bool>();
            float highestResting = float.MinValue;

            for (int i = 0; i < count; i++)
            {
                Blueprint.Part part = print.Parts[i];
                BlueprintMath.Node node = lay.Nodes[i] = new BlueprintMath.Node();
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(part.Prefab) : null;
                Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
                lay.Prefabs[i] = prefab;
                lay.Pieces[i] = piece;
                lay.Ready[i] = true;
                // Flat distance only. Example: a part at x 3, z 4 adds a reach of 5, at any
                // height.
                lay.Reach = Mathf.Max(lay.Reach, Mathf.Sqrt(part.At.x * part.At.x + part.At.z * part.At.z));
                lay.Station[i] = piece && piece.m_craftingStation ? piece.m_craftingStation.m_name : null;
                lay.Provides[i] = BuilderNeeds.StationOf(prefab);
                // Cached per prefab name, so a blueprint with many copies of one piece asks the
                // recipe check once.
                if (!reachable.TryGetValue(part.Prefab, out bool has))
                {
                    // Only a piece the hammer has, whose recipe is known, counts.
                    reachable[part.Prefab] = has = piece && hammer.Contains(part.Prefab)
                        && player && player.m_knownRecipes.Contains(piece.m_name) && player.HaveRequirements(piece, Player.RequirementMode.IsKnown);
                }

                WearNTear template;
                if (!has)
                {
                    node.Known = false;
                    string what = piece ? Localization.instance.Localize(piece.m_name) : part.Prefab;
                    if (!lay.Unknown.Contains(what)) { lay.Unknown.Add(what); }
                }
                Shape shape = prefab ? ShapeOf(prefab) : new Shape();
                if (part.Rests && prefab)
                {
                    // Only resting parts with a known prefab move the ground. With none, this
                    // stays at float.MinValue and Ground returns 0.
                    highestResting = Mathf.Max(highestResting, Lowest(shape, part.At, part.Rotation));
                }
                template = lay.Templates[i] = shape.Template;
                node.Needs = PlanSupport.Needs(template);
                node.Supports = template && template.m_supports;
                node.Material = template ? PlanSupport.Of(template.m_materialType) : default(PlanSupport.Material);
                node.Fixed = template ? node.Material.Max : 0f;
                lay.ComLocal[i] = part.At + part.Rotation * (template ? template.m_comOffset : Vector3.zero);
                lay.Boxes[i] = shape.Larger.Select(b => BlueprintMath.Move(b, part.At, part.Rotation)).ToArray();
                plain[i] = shape.Plain.Select(b => BlueprintMath.Move(b, part.At, part.Rotation)).ToList();
            }

            // Small blueprints get every model now. Bigger ones get them in slices from Ghost.
            if (count <= WholeParts) { Build(lay, parent, int.MaxValue); }

            lay.Ground = Ground(highestResting);

            // Bounds per part: every support box plus every plain one.
            Bounds[] bounds = new Bounds[count];
            for (int i = 0; i < count; i++)
            {
                List<PlanSupport.Bound> all = lay.Boxes[i].Concat(plain[i]).ToList();
                // A part with no boxes gets an empty bound at its own position, so it meets
                // nothing.
                if (all.Count == 0) { bounds[i] = new Bounds(print.Parts[i].At, Vector3.zero); continue; }
                // Reach is a half extent, hence the doubling to a size.
                Bounds b = new Bounds(all[0].Center, BlueprintMath.Reach(all[0]) * 2f);
                foreach (PlanSupport.Bound bound in all.Skip(1)) { b.Encapsulate(new Bounds(bound.Center, BlueprintMath.Reach(bound) * 2f)); }
                bounds[i] = b;
            }

            // Grid cells, each listing the parts whose plain bounds overlap them, so
            // each part only tests its nearby candidates. A part spanning too many
            // cells is a candidate everywhere.
            Dictionary<long, List<int>> cellsOf = new Dictionary<long, List<int>>();
            List<int> wide = new List<int>();
            List<int> any = new List<int>();
            for (int i = 0; i < count; i++)
            {
                // A part with no plain boxes gives nothing to stand on, so it is never indexed and
                // never becomes a candidate.
                if (plain[i].Count == 0) { continue; }
                any.Add(i);
                // A part spanning more than 64 cells isn't filed in cells. It goes in every part's
                // candidate list instead.
                if (!Cells(bounds[i], out Vector3Int low, out Vector3Int high)) { wide.Add(i); continue; }
                for (int x = low.x; x <= high.x; x++)
                {
                    for (int y = low.y; y <= high.y; y++)
                    {
                        for (int z = low.z; z <= high.z; z++)
                        {
                            long key = Cell(x, y, z);
                            List<int> list;
                            if (!cellsOf.TryGetValue(key, out list)) { cellsOf[key] = list = new List<int>(); }
                            list.Add(i);
                        }
                    }
                }
            }

            // Stores i + 1 for the part that last added index j, so the array never has to be
            // cleared between parts. The 0 it starts with can't be mistaken for part 0.
            int[] marked = new int[count];
            List<int> candidates = new List<int>();
            for (int i = 0; i < count; i++)
            {
                BlueprintMath.Node part = lay.Nodes[i];
                if (part.Needs && lay.Boxes[i].Length > 0)
                {
                    // When this part itself spans too many cells, it tests every part that has
                    // plain boxes.
                    List<int> near = any;
                    if (Cells(bounds[i], out Vector3Int low, out Vector3Int high))
                    {
                        near = candidates;
                        candidates.Clear();
                        candidates.AddRange(wide);
                        for (int x = low.x; x <= high.x; x++)
                        {
                            for (int y = low.y; y <= high.y; y++)
                            {
                                for (int z = low.z; z <= high.z; z++)
                                {
                                    List<int> list;
                                    if (!cellsOf.TryGetValue(Cell(x, y, z), out list)) { continue; }
                                    foreach (int j in list)
                                    {
                                        if (marked[j] != i + 1) { marked[j] = i + 1; candidates.Add(j); }
                                    }
                                }
                            }
                        }
                        candidates.Sort();   // ascending, the same order as a full pass
                    }
                    foreach (int base_ in near)
                    {
                        if (base_ == i || !bounds[i].Intersects(bounds[base_])) { continue; }

                        foreach (PlanSupport.Bound brick in lay.Boxes[i])
                        {
                            foreach (PlanSupport.Bound top in plain[base_])
                            {
                                if (!BlueprintMath.Overlap(brick, top)) { continue; }
                                // A support box touching a part with no WearNTear counts as ground
                                // inside the blueprint, and Check then skips the world search for
                                // this part.
                                if (lay.Templates[base_] == null)
                                {
                                    lay.InternalGround[i] = true;
                                }
                                else if (lay.Nodes[base_].Supports)
                                {
                                    part.Links.Add(new BlueprintMath.Link
                                    {
                                        Other = base_,
                                        Point = BlueprintMath.Closest(top, lay.ComLocal[i]),
                                        Distance = BlueprintMath.Distance(
                                            lay.ComLocal[i],
                                            lay.ComLocal[base_],
                                            print.Parts[base_].At,
                                            lay.Templates[i] && lay.Templates[i].m_forceCorrectCOMCalculation)
                                    });
                                }
                            }
                        }
                    }
                }
            }

            // A negative time makes the next Check run at once, whatever the old cache says.
            checkedTime = -1f;
            return lay;
        }

        /// <summary>The height the blueprint's resting parts stand at: the highest of their feet, or 0 when none is above it.</summary>
        internal static float Ground(float highestResting)
        {
            if (highestResting > 0f) { return highestResting; }

            return 0f;
        }

        /// <summary>
        /// The range of grid cells a box covers; false when that is more than 64 cells.
        /// </summary>
        internal static bool Cells(Bounds b, out Vector3Int low, out Vector3Int high)
        {
            low = Vector3Int.FloorToInt(b.min / GridCell);
            high = Vector3Int.FloorToInt(b.max / GridCell);
            // The product is taken in long so a very tall or wide box can't overflow int. Example:
            // bounds from (0, 0, 0) to (10, 3, 10) with 4 m cells cover cells 0..2, 0..0 and 0..2,
            // which is 3 × 1 × 3 = 9 cells and fits.
            return (long)(high.x - low.x + 1) * (high.y - low.y + 1) * (high.z - low.z + 1) <= 64L;
        }

        internal static long Cell(int x, int y, int z)
        {
            // Packs three cell coordinates into one key, 21 bits each. Negative coordinates keep
            // only their low 21 bits, so keys stay distinct only for coordinates within a span of
            // 2,097,152 cells. Example: Cell(1, 2, 3) is (1 << 42) | (2 << 21) | 3.
            return ((long)(x & 2097151) << 42) | ((long)(y & 2097151) << 21) | (long)(z & 2097151);
        }

        /// <summary>Makes the models not made yet, until the time budget runs out.</summary>
        private static void Build(Layout lay, Transform parent, int milliseconds)
        {
            Stopwatch time = Stopwatch.StartNew();
            while (lay.Built < lay.Models.Length)
            {
                // Checked before each model, so int.MaxValue builds all of them, and a small
                // budget still builds at least one a frame.
                if (time.ElapsedMilliseconds >= milliseconds) { return; }
                int i = lay.Built;
                GameObject prefab = lay.Prefabs[i];
                if (prefab != null && parent != null)
                {
                    Blueprint.Part part = lay.Print.Parts[i];
                    GameObject model = lay.Models[i] = PlanGhost.Shape(prefab, parent, part.At, part.Rotation);
                    PlanGhost.Look look = PlanGhost.Of(lay.Ready[i], lay.Waits[i]);
                    // Shape makes the model in the Ready look. It is repainted only when the check
                    // says otherwise.
                    lay.Painted[i] = PlanGhost.Look.Ready;   // what Shape built
                    if (look != PlanGhost.Look.Ready) { PlanGhost.Paint(model, look); lay.Painted[i] = look; }
                }
                lay.Built++;
            }
        }

        // Standing pieces and the builder's plans near a blueprint's origin, by the
        // stable hash of their prefab name and their transform.
        private static Spots Standing(Vector3 origin, float reach)
        {
            Spots found = new Spots();
            int ghostLayer = LayerMask.NameToLayer("ghost");
            // The squared reach plus 1 m, so pieces just past the outermost part's origin are
            // still found.
            float far = (reach + 1f) * (reach + 1f);
            bool Near(Vector3 at)
            {
                float dx = at.x - origin.x, dz = at.z - origin.z;
                return dx * dx + dz * dz <= far;
            }

            foreach (BuildPlan plan in BuildPlan.Loaded)
            {
                if (plan && plan.View && plan.View.IsValid() && Near(plan.transform.position))
                {
                    found.Add(plan.PieceHash, plan.transform.position, plan.transform.rotation);
                }
            }

            foreach (Piece piece in Piece.s_allPieces)
            {
                // Ghosts are skipped, and plans too, since those were already taken from
                // BuildPlan.Loaded by PieceHash.
                if (!piece || piece.gameObject.layer == ghostLayer) { continue; }
                if (!Near(piece.transform.position)) { continue; }
                if (piece.GetComponent<BuildPlan>()) { continue; }
                found.Add(Utils.GetPrefabName(piece.gameObject).GetStableHashCode(), piece.transform.position, piece.transform.rotation);
            }
            return found;
        }

        private static Shape ShapeOf(GameObject prefab)
        {
            Shape shape;
            if (shapes.TryGetValue(prefab, out shape)) { return shape; }

            shape = new Shape { Template = prefab.GetComponent<WearNTear>() };
            Transform set = prefab.transform;
            Matrix4x4 toLocal = set.worldToLocalMatrix;
            Vector3 setScale = set.lossyScale;
            int mask = PlanSupport.Mask;

            // Every solid collider outside a rigidbody, as a box in the prefab's own
            // frame: Larger is grown by 0.3 m for support, Plain is what other parts
            // can stand on.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                // Triggers and colliders under a rigidbody are not solid building shape.
                if (!collider || collider.isTrigger || collider.GetComponentInParent<Rigidbody>()) { continue; }

                Transform part = collider.transform;
                Matrix4x4 fromLocal = toLocal * part.localToWorldMatrix;
                // The child's scale relative to the prefab's root. The root scale itself is left
                // out, since placed copies carry their own.
                Vector3 rel = new Vector3(
                    part.lossyScale.x / Nz(setScale.x),
                    part.lossyScale.y / Nz(setScale.y),
                    part.lossyScale.z / Nz(setScale.z));
                Vector3 localCenter;
                Vector3 localSize;
                if (collider is BoxCollider box)
                {
                    localCenter = box.center;
                    localSize = box.size;
                }
                else if (collider is MeshCollider mesh && mesh.sharedMesh)
                {
                    localCenter = mesh.sharedMesh.bounds.center;
                    localSize = mesh.sharedMesh.bounds.size;
                }
                else if (collider is SphereCollider sphere)
                {
                    localCenter = sphere.center;
                    localSize = Vector3.one * sphere.radius * 2f;
                }
                else if (collider is CapsuleCollider capsule)
                {
                    localCenter = capsule.center;
                    localSize = Vector3.one * capsule.radius * 2f;
                    // The long axis takes the height, but never less than the diameter.
                    localSize[Mathf.Clamp(capsule.direction, 0, 2)] = Mathf.Max(capsule.height, capsule.radius * 2f);
                }
                else { continue; }
                Quaternion rotation = Quaternion.Inverse(set.rotation) * part.rotation;
                // Despite its name this is the full scaled size. Each Bound halves it.
                Vector3 half = Vector3.Scale(localSize, new Vector3(Mathf.Abs(rel.x), Mathf.Abs(rel.y), Mathf.Abs(rel.z)));
                Vector3 center = fromLocal.MultiplyPoint3x4(localCenter);
                // A disabled box collider still counts for support but, by the next test, is never
                // something to stand on.
                if (collider.enabled || collider is BoxCollider)
                {
                    // The size is still a full size here, halved into Half. Adding 0.3 grows each
                    // face by 0.15 m.
                    shape.Larger.Add(new PlanSupport.Bound { Center = center, Half = (half + Vector3.one * 0.3f) * 0.5f, Rotation = rotation });
                }
                if (collider.enabled && (mask & (1 << collider.gameObject.layer)) != 0)
                {
                    shape.Plain.Add(new PlanSupport.Bound { Center = center, Half = half * 0.5f, Rotation = rotation });
                }
            }
            return shapes[prefab] = shape;
        }

        /// <summary>Feet of a part as its colliders put it: the plain boxes when it has any, else the larger ones raised by RestBand.</summary>
        internal static float Lowest(PlanSupport.Bound[] plain, PlanSupport.Bound[] larger, Vector3 at, Quaternion rotation)
        {
            bool level = plain.Length > 0;
            PlanSupport.Bound[] src = level ? plain : larger;
            if (src.Length == 0) { return at.y; }

            float lowest = float.MaxValue;
            foreach (PlanSupport.Bound b in src)
            {
                PlanSupport.Bound moved = BlueprintMath.Move(b, at, rotation);
                lowest = Mathf.Min(lowest, moved.Center.y - BlueprintMath.Reach(moved).y);
            }
            // Without plain boxes the larger ones are used, raised by their RestBand growth.
            // Example: a larger box with a half height of 1.15 centred at 1.15 gives a bottom of
            // 0, so the foot is 0.15.
            return level ? lowest : lowest + RestBand;
        }

        private static float Lowest(Shape shape, Vector3 at, Quaternion rotation)
        {
            return Lowest(shape.Plain.ToArray(), shape.Larger.ToArray(), at, rotation);
        }

        /// <summary>
        /// A zero scale is read as 1 so the division above never divides by zero.
        /// </summary>
        private static float Nz(float v) { return Mathf.Abs(v) < 0.00001f ? 1f : v; }

        /// <summary>
        /// Checks the blueprint where it stands: support, placement rules and
        /// crafting stations, repainting each model and setting the refusal.
        /// Cached for a tenth of a second (a second while it stays put); a big
        /// blueprint is gathered a slice a frame unless the check is forced.
        /// </summary>
        private static void Check(Transform at, bool force)
        {
            Layout lay = layout;
            if (lay == null) { return; }

            int total = lay.Nodes.Length;
            // A forced check (a click) always runs whole, so the refusal matches what gets placed.
            bool wholly = force || total <= WholeParts;

            if (force || lay.Next < 0)
            {
                // Moving more than 1 cm, or turning past the threshold, drops the cache to a tenth
                // of a second. Standing still keeps it for a whole second.
                bool moved = (at.position - checkedAt).sqrMagnitude > 0.0001f || Quaternion.Angle(at.rotation, checkedTurn) > CheckSeconds;
                float age = Time.unscaledTime - checkedTime;
                if (!force && checkedTime >= 0f && (moved ? age < CheckSeconds : age < RecheckSeconds))
                {
                    return;
                }

                checkedAt = at.position;
                checkedTurn = at.rotation;
                checkedTime = Time.unscaledTime;
                lay.Next = 0;
                lay.Frames = 0;
                lay.GatherMs = 0d;
            }

            // The pose saved when the pass began is used, not the ghost's current one, so a pass
            // spread over frames measures every part at the same place.
            Vector3 origin = checkedAt;
            Quaternion turn = checkedTurn;
            Stopwatch part = Stopwatch.StartNew();
            while (lay.Next < total)
            {
                // The time is tested before each part, so even a sliced pass gets through at least
                // one part a frame.
                if (!wholly && part.ElapsedMilliseconds >= SliceMs) { break; }

                int i = lay.Next;
                BlueprintMath.Node node = lay.Nodes[i];
                node.Com = origin + turn * lay.ComLocal[i];
                node.External.Clear();
                node.Grounded = lay.InternalGround[i];

                if (node.Known && node.Needs && !node.Grounded)
                {
                    IEnumerable<PlanSupport.Bound> boxes = lay.Boxes[i].Select(b => BlueprintMath.Move(b, origin, turn));
                    node.Grounded = PlanSupport.Gather(boxes, null, node.Com, lay.Templates[i], true, null, node.External);
                }

                lay.Next++;
            }

            lay.Frames++;
            lay.GatherMs += part.Elapsed.TotalMilliseconds;
            // Support is solved only once every part has been gathered. Until then the models keep
            // their last paint.
            if (lay.Next < total) { return; }

            lay.Next = -1;
            // The cache age counts from when the pass finished, not from when it started.
            checkedTime = Time.unscaledTime;
            part.Restart();
            float[] supports = BlueprintMath.Solve(lay.Nodes, (i, link) => origin + turn * link.Point);

            string lacking;
            bool[] detached = Stationless(lay, origin, turn, out lacking);

            int rules = 0, foundation = 0, waiting = 0, blocked = 0;
            PlanRules.Block block = PlanRules.Block.None;
            bool mixed = false;
            for (int i = 0; i < lay.Nodes.Length; i++)
            {
                lay.Support[i] = supports[i];
                bool ok = BlueprintMath.Ready(lay.Nodes[i], supports[i]);
                // Unknown parts aren't tested against the placement rules.
                PlanRules.Block refused = lay.Nodes[i].Known
                    ? PlanRules.At(lay.Pieces[i], origin + turn * lay.Print.Parts[i].At) : PlanRules.Block.None;
                bool ready = ok && refused == PlanRules.Block.None;
                if (!ready) { rules++; }
                if (refused != PlanRules.Block.None)
                {
                    blocked++;
                    // When blocked parts fail different rules, None goes to the message instead of
                    // a single reason.
                    if (block == PlanRules.Block.None) { block = refused; } else if (block != refused) { mixed = true; }
                }
                else if (!ok && lay.Nodes[i].Known) { foundation++; }
                else if (ok && detached[i]) { waiting++; }

                lay.Ready[i] = ready;
                lay.Waits[i] = ready && detached[i];
                PlanGhost.Look look = PlanGhost.Of(ready, lay.Waits[i]);
                // Only models already made are repainted. Build paints later models from Ready and
                // Waits when it makes them.
                if (lay.Models[i] != null && lay.Painted[i] != look) { PlanGhost.Paint(lay.Models[i], look); lay.Painted[i] = look; }
            }

            // Only big blueprints are logged: once per layout, and again on every click.
            if (total > WholeParts && (force || !lay.Logged))
            {
                lay.Logged = true;
                Jotunn.Logger.LogInfo("Fenvelor blueprint: \"" + lay.Print.Name + "\", " + total + " parts, " + rules
                    + " red: touches " + lay.GatherMs.ToString("0") + " ms over " + lay.Frames + (lay.Frames == 1 ? " frame" : " frames")
                    + ", sums " + part.Elapsed.TotalMilliseconds.ToString("0") + " ms" + (force ? " (click)" : ""));
            }

            // Unknown pieces first, then placement rules, then missing support.
            refusal = lay.Unknown.Count > 0
                ? "You haven't discovered these pieces yet: " + string.Join(", ", lay.Unknown.Take(6)) + (lay.Unknown.Count > 6 ? " and more" : "")
                : blocked > 0 ? PlanRules.Words(mixed ? PlanRules.Block.None : block, blocked)
                : foundation > 0
                ? foundation + (foundation == 1 ? " piece" : " pieces") + " would have nothing holding them up here (shown red). " + KeyWords(HeightKey) + " + scroll raises or lowers it"
                : null;
            lay.Waiting = waiting;
            lay.Lacking = lacking;
        }

        /// <summary>
        /// Which parts have no crafting station of theirs in range, counting the
        /// stations other plans and this blueprint's own standing stations would
        /// give; names the first station missing. Nothing is missing when the
        /// world needs no workbench.
        /// </summary>
        private static bool[] Stationless(Layout lay, Vector3 origin, Quaternion turn, out string lacking)
        {
            int n = lay.Nodes.Length;
            bool[] detached = new bool[n];
            lacking = null;
            // Nothing waits when no part needs a station, or when the world's NoWorkbench key is
            // set.
            if (!lay.Station.Any(name => name != null) || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)))
            {
                return detached;
            }

            List<BuilderNeeds.Source> sources = new List<BuilderNeeds.Source>(MeasuringRod.Planned());
            for (int i = 0; i < n; i++)
            {
                CraftingStation found = lay.Provides[i];
                BlueprintMath.Node node = lay.Nodes[i];
                // Only known parts that are themselves stations can give range.
                if (!found || !node.Known) { continue; }

                // A station part gives range only if it would stand: it needs no support, it
                // touches support, or its contacts would hold it.
                bool held = !node.Needs;
                if (!held)
                {
                    List<PlanSupport.Contact> link = new List<PlanSupport.Contact>();
                    held = PlanSupport.Gather(lay.Boxes[i].Select(b => BlueprintMath.Move(b, origin, turn)), null, node.Com, lay.Templates[i], false, null, link)
                        || PlanSupport.Stands(lay.Templates[i], PlanSupport.Combine(node.Material, node.Com, link, false));
                }
                if (held)
                {
                    sources.Add(new BuilderNeeds.Source { Name = found.m_name, At = origin + turn * lay.Print.Parts[i].At, Range = found.m_rangeBuild });
                }
            }

            string Said(string name) { return Localization.instance != null ? Localization.instance.Localize(name) : name; }
            for (int i = 0; i < n; i++)
            {
                string name = lay.Station[i];
                if (name == null || !lay.Nodes[i].Known) { continue; }
                Vector3 at = origin + turn * lay.Print.Parts[i].At;
                // Stations standing in the world are tried first, then planned ones and this
                // blueprint's own.
                if (CraftingStation.HaveBuildStationInRange(name, at)) { continue; }
                if (sources.Any(source => BuilderNeeds.Within(source, name, at))) { continue; }
                detached[i] = true;
                if (lacking == null) { lacking = Said(name); }
            }
            return detached;
        }

        /// <summary>
        /// A click with one of the blueprint pieces selected: the copy tool copies,
        /// a blueprint is checked once more and pasted, a batch of parts a frame
        /// (see <see cref="Step"/>). False when the selection isn't one of ours.
        /// </summary>
        internal static bool Place(Player player, Piece selected)
        {
            if (!selected || !IsMenuPiece(selected.gameObject.name)) { return false; }

            // Refreshes the ghost so the click acts on where the cursor is now.
            player.UpdatePlacementGhost(true);
            GameObject made = player.m_placementGhost;
            if (made == null || !made.activeSelf)
            {
                player.Message(MessageHud.MessageType.Center, "Aim at the ground or a building first");
                return true;
            }

            if (selected.gameObject.name == CopyPrefab)
            {
                Copy(player, made.transform.position);
                return true;
            }

            if (job != null && runner == null) { job = null; }   // a paste whose runner is gone doesn't lock the tool
            if (job != null)
            {
                player.Message(MessageHud.MessageType.Center, StillPlacing);
                return true;
            }
            Layout lay = layout;

            // A forced check, so the refusal is about exactly what gets placed.
            bool lifted = refusal != null;
            if (lay != null && (lifted || player.m_placementStatus == Player.PlacementStatus.Valid))
            {
                Check(made.transform, true);
                if (refusal != null)
                {
                    player.Message(MessageHud.MessageType.Center, refusal);
                    return true;
                }
                if (lifted) { player.m_placementStatus = Player.PlacementStatus.Valid; }
            }

            if (player.m_placementStatus != Player.PlacementStatus.Valid)
            {
                player.Message(MessageHud.MessageType.Center, MeasuringRod.Refusal(player.m_placementStatus));
                return true;
            }

            Paste(player, made.transform);
            return true;
        }

        internal static string WaitWords(int waiting, string station)
        {
            return waiting > 0 && !string.IsNullOrEmpty(station)
                ? ". " + waiting + (waiting == 1 ? " waits" : " wait") + " for a " + station + " in range before building starts"
                : "";
        }

        /// <summary>The message for a copy circle holding more pieces than a blueprint can.</summary>
        internal static string TooMany(int found)
        {
            return "That's " + found.ToString("N0", CultureInfo.InvariantCulture) + " pieces; a blueprint holds up to " + 5000.ToString("N0", CultureInfo.InvariantCulture) + ". Make the circle smaller.";
        }

        /// <summary>
        /// Copies every player-built piece and plan inside the circle that the
        /// hammer can place into a new blueprint, then asks for its name.
        /// </summary>
        private static void Copy(Player player, Vector3 center)
        {
            HashSet<string> placeable = MeasuringRod.HammerNames();
            int ghostLayer = LayerMask.NameToLayer("ghost");
            List<(string Prefab, Vector3 At, Quaternion Turn, Piece Source)> found = new List<(string, Vector3, Quaternion, Piece)>();

            foreach (Piece piece in Piece.s_allPieces)
            {
                if (!piece || piece.gameObject.layer == ghostLayer) { continue; }
                ZNetView view = piece.GetComponent<ZNetView>();
                // Only pieces with a valid network view are copied.
                if (!view || !view.IsValid()) { continue; }

                Vector3 at = piece.transform.position;
                float dx = at.x - center.x, dz = at.z - center.z;
                // Flat distance only, so the circle takes pieces at any height.
                if (dx * dx + dz * dz > radius * radius) { continue; }

                BuildPlan plan = piece.GetComponent<BuildPlan>();
                // A plan is copied as the piece it will become. A standing piece is copied only if
                // a player placed it.
                string prefab = plan ? (plan.Prefab ? plan.Prefab.name : null)
                    : piece.IsPlacedByPlayer() ? Utils.GetPrefabName(piece.gameObject) : null;
                if (prefab == null || !placeable.Contains(prefab)) { continue; }

                found.Add((prefab, at, piece.transform.rotation, piece));
            }

            if (found.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "Nothing to copy here: no building pieces or plans inside the circle");
                return;
            }
            // The same 5,000 limit TooMany names.
            if (found.Count > 5000)
            {
                player.Message(MessageHud.MessageType.Center, TooMany(found.Count));
                return;
            }

            // The blueprint's origin is the circle's centre at the lowest foot of its
            // pieces; a piece without a known prefab counts by its position.
            float lowest = float.MaxValue;
            foreach (var piece in found)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
                // A piece whose prefab isn't found counts by its own position.
                lowest = Mathf.Min(lowest, prefab ? Lowest(ShapeOf(prefab), piece.At, piece.Turn) : piece.At.y);
            }
            // Parts are stored relative to this point, so a part at the lowest foot gets y 0.
            Vector3 anchor = new Vector3(center.x, lowest, center.z);

            Blueprint print = new Blueprint { Name = Blueprint.Unique("Blueprint " + (all.Count + 1), all.Select(p => p.Name)) };
            foreach (var piece in found)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
                print.Parts.Add(new Blueprint.Part
                {
                    Prefab = piece.Prefab,
                    At = piece.At - anchor,
                    Rotation = piece.Turn,
                    Rests = prefab && Rests(piece.Source, ShapeOf(prefab), piece.At, piece.Turn),
                });
            }

            // With no text input, the blueprint is saved at once under its default name.
            if (!TextInput.instance)
            {
                new Namer(print).SetText(print.Name);
                return;
            }
            player.Message(MessageHud.MessageType.Center, "Copied " + found.Count + (found.Count == 1 ? " piece" : " pieces"));
            // Names are limited to 40 characters.
            TextInput.instance.RequestText(new Namer(print), "Name this blueprint", 40);
        }

        /// <summary>Whether a piece stands on the ground itself: terrain at its feet, or a solid collider under them that belongs to no piece.</summary>
        private static bool Rests(Piece piece, Shape shape, Vector3 at, Quaternion rotation)
        {
            bool level = shape.Plain.Count > 0;
            List<PlanSupport.Bound> src = level ? shape.Plain : shape.Larger;
            if (!piece || src.Count == 0) { return false; }

            Vector3 min = Vector3.one * float.MaxValue;
            Vector3 max = Vector3.one * float.MinValue;
            foreach (PlanSupport.Bound b in src)
            {
                PlanSupport.Bound moved = BlueprintMath.Move(b, at, rotation);
                Vector3 reach = BlueprintMath.Reach(moved);
                min = Vector3.Min(min, moved.Center - reach);
                max = Vector3.Max(max, moved.Center + reach);
            }
            if (!level)
            {
                // Larger boxes are grown by 0.3 m in total, which is RestBand on each side. Taking
                // it back off gives the collider's true extent. Example: a 2 m box has a half of
                // 1.15, and min -1.15 + 0.15 = -1.
                min += Vector3.one * RestBand;
                max -= Vector3.one * RestBand;
            }

            Vector3 foot = new Vector3((min.x + max.x) * 0.5f, min.y, (min.z + max.z) * 0.5f);
            float height;
            // Terrain counts when it lies no more than RestBand below the feet.
            if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(foot, out height) && height >= min.y - RestBand)
            {
                return true;
            }

            // Probes a slab 0.3 m tall centred at the feet, with the footprint drawn in 5 cm from
            // each side but never narrower than 5 cm each way.
            Vector3 half = new Vector3(Mathf.Max((max.x - min.x) * 0.5f - 0.05f, 0.05f), RestBand, Mathf.Max((max.z - min.z) * 0.5f - 0.05f, 0.05f));
            // Only the first 32 colliders the probe finds are looked at.
            int hits = Physics.OverlapBoxNonAlloc(foot, half, restHits, Quaternion.identity, PlanSupport.Mask);
            for (int i = 0; i < hits; i++)
            {
                Collider hit = restHits[i];
                // Ground here is any solid, non-rigidbody collider that belongs to no piece.
                if (hit && !hit.isTrigger && !hit.attachedRigidbody && !hit.GetComponentInParent<Piece>()) { return true; }
            }
            return false;
        }

        private sealed class Namer : TextReceiver
        {
            private readonly Blueprint print;
            internal Namer(Blueprint print) { this.print = print; }
            public string GetText() { return print.Name; }

            public void SetText(string text)
            {
                string name = Blueprint.Clean(text);
                // An empty or all-invalid name keeps the default.
                if (name.Length == 0) { name = print.Name; }
                print.Name = Blueprint.Unique(name, all.Select(p => p.Name));

                Player player = Player.m_localPlayer;
                string problem;
                // A blueprint that fails to save isn't added, so it never appears on the menu.
                if (!Save(print, out problem))
                {
                    if (player) { player.Message(MessageHud.MessageType.Center, "The blueprint couldn't be saved: " + problem); }
                    return;
                }

                all.Add(print);
                MeasuringRod.Sync();
                if (!BlueprintTab.Installed)
                {
                    try { PieceManager.Instance.AddPieceCategory(CategoryName); } catch (Exception) { }
                }
                if (player)
                {
                    player.UpdateAvailablePiecesList();
                    player.Message(MessageHud.MessageType.Center,
                        "Blueprint \"" + print.Name + "\" saved: " + Describe(print).Split('.')[0] + ". It's in the rod's Blueprints tab.");
                }
            }
        }

        /// <summary>
        /// Lays the next batch of the running paste's plans (WholeParts on the first
        /// frame, PasteAFrame after), skipping parts already standing, and reports
        /// when the last one is laid.
        /// </summary>
        private static void Step()
        {
            Job run = job;
            if (run == null) { return; }

            Player player = Player.m_localPlayer;
            Layout lay = run.Lay;
            int total = lay.Nodes.Length;
            // Losing the player or the scene ends the paste where it stands.
            if (!player || !ZNetScene.instance) { EndJob(); return; }

            Stopwatch time = Stopwatch.StartNew();
            // The first batch is WholeParts, later ones PasteAFrame. Example: 1,200 parts take
            // 500, then 100 a frame, which is 8 frames in all.
            for (int batch = run.Next == 0 ? WholeParts : PasteAFrame; run.Next < total && batch > 0; batch--)
            {
                int i = run.Next;
                GameObject prefab = lay.Prefabs[i];
                // A part whose prefab wasn't found counts as failed and is stepped over.
                if (!prefab) { run.Failed++; run.Next++; continue; }

                Blueprint.Part part = lay.Print.Parts[i];
                Vector3 at = run.Origin + run.Turn * part.At;
                Quaternion turn = run.Turn * part.Rotation;
                int id = prefab.name.GetStableHashCode();

                // A part already standing at this spot is counted, not laid again. A part just
                // laid is filed, so a duplicate later in the same blueprint is skipped.
                if (run.Taken.Has(id, at, turn)) { run.There++; }
                else if (BuildPlan.Create(prefab, at, turn, 0, run.Id, run.Index, run.Creator, run.Support[i])) { run.Placed++; run.Taken.Add(id, at, turn); }
                else { run.Failed++; }
                run.Next++;
            }

            run.Frames++;
            run.WorstMs = Math.Max(run.WorstMs, time.Elapsed.TotalMilliseconds);
            if (run.Next < total) { return; }

            player.Message(MessageHud.MessageType.Center,
                "Placed " + run.Placed + (run.Placed == 1 ? " plan" : " plans")
                + (run.There > 0 ? ", " + run.There + " already there" : "")
                + (run.Failed > 0 ? ", " + run.Failed + " couldn't be placed" : "")
                + WaitWords(lay.Waiting, lay.Lacking));
            if (total > WholeParts)
            {
                Jotunn.Logger.LogInfo("Fenvelor blueprint: pasted \"" + lay.Print.Name + "\", " + run.Placed + " plans in "
                    + (Time.unscaledTime - run.Started).ToString("0.0") + " s over " + run.Frames
                    + " frames (slowest " + run.WorstMs.ToString("0") + " ms of laying)");
            }
            EndJob();
        }

        private static void Paste(Player player, Transform at)
        {
            Layout lay = layout;
            if (lay == null || job != null) { return; }

            job = new Job
            {
                Lay = lay,
                Support = (float[])lay.Support.Clone(),
                Origin = at.position,
                Turn = at.rotation,
                Taken = Standing(at.position, lay.Reach),
                Id = player.GetPlayerID(),
                Index = BuildPlan.LocalCreatorIndex(),
                Creator = Game.instance ? Game.instance.GetPlayerProfile().GetName() : "",
                Started = Time.unscaledTime,
            };

            // What a single plan click does: spends the use, faces the cursor and plays the swing.
            player.m_lastToolUseTime = Time.time;
            player.FaceLookDirection();
            ItemDrop.ItemData tool = ((Humanoid)player).GetRightItem();
            if (tool != null) { player.m_zanim.SetTrigger(tool.m_shared.m_attack.m_attackAnimation); }

            Step();   // the first parts land this frame, not after a wait
            // A job of up to WholeParts parts finishes inside this first Step, so no runner is
            // made.
            if (job == null) { return; }
            runner = new GameObject("Fenvelor blueprint paste");
            runner.AddComponent<Runner>();
            player.Message(MessageHud.MessageType.Center, "Placing " + lay.Nodes.Length + " plans…");
        }

        private static void EndJob()
        {
            job = null;
            if (runner) { UnityEngine.Object.Destroy(runner); }
            runner = null;
        }

        /// <summary>
        /// Pieces already standing near the paste point, by prefab hash and
        /// transform. Parts are added as they are laid, so a later part of the same
        /// paste finds an earlier one.
        /// </summary>
        internal sealed class Spots
        {
            /// <summary>Standing pieces filed under the one-metre cell of their position, so a part asks only the few cells around its own spot.</summary>
            private readonly Dictionary<long, List<(int Piece, Vector3 At, Quaternion Turn)>> cells = new Dictionary<long, List<(int, Vector3, Quaternion)>>();

            internal void Add(int piece, Vector3 at, Quaternion turn)
            {
                // One-metre cells, keyed like the layout grid.
                long key = Cell(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y), Mathf.FloorToInt(at.z));
                List<(int Piece, Vector3 At, Quaternion Turn)> list;
                if (!cells.TryGetValue(key, out list)) { cells[key] = list = new List<(int Piece, Vector3 At, Quaternion Turn)>(); }
                list.Add((piece, at, turn));
            }

            internal bool Has(int piece, Vector3 at, Quaternion turn)
            {
                // Each axis is searched 6 cm either side, so a spot near a cell edge also finds
                // pieces filed in the next cell.
                int x0 = Mathf.FloorToInt(at.x - 0.06f), x1 = Mathf.FloorToInt(at.x + 0.06f);
                int y0 = Mathf.FloorToInt(at.y - 0.06f), y1 = Mathf.FloorToInt(at.y + 0.06f);
                int z0 = Mathf.FloorToInt(at.z - 0.06f), z1 = Mathf.FloorToInt(at.z + 0.06f);
                for (int x = x0; x <= x1; x++)
                {
                    for (int y = y0; y <= y1; y++)
                    {
                        for (int z = z0; z <= z1; z++)
                        {
                            List<(int Piece, Vector3 At, Quaternion Turn)> list;
                            if (!cells.TryGetValue(Cell(x, y, z), out list)) { continue; }
                            foreach (var p in list)
                            {
                                if (p.Piece != piece) { continue; }
                                // A match needs the same prefab hash, less than 5 cm apart (0.0025
                                // is 0.05 squared), and less than 10° of turn.
                                if ((p.At - at).sqrMagnitude >= 0.0025f || Angle(p.Turn, turn) >= 10f) { continue; }
                                return true;
                            }
                        }
                    }
                }
                return false;
            }

            internal static float Angle(Quaternion a, Quaternion b)
            {
                // The absolute dot product makes q and -q, which are the same rotation, come out
                // equal. The clamp keeps Acos from receiving a value above 1. Example: a quarter
                // turn about y gives a dot of about 0.7071, so acos gives 45° and the angle is
                // 90°.
                float dot = Mathf.Min(Mathf.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
                return dot > 0.999999f ? 0f : Mathf.Acos(dot) * 2f * Mathf.Rad2Deg;
            }
        }
    }
}
