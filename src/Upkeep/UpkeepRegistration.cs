/*
 * Registers the shrine's content with Jotunn once vanilla prefabs are available: the shrine piece,
 * a spirit cloned from the Wraith, a bare networked record prefab, the summoning-stone item and
 * the shrine add-on pieces. Register unsubscribes itself first, so it runs once. Ready is set only
 * when every step completes; any exception is logged and leaves Ready false. ConfigureSpirit turns
 * the cloned flying body into a player-faction worker driven by FarmSpiritAI.
 */
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Upkeep
{
    internal static class UpkeepRegistration
    {
        internal const string PostName = "Fenvelor_UpkeepPost";
        internal const string SpiritName = "Fenvelor_UpkeepSpirit";
        internal const string OfferingName = "Fenvelor_UpkeepOffering";
        internal const string RecordName = "Fenvelor_UpkeepRecord";
        internal const string WorkerName = "Hallmender";
        internal const string OfferingLabel = "Hallmender summoning stone";
        internal static readonly Color Tint = new Color(1f, 0.88f, 0.68f, 1f);
        internal static bool Ready;

        internal static void Start()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        private static void Register()
        {
            // Unsubscribing before the work means a later OnVanillaPrefabsAvailable event does not
            // register the same names a second time.
            Stop();
            try
            {
                // The description reads "Home for up to 4 Hallmenders ... within 50 m", since
                // 50f.ToString("0") gives "50".
                var post = new CustomPiece(PostName, "wood_pole", new PieceConfig {
                    Name = "Hallmender shrine",
                    Description = "Home for up to " + 4 +
                        " Hallmenders, which repair your buildings and keep your fires lit within " +
                        50f.ToString("0") +
                        " m. Use a Hallmender summoning stone on it for each Hallmender. To keep fires lit, link chests with the command wand and put fuel in one.",
                    PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor",
                    Enabled = true, Requirements = new[] {
                        new RequirementConfig("Wood", 40, 0, true),
                        new RequirementConfig("Stone", 40, 0, true),
                        new RequirementConfig("IronNails", 25, 0, true) }
                });
                global::Fenvelor.Farming.BlenderPieceVisual.Install(post.PiecePrefab,
                    global::Fenvelor.Farming.BlenderPieceVisual.UpkeepPost);
                post.PiecePrefab.AddComponent<UpkeepPost>();
                // A false result throws into the catch below, so Ready stays false.
                if (!PieceManager.Instance.AddPiece(post))
                    throw new InvalidOperationException("Upkeep post registration failed");

                // ConfigureSpirit throws if the Wraith clone lacks its body components, which also
                // ends in the catch.
                GameObject worker = PrefabManager.Instance.CreateClonedPrefab(
                    SpiritName, "Wraith");
                ConfigureSpirit(worker);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(worker, false));

                GameObject record = PrefabManager.Instance.CreateClonedPrefab(RecordName, "wood_pole");
                // DestroyImmediate detaches the child at once, so childCount drops on each pass; a
                // deferred Destroy would leave the count unchanged and the loop would never end.
                while (record.transform.childCount > 0)
                    UnityEngine.Object.DestroyImmediate(record.transform.GetChild(0).gameObject);
                // Only Transform and ZNetView survive, so the record prefab has no mesh, collider
                // or piece behaviour and only carries its object's synced data; m_persistent keeps
                // it saved with the world.
                foreach (var component in record.GetComponents<Component>())
                    if (!(component is Transform) && !(component is ZNetView))
                        UnityEngine.Object.DestroyImmediate(component);
                record.GetComponent<ZNetView>().m_persistent = true;
                record.AddComponent<UpkeepRecord>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(record, false));
                var offering = new CustomItem(OfferingName, "GreydwarfEye", new ItemConfig {
                    Name = OfferingLabel,
                    Description = "Look at a Hallmender shrine and press this stone's hotbar key to summon one Hallmender (up to " +
                        4 + " per shrine).",
                    CraftingStation = "piece_workbench", MinStationLevel = 1, Amount = 1,
                    Enabled = true, Requirements = new[] {
                        new RequirementConfig("IronNails", 20, 0, true),
                        new RequirementConfig("FineWood", 20, 0, true),
                        new RequirementConfig("Resin", 12, 0, true) }
                });
                global::Fenvelor.Farming.RunicItemVisual.Install(offering.ItemPrefab,
                    global::Fenvelor.Farming.BlenderPieceVisual.UpkeepOffering);
                if (!ItemManager.Instance.AddItem(offering))
                    throw new InvalidOperationException("Upkeep offering registration failed");

                RegisterUpgrades();

                Ready = true;
                Jotunn.Logger.LogInfo("Fenvelor upkeep registered: " + 4 +
                    " spirits per shrine, " + 10 + " cargo slots, " +
                    50f.ToString("0") + " m radius, chime upgrade.");
            }
            catch (Exception e)
            {
                Ready = false;
                Jotunn.Logger.LogError("Fenvelor upkeep registration failed: " + e);
            }
        }

        private static void RegisterUpgrades()
        {
            // The loop covers only kind 0, the chime, and its cost row is taken from the same
            // index.
            for (int kind = 0; kind < 1; ++kind)
            {
                int cost = kind;
                // Each Costs entry is an item name and amount pair, turned into a requirement that
                // is returned when the piece is removed.
                var addon = new CustomPiece(UpkeepAttachment.Prefabs[kind], "wood_pole",
                    new PieceConfig {
                        Name = UpkeepAttachment.Names[kind],
                        Description = UpkeepAttachment.Benefits[kind] +
                            ". Build it within " +
                            5f.ToString("0") +
                            " m of a Hallmender shrine. One per shrine.",
                        PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor", Enabled = true,
                        Requirements = UpkeepAttachment.Costs[cost].Select(c =>
                            new RequirementConfig(c.Item1, c.Item2, 0, true)).ToArray()
                    });
                Farming.BlenderPieceVisual.Install(addon.PiecePrefab,
                    Farming.BlenderPieceVisual.UpkeepChime);
                // Kind tells the placed add-on which upgrade it represents.
                addon.PiecePrefab.AddComponent<UpkeepAttachment>().Kind = kind;
                if (!PieceManager.Instance.AddPiece(addon))
                    throw new InvalidOperationException("Upkeep upgrade registration failed: " +
                        UpkeepAttachment.Names[kind]);
            }
        }

        /// <summary>
        /// Throws unless the prefab has Humanoid, CapsuleCollider, Rigidbody and ZNetView. It then
        /// rewrites the body as a 60-health player-faction creature with no damage modifiers, death
        /// effects, items or drops, and swaps MonsterAI for FarmSpiritAI.
        /// </summary>
        internal static void ConfigureSpirit(GameObject prefab)
        {
            Humanoid body = prefab.GetComponent<Humanoid>();
            var capsule = prefab.GetComponent<CapsuleCollider>();
            if (!body || !capsule || !prefab.GetComponent<Rigidbody>() ||
                !prefab.GetComponent<ZNetView>())
                throw new InvalidOperationException("Native flying body missing");
            body.m_name = WorkerName; body.m_faction = Character.Faction.Players;
            body.m_group = ""; body.m_health = 60f;
            body.m_damageModifiers = default(HitData.DamageModifiers);
            body.m_deathEffects = new EffectList();
            body.m_defaultItems = body.m_randomWeapon = Array.Empty<GameObject>();
            // DestroyImmediate removes MonsterAI at once, so it is gone before FarmSpiritAI is
            // added and the two never coexist on the prefab.
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MonsterAI>());
            prefab.AddComponent<FarmSpiritAI>();
            if (prefab.GetComponent<CharacterDrop>()) UnityEngine.Object.DestroyImmediate(
                prefab.GetComponent<CharacterDrop>());
            prefab.transform.localScale = Vector3.one * 0.6f;
            // Capsule values are in local space, so with the 0.6 scale the collider is about 1.2 m
            // tall and 0.6 m wide in the world.
            capsule.height = 2f; capsule.radius = 0.5f; capsule.center = Vector3.zero;
            var netView = prefab.GetComponent<ZNetView>();
            // m_syncInitialScale carries the 0.6 scale to other peers when the object spawns.
            netView.m_persistent = true; netView.m_syncInitialScale = true;
            var transform = prefab.GetComponent<ZSyncTransform>();
            if (transform) { transform.m_characterParentSync = false; transform.m_syncRotation = true; }
            // FreezeAll keeps physics from moving or rotating the body.
            prefab.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
            // Inactive child lights are included, so every light on the clone takes the warm tint.
            foreach (var light in prefab.GetComponentsInChildren<Light>(true)) light.color = Tint;
            UpkeepSpiritVisual.Apply(prefab);
            prefab.AddComponent<UpkeepSpirit>();
            prefab.AddComponent<UpkeepMendingVisual>();
        }
    }
}
