/*
 * Builds and drives a small flying worker spirit. When vanilla prefabs become available, a flying
 * creature prefab is cloned, stripped of hostile behaviour and drops, given worker components, and
 * paired with a craftable summoning item; Ready records whether both registrations succeeded. A
 * compact binary record tracks a reserve-then-summon handshake with an expiry. Each physics step
 * the travel component reuses a snapshot of the worker's recovery record, refreshed at most five
 * times a second, picks one destination by a fixed priority and eases the owned body toward it
 * inside the post's radius. A separate component tilts the visible model from observed turning and
 * speed.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Fenvelor.Farming;

/// <summary>
/// Registration runs at most once per Start, because Register unsubscribes itself before doing any
/// work. Any failure is caught and logged rather than thrown, so the rest of the mod keeps loading
/// with summoning disabled.
/// </summary>
internal static class FarmSpiritRegistration
{
    internal const string PrefabName = "Fenvelor_Spirit", OfferingName = "Fenvelor_SpiritOffering", OfferingLabel = "Herdwarden summoning stone", OfferingNoun = "summoning stone";
    /// <summary>
    /// Set true only after both the spirit prefab and the offering item are added; any exception in
    /// Register leaves it false.
    /// </summary>
    internal static bool Ready { get; private set; }
    /// <summary>
    /// Jotunn requirement entries: item name, amount, per-level amount of zero, and true so the
    /// materials are returned when the item is deconstructed.
    /// </summary>
    internal static readonly RequirementConfig[] StoneCost=
    [
        new("Stone", 3, 0, true),
        new("TrophyBoar", 1, 0, true),
        new("DeerHide", 2, 0, true),
        new("GreydwarfEye", 2, 0, true)
    ];
    internal static void Start(){PrefabManager.OnVanillaPrefabsAvailable+=Register;}
    internal static void Stop(){PrefabManager.OnVanillaPrefabsAvailable-=Register;}
    /// <summary>
    /// Unsubscribing first means a later raise of the event neither registers a second clone nor
    /// retries after a failure.
    /// </summary>
    private static void Register()
    {
        Stop();
        try
        {
            GameObject donor=PrefabManager.Instance.GetPrefab("Wraith");
            // Every component the clone and Configure rely on is checked up front, including that
            // the donor flies. A missing one throws into the catch below, so no half-configured
            // prefab is built.
            if(!donor||!donor.GetComponent<Humanoid>()||!donor.GetComponent<MonsterAI>()||!donor.GetComponent<ZNetView>()||!donor.GetComponent<Rigidbody>()||!donor.GetComponent<CapsuleCollider>()||!donor.GetComponent<Character>().m_flying)
                throw new InvalidOperationException("Installed Wraith does not have the inspected flying creature setup.");
            GameObject clone=PrefabManager.Instance.CreateClonedPrefab(PrefabName,donor);
            Configure(clone);
            FarmSpiritVisual.Apply(clone);
            // False skips Jotunn's mock-reference fixing, because the clone comes from a real
            // vanilla prefab.
            CustomPrefab? custom=new(clone,false);
            if(!custom.IsValid())throw new InvalidOperationException("Spirit prefab is invalid.");
            PrefabManager.Instance.AddPrefab(custom);
            // The item is cloned from the Greydwarf eye and crafted at a level-one workbench for
            // the StoneCost materials.
            CustomItem? item=new(OfferingName,"GreydwarfEye",new()
            {
                Name=OfferingLabel,Description="Look at a Herdwarden shrine and press this stone's hotbar key to summon a Herdwarden.",
                CraftingStation="piece_workbench",MinStationLevel=1,Amount=1,Requirements=StoneCost
            });
            // The visual is installed on the item prefab before ItemManager registers it.
            RunicItemVisual.Install(item.ItemPrefab,BlenderPieceVisual.FarmOffering);
            if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Spirit offering registration failed.");
            Ready=true;
            Jotunn.Logger.LogInfo("Fenvelor spirit registered: original hooded cloth model, 60 health; summoning stone at the workbench (3 stone, 1 boar trophy, 2 deer hide, 2 Greydwarf eyes).");
        }
        catch(Exception error)
        {
            Ready=false;
            Jotunn.Logger.LogError("Fenvelor spirit registration failed; summoning disabled: "+error);
        }
    }
    /// <summary>
    /// Turns the cloned creature into a player-faction worker. Removes its loot, death effects,
    /// default weapons and damage modifiers, swaps the monster AI for FarmSpiritAI, and adds the
    /// farm behaviours.
    /// </summary>
    internal static void Configure(GameObject prefab)
    {
        Humanoid humanoid=prefab.GetComponent<Humanoid>();
        humanoid.m_name="Herdwarden";
        // The Players faction with an empty group keeps players and their creatures from treating
        // the spirit as a hostile target.
        humanoid.m_faction=Character.Faction.Players;
        humanoid.m_group=String.Empty;
        humanoid.m_health=60f;
        humanoid.m_damageModifiers=default;
        humanoid.m_deathEffects=new();
        humanoid.m_defaultItems=Array.Empty<GameObject>();
        humanoid.m_randomWeapon=Array.Empty<GameObject>();
        // DestroyImmediate is used because a deferred Destroy would leave MonsterAI on the prefab
        // while the replacement AI is added and the prefab is registered.
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MonsterAI>());prefab.AddComponent<FarmSpiritAI>();
        CharacterDrop drop=prefab.GetComponent<CharacterDrop>();
        if(drop)UnityEngine.Object.DestroyImmediate(drop);
        // Shrinks the copied model to 45 percent; the scale flag below makes the network send this
        // scale to other clients.
        prefab.transform.localScale=Vector3.one*0.45f;
        // A persistent ZDO keeps the spirit in the world save.
        prefab.GetComponent<ZNetView>().m_persistent=true;
        prefab.GetComponent<ZNetView>().m_syncInitialScale=true;
        ZSyncTransform sync=prefab.GetComponent<ZSyncTransform>();
        if(sync)
        {
            // Position and rotation are synced directly; the rotation comes from the facing code
            // in FarmSpiritTravel.
            sync.m_characterParentSync=false;
            sync.m_syncRotation=true;
        }
        // Physics never moves the body: FarmSpiritTravel writes the rigidbody, transform and ZDO
        // positions itself.
        prefab.GetComponent<Rigidbody>().constraints=RigidbodyConstraints.FreezeAll;
        prefab.AddComponent<FarmSpirit>();
        prefab.AddComponent<FarmSpiritTravel>();
    }
}

/// <summary>
/// Two-phase summon handshake: a request Reserves the slot with an expiry time in ticks, and only
/// the same request and player can then turn it into Summoned.
/// </summary>
internal sealed class FarmSpiritState
{
    internal enum Stage { Empty, Reserved, Summoned }
    internal const string Key="fenvelor.spirit.v1";
    internal Stage Status;
    internal Guid Request;
    internal long Player;
    internal long Until;
    /// <summary>
    /// Example: a reservation by request A for player 5 until 100 refuses request B at time 50 but
    /// accepts it at 100. A then retrying with player 5 is accepted at any time. Once A is
    /// Summoned, A can never reserve again, but a different request can.
    /// </summary>
    internal bool CanReserve(Guid request,long player,long now)=>request!=Guid.Empty&&player!=0&&(Status==Stage.Summoned&&Request==request?false:Status!=Stage.Reserved||Until<=now||Request==request&&Player==player);
    internal bool CanComplete(Guid request,long player,long now)=>Status==Stage.Reserved&&Request==request&&Player==player&&Until>now;
    /// <summary>
    /// Layout: int version 1, int status, 16-byte GUID, long player, long expiry, which is exactly
    /// the 40 bytes TryRead demands.
    /// </summary>
    internal byte[] Serialize()
    {
        using MemoryStream memory=new();using BinaryWriter writer=new(memory);
        writer.Write(1);writer.Write((int)Status);writer.Write(Request.ToByteArray());writer.Write(Player);writer.Write(Until);
        return memory.ToArray();
    }
    /// <summary>
    /// A missing record (null) means nothing was ever reserved and yields a fresh Empty state. Any
    /// wrong length, version or stage value fails instead.
    /// </summary>
    internal static bool TryRead(byte[]? data,out FarmSpiritState? state)
    {
        state=null;
        if(data==null){state=new();return true;}
        if(data.Length!=40)return false;
        using MemoryStream memory=new(data,false);using BinaryReader reader=new(memory);
        if(reader.ReadInt32()!=1)return false;
        FarmSpiritState next=new();int raw=reader.ReadInt32();
        if(!Enum.IsDefined(typeof(Stage),raw))return false;
        next.Status=(Stage)raw;
        next.Request=new Guid(reader.ReadBytes(16));next.Player=reader.ReadInt64();next.Until=reader.ReadInt64();
        // Rejects records that break the stage invariants: Empty carries no request, player or
        // expiry; every other stage needs a request and a player; Reserved needs a nonzero expiry;
        // Summoned must have none. The expiry must also fit the DateTime tick range.
        if(next.Until<0||next.Until>DateTime.MaxValue.Ticks||next.Status==Stage.Empty&&(next.Request!=Guid.Empty||next.Player!=0||next.Until!=0)||next.Status!=Stage.Empty&&(next.Request==Guid.Empty||next.Player==0||next.Status==Stage.Reserved&&next.Until==0||next.Status==Stage.Summoned&&next.Until!=0))return false;
        state=next;return true;
    }
}

internal sealed class FarmSpiritTravel:MonoBehaviour
{
    internal const string Key="fenvelor.spirit.travel.v1";
    internal enum Stage {Idle,Outbound,Returning}
    /// <summary>
    /// A 16-byte record of int version, long revision and int stage. A zero revision is only valid
    /// while Idle.
    /// </summary>
    internal sealed class State
    {
        internal long Revision;
        internal Stage Stage;
        internal byte[] Serialize(){using MemoryStream memory=new();using BinaryWriter writer=new(memory);writer.Write(1);writer.Write(Revision);writer.Write((int)Stage);return memory.ToArray();}
        internal static bool TryRead(byte[] bytes,out State state)
        {
            state=null!;if(bytes==null){state=new();return true;}
            if(bytes.Length!=16||BitConverter.ToInt32(bytes,0)!=1)return false;
            long revision=BitConverter.ToInt64(bytes,4);int stage=BitConverter.ToInt32(bytes,12);
            if(revision<0||stage<0||stage>(int)Stage.Returning||revision==0&&stage!=0)return false;
            state=new(){Revision=revision,Stage=(Stage)stage};return true;
        }
    }
    /// <summary>
    /// Post, snapshot flags and planting target are cached between refreshes; the velocities carry
    /// SmoothDamp state across physics steps.
    /// </summary>
    private FarmSpirit spirit=null!;private Character character=null!;private Rigidbody body=null!;private FarmPost? post;private Container? chest;private float nextResolve,turnVelocity;private Vector3 travelVelocity;
    private FarmHarvestState? harvest;
    /// <summary>
    /// The record reference and its data revision are remembered so the recovery record is only
    /// re-parsed when it changes.
    /// </summary>
    private ZDO? readRecord;uint readRevision;bool currentJob,treeResting,playfulIdle;private ZDO? harvestTarget;
    private bool inventoryOpen;
    /// <summary>
    /// Shared by every spirit on this client; keyed by the immutable worker GUID.
    /// </summary>
    private static readonly Dictionary<Guid,uint> motionSeeds=[];
    internal string Status {get;private set;}="Travel idle";
    internal FarmPost? Post => post;
    private void Awake(){spirit=GetComponent<FarmSpirit>();character=GetComponent<Character>();body=GetComponent<Rigidbody>();}
    private bool plantingTravel,plantingJob,plantingDelivery;private Vector3 plantingTarget;private string plantingStatus=String.Empty,storageStatus=String.Empty;
    /// <summary>
    /// Each step does the following in order: a throttled refresh of the snapshot, early exits for
    /// pausing, an open inventory or missing data, radius clamping, a priority choice of
    /// destination, then a smoothed move and turn. Only the ZDO owner writes position and rotation.
    /// </summary>
    private void FixedUpdate()
    {
        if(!spirit||!spirit.View||!spirit.View.IsValid()||!character||!body||character.IsDead())return;
        ZNetView view=spirit.View;
        // Unscaled time keeps the refresh interval independent of the game's time scale.
        if(Time.unscaledTime>=nextResolve)
        {
            nextResolve=Time.unscaledTime+0.2f;
            post=FarmStorage.PostFor(spirit);
            ZDO? record=FarmRecoveryRecord.Find(spirit);
            // A different record object, or a new data revision on the same one, triggers a fresh
            // parse; otherwise the previous harvest state is reused.
            if(record!=readRecord||record?.DataRevision!=readRevision)
            {
                harvest=FarmRecoveryRecord.Read(record);readRecord=record;readRevision=record?.DataRevision??0;
            }
            // Planting workers count as committed when their peeked plant job is current; other
            // workers count as committed when their phase is active. An animal target is only
            // resolved during the Approaching, Casting and Captured phases.
            Planting.PlantState? peek=harvest==null?null:Planting.PlantWork.Peek(harvest);currentJob=harvest!=null&&(harvest.Planting.Length>0?Planting.PlantJobRules.Current(peek):FarmHarvestAllowance.Active(harvest.Phase));treeResting=Planting.TreeFlow.RestingSnapshot(harvest,peek);playfulIdle=PlayfulIdleSnapshot(harvest,peek);inventoryOpen=FarmWorkerInventory.IsOpen(record,ZNet.instance.GetTime().Ticks);harvestTarget=harvest!=null&&(harvest.Phase==FarmHarvestState.Step.Approaching||harvest.Phase==FarmHarvestState.Step.Casting||harvest.Phase==FarmHarvestState.Step.Captured)?FarmHarvestWork.Animal(harvest):null;
            Status=harvest?.Status??"Waiting for farm recovery state";
            // The planting flags are cleared on each refresh, so they stay true only while the
            // planting branch below confirms them.
            storageStatus=harvest==null?String.Empty:FarmSpirit.Deephold(post,harvest,FarmSpirit.BlockingStatus(harvest));plantingTravel=plantingJob=false;
            // The planting view applies while the post allows work, or while a committed job is
            // still running after work was switched off.
            if(post&&post.IsPlanting&&harvest!=null&&(PostWork.Enabled(post.GetComponent<ZNetView>().GetZDO())||currentJob))
            {
                Status=inventoryOpen?"Inventory open":FarmSpirit.Deephold(post,harvest,Planting.PlantWork.Status(harvest));
                plantingJob=Planting.PlantWork.BusySnapshot(harvest,peek);plantingDelivery=peek!=null&&peek.DeliverSurplus;
                plantingTravel=Planting.PlantWork.TravelTargetSnapshot(harvest,peek,post,out plantingTarget,out plantingStatus);
            }
        }
        if(!post||harvest==null)return;
        // A committed job keeps running even when the post's work is disabled.
        bool paused=PostWork.Disabled(post.GetComponent<ZNetView>().GetZDO())&&!currentJob;
        if(paused&&post.IsPlanting&&Planting.PlantTwins.IsTree(harvest))
        {
            Status="Work disabled - idle at shrine";
            PostWork.IdleAtPost(character,body,view,post.transform.position,harvest.Worker,2.5f,ref travelVelocity,ref turnVelocity);
            return;
        }
        // Freeze at the exact current position while the worker's inventory is open.
        if(inventoryOpen)
        {
            travelVelocity=Vector3.zero;turnVelocity=0f;return;
        }
        FarmSettings? settings=post.ReadSettings();
        if(settings==null)
        {
            Status="Farm settings unavailable";
            return;
        }
        if(!FarmCensus.Point(transform.position).IsValid)
        {
            Status="Spirit position unavailable";
            return;
        }
        // With no planting or animal target the current position is used, so WorkRadius cannot
        // grow because of it.
        Vector3 workTarget=post.IsPlanting?plantingTarget:harvestTarget!=null?harvestTarget.GetPosition()+Vector3.up*1.2f:transform.position;
        float travelRadius=WorkRadius(currentJob,settings.Radius,post.transform.position,transform.position,workTarget);
        Vector3 bounded=Clamp(transform.position,post.transform.position,travelRadius);
        // Only the owner snaps a spirit that drifted outside the radius back inside; the
        // rigidbody, transform and ZDO are written together so the network copy matches.
        if(view.IsOwner()&&bounded!=transform.position)
        {
            body.position=bounded;transform.position=bounded;view.GetZDO().SetPosition(bounded);
        }
        Vector3 home=FarmHarvestWork.Home(post,settings);
        // Storage-full keep-idle wins over ordinary shrine idle: never race into the chest.
        bool storageIdle=!paused&&(StorageIdle(harvest)||BlockedAnimalIdle(harvest)||treeResting);
        // A playful idle state does not count while a planting job is busy.
        bool idle=paused||storageIdle||playfulIdle&&!plantingJob;
        bool plantTravel=!paused&&(storageIdle||(!post.IsPlanting||((!plantingTravel&&(!plantingJob||plantingDelivery))))&&(idle||harvest.Phase==FarmHarvestState.Step.Returning));
        // While IdleGrace reports settling for this spirit's ZDO and it would be heading to an
        // idle or return destination, it holds still for the step.
        bool settling=IdleGrace.Settling(view.GetZDO().m_uid,!plantTravel);
        if(settling&&plantTravel)
        {
            travelVelocity=Vector3.zero;turnVelocity=0f;return;
        }
        // Destination priority: paused wander, storage wander, planting travel, hold still for
        // in-place planting work, ordinary idle wander, animal approach, chest delivery, then the
        // default home for Returning. Any other phase leaves the spirit where it is.
        if(paused){home=IdleTarget(post.transform.position,settings.Radius,ZNet.instance.GetTimeSeconds(),harvest.Worker);Status="Work disabled - idle at shrine";}
        else if(storageIdle){home=IdleTarget(post.transform.position,settings.Radius,ZNet.instance.GetTimeSeconds(),harvest.Worker);Status=storageStatus;}
        else if(post.IsPlanting&&plantingTravel){home=Clamp(plantingTarget,post.transform.position,travelRadius);Status=plantingStatus;}
        else if(post.IsPlanting&&plantingJob&&!plantingDelivery){travelVelocity=Vector3.zero;turnVelocity=0f;return;}
        else if(idle)home=IdleTarget(post.transform.position,travelRadius,ZNet.instance.GetTimeSeconds(),harvest.Worker);
        else if(harvest.Phase==FarmHarvestState.Step.Approaching||harvest.Phase==FarmHarvestState.Step.Casting||harvest.Phase==FarmHarvestState.Step.Captured)
        {
            // A vanished target ZDO leaves the spirit where it is until the next refresh picks new
            // work.
            if(harvestTarget==null||!harvestTarget.IsValid())return;
            Character animal=FarmRecoveryRecord.Instance<Character>(harvestTarget);
            // An egg target has no Character; the spirit flies to the egg's own position.
            if(animal?(animal.IsDead()||animal.GetHealth()<=0):!FarmEggs.IsEgg(harvestTarget))return;
            Vector3 target=animal?Position(animal):harvestTarget.GetPosition();
            // The radius is recomputed against the live target position, which may have moved
            // since the snapshot.
            travelRadius=WorkRadius(currentJob,travelRadius,post.transform.position,transform.position,target+Vector3.up*1.2f);
            home=ApproachTarget(target,post.transform.position,travelRadius);
        }
        else if(harvest.Phase==FarmHarvestState.Step.Carrying)
        {
            if(!post.IsPlanting&&harvest.HarvestMore){travelVelocity=Vector3.zero;return;} // stream to the same storage; path only after release
            if(!FarmStorageState.ReadWork(post.GetComponent<ZNetView>().GetZDO(),harvest,out FarmStorageState? storage)){Status="Storage data unavailable - cargo retained";return;} // unreadable: wait, retain cargo
            // A storage revision that differs from the one the harvest was linked to means the
            // link is stale, so the spirit waits.
            if(harvest.LinkRevision!=storage!.Revision)return;
            if(!String.IsNullOrEmpty(harvest.Reason))return;
            string? storageIssue=FarmStorage.Validate(post,storage.Get(harvest.Chest),out chest);if(storageIssue!=null){Status="Paused - "+storageIssue+"; cargo retained";return;}
            // The chest point is clamped to the configured radius here, and the smoothed move
            // below clamps again to the possibly wider travel radius.
            home=Clamp(chest!.transform.position+Vector3.up*1.2f,post.transform.position,settings.Radius);
        }
        else if(harvest.Phase!=FarmHarvestState.Step.Returning)return;
        // Non-owners zero their velocities so that motion starts from rest if ownership arrives.
        if(!view.IsOwner()){turnVelocity=0f;travelVelocity=Vector3.zero;return;}
        // While resting idle and already at the idle target, hold still.
        if(idle&&IdleResting(ZNet.instance.GetTimeSeconds(),harvest.Worker)&&(bounded-home).sqrMagnitude<9e-06f)
        {
            travelVelocity=Vector3.zero;turnVelocity=0f;body.position=home;transform.position=home;view.GetZDO().SetPosition(home);return;
        }
        // The turn is smoothed toward the destination before moving, and the ZDO rotation is
        // written so other clients see the heading.
        FaceTarget(character,body,home,ref turnVelocity,Time.fixedDeltaTime);
        view.GetZDO().SetRotation(body.rotation);
        // SmoothDamp eases toward home over about 0.28 seconds with a cap of 2.5 units per second;
        // the result is clamped again so the smoothing cannot overshoot the radius.
        Vector3 smooth=Clamp(Vector3.SmoothDamp(bounded,home,ref travelVelocity,0.28f,2.5f,Time.fixedDeltaTime),post.transform.position,travelRadius);
        if(smooth!=transform.position){body.position=smooth;transform.position=smooth;view.GetZDO().SetPosition(smooth);}
    }
    /// <summary>
    /// Example: center at the origin, point (10,0,0), radius 4 gives (4,0,0). Points already inside
    /// come back unchanged.
    /// </summary>
    internal static Vector3 Clamp(Vector3 point,Vector3 center,float radius)=>center+Vector3.ClampMagnitude(point-center,radius);
    // Committed work may reach past the radius to cover the current position and target.
    internal static float WorkRadius(bool committedPlantTree,float radius,Vector3 center,Vector3 current,Vector3 target)
    {
        // Example: radius 8, current position 9 from center, target 3 from center gives 9.05, so
        // the spirit is not dragged back while finishing committed work.
        if(!committedPlantTree)return radius;
        return Mathf.Max(radius,Vector3.Distance(center,current)+0.05f,Vector3.Distance(center,target)+0.05f);
    }
    // Independent playful wander: idle/return only, never while bound to an approach/capture/carrying route.
    internal static bool PlayfulIdle(FarmHarvestState? state)=>PlayfulIdleSnapshot(state,state==null?null:Planting.PlantWork.Peek(state));
    /// <summary>
    /// True for storage idle, tree resting, crop idle, or an Idle-phase worker with no animal flags
    /// and no plant or tree job pending.
    /// </summary>
    private static bool PlayfulIdleSnapshot(FarmHarvestState? state,Planting.PlantState? p)=>state!=null&&(StorageIdle(state)||Planting.TreeFlow.RestingSnapshot(state,p)||CropIdleSnapshot(state,p)||state.Phase==FarmHarvestState.Step.Idle&&!state.Boars&&!state.Wolves&&!state.Loxen&&p!=null&&p.Kind==Planting.PlantState.Job.None&&p.TreeJob.Length==0);
    // A crop worker with no current job or released load performs the ordinary
    // idle wander/sway.
    internal static bool CropIdle(FarmHarvestState state)=>CropIdleSnapshot(state,Planting.PlantWork.Peek(state));
    /// <summary>
    /// Only crop workers (not tree workers) that are Idle or Carrying qualify, and only when no
    /// surplus delivery or busy plant job is pending.
    /// </summary>
    private static bool CropIdleSnapshot(FarmHarvestState state,Planting.PlantState? p)=>!state.TreeWorker&&state.Planting.Length>0&&(state.Phase==FarmHarvestState.Step.Idle||state.Phase==FarmHarvestState.Step.Carrying)&&p!=null&&!p.DeliverSurplus&&!Planting.PlantWork.BusySnapshot(state,p);
    // Full storage keeps the worker idling at the post while idle or carrying.
    internal static bool StorageIdle(FarmHarvestState? state)=>state!=null&&state.Reason=="Storage full"&&(state.Phase==FarmHarvestState.Step.Idle||state.Phase==FarmHarvestState.Step.Carrying);
    // Blocked animal work also waits at the post.
    internal static bool BlockedAnimalIdle(FarmHarvestState? state)=>state!=null&&state.Planting.Length==0&&!String.IsNullOrEmpty(state.Reason)&&(state.Phase==FarmHarvestState.Step.Idle||state.Phase==FarmHarvestState.Step.Carrying);
    /// <summary>
    /// Returns a hover point for idle wandering. The spirit lingers near each waypoint and then
    /// crosses to the next one, with a vertical bob on top, and the result is clamped to the
    /// radius. Example: a playback time of 5.7 gives leg 1 with blend 0.5, which the smoothstep
    /// keeps at 0.5, so the point is midway between waypoints 1 and 2.
    /// </summary>
    internal static Vector3 IdleTarget(Vector3 center,float radius,double seconds,Guid worker)
    {
        uint seed=MotionSeed(worker);
        double playback=IdleClock(seconds,worker,out bool resting);
        // Dwell at a waypoint, then cross to the next one.
        const double cycle=3.8;
        double checkpoint=playback/cycle;long leg=(long)Math.Floor(checkpoint);float blend=(float)(checkpoint-leg);blend=blend*blend*(3-2*blend);
        Vector3 point=Vector3.Lerp(IdleWaypoint(leg,seed),IdleWaypoint(leg+1,seed),blend);
        // The bob is 0.18 units scaled by a slow factor between 0.5 and 1.0; the seed offsets its
        // phase so spirits don't bob in unison.
        double bob=playback*1.7+seed%31;point.y+=0.18f*(float)Math.Sin(bob)*(0.75f+0.25f*(float)Math.Sin(playback*0.29));
        return Clamp(center+point,center,radius);
    }
    // A living sway gives way to a short rest around ordinary shrine idling.
    internal static bool IdleResting(double seconds,Guid worker){IdleClock(seconds,worker,out bool resting);return resting;}
    /// <summary>
    /// Each worker runs a 31.4-second cycle shifted by its seed. The first 26.6 seconds advance the
    /// playback time and the last 4.8 are a rest during which it freezes. Example: seed 0 at 40
    /// seconds gives cycle 1 and local time 8.6, so playback is 35.2; at 60 seconds local time is
    /// 28.6, so the worker is resting at 53.2.
    /// </summary>
    private static double IdleClock(double seconds,Guid worker,out bool resting)
    {
        uint seed=MotionSeed(worker);double phased=seconds+seed/4294967295d*31.4;
        double cycle=Math.Floor(phased/31.4);double local=phased-cycle*31.4;resting=local>=26.6;
        // Playback is continuous across cycle boundaries, so the wander path never jumps when a
        // rest ends.
        return cycle*26.6+Math.Min(local,26.6);
    }
    /// <summary>
    /// Derives a pseudo-random waypoint from the leg number and seed. It lies 0.65 to 1.7 units to
    /// one side, 1.4 to 1.9 units up, and within 1.15 units forward or back of the center, and the
    /// same inputs always give the same point.
    /// </summary>
    private static Vector3 IdleWaypoint(long leg,uint seed)
    {
        uint mix=unchecked((uint)leg*747796405u+seed+2891336453u);mix=((mix>>((int)(mix>>28)+4))^mix)*277803737u;mix=(mix>>22)^mix;
        float distance=0.65f+(mix&255)/255f*1.05f;float angle=((mix>>8)&255)/255f*2.3f-1.15f;
        // Alternate sides so each leg crosses over; no leg can be zero-length.
        return new Vector3((leg&1)==0?distance:-distance,1.4f+((mix>>16)&255)/255f*0.5f,angle);
    }
    /// <summary>
    /// The cache is cleared completely once it holds 4096 workers, which bounds memory; cleared
    /// seeds are simply recomputed to the same values.
    /// </summary>
    internal static uint MotionSeed(Guid worker)
    {
        if(motionSeeds.TryGetValue(worker,out uint cached))return cached;
        if(motionSeeds.Count>=4096)motionSeeds.Clear();
        // The first 32 bits of the immutable worker identity are stable.
        uint seed=BitConverter.ToUInt32(worker.ToByteArray(),0);
        motionSeeds.Add(worker,seed);
        return seed;
    }
    /// <summary>
    /// The owner reads its live transform; other clients use the ZDO position, which is the
    /// network-synced value.
    /// </summary>
    internal static Vector3 Position(Character subject)=>subject.GetOwner()==ZNet.GetUID()?subject.transform.position:subject.GetComponent<ZNetView>().GetZDO().GetPosition();
    internal static Vector3 ApproachTarget(Vector3 animal,Vector3 center,float radius) =>Clamp(animal+Vector3.up*1.2f,center,radius);
    /// <summary>
    /// Within 2 units, compared by squared distance (4).
    /// </summary>
    internal static bool InHarvestRange(Vector3 worker,Vector3 animal)=>(worker-animal).sqrMagnitude<=4f;
    /// <summary>
    /// Facing is horizontal only. A near-zero or invalid offset keeps the current rotation instead
    /// of producing a degenerate LookRotation.
    /// </summary>
    internal static Quaternion Facing(Quaternion current,Vector3 position,Vector3 target)
    {
        Vector3 delta=target-position;delta.y=0;
        return FarmCensus.Point(delta).IsValid&&delta.sqrMagnitude>0.0001f?Quaternion.LookRotation(delta,Vector3.up):current;
    }
    /// <summary>
    /// Only the yaw is smoothed, over about 0.32 seconds with a cap of 180 degrees per second; any
    /// pitch or roll in the current rotation is dropped. At the target, the angular velocity resets
    /// so the next turn starts from rest.
    /// </summary>
    internal static Quaternion SmoothFacing(Quaternion current,Vector3 position,Vector3 target,ref float angularVelocity,float dt)
    {
        Vector3 delta=target-position;delta.y=0;
        if(delta.sqrMagnitude<=0.0001f){angularVelocity=0;return current;}
        Quaternion ideal=Facing(current,position,target);
        float yaw=Mathf.SmoothDampAngle(current.eulerAngles.y,ideal.eulerAngles.y,ref angularVelocity,0.32f,180f,dt);
        return Quaternion.Euler(0,yaw,0);
    }
    /// <summary>
    /// The character's look direction, rigidbody and transform are all updated, so the AI's view
    /// and the physics body agree.
    /// </summary>
    internal static void FaceTarget(Character subject,Rigidbody rigidbody,Vector3 target,ref float angularVelocity,float dt)
    {
        Quaternion rotation=SmoothFacing(subject.transform.rotation,subject.transform.position,target,ref angularVelocity,dt);
        subject.SetLookDir(rotation*Vector3.forward,0);rigidbody.rotation=rotation;subject.transform.rotation=rotation;
    }
}

// Cosmetic hover bank for the copied hooded shell.
internal sealed class FarmSpiritSway:MonoBehaviour
{
    /// <summary>
    /// Serialized so the model reference, rest pose and pivot survive prefab cloning and
    /// instantiation.
    /// </summary>
    [SerializeField]private Transform model=null!;
    [SerializeField]private Vector3 rest,pivot;
    private Vector3 previousPosition;
    private float previousYaw,roll,pitch,rollVelocity,pitchVelocity;private bool sampled;
    internal void Initialize(Transform target,Vector3 center){model=target;rest=target.localPosition;pivot=center;}
    /// <summary>
    /// The first frame after enabling only takes a fresh sample, so the time spent disabled is not
    /// read as a sudden turn or jump.
    /// </summary>
    private void OnEnable()=>sampled=false;
    private void LateUpdate()=>UpdateSway(Time.deltaTime);
    /// <summary>
    /// Derives the yaw rate and speed from the previous frame's pose. It banks into turns and
    /// pitches the model forward up to 3 degrees at 2.5 units per second or faster, rotating about
    /// the pivot rather than the model's own origin.
    /// </summary>
    internal void UpdateSway(float dt)
    {
        if(!model)return;
        float yaw=transform.eulerAngles.y;
        // A missing or stale sample only resets the reference state.
        if(!sampled||dt<=0||dt>0.25f){previousYaw=yaw;previousPosition=transform.position;sampled=true;return;}
        float clockwise=Mathf.DeltaAngle(previousYaw,yaw)/dt;
        float speed=Vector3.Distance(previousPosition,transform.position)/dt;
        float targetRoll=Bank(clockwise);
        roll=Mathf.SmoothDamp(roll,targetRoll,ref rollVelocity,0.22f,40f,dt);
        pitch=Mathf.SmoothDamp(pitch,-Mathf.Min(speed,2.5f)*1.2f,ref pitchVelocity,0.25f,20f,dt);
        Quaternion local=Quaternion.Euler(pitch,0f,roll);
        model.localRotation=local;model.localPosition=pivot+local*(rest-pivot);
        previousYaw=yaw;previousPosition=transform.position;
    }
    /// <summary>
    /// Example: turning at 90 degrees per second gives a roll of -4.05 degrees; the 7-degree limit
    /// is reached at about 156 degrees per second.
    /// </summary>
    internal static float Bank(float yawRate)=>Mathf.Clamp(-yawRate*0.045f,-7f,7f);
}
