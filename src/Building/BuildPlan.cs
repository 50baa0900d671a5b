using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Fenvelor.Building
{
    // A pending build order. It is a networked object that shows a tinted copy of the
    // piece it stands for, and is kept in the world until a Stonelayer builds it.
    internal sealed class BuildPlan : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// The piece is stored as the stable hash of its prefab name, and Start resolves it back
        /// through ZNetScene.
        /// </summary>
        internal const string PieceKey = "rb_plan_piece";
        internal const string KindKey = "rb_plan_kind";
        internal const string CreatorNameKey = "rb_plan_creator";
        // The support measured under the piece.
        internal const string SupportKey = "rb_plan_support";
        // Whether the piece was last found standing where it is.
        internal const string StandsKey = "rb_plan_stands";

        /// <summary>
        /// Values of KindKey; a plan with no kind recorded reads as Planned.
        /// </summary>
        internal const int Planned = 0;
        internal const int Rebuild = 1;
        internal const float CheckSeconds = 2f;
        internal const float HoverSeconds = 0.25f;

        internal ZNetView View;
        internal GameObject Prefab;
        internal GameObject Model;
        internal Piece Piece;
        internal WearNTear Template;

        private bool painted;
        private PlanGhost.Look worn;
        private float nextRead;
        // GetHoverText is cached briefly; Valheim asks for it every frame.
        private float hoverAt;
        private string hoverText;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
        }

        private void OnDestroy()
        {
            CancelInvoke();
            Loaded.Remove(this);
        }

        private void Start()
        {
            if (!View || !View.IsValid() || !ZNetScene.instance) return;

            // The plan takes the name, description and icon of the piece it stands for,
            // so hovering it and the build tools show that piece.
            Prefab = ZNetScene.instance.GetPrefab(View.GetZDO().GetInt(PieceKey, 0));
            Piece = Prefab ? Prefab.GetComponent<Piece>() : null;
            // A plan whose piece is unknown gets no model and never schedules Check, so it only
            // shows the hover text for a missing piece.
            if (!Piece) return;

            Template = Prefab.GetComponent<WearNTear>();
            var mine = GetComponent<Piece>();
            mine.m_name = Piece.m_name;
            mine.m_description = Piece.m_description;
            mine.m_icon = Piece.m_icon;

            Model = PlanGhost.Make(Prefab, transform);
            // These colliders are passed to every support measurement of this plan.
            foreach (var c in Model.GetComponentsInChildren<Collider>(true)) Colliders.Add(c);
            painted = false;
            Refresh();

            // Staggered so a wall of plans doesn't check all at once.
            InvokeRepeating(nameof(Check), UnityEngine.Random.Range(0.3f, 2f), 2f);
        }

        internal int PieceHash => View && View.IsValid() ? View.GetZDO().GetInt(PieceKey, 0) : 0;
        internal bool IsRebuild => View && View.IsValid()
            && View.GetZDO().GetInt(KindKey, Planned) == Rebuild;
        internal long Creator => View && View.IsValid() ? View.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
        internal bool Supports => Template && Template.m_supports;

        internal Vector3 Com => PlanSupport.Com(transform, Template);

        // Pieces that need support report what was measured under them; the rest report
        // their material's maximum.
        internal float Support => PlanSupport.Needs(Template)
            ? (View && View.IsValid() ? View.GetZDO().GetFloat(SupportKey, 0f) : 0f)
            : (Template ? PlanSupport.Of(Template.m_materialType).Max : 0f);

        // True where the recorded support is enough for the piece.
        internal bool Sound => PlanSupport.Stands(Template, Support);

        // True for pieces that need no support, otherwise what the last check recorded.
        internal bool Stands => !PlanSupport.Needs(Template)
            || (View && View.IsValid() && View.GetZDO().GetBool(StandsKey, false));

        // Run by the plan's owner: measures the support under the piece and records it,
        // along with whether the piece would stand.
        private void Check()
        {
            // Only the owner measures and writes; every other client reads what the owner
            // recorded.
            if (!Model || !View || !View.IsValid() || !View.IsOwner()) return;
            var zdo = View.GetZDO();

            if (PlanSupport.Needs(Template))
            {
                // Two measurements: the one with true is recorded as the support, the one with
                // false decides whether it stands, so the two can disagree.
                float support = PlanSupport.Measure(transform, Colliders, Template, true, this);
                bool stands = PlanSupport.Stands(Template, PlanSupport.Measure(transform, Colliders, Template, false, this));

                // Set only when the value moves by more than 0.01, so an unchanged plan does not
                // set it again on every check. The -1 default makes a missing value always get
                // written.
                if (Mathf.Abs(zdo.GetFloat(SupportKey, -1f) - support) > 0.01f) zdo.Set(SupportKey, support);
                if (zdo.GetBool(StandsKey, false) != stands) zdo.Set(StandsKey, stands);
            }

            Refresh();
        }

        // Re-reads at most once a second.
        private void Update()
        {
            if (Time.unscaledTime < nextRead) return;
            nextRead = Time.unscaledTime + 1f;
            Refresh();
        }

        // Repaints only when what the plan reads as actually changed: whether it is sound,
        // and whether it waits on a missing station.
        private void Refresh()
        {
            if (!Model) return;
            bool sound = Sound;
            // The missing-station look is only used on a sound plan, and only while
            // PlanGhost.Draws holds.
            PlanGhost.Look now = PlanGhost.Of(sound, sound && PlanGhost.Draws && BuilderNeeds.StationWait(Piece, transform.position) == BuilderNeeds.Wait.Missing);
            // painted is false until the first paint, so the first Refresh always paints even if
            // the default look equals the new one.
            if (painted && now == worn) return;
            PlanGhost.Paint(Model, now);
            painted = true;
            worn = now;
        }

        public string GetHoverName() => Piece ? Localization.instance.Localize(Piece.m_name) : "Plan";
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            // Answers from the cache for 0.25 s after it was built.
            if (hoverText != null && Time.unscaledTime - hoverAt < HoverSeconds) return hoverText;
            hoverAt = Time.unscaledTime;

            if (!Piece) return hoverText = "Plan of a piece this world no longer has";
            var needs = BuilderNeeds.Of(Piece);
            return hoverText = (IsRebuild ? "Rebuild plan: " : "Planned: ") + GetHoverName() + "\n"
                + Explain() + (needs.Count > 0 ? "\nNeeds " + BuilderNeeds.Describe(needs) : "")
                + "\nRemove it with a hammer or a measuring rod";
        }

        internal string Explain()
        {
            // The first matching reason wins, so a plan with no support never reports its station.
            if (!Sound) return "<color=#ff8866>Nothing holds this up yet</color>";
            BuilderNeeds.Wait wait = BuilderNeeds.StationWait(Piece, transform.position);
            if (wait == BuilderNeeds.Wait.Missing)
                return "<color=#ffb347>" + BuilderNeeds.NoStation(BuilderNeeds.StationName(Piece)) + "</color>\n"
                    + "Build or plan one near it and building starts";
            if (!Stands) return "Waiting for the pieces under it";
            if (wait == BuilderNeeds.Wait.Planned)
                return BuilderNeeds.PlannedStation(BuilderNeeds.StationName(Piece));
            if (!BuilderPost.Covering(transform.position)) return "No Stonelayer shrine in range";
            return "A Stonelayer will build it";
        }

        // Whether the same piece is already planned or built at this spot and angle.
        internal static bool Taken(GameObject prefab, Vector3 at, Quaternion rotation)
        {
            // Only loaded plans are seen, so plans in unloaded areas do not count.
            if (PlannedAt(prefab, at, rotation)) return true;

            var found = new List<Piece>();
            // Plans also carry a Piece, so they are excluded here; the 0.2 m radius is then
            // narrowed to 5 cm by Same.
            Piece.GetAllPiecesInRadius(at, 0.2f, found);
            return found.Any(p => p && !p.GetComponent<BuildPlan>() && Utils.GetPrefabName(p.gameObject) == prefab.name
                                  && Same(p.transform, at, rotation));
        }

        // Whether a plan for the same piece already stands at this spot and angle.
        internal static bool PlannedAt(GameObject prefab, Vector3 at, Quaternion rotation)
        {
            // Matches the hash Create writes under PieceKey.
            int hash = prefab.name.GetStableHashCode();
            foreach (var plan in Loaded)
                if (plan && plan.View && plan.View.IsValid() && plan.PieceHash == hash && Same(plan.transform, at, rotation)) return true;
            return false;
        }

        // Within 5 cm and 10 degrees.
        private static bool Same(Transform t, Vector3 at, Quaternion rotation)
            => (t.position - at).sqrMagnitude < 0.0025f
               && Quaternion.Angle(t.rotation, rotation) < 10f;

        internal static BuildPlan Create(GameObject prefab, Vector3 at, Quaternion rotation,
                                         int kind, long creator, int creatorIndex, string creatorName, float support)
        {
            var plan = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Fenvelor_BuildPlan") : null;
            if (!plan || !prefab) return null;
            var built = UnityEngine.Object.Instantiate(plan, at, rotation);

            var nview = built.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid())
            {
                if (built) UnityEngine.Object.Destroy(built);
                return null;
            }
            var zdo = nview.GetZDO();
            zdo.Set(PieceKey, prefab.name.GetStableHashCode());
            zdo.Set(KindKey, kind);
            zdo.Set(CreatorNameKey, creatorName ?? "");
            zdo.Set(SupportKey, support);
            // A new plan counts as not standing until its owner's first Check records otherwise.
            zdo.Set(StandsKey, false);

            // The plan belongs to its creator.
            if (creator != 0)
            {
                zdo.Set(ZDOVars.s_creator, creator);
                zdo.Set(ZDOVars.s_creatorIndex, creatorIndex, false);
                var piece = built.GetComponent<Piece>();
                if (piece) { piece.m_creator = creator; piece.m_creatorPlatformUserIDIndex = creatorIndex; }
            }

            return built.GetComponent<BuildPlan>();
        }

        // The local user's index in the world's player history, or -1 if it can't be found.
        internal static int LocalCreatorIndex()
        {
            // Everything here is reached by reflection: a missing type, property or field yields
            // null along the chain and so -1. Only the three caught exception types are swallowed;
            // any other propagates.
            try
            {
                var platform = Type.GetType("Splatform.PlatformManager, Splatform")
                    ?.GetProperty("DistributionPlatform", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                var user = platform?.GetType().GetProperty("LocalUser")?.GetValue(platform);
                var me = user?.GetType().GetProperty("PlatformUserID")?.GetValue(user);
                var world = ZNet.World;
                var history = world?.GetType().GetField("m_playerHistory")?.GetValue(world) as System.Collections.IList;
                if (me == null || history == null) return -1;
                for (int i = 0; i < history.Count; i++)
                {
                    var entry = history[i];
                    // object.Equals needs the same type and value, so an id of another type never
                    // matches.
                    if (entry != null && object.Equals(entry.GetType().GetField("m_id")?.GetValue(entry), me)) return i;
                }
            }
            catch (Exception e) when (e is TargetInvocationException || e is MissingMemberException || e is InvalidCastException) { }
            return -1;
        }

        internal readonly HashSet<Collider> Colliders = new HashSet<Collider>();
        /// <summary>
        /// Every awake plan, added in Awake and removed in OnDestroy.
        /// </summary>
        internal static readonly List<BuildPlan> Loaded = new List<BuildPlan>();
    }
}
