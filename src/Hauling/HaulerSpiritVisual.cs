/*
 * Fits a hauler's visual model to its physics body, gates a per-post "wait until full" pick-up
 * mode, and stores the hauler's work state and each chest's item filter as versioned binary blobs.
 * The pick-up mode lives in the parity of a long revision on the post: an odd value means wait for
 * a full chest, and each accepted toggle adds one. Ready records that revision on the chest, so
 * one fill keeps the chest draining until it is empty. HaulerState.Serialize and Read must keep
 * the same field order, and Read rejects any blob that breaks the state's rules instead of
 * repairing it.
 */
using System;
using System.Linq;
using UnityEngine;
using Fenvelor.Farming;
namespace Fenvelor.Hauling
{
    internal static class HaulerSpiritVisual
    {
        internal const string Resource="Fenvelor.Art.HaulerSpiritV006", ModelPath="assets/fenvelor/blender/haulerspiritv006/haulerspiritv006.prefab", ModelName="HaulerSpiritVisual", EyeLeft="HaulerEyeLeft", EyeRight="HaulerEyeRight", Face="HaulerFace";
        internal const float Height=0.985f;
        internal static GameObject Model()=>EmbeddedArt.Asset<GameObject>(Resource,ModelPath);
        /// <summary>
        /// Throws unless the prefab has both a CapsuleCollider and a Character. The model is scaled
        /// so its mesh height is 98.5% of the capsule height and is centred on the capsule.
        /// </summary>
        internal static void Apply(GameObject prefab)
        {
            var source=Model(); var capsule=prefab.GetComponent<CapsuleCollider>(); if(!capsule||!prefab.GetComponent<Character>()) throw new InvalidOperationException("Hauler model/native body unavailable.");
            var root=UnityEngine.Object.Instantiate(source,prefab.transform,false); root.name=ModelName;
            // Brings every vertex of every child mesh into the model root's local space, so nested
            // child transforms count toward the height. With no meshes, Min below throws.
            var vertices=source.GetComponentsInChildren<MeshFilter>().SelectMany(m=>m.sharedMesh.vertices.Select(v=>source.transform.InverseTransformPoint(m.transform.TransformPoint(v)))).ToArray();
            // Example: a capsule 2 high gives wanted=1.97. A mesh spanning y -0.1..1.9 (2 units)
            // gives scale=0.985.
            float low=vertices.Min(v=>v.y),high=vertices.Max(v=>v.y),wanted=capsule.height*Height,scale=wanted/(high-low); root.transform.localScale=Vector3.one*scale;
            // Puts the scaled bottom at center.y-wanted/2, so the model spans the capsule's centre
            // ±wanted/2. With center.y=1 and the numbers above: 1-0.985-(-0.1*0.985)=0.1135.
            root.transform.localPosition=Vector3.up*(capsule.center.y-wanted*.5f-low*scale);
            // The true argument includes inactive children, so parts that are switched off also
            // get the prefab's layer.
            foreach(var transform in root.GetComponentsInChildren<Transform>(true))transform.gameObject.layer=prefab.layer;
        }
    }
    internal static class HaulerStart
    {
        internal const string Key="fenvelor.hauler.start.v1";
        /// <summary>
        /// A null post gives -1, which is even, so WaitForFull is false.
        /// </summary>
        internal static long Revision(ZDO post)=>post?.GetLong(Key,0L)??-1L;
        internal static bool WaitForFull(ZDO post)=>(Revision(post)&1L)==1L;
        /// <summary>
        /// Counts occupied stacks rather than item amounts, so a grid holding one partial stack in
        /// every cell counts as full.
        /// </summary>
        internal static bool Full(Inventory inventory)=>inventory.GetAllItems().Count>=inventory.GetWidth()*inventory.GetHeight();
        internal static void Emptied(ZDO post,ZDO chest) { if(post!=null&&chest!=null)chest.Set("fenvelor.hauler.drain."+post.GetString("fenvelor.hauler.post.v1",""),-1L); }
        internal static bool Ready(ZDO post,ZDO chest,Inventory inventory)
        {
            if(post==null||chest==null)return false; if(!WaitForFull(post))return true;
            // The drain marker is kept on the chest under a key for each post, so several posts
            // can track the same chest independently.
            var key="fenvelor.hauler.drain."+post.GetString("fenvelor.hauler.post.v1",""); long revision=Revision(post);
            // An empty chest clears the marker, so the next drain needs another full chest.
            if(inventory.NrOfItems()==0){chest.Set(key,-1L);return false;}
            // A marker equal to the current revision means this chest filled under the current
            // setting. It keeps draining while partly emptied. Example: revision 3, the chest
            // fills, the marker is set to 3, and later calls return true until it is empty. After
            // two toggles (revision 5) the stale 3 no longer matches.
            if(chest.GetLong(key,-1L)==revision)return true;
            if(!Full(inventory))return false;
            chest.Set(key,revision); return true;
        }
        internal static void Execute(ZDO post,HaulerNetwork.Command c)
        {
            var player=FarmRecoveryRecord.Instance<Player>(ZDOMan.instance?.GetZDO(c.Character));
            // Silently ignores the request unless every check passes. The post must be a hauler
            // post owned by this peer. The player must be alive, owned by the sending peer, have
            // the claimed ID, stand within 6 m (36 is 6 squared) and have access at the post.
            if(post==null||post.GetPrefab()!="Fenvelor_HaulerPost".GetStableHashCode()||post.GetOwner()!=ZNet.GetUID()||!player||player.IsDead()||player.GetOwner()!=c.Peer||player.GetPlayerID()!=c.Player||(player.transform.position-post.GetPosition()).sqrMagnitude>36f||!FarmSettingsNetwork.HasAccess(post.GetPosition(),c.Player))return;
            long revision=Revision(post);
            // The client's revision must match, so two players toggling at once cannot undo each
            // other. The MaxValue guard keeps revision+1 from overflowing.
            if(revision!=c.Revision||revision<0||revision==long.MaxValue){c.Feedback="Someone else just changed this setting. Try again.";return;}
            // Writes only when the requested mode differs; the +1 flips the parity. Feedback is
            // set even when nothing changes.
            if(WaitForFull(post)!=c.Source)post.Set(Key,revision+1L);
            c.Feedback=c.Source?"Haulwrights now wait until a pick-up chest is full, then empty it.":"Haulwrights now collect items as soon as they appear.";
        }
    }
    internal sealed class HaulerState
    {
        /// <summary>
        /// Phases are stored as their int value, and Read accepts only the range up to Muster, so
        /// the order of these members is part of the stored format.
        /// </summary>
        internal enum Step:int { Vacant,Idle,Probe,Approach,Transfer,Exchange,Recover,Dropping,Dead,Visit,WaitForDestination,Muster }
        /// <summary>
        /// Read accepts up to LegacyMaxRoutes routes and then trims the list to MaxRoutes.
        /// </summary>
        internal const string Key="fenvelor.hauler.state.v1"; internal const int MaxRoutes=6,LegacyMaxRoutes=10,CargoSlots=5,LegacyCargoSlots=10,KeptSlots=5; internal const float Radius=30f,RelayRadius=200f;
        /// <summary>
        /// Same matches only complete routes with the same pick-up and drop-off chests. Direction
        /// matters, so A→B and B→A are different routes.
        /// </summary>
        internal sealed class Route { internal FarmStorageState.Link From,To; internal bool Complete=>From!=null&&To!=null; internal bool Same(Route other)=>other!=null&&Complete&&other.Complete&&From.Chest==other.From.Chest&&To.Chest==other.To.Chest; }
        internal readonly System.Collections.Generic.List<Route> Routes=new System.Collections.Generic.List<Route>();
        internal FarmStorageState.Link VisitChest; internal bool VisitSource; internal long VisitUntil;
        internal string BlockedReason=""; internal byte[] Cargo=Array.Empty<byte>(),Held=Array.Empty<byte>(),Before=Array.Empty<byte>(),After=Array.Empty<byte>(),CargoAfter=Array.Empty<byte>(),HeldAfter=Array.Empty<byte>(),Exchange=Array.Empty<byte>();
        internal long Revision,SettingsRevision,TravelUntil,RetryAt,SummonedAt,Called,MusterUntil;
        internal Guid Post,SlotIdentity,Worker,Operation; internal int Slot,Cursor,NextRoute;
        internal Vector3 Anchor,LastPosition,MusterAt;
        internal Step Phase; internal bool Delivering,Progress,Returning,FuelTransfer,ReplanAfterAction; internal bool Mustering=>Called!=0;
        internal void ClearCall() { Called=MusterUntil=0; MusterAt=Vector3.zero; }
        internal string Status="Not summoned";
        internal FarmStorageState.Link PendingChest,Origin,Bound,JobLink;
        internal long FilterRevision,ExchangePlayer;
        /// <summary>
        /// Null when Cursor points outside the route list, including when there are no routes.
        /// </summary>
        internal Route Current=>Cursor>=0&&Cursor<Routes.Count?Routes[Cursor]:null;
        /// <summary>
        /// The target is chosen in this order: a pinned JobLink first, then Origin while returning,
        /// then the current route's drop-off while delivering or its pick-up otherwise. An
        /// incomplete route gives null.
        /// </summary>
        internal FarmStorageState.Link Link=>JobLink??(Returning?Origin:Current!=null&&Current.Complete?(Delivering?Current.To:Current.From):null);
        internal bool CurrentAction=>Phase==Step.Approach||Phase==Step.Transfer;
        /// <summary>
        /// Pins the target of an approach or transfer already under way, so a route change waits
        /// until that action ends. Read accepts a JobLink only in this pinned state.
        /// </summary>
        internal void PreserveAction() { if(!CurrentAction)return; JobLink=Link; ReplanAfterAction=true; }
        internal bool Pending=>Phase==Step.Transfer||Phase==Step.Exchange||Phase==Step.Dropping; internal bool Living=>Phase!=Step.Vacant&&Phase!=Step.Dead&&Phase!=Step.Recover&&Phase!=Step.Dropping;
        /// <summary>
        /// Derives the same Guid for each (post, slot) pair from the first 16 bytes of a SHA-256
        /// hash. Read recomputes it and rejects state whose SlotIdentity does not match.
        /// </summary>
        internal static Guid SlotToken(Guid post,int slot){ using(var sha=System.Security.Cryptography.SHA256.Create()) return new Guid(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("Fenvelor.HaulerSlot.v1:"+post.ToString("N")+":"+slot)).Take(16).ToArray()); }
        internal static bool Inside(Vector3 anchor,Vector3 point)=>Within(anchor,point,Radius);
        /// <summary>
        /// Both points must pass FarmCensus validity as well as the distance test. A valid point
        /// exactly radius away still counts as within.
        /// </summary>
        internal static bool Within(Vector3 anchor,Vector3 point,float radius){ var a=FarmCensus.Point(anchor); var p=FarmCensus.Point(point); return a.IsValid&&p.IsValid&&(point-anchor).sqrMagnitude<=radius*radius; }
        internal bool Guiding=>Phase==Step.Visit||Phase==Step.WaitForDestination;
        internal bool SetupComplete=>Routes.Count>=MaxRoutes&&Routes.All(r=>r.Complete);
        /// <summary>
        /// Works only while a living, non-pending hauler is guiding. Bumping SettingsRevision marks
        /// the route set as changed.
        /// </summary>
        internal bool FinishAssignment() { if(!Living||Pending||!Guiding)return false; ResetWork(); SettingsRevision++; return true; }
        internal void ResetWork() { JobLink=null; ReplanAfterAction=false; Cursor=0; Delivering=Progress=false; Phase=Step.Idle; MusterUntil=0; Status="Idle"; VisitChest=null; VisitUntil=RetryAt=0; BlockedReason=""; }
        internal void ClearAssignments() {
            Called=MusterUntil=0; MusterAt=Vector3.zero; Origin=Bound=JobLink=null; Returning=ReplanAfterAction=false;
            // Returns early when there is nothing to clear, so SettingsRevision is not bumped
            // without a real change.
            if(Routes.Count==0&&VisitChest==null)return;
            Routes.Clear(); VisitChest=null; Cursor=0; VisitUntil=RetryAt=TravelUntil=0; BlockedReason=""; Delivering=Progress=false; SettingsRevision++;
        }
        /// <summary>
        /// If all routes are already set, the hauler stays Idle after the reset and no visit
        /// starts. Otherwise it has 60 seconds to reach the chest.
        /// </summary>
        internal void BeginVisit(FarmStorageState.Link chest,bool source,long now) { ResetWork(); Called=MusterUntil=0; MusterAt=Vector3.zero; if(SetupComplete)return; VisitChest=chest;VisitSource=source;VisitUntil=now+60*TimeSpan.TicksPerSecond;Phase=Step.Visit;Status="Flying to the "+(source?"pick-up":"drop-off")+" - setting up routes"; }
        /// <summary>
        /// Returns true whenever the phase changes. Arrival within 2 m (squared distance 4)
        /// switches to waiting and restarts the 60-second window. A timeout, finished setup or
        /// missing chest resets to Idle.
        /// </summary>
        internal bool AdvanceVisit(Vector3 position,long now) { if(!Guiding)return false; if(SetupComplete||VisitChest==null||now>=VisitUntil){ResetWork();return true;} var p=HaulerSpirit.VisitPoint(VisitChest); if(Phase==Step.Visit&&(position-p).sqrMagnitude<=4){ Phase=Step.WaitForDestination;VisitUntil=now+60*TimeSpan.TicksPerSecond;Status="Setting up routes - waiting at the "+(VisitSource?"pick-up":"drop-off")+" (1 minute)"; return true; } return false; }
        /// <summary>
        /// Returns null for a route with an empty end or a valid route. The route at index
        /// replacing is skipped, so saving a route again into its own slot is not called a
        /// duplicate.
        /// </summary>
        internal string RouteError(Guid from,Guid to,int replacing) { if(from==Guid.Empty||to==Guid.Empty)return null; if(from==to)return "A route needs two different chests: a pick-up and a drop-off."; return Routes.Where((r,i)=>i!=replacing).Any(r=>r.Complete&&r.From.Chest==from&&r.To.Chest==to)?"This route is already set.":null; }
        internal void ClearTransaction() { Operation=Guid.Empty; PendingChest=null; Before=After=CargoAfter=HeldAfter=Exchange=Array.Empty<byte>(); ExchangePlayer=FilterRevision=0; }
        /// <summary>
        /// Writes format version 9. Each optional link is preceded by a presence bool, and Read
        /// must consume the fields in exactly this order.
        /// </summary>
        internal byte[] Serialize() { var p=new ZPackage(); p.Write(9); p.Write(Revision);p.Write(SettingsRevision);WriteGuid(p,Post);WriteGuid(p,SlotIdentity);
            WriteGuid(p,Worker);WriteGuid(p,Operation);p.Write(Slot);p.Write(Cursor);p.Write(Anchor);p.Write(LastPosition);p.Write((int)Phase);p.Write(Delivering);p.Write(Progress);p.Write(Status);
            p.Write(Routes.Count); foreach(var r in Routes){ p.Write(r.From!=null); if(r.From!=null)WriteLink(p,r.From); p.Write(r.To!=null); if(r.To!=null)WriteLink(p,r.To); }
            p.Write(Cargo);p.Write(Held);p.Write(Before);p.Write(After);p.Write(CargoAfter);p.Write(HeldAfter); p.Write(PendingChest!=null); if(PendingChest!=null)WriteLink(p,PendingChest); p.Write(FilterRevision);p.Write(ExchangePlayer);p.Write(Exchange);
            p.Write(TravelUntil); p.Write(VisitChest!=null); if(VisitChest!=null)WriteLink(p,VisitChest); p.Write(VisitSource); p.Write(VisitUntil);
            p.Write(RetryAt); p.Write(BlockedReason); p.Write(SummonedAt); p.Write(Origin!=null); if(Origin!=null)WriteLink(p,Origin); p.Write(Bound!=null); if(Bound!=null)WriteLink(p,Bound); p.Write(Returning);p.Write(FuelTransfer);p.Write(NextRoute);
            p.Write(JobLink!=null); if(JobLink!=null)WriteLink(p,JobLink); p.Write(ReplanAfterAction); p.Write(Called);p.Write(MusterAt);p.Write(MusterUntil);
            // Refuses to return a blob larger than Read would accept, so the caller keeps its
            // previous state.
            if(p.Size()>128*1024*1024)throw new System.IO.InvalidDataException("Hauler state exceeds journal limit; original retained");
            return p.GetArray(); }
        /// <summary>
        /// Blobs under 100 bytes are rejected. Versions 1 to 9 are accepted, with each later field
        /// group read only from the version that writes it.
        /// </summary>
        internal static HaulerState Read(byte[] bytes) { if(bytes==null||bytes.Length<100||bytes.Length>128*1024*1024)return null; try{
            var p=new ZPackage(bytes);int version=p.ReadInt();if(version<1||version>9)return null;
            var s=new HaulerState { Revision=p.ReadLong(), SettingsRevision=p.ReadLong(), Post=ReadGuid(p), SlotIdentity=ReadGuid(p), Worker=ReadGuid(p), Operation=ReadGuid(p), Slot=p.ReadInt(), Cursor=p.ReadInt(), Anchor=p.ReadVector3(), LastPosition=p.ReadVector3(), Phase=(Step)p.ReadInt(), Delivering=p.ReadBool(), Progress=p.ReadBool(), Status=p.ReadString() };
            bool migrate=version<8;
            // Below version 8 the two link lists are read only to move past them and are then
            // dropped. The state starts with no routes and Migrate sorts out the phase.
            if(migrate){ var old=new System.Collections.Generic.List<FarmStorageState.Link>();ReadLinks(p,old);old.Clear();ReadLinks(p,old); }else{
                int count=p.ReadInt();if(count<0||count>LegacyMaxRoutes)throw new System.IO.InvalidDataException("Too many hauler routes");
                // Version 8 routes always carry both links, while version 9 has a presence flag
                // for each end. An empty route, a route from a chest to itself, or a duplicate
                // aborts the read.
                for(int i=0;i<count;i++){ var r=version==8?new Route{From=ReadLink(p),To=ReadLink(p)}:new Route{From=p.ReadBool()?ReadLink(p):null,To=p.ReadBool()?ReadLink(p):null};if(r.From==null&&r.To==null||r.Complete&&r.From.Chest==r.To.Chest||s.Routes.Any(r.Same))throw new System.IO.InvalidDataException("Invalid hauler route");s.Routes.Add(r);}
                // Version 8 carries one more optional link, which is read and discarded.
                if(version==8&&p.ReadBool())ReadLink(p);
            }
            s.Cargo=FarmCargo.ReadBytes(p);s.Held=FarmCargo.ReadBytes(p);s.Before=FarmCargo.ReadBytes(p);s.After=FarmCargo.ReadBytes(p);s.CargoAfter=FarmCargo.ReadBytes(p);s.HeldAfter=FarmCargo.ReadBytes(p);
            if(p.ReadBool())s.PendingChest=ReadLink(p);s.FilterRevision=p.ReadLong();s.ExchangePlayer=p.ReadLong();s.Exchange=FarmCargo.ReadBytes(p);
            s.TravelUntil=p.ReadLong(); if(version>=2) { if(p.ReadBool()) s.VisitChest=ReadLink(p); s.VisitSource=p.ReadBool(); s.VisitUntil=p.ReadLong(); }
            if(version>=3) { s.RetryAt=p.ReadLong(); s.BlockedReason=p.ReadString(); }
            if(version>=4) s.SummonedAt=p.ReadLong();
            // Bound is read only for versions 8 and up, which is why it depends on migrate.
            if(version>=5) { if(p.ReadBool())s.Origin=ReadLink(p); if(!migrate&&p.ReadBool())s.Bound=ReadLink(p); s.Returning=p.ReadBool(); s.FuelTransfer=p.ReadBool(); s.NextRoute=p.ReadInt(); }
            if(version>=6) { if(p.ReadBool())s.JobLink=ReadLink(p); s.ReplanAfterAction=p.ReadBool(); }
            if(version>=7) { s.Called=p.ReadLong(); s.MusterAt=p.ReadVector3(); s.MusterUntil=p.ReadLong(); }
            // Any leftover bytes mean a layout mismatch, so the blob is rejected.
            if(p.GetPos()!=p.Size())return null;
            if(migrate)Migrate(s);
            if(s.Routes.Count>MaxRoutes)s.Routes.RemoveRange(MaxRoutes,s.Routes.Count-MaxRoutes);
            // A JobLink must be pinned by an ongoing action, returning needs an Origin, and
            // NextRoute must be in [0,10).
            if(s.JobLink!=null&&!(s.CurrentAction&&s.ReplanAfterAction)||(s.Returning&&s.Origin==null)||s.NextRoute<0||s.NextRoute>=LegacyMaxRoutes)return null;
            long maxTicks=DateTime.MaxValue.Ticks;
            // Range and consistency checks. Every tick value must fit DateTime, Slot must be in
            // [0,5], and SlotIdentity must match the post and slot. Any phase other than Vacant
            // needs a worker, and pending phases need an operation plus the data their step uses.
            if(s.Revision<0||s.SettingsRevision<0||s.Slot<0||s.Slot>CargoSlots||s.Cursor<0||s.Cursor>LegacyMaxRoutes||s.SummonedAt<0||s.SummonedAt>maxTicks||s.Post==Guid.Empty||s.SlotIdentity!=SlotToken(s.Post,s.Slot)||s.Status.Length>256||s.TravelUntil<0||s.TravelUntil>maxTicks||!FarmCensus.Point(s.Anchor).IsValid||!FarmCensus.Point(s.LastPosition).IsValid||(int)s.Phase<0||(int)s.Phase>(int)Step.Muster||s.Phase!=Step.Vacant&&s.Worker==Guid.Empty||s.VisitUntil<0||s.VisitUntil>maxTicks||(s.Guiding&&s.VisitChest==null)||s.RetryAt<0||s.RetryAt>maxTicks||s.BlockedReason.Length>256||(s.Pending&&s.Operation==Guid.Empty)||(s.Phase==Step.Transfer&&s.PendingChest==null)||(s.Phase==Step.Exchange&&(s.ExchangePlayer==0||s.Exchange.Length==0))||s.Called<0||s.Called>maxTicks||s.MusterUntil<0||s.MusterUntil>maxTicks)return null;
            // A call whose muster point is invalid is dropped rather than failing the whole read.
            if(s.Called!=0&&!FarmCensus.Point(s.MusterAt).IsValid)s.ClearCall();
            if(s.Phase==Step.Muster&&s.Called==0){s.Phase=Step.Idle;s.Status="Idle";}
            if(s.Phase!=Step.Muster)s.MusterUntil=0;
            // Only I/O, data, argument and overflow exceptions become null; any other exception
            // still propagates to the caller.
            return s; }catch(Exception e)when (e is System.IO.IOException||e is System.IO.InvalidDataException||e is ArgumentException||e is OverflowException){return null;} }
        /// <summary>
        /// A hauler that is dead, vacant, recovering, mid-operation or mustering keeps its phase
        /// and drops only a JobLink with no pinned action. Any other hauler is reset to Idle with
        /// no routes.
        /// </summary>
        private static void Migrate(HaulerState s) { if(!s.Living||s.Pending||s.Phase==Step.Muster){ if(!s.CurrentAction){s.JobLink=null;s.ReplanAfterAction=false;} return;} s.ResetWork(); s.Status="No routes set"; }
        internal static void WriteGuid(ZPackage p,Guid g)=>p.Write(g.ToByteArray());
        internal static Guid ReadGuid(ZPackage p)=>FarmHarvestState.ReadGuid(p);
        internal static void WriteLink(ZPackage p,FarmStorageState.Link l) { WriteGuid(p,l.Chest);p.Write(l.Hint);p.Write(l.Position);p.Write(l.Player);p.Write(l.Prefab); }
        /// <summary>
        /// An empty chest Guid, a zero player or prefab, or an invalid position throws, which makes
        /// Read return null.
        /// </summary>
        internal static FarmStorageState.Link ReadLink(ZPackage p) { var l=new FarmStorageState.Link{Chest=ReadGuid(p),Hint=p.ReadZDOID(),Position=p.ReadVector3(),Player=p.ReadLong(),Prefab=p.ReadInt()}; if(l.Chest==Guid.Empty||l.Player==0||l.Prefab==0||!FarmCensus.Point(l.Position).IsValid)throw new System.IO.InvalidDataException("Invalid chest link"); return l; }
        /// <summary>
        /// A chest appearing twice in one list is treated as corrupt data.
        /// </summary>
        private static void ReadLinks(ZPackage p,System.Collections.Generic.List<FarmStorageState.Link> links) { int n=p.ReadInt(); if(n<0||n>LegacyMaxRoutes)throw new System.IO.InvalidDataException("Too many hauler links"); for(int i=0;i<n;i++) { var l=ReadLink(p); if(links.Any(x=>x.Chest==l.Chest))throw new System.IO.InvalidDataException("Duplicate chest"); links.Add(l); } }
    }
    internal sealed class HaulerFilter
    {
        internal const string Key="fenvelor.chest.hauler.filter.v1";
        internal const int MaxItems=10;
        /// <summary>
        /// The ordinal SortedSet gives a fixed serialization order and rejects duplicates.
        /// </summary>
        internal readonly System.Collections.Generic.SortedSet<string> Items=new System.Collections.Generic.SortedSet<string>(StringComparer.Ordinal);
        internal long Revision; internal bool SelectedOnly;
        /// <summary>
        /// A filter over MaxItems accepts nothing. Read allows such a filter, so it only shows the
        /// "Reduce filter" summary until it is trimmed.
        /// </summary>
        internal bool Accepts(ItemDrop.ItemData item)=>Items.Count<=MaxItems&&item!=null&&item.m_dropPrefab&&(!SelectedOnly||Items.Contains(item.m_dropPrefab.name));
        internal string Summary=>Items.Count>MaxItems?"Reduce filter to 10 items":SelectedOnly?(Items.Count==0?"Accept nothing":"Accept "+Items.Count+" item types"):"Accept all";
        /// <summary>
        /// At the limit, new names are refused, but an existing name still returns true because Add
        /// is a no-op. Any successful select switches to selected-only.
        /// </summary>
        internal bool Select(string prefab) { if(string.IsNullOrEmpty(prefab)||prefab.Length>256||Items.Count>=MaxItems&&!Items.Contains(prefab))return false; Items.Add(prefab); SelectedOnly=true; return true; }
        internal void AcceptAll(){Items.Clear();SelectedOnly=false;}
        internal bool SameRules(HaulerFilter other) { return other!=null&&SelectedOnly==other.SelectedOnly&&Items.SetEquals(other.Items);}
        internal byte[] Serialize() { var p=new ZPackage();p.Write(2);p.Write(Revision);p.Write(SelectedOnly);p.Write(Items.Count);foreach(var item in Items)p.Write(item);return p.GetArray(); }
        /// <summary>
        /// Null bytes mean no filter is stored, which gives a new filter that accepts everything.
        /// The 17-byte minimum is version (4) + revision (8) + flag (1) + count (4).
        /// </summary>
        internal static HaulerFilter Read(byte[] bytes) { if(bytes==null)return new HaulerFilter();if(bytes.Length<17||bytes.Length>512*1024)return null;try { var p=new ZPackage(bytes);int version=p.ReadInt();if(version!=1&&version!=2)return null;var f=new HaulerFilter{Revision=p.ReadLong(),SelectedOnly=p.ReadBool()};int n=p.ReadInt();if(f.Revision<0||n<0||n>8192)return null;for(int i=0;i<n;i++){var s=p.ReadString();if(s.Length==0||s.Length>256||!f.Items.Add(s))return null;}
        // Version 1 had no meaningful flag, so any stored item implies selected-only.
        if(version==1&&f.Items.Count>0)f.SelectedOnly=true;
        // In version 2, items without the selected-only flag are contradictory, so the blob is
        // rejected.
        if(version==2&&(!f.SelectedOnly&&f.Items.Count!=0))return null;
        return p.GetPos()==p.Size()?f:null;}catch(Exception e)when (e is System.IO.IOException||e is System.IO.InvalidDataException||e is ArgumentException){return null;}}
    }
}
