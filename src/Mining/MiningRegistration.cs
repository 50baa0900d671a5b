/*
 * Registers the mining feature with Jotunn once vanilla prefabs exist: a shrine piece, a cloned
 * flying spirit, a bare persistent record object, a forge-crafted summoning item, four upgrade
 * pieces and the excavation cut. Start subscribes Register to the event, and Register unsubscribes
 * itself before doing anything. All steps run in sequence inside one try block, and any exception
 * is logged and leaves Ready false. Ready becomes true only after every step, including the
 * excavation check, has succeeded.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.Mining
{
    internal static class MiningRegistration
    {
        internal const string PostName = "Fenvelor_MiningPost", SpiritName = "Fenvelor_MiningSpirit", OfferingName = "Fenvelor_MiningOffering", RecordName = "Fenvelor_MiningRecord";
        internal const string OfferingLabel = "Orebringer summoning stone";
        /// <summary>
        /// Written only by Register: true after a complete registration, and set back to false if
        /// any step throws.
        /// </summary>
        internal static bool Ready;
        internal static void Start() { PrefabManager.OnVanillaPrefabsAvailable += Register; }
        internal static void Stop() { PrefabManager.OnVanillaPrefabsAvailable -= Register; }

        private static void Register()
        {
            // Unsubscribing first makes each subscription fire at most once, even when this
            // attempt throws, so a later raise of the event cannot add duplicate prefabs.
            Stop();
            try
            {
                var post = new CustomPiece(PostName, "wood_pole", new PieceConfig { Name = "Orebringer shrine", Description = "Home for up to " + 8 + " Orebringers, which dig ore within " + 250f.ToString("0")
                    + " m and store it in your chests. Use an Orebringer summoning stone on it for each Orebringer, hold a pickaxe and press Use on the shrine to give them one, then link output chests with the command wand and turn Work on.", PieceTable = "Fenvelor_WandPieces",
                    Category = "Fenvelor", Enabled = true, Requirements = new[] { new RequirementConfig("Stone",20,0,true), new RequirementConfig("Wood",10,0,true), new RequirementConfig("CopperOre",10,0,true) } });
                BlenderPieceVisual.Install(post.PiecePrefab, BlenderPieceVisual.MiningPost);
                post.PiecePrefab.AddComponent<MiningPost>();
                // A false return is turned into an exception so the catch below logs it and clears
                // Ready.
                if (!PieceManager.Instance.AddPiece(post)) throw new InvalidOperationException("Mining post registration failed");
                var spirit = PrefabManager.Instance.CreateClonedPrefab(SpiritName, "Wraith");
                ConfigureSpirit(spirit); PrefabManager.Instance.AddPrefab(new CustomPrefab(spirit, false));
                var record = PrefabManager.Instance.CreateClonedPrefab(RecordName, "wood_pole");
                // Children are walked from the last index down because DestroyImmediate removes
                // each one at once, and counting upward would skip the child that shifts into the
                // freed index.
                for (int i = record.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(record.transform.GetChild(i).gameObject);
                // Strips every component except Transform and ZNetView, leaving a bare networked
                // object that the next line still needs a ZNetView on.
                foreach (var component in record.GetComponents<Component>()) if (!(component is Transform) && !(component is ZNetView)) UnityEngine.Object.DestroyImmediate(component);
                // Persistent so the object's network data is kept with the world rather than
                // discarded.
                record.GetComponent<ZNetView>().m_persistent = true; record.AddComponent<MiningRecord>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(record, false));
                var offering = new CustomItem(OfferingName, "GreydwarfEye", new ItemConfig { Name = OfferingLabel, Description = "Look at an Orebringer shrine and press this stone's hotbar key to summon one Orebringer (up to " + 8 + " per shrine, " + 20 + " with an Orebringer lodge).", CraftingStation="forge",MinStationLevel=1,Amount=1,Enabled=true,
                    Requirements=new[]{new RequirementConfig("GreydwarfEye",8,0,true), new RequirementConfig("Resin",8,0,true), new RequirementConfig("Copper",3,0,true)}});
                RunicItemVisual.Install(offering.ItemPrefab, BlenderPieceVisual.MiningOffering);
                if (!ItemManager.Instance.AddItem(offering)) throw new InvalidOperationException("Mining offering registration failed");
                RegisterUpgrades();
                // Registration reports failure through the Ready flag, not an exception, so the
                // flag is checked on the next line.
                MiningExcavation.Register(MiningExcavation.Template());
                if (!MiningExcavation.Ready) throw new InvalidOperationException("Excavation cut registration failed");
                Ready = true;
                Jotunn.Logger.LogInfo("Fenvelor mining registered: " + 8 + " spirits per post, " + 10 + " cargo slots, " + 250f.ToString("0") + "/" + 1000f.ToString("0") + " m radius, lodge, beacon, idol and pit upgrades, pickaxe focus.");
            }
            catch (Exception ex) { Ready = false; Jotunn.Logger.LogError("Fenvelor mining registration failed: " + ex); }
        }

        private static void RegisterUpgrades()
        {
            // Kind 0 is the lodge, 2 the spectral ward and 3 the pit; kind 1 falls through every
            // test to the beacon visual. Each kind indexes the MiningAttachment arrays, so they
            // need at least four entries.
            for (int kind=0;kind<4;kind++)
            {
                bool lodge=kind==0, pit=kind==3, spectral = kind==2;
                var piece=new CustomPiece(MiningAttachment.Prefabs[kind],"wood_pole",new PieceConfig{Name=MiningAttachment.Names[kind],Description=MiningAttachment.Benefits[kind]+". Build it within "+5f.ToString("0")+" m of an Orebringer shrine. One per shrine.",PieceTable="Fenvelor_WandPieces",Category="Fenvelor",Enabled=true,
                    Requirements=MiningAttachment.Costs[kind].Select(c=>new RequirementConfig(c.Item1,c.Item2,0,true)).ToArray()});
                GameObject p=piece.PiecePrefab; BlenderPieceVisual.Install(p,pit?BlenderPieceVisual.MiningPit:spectral?BlenderPieceVisual.SpectralWard:lodge?BlenderPieceVisual.MiningLodge:BlenderPieceVisual.MiningBeacon);
                // Only the pit switches to the stone material; the other kinds keep the material
                // cloned from wood_pole.
                if(pit) p.GetComponent<WearNTear>().m_materialType=WearNTear.MaterialType.Stone;
                // Kind is stored on the prefab so every placed copy carries its upgrade index.
                p.AddComponent<MiningAttachment>().Kind=kind;
                if(!PieceManager.Instance.AddPiece(piece))throw new InvalidOperationException("Mining upgrade registration failed: "+MiningAttachment.Names[kind]);
            }
        }

        internal static void ConfigureSpirit(GameObject prefab)
        {
            // Checks the cloned body before changing anything; a missing part throws here, and
            // Register's catch logs it.
            var humanoid = prefab.GetComponent<Humanoid>(); var capsule = prefab.GetComponent<CapsuleCollider>(); if (humanoid == null || capsule == null || prefab.GetComponent<Rigidbody>() == null || prefab.GetComponent<ZNetView>() == null) throw new InvalidOperationException("Native flying body missing");
            // Setting the damage modifiers to default replaces the clone's resistances with the
            // struct's zero values.
            humanoid.m_name = "Orebringer"; humanoid.m_faction = Character.Faction.Players; humanoid.m_group = ""; humanoid.m_health = 60f; humanoid.m_damageModifiers = default;
            humanoid.m_deathEffects = new EffectList(); humanoid.m_defaultItems=humanoid.m_randomWeapon=Array.Empty<GameObject>();
            // The monster AI is destroyed before FarmSpiritAI is added, so the body is left with
            // the added AI in its place.
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MonsterAI>());
            prefab.AddComponent<FarmSpiritAI>();
            if (prefab.GetComponent<CharacterDrop>()) UnityEngine.Object.DestroyImmediate(prefab.GetComponent<CharacterDrop>());
            // Unit scale with a 0.42 m tall, 0.21 m radius capsule centred on the origin.
            prefab.transform.localScale = Vector3.one; capsule.height=0.42f; capsule.radius=0.21f; capsule.center=Vector3.zero;
            // One child 0.12 m above the origin serves as both eye and head transform.
            var eye = new GameObject("MiningEye"); eye.transform.SetParent(prefab.transform,false); eye.transform.localPosition=Vector3.up*0.12f; humanoid.m_eye = humanoid.m_head = eye.transform;
            // The transform sync settings are changed only when the clone has a ZSyncTransform.
            var zn = prefab.GetComponent<ZNetView>(); zn.m_persistent=true; zn.m_syncInitialScale=true; var sync=prefab.GetComponent<ZSyncTransform>(); if (sync!=null){sync.m_characterParentSync=false;sync.m_syncRotation=true;}
            // FreezeAll stops the physics engine from moving or rotating the body.
            prefab.GetComponent<Rigidbody>().constraints=RigidbodyConstraints.FreezeAll;
            // Recolours lights on inactive children too, since the true argument includes them.
            foreach(var light in prefab.GetComponentsInChildren<Light>(true)) light.color=MiningSpiritVisual.Tint;
            MiningSpiritVisual.Apply(prefab);
            // The spirit behaviour components are added last, after the body, lights and visuals
            // are set up.
            prefab.AddComponent<MiningSpirit>(); prefab.AddComponent<MiningCastingVisual>(); prefab.AddComponent<MiningMineVeil>();
        }
    }
}
