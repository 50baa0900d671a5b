/*
 * Registers the Wildbringer content once vanilla prefabs exist: the shrine piece, the flying
 * spirit creature, an invisible record prefab, the summoning stone item and four shrine upgrade
 * pieces. Registration unhooks itself on its first run. Any exception leaves Ready false and is
 * logged instead of being thrown on. The spirit is made from a cloned Wraith: its AI, drops and
 * weapons are replaced or removed, and it is tinted and pinned in place for the farm AI to move.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers; using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.Mining;
namespace Fenvelor.Foraging
{
internal static class ForageRegistration
{
internal const string PostName="Fenvelor_ForagePost";
internal const string SpiritName="Fenvelor_ForageSpirit";
internal const string OfferingName="Fenvelor_ForageOffering";
internal const string RecordName="Fenvelor_ForageRecord";
internal const string WorkerName="Wildbringer";
internal const string OfferingLabel="Wildbringer summoning stone";
internal static bool Ready;
internal static void Start()
{
PrefabManager.OnVanillaPrefabsAvailable+=Register;
}
internal static void Stop(){PrefabManager.OnVanillaPrefabsAvailable-=Register;}
static void Register()
{
// Unhooking first means the event firing again does not register everything a second time.
Stop();
try
{
string Post=PostName;
CustomPiece PostPiece=new(Post,"wood_pole",new PieceConfig{Name="Wildbringer shrine",Description="Home for "+4+" Wildbringers, which pick what grows and lies about in the wild within "+ForagePost.BaseRadius.ToString("0")+" m and bring it to your chests: flint, branches, mushrooms, thistle, tar, loose stone and more. Use a Wildbringer summoning stone on it for each Wildbringer, link chests with the command wand and turn Work on.",PieceTable="Fenvelor_WandPieces",Category="Fenvelor",Enabled=true,
Requirements=new[]{new RequirementConfig("Wood",20,0,true),new RequirementConfig("Stone",20,0,true),new RequirementConfig("Flint",15,0,true)}});
BlenderPieceVisual.Install(PostPiece.PiecePrefab,BlenderPieceVisual.ForagePost);
PostPiece.PiecePrefab.AddComponent<ForagePost>();
if(!PieceManager.Instance.AddPiece(PostPiece))throw new InvalidOperationException("Forage post registration failed");
GameObject W=PrefabManager.Instance.CreateClonedPrefab(SpiritName,"Wraith");
ConfigureSpirit(W);
PrefabManager.Instance.AddPrefab(new(W,false));
GameObject Prefab=PrefabManager.Instance.CreateClonedPrefab(RecordName,"wood_pole");
while(Prefab.transform.childCount>0)UnityEngine.Object.DestroyImmediate(Prefab.transform.GetChild(0).gameObject);
foreach(Component C in Prefab.GetComponents<Component>())if(C is not Transform and not ZNetView)UnityEngine.Object.DestroyImmediate(C);
Prefab.GetComponent<ZNetView>().m_persistent=true;Prefab.AddComponent<ForageRecord>();
PrefabManager.Instance.AddPrefab(new(Prefab,false));
string ItemName=OfferingName,VanillaName="GreydwarfEye";
ItemConfig ItemConfig=new(){Name=OfferingLabel,Description="Look at a Wildbringer shrine and press this stone's hotbar key to summon one Wildbringer (up to "+4+" per shrine, "+8+" with a camp).",CraftingStation="piece_workbench",MinStationLevel=1,Amount=1,Enabled=true,
Requirements=new[]{new RequirementConfig("Mushroom",15,0,true),new RequirementConfig("Raspberry",10,0,true),new RequirementConfig("Dandelion",5,0,true)}};
CustomItem Item=new(ItemName,VanillaName,ItemConfig);
RunicItemVisual.Install(Item.ItemPrefab,BlenderPieceVisual.ForageOffering);
if(!ItemManager.Instance.AddItem(Item))throw new InvalidOperationException("Forage offering registration failed");
RegisterUpgrades();Ready=true;Jotunn.Logger.LogInfo("Fenvelor forage registered: "+4+"/"+8+" spirits per shrine, "+10+" cargo slots, "+ForagePost.BaseRadius.ToString("0")+"/"+ForagePost.MaxRadius.ToString("0")+" m radius, camp, cairn, lantern and chime upgrades.");
}
catch(Exception exception){Ready=false;Jotunn.Logger.LogError("Fenvelor forage registration failed: "+exception);}
}
static void RegisterUpgrades()
{
for(int Kind=0;Kind<4;Kind++)
{
// Kind indexes the parallel Prefabs, Names, Benefits and Costs arrays, so those arrays must keep
// the same order and hold at least four entries.
int Local=Kind;
CustomPiece Piece=new(ForageAttachment.Prefabs[Kind],"wood_pole",new PieceConfig{Name=ForageAttachment.Names[Kind],Description=ForageAttachment.Benefits[Kind]+". Build it within "+5f.ToString("0")+" m of a Wildbringer shrine. One per shrine.",PieceTable="Fenvelor_WandPieces",Category="Fenvelor",Enabled=true,
Requirements=ForageAttachment.Costs[Local].Select(C=>new RequirementConfig(C.Item1,C.Item2,0,true)).ToArray()});
BlenderPieceVisual.Install(Piece.PiecePrefab,BlenderPieceVisual.ForageUpgrades[Kind]);
// Only the cairn is switched to stone wear; the other upgrades keep the wood material of the
// cloned pole.
if(BlenderPieceVisual.ForageUpgrades[Kind]==BlenderPieceVisual.ForageCairn)Piece.PiecePrefab.GetComponent<WearNTear>().m_materialType=WearNTear.MaterialType.Stone;
Piece.PiecePrefab.AddComponent<ForageAttachment>().Kind=Kind;
if(!PieceManager.Instance.AddPiece(Piece))throw new InvalidOperationException("Forage upgrade registration failed: "+ForageAttachment.Names[Kind]);
}
}
/// <summary>
/// A pink colour given to every light on the spirit, inactive ones included.
/// </summary>
internal static readonly Color Tint=new(.98f,.45f,.74f,1);
internal static void ConfigureSpirit(GameObject prefab)
{
Humanoid human=prefab.GetComponent<Humanoid>();CapsuleCollider Col=prefab.GetComponent<CapsuleCollider>();
// Fails the whole registration if the Wraith clone lacks any part that later steps depend on.
if(!human||!Col||!prefab.GetComponent<Rigidbody>()||!prefab.GetComponent<ZNetView>())throw new InvalidOperationException("Native flying body missing");
// Players faction with an empty group makes the spirit an ally to players.
human.m_name=WorkerName;human.m_faction=Character.Faction.Players;human.m_group="";
human.m_health=60;human.m_damageModifiers=new();human.m_deathEffects=new();human.m_defaultItems=human.m_randomWeapon=Array.Empty<GameObject>();
// MonsterAI is removed before FarmSpiritAI is added, so only one AI drives the spirit.
UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MonsterAI>());prefab.AddComponent<FarmSpiritAI>();
if(prefab.GetComponent<CharacterDrop>())UnityEngine.Object.DestroyImmediate(prefab.GetComponent<CharacterDrop>());
prefab.transform.localScale=Vector3.one*.6f;Col.height=2;Col.radius=.5f;Col.center=Vector3.zero;
ZNetView Net=prefab.GetComponent<ZNetView>();Net.m_persistent=true;Net.m_syncInitialScale=true;
ZSyncTransform Sync=prefab.GetComponent<ZSyncTransform>();if(Sync){Sync.m_characterParentSync=false;Sync.m_syncRotation=true;}
// Physics is frozen on all axes, so the rigidbody does not move the body by itself.
prefab.GetComponent<Rigidbody>().constraints=RigidbodyConstraints.FreezeAll;
foreach(Light Bulb in prefab.GetComponentsInChildren<Light>(true))Bulb.color=Tint;
ForageSpiritVisual.Apply(prefab);
prefab.AddComponent<ForageSpirit>();
}
}
}
