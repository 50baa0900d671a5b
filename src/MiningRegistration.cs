/*
 * Registers the mining content with Jotunn once vanilla prefabs are available: a shrine piece
 * cloned from a wood pole, a flying worker cloned from the Wraith, a bare persistent record
 * object, a forge-crafted summoning stone, three shrine upgrade pieces and the excavation cut.
 * Start subscribes Register, and Register unsubscribes itself before doing anything, so one
 * subscription yields one attempt. Any exception is caught and logged with Ready left false. Ready
 * becomes true only after every step, including the excavation check, has succeeded.
 */
using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers; using Fenvelor.Farming; using System; using System.Linq; using UnityEngine; namespace Fenvelor.Mining { internal static class MiningRegistration { internal const string PostName="Fenvelor_MiningPost", SpiritName="Fenvelor_MiningSpirit", OfferingName="Fenvelor_MiningOffering", RecordName="Fenvelor_MiningRecord", OfferingLabel="Orebringer summoning stone";
 internal static bool Ready;
 internal static void Start(){PrefabManager.OnVanillaPrefabsAvailable+=Register;}
 internal static void Stop(){PrefabManager.OnVanillaPrefabsAvailable-=Register;}
 /// <summary>
 /// Unsubscribing before the try means a failed attempt is not retried on a later prefab event
 /// unless Start is called again.
 /// </summary>
 static void Register(){ Stop(); try{
  var piece=new CustomPiece(PostName,"wood_pole",new PieceConfig{Name="Orebringer shrine",Description="Home for up to "+8+" Orebringers, which dig ore within "+250f.ToString("0")+" m and store it in your chests. Use an Orebringer summoning stone on it for each Orebringer, hold a pickaxe and press Use on the shrine to give them one, then link output chests with the command wand and turn Work on.",PieceTable="Fenvelor_WandPieces",Category="Fenvelor",Enabled=true,Requirements=new[]{new RequirementConfig("Stone",10,0,true),new RequirementConfig("Wood",5,0,true),new RequirementConfig("CopperOre",5,0,true)}});
  BlenderPieceVisual.Install(piece.PiecePrefab,BlenderPieceVisual.MiningPost);piece.PiecePrefab.AddComponent<MiningPost>();
  // A false return is turned into an exception so the catch below logs it and keeps Ready false,
  // instead of going on with half-registered content.
  if(!PieceManager.Instance.AddPiece(piece))throw new InvalidOperationException("Mining post registration failed");
  var spirit=PrefabManager.Instance.CreateClonedPrefab(SpiritName,"Wraith");ConfigureSpirit(spirit);
  PrefabManager.Instance.AddPrefab(new CustomPrefab(spirit,false));
  var record=PrefabManager.Instance.CreateClonedPrefab(RecordName,"wood_pole");
  // Children are destroyed from the last index down because immediate destruction shifts later
  // indices, and counting up would skip every other child.
  for(int i=record.transform.childCount-1;i>=0;i--)UnityEngine.Object.DestroyImmediate(record.transform.GetChild(i).gameObject);
  // Only Transform and ZNetView survive, leaving a networked object with no mesh, collider or
  // piece behaviour that exists to carry MiningRecord.
  foreach(var c in record.GetComponents<Component>())if(!(c is Transform)&&!(c is ZNetView))UnityEngine.Object.DestroyImmediate(c);
  record.GetComponent<ZNetView>().m_persistent=true;record.AddComponent<MiningRecord>();
  PrefabManager.Instance.AddPrefab(new CustomPrefab(record,false));
  var offering=new CustomItem(OfferingName,"GreydwarfEye",new ItemConfig{Name=OfferingLabel,Description="Look at an Orebringer shrine and press this stone's hotbar key to summon one Orebringer (up to "+8+" per shrine, "+20+" with an Orebringer lodge).",CraftingStation="forge",MinStationLevel=1,Amount=1,Enabled=true,Requirements=new[]{new RequirementConfig("GreydwarfEye",5,0,true),new RequirementConfig("Resin",5,0,true),new RequirementConfig("Copper",2,0,true)}});
  RunicItemVisual.Install(offering.ItemPrefab,BlenderPieceVisual.MiningOffering);
  if(!ItemManager.Instance.AddItem(offering))throw new InvalidOperationException("Mining offering registration failed");
  RegisterUpgrades();
  MiningExcavation.Register(MiningExcavation.Template());
  // Register reports success through the Ready flag rather than by throwing, so the flag is
  // checked here to route a failed cut into the same catch.
  if(!MiningExcavation.Ready)throw new InvalidOperationException("Excavation cut registration failed");
  Ready=true;Jotunn.Logger.LogInfo("Fenvelor mining registered: "+8+" spirits per post, "+5+" cargo slots, "+250f.ToString("0")+"/"+1000f.ToString("0")+" m radius, lodge, beacon and spectral ward upgrades, pickaxe focus.");
 }catch(Exception e){Ready=false;Jotunn.Logger.LogError("Fenvelor mining registration failed: "+e);}}

 /// <summary>
 /// Index i picks the prefab name, display name, benefit text and cost from parallel
 /// MiningAttachment arrays and is stored as Kind; 0 gets the lodge visual, 2 the spectral ward and
 /// 1 the beacon.
 /// </summary>
 static void RegisterUpgrades(){for(int i=0;i<3;i++){bool lodge=i==0, ward=i==2;int kind=i;var upgrade=new CustomPiece(MiningAttachment.Prefabs[i],"wood_pole",new PieceConfig{Name=MiningAttachment.Names[i],Description=MiningAttachment.Benefits[i]+". Build it within "+5f.ToString("0")+" m of an Orebringer shrine. One per shrine.",PieceTable="Fenvelor_WandPieces",Category="Fenvelor",Enabled=true,Requirements=MiningAttachment.Costs[kind].Select(c=>new RequirementConfig(c.item,c.amount,0,true)).ToArray()});
 var visual=ward?BlenderPieceVisual.SpectralWard:lodge?BlenderPieceVisual.MiningLodge:BlenderPieceVisual.MiningBeacon;BlenderPieceVisual.Install(upgrade.PiecePrefab,visual);upgrade.PiecePrefab.AddComponent<MiningAttachment>().Kind=i;if(!PieceManager.Instance.AddPiece(upgrade))throw new InvalidOperationException("Mining upgrade registration failed: "+MiningAttachment.Names[i]);}}

 internal static void ConfigureSpirit(GameObject prefab){
  var human=prefab.GetComponent<Humanoid>();var col=prefab.GetComponent<CapsuleCollider>();
  // Each of these components is used below without a null check, so a base prefab lacking one
  // fails here with a clear message.
  if(human==null||col==null||prefab.GetComponent<Rigidbody>()==null||prefab.GetComponent<ZNetView>()==null)throw new InvalidOperationException("Native flying body missing");
  // Player faction with an empty group makes it friendly, and default damage modifiers clear any
  // resistances inherited from the Wraith.
  human.m_name="Orebringer";human.m_faction=Character.Faction.Players;human.m_group="";human.m_health=60f;human.m_damageModifiers=default(HitData.DamageModifiers);
  human.m_deathEffects=new EffectList();human.m_defaultItems=human.m_randomWeapon=Array.Empty<GameObject>();
  // MonsterAI is removed before FarmSpiritAI is added so only one AI drives the body.
  UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MonsterAI>());prefab.AddComponent<FarmSpiritAI>();
  if(prefab.GetComponent<CharacterDrop>())UnityEngine.Object.DestroyImmediate(prefab.GetComponent<CharacterDrop>());
  // The capsule is 0.42 m tall and 0.21 m in radius, centred on the origin, so the eye placed 0.12
  // m up sits inside its 0.21 m half-height.
  prefab.transform.localScale=Vector3.one;col.height=.42f;col.radius=.21f;col.center=Vector3.zero;
  var eye=new GameObject("MiningEye");eye.transform.SetParent(prefab.transform,false);eye.transform.localPosition=Vector3.up*.12f;
  human.m_eye=human.m_head=eye.transform;var z=prefab.GetComponent<ZNetView>();z.m_persistent=true;z.m_syncInitialScale=true;
  var sync=prefab.GetComponent<ZSyncTransform>();if(sync){sync.m_characterParentSync=false;sync.m_syncRotation=true;}
  // Freezing all axes stops physics from moving or turning the body, so any motion must be set by
  // code.
  prefab.GetComponent<Rigidbody>().constraints=RigidbodyConstraints.FreezeAll;
  foreach(var l in prefab.GetComponentsInChildren<Light>(true))l.color=MiningSpiritVisual.Tint;
  MiningSpiritVisual.Apply(prefab);prefab.AddComponent<MiningSpirit>();prefab.AddComponent<MiningCastingVisual>();
 }}}
