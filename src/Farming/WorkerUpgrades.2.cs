/*
 * Defines buildable upgrade pieces and turns their presence near a planting post or a leader's
 * home station into boolean effect flags on shared ZDOs, which the rate and limit queries read
 * back. Register creates one piece per role and kind, with its cost, visual and this component.
 * Once placed, the owner of a crop or tree upgrade binds it to the nearest matching planting post
 * within 5 m by storing that post's identity string. It destroys the piece if no post is found or
 * a sibling already holds the binding. RefreshPlant and RefreshGeneral, run by the ZDO owner,
 * rescan nearby records and rewrite the flags. Awake and OnDestroy keep Loaded current for the
 * hover and visual-target queries.
 */
namespace Fenvelor.Farming;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

internal sealed class WorkerUpgrades : MonoBehaviour, Hoverable
{
    /// <summary>
    /// Stored on the upgrade's own ZDO as the identity string of the post it serves; an empty
    /// string means unbound.
    /// </summary>
    internal const string BindingKey = "fenvelor.worker.upgrade.post.v1";
    /// <summary>
    /// Suffixed with the kind number, e.g. "…active.2". Plant roles keep these flags on the post
    /// ZDO; role 0 keeps them on the general record.
    /// </summary>
    internal const string EffectPrefix = "fenvelor.worker.upgrade.active.";
    /// <summary>
    /// Role indexes Prefab's name array (0 General, 1 Crop, 2 Tree) and kind indexes its second
    /// array. Both are set on the prefab in Register, so placed instances copy them.
    /// </summary>
    [SerializeField] internal int Role; [SerializeField] internal int Kind;
    ZNetView view; internal const int HarvestKind = 3;
    internal const string TreeGrowthBenefit = "Trees grow 4x faster while a Grovetender is alive and working here";
    internal const string TreeHarvestBenefit = "Grovetenders harvest at 2x speed";
    /// <summary>
    /// Holds every live instance, ghosts included; readers filter out destroyed or ghost entries
    /// themselves.
    /// </summary>
    internal static readonly List<WorkerUpgrades> Loaded = new();
    /// <summary>
    /// Role and kind index the arrays directly, so role must be 0..2 and kind 0..3. For example,
    /// (2, 3) gives "Fenvelor_TreeHarvestRune".
    /// </summary>
    internal static string Prefab(int role, int kind) { return "Fenvelor_" + new[] { "General", "Crop", "Tree" }[role] + new[] { "ActionRune", "TravelChime", "CompanionUpgrade", "HarvestRune" }[kind]; }
    /// <summary>
    /// Role 0 branches on kind 1, then 0, with any other kind getting the third list. Role 2
    /// branches on kind 3, then 0, so kind 2 gets the third list. Every other role uses the crop
    /// lists, where any kind other than 0 gets the second list. For example, (2, 2) costs RoundLog
    /// 15, Silver 5 and Fenvelor_TreeOffering 2.
    /// </summary>
    internal static RequirementConfig[] Costs(int role, int kind)
    {
        if (role == 0) return kind == 1
            ? new[] { new RequirementConfig("Stone", 15, 0, true), new RequirementConfig("Silver", 5, 0, true), new RequirementConfig("Crystal", 3, 0, true) }
            : kind == 0
                ? new[] { new RequirementConfig("Iron", 10, 0, true), new RequirementConfig("Stone", 10, 0, true), new RequirementConfig("SurtlingCore", 2, 0, true) }
                : new[] { new RequirementConfig("Stone", 15, 0, true), new RequirementConfig("BlackMetal", 6, 0, true), new RequirementConfig("Fenvelor_GeneralOffering", 1, 0, true) };
        if (role == 2) return kind == 3
            ? new[] { new RequirementConfig("ElderBark", 15, 0, true), new RequirementConfig("Iron", 6, 0, true), new RequirementConfig("GreydwarfEye", 5, 0, true) }
            : kind == 0
                ? new[] { new RequirementConfig("Stone", 10, 0, true), new RequirementConfig("RoundLog", 10, 0, true), new RequirementConfig("Bronze", 4, 0, true), new RequirementConfig("AncientSeed", 2, 0, true) }
                : new[] { new RequirementConfig("RoundLog", 15, 0, true), new RequirementConfig("Silver", 5, 0, true), new RequirementConfig("Fenvelor_TreeOffering", 2, 0, true) };
        return kind == 0
            ? new[] { new RequirementConfig("ElderBark", 10, 0, true), new RequirementConfig("Iron", 4, 0, true), new RequirementConfig("Guck", 5, 0, true), new RequirementConfig("TurnipSeeds", 5, 0, true) }
            : new[] { new RequirementConfig("FineWood", 10, 0, true), new RequirementConfig("BlackMetal", 5, 0, true), new RequirementConfig("Tar", 2, 0, true), new RequirementConfig("Fenvelor_PlantOffering", 2, 0, true) };
    }
    /// <summary>
    /// Kind 1 is never a plant kind, and HarvestKind exists only for tree posts. The order here
    /// also sets the order of Describe's lines.
    /// </summary>
    internal static int[] PlantKinds(bool tree) { return tree ? new[] { 0, HarvestKind, 2 } : new[] { 0, 2 }; }
    /// <summary>
    /// Capacity is 4 only when the kind 2 flag is set; a null post yields 2.
    /// </summary>
    internal static int PlantCapacity(ZDO post) { return post != null && post.GetBool(EffectPrefix + "2", false) ? 4 : 2; }
    /// <summary>
    /// Reads the kind 0 flag from the record WorkerContext.Find returns for the state's anchor and
    /// farm. A null state or no record yields 1.
    /// </summary>
    internal static float PlantRate(FarmHarvestState s) { return (s == null ? null : WorkerContext.Find(s.Anchor, 2f, "fenvelor.identity.v1", s.Farm, true))?.GetBool(EffectPrefix + "0", false) == true ? 2 : 1; }
    internal static float TreeHarvestRate(ZDO post) { return WorkerContext.IsTreePost(post) && post.GetBool(EffectPrefix + "3", false) ? 2 : 1; }
    /// <summary>
    /// A state with a non-empty Leader reads its leader's record; otherwise it reads its own
    /// identity's record at its home position.
    /// </summary>
    internal static ZDO GeneralRecordFor(global::Fenvelor.General.GeneralState s) { return s == null ? null : global::Fenvelor.General.GeneralRecord.Find(s.Leader == Guid.Empty ? s.Identity : s.Leader, s.Home.Position); }
    internal static bool GeneralActive(global::Fenvelor.General.GeneralState s, int kind) { return GeneralRecordFor(s)?.GetBool(EffectPrefix + kind, false) == true; }
    internal static float GeneralRate(global::Fenvelor.General.GeneralState s) { return GeneralActive(s, 0) ? 2 : 1; }
    internal static int GeneralStationLimit(global::Fenvelor.General.GeneralState s) { return GeneralActive(s, 1) ? 6 : 3; }
    void Awake() { view = GetComponent<ZNetView>(); Loaded.Add(this); }
    /// <summary>
    /// First call after 0.3 s, then every 2 s; once a binding is stored, Bind returns early on
    /// every tick.
    /// </summary>
    void Start() { InvokeRepeating(nameof(Bind), .3f, 2f); }
    void OnDestroy() { Loaded.Remove(this); }
    /// <summary>
    /// 25 is 5 m squared. Ties in distance fall back to the post Id's string, so peers seeing the
    /// same posts pick the same one.
    /// </summary>
    internal static FarmPost Nearest(Vector3 position, bool tree)
    {
        return FarmPost.Loaded.Where(p => p && p.IsPlanting && p.GetComponent<ZNetView>()?.IsValid() == true
            && WorkerContext.IsTreePost(p.GetComponent<ZNetView>().GetZDO()) == tree && (p.transform.position - position).sqrMagnitude <= 25f)
            .OrderBy(p => (p.transform.position - position).sqrMagnitude).ThenBy(p => p.Id.ToString()).FirstOrDefault();
    }
    FarmPost Nearest() { return Nearest(transform.position, Role == 2); }
    internal FarmPost BoundPost()
    {
        // General upgrades and ghost views never report a bound post.
        if (Role == 0 || !view || !view.IsValid() || view.m_ghost) return null;
        string binding = view.GetZDO().GetString(BindingKey);
        if (binding.Length == 0) return null;
        return FarmPost.Loaded.FirstOrDefault(p => p && p.IsPlanting && p.GetComponent<ZNetView>()?.IsValid() == true
            && p.GetComponent<ZNetView>().GetZDO().GetString("fenvelor.identity.v1") == binding);
    }
    /// <summary>
    /// Lists bound upgrades for the post, plus a ghost that would bind to it. Distinct drops a
    /// ghost already counted, and the result is capped at four.
    /// </summary>
    internal static Transform[] VisualTargets(FarmPost post, WorkerUpgrades ghost)
    {
        List<Transform> found = Loaded.Where(u => u && u.isActiveAndEnabled && u.BoundPost() == post).Select(u => u.transform).ToList();
        if (ghost && ghost.Role != 0 && ghost.gameObject.activeInHierarchy && Nearest(ghost.transform.position, ghost.Role == 2) == post) found.Add(ghost.transform);
        return found.Distinct().Take(4).ToArray();
    }
    /// <summary>
    /// Picks the nearest home station among leaderless states whose area contains the position.
    /// Stations that fail to resolve are skipped, so station is null whenever the result is null.
    /// </summary>
    internal static global::Fenvelor.General.GeneralState GeneralHome(Vector3 position, out GameObject station)
    {
        station = null; global::Fenvelor.General.GeneralState best = null; float distance = float.MaxValue;
        foreach (global::Fenvelor.General.GeneralRecord record in global::Fenvelor.General.GeneralRecord.Loaded)
        {
            global::Fenvelor.General.GeneralState s = record ? record.State() : null;
            if (s == null || s.Leader != Guid.Empty || !s.Inside(position)) continue;
            float d = (s.Home.Position - position).sqrMagnitude; GameObject o = s.Home.Resolve();
            if (d < distance && o) { best = s; station = o; distance = d; }
        }
        return best;
    }
    /// <summary>
    /// Non-ghost role 0 upgrades inside the home's area, plus a qualifying ghost, capped at six.
    /// </summary>
    internal static Transform[] GeneralTargets(global::Fenvelor.General.GeneralState home, WorkerUpgrades ghost)
    {
        List<Transform> found = Loaded.Where(u => u && u.isActiveAndEnabled && u.Role == 0 && u.view && u.view.IsValid() && !u.view.m_ghost && home.Inside(u.transform.position)).Select(u => u.transform).ToList();
        if (ghost && ghost.Role == 0 && ghost.gameObject.activeInHierarchy && home.Inside(ghost.transform.position)) found.Add(ghost.transform);
        return found.Distinct().Take(6).ToArray();
    }
    void Bind()
    {
        // Only the owner writes the binding, which keeps peers from racing on the same ZDO.
        if (Role == 0 || !view || !view.IsValid() || !view.IsOwner() || view.m_ghost) return;
        ZDO z = view.GetZDO();
        // An existing binding is never replaced, even if a nearer post appears later.
        if (z.GetString(BindingKey).Length > 0) return;
        FarmPost post = Nearest();
        // No matching post within 5 m removes the placed piece.
        if (!post) { GetComponent<WearNTear>()?.Destroy(); return; }
        // An unconfirmed census returns without destroying anything, so the next tick retries.
        if (FarmCensus.Collect(transform.position, 10f, out List<ZDO> constructions) != FarmCensusState.Confirmed) return;
        string id = post.GetComponent<ZNetView>().GetZDO().GetString("fenvelor.identity.v1");
        // A post without an identity cannot be referenced yet; wait for a later tick.
        if (id.Length == 0) return;
        // Loading order may bind a sibling first; retaining both places was the duplicate authority bug.
        if (constructions.Any(r => r != null && r.IsValid() && r.m_uid != z.m_uid && r.GetPrefab() == z.GetPrefab() && r.GetString(BindingKey) == id))
        { GetComponent<WearNTear>()?.Destroy(); return; }
        z.Set(BindingKey, id);
    }
    /// <summary>
    /// Only the post owner writes. For each kind the post accepts, the flag becomes true when some
    /// record of that prefab, bound to this post's identity, lies within 5 m. For example, a bound
    /// tree harvest rune sets "…active.3", and TreeHarvestRate then returns 2.
    /// </summary>
    internal static void RefreshPlant(ZDO post)
    {
        if (post == null || post.GetOwner() != ZNet.GetUID() || !WorkerContext.IsPlanting(post)) return;
        if (FarmCensus.Collect(post.GetPosition(), 5f, out List<ZDO> records) != FarmCensusState.Confirmed) return;
        int role = WorkerContext.IsTreePost(post) ? 2 : 1; string id = post.GetString("fenvelor.identity.v1");
        foreach (int kind in PlantKinds(role == 2))
            post.Set(EffectPrefix + kind, records.Any(r => r != null && r.IsValid() && r.GetPrefab() == Prefab(role, kind).GetStableHashCode() && r.GetString(BindingKey) == id && (r.GetPosition() - post.GetPosition()).sqrMagnitude <= 25f));
    }
    /// <summary>
    /// Unlike plant upgrades, general upgrades need no binding. Any role 0 upgrade of a kind inside
    /// the state's area sets that kind's flag, scanned within 30 m of home.
    /// </summary>
    internal static void RefreshGeneral(ZDO record, global::Fenvelor.General.GeneralState s)
    {
        if (s == null || s.Leader != Guid.Empty || record.GetOwner() != ZNet.GetUID()) return;
        if (FarmCensus.Collect(s.Home.Position, 30f, out List<ZDO> records) != FarmCensusState.Confirmed) return;
        for (int kind = 0; kind < 3; kind++)
            record.Set(EffectPrefix + kind, records.Any(r => r != null && r.IsValid() && r.GetPrefab() == Prefab(0, kind).GetStableHashCode() && s.Inside(r.GetPosition())));
        // Losing the hearth flag also clears the companion grant, so it must be granted again once
        // a hearth returns.
        if (!record.GetBool(EffectPrefix + "2", false)) record.Set("fenvelor.general.companion.granted.v1", false);
    }
    /// <summary>
    /// One "name — Connected" or "Not connected" line per plant kind, separated by blank lines. It
    /// is empty for a null or non-planting post.
    /// </summary>
    internal static string Describe(ZDO post)
    {
        if (post == null || !WorkerContext.IsPlanting(post)) return "";
        bool tree = WorkerContext.IsTreePost(post);
        return string.Join("\n\n", PlantKinds(tree).Select(k => Name(tree ? 2 : 1, k) + " — " + (post.GetBool(EffectPrefix + k, false) ? "Connected" : "Not connected")));
    }
    /// <summary>
    /// Role 0 indexes its own array, so kind must be 0..2. For example, (1, 0) gives "Seedsower
    /// sunstone" and (2, 2) "Grovetender bower".
    /// </summary>
    internal static string Name(int role, int kind)
    { return role == 0 ? new[] { "Runekeeper sigil", "Runekeeper chime", "Runekeeper hearth" }[kind] : kind == 3 ? "Grovetender whetstone" : kind == 0 ? role == 1 ? "Seedsower sunstone" : "Grovetender rootstone" : role == 1 ? "Seedsower croft" : "Grovetender bower"; }
    internal static string DescribeGeneral(ZDO record)
    { return record == null ? "" : string.Join("\n\n", Enumerable.Range(0, 3).Select(k => Name(0, k) + " — " + (record.GetBool(EffectPrefix + k, false) ? "Connected" : "Not connected"))); }
    public string GetHoverName() { return GetComponent<Piece>().m_name; }
    /// <summary>
    /// Plant upgrades add the placement hint only while unbound; role 0 always shows the range
    /// note.
    /// </summary>
    public string GetHoverText()
    {
        string own = Role == 2 ? "Grovetender shrine" : "Seedsower shrine";
        bool bound = view && view.IsValid() && view.GetZDO().GetString(BindingKey).Length > 0;
        return GetHoverName() + "\n" + Benefit(Role, Kind) + (Role == 0 ? "\nWorks for Runekeepers whose home station is within 30 m." : bound ? "" : "\nNot connected — build it within 5 m of a " + own);
    }
    public float GetHoverOffset() { return 0f; }
    /// <summary>
    /// HarvestKind is tested first and kind 1 is treated as a general kind; every other kind falls
    /// to the default text.
    /// </summary>
    internal static string Benefit(int role, int kind)
    {
        switch (kind)
        {
            case HarvestKind: return "Grovetenders harvest at 2x speed.";
            case 0: return role == 1 ? "Crops grow 8x faster while a Seedsower is alive and working here." : role == 0 ? "Crafts two batches at a time when there are enough ingredients, cooks two items at once, and smelters and kilns it works run twice as fast." : "Trees grow 4x faster while a Grovetender is alive and working here.";
            case 1: return "Each Runekeeper can work up to 6 stations instead of 3.";
            default: return role == 1 ? "Two more Seedsowers join, for four per shrine." : role == 0 ? "Each Runekeeper in range gets a companion that shares its stations." : "Two more Grovetenders join, for four per shrine.";
        }
    }
    /// <summary>
    /// Builds eight pieces: three general, two crop and three tree. Any AddPiece failure throws and
    /// stops the remaining registrations.
    /// </summary>
    internal static void Register()
    {
        for (int role = 0; role < 3; role++) foreach (int kind in role == 0 ? new[] { 0, 1, 2 } : PlantKinds(role == 2))
        {
            string name = Name(role, kind), description = Benefit(role, kind); var piece = new CustomPiece(Prefab(role, kind), "wood_pole", new PieceConfig { Name = name, Description = description + (role == 0 ? " Build it within 30 m of a Runekeeper's home station. One of each." : " Build it within 5 m of a " + (role == 2 ? "Grovetender" : "Seedsower") + " shrine. One per shrine."), PieceTable = "Fenvelor_WandPieces", Category = "Fenvelor", Requirements = Costs(role, kind) });
            GameObject prefab = piece.PiecePrefab; BlenderPieceVisual.Install(prefab, kind == HarvestKind ? BlenderPieceVisual.TreeHarvestRune : BlenderPieceVisual.WorkerUpgrade(role, kind));
            WorkerUpgrades upgrade = prefab.AddComponent<WorkerUpgrades>(); upgrade.Role = role; upgrade.Kind = kind;
            if (!PieceManager.Instance.AddPiece(piece)) throw new InvalidOperationException("Worker upgrade registration failed: " + name);
        }
    }
}
