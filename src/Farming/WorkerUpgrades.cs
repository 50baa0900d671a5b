/*
 * Defines placeable upgrade pieces that boost farm workers and Runekeepers, plus the rate,
 * capacity and limit queries other systems read from them. Crop and tree upgrades (roles 1 and 2)
 * bind themselves to the nearest matching shrine within 5 m by storing its identity, through
 * polling by the piece's owner. Runekeeper upgrades (role 0) never bind and count for any
 * leaderless home whose area holds them. RefreshPlant and RefreshGeneral, run by a record's owner,
 * turn a census of nearby pieces into per-kind flags on the shrine or Runekeeper record. Most
 * helpers only read those flags, so a boost follows the last refresh. Register builds one piece
 * per valid role and kind pair.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Fenvelor.Farming {
sealed class WorkerUpgrades:MonoBehaviour,Hoverable {
 /// <summary>
 /// The binding key holds the identity string of the bound shrine; EffectPrefix followed by a kind
 /// number names the boolean flag that the refresh methods write.
 /// </summary>
 internal const string BindingKey="fenvelor.worker.upgrade.post.v1",
 EffectPrefix="fenvelor.worker.upgrade.active.";
 /// <summary>
 /// Role picks the worker type (0 Runekeeper, 1 crop, 2 tree, as Name and GetHoverText treat them)
 /// and Kind the upgrade; Register sets both on the prefab so placed copies carry them.
 /// </summary>
 [SerializeField]internal int Role,Kind;
 ZNetView view;
 /// <summary>
 /// Only tree shrines accept kind 3; PlantKinds adds it to the tree list.
 /// </summary>
 internal const int HarvestKind=3;
 internal const string TreeGrowthBenefit="Trees grow 4x faster while a Grovetender is alive and working here",
  TreeHarvestBenefit="Grovetenders harvest at 2x speed";
 /// <summary>
 /// Role 2 with kind 3 gives "Fenvelor_TreeHarvestRune". A role above 2 or a kind above 3 throws
 /// an index exception.
 /// </summary>
 internal static string Prefab(int role,int kind){return "Fenvelor_"+new[]{"General","Crop","Tree"}[role]+new[]{"ActionRune","TravelChime","CompanionUpgrade","HarvestRune"}[kind];}
 /// <summary>
 /// Choices fall through by role: role 0 has lists for kind 1, kind 0 and everything else, role 2
 /// for kind 3, kind 0 and everything else, and any other role gets the crop lists, split on
 /// whether kind is 0.
 /// </summary>
 internal static RequirementConfig[] Costs(int role,int kind){
  if(role==0)switch(kind){
   case 1:return new[]{new RequirementConfig("Stone",45,0,true),new RequirementConfig("Silver",18,0,true),new RequirementConfig("Crystal",9,0,true)};
   case 0:return new[]{new RequirementConfig("Iron",25,0,true),new RequirementConfig("Stone",30,0,true),new RequirementConfig("SurtlingCore",5,0,true)};
   default:return new[]{new RequirementConfig("Stone",75,0,true),new RequirementConfig("BlackMetal",32,0,true),new RequirementConfig("Fenvelor_GeneralOffering",1,0,true)};}
  if(role==2)switch(kind){
   case 3:return new[]{new RequirementConfig("ElderBark",40,0,true),new RequirementConfig("Iron",15,0,true),new RequirementConfig("GreydwarfEye",12,0,true)};
   case 0:return new[]{new RequirementConfig("Stone",10,0,true),new RequirementConfig("RoundLog",10,0,true),new RequirementConfig("Bronze",4,0,true),new RequirementConfig("AncientSeed",2,0,true)};
   default:return new[]{new RequirementConfig("RoundLog",70,0,true),new RequirementConfig("BlackMetal",22,0,true),new RequirementConfig("Fenvelor_TreeOffering",2,0,true)};}
  if(kind!=0)return new[]{new RequirementConfig("FineWood",60,0,true),new RequirementConfig("BlackMetal",28,0,true),new RequirementConfig("Tar",12,0,true),new RequirementConfig("Fenvelor_PlantOffering",2,0,true)};
  return new[]{new RequirementConfig("ElderBark",30,0,true),new RequirementConfig("Iron",15,0,true),new RequirementConfig("Guck",12,0,true),new RequirementConfig("TurnipSeeds",12,0,true)};}
 /// <summary>
 /// Register and RefreshPlant both iterate this list, so a kind left out here is neither built nor
 /// counted.
 /// </summary>
 internal static int[] PlantKinds(bool tree){return tree?new[]{0,HarvestKind,2}:new[]{0,2};}
 /// <summary>
 /// A shrine takes four workers when its kind-2 flag is set and two otherwise, including for a null
 /// post.
 /// </summary>
 internal static int PlantCapacity(ZDO post){return post!=null&&post.GetBool(EffectPrefix+2)?4:2;}
 internal static float PlantRate(FarmHarvestState s){
  // The flag is read from the identity record found near the harvest anchor for this farm, not
  // from the shrine; a null state or no record found gives rate 1.
  ZDO keeper=s==null?null:WorkerContext.Find(s.Anchor,2f,"fenvelor.identity.v1",s.Farm,true);return keeper!=null&&keeper.GetBool(EffectPrefix+0)?2:1;}
 internal static float TreeHarvestRate(ZDO post){return WorkerContext.IsTreePost(post)&&post.GetBool(EffectPrefix+HarvestKind)?2:1;}
 internal static ZDO GeneralRecordFor(global::Fenvelor.General.GeneralState s){
  // A companion resolves to its leader's record through Leader, so it shares the leader's
  // upgrades; a Runekeeper with no leader looks up its own Identity at its home position.
  return s==null?null:global::Fenvelor.General.GeneralRecord.Find(s.Leader==Guid.Empty?s.Identity:s.Leader,s.Home.Position);}
 internal static bool GeneralActive(global::Fenvelor.General.GeneralState s,int kind){
  return GeneralRecordFor(s)?.GetBool(EffectPrefix+kind)??false;}
 internal static float GeneralRate(global::Fenvelor.General.GeneralState s){return GeneralActive(s,0)?2:1;}
 /// <summary>
 /// The kind-1 chime raises the station cap from 3 to 6.
 /// </summary>
 internal static int GeneralStationLimit(global::Fenvelor.General.GeneralState s){return GeneralActive(s,1)?6:3;}
 /// <summary>
 /// Returns the task of a sigil-boosted Runekeeper at this machine, or null. The station needs a
 /// station identity and an assigned record with the kind-0 flag, and the Runekeeper must be alive
 /// and enabled with a claimed slot below its current cap whose task still points here. A claim in
 /// slot 4 stops counting once the chime flag clears and the cap drops to 3.
 /// </summary>
 static global::Fenvelor.General.GeneralTask SigilTask(Smelter machine){
  ZDO station=machine?machine.GetComponent<ZNetView>()?.GetZDO():null;
  if(station==null||!FarmStorage.Identity(station,"fenvelor.general.station.v1",out Guid id))return null;
  ZDO record=global::Fenvelor.General.GeneralRecord.Assigned(station);
  if(record==null||!record.GetBool(EffectPrefix+0))return null;
  global::Fenvelor.General.GeneralState s=FarmRecoveryRecord.Instance<global::Fenvelor.General.GeneralRecord>(record)?.State();int slot=station.GetInt("fenvelor.general.claim.slot.v1",-1);
  int limit=record.GetBool(EffectPrefix+1)?6:3;
  if(s==null||!s.Alive||!s.Enabled||slot<0||slot>=limit||s.Tasks[slot].Station?.Id!=id)return null;
  return s.Tasks[slot];}
    /// <summary>
    /// Same checks as SigilTask, answered as a bool; EffectPrefix + "0" builds the same key as
    /// EffectPrefix+0.
    /// </summary>
    internal static bool SigilMachine(Smelter machine)
    {
        ZDO z = machine ? machine.GetComponent<ZNetView>()?.GetZDO() : null;
        if (z == null || !FarmStorage.Identity(z, "fenvelor.general.station.v1", out Guid id)) return false;
        ZDO record = global::Fenvelor.General.GeneralRecord.Assigned(z);
        if (record == null || !record.GetBool(EffectPrefix + "0", false)) return false;
        global::Fenvelor.General.GeneralState s = FarmRecoveryRecord.Instance<global::Fenvelor.General.GeneralRecord>(record)?.State();
        int slot = z.GetInt("fenvelor.general.claim.slot.v1", -1);
        int limit = record.GetBool(EffectPrefix + "1", false) ? 6 : 3;
        return s != null && s.Alive && s.Enabled && slot >= 0 && slot < limit && s.Tasks[slot].Station?.Id == id;
    }
 /// <summary>
 /// Without a boosted task the rate is 1. A kiln runs at 2 times its coal-burning destinations, at
 /// least 2, so a kiln feeding three coal smelters runs at 6. Any other machine runs at 2.
 /// </summary>
 internal static double SigilRate(Smelter machine){
  var task=SigilTask(machine);
  return task==null?1:global::Fenvelor.General.GeneralOutput.Kiln(machine)?
   2*Math.Max(1,CoalBurners(task)):
   2;}
 static int CoalBurners(global::Fenvelor.General.GeneralTask task){
  // Counts task destinations that resolve to a smelter with fuel capacity whose fuel item is named
  // Coal; destinations that do not resolve are not counted.
  return task.Destinations.Count(d=>d.Resolve()?.GetComponent<Smelter>() is Smelter m&&m.m_maxFuel>0&&m.m_fuelItem&&m.m_fuelItem.name=="Coal");}
 /// <summary>
 /// Scales a kiln's usual capacity by its coal burners, so 25 with two burners gives 50. Unlike
 /// SigilTask it checks neither the sigil flag nor whether the Runekeeper is alive or enabled, only
 /// that the claimed slot is inside the task array and points at this kiln.
 /// </summary>
 internal static int KilnCapacity(Smelter kiln,int usual){
  if(!global::Fenvelor.General.GeneralOutput.Kiln(kiln))return usual;
  ZDO station=kiln.GetComponent<ZNetView>()?.GetZDO();
  if(station==null||!FarmStorage.Identity(station,"fenvelor.general.station.v1",out Guid id))return usual;
  ZDO record=global::Fenvelor.General.GeneralRecord.Assigned(station);if(record==null)return usual;
  global::Fenvelor.General.GeneralState s=FarmRecoveryRecord.Instance<global::Fenvelor.General.GeneralRecord>(record)?.State();
  int slot=station.GetInt("fenvelor.general.claim.slot.v1",-1);
  if(s==null||slot<0||slot>=s.Tasks.Length||s.Tasks[slot].Station?.Id!=id)return usual;
  return usual*Math.Max(1,CoalBurners(s.Tasks[slot]));}
 /// <summary>
 /// Every live upgrade component, maintained by Awake and OnDestroy; the visual and Runekeeper
 /// target lookups scan it.
 /// </summary>
 internal static readonly List<WorkerUpgrades> Loaded=new List<WorkerUpgrades>();
 void Awake(){view=GetComponent<ZNetView>();Loaded.Add(this);}
 /// <summary>
 /// Binding is polled every 2 seconds after an initial 0.3, so a piece whose shrine or census is
 /// not ready yet binds on a later tick.
 /// </summary>
 void Start(){InvokeRepeating(nameof(Bind),.3f,2);}
 void OnDestroy(){Loaded.Remove(this);}
 FarmPost Nearest(){return Nearest(transform.position,Role==2);}
 internal static FarmPost Nearest(Vector3 position,bool tree){
  // Candidates are planting shrines of the same tree-ness within 5 m (squared distance 25).
  // Distance ties break on the identity string, so every caller picks the same shrine.
  return FarmPost.Loaded.Where(p=>p&&p.IsPlanting&&p.GetComponent<ZNetView>()?.IsValid()==true&&WorkerContext.IsTreePost(p.GetComponent<ZNetView>().GetZDO())==tree&&(p.transform.position-position).sqrMagnitude<=25f).OrderBy(p=>(p.transform.position-position).sqrMagnitude).ThenBy(p=>p.Id.ToString()).FirstOrDefault();}
 internal FarmPost BoundPost(){
  // Runekeeper pieces and placement previews have no bound shrine.
  if(Role==0||!view||!view.IsValid()||view.m_ghost)return null;
  string binding=view.GetZDO().GetString(BindingKey);if(binding.Length==0)return null;
  // Returns null when the bound shrine is not loaded, while the stored binding itself stays in
  // place.
  return FarmPost.Loaded.FirstOrDefault(p=>p&&p.IsPlanting&&p.GetComponent<ZNetView>()?.IsValid()==true&&p.GetComponent<ZNetView>().GetZDO().GetString("fenvelor.identity.v1")==binding);}
 internal static Transform[] VisualTargets(FarmPost post,WorkerUpgrades ghost){
  var list=Loaded.Where(u=>u&&u.isActiveAndEnabled&&u.BoundPost()==post).Select(u=>u.transform).ToList();
  // A placement preview is included while it is active and its own nearest shrine is this post.
  if(ghost&&ghost.Role!=0&&ghost.gameObject.activeInHierarchy&&Nearest(ghost.transform.position,ghost.Role==2)==post)list.Add(ghost.transform);
  // Duplicates are removed and at most four targets are returned.
  return list.Distinct().Take(4).ToArray();}
 /// <summary>
 /// Picks the closest leaderless Runekeeper whose area contains the position and whose home station
 /// object resolves, returning that object through station; null when none qualifies.
 /// </summary>
 internal static global::Fenvelor.General.GeneralState GeneralHome(Vector3 position,out GameObject station){
  station=null;global::Fenvelor.General.GeneralState state=null;float distance=float.MaxValue;
  foreach(var record in global::Fenvelor.General.GeneralRecord.Loaded){
   var candidate=record?record.State():null;if(candidate==null||candidate.Leader!=Guid.Empty||!candidate.Inside(position))continue;
   float d=(candidate.Home.Position-position).sqrMagnitude;
   if(d<distance&&candidate.Home.Resolve() is GameObject body&&body){
    state=candidate;station=body;distance=d;}}
  return state;}
 internal static Transform[] GeneralTargets(global::Fenvelor.General.GeneralState home,WorkerUpgrades ghost){
  // Collects built Runekeeper upgrades inside the home's area plus a qualifying preview, capped at
  // six.
  var list=Loaded.Where(u=>u&&u.isActiveAndEnabled&&u.Role==0&&u.view&&u.view.IsValid()&&!u.view.m_ghost&&home.Inside(u.transform.position)).Select(u=>u.transform).ToList();
  if(ghost&&ghost.Role==0&&ghost.gameObject.activeInHierarchy&&home.Inside(ghost.transform.position))list.Add(ghost.transform);
  return list.Distinct().Take(6).ToArray();}
 /// <summary>
 /// Only the owner binds, and an already bound piece returns at once, so binding happens at most
 /// once per piece.
 /// </summary>
 void Bind(){
  if(Role==0||!view||!view.IsValid()||!view.IsOwner()||view.m_ghost)return;
  var z=view.GetZDO();if(z.GetString(BindingKey).Length>0)return;
  // A piece with no matching shrine within 5 m destroys itself.
  var post=Nearest();if(!post){GetComponent<WearNTear>()?.Destroy(null,false);return;}
  var posts=post.GetComponent<ZNetView>().GetZDO();
  // A census that is not ready aborts without destroying anything; the next tick retries.
  if(FarmCensus.Collect(transform.position,10f,out var records)!=FarmCensus.State.Ready)return;
  string id=posts.GetString("fenvelor.identity.v1");if(id.Length==0)return;
  // Another piece of the same prefab already bound to this shrine makes this one destroy itself,
  // which keeps one of each kind per shrine.
  bool duplicate=records.Any(r=>r!=null&&r.IsValid()&&r.m_uid!=z.m_uid&&r.GetPrefab()==z.GetPrefab()&&r.GetString(BindingKey)==id);
  if(duplicate){GetComponent<WearNTear>()?.Destroy(null,false);return;}
  z.Set(BindingKey,id);}
 internal static void RefreshPlant(ZDO post){
  // Only the shrine's owner writes its flags.
  if(post==null||post.GetOwner()!=ZNet.GetUID()||!WorkerContext.IsPlanting(post))return;
  if(FarmCensus.Collect(post.GetPosition(),5f,out var records)!=FarmCensus.State.Ready)return;
  int role=WorkerContext.IsTreePost(post)?2:1;
  string id=post.GetString("fenvelor.identity.v1");
  // Each kind's flag is written on every refresh: true only when a piece of that prefab, bound to
  // this shrine's identity, stands within 5 m. Removing a piece therefore clears its boost on the
  // next refresh.
  foreach(int kind in PlantKinds(role==2))
   post.Set(EffectPrefix+kind,records.Any(r=>r!=null&&r.IsValid()&&r.GetPrefab()==Prefab(role,kind).GetStableHashCode()&&r.GetString(BindingKey)==id&&(r.GetPosition()-post.GetPosition()).sqrMagnitude<=25f));}
 internal static void RefreshGeneral(ZDO record,global::Fenvelor.General.GeneralState s){
  // Companions are skipped, since they read the leader's record through GeneralRecordFor.
  if(s==null||s.Leader!=Guid.Empty||record.GetOwner()!=ZNet.GetUID())return;
  if(FarmCensus.Collect(s.Home.Position,30f,out var records)!=FarmCensus.State.Ready)return;
  // Role 0 pieces are matched by prefab and by position inside the home's area only, with no
  // binding, so one piece can serve every home whose area contains it.
  for(int kind=0;kind<3;kind++)
   record.Set(EffectPrefix+kind,records.Any(r=>r!=null&&r.IsValid()&&r.GetPrefab()==Prefab(0,kind).GetStableHashCode()&&s.Inside(r.GetPosition())));
  // When the hearth flag is off, the companion-granted flag is reset too.
  if(!record.GetBool(EffectPrefix+2))record.Set("fenvelor.general.companion.granted.v1",false);}
 internal static string Describe(ZDO post){
  if(post==null||!WorkerContext.IsPlanting(post))return"";
  bool tree=WorkerContext.IsTreePost(post);int role=tree?2:1;
  // One line per accepted kind, separated by blank lines; a crop shrine, for example, lists its
  // sunstone and croft.
  return String.Join("\n\n",PlantKinds(tree).Select(k=>Name(role,k)+" — "+(post.GetBool(EffectPrefix+k)?"Connected":"Not connected")));}
 /// <summary>
 /// Role 0 indexes the Runekeeper names; for other roles kind 3 is the whetstone, kind 0 the
 /// sunstone or rootstone, and any other kind the croft or bower.
 /// </summary>
 internal static string Name(int role,int kind){return role==0?new[]{"Runekeeper sigil","Runekeeper chime","Runekeeper hearth"}[kind]:kind==HarvestKind?"Grovetender whetstone":kind==0?role==1?"Seedsower sunstone":"Grovetender rootstone":role==1?"Seedsower croft":"Grovetender bower";}
 internal static string DescribeGeneral(ZDO record){if(record==null)return"";return String.Join("\n\n",Enumerable.Range(0,3).Select(k=>Name(0,k)+" — "+(record.GetBool(EffectPrefix+k)?"Connected":"Not connected")));}
 public string GetHoverName(){return GetComponent<Piece>().m_name;}
 public float GetHoverOffset(){return 0;}
 public string GetHoverText(){
  string parent=Role==2?"Grovetender shrine":"Seedsower shrine";
  bool bound=view&&view.IsValid()&&view.GetZDO().GetString(BindingKey).Length>0;
  // Runekeeper pieces always show their range note; other pieces add the not-connected note only
  // while no binding is stored.
  return GetHoverName()+"\n"+Benefit(Role,Kind)+(Role==0?"\nWorks for Runekeepers whose home station is within 30 m.":bound?"":"\nNot connected — build it within 5 m of a "+parent);}
 internal static string Benefit(int role,int kind){
  // Kind 1 returns the station-limit text whatever the role; Register builds kind 1 only for role
  // 0.
  if(kind==HarvestKind)return TreeHarvestBenefit+".";
  switch(kind){
   case 1:return"Each Runekeeper can work up to 6 stations instead of 3.";
   case 0:switch(role){case 1:return"Crops grow 8x faster while a Seedsower is alive and working here.";case 0:return"Crafts two batches at a time when there are enough ingredients, cooks two items at once, and smelters it works run twice as fast. A kiln runs fast enough for every smelter it feeds.";default:return TreeGrowthBenefit+".";}
   default:switch(role){case 1:return"Two more Seedsowers join, for four per shrine.";case 0:return"Each Runekeeper in range gets a companion that shares its stations.";default:return"Two more Grovetenders join, for four per shrine.";}
  }}
 internal static void Register(){
  // Builds role 0 kinds 0, 1 and 2, role 1 kinds 0 and 2, and role 2 kinds 0, 3 and 2: eight
  // pieces in all.
  for(int role=0;role<3;role++)foreach(int kind in role==0?new[]{0,1,2}:PlantKinds(role==2)){
   string name=Name(role,kind),benefit=Benefit(role,kind);
   var entity=new CustomPiece(Prefab(role,kind),"wood_pole",new PieceConfig{
    Name=name,Description=benefit+(role==0?" Build it within 30 m of a Runekeeper's home station. One of each.":" Build it within 5 m of a "+(role==2?"Grovetender":"Seedsower")+" shrine. One per shrine."),
    PieceTable="Fenvelor_WandPieces",Category="Fenvelor",Requirements=Costs(role,kind)});
   var content=entity.PiecePrefab;
   BlenderPieceVisual.Install(content,kind==HarvestKind?BlenderPieceVisual.TreeHarvestRune:BlenderPieceVisual.WorkerUpgrade(role,kind));
   // Role and Kind are set on the prefab before registration so placed copies inherit them.
   var record=content.AddComponent<WorkerUpgrades>();record.Role=role;record.Kind=kind;
   // A failed registration throws and stops the remaining pieces from being registered.
   if(!PieceManager.Instance.AddPiece(entity))throw new InvalidOperationException("Worker upgrade registration failed: "+name);
  }}}}
