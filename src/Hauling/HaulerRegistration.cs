/*
 * Registers the hauling feature's game content and runs the wand-driven route picker. Once vanilla
 * prefabs are available, Register builds the shrine and relay pieces, a cloned flying spirit, a
 * stripped networked record prefab, the summoning stone item and three upgrade pieces, and sets
 * Ready only if every step succeeds. HaulerRelay answers Use by sending a Call command, and its
 * Harmony patches refuse relay placement outside the allowed area, both in the ghost preview and
 * on the final click. HaulerSelection keeps a single live instance: Begin creates it, Target feeds
 * clicked objects into a batch, AssignNext sends one Link command at a time and waits for the
 * record or Feedback, and LateUpdate highlights eligible targets until Cancel destroys it.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Fenvelor.Farming;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenvelor.Hauling
{
    internal static class HaulerRegistration
    {
        /// <summary>
        /// These strings are passed to Jotunn below as the prefab names of the registered pieces,
        /// spirit, record and item.
        /// </summary>
        internal const string PostName = "Fenvelor_HaulerPost";
        internal const string SpiritName = "Fenvelor_HaulerSpirit";
        internal const string OfferingName = "Fenvelor_HaulerOffering";
        internal const string RecordName = "Fenvelor_HaulerRecord";
        internal const string RelayName = "Fenvelor_HaulerRelay";
        /// <summary>
        /// Display name given to the summoning stone's ItemConfig.
        /// </summary>
        internal const string OfferingLabel = "Haulwright summoning stone";
        /// <summary>
        /// Set true only after every step of Register succeeds, and set false when any step throws,
        /// so it stays false until Register has run to completion.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// Cached by Asset on first use; it stays null if loading throws, so a later call tries the
        /// embedded resource again.
        /// </summary>
        private static AssetBundle bundle;

        internal static void Start()
        {
            // Register unsubscribes itself before doing any work, so this subscription leads to at
            // most one registration attempt.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }
        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        /// <summary>
        /// Loads the embedded bundle on first call, then looks assets up under a lowercased fixed
        /// prefix, so a name like "Post.prefab" becomes "assets/fenvelor/hauler/post.prefab". It
        /// throws if the resource or the bundle is missing; a name not found in the bundle yields
        /// Unity's null result.
        /// </summary>
        internal static T Asset<T>(string name) where T : UnityEngine.Object
        {
            if (!bundle)
            {
                using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Fenvelor.Art.Hauler");
                if (stream == null)
                {
                    throw new InvalidOperationException("Hauler artwork missing");
                }

                // AssetBundle.LoadFromMemory takes a byte array, so the manifest stream is first
                // copied into a MemoryStream.
                using var memory = new System.IO.MemoryStream();
                stream.CopyTo(memory);
                bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                if (!bundle)
                {
                    throw new InvalidOperationException("Hauler bundle failed to load");
                }
            }

            return bundle.LoadAsset<T>("assets/fenvelor/hauler/" + name.ToLowerInvariant());
        }

        private static void Register()
        {
            // Detaching first means that a throw later in this method still won't cause
            // registration to run again on a later firing of the event.
            Stop();
            // Any throw skips the remaining steps and is logged below instead of escaping into the
            // event. Pieces added before the failure stay registered even though Ready ends up
            // false.
            try
            {
                PieceConfig config = new PieceConfig
                {
                    Name = "Haulwright shrine",
                    Description = "Home for up to three Haulwrights, which carry items between your chests. Use a Haulwright summoning stone on it for each one. They work within 30 m of the shrine.",
                    PieceTable = "Fenvelor_WandPieces",
                    Category = "Fenvelor",
                    Enabled = true,
                    Requirements = new[]
                    {
                        new RequirementConfig("Wood", 10, 0, true),
                        new RequirementConfig("Stone", 5, 0, true),
                        new RequirementConfig("DeerHide", 3, 0, true)
                    }
                };
                // The piece is cloned from vanilla wood_pole. Its visual is swapped and HaulerPost
                // is attached before AddPiece, so both are part of the registered prefab.
                CustomPiece post = new CustomPiece(PostName, "wood_pole", config);
                ApplyPost(post.PiecePrefab);
                post.PiecePrefab.AddComponent<HaulerPost>();
                // A false result is turned into an exception, so the catch below sets Ready false
                // and skips everything after it.
                if (!PieceManager.Instance.AddPiece(post))
                {
                    throw new InvalidOperationException("Hauler post registration failed");
                }

                config = new PieceConfig
                {
                    Name = "Haulwright relay",
                    Description = "Adds a 200 m hauling area around itself. Build it within 200 m of a Haulwright shrine or another relay. Use it to call the Haulwrights over.",
                    PieceTable = "Fenvelor_WandPieces",
                    Category = "Fenvelor",
                    Enabled = true,
                    Requirements = new[]
                    {
                        new RequirementConfig("Stone", 5, 0, true),
                        new RequirementConfig("Wood", 5, 0, true),
                        new RequirementConfig("IronNails", 2, 0, true),
                        new RequirementConfig("GreydwarfEye", 1, 0, true)
                    }
                };
                CustomPiece relay = new CustomPiece(RelayName, "wood_pole", config);
                // Passing true picks the relay visual instead of the shrine visual.
                ApplyPost(relay.PiecePrefab, true);
                relay.PiecePrefab.AddComponent<HaulerRelay>();
                if (!PieceManager.Instance.AddPiece(relay))
                {
                    throw new InvalidOperationException("Hauler relay registration failed");
                }

                // The Wraith clone provides a ready networked flying body. ConfigureSpirit throws
                // if the clone lacks a Humanoid, CapsuleCollider, Rigidbody or ZNetView.
                GameObject spirit = PrefabManager.Instance.CreateClonedPrefab(SpiritName, "Wraith");
                ConfigureSpirit(spirit);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(spirit, false));
                // The record prefab is a wood_pole stripped down to Transform and ZNetView. This
                // leaves an invisible networked object whose persistent ZDO carries the
                // HaulerRecord data.
                GameObject record = PrefabManager.Instance.CreateClonedPrefab(RecordName, "wood_pole");
                // DestroyImmediate removes the child at once, so taking index 0 each time empties
                // the hierarchy.
                while (record.transform.childCount > 0)
                {
                    UnityEngine.Object.DestroyImmediate(record.transform.GetChild(0).gameObject);
                }
                // GetComponents returns an array snapshot, so destroying entries inside the loop
                // is fine. Transform can't be removed, and ZNetView is needed for the ZDO.
                foreach (Component component in record.GetComponents<Component>())
                {
                    if (!(component is Transform) && !(component is ZNetView))
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                }
                // Makes the record's ZDO persistent, so it is kept with the world save.
                record.GetComponent<ZNetView>().m_persistent = true;
                record.AddComponent<HaulerRecord>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(record, false));

                ItemConfig itemConfig = new ItemConfig
                {
                    Name = OfferingLabel,
                    Description = "Look at a Haulwright shrine and press this stone's hotbar key to summon one Haulwright (up to three per shrine).",
                    CraftingStation = "forge",
                    MinStationLevel = 1,
                    Amount = 1,
                    Enabled = true,
                    Requirements = new[]
                    {
                        new RequirementConfig("GreydwarfEye", 5, 0, true),
                        new RequirementConfig("Resin", 5, 0, true),
                        new RequirementConfig("Bronze", 1, 0, true)
                    }
                };
                // The item is cloned from GreydwarfEye, and RunicItemVisual then installs the
                // stone's own visual.
                CustomItem offering = new CustomItem(OfferingName, "GreydwarfEye", itemConfig);
                RunicItemVisual.Install(offering.ItemPrefab, BlenderPieceVisual.HaulerOffering);
                if (!ItemManager.Instance.AddItem(offering))
                {
                    throw new InvalidOperationException("Hauler offering registration failed");
                }
                // RegisterUpgrades throws on failure, and that throw is handled by the same catch,
                // so Ready also depends on all three upgrades registering.
                RegisterUpgrades();
                Ready = true;
                Jotunn.Logger.LogInfo("Fenvelor hauling registered: 3/6 spirits, 5/10 cargo slots, relay routing and post upgrades.");
            }
            catch (Exception exception)
            {
                Ready = false;
                Jotunn.Logger.LogError("Fenvelor hauler registration failed: " + exception);
            }
        }

        /// <summary>
        /// Registers the three upgrade pieces with indices 0 to 2. Each index selects
        /// HaulerAttachment.Names, Benefits and Prefabs plus UpgradeCosts, so all four arrays must
        /// hold at least three entries in matching order. The index is stored as Kind on the
        /// prefab's attachment.
        /// </summary>
        private static void RegisterUpgrades()
        {
            for (int i = 0; i < 3; i++)
            {
                PieceConfig config = new PieceConfig
                {
                    Name = HaulerAttachment.Names[i],
                    Description = HaulerAttachment.Benefits[i] + ". Build it within 5 m of a Haulwright shrine. One per shrine.",
                    PieceTable = "Fenvelor_WandPieces",
                    Category = "Fenvelor",
                    Requirements = UpgradeCosts[i]
                };
                CustomPiece piece = new CustomPiece(HaulerAttachment.Prefabs[i], "wood_pole", config);
                GameObject prefab = piece.PiecePrefab;
                BlenderPieceVisual.Install(prefab, BlenderPieceVisual.HaulerUpgrades[i]);
                HaulerAttachment attachment = prefab.AddComponent<HaulerAttachment>();
                attachment.Kind = i;
                if (!PieceManager.Instance.AddPiece(piece))
                {
                    throw new InvalidOperationException("Hauler upgrade registration failed");
                }
            }
        }

        /// <summary>
        /// Picks the shrine or relay visual for a piece prefab; Register calls it with the relay
        /// flag only for the relay.
        /// </summary>
        internal static void ApplyPost(GameObject prefab, bool relay = false)
        {
            BlenderPieceVisual.Install(prefab, relay ? BlenderPieceVisual.HaulerRelay : BlenderPieceVisual.HaulerPost);
        }

        /// <summary>
        /// Turns the cloned wraith into a player-faction hauler. It validates the required
        /// components, then strips combat, drops and the original AI, shrinks the collider, adds an
        /// eye point and freezes physics. Finally it hides every original renderer, light and LOD
        /// group before installing the hauler visual and behaviours.
        /// </summary>
        internal static void ConfigureSpirit(GameObject prefab)
        {
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>();
            if (!humanoid || !capsule || !prefab.GetComponent<Rigidbody>() || !prefab.GetComponent<ZNetView>())
            {
                throw new InvalidOperationException("Native flying body missing");
            }
            humanoid.m_name = "Haulwright";
            humanoid.m_faction = Character.Faction.Players;
            // An empty group and the Players faction take the wraith out of its monster group.
            humanoid.m_group = "";
            humanoid.m_health = 60f;
            // Replaces the wraith's resistances with the struct's default values.
            humanoid.m_damageModifiers = default(HitData.DamageModifiers);
            humanoid.m_deathEffects = new EffectList();
            // Both arrays are emptied, so the spirit spawns with no items or weapons.
            humanoid.m_defaultItems = humanoid.m_randomWeapon = Array.Empty<GameObject>();
            // The wraith's own AI is removed so that FarmSpiritAI is the only AI added here.
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MonsterAI>());
            prefab.AddComponent<FarmSpiritAI>();
            if (prefab.GetComponent<CharacterDrop>())
            {
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<CharacterDrop>());
            }
            // The new body is a small capsule centred on the origin, so the eye and head point are
            // placed 0.12 above that centre.
            prefab.transform.localScale = Vector3.one;
            capsule.height = 0.42f;
            capsule.radius = 0.21f;
            capsule.center = Vector3.zero;
            GameObject eye = new GameObject("HaulerEye");
            eye.transform.SetParent(prefab.transform, false);
            eye.transform.localPosition = Vector3.up * 0.12f;
            humanoid.m_eye = humanoid.m_head = eye.transform;
            ZNetView view = prefab.GetComponent<ZNetView>();
            // Persistent ZDOs keep spirits in the world save, and syncing the initial scale keeps
            // the unit scale across clients.
            view.m_persistent = true;
            view.m_syncInitialScale = true;
            ZSyncTransform sync = prefab.GetComponent<ZSyncTransform>();
            if (sync)
            {
                sync.m_characterParentSync = false;
                sync.m_syncRotation = true;
            }
            // Freezing every axis stops physics forces and collisions from moving or rotating the
            // body.
            prefab.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                group.enabled = false;
            }
            // Setting forceRenderingOff as well as disabled keeps the wraith meshes hidden even if
            // something re-enables the renderer.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }
            // Runs after the hide loops above, so only the renderers that HaulerSpiritVisual adds
            // are left visible.
            HaulerSpiritVisual.Apply(prefab);
            prefab.AddComponent<HaulerSpirit>();
            prefab.AddComponent<HaulerCargoVisual>();
            prefab.AddComponent<HaulerExpression>();
        }

        /// <summary>
        /// Costs for upgrade kinds 0, 1 and 2, in the same order as the HaulerAttachment name
        /// arrays used in RegisterUpgrades.
        /// </summary>
        private static readonly RequirementConfig[][] UpgradeCosts =
        {
            new[] { new RequirementConfig("FineWood", 10, 0, true), new RequirementConfig("Iron", 6, 0, true), new RequirementConfig("Stone", 10, 0, true) },
            new[] { new RequirementConfig("FineWood", 15, 0, true), new RequirementConfig("Silver", 5, 0, true), new RequirementConfig("Crystal", 3, 0, true) },
            new[] { new RequirementConfig("FineWood", 15, 0, true), new RequirementConfig("BlackMetal", 6, 0, true), new RequirementConfig("Tar", 5, 0, true) }
        };
    }

    /// <summary>
    /// A relay piece offers hover text and a Use action that sends a Call command tagged with the
    /// relay's ZDO id. Its static Harmony patches keep relays inside the allowed area.
    /// </summary>
    internal sealed class HaulerRelay : MonoBehaviour, Hoverable, Interactable
    {
        private static Harmony patches;
        private ZNetView view;
        internal const string PlacementMessage = "Build the relay within 200 m of a Haulwright shrine or another relay";

        private void Awake()
        {
            view = GetComponent<ZNetView>();
        }

        public string GetHoverName() { return "Haulwright relay"; }
        public string GetHoverText() { return Localization.instance.Localize("Haulwright relay\n[<color=yellow><b>$KEY_Use</b></color>] Call the Haulwrights here\n[<color=yellow><b>Equip command wand</b></color>] Show area"); }
        public float GetHoverOffset() { return 1.5f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Ignores held repeats, other players, placement ghosts, invalid views and a missing
            // network. Returning false tells the game the interaction wasn't handled.
            if (hold || user != Player.m_localPlayer || !view || !view.IsValid() || view.m_ghost || !HaulerNetwork.Instance)
            {
                return false;
            }
            HaulerNetwork.Instance.Request(new HaulerNetwork.Command { Action = HaulerNetwork.Action.Call, Subject = view.GetZDO().m_uid });
            return true;
        }

        /// <summary>
        /// No item can be used on a relay.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        internal static bool Allowed(Vector3 point)
        {
            // The placement rule comes from HaulerMuster using the Nearby range, and is shared by
            // both patches below.
            return HaulerMuster.Allowed(point, HaulerRange.Nearby);
        }

        internal static void StartPatches()
        {
            // Unpatching first makes repeated calls replace the patches instead of stacking them.
            StopPatches();
            patches = new Harmony("com.calnotro.fenvelor.hauler.relay");
            patches.Patch(AccessTools.Method(typeof(Player), "TryPlacePiece"),
                prefix: new HarmonyMethod(typeof(HaulerRelay), "Place"));
            patches.Patch(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"),
                postfix: new HarmonyMethod(typeof(HaulerRelay), "Ghost"));
        }

        internal static void StopPatches()
        {
            if (patches != null) patches.UnpatchSelf();
            patches = null;
        }

        /// <summary>
        /// Prefix on TryPlacePiece, where __0 is the piece being placed. Non-relay pieces and
        /// relays whose ghost lies in the allowed area return true and run the vanilla code.
        /// Otherwise the vanilla method is skipped, reports false and shows the placement message;
        /// a missing ghost also blocks placement.
        /// </summary>
        private static bool Place(Player __instance, Piece __0, ref bool __result)
        {
            if (!__0 || !__0.GetComponent<HaulerRelay>())
            {
                return true;
            }
            GameObject ghost = __instance.m_placementGhost;
            if (ghost && Allowed(ghost.transform.position))
            {
                return true;
            }
            __result = false;
            FarmCommandWand.Say(PlacementMessage);
            return false;
        }

        /// <summary>
        /// Postfix on the ghost update that only lowers a Valid status to Invalid. Vanilla reasons
        /// for invalid placement are left as they are, and the ghost shows as invalid before the
        /// player clicks.
        /// </summary>
        private static void Ghost(Player __instance)
        {
            GameObject ghost = __instance.m_placementGhost;
            if (!ghost || !ghost.activeSelf || !ghost.GetComponent<HaulerRelay>() || __instance.m_placementStatus != Player.PlacementStatus.Valid)
            {
                return;
            }
            if (Allowed(ghost.transform.position))
            {
                return;
            }
            __instance.m_placementStatus = Player.PlacementStatus.Invalid;
            __instance.SetPlacementGhostValid(false);
        }
    }

    /// <summary>
    /// Route picker driven by the command wand; only one instance is live, held in the static field
    /// active. Each frame it checks that the session is still valid, advances pending assignments,
    /// and highlights eligible chests and stations in range through a camera command buffer.
    /// </summary>
    internal sealed class HaulerSelection : MonoBehaviour
    {
        private static HaulerSelection active;
        private HaulerSpirit worker;
        private HaulerState state;
        private ZDOID record;
        private int index;
        /// <summary>
        /// until is the unscaled-time deadline, pushed to now + 120 s after each accepted pick.
        /// next schedules the once-per-second rescan, nextAssignment throttles AssignNext, and
        /// sentAt starts the 12 s reply timeout.
        /// </summary>
        private float until;
        private float next;
        private float nextAssignment;
        private float sentAt;
        private HaulerSelectionBatch batch;
        /// <summary>
        /// The Link command awaiting a reply. AssignNext sends nothing new while this is set.
        /// </summary>
        private HaulerNetwork.Command submitting;
        private Material mask;
        private Material outline;
        private Material lineMaterial;
        private Camera camera;
        private CommandBuffer buffer;
        private Fenvelor.Farming.BoundaryRing ring;
        private readonly System.Collections.Generic.List<Renderer> renderers = new System.Collections.Generic.List<Renderer>();
        internal static bool Active { get { return active; } }
        internal static HaulerSpirit SelectedSpirit { get { return active ? active.worker : null; } }

        /// <summary>
        /// Cancels every other selection mode and any earlier hauler selection before starting.
        /// Without a wand in the inventory it opens the panel instead. With a wand it equips it,
        /// leaves build mode, and builds the selection host, materials and range cues. If the
        /// worker has no record ZDO, it returns after equipping without starting a selection.
        /// </summary>
        internal static void Begin(HaulerSpirit worker, HaulerState state, int index, bool from = true)
        {
            Fenvelor.Serpents.SerpentSelection.Cancel();
            Fenvelor.Serpents.SerpentMap.ClearSelection();
            Fenvelor.General.GeneralSelection.Cancel();
            Fenvelor.Mining.MiningSelection.Cancel();
            Cancel();
            FarmCommandWand.Clear();
            Player player = Player.m_localPlayer;
            // Uses the first inventory item that FarmCommandWand accepts as a wand.
            ItemDrop.ItemData wand = player ? player.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand) : null;
            if (wand == null)
            {
                HaulerNetwork.Say("You need a command wand in your inventory to set routes.");
                HaulerPanel.Open(worker);
                return;
            }
            player.EquipItem(wand, true);
            WandBuildMode.Exit();
            ZDO zdo = HaulerRecord.For(worker);
            if (zdo == null)
            {
                return;
            }
            GameObject host = new GameObject("Fenvelor hauler chest selection");
            active = host.AddComponent<HaulerSelection>();
            active.worker = worker;
            active.state = state;
            active.record = zdo.m_uid;
            active.index = index;
            // Unscaled time keeps the 120 s deadline unaffected by time scale.
            active.until = Time.unscaledTime + 120f;
            active.batch = new HaulerSelectionBatch(state.Worker, index, from);
            active.mask = new Material(Fenvelor.Farming.FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader"));
            active.outline = new Material(Fenvelor.Farming.FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader"));
            active.outline.SetColor("_Color", new Color(1f, 0.18f, 0.12f, 0.9f));
            active.lineMaterial = new Material(Shader.Find("Sprites/Default"));
            active.ring = new Fenvelor.Farming.BoundaryRing(active.gameObject.transform, active.lineMaterial, "Hauler 30m boundary", new Color(1f, 0.15f, 0.12f, 0.9f));
            // Draws the flat 30 m ring, then two faint vertical circles in the XY and ZY planes as
            // a sphere cue. At step 32 the angle is π/2, so the first circle's point is the anchor
            // plus (0, 30, 0).
            active.ring.Draw(state.Anchor, 30f, true);
            for (int i = 0; i < 2; i++)
            {
                LineRenderer line = Fenvelor.Farming.BoundaryRing.Line(active.gameObject.transform, active.lineMaterial, "Hauler sphere cue", new Color(1f, 0.2f, 0.13f, 0.2f), true);
                line.widthMultiplier = 0.07f;
                line.positionCount = 128;
                for (int step = 0; step < 128; step++)
                {
                    float angle = step * Mathf.PI * 2f / 128f;
                    line.SetPosition(step, state.Anchor + new Vector3(i == 0 ? Mathf.Cos(angle) * 30f : 0f, Mathf.Sin(angle) * 30f, i == 1 ? Mathf.Cos(angle) * 30f : 0f));
                }
            }
            active.Prompt();
        }

        /// <summary>
        /// Wrapper that passes the chest's GameObject, or null, to Target.
        /// </summary>
        internal static bool Chest(Container chest)
        {
            GameObject target = chest ? chest.gameObject : null;
            return Target(target);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true for a storage-eligible chest the
        /// player can access, or, only when picking a drop-off, for any root that HaulerFuel
        /// accepts.
        /// </summary>
        private static bool Eligible(bool from, GameObject root, Container chest, long player)
        {
            return FarmStorage.Eligible(chest) && chest.CheckAccess(player) || !from && HaulerFuel.Eligible(root);
        }

        /// <summary>
        /// Returns false only when no selection is active. Otherwise it returns true even when the
        /// target is rejected, so the click is consumed either way. Without a local player, id 0 is
        /// used for the access check.
        /// </summary>
        internal static bool Target(GameObject target)
        {
            if (!active)
            {
                return false;
            }
            GameObject root = General.GeneralStations.Root(target);
            Container chest = root ? root.GetComponent<Container>() : null;
            bool from = active.batch.From;
            if (!root || (!Eligible(from, root, chest, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L) || !HaulerRange.Contains(active.state, root.transform.position)))
            {
                HaulerNetwork.Say(from
                    ? "Pick a chest you built, inside the hauling area, to take items from."
                    : "Pick a chest, a fuel station (such as a smelter) or an Orebringer shrine (for Runes of Renewal) inside the hauling area to deliver to.");
                return true;
            }
            ZDO zdo = root.GetComponent<ZNetView>().GetZDO();
            if (zdo == null)
            {
                return true;
            }
            // Reads the current state from the record ZDO, so batch.Add checks against the latest
            // routes rather than the copy cached at Begin.
            HaulerState current = HaulerRecord.Read(ZDOMan.instance.GetZDO(active.record));
            Guid id;
            FarmStorage.Identity(zdo, "fenvelor.storage.identity.v1", out id);
            // Add returns null when the target is accepted, or a message to show the player when
            // it is rejected.
            string rejection = active.batch.Add(current, zdo.m_uid, id);
            if (rejection != null)
            {
                HaulerNetwork.Say(rejection);
                return true;
            }
            active.state = current;
            // Restarts the 120 s window and forces a rescan on the next frame, so the target that
            // was just picked stops being highlighted.
            active.until = Time.unscaledTime + 120f;
            active.next = 0f;
            active.Prompt();
            return true;
        }

        /// <summary>
        /// The route number is Index + 1 when editing one route. Otherwise it is the next free
        /// slot, capped at 6: with two routes set it reads "route 3", and with six it stays 6.
        /// </summary>
        private void Prompt()
        {
            HaulerNetwork.Say("Haulwright " + (state.Slot + 1) + ", route " + (batch.Index >= 0 ? batch.Index + 1 : Math.Min(batch.Count(state) + 1, 6)) + ": "
                + (batch.From ? "left-click the chest to take items from" : "left-click the chest, fuel station or Orebringer shrine to deliver to")
                + (batch.Pending != null ? " (saving)" : "") + ". Press Escape " + (batch.Adding && !batch.From ? "to set the drop-off later." : "when you're done."));
        }

        /// <summary>
        /// Replies for any request other than the one being submitted are ignored. A one-byte reply
        /// of 1 changes nothing. A one-byte reply of 2 clears submitting but keeps Pending, so
        /// AssignNext resends it after 0.4 s. Any other reply drops Pending and allows the next
        /// send after 0.2 s.
        /// </summary>
        internal static void Feedback(HaulerNetwork.Command c)
        {
            if (!active || active.submitting == null || active.submitting.Request != c.Request)
            {
                return;
            }
            if (c.Data.Length == 1 && c.Data[0] == 1)
            {
                return;
            }
            if (c.Data.Length == 1 && c.Data[0] == 2)
            {
                active.submitting = null;
                active.nextAssignment = Time.unscaledTime + 0.4f;
                return;
            }
            active.batch.Pending = null;
            active.submitting = null;
            active.nextAssignment = Time.unscaledTime + 0.2f;
        }

        /// <summary>
        /// Runs at most every 0.15 s and returns false only after cancelling the selection.
        /// Otherwise it refreshes state, confirms a Pending link once the record shows it assigned,
        /// enforces the six-route cap, times out a reply after 12 s, and sends the next Link.
        /// </summary>
        private bool AssignNext()
        {
            if (Time.unscaledTime < nextAssignment)
            {
                return true;
            }
            nextAssignment = Time.unscaledTime + 0.15f;
            HaulerState current = HaulerRecord.Read(ZDOMan.instance?.GetZDO(record));
            // Cancels if the record is gone, the hauler is not living, or a different worker token
            // now owns the record.
            if (current == null || !current.Living || current.Worker != batch.Worker)
            {
                Cancel();
                return false;
            }
            state = current;
            // Confirmation comes from the record state, not from Feedback. When not adding, a
            // single confirmed edit ends the session.
            if (batch.Pending != null && batch.Assigned(state, batch.Pending))
            {
                batch.Confirm();
                submitting = null;
                until = Time.unscaledTime + 120f;
                next = 0f;
                if (!batch.Adding)
                {
                    Cancel();
                    return false;
                }
                Prompt();
            }
            // When adding sources with nothing pending, six routes already set ends the session
            // with a message.
            if (batch.Adding && batch.From && batch.Pending == null && batch.Count(state) >= 6)
            {
                HaulerNetwork.Say(state.SetupComplete ? "All " + 6 + " routes are set." : "There are already " + 6 + " routes.");
                Cancel();
                return false;
            }
            if (submitting != null)
            {
                // Waits up to 12 s for the record to show the link; after that the outcome is left
                // for the player to check in the panel.
                if (Time.unscaledTime - sentAt >= 12f)
                {
                    HaulerNetwork.Say("No reply about the last chest. Open the Haulwright to see which routes were set.");
                    Cancel();
                    return false;
                }
                return true;
            }
            if (batch.Pending == null)
            {
                return true;
            }
            // The Link command carries the worker token and settings revision from the state read
            // on this tick, plus the pending target's id, role and route index.
            submitting = new HaulerNetwork.Command
            {
                Action = HaulerNetwork.Action.Link,
                Subject = record,
                Target = batch.Pending.Id,
                WorkerToken = batch.Worker,
                SettingsRevision = state.SettingsRevision,
                Source = batch.Pending.From,
                Index = batch.Pending.Index
            };
            sentAt = Time.unscaledTime;
            if (!HaulerNetwork.Instance || !HaulerNetwork.Instance.Request(submitting))
            {
                HaulerNetwork.Say("No connection. Open the Haulwright again to keep setting routes.");
                Cancel();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cancels on a lost worker, a dead player, the wand being unequipped, the deadline passing
        /// or Escape. The command buffer is re-attached when the active camera changes. Once per
        /// second it rescans 40 m around the player; the highlight itself is drawn every frame from
        /// the cached renderer list.
        /// </summary>
        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            if (!worker || !player || player.IsDead() || !FarmCommandWand.IsWand(player.GetRightItem()) || Time.unscaledTime > until || Input.GetKeyDown(KeyCode.Escape))
            {
                Cancel();
                return;
            }
            if (!AssignNext())
            {
                return;
            }
            Camera current = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
            if (camera != current)
            {
                Detach();
                camera = current;
                if (camera)
                {
                    buffer = new CommandBuffer { name = "Hauler chest silhouettes" };
                    camera.AddCommandBuffer(CameraEvent.AfterEverything, buffer);
                }
            }
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 1f;
                ring.Draw(state.Anchor, 30f, true);
                renderers.Clear();
                bool from = batch.From;
                if (FarmCensus.Collect(player.transform.position, 40f, out System.Collections.Generic.List<ZDO> zdos) == FarmCensus.State.Ready)
                {
                    foreach (ZDO zdo in zdos)
                    {
                        // The 256 cap is checked before each object's renderers are added, so the
                        // list can end slightly above 256. Targets already in the batch or outside
                        // the hauling range are skipped.
                        if (renderers.Count >= 256 || zdo == null || batch.Contains(zdo.m_uid) || !HaulerRange.Contains(state, zdo.GetPosition()))
                        {
                            continue;
                        }
                        // Only ZDOs that currently have a loaded instance can be highlighted.
                        ZNetView view = FarmRecoveryRecord.Instance<ZNetView>(zdo);
                        if (!view)
                        {
                            continue;
                        }
                        Container chest = view.GetComponent<Container>();
                        // The player needs access at both the target's position and the shrine's
                        // anchor.
                        if (!Eligible(from, view.gameObject, chest, player.GetPlayerID())
                            || !FarmSettingsNetwork.HasAccess(view.transform.position, player.GetPlayerID())
                            || !FarmSettingsNetwork.HasAccess(state.Anchor, player.GetPlayerID()))
                        {
                            continue;
                        }
                        // When editing an existing route, the chest already at the opposite end of
                        // that route is hidden, so a route can't use one chest for both ends.
                        FarmStorageState.Link routeLink = batch.Index >= 0 && batch.Index < state.Routes.Count ? (from ? state.Routes[batch.Index].To : state.Routes[batch.Index].From) : null;
                        if (routeLink != null && FarmStorage.Identity(zdo, "fenvelor.storage.identity.v1", out Guid currentId) && currentId == routeLink.Chest)
                        {
                            continue;
                        }
                        renderers.AddRange(view.GetComponentsInChildren<MeshRenderer>());
                    }
                }
            }
            // Resize runs every frame, while the full Draw happens only on the once-per-second
            // rescan.
            ring.Resize(state.Anchor, 30f);
            if (buffer != null)
            {
                Fenvelor.Farming.FarmStorageHighlight.Draw(buffer, renderers, mask, outline);
            }
        }

        /// <summary>
        /// Removes the command buffer from the camera it was added to and releases it, so no
        /// highlight drawing is left on a camera the picker no longer uses.
        /// </summary>
        private void Detach()
        {
            if (camera && buffer != null)
            {
                camera.RemoveCommandBuffer(CameraEvent.AfterEverything, buffer);
            }
            if (buffer != null) buffer.Release();
            buffer = null;
            camera = null;
        }

        /// <summary>
        /// active is cleared before Destroy, which only takes effect at the end of the frame, so
        /// calls made in between already see no selection.
        /// </summary>
        internal static void Cancel()
        {
            if (active)
            {
                HaulerSelection old = active;
                active = null;
                UnityEngine.Object.Destroy(old.gameObject);
            }
        }

        /// <summary>
        /// Frees the buffer and the materials created in Begin. active is cleared only if it still
        /// points here, so a newer selection is left untouched.
        /// </summary>
        private void OnDestroy()
        {
            Detach();
            if (mask) UnityEngine.Object.Destroy(mask);
            if (outline) UnityEngine.Object.Destroy(outline);
            if (lineMaterial) UnityEngine.Object.Destroy(lineMaterial);
            if (active == this) active = null;
        }
    }
}
