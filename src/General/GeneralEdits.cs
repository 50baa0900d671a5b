/*
 * Validates and applies player commands that set up a Runekeeper: binding it to a home station,
 * summoning it, and editing its per-slot tasks, sources, destinations and on/off switch. Every
 * command first checks that the sending peer owns the named character ZDO and that this player has
 * area access. Simple edits bump SettingsRevision and save the record directly. Edits that also
 * write another object's ZDO are built on a copy of the state plus a GeneralPatch, then handed to
 * GeneralTransaction.Begin. Recipe choices and removals are only staged here (Changing, Removing);
 * ApplyTask makes them take effect later, deferring until cargo and tray are settled.
 */
namespace Fenvelor.General;

using System;
using System.Collections.Generic;
using System.Linq;
using global::Fenvelor.Farming;
using global::Fenvelor.Progression;
using UnityEngine;

internal static class GeneralEdits
{
    /// <summary>
    /// Binds a home station for a new Runekeeper. 36f is 6 m squared, so a player 5 m away (25)
    /// passes and one 7 m away (49) fails. Every failure only sets Feedback; nothing is consumed
    /// here.
    /// </summary>
    internal static void Initialize(GeneralNetwork.Command c)
    {
        ZDO record = ZDOMan.instance.GetZDO(c.Subject);
        ZNetView home = FarmRecoveryRecord.Instance<ZNetView>(record);
        ZDO player = ZDOMan.instance.GetZDO(c.Character);
        // Ties the command to its sender: the character ZDO must be owned by c.Peer and hold
        // c.Player as its player id, and the home view must be owned by this peer.
        if (!home || !home.IsOwner() || player == null || player.GetOwner() != c.Peer || player.GetLong(ZDOVars.s_playerID) != c.Player || (player.GetPosition() - record.GetPosition()).sqrMagnitude > 36f || !FarmSettingsNetwork.HasAccess(record.GetPosition(), c.Player) || !GeneralStations.Eligible(home.gameObject))
        { c.Feedback = "Stand within 6 m of a station a Runekeeper can work, with access to it. Your summoning stone was not used."; return; }
        Container chest = home.GetComponent<Container>();
        // A station with a Container needs its own container access as well as the area access
        // checked above.
        if (chest && !chest.CheckAccess(c.Player)) { c.Feedback = "You don't have access to this station. Your summoning stone was not used."; return; }
        // A null result from EnsureHome means no home could be made; only Feedback changes.
        if (GeneralRecord.EnsureHome(home, c.Player) == null) c.Feedback = "This station can't take a Runekeeper right now. Your summoning stone was not used.";
    }
    /// <summary>
    /// Same sender checks as Initialize, but area access is tested at the stored home position and
    /// there is no distance limit; Execute runs it before every action.
    /// </summary>
    internal static bool PlayerAccess(GeneralState s, GeneralNetwork.Command c)
    { ZDO player = ZDOMan.instance.GetZDO(c.Character); return player != null && player.GetOwner() == c.Peer && player.GetLong(ZDOVars.s_playerID) == c.Player && FarmSettingsNetwork.HasAccess(s.Home.Position, c.Player); }
    /// <summary>
    /// Dispatches one edit command against the record's state s. Summon skips the companion and
    /// revision checks. Every other action needs a leader Runekeeper and a matching
    /// SettingsRevision, so an edit sent from an outdated view is refused instead of overwriting a
    /// newer change.
    /// </summary>
    internal static void Execute(ZDO record, GeneralState s, GeneralNetwork.Command c)
    {
        if (!PlayerAccess(s, c)) return;
        if (c.Action == GeneralNetwork.Action.Summon) { Summon(record, s, c); return; }
        if (s.Leader != Guid.Empty) { c.Feedback = "This is a companion. Change its stations on the original Runekeeper."; return; }
        if (!GeneralNetwork.Bound(s, c) || c.SettingsRevision != s.SettingsRevision) { c.Feedback = "Someone else just changed this station. Open it again."; return; }
        ZDO player = ZDOMan.instance.GetZDO(c.Character);
        bool linking = c.Action == GeneralNetwork.Action.LinkStation || c.Action == GeneralNetwork.Action.LinkSource || c.Action == GeneralNetwork.Action.LinkDestination;
        // Link actions are judged by the distance to the picked target instead of by NearControl.
        if (!linking && !GeneralNetwork.NearControl(s, c, player.GetPosition())) return;
        // The picked target must be within 6 m of the player (36 squared).
        if (linking) { ZDO p = ZDOMan.instance.GetZDO(c.Target); if (p == null || (p.GetPosition() - player.GetPosition()).sqrMagnitude > 36f) return; }
        // Switch is accepted even while a transaction is pending; it also resets RetryAt to 0.
        if (c.Action == GeneralNetwork.Action.Switch) { s.Enabled = c.Enabled; s.SettingsRevision++; s.RetryAt = 0; GeneralJob.Edited(s, s.Enabled ? "Work ON" : "Work OFF"); GeneralRecord.Save(record, s); return; }
        // Every action below is silently ignored while a transaction is pending.
        if (s.Pending) return;
        // RetrieveTray reads the slot as it stands; the other actions go through
        // GeneralJob.EditTask for the slot.
        GeneralTask task = c.Action == GeneralNetwork.Action.RetrieveTray ? s.Tasks[c.Slot] : GeneralJob.EditTask(s, c.Slot);
        ZDO station = task.Station?.ResolveZdo();
        if (c.Action == GeneralNetwork.Action.ClearTask)
        {
            // A clear returns the task's unused ingredients first.
            if (task.Station == null || task.Removing) return;
            // Changing with an empty NextRecipe makes ApplyTask later write an empty Recipe with
            // the status "Choose a task".
            task.Changing = true; task.NextRecipe = task.NextIngredient = "";
            s.SettingsRevision++; GeneralJob.Edited(s, "Clearing task after returning unused ingredients"); GeneralRecord.Save(record, s); return;
        }
        if (c.Action == GeneralNetwork.Action.Configure)
        {
            // The choice must be a recipe this station offers, made by the
            // local player.
            Player crafter = FarmRecoveryRecord.Instance<Player>(player);
            GameObject prefab = task.Station?.Resolve();
            GeneralRecipe chosen = GeneralRecipes.For(prefab).FirstOrDefault(r => r.Id == c.Recipe);
            if (!(crafter && crafter == Player.m_localPlayer && crafter.GetOwner() == ZNet.GetUID() && chosen != null)) { c.Feedback = "Recipe unavailable."; return; }
            if (!GeneralGate.Open(prefab, chosen, out string gate)) { c.Feedback = gate ?? "Recipe unavailable."; return; }
            // When the recipe has alternatives, the ingredient must be one of them; with none,
            // c.Ingredient is stored as sent.
            string[] choices = GeneralRecipes.Alternatives(chosen);
            if (choices.Length > 0 && !choices.Contains(c.Ingredient)) { c.Feedback = "Choose the ingredient to use."; return; }
            // An alternative ingredient can be gated on its own.
            if (choices.Length > 0 && !WorkGates.Open(new Gate(Tier.Meadows, c.Ingredient), out string ingredientGate)) { c.Feedback = ingredientGate ?? "Recipe unavailable."; return; }
            // A station being removed no longer gets a new order: its cargo
            // must drain first.
            if (task.Removing) { c.Feedback = "This station is already being removed from the Runekeeper."; return; }
            // The choice is only staged in NextRecipe and NextIngredient; ApplyTask moves them
            // into Recipe and Ingredient once the station and cargo allow it.
            task.Changing = true; task.NextRecipe = c.Recipe; task.NextIngredient = c.Ingredient;
            // The accountable crafter is the player making the choice.
            task.Crafter = c.Player; task.CrafterName = crafter.GetPlayerName();
            s.SettingsRevision++; GeneralJob.Edited(s, "Applying task settings"); GeneralRecord.Save(record, s); return;
        }
        if (c.Action == GeneralNetwork.Action.RemoveStation)
        {
            // The permanent home is never removable. Another station's cargo
            // must drain back to its source first; nothing is returned here
            // or destroyed for removal.
            if (c.Slot == 0 || task.Station == null) { c.Feedback = "Home is permanent."; return; }
            // Clearing Changing drops any staged recipe, so ApplyTask takes the removal path.
            task.Removing = true; task.Changing = false;
            s.SettingsRevision++; s.RetryAt = 0; GeneralJob.Edited(s, "Returning station supplies before removal");
            GeneralRecord.Save(record, s); return;
        }
        if (c.Action == GeneralNetwork.Action.ClearSource || c.Action == GeneralNetwork.Action.ClearDestination)
        {
            // A source must not be dropped while the task still carries its
            // items.
            if (c.Action == GeneralNetwork.Action.ClearSource && !FarmCargo.Empty(s.Tasks[c.Slot].Inputs)) { c.Feedback = "The Runekeeper still carries ingredients for this station. Let it put them back, or take them from its Cargo, before removing the source."; return; }
            // ClearDestination removes the destination at c.ItemIndex.
            if (c.Action == GeneralNetwork.Action.ClearSource) task.Source = null; else task.RemoveDestination(c.ItemIndex);
            s.SettingsRevision++; GeneralJob.Edited(s, "Idle"); GeneralRecord.Save(record, s); return;
        }
        if (c.Action == GeneralNetwork.Action.RetrieveTray)
        {
            // Moves items from the station's tray into the task's work cargo.
            if (station == null || station.GetOwner() != ZNet.GetUID() || GeneralTransaction.Frozen(station) || !FarmSettingsNetwork.HasAccess(station.GetPosition(), c.Player)) return;
            List<ItemDrop.ItemData> tray = FarmCargo.Unpack(GeneralRecord.Tray(station));
            // The item at ItemIndex must still match the signature sent in c.Data, so a tray that
            // changed since the client looked refuses the withdrawal.
            if (c.ItemIndex < 0 || c.ItemIndex >= tray.Count || !FarmCargo.Equal(FarmWorkerInventory.Signature(tray[c.ItemIndex]), c.Data)) return;
            // Cargo is offered a clone capped at the tray stack, and put reports what fit.
            // Example: tray stack 20 and Amount 50 give a withdraw of 20; if only 12 fit, moved is
            // 12 and the tray keeps 8.
            ItemDrop.ItemData withdraw = tray[c.ItemIndex].Clone(); withdraw.m_stack = Math.Min(c.Amount, withdraw.m_stack);
            GeneralState next = s.Copy(); GeneralInventory.Add(next, c.Slot, false, new[] { withdraw }, out List<ItemDrop.ItemData> put);
            int moved = put.Sum(i => i.m_stack); if (moved == 0) { c.Feedback = "Work cargo is full."; return; }
            // An emptied entry is removed, so the packed tray holds no zero stacks.
            tray[c.ItemIndex].m_stack -= moved; if (tray[c.ItemIndex].m_stack == 0) tray.RemoveAt(c.ItemIndex);
            GeneralPatch patch = new(); patch.Bytes(station, "fenvelor.general.tray.v1", FarmCargo.Pack(tray));
            // The cargo change (in next) and the tray rewrite (in patch) go to the transaction
            // together; s itself is not changed here.
            next.Idle("Idle"); GeneralTransaction.Begin(record, s, task.Station, next, patch, c);
            return;
        }
        // All link actions share these target checks: owned by this peer, inside the Runekeeper's
        // area, not frozen and accessible.
        ZDO target = ZDOMan.instance.GetZDO(c.Target); ZNetView view = FarmRecoveryRecord.Instance<ZNetView>(target);
        if (!view || !view.IsOwner() || !s.Inside(target.GetPosition()) || GeneralTransaction.Frozen(target) || !FarmSettingsNetwork.HasAccess(target.GetPosition(), c.Player)) return;
        Container shared = view.GetComponent<Container>();
        if (shared && !shared.CheckAccess(c.Player)) { c.Feedback = "Container inaccessible."; return; }
        // Edits go to the copy next2, so a refused link or a null link leaves s untouched.
        GeneralState next2 = s.Copy(); GeneralTask candidate = GeneralJob.EditTask(next2, c.Slot); GeneralPatch patch2 = new();
        GeneralLink link;
        if (c.Action == GeneralNetwork.Action.LinkStation)
        {
            // Slot 0 is the home station, so linking a station needs a later, empty slot.
            if (c.Slot == 0 || task.Station != null || !GeneralStations.Eligible(view.gameObject)) { c.Feedback = "Pick a station a Runekeeper can work, and make sure it has a free station slot."; return; }
            // The slot index must stay below GeneralStationLimit; with a limit of 3, slots 1 and 2
            // can be linked and slot 3 is refused.
            if (c.Slot >= WorkerUpgrades.GeneralStationLimit(s)) { c.Feedback = "This Runekeeper already has 3 stations. Build a Runekeeper chime within 30 m of its home station to give it up to 6, or click one of its stations to take it away."; return; }
            // A non-empty claim string means some Runekeeper record has already claimed this
            // station.
            if (target.GetString("fenvelor.general.claim.v1").Length != 0) { c.Feedback = "Another Runekeeper already works this station."; return; }
            // The same station may not sit in two of this Runekeeper's slots.
            link = GeneralLink.Create(view, GeneralPort.Station, c.Player); if (link == null || s.Tasks.Any(t => t.Station?.Id == link.Id)) return;
            // The claim stores this record's identity, home anchor and slot; ApplyTask checks it
            // through ClaimedBy and clears the claim string when the station is removed.
            candidate.Station = link; patch2.String(target, "fenvelor.general.claim.v1", s.Identity.ToString("N")); patch2.Vector(target, "fenvelor.general.claim.anchor.v1", s.Home.Position); patch2.Int(target, "fenvelor.general.claim.slot.v1".GetStableHashCode(), c.Slot);
        }
        else if (c.Action == GeneralNetwork.Action.LinkSource)
        {
            if (task.Station == null || !FarmStorage.Eligible(view.GetComponent<Container>())) { c.Feedback = "Pick a chest you built."; return; }
            // Switching the source replaces all of the task's requirements,
            // so a task that is still carrying gathered ingredients must
            // deliver them first: returning them to a different container
            // later would dump them somewhere nobody asked for.
            if (!FarmCargo.Empty(s.Tasks[c.Slot].Inputs)) { c.Feedback = "The Runekeeper still carries ingredients from this source. Let it put them back, or take them from its Cargo, first."; return; }
            link = GeneralLink.Create(view, GeneralPort.Chest, c.Player); candidate.Source = link;
        }
        else if (c.Action == GeneralNetwork.Action.LinkDestination)
        {
            // A container that is also an eligible station counts as a station here, not as a
            // chest.
            if (task.Station == null) return; bool chest = FarmStorage.Eligible(view.GetComponent<Container>()) && !GeneralStations.Eligible(view.gameObject);
            if (!chest && !GeneralStations.FuelTarget(view.gameObject) && !GeneralStations.Eligible(view.gameObject)) { c.Feedback = "Pick a chest, or a station that can take this output."; return; }
            // Extra destinations apply only to a kiln when ItemIndex is above 0 and a first
            // destination exists; otherwise the link replaces the first destination. The target
            // may not repeat an extra or, when adding, the first destination.
            bool more = c.ItemIndex > 0 && candidate.Destination != null && GeneralOutput.Kiln(task.Station.Resolve()?.GetComponent<Smelter>()); if (candidate.Extra.Any(d => d.Matches(target)) || more && candidate.Destination.Matches(target)) { c.Feedback = "That is already one of this station's destinations."; return; }
            if (more && candidate.Destinations.Count() >= 3) { c.Feedback = "A kiln can have up to 3 destinations. Remove one first."; return; }
            // A target that is not a chest is linked on the Fuel port.
            link = GeneralLink.Create(view, chest ? GeneralPort.Chest : GeneralPort.Fuel, c.Player);
            if (more) { if (link != null) candidate.Extra.Add(link); } else candidate.Destination = link;
        }
        else return;
        // A null link ends the command without saving; otherwise the revision bump, the link and
        // any claim patch are committed together through the transaction.
        if (link == null) return; next2.SettingsRevision++; GeneralJob.Edited(next2, "Idle"); GeneralTransaction.Begin(record, s, link, next2, patch2, c);
    }
    /// <summary>
    /// Applies the staged change of the current slot (s.TaskIndex), either a removal or a new
    /// recipe. It defers through GeneralWork.DeferSettings while the station, its claim, the cargo
    /// or the tray is not ready, leaving the change staged for a later run.
    /// </summary>
    internal static void ApplyTask(ZDO record, GeneralState s, GeneralNetwork.Command c)
    {
        if (s.Leader != Guid.Empty)
        {
            // A companion returns its assignment cargo before the assignment
            // is cleared.
            if (!FarmCargo.Empty(s.Task.Inputs) || !FarmCargo.Empty(s.Task.Outputs)) { GeneralWork.DeferSettings(record, s, "Returning previous assignment cargo"); return; }
            // Slot 0 keeps the home station.
            s.Tasks[s.TaskIndex] = new GeneralTask { Station = s.TaskIndex == 0 ? s.Home : null }; s.Idle("Idle"); s.SettingsRevision++;
            // A companion saves directly and syncs the team; no station patch is written.
            GeneralRecord.Save(record, s); GeneralTeam.Sync(record, s); return;
        }
        // A leader's slot waits while a companion is still busy with the same assignment.
        if (GeneralTeam.Busy(s, s.TaskIndex)) { GeneralWork.DeferSettings(record, s, "Companion finishing this assignment"); return; }
        GeneralTask task = s.Task; ZDO station = task.Station?.ResolveZdo();
        // The station must resolve, be owned by this peer, not be frozen, and still carry this
        // record's claim for this slot.
        if (station == null || !task.Station.Resolve() || station.GetOwner() != ZNet.GetUID() || GeneralTransaction.Frozen(station) || !GeneralRecord.ClaimedBy(station, s, s.TaskIndex)) { GeneralWork.DeferSettings(record, s, "Station unavailable or busy; settings pending"); return; }
        // Inputs block any change; Outputs block only a removal.
        if (!FarmCargo.Empty(task.Inputs) || (task.Removing && !FarmCargo.Empty(task.Outputs))) { GeneralWork.DeferSettings(record, s, "Return or retrieve remaining cargo before changing station"); return; }
        GeneralState next = s.Copy(); GeneralTask applied = next.Task; GeneralPatch patch = new(); List<ItemDrop.ItemData> tray = FarmCargo.Unpack(GeneralRecord.Tray(station));
        if (task.Removing)
        {
            // The station leaves only after its tray items have been
            // emitted at the station.
            if (GeneralEmission.HasPending(station)) { GeneralWork.DeferSettings(record, s, "Waiting for station output before unassignment"); return; }
            // Leftover tray items become a pending emission 1 m above the station before the tray
            // is cleared.
            if (tray.Count > 0) patch.Bytes(station, "fenvelor.general.emission.v1", GeneralEmission.Create(tray, station.GetPosition() + Vector3.up, Guid.Empty, 0f));
            // Clearing the tray, claim and task bytes frees the station; the slot becomes an empty
            // task.
            patch.Bytes(station, "fenvelor.general.tray.v1", Array.Empty<byte>()); patch.String(station, "fenvelor.general.claim.v1", ""); patch.Bytes(station, "fenvelor.general.task.v1", Array.Empty<byte>());
            next.Tasks[s.TaskIndex] = new GeneralTask(); next.SettingsRevision++;
        }
        else
        {
            // A selected recipe the station no longer offers is dropped
            // instead of applied.
            GeneralRecipe recipe = GeneralRecipes.For(task.Station.Resolve()).FirstOrDefault(r => r.Id == task.NextRecipe);
            // This path changes s itself and saves it without a transaction; Changing is cleared
            // while the unavailable id stays in NextRecipe.
            if (recipe == null && task.NextRecipe.Length > 0) { task.Changing = false; s.Idle("Selected recipe is no longer available"); GeneralRecord.Save(record, s); return; }
            // Every tray item must fit the new recipe and ingredient, otherwise the change waits
            // for the player to retrieve them.
            if (recipe != null && tray.Any(i => !GeneralRecipes.Accepts(recipe, task.NextIngredient, i))) { GeneralWork.DeferSettings(record, s, "Retrieve incompatible tray items before changing task"); return; }
            // The applied task is also written into the station's task bytes, so the station
            // carries its own copy of the settings.
            applied.Recipe = task.NextRecipe; applied.Ingredient = task.NextIngredient; applied.Changing = false; applied.NextRecipe = applied.NextIngredient = ""; applied.Status = recipe == null ? "Choose a task" : "Ready"; ZPackage package = new(); applied.Write(package); patch.Bytes(station, "fenvelor.general.task.v1", package.GetArray());
        }
        next.Idle(next.Enabled ? "Task settings saved" : "Work OFF"); next.RetryAt = 0;
        GeneralTransaction.Begin(record, s, task.Station, next, patch, c);
    }
    /// <summary>
    /// Spawns the Runekeeper for a home without a living worker and takes one summoning stone. The
    /// record is saved before the stone is removed. If anything throws before payment, the catch
    /// restores the state serialized before the spawn, keeping the current Revision, destroys the
    /// spawned object if this peer owns it, and rethrows.
    /// </summary>
    private static void Summon(ZDO record, GeneralState s, GeneralNetwork.Command c)
    {
        Player player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character)); ZDO home = s.Home.ResolveZdo();
        // Refused while a worker is alive, a transaction is pending, the home is lost or
        // recovering, or a reset is needed; the player must be the local one, within 6 m of a home
        // still claimed for slot 0.
        if (s.Alive || s.Pending || s.HomeLost || s.Step == GeneralStep.Recover || GeneralLifecycle.NeedsReset(s) || !player || player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() || home == null || !GeneralRecord.ClaimedBy(home, s, 0) || !GeneralWork.Access(s, s.Home) || (player.transform.position - home.GetPosition()).sqrMagnitude > 36f) { c.Feedback = "This station already has a Runekeeper (or a lost one's items are still being recovered). Your summoning stone was not used."; return; }
        // Any stack of the offering prefab holding at least one item counts.
        ItemDrop.ItemData item = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == "Fenvelor_GeneralOffering" && i.m_stack > 0);
        if (item == null) { c.Feedback = "You need a Runekeeper summoning stone in your inventory."; return; }
        GameObject prefab = ZNetScene.instance.GetPrefab("Fenvelor_GeneralSpirit"); if (!prefab) return;
        GameObject created = null; bool spent = false; byte[] beforeSpawn = s.Serialize();
        try
        {
            created = UnityEngine.Object.Instantiate(prefab, GeneralStations.WorkPoint(s.Home.Resolve(), s.Home.Position), Quaternion.identity); ZNetView view = created.GetComponent<ZNetView>(); Character doll = created.GetComponent<Character>();
            // Throwing here sends control to the catch, which rolls back and rethrows.
            if (!view || !view.IsOwner() || !view.IsValid() || !doll || record.GetOwner() != ZNet.GetUID()) throw new InvalidOperationException("General summon authority unavailable");
            // First durable claim happens before the item is consumed.
            s.Worker = c.Request; s.WorkerHint = view.GetZDO().m_uid; s.Alive = true; s.Enabled = false; s.AssignmentsReset = false; s.Idle("Work OFF");
            s.LastPosition = created.transform.position; s.SettingsRevision++;
            // The worker ZDO stores the worker id, the record identity and the home anchor, tying
            // the spawned body to this record.
            ZDO zdo = view.GetZDO(); zdo.Set("fenvelor.general.worker.v1", s.Worker.ToString("N")); zdo.Set("fenvelor.general.worker.record.v1", s.Identity.ToString("N")); zdo.Set("fenvelor.general.worker.anchor.v1", s.Home.Position);
            // The worker starts with 60 health and with Enabled false, so work stays off until the
            // player switches it on.
            doll.SetTamed(true); doll.SetMaxHealth(60f); doll.SetHealth(60f); GeneralRecord.Save(record, s);
            // spent is set before RemoveItem and cleared if it returns false, so only a completed
            // payment skips the rollback.
            spent = true; if (!player.GetInventory().RemoveItem(item, 1)) { spent = false; throw new InvalidOperationException("Offering unavailable at payment"); }
            c.Feedback = "Runekeeper summoned. Work is off: open it to set it up.";
        }
        catch { if (!spent) { GeneralState old = GeneralState.Read(beforeSpawn); old.Revision = s.Revision; GeneralRecord.Save(record, old); if (created && created.GetComponent<ZNetView>().IsOwner()) ZNetScene.instance.Destroy(created); } throw; }
    }
}
