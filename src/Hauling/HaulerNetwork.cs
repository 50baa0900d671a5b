/*
 * Runs a single command pipeline for the hauler workers across a networked session, using one
 * custom RPC carried on every ready peer connection. The server is the only peer that accepts
 * pulses, player requests and results: it turns each into a Command, tracks it in the pending
 * table, and sends it to whoever owns the record ZDO. If the target's owner differs from the
 * record's owner, the record owner first hands ownership over (Handoff then HandoffResult). Only
 * then does the executor run it and reply with a Result, which may send feedback text back to the
 * requesting player. A repeating Tick drives periodic pulses, expiry of stale commands and
 * connection upkeep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Diagnostics;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Hauling
{
    /// <summary>
    /// Singleton component: Awake publishes it through Instance and OnDestroy clears it only if it
    /// is still the published one.
    /// </summary>
    internal sealed class HaulerNetwork:MonoBehaviour
    {
        /// <summary>
        /// Registered on each ready peer connection in Tick; every package also starts with format
        /// number 1, and Read drops any other number.
        /// </summary>
        private const string RpcName="Fenvelor.Hauler.v1";
        /// <summary>
        /// Single-byte codes carried in a Link command's Data; RetrySelection sends LinkRetry so
        /// the requester knows the link should be attempted again.
        /// </summary>
        internal const byte LinkSaved=1;
        internal const byte LinkRetry=2;
        internal static HaulerNetwork Instance;
        /// <summary>
        /// Network time in 100 ns ticks, so the Until = Now+80000000 used for every command gives
        /// it 8 seconds to finish.
        /// </summary>
        internal static long Now=>ZNet.instance.GetTime().Ticks;
        /// <summary>
        /// Sent as its int value; Read only accepts values from Work through Call, so a member
        /// added after Call needs Read's bound moved too.
        /// </summary>
        internal enum Action{Work,Summon,Link,Remove,MoveUp,MoveDown,Open,Close,Take,Put,Filter,Retire,WaitTurn,WorkSwitch,StartMode,AssignmentDone,Call}
        /// <summary>
        /// Sent as its int value and bounded in Read by Map being last.
        /// </summary>
        private enum Kind{Pulse,Request,Handoff,HandoffResult,Execute,Result,Feedback,Map}
        /// <summary>
        /// One message shape for every Kind; fields a kind does not use keep their defaults and
        /// still travel in the package.
        /// </summary>
        internal sealed class Command
        {
            internal Guid Request,Session,WorkerToken;
            internal ZDOID Subject,Record,Target,Worker,Character;
            internal Action Action;
            internal long Executor,Revision,SettingsRevision,Peer,Player,Until;
            internal bool Source,Gone;
            /// <summary>
            /// Amount starts at int.MaxValue because Read rejects anything below 1, so a pulse
            /// built with defaults still passes validation.
            /// </summary>
            internal int Index,Amount=int.MaxValue,X,Y;
            /// <summary>
            /// Non-null defaults let Pack write these fields unconditionally and let Read's length
            /// checks run on the receiving side.
            /// </summary>
            internal byte[] Data=Array.Empty<byte>();
            internal string Feedback="";
        }
        /// <summary>
        /// Server-side record of a command in flight: Peer is where the current stage was sent, and
        /// Handoff marks whether that stage is an ownership transfer or the execution itself.
        /// </summary>
        private sealed class Pending
        {
            internal Command Command;
            internal long Peer;
            internal bool Handoff;
        }
        /// <summary>
        /// Connections this component has registered RPC on, so stale ones can be unregistered.
        /// </summary>
        private readonly HashSet<ZRpc> connections=new HashSet<ZRpc>();
        /// <summary>
        /// Server's in-flight commands keyed by request id; Busy and the 128-entry caps read this
        /// table.
        /// </summary>
        private readonly Dictionary<Guid,Pending> pending=new Dictionary<Guid,Pending>();
        /// <summary>
        /// Execute messages that arrived before this peer became the record owner; Tick runs them
        /// once ownership lands or drops them at Until.
        /// </summary>
        private readonly Dictionary<Guid,Command> waiting=new Dictionary<Guid,Command>();
        /// <summary>
        /// Earliest unscaled time each subject may be pulsed again.
        /// </summary>
        private readonly Dictionary<ZDOID,float> nextPulse=new Dictionary<ZDOID,float>();
        /// <summary>
        /// Per-peer request throttle keyed by peer uid.
        /// </summary>
        private readonly Dictionary<long,float> nextUser=new Dictionary<long,float>();
        private readonly HaulerChestQueue chestQueue=new HaulerChestQueue();
        private ZNet network;
        /// <summary>
        /// Round-robin positions into the loaded posts and records, plus the per-tick budget shared
        /// by pulses and requests.
        /// </summary>
        private int recordCursor,postCursor,requests;
        private float nextOrphanLookup;
        /// <summary>
        /// Raised on the requesting peer with the request id and feedback text when a command
        /// reports back.
        /// </summary>
        internal event Action<Guid,string> InventoryCompleted;
        private void Awake()
        {
            Instance=this;
            // Tick runs every 0.2 seconds after an initial 0.15 second delay.
            InvokeRepeating("Tick",.15f,.2f);
        }
        private void Tick()
        {
            using(RuntimePerformance.Sample sample=new RuntimePerformance.Sample(RuntimePerformance.Loop.Hauler))
            {
            // A new ZNet instance means a new session, so every table keyed by old peers or ZDOs
            // is dropped first.
            if(network!=ZNet.instance){Clear();network=ZNet.instance;}
            if(!network||!ZNetScene.instance||ZDOMan.instance==null||!HaulerRegistration.Ready)return;
            // Resets the budget of 48 accepted pulses and requests per tick.
            requests=0;
            // Only the server keeps the chest turn queue. The first callback reports whether a
            // record still qualifies for a place at the given chest: it is active, not guiding,
            // its inventory is closed, it is in Probe or Approach and it is linked to that chest.
            // The second reports whether the record is busy with a command or has a pending state.
            if(network.IsServer())chestQueue.Prune(Time.unscaledTime,(id,chest)=>
            {
                ZDO recordZdo=ZDOMan.instance.GetZDO(id);
                HaulerState state=HaulerRecord.Read(recordZdo);
                if(state!=null && (state.CurrentAction||!global::Fenvelor.Farming.PostWork.Disabled(HaulerRecord.Post(state))) && !state.Guiding && !FarmWorkerInventory.IsOpen(recordZdo,Now)
                    && (state.Phase==HaulerState.Step.Probe||state.Phase==HaulerState.Step.Approach))
                {
                    global::Fenvelor.Farming.FarmStorageState.Link link=state.Link;
                    return link!=null && link.Chest==chest;
                }
                return false;
            },id=>
            {
                if(Busy(id))return true;
                HaulerState state=HaulerRecord.Read(ZDOMan.instance.GetZDO(id));
                return state!=null&&state.Pending;
            });
            // Registers the RPC once per newly ready connection; the set add returning true is
            // what prevents double registration.
            HashSet<ZRpc> live=new HashSet<ZRpc>();
            foreach(ZNetPeer peer in network.GetPeers().Where(p=>p.IsReady()))
            {
                live.Add(peer.m_rpc);
                if(connections.Add(peer.m_rpc))peer.m_rpc.Register<ZPackage>(RpcName,Receive);
            }
            // ToArray copies the stale connections first, because removing from the set while
            // enumerating it would throw.
            foreach(ZRpc rpc in connections.Where(r=>!live.Contains(r)).ToArray())
            {
                rpc.Unregister(RpcName);
                connections.Remove(rpc);
            }
            // Expired commands are dropped silently; a reply arriving later no longer matches
            // anything in AcceptResult.
            foreach(Guid request in pending.Where(p=>p.Value.Command.Until<Now).Select(p=>p.Key).ToArray())pending.Remove(request);
            // A waiting Execute runs as soon as the local peer owns its record, normally after the
            // handoff has moved ownership here.
            foreach(KeyValuePair<Guid,Command> item in waiting.ToArray())
            {
                if(item.Value.Until<Now)waiting.Remove(item.Key);
                else if(ZDOMan.instance.GetZDO(item.Value.Record)?.GetOwner()==ZNet.GetUID()){waiting.Remove(item.Key);Execute(item.Value);}
            }
            // At most 3 posts per tick, and only those this peer owns. Applying the modulo before
            // indexing keeps the cursor valid if the list shrank since the last tick.
            for(int i=0;i<Math.Min(3,HaulerPost.Loaded.Count);i++)
            {
                postCursor%=HaulerPost.Loaded.Count;
                HaulerPost post=HaulerPost.Loaded[postCursor++];
                if(post && post.View && post.View.IsValid() && post.View.IsOwner())Pulse(post.View.GetZDO().m_uid);
            }
            // At most 12 records per tick regardless of ownership, because the server decides in
            // AcceptPulse whether a non-owner may pulse.
            for(int i=0;i<Math.Min(12,HaulerRecord.Loaded.Count);i++)
            {
                recordCursor%=HaulerRecord.Loaded.Count;
                HaulerRecord record=HaulerRecord.Loaded[recordCursor++];
                if(record && record.View && record.View.IsValid())Pulse(record.View.GetZDO().m_uid);
            }
            // Forgets throttle entries more than 30 seconds past due, so records that unloaded do
            // not accumulate.
            foreach(ZDOID id in nextPulse.Where(p=>p.Value+30f<Time.unscaledTime).Select(p=>p.Key).ToArray())nextPulse.Remove(id);
            }
        }
        /// <summary>
        /// Throttled per subject; on a client it is only a hint, and the server repeats every check
        /// in AcceptPulse.
        /// </summary>
        private void Pulse(ZDOID subject)
        {
            float due;
            if(nextPulse.TryGetValue(subject,out due)&&Time.unscaledTime<due)return;
            // Posts are re-pulsed every 3 seconds, and anything else every 0.2 seconds, which is
            // effectively every tick.
            nextPulse[subject]=Time.unscaledTime+(ZDOMan.instance.GetZDO(subject)?.GetPrefab()==StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerPost")?3f:.2f);
            Command c=new Command{Subject=subject};
            if(network.IsServer())AcceptPulse(null,c); else Send(network.GetServerPeer()?.m_rpc,Kind.Pulse,c);
        }
        /// <summary>
        /// Entry point for player actions. It returns false only when there is no session or no
        /// local player, not when the server later rejects the command.
        /// </summary>
        internal bool Request(Command c)
        {
            if(!ZNet.instance||!Player.m_localPlayer)return false;
            // Forces the reset in Tick when the session changed since the last tick, so the
            // command is not sent through a stale network reference.
            if(network!=ZNet.instance)Tick();
            if(c.Request==Guid.Empty)c.Request=Guid.NewGuid();
            if(network.IsServer())AcceptRequest(null,c); else Send(network.GetServerPeer()?.m_rpc,Kind.Request,c);
            return true;
        }
        internal void PulseRecord(ZDOID record)
        {
            // Server-only shortcut to evaluate one record now; Pulse's throttle still applies.
            if(network&&network==ZNet.instance&&network.IsServer()&&ZDOMan.instance!=null&&HaulerRegistration.Ready)Pulse(record);
        }
        internal void SendMap(long peer,byte[] data)
        {
            if(!network||network!=ZNet.instance||!network.IsServer()||data==null)return;
            // On a hosting peer the map data is reported locally instead of being sent over the
            // network.
            if(peer==ZNet.GetUID()){HaulerMap.Report(data);return;}
            Send(network.GetPeer(peer)?.m_rpc,Kind.Map,new Command{Request=Guid.NewGuid(),Data=data});
        }
        internal void IssueCall(ZDO record,HaulerState s,ZDO worker,Vector3 at,ZDOID relay,long peer,long player,ZDOID character)
        {
            // Refused when this is not the server, when there are already 128 commands in flight,
            // when the record is busy, or when the record has no owner.
            if(!network||network!=ZNet.instance||!network.IsServer()||record==null||s==null||worker==null||pending.Count>=128||Busy(record.m_uid)||record.GetOwner()==0)return;
            // The Call has no target, so BeginCommand sends it straight to the record owner for
            // execution.
            BeginCommand(new Command{Request=Guid.NewGuid(),Record=record.m_uid,Revision=s.Revision,WorkerToken=s.Worker,Worker=worker.m_uid,Action=Action.Call,Peer=peer,Player=player,Character=character,Executor=record.GetOwner(),Until=Now+80000000,Data=HaulerMuster.Pack(at,relay)});
        }
        private void Receive(ZRpc sender,ZPackage p)
        {
            // Packages are dropped from unknown connections, from a stale session, or when they
            // fail Read's validation.
            if(!network||network!=ZNet.instance||!connections.Contains(sender)||!Read(p,out Kind kind,out Command c))return;
            if(network.IsServer())
            {
                if(kind==Kind.Pulse){AcceptPulse(sender,c);return;}
                if(kind==Kind.Request){AcceptRequest(sender,c);return;}
                if(kind==Kind.Result||kind==Kind.HandoffResult){AcceptResult(sender,kind,c);return;}
            }
            else if(network.GetServerPeer()?.m_rpc==sender)
            {
                // Clients only act on messages from the server peer; a Handoff runs immediately,
                // while an Execute waits in the table until this peer owns the record.
                if(kind==Kind.Handoff){Handoff(c);return;}
                if(kind==Kind.Execute&&waiting.Count<128){waiting[c.Request]=c;return;}
                // Feedback on the requester: notifies listeners, updates the selection, and shows
                // the text unless the filter panel silenced this request.
                if(kind==Kind.Feedback){InventoryCompleted?.Invoke(c.Request,c.Feedback);HaulerSelection.Feedback(c);if(c.Feedback.Length>0&&!HaulerFilterPanel.Quiet(c.Request))Say(c.Feedback);}
                else if(kind==Kind.Map)HaulerMap.Report(c.Data);
            }
        }
        private void AcceptPulse(ZRpc sender,Command request)
        {
            // Shares the per-tick budget with requests and is also refused while 128 commands are
            // in flight.
            if(++requests>48||pending.Count>=128)return;
            // A null sender means the pulse came from this host itself; a sender that no longer
            // maps to a peer gives 0 and the pulse is refused.
            long peer=sender==null?ZNet.GetUID():network.GetPeer(sender)?.m_uid??0;
            ZDO subject=ZDOMan.instance.GetZDO(request.Subject);
            if(peer==0||subject==null)return;
            // A peer that does not own the subject may still pulse a record when its own player
            // character, owned by that peer, is within 40 m (1600 is 40 squared). The host itself
            // never gets this exception.
            if(subject.GetOwner()!=peer)
            {
                ZNetPeer sourcePeer=sender==null?null:network.GetPeer(sender);
                ZDO sourcePlayer=sourcePeer==null?null:ZDOMan.instance.GetZDO(sourcePeer.m_characterID);
                if(sender==null||subject.GetPrefab()!=StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerRecord")||sourcePlayer==null||sourcePlayer.GetOwner()!=peer
                    ||(sourcePlayer.GetPosition()-subject.GetPosition()).sqrMagnitude>1600f)return;
            }
            // Pulsing a post only makes sure its worker slots exist; no command results.
            if(subject.GetPrefab()==StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerPost")){HaulerRecord.EnsureSlots(subject);return;}
            HaulerState s=HaulerRecord.Read(subject);
            if(s==null||s.Phase==HaulerState.Step.Vacant||s.Phase==HaulerState.Step.Dead||Busy(subject.m_uid))return;
            ZDO worker=HaulerRecord.Worker(subject,s);
            ZDO post=HaulerRecord.Post(s);
            // Gone means the worker is at 0 health, or its spawn connection is proven destroyed.
            bool gone=worker!=null&&worker.GetFloat(ZDOVars.s_health,60f)<=0||HaulerRecord.ProvenDestroyed(subject.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
            // A living record without a worker or spawn link triggers a search for a disconnected
            // worker. The search runs at most once per second across all records, and it pushes
            // this record's next pulse 5 seconds out.
            if(!gone&&s.Living&&worker==null&&subject.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned)==ZDOID.None)
            {
                if(Time.unscaledTime<nextOrphanLookup)return;
                nextOrphanLookup=Time.unscaledTime+1;
                nextPulse[subject.m_uid]=Time.unscaledTime+5;
                if(!HaulerRecord.FindDisconnectedWorker(s.Worker,out worker))return;
                gone=worker==null;
            }
            // A retiring attachment, or a post that a ready census at the anchor cannot find, also
            // counts as gone.
            if(worker!=null&&post!=null&&HaulerAttachment.Retiring(post,s))gone=true;
            if(post==null&&FarmCensus.Collect(s.Anchor,2,out List<ZDO> below)==FarmCensus.State.Ready
                && !below.Any(z=>z!=null&&z.GetPrefab()==StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerPost")&&z.GetString("fenvelor.hauler.post.v1","")==s.Post.ToString("N")))gone=true;
            // The returns below skip idle records: a disabled post with no current action, an
            // inventory open to a player, a retry time not yet reached, or waiting at the
            // drop-off. None of them apply once the record is gone or has a pending state.
            if(!gone && !s.Pending && s.Living && !s.CurrentAction && !s.Mustering && global::Fenvelor.Farming.PostWork.Disabled(post))return;
            if(!s.Pending && !s.Guiding && s.Phase!=HaulerState.Step.Muster && FarmWorkerInventory.IsOpen(subject,Now) && !gone)return;
            if(!gone && !s.Pending && s.Phase==HaulerState.Step.Idle && !s.Mustering && Now<s.RetryAt)return;
            if(!gone&&!s.Pending&&!s.Mustering&&HaulerWork.WaitingAtDropOff(s,Now))return;
            // A pulse always starts as Work; the branches below may turn it into Retire or
            // WaitTurn and choose a target whose owner will execute it.
            Command c=new Command{Request=Guid.NewGuid(),Record=subject.m_uid,Revision=s.Revision,Action=Action.Work,Until=Now+80000000,Worker=worker!=null?worker.m_uid:ZDOID.None,WorkerToken=s.Worker,Gone=gone};
            ZDO target=null;
            // A gone record with a still-living worker retires that worker, so the worker's owner
            // executes the command.
            if(gone&&!s.Pending&&worker!=null&&worker.GetFloat(ZDOVars.s_health,60f)>0){target=worker;c.Action=Action.Retire;}
            else if(s.Phase==HaulerState.Step.Exchange)
            {
                // The exchange partner is looked up among remote peers first, then the local
                // player, and a missing character cancels the pulse.
                ZNetPeer owner=PeerIdentity.Find(network.GetPeers(),s.ExchangePlayer);
                Player local=Player.m_localPlayer;
                ZDOID owned=owner==null?local&&local.GetPlayerID()==s.ExchangePlayer?local.GetZDOID():ZDOID.None:owner.m_characterID;
                target=ZDOMan.instance.GetZDO(owned);
                if(target==null)return;
            }
            else if(s.Phase==HaulerState.Step.Transfer||!gone&&(s.Phase==HaulerState.Step.Probe||s.Phase==HaulerState.Step.Approach))
            {
                // Transfer targets the chest it is moving items into, while Probe and Approach
                // target the linked chest.
                global::Fenvelor.Farming.FarmStorageState.Link link=s.Phase==HaulerState.Step.Transfer?s.PendingChest:s.Link;
                if(link!=null)target=FarmStorage.Find(link.Position,2,"fenvelor.storage.identity.v1",link.Chest,link.Prefab);
                if(s.Phase==HaulerState.Step.Transfer&&target==null)return;
                // If the chest turn queue refuses entry, the record is switched to waiting once;
                // later pulses return early while its status already says so.
                if(!gone&&link!=null&&target!=null&&s.Phase!=HaulerState.Step.Transfer&&!chestQueue.Enter(link.Chest,subject.m_uid,Time.unscaledTime))
                {
                    if(s.Status=="Waiting for chest turn")return;
                    c.Action=Action.WaitTurn;c.Executor=subject.GetOwner();BeginCommand(c);return;
                }
                // A waiting record that now has its turn is sent WaitTurn again with Source set,
                // which moves it out of waiting.
                if(!gone&&s.Status=="Waiting for chest turn"&&target!=null)
                {
                    c.Action=Action.WaitTurn;c.Source=true;c.Executor=subject.GetOwner();BeginCommand(c);return;
                }
                // An approaching worker still more than 2.5 m from a chest (6.25 is 2.5 squared),
                // with both inside range and travel time left, is left alone unless fuel has to be
                // handled at this spot.
                if(s.Phase==HaulerState.Step.Approach&&target!=null&&worker!=null&&HaulerRange.Contains(s,worker.GetPosition())&&HaulerRange.Contains(s,target.GetPosition())
                    &&(target.GetPosition()-worker.GetPosition()).sqrMagnitude>6.25f&&(!HaulerFuel.Eligible(HaulerFuel.Resolve(link))||!HaulerFuel.At(s,worker,link))&&!gone&&Now<s.TravelUntil)return;
            }
            // The executor is the owner of the target when there is one, otherwise the owner of
            // the record.
            c.Target=target!=null?target.m_uid:ZDOID.None;c.Executor=target?.GetOwner()??subject.GetOwner();
            BeginCommand(c);
        }
        /// <summary>
        /// Linear scan of the pending commands, bounded by the 128-entry cap.
        /// </summary>
        internal bool Busy(ZDOID record){return pending.Values.Any(p=>p.Command.Record==record);}
        private void AcceptRequest(ZRpc sender,Command c)
        {
            // Link result data is produced only by the executor, so whatever a client put in Data
            // is discarded here.
            if(c.Action==Action.Link)c.Data=Array.Empty<byte>();
            // Work, Retire and WaitTurn come only from server pulses, so a player may never
            // request them.
            if(++requests>48||pending.Count>=128||c.Request==Guid.Empty||c.Action==Action.Work||c.Action==Action.Retire||c.Action==Action.WaitTurn)return;
            ZNetPeer peer=sender==null?null:network.GetPeer(sender);
            Player local=sender==null?Player.m_localPlayer:null;
            if(sender!=null&&(peer==null||!peer.IsReady()))return;
            // Peer, player and character are taken from the connection or the local player, never
            // from the package. Each must resolve to a character this peer owns with a matching
            // player id.
            c.Peer=peer!=null?peer.m_uid:local?ZNet.GetUID():0;
            c.Player=peer!=null?global::Fenvelor.Farming.PeerIdentity.Player(peer):local?local.GetPlayerID():0;
            c.Character=peer!=null?peer.m_characterID:local?local.GetZDOID():ZDOID.None;ZDO owned=ZDOMan.instance.GetZDO(c.Character);
            if(c.Peer==0||c.Player==0||owned==null||owned.GetOwner()!=c.Peer||owned.GetLong(ZDOVars.s_playerID,0)!=c.Player)return;
            // Requests less than 0.08 seconds apart from the same peer are turned away: Take and
            // Put get a message, and Link gets a retry code.
            if(nextUser.TryGetValue(c.Peer,out float busyUntil)&&busyUntil>Time.unscaledTime)
            {
                if(c.Action==Action.Take||c.Action==Action.Put)Feedback(c,"The Haulwright's inventory is still loading. Try again in a moment.");else RetrySelection(c);return;
            }
            nextUser[c.Peer]=Time.unscaledTime+.08f;
            ZDO subject=ZDOMan.instance.GetZDO(c.Subject),record;
            if(c.Action==Action.StartMode)
            {
                // Start mode and the work switch need the player within 6 m of the post (36 is 6
                // squared), and they check the client's revision against the post's own revision.
                if(subject==null||subject.GetPrefab()!=StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerPost")||(owned.GetPosition()-subject.GetPosition()).sqrMagnitude>36)return;
                record=subject;c.Target=ZDOID.None;
                if(HaulerStart.Revision(record)!=c.Revision){Feedback(c,"Someone else just changed this setting. Try again.");return;}
            }
            else if(c.Action==Action.WorkSwitch)
            {
                if(!global::Fenvelor.Farming.PostWork.IsPost(subject)||(owned.GetPosition()-subject.GetPosition()).sqrMagnitude>36)return;
                record=subject;c.Target=ZDOID.None;
                if(global::Fenvelor.Farming.PostWork.Revision(record)!=c.Revision){Feedback(c,"Someone else just changed this switch. Check it and try again.");return;}
            }
            else if(c.Action==Action.Filter)
            {
                // Filters allow 8 m (64 is 8 squared), must parse, and are compared against the
                // filter revision stored on the chest.
                if(subject==null||(owned.GetPosition()-subject.GetPosition()).sqrMagnitude>64||HaulerFilter.Read(c.Data)==null)return;
                record=subject;c.Target=subject.m_uid;
                if(HaulerFilter.Read(record.GetByteArray("fenvelor.chest.hauler.filter.v1"))?.Revision!=c.Revision){Feedback(c,"Someone else changed this filter. Open it again before saving.");return;}
            }
            else if(c.Action==Action.Summon)
            {
                if(subject==null||subject.GetPrefab()!=StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerPost")
                    ||(owned.GetPosition()-subject.GetPosition()).sqrMagnitude>36f)return;
                HaulerRecord.EnsureSlots(subject);
                // Picks the first free slot the worker logic allows. Living slots plus Summon
                // commands already in flight for this post must stay below the slot count,
                // otherwise the request is refused.
                record=HaulerRecord.Slots(subject).FirstOrDefault(r=>r!=null&&!Busy(r.m_uid)&&HaulerWork.CanSummon(HaulerRecord.Read(r)));
                if(record==null||HaulerRecord.Slots(subject).Count(r=>HaulerRecord.Read(r)?.Living==true)
                    +pending.Values.Count(p=>p.Command.Action==Action.Summon&&p.Command.Subject==subject.m_uid)
                    >= HaulerAttachment.WorkerSlots(subject))
                {
                    Feedback(c,"This shrine has no free Haulwright slot right now. Your summoning stone was not used.");
                    return;
                }
                c.Target=c.Character;
            }
            else if(c.Action==Action.Call)
            {
                // A call is answered straight away with the activity's text, and no pending
                // command is created.
                if(subject==null||subject.GetPrefab()!=StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerRelay")
                    ||(owned.GetPosition()-subject.GetPosition()).sqrMagnitude>36f)return;
                Feedback(c,HaulerActivity.Instance?HaulerActivity.Instance.Call(subject,c.Peer,c.Player,c.Character):"Can't call the Haulwrights right now.");
                return;
            }
            else
            {
                record=subject;
                // Every other action acts on a worker record. It needs the client's worker token
                // to still match, a living state, and a worker above 0 health.
                HaulerState s=HaulerRecord.Read(record);if(s==null||s.Worker!=c.WorkerToken||!s.Living)return;
                ZDO workerZdo=HaulerRecord.Worker(record,s);if(workerZdo==null||workerZdo.GetFloat(ZDOVars.s_health,60)<=0)return;
                c.Worker=workerZdo.m_uid;
                bool link=c.Action==Action.Link,personal=c.Action==Action.Open||c.Action==Action.Close||c.Action==Action.Take||c.Action==Action.Put;
                if(link)
                {
                    ZDO target=ZDOMan.instance.GetZDO(c.Target);
                    // Linking needs the chest inside the hauling area and within 8 m of the
                    // player; other actions need the player within 8 m of the worker.
                    if(target==null||!HaulerRange.Contains(s,target.GetPosition())||(owned.GetPosition()-target.GetPosition()).sqrMagnitude>64)
                    {Feedback(c,"The chest wasn't linked. Stand near a chest inside the hauling area and click it again.");return;}
                    if(s.SettingsRevision!=c.SettingsRevision){RetrySelection(c);return;}
                }
                else if((owned.GetPosition()-workerZdo.GetPosition()).sqrMagnitude>64)return;
                // Open, Close, Take and Put ignore settings revisions. A pending state still
                // blocks everything except Open and Close.
                bool settingsChanged=!personal&&s.SettingsRevision!=c.SettingsRevision;
                if(settingsChanged||(s.Pending&&c.Action!=Action.Close&&c.Action!=Action.Open))
                {if(c.Action==Action.Take||c.Action==Action.Put)Feedback(c,"The Haulwright is still moving items. Try again in a moment.");else RetrySelection(c);return;}
                if(c.Action==Action.Take||c.Action==Action.Put)
                {
                    // Take and Put also need an active inventory lease matching this session,
                    // peer, player and character, and they target the player's character so its
                    // owner executes.
                    FarmWorkerInventory.Lease lease=FarmWorkerInventory.ReadLease(record);
                    if(s.Revision!=c.Revision||lease==null||!lease.Active(Now)||!lease.Matches(c.Session,c.Peer,c.Player,c.Character))
                    {Feedback(c,"The inventory changed. Pick the stack again.");return;}
                    c.Target=c.Character;
                }
                else if(!link)c.Target=ZDOID.None;
            }
            if(record==null||Busy(record.m_uid))
            {
                if(c.Action==Action.Link)RetrySelection(c);
                else Feedback(c,"The Haulwright is busy finishing something. Try again in a moment.");
                return;
            }
            c.Record=record.m_uid;
            // Revisions for filter, switch and start mode were already checked against their own
            // stores; everything else takes the record's current revision for Valid to compare at
            // execution.
            if(c.Action!=Action.Filter&&c.Action!=Action.WorkSwitch&&c.Action!=Action.StartMode)c.Revision=HaulerRecord.Read(record).Revision;
            // A target that no longer resolves gives executor 0, and BeginCommand then drops the
            // command.
            c.Executor=c.Target!=ZDOID.None ? ZDOMan.instance.GetZDO(c.Target)?.GetOwner()??0 : record.GetOwner();
            c.Until=Now+80000000;BeginCommand(c);
        }
        private void BeginCommand(Command c)
        {
            if(c.Executor==0)return;ZDO record=ZDOMan.instance.GetZDO(c.Record);if(record==null)return;
            Pending p=new Pending{Command=c};pending[c.Request]=p;
            // If the record owner already is the executor, the command goes straight to Execute;
            // otherwise the record owner is first told to hand ownership over.
            Dispatch(p,record.GetOwner()==c.Executor?Kind.Execute:Kind.Handoff,record.GetOwner());
        }
        private void Dispatch(Pending p,Kind kind,long peer)
        {
            p.Peer=peer;p.Handoff=kind==Kind.Handoff;
            // Local delivery: a local Execute runs at once when this peer owns the record or when
            // the waiting table is full, and waits for ownership otherwise.
            if(peer==ZNet.GetUID()){if(kind==Kind.Handoff)Handoff(p.Command);else if(ZDOMan.instance.GetZDO(p.Command.Record)?.GetOwner()==ZNet.GetUID()||waiting.Count>=128)Execute(p.Command);else waiting[p.Command.Request]=p.Command;return;}
            // An unsendable stage is removed from the pending table right away so the record is
            // not left busy until expiry.
            if(!Send(network.GetPeer(peer)?.m_rpc,kind,p.Command))pending.Remove(p.Command.Request);
        }
        private bool Valid(Command c,out ZDO record)
        {
            record=ZDOMan.instance?.GetZDO(c.Record);
            // A command is valid only on the current record owner, before Until, and while the
            // revision it was built against is unchanged; the revision source depends on the
            // action.
            return network && network==ZNet.instance && c.Until>Now && record!=null && record.GetOwner()==ZNet.GetUID()
                && (c.Action==Action.StartMode?HaulerStart.Revision(record):c.Action==Action.WorkSwitch?global::Fenvelor.Farming.PostWork.Revision(record):c.Action==Action.Filter?
                    HaulerFilter.Read(record.GetByteArray("fenvelor.chest.hauler.filter.v1"))?.Revision:HaulerRecord.Read(record)?.Revision)==c.Revision;
        }
        private void Handoff(Command c)
        {
            // Ownership moves only if the target, when there is one, is still owned by the
            // executor. The reply is sent either way, and the server then dispatches Execute
            // regardless.
            if(Valid(c,out ZDO record)&&c.Executor!=0&&(c.Target==ZDOID.None||ZDOMan.instance.GetZDO(c.Target)?.GetOwner()==c.Executor))
            {ZDOMan.instance.ForceSendZDO(c.Executor,record.m_uid);record.SetOwner(c.Executor);}Reply(Kind.HandoffResult,c);
        }
        private void Execute(Command c)
        {
            // The executor re-checks validity after the ownership change, because the record or
            // target may have moved on in the meantime.
            if(c.Executor==ZNet.GetUID()&&Valid(c,out ZDO record)&&(c.Target==ZDOID.None||ZDOMan.instance.GetZDO(c.Target)?.GetOwner()==c.Executor))
            {
                try{HaulerWork.Execute(record,c);}
                catch(Exception e)
                {
                    // On a failed execution the record is kept marked as pending transfer so its
                    // state is not lost, and the requester gets a general message instead of the
                    // exception.
                    HaulerState s=HaulerRecord.Read(record);
                    if(s!=null && record.GetOwner()==ZNet.GetUID())
                    {
                        s.Status="Transfer pending — recovery evidence retained";
                        HaulerRecord.Save(record,s);
                    }
                    c.Feedback="Something went wrong, but your items are kept. Details are in the game log.";Jotunn.Logger.LogError("Fenvelor hauler "+c.Action+": "+e);
                }
            }
            else if(c.Action==Action.Take||c.Action==Action.Put)c.Feedback="That didn't go through. Pick the stack again.";
            // Replies after every attempt, including one that was not run, so the server can end
            // the pending command.
            Reply(Kind.Result,c);
        }
        private void Reply(Kind kind,Command c)
        {
            if(network.IsServer())AcceptResult(null,kind,c); else Send(network.GetServerPeer()?.m_rpc,kind,c);
        }
        private void AcceptResult(ZRpc sender,Kind kind,Command c)
        {
            long peer=sender==null?ZNet.GetUID():network.GetPeer(sender)?.m_uid??0;
            // A reply counts only if it comes from the peer the current stage was sent to and
            // matches the pending command's record, executor, revision and action.
            if(!pending.TryGetValue(c.Request,out Pending p)||p.Peer!=peer||p.Command.Record!=c.Record
                ||p.Command.Executor!=c.Executor||p.Command.Revision!=c.Revision||p.Command.Action!=c.Action)return;
            // A completed handoff moves the same pending entry to its execution stage on the
            // executor.
            if(p.Handoff&&kind==Kind.HandoffResult){Dispatch(p,Kind.Execute,p.Command.Executor);return;}
            if(!p.Handoff&&kind==Kind.Result)
            {
                pending.Remove(c.Request);
                if(c.Action==Action.Link)
                {
                    // Link results return the executor's data to the requester, with default text
                    // when the executor gave none.
                    p.Command.Data=c.Data;
                    if(c.Feedback.Length==0)c.Feedback="The chest wasn't linked. Make sure you're close enough and have access, then click it again.";
                }
                if(c.Feedback.Length>0){p.Command.Feedback=c.Feedback;Feedback(p.Command,c.Feedback);}
            }
        }
        private void Feedback(Command c,string text)
        {
            c.Feedback=text;
            // A local requester is notified in place; any other requester is sent a Feedback
            // message through its connection.
            if(c.Peer==ZNet.GetUID()){InventoryCompleted?.Invoke(c.Request,text);HaulerSelection.Feedback(c);if(text.Length>0&&!HaulerFilterPanel.Quiet(c.Request))Say(text);}
            else Send(network.GetPeer(c.Peer)?.m_rpc,Kind.Feedback,c);
        }
        private void RetrySelection(Command c)
        {
            // Only Link requests get a retry code; every other action returns without any
            // feedback.
            if(c.Action!=Action.Link)return;
            c.Data=new byte[]{LinkRetry};Feedback(c,"The Haulwright is still loading. Your chests will be linked in a moment.");
        }
        internal static void Say(string text)
        {
            if(Player.m_localPlayer)Player.m_localPlayer.Message(MessageHud.MessageType.Center,text);
        }
        private static bool Send(ZRpc rpc,Kind kind,Command c)
        {
            // Returns false without sending when the connection is missing or closed, which
            // Dispatch uses to drop the pending entry.
            if(rpc==null||!rpc.IsConnected())return false;
            rpc.Invoke(RpcName,Pack(kind,c));
            return true;
        }
        private static ZPackage Pack(Kind kind,Command c)
        {
            ZPackage p=new ZPackage();
            // The field order here must match Read exactly, because Read requires the whole
            // package to be consumed.
            p.Write(1);p.Write((int)kind);HaulerState.WriteGuid(p,c.Request);HaulerState.WriteGuid(p,c.Session);HaulerState.WriteGuid(p,c.WorkerToken);
            p.Write(c.Subject);p.Write(c.Record);p.Write(c.Target);p.Write(c.Worker);p.Write(c.Character);p.Write((int)c.Action);p.Write(c.Executor);p.Write(c.Revision);p.Write(c.SettingsRevision);
            p.Write(c.Peer);p.Write(c.Player);p.Write(c.Until);p.Write(c.Source);p.Write(c.Gone);p.Write(c.Index);p.Write(c.Amount);p.Write(c.X);p.Write(c.Y);p.Write(c.Data);p.Write(c.Feedback);
            return p;
        }
        private static bool Read(ZPackage p,out Kind kind,out Command c)
        {
            // Packages outside 180 to 530000 bytes are rejected before anything is parsed.
            kind=Kind.Pulse;c=null;if(p==null||p.Size()<180||p.Size()>530000)return false;
            try
            {
                p.SetPos(0);if(p.ReadInt()!=1)return false;
                kind=(Kind)p.ReadInt();
                Command command=new Command
                {Request=HaulerState.ReadGuid(p),Session=HaulerState.ReadGuid(p),WorkerToken=HaulerState.ReadGuid(p),Subject=p.ReadZDOID(),Record=p.ReadZDOID(),Target=p.ReadZDOID(),Worker=p.ReadZDOID(),Character=p.ReadZDOID(),Action=(Action)p.ReadInt(),
                 Executor=p.ReadLong(),Revision=p.ReadLong(),SettingsRevision=p.ReadLong(),Peer=p.ReadLong(),Player=p.ReadLong(),Until=p.ReadLong(),Source=p.ReadBool(),Gone=p.ReadBool(),Index=p.ReadInt(),
                 Amount=p.ReadInt(),X=p.ReadInt(),Y=p.ReadInt(),Data=FarmCargo.ReadBytes(p),Feedback=p.ReadString()};
                // Rejects trailing bytes and out-of-range values: Index from -1 to 14, X and Y
                // from 0 to 127, Amount at least 1, feedback up to 256 characters and data up to
                // 524288 bytes. A request id is required on everything but pulses.
                if(p.GetPos()!=p.Size()||(int)kind<0||(int)kind>(int)Kind.Map||(int)command.Action<0||(int)command.Action>(int)Action.Call||command.Revision<0||command.SettingsRevision<0||command.Index<-1||command.Index>14
                    ||command.Amount<1||command.X<0||command.X>127||command.Y<0||command.Y>127||command.Until<0||command.Until>DateTime.MaxValue.Ticks||command.Feedback.Length>256||command.Data.Length>524288||(kind!=Kind.Pulse&&command.Request==Guid.Empty))return false;
                c=command;
                return true;
            }
            catch(Exception e)when(e is System.IO.IOException||e is System.IO.InvalidDataException||e is ArgumentException||e is OverflowException)
            { return false; }
        }
        private void Clear()
        {
            // Unregisters the RPC before forgetting connections, so a later session cannot receive
            // messages through an old handler.
            foreach(ZRpc r in connections)r.Unregister(RpcName);
            connections.Clear();pending.Clear();waiting.Clear();nextPulse.Clear();nextUser.Clear();chestQueue.Clear();HaulerRange.Clear();
        }
        /// <summary>
        /// Stops the repeating Tick before clearing, so no tick runs against the emptied tables.
        /// </summary>
        private void OnDestroy(){CancelInvoke();Clear();if(Instance==this)Instance=null;}
    }
}
