/*
 * Lets a player feed one of twelve star foods to a tamed adult animal to raise its level by one. A
 * Harmony prefix on Tameable.UseItem catches these foods and passes them to Submit. Submit sends a
 * request to the server, which takes the sender's identity from the connection and forwards the
 * request to the animal's current owner. The owner validates, writes a Record into the animal's
 * ZDO and hands ownership to the feeder. The feeder's Tick then sees ownership arrive and runs
 * Complete. Complete moves the Record through its stages: take one serving, settle the inventory,
 * then raise the level. Each stage is saved first, so a retry with the same food resumes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Farming
{
    // Authority-safe live animal feeding. Animals are ZDOs: a different owner's
    // mesh can be unloaded and a remote ZDO edit can be overwritten. The instance owner
    // consumes one serving and upgrades once; an interrupted feeding can be resumed.
    internal sealed class FarmStarFood : MonoBehaviour
    {
        /// <summary>
        /// ZDO key holding the packed Record, which is the lasting progress of a feeding.
        /// </summary>
        internal const string Key = "fenvelor.boar.feeding.v1";
        private const string IdentityKey = "fenvelor.boar.identity.v1", Rpc = "Fenvelor.BoarFood.v1";
        /// <summary>
        /// Prefabs, Names and Recipes share one index, the food tier 0..11; Species and Stars
        /// derive the target from that index.
        /// </summary>
        internal static readonly string[] Prefabs = ["Fenvelor_ForagerMash", "Fenvelor_BogrootMash", "Fenvelor_FrostrootMash", "Fenvelor_HunterMorsel", "Fenvelor_FrostMorsel", "Fenvelor_MoonMorsel", "Fenvelor_PlainsMash", "Fenvelor_GoldenMash", "Fenvelor_MistMash", "Fenvelor_MeadowMash", "Fenvelor_ThistleMash", "Fenvelor_CloudpetalMash"];
        internal static readonly string[] Names = ["Forager's mash", "Honeyberry mash", "Midsummer mash", "Hunter's skewer", "Frost-cured haunch", "Moon feast", "Cloudberry mash", "Golden porridge", "Sheaf loaf", "Blueberry mash", "Thistle jam", "Greenwood feast"];
        internal static readonly (string Ingredient, int Amount)[][] Recipes = [
            [("Raspberry", 3), ("Mushroom", 2)], [("Honey", 2), ("Raspberry", 3)], [("Honey", 2), ("Raspberry", 3), ("Mushroom", 2), ("Dandelion", 3)],
            [("DeerMeat", 2), ("Onion", 2)], [("RawMeat", 3), ("FreezeGland", 1)], [("Sausages", 2), ("DeerMeat", 2), ("Onion", 3), ("FreezeGland", 1)],
            [("Barley", 4), ("Cloudberry", 3)], [("BarleyFlour", 4), ("Cloudberry", 3), ("Honey", 2)], [("Bread", 2), ("Barley", 4), ("Cloudberry", 5), ("Honey", 2)],
            [("Blueberries", 3), ("Mushroom", 2)], [("Blueberries", 4), ("Raspberry", 3), ("Thistle", 2)], [("QueensJam", 2), ("Mushroom", 3), ("Dandelion", 4), ("Honey", 2)]];
        /// <summary>
        /// Boar and Deer foods start at 1, Wolf at 3 and Lox at 4, plus the star count. Examples:
        /// food 4 (Frost-cured haunch) gives 3 + 1 = 4, and food 7 gives 1 + 1 = 2.
        /// </summary>
        internal static int CauldronLevel(int food) => (food < 3 || food >= 9 ? 1 : food < 6 ? 3 : 4) + Stars(food);
        /// <summary>
        /// Tiers come in groups of three per species, and the position within the group is the star
        /// count the animal must have. Example: tier 5 is Wolf with 2 stars.
        /// </summary>
        internal static int Stars(int food) => food % 3; internal static string Species(int food) => food < 3 ? "Boar" : food < 6 ? "Wolf" : food < 9 ? "Lox" : "Deer";
        /// <summary>
        /// True while a record blocks other use of the animal. That covers an unreadable record,
        /// stage 1 or 2, or stage 0 before its deadline, and stage 0 with no network at all.
        /// Completed (3) and Cancelled (4) records do not block.
        /// </summary>
        internal static bool Pending(ZDO animal)
        {
            byte[] packed = animal?.GetByteArray(Key);
            if (packed == null) return false;
            FarmStarFood.Record r = FarmStarFood.Record.Read(packed);
            return r == null || r.Stage > 0 && r.Stage < 3 || r.Stage == 0 && (!ZNet.instance || r.Until >= ZNet.instance.GetTime().Ticks);
        }
        /// <summary>
        /// Only a feeding that has not yet taken food is cancelled. Once food is taken, the record
        /// stays resumable.
        /// </summary>
        private static void CancelUncharged(ZDO animal, FarmStarFood.Record record)
        {
            if (record.Stage == 0) { record.Stage = (int)FarmStarFood.Result.Cancelled; animal.Set(Key, record.Pack()); }
        }
        private static HarmonyLib.Harmony patches;
        internal static void StartPatches()
        {
            patches = new HarmonyLib.Harmony("com.example.fenvelor.boar.food");
            patches.Patch(AccessTools.Method(typeof(Tameable), nameof(Tameable.UseItem)), new HarmonyMethod(typeof(FarmStarFood), nameof(Use)));
        }
        internal static void StopPatches() { patches?.UnpatchSelf(); patches = null; }
        /// <summary>
        /// Returns a player-facing reason, or null when feeding may go ahead. The animal's level
        /// must be stars + 1 (level 1 has no stars). allowCompleted also accepts stars + 2, so a
        /// resumed feeding whose level was already raised still passes. Example: tier 1 needs a
        /// level 2 boar, or level 3 when resuming.
        /// </summary>
        internal static string Validate(Character boar, Player player, int tier, bool allowCompleted = false)
        {
            if (tier < 0 || tier >= Prefabs.Length) return "Unknown star food"; string species = Species(tier).ToLowerInvariant();
            if (!boar || !player || player.IsDead() || boar.IsDead() || boar.GetHealth() <= 0f) return "Look at a living " + species;
            ZNetView view = boar.GetComponent<ZNetView>();
            // The ZDO prefab hash must match the species name, and an animal with a Growup
            // component counts as not adult.
            if (!view || !view.IsValid() || view.GetZDO().GetPrefab() != Species(tier).GetStableHashCode() || boar.GetComponent<Growup>()) return "Use this food on an adult " + species;
            // Harvest owns the target once it is selected, so feeding it is
            // refused politely instead of racing the harvest.
            if (!string.IsNullOrEmpty(view.GetZDO().GetString("fenvelor.harvest.captured.v1"))) return "This " + species + " is about to be harvested. Pick another one";
            if (!boar.IsTamed()) return "Tame the " + species + " first";
            // 36 is 6 squared, which avoids a square root.
            if ((boar.transform.position - player.transform.position).sqrMagnitude > 36f) return "Get within 6 m of the " + species;
            if (!FarmSettingsNetwork.HasAccess(boar.transform.position, player.GetPlayerID())) return "A ward you can't use protects this " + species;
            if (boar.GetLevel() != Stars(tier) + 1 && (!allowCompleted || boar.GetLevel() != Stars(tier) + 2)) return "This food only works on a " + species + " with " + (Stars(tier) == 0 ? "no stars" : Stars(tier) == 1 ? "1 star" : Stars(tier) + " stars");
            return null;
        }
        /// <summary>
        /// Returning false skips the original UseItem, and __result = true reports the item as
        /// handled. Non-star items return true and run normally. Star food used by anyone other
        /// than the local player is swallowed without effect.
        /// </summary>
        private static bool Use(Tameable __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            int tier = __1?.m_dropPrefab ? Array.IndexOf(Prefabs, __1.m_dropPrefab.name) : -1;
            if (tier < 0) return true;
            __result = true;
            if (__0 != Player.m_localPlayer || !Instance) return false;
            Instance.Submit(__instance.GetComponent<Character>(), Player.m_localPlayer, tier); return false;
        }
        internal static FarmStarFood Instance;
        /// <summary>
        /// connections records each peer RPC on which the handler is registered, and only these
        /// senders are heard. pending is the server's table of forwarded requests by request id.
        /// </summary>
        private readonly HashSet<ZRpc> connections = new();
        private readonly Dictionary<Guid, Command> pending = new();
        private ZNet network;
        /// <summary>
        /// The single feeding this client is waiting to complete, with its wall-clock give-up time.
        /// </summary>
        private Command local;
        private float localUntil;
        /// <summary>
        /// Tick runs four times a second for the lifetime of this component.
        /// </summary>
        private void Awake() { Instance = this; InvokeRepeating(nameof(Tick), 0f, 0.25f); }
        private void Tick()
        {
            // A new or lost ZNet instance discards all registrations and pending state from the
            // previous session.
            if (network != ZNet.instance) { Clear(); network = ZNet.instance; }
            if (!network) return;
            foreach (ZNetPeer peer in network.GetPeers().Where(p => p.IsReady()))
                if (connections.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(Rpc, Receive);
            // Server-side requests expire by network time, 10 seconds after Accept.
            foreach (Guid request in pending.Where(p => p.Value.Until < network.GetTime().Ticks).Select(p => p.Key).ToArray()) pending.Remove(request);
            // Finish after the timed host authorization's owner transfer. On a
            // dedicated host, only the authorized owner's live mesh may finish.
            if (local != null)
            {
                Character live = FarmRecoveryRecord.Instance<Character>(ZDOMan.instance?.GetZDO(local.Target));
                ZNetView view = live ? live.GetComponent<ZNetView>() : null;
                if (view && view.IsValid() && view.IsOwner()) Complete(live);
                // The 12 second client limit is independent of the server's 10 second one. After
                // it, only the local wait is dropped; the record remains for a later retry.
                if (local != null && Time.unscaledTime > localUntil) { Say("The feeding didn't finish. Use the same food on this animal again to finish it"); local = null; }
            }
        }
        private void Submit(Character boar, Player player, int tier)
        {
            // Tick is called first so the network and expired state are current before checking
            // for an ongoing feeding.
            Tick(); if (!network || local != null) { Say("Already feeding an animal. Wait a moment"); return; }
            // The looked-at animal's record is the recovery authority; carried food
            // cannot create a fresh upgrade while a prior operation remains.
            FarmStarFood.Record resumable = boar ? FarmStarFood.Record.Read(boar.GetComponent<ZNetView>()?.GetZDO()?.GetByteArray(FarmStarFood.Key)) : null;
            // Resuming needs the same player and tier and a stage below Completed; Cancelled
            // records (4) start fresh. A resumed request reuses the record's operation id, which
            // Handoff checks to recognise the resume.
            bool resume = resumable != null && resumable.Stage < 3 && resumable.Player == player.GetPlayerID() && resumable.Tier == tier;
            string why = Validate(boar, player, tier, resume); if (why != null) { Say(why + ". No food was used."); return; }
            local = new() { Request = resume ? resumable.Operation : Guid.NewGuid(), Target = boar.GetZDOID(), Tier = tier };
            // The host feeds its own request straight into Accept, and a client sends it to the
            // server.
            localUntil = Time.unscaledTime + 12f; if (network.IsServer()) Accept(null, local); else Send(network.GetServerPeer()?.m_rpc, local);
        }
        /// <summary>
        /// Kinds: 0 request to server, 1 server to animal owner, 2 owner's answer to server, 3
        /// server's final reply to the feeder.
        /// </summary>
        private void Receive(ZRpc sender, ZPackage bytes)
        {
            Command c = FarmStarFood.Command.Read(bytes); if (c == null || !network || !connections.Contains(sender)) return;
            if (network.IsServer())
            {
                if (c.Kind == 0) Accept(sender, c);
                else if (c.Kind == 2 && pending.TryGetValue(c.Request, out Command command) && network.GetPeer(sender)?.m_uid == command.Owner && c.Target == command.Target)
                { pending.Remove(c.Request); c.Kind = 3; Reply(command.Peer, c); }
            }
            else if (sender == network.GetServerPeer()?.m_rpc)
            {
                if (c.Kind == 1) Handoff(c); else if (c.Kind == 3) LocalReply(c);
            }
        }
        /// <summary>
        /// A null sender means the host's own player. The identity fields from the packet are
        /// overwritten from the connection, then checked against the player's ZDO owner and player
        /// id.
        /// </summary>
        private void Accept(ZRpc sender, Command c)
        {
            ZNetPeer peer = sender == null ? null : network.GetPeer(sender);
            Player player = sender == null ? Player.m_localPlayer : null;
            c.Peer = peer != null ? peer.m_uid : player ? ZNet.GetUID() : 0;
            c.Player = peer != null ? PeerIdentity.Player(peer) : player ? player.GetPlayerID() : 0;
            c.Character = peer != null ? peer.m_characterID : player ? player.GetZDOID() : ZDOID.None;
            ZDO target = ZDOMan.instance?.GetZDO(c.Target), playerZDO = ZDOMan.instance?.GetZDO(c.Character);
            if (c.Peer == 0 || c.Player == 0 || target == null || playerZDO == null || playerZDO.GetOwner() != c.Peer || playerZDO.GetLong(ZDOVars.s_playerID) != c.Player) return;
            // At most 64 requests are forwarded at once, and only one per animal.
            if (pending.Count >= 64 || pending.Values.Any(p => p.Target == c.Target))
            {
                c.Kind = 3; c.Reason = "Someone is already feeding this animal. Wait and try again"; Reply(c.Peer, c); return;
            }
            // The deadline is 10 seconds of network time from here, and it is carried through to
            // the record's stage 0.
            c.Owner = target.GetOwner(); c.Until = network.GetTime().AddSeconds(10).Ticks; c.Kind = 1; pending[c.Request] = c;
            if (c.Owner == ZNet.GetUID()) Handoff(c);
            else Send(network.GetPeer(c.Owner)?.m_rpc, c);
        }
        private void Handoff(Command c)
        {
            Character boar = FarmRecoveryRecord.Instance<Character>(ZDOMan.instance?.GetZDO(c.Target));
            Player player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance?.GetZDO(c.Character));
            // The default reason is a refusal, and an empty reason is set only once the record is
            // written.
            c.Kind = 2; c.Reason = "This animal isn't ready yet. No food was used. Try again in a moment";
            if (boar && boar.GetOwner() == ZNet.GetUID() && player && player.GetOwner() == c.Peer && player.GetPlayerID() == c.Player && c.Until >= network.GetTime().Ticks)
            {
                ZDO target = boar.GetComponent<ZNetView>().GetZDO();
                byte[] data = target.GetByteArray(Key);
                FarmStarFood.Record r = FarmStarFood.Record.Read(data);
                // Resuming needs the same operation, player and tier, and a record not cancelled.
                // Another player's unfinished stage 1 or 2 is refused, while an old stage 0 is
                // overwritten.
                bool resume = r != null && r.Operation == c.Request && r.Player == c.Player && r.Tier == c.Tier && r.Stage != (int)Result.Cancelled;
                string why = Validate(boar, player, c.Tier, resume);
                if (why != null) c.Reason = why;
                else if (data != null && r == null) c.Reason = "This animal's feeding can't be read right now. No food was used";
                else if (r != null && r.Stage is > 0 and < 3 && !resume) c.Reason = "Another player's feeding of this animal isn't finished. They need to use the same food on it again";
                else
                {
                    if (!resume)
                    {
                        // The animal gets a lasting GUID once, which later serves as the worker id
                        // when the inventory exchange is settled.
                        if (!FarmStorage.Identity(target, IdentityKey, out Guid animal)) { animal = Guid.NewGuid(); target.Set(IdentityKey, animal.ToString("N")); }
                        r = new() { Operation = c.Request, Animal = animal, Player = c.Player, Tier = c.Tier, Health = boar.GetHealth() / boar.GetMaxHealth() };
                    }
                    if (r.Stage == 0) r.Until = c.Until;
                    target.Set(Key, r.Pack()); c.Reason = "";
                    // The ZDO is force-sent before ownership moves to the feeder, so the feeder
                    // has the new record when it takes over.
                    if (c.Peer != ZNet.GetUID()) { ZDOMan.instance.ForceSendZDO(c.Peer, target.m_uid); target.SetOwner(c.Peer); }
                }
            }
            // On the server the answer ends the pending entry and goes to the feeder as Kind 3.
            // Other owners answer the server with Kind 2.
            if (network.IsServer()) { pending.Remove(c.Request); c.Kind = 3; Reply(c.Peer, c); }
            else Send(network.GetServerPeer()?.m_rpc, c);
        }
        private void Reply(long peer, Command c)
        {
            if (peer == ZNet.GetUID()) LocalReply(c); else Send(network.GetPeer(peer)?.m_rpc, c);
        }
        private void LocalReply(Command c)
        {
            if (local == null || local.Request != c.Request) return;
            // An empty reason is success and keeps local set; Tick finishes the feeding once
            // ownership arrives.
            if (c.Reason.Length > 0) { Say(c.Reason); local = null; }
        }
        private void Complete(Character boar)
        {
            Player player = Player.m_localPlayer;
            ZDO persisted = boar.GetComponent<ZNetView>().GetZDO();
            FarmStarFood.Record record = FarmStarFood.Record.Read(persisted.GetByteArray(Key));
            // Only a record created for this client's current request and player is advanced.
            if (record == null || record.Operation != local.Request || !player || record.Player != player.GetPlayerID()) return;
            try
            {
                // From stage 1 on, the level check accepts stars + 2. A failure cancels only stage
                // 0; otherwise the message asks for a retry to finish.
                string why = Validate(boar, player, record.Tier, record.Stage >= (int)Result.Partial); if (why != null) { CancelUncharged(persisted, record); Say(why + (record.Stage == (int)Result.Cancelled ? ". No food was used." : ". Then use the same food on it again to finish feeding.")); local = null; return; }
                if (record.Stage == 0)
                {
                    if (record.Until < network.GetTime().Ticks) { CancelUncharged(persisted, record); Say("The feeding took too long. No food was used. Try again"); local = null; return; }
                    Inventory before = player.GetInventory();
                    // The first unequipped stack of the matching food supplies the one serving.
                    ItemDrop.ItemData consumed = before.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == Prefabs[record.Tier] && i.m_stack > 0 && !i.m_equipped);
                    if (consumed == null) { CancelUncharged(persisted, record); Say("You need one serving of " + Names[record.Tier] + " in your inventory"); local = null; return; }
                    Inventory after = FarmCargo.CopyInventory(before);
                    // The copy is changed at the same grid position, and a stack of 1 leaves the
                    // copy without that item.
                    ItemDrop.ItemData equal = after.GetItemAt(consumed.m_gridPos.x, consumed.m_gridPos.y); if (--equal.m_stack == 0) after.GetAllItems().Remove(equal);
                    record.Before = FarmCargo.Pack(before.GetAllItems()); record.After = FarmCargo.Pack(after.GetAllItems()); record.Health = boar.GetHealth() / boar.GetMaxHealth(); record.Stage = 1;
                    // Persist the receipt first: an interrupt between the two record writes
                    // sends no transaction, which the durable exchange then restores.
                    persisted.Set(Key, record.Pack());
                }
                if (record.Stage == 1)
                {
                    // SettleExchange moves the real inventory from Before to After. On failure the
                    // record stays at stage 1, so using the food again retries only this step.
                    if (!FarmWorkerInventory.SettleExchange(new() { Worker = record.Animal, Operation = record.Operation, InventoryPlayer = record.Player, Phase = FarmHarvestState.Step.Exchanging, Before = record.Before, After = record.After }, player.GetInventory(), player.m_customData, true)) { Say("Taking the food didn't finish. Use the same food on the animal again to finish"); local = null; return; }
                    record.Stage = 2; persisted.Set(Key, record.Pack());
                }
                if (record.Stage == 2)
                {
                    if (boar.IsDead() || boar.GetHealth() <= 0f) { local = null; return; }
                    // The level is raised only if it is still the old one. An interrupted earlier
                    // attempt that already raised it passes the next check without another raise.
                    if (boar.GetLevel() == Stars(record.Tier) + 1) boar.SetLevel(Stars(record.Tier) + 2);
                    if (boar.GetLevel() != Stars(record.Tier) + 2) { Say("The animal's stars changed while feeding. Use the same food on it again to finish"); local = null; return; }
                    if (boar.IsDead() || boar.GetHealth() <= 0f) { local = null; return; }
                    // The health fraction is restored at the new maximum. For example, 150 of 300
                    // recorded as 0.5 becomes half of whatever the new maximum is.
                    boar.SetHealth(boar.GetMaxHealth() * record.Health);
                    // The inventory snapshots are emptied once the feeding is complete.
                    record.Stage = (int)Result.Completed; record.Before = record.After = [];
                    persisted.Set(Key, record.Pack());
                }
                // Example: tier 1 reports "Boar upgraded to 2 stars".
                Say(Species(record.Tier) + " upgraded to " + (Stars(record.Tier) + 1) + " stars. One serving used."); local = null;
            }
            catch (Exception exception) { Say("The feeding was interrupted. Use the same food on the animal again to finish it"); Jotunn.Logger.LogError("Boar feeding retained: " + exception); local = null; }
        }
        private static void Send(ZRpc rpc, Command c) { if (rpc != null && rpc.IsConnected()) rpc.Invoke(Rpc, c.Pack()); }
        private static void Say(string value) { if (MessageHud.instance) FarmCommandWand.Say(value); }
        /// <summary>
        /// Unregisters the handler on each known peer and forgets all client and server state.
        /// </summary>
        private void Clear() { foreach (ZRpc rpc in connections) rpc.Unregister(Rpc); connections.Clear(); pending.Clear(); local = null; }
        private void OnDestroy() { CancelInvoke(); Clear(); if (Instance == this) Instance = null; }
        private sealed class Command
        {
            internal int Kind, Tier; internal Guid Request; internal ZDOID Target, Character; internal long Peer, Player, Owner, Until; internal string Reason = "";
            /// <summary>
            /// Layout: format version 1, then the fields in the order Read expects.
            /// </summary>
            internal ZPackage Pack() { ZPackage p = new(); p.Write(1); p.Write(Kind); p.Write(Tier); p.Write(Request.ToByteArray()); p.Write(Target); p.Write(Character); p.Write(Peer); p.Write(Player); p.Write(Owner); p.Write(Until); p.Write(Reason); return p; }
            internal static Command Read(ZPackage p)
            {
                // A packet is rejected if it is over 1024 bytes, has another version or trailing
                // bytes, or carries an out-of-range kind or tier, an empty request id or no
                // target.
                try { if (p == null || p.Size() > 1024 || p.ReadInt() != 1) return null; Command c = new() { Kind = p.ReadInt(), Tier = p.ReadInt(), Request = FarmHarvestState.ReadGuid(p), Target = p.ReadZDOID(), Character = p.ReadZDOID(), Peer = p.ReadLong(), Player = p.ReadLong(), Owner = p.ReadLong(), Until = p.ReadLong(), Reason = p.ReadString() }; return p.GetPos() == p.Size() && c.Kind is >= 0 and <= 3 && c.Tier >= 0 && c.Tier < Prefabs.Length && c.Request != Guid.Empty && c.Target != ZDOID.None ? c : null; }
                catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException) { return null; }
            }
        }
        /// <summary>
        /// Values 0..4 are the stored Record.Stage: 0 food not yet taken, 1 inventory change
        /// recorded, 2 exchange settled, 3 finished, 4 cancelled.
        /// </summary>
        private enum Result { Ready, Partial, Exchanged, Completed, Cancelled }
        internal sealed class Record
        {
            internal Guid Operation, Animal; internal long Player, Until; internal int Tier, Stage; internal float Health; internal byte[] Before = [], After = [];
            internal byte[] Pack() { ZPackage p = new(); p.Write(1); p.Write(Operation.ToByteArray()); p.Write(Animal.ToByteArray()); p.Write(Player); p.Write(Tier); p.Write(Stage); p.Write(Health); p.Write(Before); p.Write(After); p.Write(Until); return p.GetArray(); }
            internal static Record Read(byte[] bytes)
            {
                // A packed record of fewer than 80 bytes cannot be valid, and the upper bound
                // allows two 16 MiB snapshots plus header.
                if (bytes == null || bytes.Length is > 33554432 + 100 or < 80) return null;
                // The health fraction must be in (0, 1], since Complete multiplies it by the new
                // maximum health. Any failed check returns null, and callers treat that as
                // unreadable rather than absent.
                try { ZPackage p = new(bytes); if (p.ReadInt() != 1) return null; Record r = new() { Operation = FarmHarvestState.ReadGuid(p), Animal = FarmHarvestState.ReadGuid(p), Player = p.ReadLong(), Tier = p.ReadInt(), Stage = p.ReadInt(), Health = p.ReadSingle(), Before = FarmCargo.ReadBytes(p), After = FarmCargo.ReadBytes(p), Until = p.ReadLong() }; return p.GetPos() == p.Size() && r.Operation != Guid.Empty && r.Animal != Guid.Empty && r.Player != 0 && r.Tier >= 0 && r.Tier < Prefabs.Length && r.Stage is >= 0 and <= 4 && r.Until >= 0 && r.Until <= DateTime.MaxValue.Ticks && r.Health is > 0f and <= 1f && r.Before.Length <= 16777216 && r.After.Length <= 16777216 ? r : null; }
                catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException) { return null; }
            }
        }
    }
}
