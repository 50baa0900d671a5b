/*
 * Registers the builder's content with Jotunn once the vanilla prefabs are available: the shrine
 * piece, the worker body cloned from Wraith, bare record and plan prefabs, the summoning stone,
 * the measuring rod and one shrine upgrade. Any failed step throws into one catch, and Ready stays
 * false. Other code, such as the rebuild patch, checks Ready before acting.
 */
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZDOExtraData = global::ZDOExtraData;

namespace Fenvelor.Building
{
/// <summary>The Stonelayer shrine, its summoning stone, the measuring rod,
/// the upgrade and the Stonelayer body.</summary>
static class BuilderRegistration
{
    internal const string PostName = "Fenvelor_BuilderPost";
    internal const string SpiritName = "Fenvelor_BuilderSpirit";
    internal const string OfferingName = "Fenvelor_BuilderOffering";
    internal const string RecordName = "Fenvelor_BuilderRecord";
    internal const string PlanName = "Fenvelor_BuildPlan";
    internal const string RodName = "Fenvelor_MeasuringRod";
    internal const string WorkerName = "Stonelayer";
    internal static readonly Color Tint = new Color(0.81F, 1F, 0.35F, 1F);
    internal const string OfferingLabel = "Stonelayer summoning stone";
    internal const string RodLabel = "Measuring rod";
    /// <summary>
    /// True only after every registration step in Register has succeeded.
    /// </summary>
    internal static bool Ready;

    internal static void Start()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    internal static void Stop()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
    }

    static void Register()
    {
        // Unsubscribing first means the event runs Register only once, even if it fires again.
        Stop();
        try
        {
            // The shrine clones the vanilla wood pole and goes on the wand's piece table. The
            // numbers in its text are written as literals.
            CustomPiece post = new CustomPiece(PostName, "wood_pole", new PieceConfig
            {
                Name = "Stonelayer shrine",
                Description = "Home for up to " + 4 + " Stonelayers, which build the plans you " +
                    "place with a measuring rod within " + 50F.ToString("0") +
                    " m. Use a Stonelayer summoning stone on it for each Stonelayer, then " +
                    "link chests with the command wand and put building materials in them.",
                PieceTable = "Fenvelor_WandPieces",
                Category = "Fenvelor",
                Enabled = true,
                Requirements = new[]
                {
                    new RequirementConfig("ElderBark", 40, 0, true),
                    new RequirementConfig("Stone", 40, 0, true),
                    new RequirementConfig("IronNails", 25, 0, true)
                }
            });
            Farming.BlenderPieceVisual.Install(post.PiecePrefab, Farming.BlenderPieceVisual.BuilderPost);
            // BuilderPost on the piece prefab gives each placed shrine its behaviour.
            post.PiecePrefab.AddComponent<BuilderPost>();
            // A false return from Jotunn is turned into an exception so that Ready stays false.
            if (!PieceManager.Instance.AddPiece(post))
                throw new InvalidOperationException("Builder post registration failed");

            GameObject spirit = PrefabManager.Instance.CreateClonedPrefab(SpiritName, "Wraith");
            ConfigureSpirit(spirit);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(spirit, false));
            // Records and plans are stripped clones, so they carry only a persistent ZNetView and
            // what their configure step adds.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(Bare(RecordName, delegate(GameObject record)
            {
                record.AddComponent<BuilderRecord>();
            }), false));
            PrefabManager.Instance.AddPrefab(new CustomPrefab(Bare(PlanName, ConfigurePlan), false));

            CustomItem offering = new CustomItem(OfferingName, "GreydwarfEye", new ItemConfig
            {
                Name = OfferingLabel,
                Description = "Look at a Stonelayer shrine and press this stone's hotbar key to summon one " +
                    "Stonelayer (up to " + 4 + " per shrine).",
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Amount = 1,
                Enabled = true,
                Requirements = new[]
                {
                    new RequirementConfig("IronNails", 20, 0, true),
                    new RequirementConfig("ElderBark", 20, 0, true),
                    new RequirementConfig("Guck", 10, 0, true)
                }
            });
            Farming.RunicItemVisual.Install(offering.ItemPrefab, Farming.BlenderPieceVisual.BuilderOffering);
            if (!ItemManager.Instance.AddItem(offering))
                throw new InvalidOperationException("Builder offering registration failed");

            RegisterRod();
            RegisterUpgrades();
            // This is reached only if no step above threw.
            Ready = true;
            Jotunn.Logger.LogInfo("Fenvelor builder registered: " + 4 + " spirits per shrine, " +
                10 + " cargo slots, " + 100F.ToString("0") +
                " m radius, measuring rod, chime upgrade.");
        }
        catch (Exception ex)
        {
            // Any exception leaves the builder marked unavailable and is logged, not rethrown.
            Ready = false;
            Jotunn.Logger.LogError("Fenvelor builder registration failed: " + ex);
        }
    }

    static GameObject Bare(string name, Action<GameObject> configure)
    {
        // The clone keeps only its Transform and ZNetView. DestroyImmediate is used because
        // ordinary Destroy is deferred, and the stripping must be done before configure runs.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, "wood_pole");
        // The first child is removed each pass until none are left.
        while (prefab.transform.childCount > 0)
            UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(0).gameObject);
        foreach (var component in prefab.GetComponents<Component>())
            if (!(component is Transform) && !(component is ZNetView))
                UnityEngine.Object.DestroyImmediate(component);
        // Persistent, so the ZDOs of records and plans are kept with the world.
        prefab.GetComponent<ZNetView>().m_persistent = true;
        configure(prefab);
        return prefab;
    }

    static void ConfigurePlan(GameObject plan)
    {
        // The NonSolid layer from PlanSupport keeps a plan from acting as a solid object.
        plan.layer = Building.PlanSupport.NonSolid;
        Piece piece = plan.AddComponent<Piece>();
        piece.m_name = "Plan";
        // No resources, so placing a plan costs nothing, and the empty place effect plays nothing.
        piece.m_resources = new Piece.Requirement[0];
        piece.m_canBeRemoved = true;
        piece.m_canRotate = true;
        piece.m_placeEffect = new EffectList();
        // Enemies are not set to pick plans as targets.
        piece.m_primaryTarget = false;
        piece.m_randomTarget = false;
        piece.m_targetNonPlayerBuilt = false;
        plan.AddComponent<BuildPlan>();
    }

    static void RegisterRod()
    {
        // The rod is a hammer clone. Its build pieces are swapped below for the rod's own table,
        // so what it places is a plan.
        CustomItem rod = new CustomItem(RodName, "Hammer", new ItemConfig
        {
            Name = RodLabel,
            Description = "Plans buildings for the Stonelayers. It opens the hammer's menu: what you place is a " +
                "free, see-through plan, and the Stonelayers build it from their shrine's chests. It only lets you " +
                "plan what would stand. Press " + Building.BuildCamera.Key + " while holding it to fly the camera up " +
                "to " + 20F.ToString("0") + " m around you and place plans from above.",
            CraftingStation = "piece_workbench",
            MinStationLevel = 1,
            Amount = 1,
            Enabled = true,
            Requirements = new[]
            {
                new RequirementConfig("ElderBark", 2, 0, true),
                new RequirementConfig("IronNails", 2, 0, true)
            }
        });
        PieceTable table = Building.MeasuringRod.Table();
        // Without the table the rod would open no menu, so registration fails instead.
        if (!table)
            throw new InvalidOperationException("Measuring rod piece table missing");
        rod.ItemDrop.m_itemData.m_shared.m_buildPieces = table;
        Farming.RunicItemVisual.InstallHeld(rod.ItemPrefab, Farming.BlenderPieceVisual.BuilderRod);
        if (!ItemManager.Instance.AddItem(rod))
            throw new InvalidOperationException("Measuring rod registration failed");
    }

    /// <summary>The runic upgrade, built with the wand's pieces near a
    /// shrine.</summary>
    static void RegisterUpgrades()
    {
        // The loop runs for kind 0 only, and each upgrade reads its prefab, name, benefit and
        // costs at that index of BuilderAttachment's arrays.
        for (int kind = 0; kind < 1; kind++)
        {
            int upgrade = kind;
            CustomPiece piece = new CustomPiece(BuilderAttachment.Prefabs[kind], "wood_pole", new PieceConfig
            {
                Name = BuilderAttachment.Names[kind],
                Description = BuilderAttachment.Benefits[kind] + ". Build it within " +
                    5F.ToString("0") + " m of a Stonelayer shrine. One per shrine.",
                PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor", Enabled = true,
                Requirements = BuilderAttachment.Costs[upgrade].
                    Select(cost => new RequirementConfig(cost.Item1, cost.Item2, 0, true)).ToArray()
            });
            Farming.BlenderPieceVisual.Install(piece.PiecePrefab, Farming.BlenderPieceVisual.BuilderChime);
            // The attachment learns which upgrade it is from Kind.
            piece.PiecePrefab.AddComponent<BuilderAttachment>().Kind = kind;
            if (!PieceManager.Instance.AddPiece(piece))
                throw new InvalidOperationException("Builder upgrade registration failed: " + BuilderAttachment.Names[kind]);
        }
    }

    internal static void ConfigureSpirit(GameObject prefab)
    {
        // Humanoid body of the cloned creature; its MonsterAI is replaced by
        // the farm spirit AI.
        Humanoid bodyComponent = prefab.GetComponent<Humanoid>();
        CapsuleCollider bodyCollider = prefab.GetComponent<CapsuleCollider>();
        // The clone must carry these components, since the settings below change them directly.
        if (!bodyComponent || !bodyCollider || !prefab.GetComponent<Rigidbody>() ||
            !prefab.GetComponent<ZNetView>())
            throw new InvalidOperationException("Native flying body missing");
        bodyComponent.m_name = WorkerName;
        bodyComponent.m_faction = Character.Faction.Players;
        bodyComponent.m_group = "";
        bodyComponent.m_health = 60F;
        bodyComponent.m_damageModifiers = new HitData.DamageModifiers();
        bodyComponent.m_deathEffects = new EffectList();
        // No default items and no random weapons.
        bodyComponent.m_defaultItems = bodyComponent.m_randomWeapon = new GameObject[0];
        // The creature's MonsterAI is removed and FarmSpiritAI takes its place. CharacterDrop is
        // removed too, so the body drops nothing.
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MonsterAI>());
        prefab.AddComponent<Farming.FarmSpiritAI>();
        if (prefab.GetComponent<CharacterDrop>())
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<CharacterDrop>());
        // The body is shrunk to 0.6, and the collider is set to a centred capsule 2 m high with a
        // 0.5 m radius.
        prefab.transform.localScale = Vector3.one * 0.6F;
        bodyCollider.height = 2F;
        bodyCollider.radius = 0.5F;
        bodyCollider.center = Vector3.zero;
        ZNetView view = prefab.GetComponent<ZNetView>();
        view.m_persistent = true;
        view.m_syncInitialScale = true;
        ZSyncTransform sync = prefab.GetComponent<ZSyncTransform>();
        if (sync)
        {
            sync.m_characterParentSync = false;
            sync.m_syncRotation = true;
        }
        // All rigidbody motion and rotation are frozen.
        prefab.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
        foreach (Light body in prefab.GetComponentsInChildren<Light>(true))
            body.color = Tint;
        // The builder look, then the worker and build-visual components, are added last, after the
        // body is set up.
        BuilderSpiritVisual.Apply(prefab);
        prefab.AddComponent<BuilderSpirit>();
        prefab.AddComponent<BuilderBuildVisual>();
    }
}
}
