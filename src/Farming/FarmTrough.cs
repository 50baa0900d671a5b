/*
 * Adds a buildable feeding trough, cloned from the wood chest, and the hooks that steer animals to
 * it. Start patches Humanoid.Start so adult animals gain a TroughForager, and
 * MonsterAI.UpdateConsumeItem so that forager drives eating; Stop undoes both. An animal's Ask
 * reaches the owner's Request, which removes one food item from a copy of the inventory and stores
 * a pending Meal in the trough's ZDO. Settle, run every second, commits that inventory change
 * once, then sends FedRpc to the animal until its record acknowledges the meal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Farming;
internal sealed class FarmTrough : MonoBehaviour
{
    internal const string Prefab = "Fenvelor_FeedingTrough";
    internal const float AttractionRange = 20f;
    internal const string MealKey = "fenvelor.trough.meal.v1";
    const string ReceiptKey = "fenvelor.trough.receipt.v1";
    const string RequestRpc = "Fenvelor.TroughRequest";
    internal const string FedRpc = "Fenvelor.TroughFed";
    static Harmony patches;
    Container chest;
    ZNetView view;
    internal int Load;
    internal const float RoamDelay = 3f, RoamClearance = 8f;
    internal const int RoamTries = 8, RoamPathTries = 3;
    internal static readonly HashSet<FarmTrough> Loaded = new();
    /// <summary>
    /// One pending feeding, kept under MealKey. Before and After are the inventory snapshots
    /// payment commits between; once Paid they are emptied.
    /// </summary>
    internal sealed class Meal
    {
        internal Guid Operation;
        internal ZDOID Animal;
        internal int Food;
        internal bool Paid;
        internal byte[] Before, After;
        internal byte[] Pack() { var p = new ZPackage(); p.Write(1); p.Write(Operation.ToByteArray()); p.Write(Animal); p.Write(Food); p.Write(Paid); p.Write(Before); p.Write(After); return p.GetArray(); }
        internal static Meal Read(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                if (bytes.Length > 32 * 1024 * 1024 + 128) return null;
                var p = new ZPackage(bytes); if (p.ReadInt() != 1) return null;
                Meal bag = new() { Operation = FarmHarvestState.ReadGuid(p), Animal = p.ReadZDOID(), Food = p.ReadInt(), Paid = p.ReadBool(), Before = FarmCargo.ReadBytes(p), After = FarmCargo.ReadBytes(p) };
                // Trailing bytes, a missing operation or animal, a zero food hash, or an unpaid
                // meal lacking either snapshot all reject the record, as does any read exception.
                return p.GetPos() == p.Size() && bag.Operation != Guid.Empty && bag.Animal != ZDOID.None && bag.Food != 0 && (bag.Paid || (bag.Before.Length != 0 && bag.After.Length != 0)) ? bag : null;
            }
            catch (Exception) { return null; }
        }
    }

    internal static void Start()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        patches = new("com.calnotro.fenvelor.trough");
        patches.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Start)), postfix: new(typeof(FarmTrough), nameof(AnimalStarted)));
        patches.Patch(AccessTools.Method(typeof(MonsterAI), "UpdateConsumeItem"), prefix: new(typeof(FarmTrough), nameof(Forage)));
    }
    internal static void Stop()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        patches?.UnpatchSelf();
        patches = null;
        Loaded.Clear();
    }

    static void Register()
    {
        // Unsubscribes first so the piece is created only once.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        var tray = new CustomPiece(Prefab, "piece_chest_wood", new PieceConfig
        {
            Name = "Feeding trough",
            Description = "Fill it with animal food. Hungry boars, wolves, lox and deer within 20 m eat from it, wild ones too. Haulwrights can stock it.",
            PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor",
            Requirements = new RequirementConfig[] { new("Wood", 10, 0, true), new("Resin", 2, 0, true) }
        });
        var piece = tray.PiecePrefab; var basket = piece.GetComponent<Container>(); basket.m_name = "Feeding trough";
        BlenderPieceVisual.Install(piece, BlenderPieceVisual.FeedingTrough);
        // Added on the prefab, so every placed trough carries it.
        piece.AddComponent<FarmTrough>();
        if (!PieceManager.Instance.AddPiece(tray)) throw new InvalidOperationException("Feeding trough registration failed");
    }

    void Awake()
    {
        chest = GetComponent<Container>(); view = GetComponent<ZNetView>();
        // Placement ghosts and invalid views neither take requests nor join Loaded.
        if (!view || !view.IsValid() || view.m_ghost) return;
        view.Register<ZDOID>(RequestRpc, Request);
        Loaded.Add(this);
        InvokeRepeating(nameof(Settle), 0.5f, 1);
    }
    void OnDestroy() { Loaded.Remove(this); CancelInvoke(); }
    internal bool FoodFor(MonsterAI ai, out ItemDrop.ItemData food)
    {
        food = null;
        // Nothing is offered while the chest is open; Load refreshes the inventory before picking
        // the first stocked item the animal accepts.
        if (!view || !view.IsValid() || view.m_ghost || !chest || chest.IsInUse() || !ai) return false;
        chest.Load();
        food = chest.GetInventory().GetAllItems().FirstOrDefault(i => i.m_stack > 0 && Accepts(ai, i));
        return food != null;
    }
    // Only true food reaches an animal, never one of the star-food prefabs.
    internal static bool Accepts(MonsterAI ai, ItemDrop.ItemData item) => item?.m_dropPrefab && !FarmStarFood.Prefabs.Contains(item.m_dropPrefab.name) && ai.CanConsume(item);
    // The stop is on the animal's own side of the trough, in the trough's local frame,
    // so the rule is identical whichever way it happens to face once placed.
    internal Vector3 Approach(Character animal)
    {
        // Example: radius 0.5 at local (3, 0, -4) gives offset 1.25 and a stop at local (1, 0,
        // -1.25).
        var local = transform.InverseTransformPoint(animal.transform.position);
        local.y = 0; float offset = 0.75f + animal.GetRadius();
        return transform.TransformPoint(new(Mathf.Clamp(local.x, -1f, 1f), 0, local.z >= 0 ? offset : -offset));
    }
    // Among the eligible, the nearest — or with balance, the one with the least in it (nearest as the tie-break) — unless the one the animal is already heading
    // for still qualifies and is no fuller, so two troughs in range never make her run back and forth.
    internal static int Pick(IList<bool> eligible, IList<float> distances, IList<int> loads, int current, bool balance)
    {
        int best = -1;
        // Example with balance: distances 5 and 3, equal loads 2: index 1 wins on distance, yet an
        // animal heading for index 0 stays, its load being no higher. The current target is kept
        // only when balance is set.
        for (int i = 0; i < eligible.Count; i++) if (eligible[i] && (best < 0 || (balance && loads[i] < loads[best]) || ((!balance || loads[i] == loads[best]) && distances[i] < distances[best]))) best = i;
        return balance && best >= 0 && current >= 0 && current < eligible.Count && eligible[current] && loads[current] <= loads[best] ? current : best;
    }
    internal static float FeedingRange(MonsterAI ai) => Mathf.Max(1, ai.m_consumeRange);
    // A point spread evenly over the disc of the given radius, one metre in from its edge.
    internal static Vector3 RoamPoint(Vector3 center, float radius, float u, float v)
    {
        // The square root of u keeps points even over the area: radius 20, u 0.25 gives 19 × 0.5 =
        // 9.5 m. Radii of one metre or less collapse to the centre.
        float distance = Mathf.Max(0, radius - 1) * Mathf.Sqrt(Mathf.Clamp01(u)); float angle = v * Mathf.PI * 2;
        return center + new Vector3(Mathf.Cos(angle) * distance, 0, Mathf.Sin(angle) * distance);
    }
    // The index of the largest gap that is not negative, or -1.
    internal static int Farthest(IList<float> gaps)
    {
        int best = -1;
        for (int i = 0; i < gaps.Count; i++) if (gaps[i] >= 0 && (best < 0 || gaps[i] > gaps[best])) best = i;
        return best;
    }
    // Flat distance to the nearest loaded trough, capped at eight metres.
    internal static float TroughGap(Vector3 point)
    {
        // 64 is eight squared, so with no live trough the result is 8.
        float nearest = 64;
        foreach (var trough in Loaded)
        {
            if (!trough) continue;
            var offset = trough.transform.position - point; offset.y = 0;
            nearest = Mathf.Min(nearest, offset.sqrMagnitude);
        }
        return Mathf.Sqrt(nearest);
    }
    /// <summary>
    /// Measured to the animal's own approach point, with a quarter metre over the feeding range,
    /// compared squared.
    /// </summary>
    internal bool InReach(Character animal, MonsterAI ai) => (animal.transform.position - Approach(animal)).sqrMagnitude
        <= Mathf.Pow(FeedingRange(ai) + 0.25f, 2f);
    internal void Ask(Character animal)
    { if (view && view.IsValid()) view.InvokeRPC(RequestRpc, animal.GetZDOID()); }

    void Request(long sender, ZDOID id)
    {
        if (!view.IsOwner() || !ZNet.instance || chest.IsInUse() || WorkerResources.Prepared(view.GetZDO())) return;
        // One meal at a time: a pending one is pushed on instead of starting another.
        if (view.GetZDO().GetByteArray(MealKey) is { Length: > 0 }) { Settle(); return; }
        var animal = FarmRecoveryRecord.Instance<Character>(ZDOMan.instance?.GetZDO(id));
        var ai = animal ? animal.GetComponent<MonsterAI>() : null;
        var tame = animal ? animal.GetComponent<Tameable>() : null;
        // The sender must own the animal, which must be alive, tame, hungry, calm, adult and in
        // reach, and the trough must hold food it accepts.
        if (!animal || animal.GetOwner() != sender || animal.IsDead() || !tame || !tame.IsHungry() || !ai || ai.IsAlerted() ||
            !FarmBreedingArea.IsAdult(animal.GetComponent<ZNetView>().GetZDO()) || !InReach(animal, ai) || !FoodFor(ai, out var food)) return;
        // The food is removed from a copy, found again by grid position, so the live inventory
        // changes only when Settle commits. Storing the meal before Settle lets a failed commit
        // retry next tick.
        var old = chest.GetInventory(); var updated = FarmCargo.CopyInventory(old);
        var item = updated.GetItemAt(food.m_gridPos.x, food.m_gridPos.y);
        if (--item.m_stack == 0) updated.GetAllItems().Remove(item);
        var bag = new Meal { Operation = Guid.NewGuid(), Animal = id, Food = food.m_dropPrefab.name.GetStableHashCode(),
            Before = FarmCargo.InventoryBytes(old), After = FarmCargo.InventoryBytes(updated) };
        view.GetZDO().Set(MealKey, bag.Pack()); Settle();
    }

    void Settle()
    {
        if (!view || !view.IsValid() || !view.IsOwner() || !ZNet.instance) return;
        var trough = view.GetZDO(); var bag = Meal.Read(trough.GetByteArray(MealKey));
        if (bag == null) return;
        // Payment is a container transaction keyed by the operation Guid with a ten-second
        // deadline; on failure the meal stays unpaid and is retried.
        if (!bag.Paid && !WorkerContainerTransaction.Commit(chest, bag.Operation, bag.Operation, ZNet.instance.GetTime().AddSeconds(10).Ticks,
            bag.Before, bag.After, ReceiptKey, bag.Operation.ToByteArray(), () => true, out _, out _)) return;
        if (!bag.Paid) { bag.Paid = true; bag.Before = bag.After = Array.Empty<byte>(); trough.Set(MealKey, bag.Pack()); }
        var animal = ZDOMan.instance?.GetZDO(bag.Animal);
        if (animal == null)
        {
            // A missing animal clears the meal only once recorded dead; otherwise the meal waits.
            if (ZDOMan.instance != null && ZDOMan.instance.m_deadZDOs.ContainsKey(bag.Animal)) trough.Set(MealKey, Array.Empty<byte>());
            return;
        }
        // Done when the animal's ZDO holds the operation id, in N format, under MealKey, or its
        // health is gone; until then FedRpc repeats each second.
        if (animal.GetString(MealKey) == bag.Operation.ToString("N") || animal.GetFloat(ZDOVars.s_health, 1) <= 0) { trough.Set(MealKey, Array.Empty<byte>()); return; }
        var character = FarmRecoveryRecord.Instance<Character>(animal);
        if (character) character.GetComponent<ZNetView>().InvokeRPC(FedRpc, trough.m_uid);
    }
    static void AnimalStarted(Character __instance) => EnsureForager(__instance);
    static TroughForager EnsureForager(Character animal)
    {
        if (!animal) return null;
        var view = animal.GetComponent<ZNetView>();
        // Only valid, non-ghost adults get a forager; an existing one is reused.
        if (!view || !view.IsValid() || view.m_ghost || !FarmBreedingArea.IsAdult(view.GetZDO())) return null;
        return animal.GetComponent<TroughForager>() ?? animal.gameObject.AddComponent<TroughForager>();
    }
    static bool Forage(MonsterAI __instance, Humanoid humanoid, float dt, ref bool __result)
    {
        // Returning true runs the original UpdateConsumeItem; false skips it, with __result as its
        // return value.
        var forager = EnsureForager(humanoid); if (!forager) return true;
        // A sated tame animal drops its food targets and roams; without a Tameable the hunger
        // check is skipped.
        if (__instance.m_tamable && !__instance.m_tamable.IsHungry())
        { forager.Target = null; __instance.m_consumeTarget = null; forager.Roam(humanoid); __result = false; return false; }
        if (forager.Move(humanoid, dt)) { __result = true; return false; }
        return true;
    }
}
