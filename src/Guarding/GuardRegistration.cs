/*
 * Registers the guard feature's game content through Jotunn once vanilla prefabs can be cloned: a
 * shrine piece, a flying creature cloned from the Wraith, a stripped persistent record object, a
 * summoning-stone item, a spawner piece and four upgrade pieces. Start hooks Register to the
 * vanilla-prefabs event, and Register unhooks itself before doing any work. Each add that reports
 * failure throws, so the single catch logs the error and clears Ready, while anything added before
 * the failure stays registered. Requirements turns the name/amount tuples into Jotunn
 * requirements, and ConfigureSpirit rebuilds the cloned creature's stats, AI and physics.
 */
using System;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Guarding
{
    internal static class GuardRegistration
    {
        internal const string PostName = "Fenvelor_GuardPost";
        internal const string SpiritName = "Fenvelor_GuardSpirit";
        internal const string OfferingName = "Fenvelor_GuardOffering";
        internal const string RecordName = "Fenvelor_GuardRecord";
        internal const string SpawnerName = "Fenvelor_GuardSpawner";
        internal const string WorkerName = "Hearthguard";
        internal const string OfferingLabel = "Hearthguard summoning stone";
        /// <summary>
        /// Colour given to every light found under the spirit prefab in ConfigureSpirit.
        /// </summary>
        internal static readonly Color Tint = new Color(1f, 0.774f, 0.283f, 1f);
        /// <summary>
        /// True only after every piece, item and upgrade has been added; set false whenever
        /// registration throws.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// AddGlow looks for a child with this exact name; GlowHeight is the offset used when no
        /// such child exists.
        /// </summary>
        internal const string GlowAnchor = "GlowAnchor";
        internal const string GlowName = "Glow";
        internal const float GlowHeight = 1.245f;
        /// <summary>
        /// Each tuple is a vanilla item prefab name and an amount, passed through Requirements.
        /// </summary>
        internal static readonly (string, int)[] PostCost =
        {
            ("Wood", 20), ("Stone", 20), ("Bronze", 6),
        };
        /// <summary>
        /// Crafted at the workbench, so the cost is built with recover set to false.
        /// </summary>
        internal static readonly (string, int)[] OfferingCost = { ("LeatherScraps", 15), ("GreydwarfEye", 8), ("Bronze", 3) };
        internal static readonly (string, int)[] SpawnerCost =
        {
            ("Stone", 50), ("Iron", 30), ("SurtlingCore", 10),
            ("ElderBark", 30), ("WitheredBone", 10), ("Entrails", 10)
        };

        /// <summary>
        /// Must run before the vanilla-prefabs event fires, or Register never runs.
        /// </summary>
        internal static void Start()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        /// <summary>
        /// Maps each tuple to a RequirementConfig with zero extra per level. For example, ("Wood",
        /// 20) with recover true becomes 20 Wood that is returned when the piece is removed. An
        /// empty cost array yields an empty requirement array.
        /// </summary>
        private static RequirementConfig[] Requirements((string, int)[] cost, bool recover)
        {
            var result = new RequirementConfig[cost.Length];
            for (int i = 0; i < cost.Length; i++)
            {
                result[i] = new RequirementConfig(cost[i].Item1, cost[i].Item2, 0, recover);
            }

            return result;
        }

        private static void Register()
        {
            // Unhooking first means the handler is already detached when a later step throws, so
            // the same event won't run registration again.
            Stop();
            try
            {
                // The shrine and spawner use this table; RegisterUpgrades repeats the same name as
                // a literal.
                const string pieceTable = "Fenvelor_WandPieces";

                const string post = PostName;
                var postPiece = new CustomPiece(post, "wood_pole", new PieceConfig
                {
                    Name = "Hearthguard shrine",
                    Description = "Home for " + 4 + " Hearthguards, which fight the creatures "
                        + "within " + 50f.ToString("0") + " m, answer raids, and bring what their kills drop "
                        + "to your chests. Use a Hearthguard summoning stone on it for each Hearthguard, hold a weapon "
                        + "and use the shrine to fit it, link chests with the command wand and turn Work on. One "
                        + "Hearthguard can follow you.",
                    PieceTable = pieceTable, Category = "Fenvelor", Enabled = true,
                    Requirements = Requirements(PostCost, true)
                });
                global::Fenvelor.Farming.BlenderPieceVisual.Install(postPiece.PiecePrefab, global::Fenvelor.Farming
                    .BlenderPieceVisual.GuardPost);
                // Makes structural wear treat the shrine as stone.
                postPiece.PiecePrefab.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;
                postPiece.PiecePrefab.AddComponent<GuardPost>();
                // Throwing here skips all remaining registration and lands in the catch, which
                // leaves Ready false.
                if (!PieceManager.Instance.AddPiece(postPiece))
                {
                    throw new InvalidOperationException("Guard post registration failed");
                }

                // The Wraith clone supplies the Humanoid, collider, Rigidbody and ZNetView that
                // ConfigureSpirit requires.
                var spirit = PrefabManager.Instance.CreateClonedPrefab(SpiritName, "Wraith");
                ConfigureSpirit(spirit);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(spirit, false));

                // The record starts as a pole clone and is stripped to a networked carrier for
                // GuardRecord.
                var record = PrefabManager.Instance.CreateClonedPrefab(RecordName, "wood_pole");
                // Always removes child 0, because DestroyImmediate shrinks the child list at once
                // and an index that counted upward would skip children.
                while (record.transform.childCount > 0)
                {
                    UnityEngine.Object.DestroyImmediate(record.transform.GetChild(0).gameObject);
                }

                // GetComponents returns an array, so destroying components inside the loop doesn't
                // disturb it. Only the Transform and the ZNetView survive, and the ZNetView keeps
                // the object networked.
                foreach (var component in record.GetComponents<Component>())
                {
                    if (!(component is Transform) && !(component is ZNetView))
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                }

                // Persistent so the record is saved with the world.
                record.GetComponent<ZNetView>().m_persistent = true;
                record.AddComponent<GuardRecord>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(record, false));

                const string offering = OfferingName;
                var offeringItem = new CustomItem(offering, "GreydwarfEye", new ItemConfig
                {
                    Name = OfferingLabel,
                    Description = "Look at a Hearthguard shrine and press this stone's hotbar key to summon one "
                        + "Hearthguard (up to " + 4 + " per shrine).",
                    CraftingStation = "piece_workbench", MinStationLevel = 1, Amount = 1, Enabled = true,
                    Requirements = Requirements(OfferingCost, false)
                });
                // The stone takes its visual from the GuardOffering entry of BlenderPieceVisual.
                global::Fenvelor.Farming.RunicItemVisual.Install(offeringItem.ItemPrefab,
                    global::Fenvelor.Farming.BlenderPieceVisual.GuardOffering);
                if (!ItemManager.Instance.AddItem(offeringItem))
                {
                    throw new InvalidOperationException("Guard offering registration failed");
                }

                const string spawner = SpawnerName;
                // The description reads GuardSpawner.Rate, so the in-game text follows that value.
                var spawnerPiece = new CustomPiece(spawner, "wood_pole", new PieceConfig
                {
                    Name = "Hearthguard spawner",
                    Description = "Brings creatures for the Hearthguards to fight: use a trophy on it to choose "
                        + "which. They come in " + GuardSpawner.Rate
                        + ", while a Hearthguard is home and healthy. Build it inside a Hearthguard shrine's "
                        + "radius, up to " + 2 + " per shrine.",
                    PieceTable = pieceTable, Category = "Fenvelor", Enabled = true,
                    Requirements = Requirements(SpawnerCost, true)
                });
                global::Fenvelor.Farming.BlenderPieceVisual.Install(spawnerPiece.PiecePrefab, global::Fenvelor.Farming
                    .BlenderPieceVisual.GuardSpawner);
                spawnerPiece.PiecePrefab.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;
                spawnerPiece.PiecePrefab.AddComponent<GuardSpawner>();
                // The spawner gets both its spawning behaviour and the trophy handling that
                // chooses its creature.
                spawnerPiece.PiecePrefab.AddComponent<GuardSpawnerTrophy>();
                if (!PieceManager.Instance.AddPiece(spawnerPiece))
                {
                    throw new InvalidOperationException("Guard spawner registration failed");
                }

                // Any throw from the upgrade loop reaches the same catch and leaves Ready false.
                RegisterUpgrades();

                Ready = true;
                // The figures in this message are literals and are not read from the code that
                // uses them.
                Jotunn.Logger.LogInfo("Fenvelor guard registered: " + 4 + "/"
                    + 8 + " Hearthguards per shrine, " + 10 + " cargo slots, "
                    + 10f.ToString("0") + "-" + 50f.ToString("0") + "/"
                    + 200f.ToString("0") + " m radius, health "
                    + 6.5f.ToString("0.#") + " x the weapon's damage per hit ("
                    + 200f.ToString("0") + " unarmed), spawner, brazier, watchtower, hall and war drum upgrades.");
            }
            catch (Exception error)
            {
                Ready = false;
                Jotunn.Logger.LogError("Fenvelor guard registration failed: " + error);
            }
        }

        private static void RegisterUpgrades()
        {
            // Index i picks matching entries from GuardAttachment.Prefabs, Names, Benefits and
            // Costs and from BlenderPieceVisual.GuardUpgrades, so each of those needs at least
            // four entries.
            for (int i = 0; i < 4; i++)
            {
                var upgrade = new CustomPiece(GuardAttachment.Prefabs[i], "wood_pole", new PieceConfig
                {
                    Name = GuardAttachment.Names[i],
                    Description = GuardAttachment.Benefits[i] + ". Build it within "
                        + 5f.ToString("0") + " m of a Hearthguard shrine. One per shrine.",
                    PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor", Enabled = true,
                    Requirements = Requirements(GuardAttachment.Costs[i], true)
                });
                global::Fenvelor.Farming.BlenderPieceVisual.Install(upgrade.PiecePrefab,
                    global::Fenvelor.Farming.BlenderPieceVisual.GuardUpgrades[i]);
                upgrade.PiecePrefab.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;
                // Only the first upgrade kind gets a point light.
                if (i == 0)
                {
                    AddGlow(upgrade.PiecePrefab);
                }

                // Kind stores the loop index so the attachment knows which of the four upgrades it
                // is.
                upgrade.PiecePrefab.AddComponent<GuardAttachment>().Kind = i;
                if (!PieceManager.Instance.AddPiece(upgrade))
                {
                    throw new InvalidOperationException("Guard upgrade registration failed: " + GuardAttachment.Names[i]);
                }
            }
        }

        /// <summary>
        /// Takes the first transform named GlowAnchor, searching inactive children and the root
        /// too. When one is found the light sits at its origin; otherwise it sits on the root,
        /// GlowHeight above the pivot.
        /// </summary>
        private static void AddGlow(GameObject prefab)
        {
            Transform anchor = null;
            foreach (var transform in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == GlowAnchor)
                {
                    anchor = transform;
                    break;
                }
            }

            var glowObject = new GameObject(GlowName);
            glowObject.transform.SetParent(anchor ? anchor : prefab.transform, false);
            // Copies the prefab's layer so the light object matches it.
            glowObject.layer = prefab.layer;
            glowObject.transform.localPosition = anchor ? Vector3.zero : Vector3.up * GlowHeight;
            var light = glowObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.6f, 0.25f);
            light.range = 5f;
            light.intensity = 1.2f;
        }

        /// <summary>
        /// Checks for all required components before changing anything, so a clone missing one is
        /// rejected untouched.
        /// </summary>
        internal static void ConfigureSpirit(GameObject prefab)
        {
            var humanoid = prefab.GetComponent<Humanoid>();
            var collider = prefab.GetComponent<CapsuleCollider>();
            if (!humanoid || !collider || !prefab.GetComponent<Rigidbody>() || !prefab.GetComponent<ZNetView>())
            {
                throw new InvalidOperationException("Native flying body missing");
            }

            humanoid.m_name = WorkerName;
            // Joins the player faction with an empty group and 200 health.
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_group = "";
            humanoid.m_health = 200f;
            // Resets the damage modifiers to the struct's default values, discarding the Wraith's
            // own resistances.
            humanoid.m_damageModifiers = default;
            humanoid.m_deathEffects = new EffectList();
            // Clears both default and random weapons, so the clone spawns unarmed.
            humanoid.m_defaultItems = humanoid.m_randomWeapon = Array.Empty<GameObject>();
            // DestroyImmediate removes MonsterAI at once, before FarmSpiritAI is added, so the
            // prefab never carries both AI components.
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MonsterAI>());
            prefab.AddComponent<global::Fenvelor.Farming.FarmSpiritAI>();
            if (prefab.GetComponent<CharacterDrop>())
            {
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<CharacterDrop>());
            }

            // The collider values are in local space and are scaled too: a height of 2 and a
            // radius of 0.5 become 1.2 and 0.3 in the world at scale 0.6.
            prefab.transform.localScale = Vector3.one * 0.6f;
            collider.height = 2f;
            collider.radius = 0.5f;
            collider.center = Vector3.zero;
            var view = prefab.GetComponent<ZNetView>();
            view.m_persistent = true;
            // Syncs the 0.6 scale so other clients spawn the spirit at the same size.
            view.m_syncInitialScale = true;
            var sync = prefab.GetComponent<ZSyncTransform>();
            if (sync)
            {
                sync.m_characterParentSync = false;
                sync.m_syncRotation = true;
            }

            // Freezing both position and rotation stops rigidbody physics from moving or turning
            // the spirit.
            prefab.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeRotation
                | RigidbodyConstraints.FreezePosition;
            // Includes inactive lights, so lights enabled later are tinted as well.
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.color = Tint;
            }

            // Applies the visual first, then adds the behaviour and weapon-display components
            // last, after the body is configured.
            GuardSpiritVisual.Apply(prefab);
            prefab.AddComponent<GuardSpirit>();
            prefab.AddComponent<GuardWeaponVisual>();
        }
    }
}
