/*
 * Handles star-upgrade foods fed to tamed animals. Each food index encodes a species and a star
 * count, and one serving raises a matching adult by one star. A Harmony prefix on Tameable.UseItem
 * catches the food, and the feeding client sends a request to the server. The server forwards it
 * to the animal's ZDO owner, which writes a Record and gives ownership to the feeder. Once the
 * feeder owns the animal, Complete takes the food from the inventory and sets the level. Each step
 * is saved as the record's Stage, so a repeat use of the same food resumes an unfinished feeding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal sealed class FarmStarFood : MonoBehaviour
    {
        /// <summary>
        /// ZDO byte-array key holding the packed Record for the animal's current or last feeding.
        /// </summary>
        internal const string Key = "fenvelor.boar.feeding.v1";
        /// <summary>
        /// ZDO key holding the animal's persistent Guid as an "N" string, created on first feeding
        /// if FarmStorage.Identity finds none.
        /// </summary>
        private const string IdentityKey = "fenvelor.boar.identity.v1";
        private const string Rpc = "Fenvelor.BoarFood.v1";
        /// <summary>
        /// Index from which StandIn starts reading StandIns. It equals the count of entries in
        /// Prefabs, so any tier that passes validation gets null there.
        /// </summary>
        internal const int WithArt = 21;
        /// <summary>
        /// Prefabs, Names, Recipes and Levels are parallel arrays indexed by tier (food index
        /// 0..20), so their orders must stay aligned.
        /// </summary>
        internal static readonly string[] Prefabs = {
            "Fenvelor_ForagerMash", "Fenvelor_BogrootMash", "Fenvelor_FrostrootMash", "Fenvelor_HunterMorsel",
            "Fenvelor_FrostMorsel", "Fenvelor_MoonMorsel", "Fenvelor_PlainsMash", "Fenvelor_GoldenMash",
            "Fenvelor_MistMash", "Fenvelor_MeadowMash", "Fenvelor_ThistleMash", "Fenvelor_CloudpetalMash",
            "Fenvelor_ScratchGrain", "Fenvelor_PuffseedMeal", "Fenvelor_Seedcake", "Fenvelor_VineberryMash",
            "Fenvelor_SmokePuffHash", "Fenvelor_CinderFeast", "Fenvelor_LingonberryMash", "Fenvelor_LingonPorridge",
            "Fenvelor_MidwinterFeast" };
        internal static readonly string[] Names = {
            "Forager's mash", "Honeyberry mash", "Midsummer mash", "Hunter's skewer", "Frost-cured haunch",
            "Moon feast", "Cloudberry mash", "Golden porridge", "Sheaf loaf", "Blueberry mash", "Thistle jam",
            "Greenwood feast", "Scratch grain", "Puffseed meal", "Seedcake", "Vineberry mash", "Smoke-puff hash",
            "Cinder feast", "Lingonberry mash", "Lingon porridge", "Midwinter feast" };
        internal static readonly (string, int)[][] Recipes = {
            new[] { ("Raspberry", 3), ("Mushroom", 2) },
            new[] { ("Honey", 2), ("Raspberry", 3) },
            new[] { ("Honey", 2), ("Raspberry", 3), ("Mushroom", 2), ("Dandelion", 3) },
            new[] { ("DeerMeat", 2), ("Onion", 2) },
            new[] { ("RawMeat", 3), ("FreezeGland", 1) },
            new[] { ("Sausages", 2), ("DeerMeat", 2), ("Onion", 3), ("FreezeGland", 1) },
            new[] { ("Barley", 4), ("Cloudberry", 3) },
            new[] { ("BarleyFlour", 4), ("Cloudberry", 3), ("Honey", 2) },
            new[] { ("Bread", 2), ("Barley", 4), ("Cloudberry", 5), ("Honey", 2) },
            new[] { ("Blueberries", 3), ("Mushroom", 2) },
            new[] { ("Blueberries", 4), ("Raspberry", 3), ("Thistle", 2) },
            new[] { ("QueensJam", 2), ("Mushroom", 3), ("Dandelion", 4), ("Honey", 2) },
            new[] { ("Barley", 4), ("Dandelion", 3) },
            new[] { ("BarleyFlour", 4), ("MushroomJotunPuffs", 2), ("CarrotSeeds", 3) },
            new[] { ("BarleyFlour", 4), ("Vineberry", 2), ("TurnipSeeds", 3), ("Dandelion", 3) },
            new[] { ("Vineberry", 3), ("Fiddleheadfern", 2) },
            new[] { ("Vineberry", 4), ("MushroomSmokePuff", 3), ("Fiddleheadfern", 2) },
            new[] { ("ScorchingMedley", 2), ("Vineberry", 4), ("MushroomSmokePuff", 3), ("Lingonberry", 2) },
            new[] { ("Lingonberry", 3), ("Kale", 2) },
            new[] { ("Oat", 4), ("Lingonberry", 4), ("Kale", 2) },
            new[] { ("OatmealLingonberryJam", 2), ("Lingonberry", 5), ("Poteitr", 3), ("Kale", 3) } };
        /// <summary>
        /// Cauldron level per tier, returned by CauldronLevel.
        /// </summary>
        private static readonly int[] Levels = { 1, 2, 3, 3, 4, 5, 4, 5, 6, 1, 2, 3, 4, 5, 6, 5, 6, 7, 6, 7, 7 };
        /// <summary>
        /// Three consecutive tiers share one species: Species divides the tier by 3 and Stars takes
        /// the remainder, so 21 tiers cover these seven species.
        /// </summary>
        private static readonly string[] SpeciesOrder = { "Boar", "Wolf", "Lox", "Deer", "Hen", "Asksvin", "Moose" };
        internal static readonly string[] StandIns = Array.Empty<string>();
        private static Harmony patches;
        private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
        /// <summary>
        /// Server-side table of forwarded requests keyed by request id. Tick drops entries whose
        /// Until has passed, and Accept caps it at 64.
        /// </summary>
        private readonly Dictionary<Guid, Command> pending = new Dictionary<Guid, Command>();
        internal static FarmStarFood Instance;
        private ZNet network;
        /// <summary>
        /// The local player's single in-flight feeding; Submit refuses a second one until this is
        /// cleared.
        /// </summary>
        private Command local;
        /// <summary>
        /// Unscaled-time deadline for the local command, 12 s after Submit.
        /// </summary>
        private float localUntil;
        internal static int CauldronLevel(int food) => Levels[food];
        /// <summary>
        /// Example: tier 4 gives Stars 1 and Species "Wolf", so the food targets a wolf at level 2
        /// and raises it to level 3.
        /// </summary>
        internal static int Stars(int food) => food % 3;
        internal static string Species(int food) => SpeciesOrder[food / 3];
        internal static string StandIn(int food) => food >= WithArt ? StandIns[food - WithArt] : null;
        /// <summary>
        /// Treats the animal as busy when its record can't be parsed, is at stage 1 or 2, or is at
        /// stage 0 with an unexpired Until. Without a ZNet the Until check is skipped and a stage-0
        /// record counts as busy.
        /// </summary>
        internal static bool Pending(ZDO animal)
        {
            byte[] row = animal?.GetByteArray(Key);
            if (row == null) return false;
            Record record = Record.Read(row);
            return record == null ||
                (record.Stage > 0 && record.Stage < 3) ||
                record.Stage == 0 && (!(bool)ZNet.instance || record.Until >= ZNet.instance.GetTime().Ticks);
        }
        /// <summary>
        /// Only a stage-0 record, where no food has been taken yet, is marked cancelled (stage 4).
        /// Later stages keep their state so a repeat use can finish them.
        /// </summary>
        private static void CancelUncharged(ZDO animal, Record record)
        {
            if (record.Stage == 0)
            {
                record.Stage = 4;
                animal.Set(Key, record.Pack());
            }
        }
        internal static void StartPatches()
        {
            patches = new Harmony("com.calnotro.fenvelor.boar.food");
            patches.Patch(AccessTools.Method(typeof(Tameable), nameof(Tameable.UseItem)), prefix: new HarmonyMethod(typeof(FarmStarFood), nameof(Use)));
        }
        internal static void StopPatches()
        {
            patches?.UnpatchSelf();
            patches = null;
        }
        /// <summary>
        /// Returns null when feeding may go ahead, otherwise a message. Checks run in order: tier
        /// range, alive, adult of the tier's species, not marked for harvest, tamed, within 6 m,
        /// ward access, then star level. With allowCompleted, a level one higher is also accepted,
        /// because a resumed feeding may already have raised the level.
        /// </summary>
        internal static string Validate(Character boar, Player player, int tier, bool allowCompleted = false)
        {
            if (tier < 0 || tier >= Prefabs.Length) return "Unknown star food";
            string animal = Species(tier).ToLowerInvariant();
            if (!boar || !player || player.IsDead() || boar.IsDead() || boar.GetHealth() <= 0f) return "Look at a living " + animal;
            ZNetView view = boar.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || view.GetZDO().GetPrefab() != Species(tier).GetStableHashCode() || boar.GetComponent<Growup>())
                return "Use this food on an adult " + animal;
            string lifecycle = view.GetZDO().GetString("fenvelor.harvest.captured.v1");
            if (!string.IsNullOrEmpty(lifecycle)) return "This " + animal + " is about to be harvested. Pick another one";
            if (!boar.IsTamed()) return "Tame the " + animal + " first";
            if ((boar.transform.position - player.transform.position).sqrMagnitude > 6f * 6f) return "Get within 6 m of the " + animal;
            if (!FarmSettingsNetwork.HasAccess(boar.transform.position, player.GetPlayerID())) return "A ward you can't use protects this " + animal;
            if (boar.GetLevel() != Stars(tier) + 1 && (!allowCompleted || boar.GetLevel() != Stars(tier) + 2))
                return "This food only works on a " + animal + " with " + (Stars(tier) == 0 ? "no stars" : Stars(tier) == 1 ? "1 star" : Stars(tier) + " stars");
            return null;
        }
        /// <summary>
        /// Harmony prefix. Returning true lets the original UseItem run for any item that isn't a
        /// star food. For star foods it reports the use as handled and skips the original, and only
        /// the local player's use starts a Submit.
        /// </summary>
        private static bool Use(Tameable __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            int tier = __1?.m_dropPrefab ? Array.IndexOf(Prefabs, __1.m_dropPrefab.name) : -1;
            if (tier < 0) return true;
            __result = true;
            if (__0 != Player.m_localPlayer || !Instance) return false;
            Instance.Submit(__instance.GetComponent<Character>(), Player.m_localPlayer, tier);
            return false;
        }
        /// <summary>
        /// Tick runs every 0.25 s for the life of the component.
        /// </summary>
        void Awake() { Instance = this; InvokeRepeating(nameof(Tick), 0, .25f); }
        void Tick()
        {
            // A new or lost ZNet instance drops all registrations, pending commands and the local
            // command, since they belong to the old session.
            if (network != ZNet.instance) { Clear(); network = ZNet.instance; }
            if (!network) return;
            // Registers the RPC once per ready peer connection. The connections set both prevents
            // double registration and is how Receive checks that a sender is known.
            foreach (ZNetPeer peer in network.GetPeers().Where(p => p.IsReady()))
                if (connections.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(Rpc, Receive);
            foreach (Guid key in pending.Where(p => p.Value.Until < network.GetTime().Ticks).Select(p => p.Key).ToArray()) pending.Remove(key);
            if (local != null)
            {
                Character boar = FarmRecoveryRecord.Instance<Character>(ZDOMan.instance?.GetZDO(local.Target));
                ZNetView view = boar ? boar.GetComponent<ZNetView>() : null;
                // Becoming owner of the animal's ZDO is the handoff signal: Handoff transfers
                // ownership after writing the record, and Complete then runs on this client.
                if (view && view.IsValid() && view.IsOwner()) Complete(boar);
                if (local != null && Time.unscaledTime > localUntil)
                {
                    Say("The feeding didn't finish. Use the same food on this animal again to finish it");
                    local = null;
                }
            }
        }
        /// <summary>
        /// Calls Tick first so the network and the local timeout are current before checking for a
        /// busy command. Reusing the existing record's Operation lets a repeat use of the same food
        /// by the same player resume an unfinished feeding instead of starting a new one.
        /// </summary>
        private void Submit(Character boar, Player player, int tier)
        {
            Tick();
            if (!network || local != null) { Say("Already feeding an animal. Wait a moment"); return; }
            Record existing = boar ? Record.Read(boar.GetComponent<ZNetView>()?.GetZDO()?.GetByteArray(Key)) : null;
            bool same = existing != null && existing.Stage < 3 && existing.Player == player.GetPlayerID() && existing.Tier == tier;
            string reject = Validate(boar, player, tier, same);
            if (reject != null) { Say(reject + ". No food was used."); return; }
            local = new Command { Request = same ? existing.Operation : Guid.NewGuid(), Target = boar.GetZDOID(), Tier = tier };
            localUntil = Time.unscaledTime + 12f;
            // On a host the request skips the network and goes straight to Accept with a null
            // sender.
            if (network.IsServer()) Accept(null, local); else Send(network.GetServerPeer()?.m_rpc, local);
        }
        /// <summary>
        /// Message kinds: 0 request to server, 1 server to animal owner, 2 owner's result back to
        /// server, 3 server's final reply to the requester. The server accepts kind 2 only from the
        /// owner it recorded and for the same target.
        /// </summary>
        private void Receive(ZRpc sender, ZPackage bytes)
        {
            Command c = Command.Read(bytes);
            if (c == null || !network || !connections.Contains(sender)) return;
            if (network.IsServer())
            {
                if (c.Kind == 0) Accept(sender, c);
                else if (c.Kind == 2 && pending.TryGetValue(c.Request, out Command held)
                    && network.GetPeer(sender)?.m_uid == held.Owner && c.Target == held.Target)
                {
                    pending.Remove(c.Request);
                    c.Kind = 3;
                    Reply(held.Peer, c);
                }
            }
            else if (sender == network.GetServerPeer()?.m_rpc)
            {
                // Clients accept kinds 1 and 3 only when they come from the server connection.
                if (c.Kind == 1) Handoff(c);
                else if (c.Kind == 3) LocalReply(c);
            }
        }
        /// <summary>
        /// Peer, player id and character are rebuilt from the connection, or from the local player
        /// when sender is null, so those fields in the received package are overwritten. The
        /// request is dropped silently unless the sender's character ZDO is owned by that peer and
        /// carries that player id.
        /// </summary>
        private void Accept(ZRpc sender, Command c)
        {
            ZNetPeer peer = sender == null ? null : network.GetPeer(sender);
            Player localPlayer = sender == null ? Player.m_localPlayer : null;
            c.Peer = peer?.m_uid ?? (localPlayer ? ZNet.GetUID() : 0L);
            c.Player = peer != null ? PeerIdentity.Player(peer) : localPlayer ? localPlayer.GetPlayerID() : 0L;
            c.Character = peer?.m_characterID ?? (localPlayer ? localPlayer.GetZDOID() : ZDOID.None);
            ZDO zdo = ZDOMan.instance?.GetZDO(c.Target);
            ZDO worker = ZDOMan.instance?.GetZDO(c.Character);
            if (c.Peer == 0 || c.Player == 0 || zdo == null || worker == null || worker.GetOwner() != c.Peer || worker.GetLong(ZDOVars.s_playerID) != c.Player) return;
            // Only one pending feeding per animal is allowed, and at most 64 in total.
            if (pending.Count >= 64 || pending.Values.Any(p => p.Target == c.Target))
            {
                c.Kind = 3; c.Reason = "Someone is already feeding this animal. Wait and try again"; Reply(c.Peer, c); return;
            }
            // The command gets a 10 s deadline and is sent to whoever owns the animal's ZDO, or
            // handled here if that is this peer.
            c.Owner = zdo.GetOwner(); c.Until = network.GetTime().AddSeconds(10).Ticks; c.Kind = 1; pending[c.Request] = c;
            if (c.Owner == ZNet.GetUID()) Handoff(c); else Send(network.GetPeer(c.Owner)?.m_rpc, c);
        }
        /// <summary>
        /// Runs on the animal's owner. It starts with a failure reason and clears Reason to "" only
        /// when a record is written. The checks confirm this peer still owns the animal, the player
        /// object matches the requester, and the deadline hasn't passed.
        /// </summary>
        private void Handoff(Command c)
        {
            Character boar = FarmRecoveryRecord.Instance<Character>(ZDOMan.instance?.GetZDO(c.Target));
            Player player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance?.GetZDO(c.Character));
            c.Kind = 2; c.Reason = "This animal isn't ready yet. No food was used. Try again in a moment";
            if (boar && boar.GetOwner() == ZNet.GetUID() && player && player.GetOwner() == c.Peer && player.GetPlayerID() == c.Player && c.Until >= network.GetTime().Ticks)
            {
                ZDO zdo = boar.GetComponent<ZNetView>().GetZDO();
                byte[] row = zdo.GetByteArray(Key);
                Record record = Record.Read(row);
                // A record counts as the same feeding only with matching operation, player and
                // tier and not cancelled, which lets Validate accept the already-raised level.
                bool same = record != null && record.Operation == c.Request && record.Player == c.Player && record.Tier == c.Tier && record.Stage != 4;
                string reject = Validate(boar, player, c.Tier, same);
                if (reject != null) c.Reason = reject;
                else if (row != null && record == null) c.Reason = "This animal's feeding can't be read right now. No food was used";
                else if (record != null && record.Stage > 0 && record.Stage < 3 && !same)
                    c.Reason = "Another player's feeding of this animal isn't finished. They need to use the same food on it again";
                else
                {
                    if (!same)
                    {
                        // The animal id is kept across feedings so Settle can use it as the worker
                        // for the inventory exchange.
                        if (!FarmStorage.Identity(zdo, IdentityKey, out Guid animal)) { animal = Guid.NewGuid(); zdo.Set(IdentityKey, animal.ToString("N")); }
                        record = new Record { Operation = c.Request, Animal = animal, Player = c.Player, Tier = c.Tier, Health = boar.GetHealth() / boar.GetMaxHealth() };
                    }
                    // The deadline is refreshed only for a stage-0 record, since later stages have
                    // already charged or planned the food.
                    if (record.Stage == 0) record.Until = c.Until;
                    zdo.Set(Key, record.Pack()); c.Reason = "";
                    // The ZDO is sent to the requester before ownership moves to it, so the
                    // requester has the record when Tick sees it is owner.
                    if (c.Peer != ZNet.GetUID()) { ZDOMan.instance.ForceSendZDO(c.Peer, zdo.m_uid); zdo.SetOwner(c.Peer); }
                }
            }
            // On a host the reply goes out directly as kind 3. A client owner returns kind 2 to
            // the server, which forwards it as kind 3.
            if (network.IsServer()) { pending.Remove(c.Request); c.Kind = 3; Reply(c.Peer, c); }
            else Send(network.GetServerPeer()?.m_rpc, c);
        }
        private void Reply(long peer, Command c)
        { if (peer == ZNet.GetUID()) LocalReply(c); else Send(network.GetPeer(peer)?.m_rpc, c); }
        private void LocalReply(Command c)
        { if (local == null || local.Request != c.Request) return; if (c.Reason.Length > 0) { Say(c.Reason); local = null; } }

        /// <summary>
        /// Resumable state machine on the record. Stage 0 is reserved, 1 has before/after inventory
        /// snapshots planned, 2 has the food taken, 3 is done, and 4 is cancelled. Each step writes
        /// the record before moving on, so an interruption resumes from the last saved stage.
        /// </summary>
        private void Complete(Character boar)
        {
            Player player = Player.m_localPlayer; ZDO zdo = boar.GetComponent<ZNetView>().GetZDO(); Record record = Record.Read(zdo.GetByteArray(Key));
            if (record == null || record.Operation != local.Request || !player || record.Player != player.GetPlayerID()) return;
            try
            {
                // From stage 1 on, the level may already be one higher, so allowCompleted is
                // passed.
                string reject = Validate(boar, player, record.Tier, record.Stage >= 1);
                if (reject != null) { CancelUncharged(zdo, record); Say(reject + (record.Stage == 4 ? ". No food was used." : ". Then use the same food on it again to finish feeding.")); local = null; return; }
                if (record.Stage == 0)
                {
                    if (record.Until < network.GetTime().Ticks) { CancelUncharged(zdo, record); Say("The feeding took too long. No food was used. Try again"); local = null; return; }
                    if (!Plan(player, boar, record)) { CancelUncharged(zdo, record); Say("You need one serving of " + Names[record.Tier] + " in your inventory"); local = null; return; }
                    zdo.Set(Key, record.Pack());
                }
                // If settling the planned exchange fails, the inventory is planned again from its
                // current contents and settled once more. If no serving remains, the feeding is
                // cancelled without taking food.
                if (record.Stage == 1 && !Settle(player, record))
                {
                    if (!Plan(player, boar, record)) { record.Stage = 4; zdo.Set(Key, record.Pack()); Say("You need one serving of " + Names[record.Tier] + " in your inventory. No food was used."); local = null; return; }
                    zdo.Set(Key, record.Pack());
                    if (!Settle(player, record)) { Say("Taking the food didn't finish. Use the same food on the animal again to finish"); local = null; return; }
                }
                if (record.Stage < 2)
                {
                    record.Stage = 2;
                    zdo.Set(Key, record.Pack());
                }
                if (record.Stage == 2)
                {
                    if (boar.IsDead() || boar.GetHealth() <= 0f) { local = null; return; }
                    // The level is raised only when still at the starting level, so a resumed
                    // stage 2 doesn't raise it twice.
                    if (boar.GetLevel() == Stars(record.Tier) + 1) boar.SetLevel(Stars(record.Tier) + 2);
                    if (boar.GetLevel() != Stars(record.Tier) + 2) { Say("The animal's stars changed while feeding. Use the same food on it again to finish"); local = null; return; }
                    if (boar.IsDead() || boar.GetHealth() <= 0f) { local = null; return; }
                    // Health is restored as a fraction of the new maximum. Example: 0.5 saved on a
                    // 100-health animal gives 90 if the max becomes 180. The inventory snapshots
                    // are then emptied to shrink the stored record.
                    boar.SetHealth(boar.GetMaxHealth() * record.Health); record.Stage = 3; record.Before = record.After = Array.Empty<byte>(); zdo.Set(Key, record.Pack());
                }
                Say(Species(record.Tier) + " upgraded to " + (Stars(record.Tier) + 1) + " stars. One serving used.");
                local = null;
            }
            catch (Exception error) { Say("The feeding was interrupted. Use the same food on the animal again to finish it"); Jotunn.Logger.LogError("Boar feeding retained: " + error); local = null; }
        }
        /// <summary>
        /// Takes the first unequipped stack of the tier's food, then decrements the same grid slot
        /// in a copy of the inventory, removing it at zero. Both item lists are packed as before
        /// and after snapshots. Health is saved as a fraction and the stage set to 1, but the
        /// caller must write the record.
        /// </summary>
        private static bool Plan(Player player, Character boar, Record r)
        {
            Inventory real = player.GetInventory();
            ItemDrop.ItemData held = real.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == Prefabs[r.Tier] && i.m_stack > 0 && !i.m_equipped);
            if (held == null) return false;
            Inventory after = FarmCargo.CopyInventory(real); ItemDrop.ItemData clone = after.GetItemAt(held.m_gridPos.x, held.m_gridPos.y);
            if (--clone.m_stack == 0) after.GetAllItems().Remove(clone);
            r.Before = FarmCargo.Pack(real.GetAllItems()); r.After = FarmCargo.Pack(after.GetAllItems());
            r.Health = boar.GetHealth() / boar.GetMaxHealth(); r.Stage = 1; return true;
        }
        /// <summary>
        /// Passes the saved snapshots to FarmWorkerInventory.SettleExchange in the Exchanging
        /// phase, with the animal's id as worker and the feeding's operation id. A false result
        /// leaves the record at stage 1.
        /// </summary>
        private static bool Settle(Player player, Record r) => FarmWorkerInventory.SettleExchange(new FarmHarvestState { Worker = r.Animal, Operation = r.Operation, InventoryPlayer = r.Player, Phase = FarmHarvestState.Step.Exchanging, Before = r.Before, After = r.After }, player.GetInventory(), player.m_customData, true);
        private static void Send(ZRpc rpc, Command c) { if (rpc != null && rpc.IsConnected()) rpc.Invoke(Rpc, c.Pack()); }
        private static void Say(string value) { if (MessageHud.instance) FarmCommandWand.Say(value); }
        /// <summary>
        /// Unregisters the RPC from every tracked connection and forgets all pending and local
        /// commands.
        /// </summary>
        private void Clear() { foreach (ZRpc c in connections) c.Unregister(Rpc); connections.Clear(); pending.Clear(); local = null; }
        private void OnDestroy() { CancelInvoke(); Clear(); if (Instance == this) Instance = null; }

        private sealed class Command
        {
            internal int Kind, Tier; internal Guid Request; internal ZDOID Target, Character; internal long Peer, Player, Owner, Until; internal string Reason = "";
            /// <summary>
            /// Layout starts with version 1; Read expects exactly these fields in this order.
            /// </summary>
            internal ZPackage Pack()
            { ZPackage p = new ZPackage(); p.Write(1); p.Write(Kind); p.Write(Tier); p.Write(Request.ToByteArray()); p.Write(Target); p.Write(Character); p.Write(Peer); p.Write(Player); p.Write(Owner); p.Write(Until); p.Write(Reason); return p; }
            /// <summary>
            /// Rejects packages over 1024 bytes, a version other than 1, trailing bytes, a kind
            /// outside 0..3, an out-of-range tier, an empty request id or a missing target. Read
            /// errors of the listed types give null instead of throwing.
            /// </summary>
            internal static Command Read(ZPackage p) { try { if (p == null || p.Size() > 1024 || p.ReadInt() != 1) return null; var c = new Command { Kind = p.ReadInt(), Tier = p.ReadInt(), Request = FarmHarvestState.ReadGuid(p), Target = p.ReadZDOID(), Character = p.ReadZDOID(), Peer = p.ReadLong(), Player = p.ReadLong(), Owner = p.ReadLong(), Until = p.ReadLong(), Reason = p.ReadString() }; return p.GetPos() == p.Size() && c.Kind >= 0 && c.Kind <= 3 && c.Tier >= 0 && c.Tier < Prefabs.Length && c.Request != Guid.Empty && c.Target != ZDOID.None ? c : null; } catch (Exception e) when (e is IOException or System.IO.InvalidDataException or ArgumentException) { return null; } }
        }
        internal sealed class Record
        {
            internal Guid Operation, Animal;
            internal long Player, Until;
            internal int Tier, Stage; internal float Health; internal byte[] Before = Array.Empty<byte>(), After = Array.Empty<byte>();
            /// <summary>
            /// Layout starts with version 1; Read must match this field order.
            /// </summary>
            internal byte[] Pack()
            { ZPackage p = new ZPackage(); p.Write(1); p.Write(Operation.ToByteArray()); p.Write(Animal.ToByteArray()); p.Write(Player); p.Write(Tier); p.Write(Stage); p.Write(Health); p.Write(Before); p.Write(After); p.Write(Until); return p.GetArray(); }
            internal static Record Read(byte[] bytes)
            {
                // Byte lengths outside 80..33554532 are rejected before parsing.
                if (bytes == null || bytes.Length is > 33554532 or < 80) return null;
                try
                {
                    ZPackage p = new ZPackage(bytes);
                    if (p.ReadInt() != 1) return null;
                    var r = new Record { Operation = FarmHarvestState.ReadGuid(p), Animal = FarmHarvestState.ReadGuid(p), Player = p.ReadLong(), Tier = p.ReadInt(), Stage = p.ReadInt(), Health = p.ReadSingle(), Before = FarmCargo.ReadBytes(p), After = FarmCargo.ReadBytes(p), Until = p.ReadLong() };
                    // Besides matching the layout exactly, a record needs non-empty ids, a player
                    // id, an in-range tier, a stage 0..4, an Until within DateTime ticks, health
                    // in (0, 1] and snapshots of at most 16 MiB each. Otherwise it reads as null,
                    // which Pending treats as busy.
                    return p.GetPos() == p.Size() && r.Operation != Guid.Empty && r.Animal != Guid.Empty && r.Player != 0 && r.Tier >= 0 && r.Tier < Prefabs.Length && r.Stage is >= 0 and <= 4 && r.Until >= 0 && r.Until <= DateTime.MaxValue.Ticks && r.Health is > 0 and <= 1 && r.Before.Length <= 16777216 && r.After.Length <= 16777216 ? r : null;
                }
                catch (Exception e) when (e is IOException or System.IO.InvalidDataException or ArgumentException) { return null; }
            }
        }
    }
}
