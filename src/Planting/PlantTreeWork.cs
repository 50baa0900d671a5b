/*
 * Drives a resumable, journaled harvest that breaks a tree into its logs, stumps and spawned
 * pieces, one section at a time. Begin claims the tree and records its root section in a Job;
 * Advance then moves the section at Index through Waiting, Rolling, Captured, Spawning and
 * Removing, queuing each section's children right after it. Release lays unfinished sections down
 * instead. Every step change is passed to the caller's persist callback before or right after it
 * touches the world, so an interrupted job resumes from the journal. Tree, log and stump objects
 * carry reservation, section, consumed and released marks in their ZDOs, which tie them to one
 * operation and one section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Planting
{
    internal static class PlantTreeWork
    {
        /// <summary>
        /// Stored on each claimed section's ZDO as the operation Guid in "N" format; an empty value
        /// means the object is free, and CanHarvest refuses any tree that carries one.
        /// </summary>
        internal const string ReservationKey = "fenvelor.tree.operation.v1";
        /// <summary>
        /// Holds the section's Identity in "N" format, so Resolve can match a ZDO to its Section
        /// even after its ZDOID is no longer found.
        /// </summary>
        internal const string SectionKey = "fenvelor.tree.section.v1";
        /// <summary>
        /// Written with the operation id on a section's ZDO just before Advance zeroes its health
        /// and destroys it.
        /// </summary>
        internal const string ConsumedKey = "fenvelor.tree.consumed.v1";
        /// <summary>
        /// Written by Release before it clears the reservation, so a retried release of the same
        /// section recognises that it already let go of it.
        /// </summary>
        internal const string ReleasedKey = "fenvelor.tree.released.v1";
        /// <summary>
        /// Vertical spacing between logs stacked in the upright column: each next log's bottom is
        /// the previous top plus this gap.
        /// </summary>
        private const float ColumnGap = 0.25f;

        /// <summary>
        /// Advance runs a section through Waiting → Rolling → Captured → Spawning → Removing →
        /// Removed, and Release takes a Waiting section to Released. Rolling is persisted before
        /// drops are rolled, so finding it on resume means the roll outcome is unknown.
        /// </summary>
        internal enum Stage { Waiting, Rolling, Captured, Spawning, Removing, Removed, Released }

        /// <summary>
        /// One networked piece of the tree: the root, a log, a sub-log or a stump, with the pose it
        /// should have and how far it has been processed.
        /// </summary>
        internal sealed class Section
        {
            /// <summary>
            /// Parent stays Guid.Empty for the root; children get the Identity of the section that
            /// spawned them in QueueChildren.
            /// </summary>
            internal Guid Identity, Parent;
            /// <summary>
            /// ZDOID.None until the object is spawned or resolved; Begin fills it for the root.
            /// </summary>
            internal ZDOID Target;
            /// <summary>
            /// Stable hash of the prefab name, as produced by Describe.
            /// </summary>
            internal int Prefab;
            internal Vector3 Position, Scale;
            internal Quaternion Rotation;
            internal Stage Phase;
            /// <summary>
            /// Set and persisted before Instantiate. If the job resumes with this true and Target
            /// still None, Advance looks for an existing object instead of spawning a second one.
            /// </summary>
            internal bool SpawnAttempted;
            /// <summary>
            /// True for stump pieces. They stay where they are, are left out of the upright column,
            /// and push the column bottom and the laid-down row past their bounds.
            /// </summary>
            internal bool Stump;
        }

        internal sealed class Job
        {
            /// <summary>
            /// Non-empty id written into every ZDO mark; Read rejects Guid.Empty.
            /// </summary>
            internal Guid Operation;
            /// <summary>
            /// Set to the finished section's Identity when it left packed drops. While it is set,
            /// Advance pauses and the job is not Complete until AcknowledgeCargo receives the same
            /// Guid.
            /// </summary>
            internal Guid CargoReceipt;
            internal byte[] PendingCargo = Array.Empty<byte>();
            internal Vector3 Origin;
            internal Vector3 WorkPosition;
            internal bool HasWorkPosition;
            /// <summary>
            /// Position of the section being processed; from 0 to Sections.Count, where Count means
            /// every section is finished.
            /// </summary>
            internal int Index;
            internal bool Releasing;
            /// <summary>
            /// Last pause message; Pause persists only when it changes, and finished stages reset
            /// it to empty.
            /// </summary>
            internal string Reason = "";
            internal string ReplacementInput = "";
            internal bool ReplacementSeen;
            /// <summary>
            /// How many replacement seeds are owed, 1 or 2 as chosen by SeedGoal; ReplacementCount
            /// counts those already found in harvested cargo.
            /// </summary>
            internal int ReplacementGoal = 1;
            internal int ReplacementCount;
            /// <summary>
            /// Kept in processing order: QueueChildren inserts children right after the current
            /// Index, so the tree is walked depth first.
            /// </summary>
            internal readonly List<Section> Sections = new List<Section>();

            internal bool Complete => Index >= Sections.Count && CargoReceipt == Guid.Empty;

            /// <summary>
            /// Always writes format 4, in the field order that Read expects. Fields added after the
            /// section list sit at the end, so Read can gate them on the version.
            /// </summary>
            internal byte[] Serialize()
            {
                ZPackage p = new ZPackage();
                p.Write(4);
                p.Write(Operation.ToByteArray());
                p.Write(CargoReceipt.ToByteArray());
                p.Write(Origin);
                p.Write(Index);
                p.Write(Releasing);
                p.Write(PendingCargo);
                p.Write(Reason);
                p.Write(Sections.Count);
                foreach (Section s in Sections)
                {
                    p.Write(s.Identity.ToByteArray());
                    p.Write(s.Parent.ToByteArray());
                    p.Write(s.Target);
                    p.Write(s.Prefab);
                    p.Write(s.Position);
                    p.Write(s.Scale);
                    p.Write(s.Rotation);
                    p.Write((int)s.Phase);
                    p.Write(s.SpawnAttempted);
                    p.Write(s.Stump);
                }
                p.Write(HasWorkPosition);
                p.Write(WorkPosition);
                p.Write(ReplacementInput);
                p.Write(ReplacementSeen);
                p.Write(ReplacementGoal);
                p.Write(ReplacementCount);
                var b = p.GetArray();
                // Read enforces the same 16777216-byte limit, so a journal that this method
                // returns can always be read back.
                if (b.Length > 16777216) throw new InvalidDataException("Tree journal too large");
                return b;
            }

            /// <summary>
            /// Returns null for null or empty input and throws InvalidDataException for anything
            /// malformed. Formats 1 to 4 are accepted, and fields that a lower version lacks keep
            /// their Job defaults.
            /// </summary>
            internal static Job Read(byte[] bytes)
            {
                if (bytes == null || bytes.Length == 0) return null;
                if (bytes.Length > 16777216) throw new InvalidDataException("Tree journal too large");
                ZPackage p = new ZPackage(bytes);
                int version = p.ReadInt();
                if (version < 1 || version > 4) throw new InvalidDataException("Unknown tree journal");
                Job j = new Job
                {
                    Operation = ReadGuid(p),
                    CargoReceipt = ReadGuid(p),
                    Origin = p.ReadVector3(),
                    Index = p.ReadInt(),
                    Releasing = p.ReadBool(),
                    PendingCargo = FarmCargo.ReadBytes(p),
                    Reason = p.ReadString()
                };
                int count = p.ReadInt();
                // Index may equal count, which is a finished job; at least one section is required
                // and at most 4096.
                if (count < 1 || count > 4096 || j.Index < 0 || j.Index > count || j.Operation == Guid.Empty)
                    throw new InvalidDataException("Invalid tree journal");
                // Detects a repeated section Identity, which would make Resolve and the Parent
                // links ambiguous.
                HashSet<Guid> identities = new HashSet<Guid>();
                for (int i = 0; i < count; i++)
                {
                    Section s = new Section
                    {
                        Identity = ReadGuid(p),
                        Parent = ReadGuid(p),
                        Target = p.ReadZDOID(),
                        Prefab = p.ReadInt(),
                        Position = p.ReadVector3(),
                        Scale = p.ReadVector3(),
                        Rotation = p.ReadQuaternion(),
                        Phase = (Stage)p.ReadInt(),
                        SpawnAttempted = p.ReadBool(),
                        Stump = p.ReadBool()
                    };
                    // Each section needs a non-empty unique Identity, a non-zero prefab, a defined
                    // Stage and finite position, scale and rotation components.
                    if (s.Identity == Guid.Empty || !identities.Add(s.Identity) || s.Prefab == 0 || !Enum.IsDefined(typeof(Stage), s.Phase) || !Finite(s.Position) || !Finite(s.Scale) ||
                        !Finite(new Vector3(s.Rotation.x, s.Rotation.y, s.Rotation.z)) || float.IsNaN(s.Rotation.w) || float.IsInfinity(s.Rotation.w))
                        throw new InvalidDataException("Invalid tree section");
                    j.Sections.Add(s);
                }
                if (version >= 2)
                {
                    j.HasWorkPosition = p.ReadBool();
                    j.WorkPosition = p.ReadVector3();
                }
                // Below format 4 the goal keeps its default of 1, and the count is derived from
                // ReplacementSeen: seen gives 1 and unseen gives 0.
                if (version >= 3)
                {
                    j.ReplacementInput = p.ReadString();
                    j.ReplacementSeen = p.ReadBool();
                }
                if (version >= 4)
                {
                    j.ReplacementGoal = p.ReadInt();
                    j.ReplacementCount = p.ReadInt();
                }
                else j.ReplacementCount = j.ReplacementSeen ? 1 : 0;
                // Goal must be 1 or 2 and count must lie between 0 and the goal, e.g. goal 2 with
                // count 3 is rejected.
                if (j.ReplacementGoal < 1 || j.ReplacementGoal > 2 || j.ReplacementCount < 0 || j.ReplacementCount > j.ReplacementGoal)
                    throw new InvalidDataException("Invalid tree replacement count");
                if (j.ReplacementInput.Length > 128) throw new InvalidDataException("Invalid tree replacement input");
                // The whole buffer must be consumed. Trailing bytes or a non-finite Origin or
                // WorkPosition reject the journal.
                if (p.GetPos() != p.Size() || !Finite(j.Origin) || !Finite(j.WorkPosition)) throw new InvalidDataException("Invalid tree journal suffix");
                return j;
            }
        }

        /// <summary>
        /// Guids are stored as length-prefixed byte arrays, which must hold exactly 16 bytes.
        /// </summary>
        private static Guid ReadGuid(ZPackage p)
        {
            byte[] raw = FarmCargo.ReadBytes(p);
            if (raw.Length != 16) throw new InvalidDataException("Invalid tree identity");
            return new Guid(raw);
        }

        private static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
            !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        /// <summary>
        /// Ordinal, case-sensitive set of prefab names. A Destructible whose prefab name is listed
        /// counts as a tree even without a TreeBase.
        /// </summary>
        private static readonly HashSet<string> SmallTreeNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Beech_small1", "Beech_small2", "FirTree_small", "FirTree_small_dead",
            "SnowFirTree_small", "FirTree_oldLog", "FirTree_oldLog_deepnorth",
            "Bush01", "Bush01_deepnorth", "Bush01_heath", "Bush02_en",
            "YggaShoot_small1", "AshlandsBranch1", "AshlandsBranch2",
            "AshlandsBranch3", "AshlandsBush1", "shrub_2", "shrub_2_heath"
        };

        internal static GameObject PrefabByHash(int hash)
        {
            return ZNetScene.instance.GetPrefab(hash);
        }

        internal static bool IsTreePrefab(GameObject prefab) =>
            prefab && (prefab.GetComponent<TreeBase>() ||
                       (prefab.GetComponent<Destructible>() && SmallTreeNames.Contains(Utils.GetPrefabName(prefab))));

        /// <summary>
        /// True only when the patches report Ready, the object is a tree prefab with a valid net
        /// view, health is above zero (missing health reads as 1), no operation holds it and its
        /// whole section hierarchy passes Supported.
        /// </summary>
        internal static bool CanHarvest(GameObject target)
        {
            ZNetView z = target ? target.GetComponent<ZNetView>() : null;
            return PlantTreePatches.Ready && IsTreePrefab(target) && z && z.IsValid() &&
                   z.GetZDO().GetFloat(ZDOVars.s_health, 1f) > 0f &&
                   string.IsNullOrEmpty(z.GetZDO().GetString(ReservationKey, "")) &&
                   Supported(target);
        }

        internal static ZDO CurrentTarget(byte[] bytes)
        {
            return CurrentTarget(Job.Read(bytes));
        }

        internal static ZDO CurrentTarget(Job job)
        {
            return job != null && job.Index < job.Sections.Count ? Resolve(job.Sections[job.Index]) : null;
        }

        internal static Vector3 CurrentPosition(Job job)
        {
            // Falls back to Origin once every section is done.
            return job.Index >= job.Sections.Count ? job.Origin : job.Sections[job.Index].Position;
        }

        /// <summary>
        /// Accepts the recorded ZDOID when the prefab matches and the section mark is this Identity
        /// or still empty. The empty case covers a journal persisted in Begin before Claim wrote
        /// the mark. Otherwise searches FarmStorage within 80 units of the recorded position for
        /// the section mark.
        /// </summary>
        private static ZDO Resolve(Section s)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(s.Target);
            if (zdo != null && zdo.GetPrefab() == s.Prefab &&
                (zdo.GetString(SectionKey, "") == s.Identity.ToString("N") || zdo.GetString(SectionKey, "").Length == 0))
                return zdo;
            return FarmStorage.Find(s.Position, 80f, SectionKey, s.Identity, s.Prefab);
        }

        private static GameObject Instance(ZDO zdo)
        {
            return zdo != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
        }

        internal static GameObject Live(Section s) { return Instance(Resolve(s)); }

        /// <summary>
        /// Returns null unless the operation id, the persist callback and the work position are
        /// usable, the tree passes CanHarvest and this peer owns it.
        /// </summary>
        internal static Job Begin(GameObject target, Guid operation, Vector3 workPosition, Action<Job> persist)
        {
            ZNetView z = target ? target.GetComponent<ZNetView>() : null;
            if (operation == Guid.Empty || persist == null || !Finite(workPosition) ||
                !CanHarvest(target) || !z.IsOwner()) return null;
            Job job = new Job
            {
                Operation = operation,
                Origin = target.transform.position,
                WorkPosition = workPosition,
                HasWorkPosition = true,
                ReplacementInput = ReplacementEntry(target)?.InputName ?? "",
                ReplacementGoal = SeedGoal(operation)
            };
            Section root = Describe(target, target.transform, false);
            root.Target = z.GetZDO().m_uid;
            // The root already exists in the world, so it is marked as spawned and the spawn loop
            // never creates it.
            root.SpawnAttempted = true;
            job.Sections.Add(root);
            // The journal is persisted before the ZDO is claimed. A job that stops between the two
            // still finds its root, because Resolve accepts an empty section mark.
            persist(job);
            Claim(z.GetZDO(), job, root);
            PlantTreeSuspension.Attach(target);
            return job;
        }

        /// <summary>
        /// Measures the horizontal reach of the piece that will fall: the stub prefab if there is
        /// one, else the log prefab, else the prefab itself. Steps that far plus 1.75 from origin
        /// toward the target point, then drops the point onto the ground callback. Example: reach
        /// dx 3 and dz 4 gives 5 + 1.75 = 6.75 units away.
        /// </summary>
        internal static bool WorkPositionFor(GameObject prefab, Vector3 origin, Vector3 scale, Quaternion rotation,
            Vector3 toward, Func<Vector3, float> ground, out Vector3 position)
        {
            position = origin;
            if (!prefab || !Finite(origin) || !Finite(toward)) return false;
            TreeBase tree = prefab.GetComponent<TreeBase>();
            GameObject falling = tree && tree.m_stubPrefab ? tree.m_stubPrefab :
                                 (tree && tree.m_logPrefab ? tree.m_logPrefab : prefab);
            Bounds bounds;
            if (!PlantTreeSuspension.BoundsAt(falling, scale, origin, rotation, out bounds)) return false;
            float dx = Mathf.Max(Mathf.Abs(bounds.min.x - origin.x), Mathf.Abs(bounds.max.x - origin.x));
            float dz = Mathf.Max(Mathf.Abs(bounds.min.z - origin.z), Mathf.Abs(bounds.max.z - origin.z));
            float value = Mathf.Sqrt(dx * dx + dz * dz) + 1.75f;
            Vector3 axis = toward - origin;
            axis.y = 0f;
            // A toward point closer than 0.1 units horizontally gives no direction, so the code
            // falls back to world forward.
            if (axis.sqrMagnitude < 0.01f) axis = Vector3.forward;
            position = origin + axis.normalized * value;
            position.y = ground(position);
            return Finite(position);
        }

        private static bool AvailableWorkPosition(GameObject prefab, Vector3 origin, Vector3 scale,
            Quaternion rotation, Vector3 toward, out Vector3 position)
        {
            position = Vector3.zero;
            if (!ZoneSystem.instance) return false;
            Vector3 axis = toward - origin;
            axis.y = 0f;
            if (axis.sqrMagnitude < 0.01f) axis = Vector3.forward;
            // Tries eight headings, starting from the requested one and widening by 45 degrees
            // each side up to the opposite direction. It takes the first point with no collider of
            // these layers in a 0.7-radius sphere 1.2 units above the ground.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "piece_nonsolid", "vehicle");
            foreach (float angle in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
            {
                Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * axis;
                if (!WorkPositionFor(prefab, origin, scale, rotation, origin + direction,
                        point => ZoneSystem.instance.GetGroundHeight(point), out position)) continue;
                if (!Physics.CheckSphere(position + Vector3.up * 1.2f, 0.7f, mask, QueryTriggerInteraction.Ignore))
                    return true;
            }
            return false;
        }

        internal static bool TryWorkPosition(GameObject target, Vector3 toward, out Vector3 groundPoint)
        {
            groundPoint = Vector3.zero;
            return target && AvailableWorkPosition(target, target.transform.position,
                target.transform.localScale, target.transform.rotation, toward, out groundPoint);
        }

        /// <summary>
        /// Only fills a missing work position, as in journals read from format 1; the root
        /// section's prefab, scale and rotation stand in for the tree.
        /// </summary>
        internal static bool PrepareWorkPosition(Job job, Vector3 toward, Action<Job> persist)
        {
            if (job.HasWorkPosition) return true;
            if (!ZNetScene.instance || !ZoneSystem.instance || job.Sections.Count == 0) return false;
            Section s = job.Sections[0];
            if (!AvailableWorkPosition(ZNetScene.instance.GetPrefab(s.Prefab), job.Origin,
                    s.Scale, s.Rotation, toward, out Vector3 position)) return false;
            job.WorkPosition = position;
            job.HasWorkPosition = true;
            persist(job);
            return true;
        }

        /// <summary>
        /// Throws if a different operation already reserves the object; re-claiming by the same
        /// operation only rewrites the marks.
        /// </summary>
        private static void Claim(ZDO zdo, Job job, Section section)
        {
            string active = zdo.GetString(ReservationKey, "");
            if (active.Length != 0 && active != job.Operation.ToString("N")) throw new InvalidOperationException("Tree belongs to another operation");
            zdo.Set(ReservationKey, job.Operation.ToString("N"));
            zdo.Set(SectionKey, section.Identity.ToString("N"));
        }

        /// <summary>
        /// Identity is fresh on each call. Position and rotation come from the given transform,
        /// which may be a spawn point rather than the prefab. Scale is later replaced in Children.
        /// </summary>
        private static Section Describe(GameObject prefab, Transform point, bool stump)
        {
            return new Section
            {
                Identity = Guid.NewGuid(),
                Prefab = Utils.GetPrefabName(prefab).GetStableHashCode(),
                Position = point.position,
                Rotation = point.rotation,
                Scale = point.localScale,
                Stump = stump
            };
        }

        /// <summary>
        /// Picks the drop table from TreeBase, else TreeLog, else DropOnDestroyed; null if none of
        /// them is present.
        /// </summary>
        private static DropTable Table(GameObject section)
        {
            TreeBase b = section.GetComponent<TreeBase>();
            if (b != null) return b.m_dropWhenDestroyed;
            TreeLog l = section.GetComponent<TreeLog>();
            if (l != null) return l.m_dropWhenDestroyed;
            DropOnDestroyed d = section.GetComponent<DropOnDestroyed>();
            return d ? d.m_dropWhenDestroyed : null;
        }

        internal static void DropNames(GameObject section, List<string> names)
        {
            DropNames(section, names, new HashSet<int>());
        }

        /// <summary>
        /// Collects the drop item names of the whole hierarchy. It follows the log and stub of a
        /// tree, the sub-log of a log, or a destructible's spawn. The seen set stops revisits and
        /// cycles, but the list keeps repeated names from distinct prefabs.
        /// </summary>
        private static void DropNames(GameObject section, List<string> names, HashSet<int> seen)
        {
            if (!section || !seen.Add(section.GetInstanceID())) return;
            DropTable t = Table(section);
            if (t?.m_drops != null)
                foreach (DropTable.DropData d in t.m_drops)
                    if (d.m_item) names.Add(d.m_item.name);
            TreeBase b = section.GetComponent<TreeBase>();
            TreeLog l = section.GetComponent<TreeLog>();
            Destructible destructible = section.GetComponent<Destructible>();
            if (b)
            {
                DropNames(b.m_logPrefab, names, seen);
                DropNames(b.m_stubPrefab, names, seen);
            }
            else if (l)
            {
                DropNames(l.m_subLogPrefab, names, seen);
            }
            else if (destructible) DropNames(destructible.m_spawnWhenDestroyed, names, seen);
        }

        internal static bool Supported(GameObject section)
        {
            return Supported(section, new HashSet<int>());
        }

        /// <summary>
        /// path holds only the prefabs on the current recursion chain and is popped on return. A
        /// prefab reached again on another branch is checked again, while one that leads back to
        /// itself fails.
        /// </summary>
        private static bool Supported(GameObject section, HashSet<int> path)
        {
            if (!section || !section.GetComponent<ZNetView>() || !path.Add(section.GetInstanceID()))
                return false;
            DropTable table = Table(section);
            // Every drop must be an item prefab with ItemDrop, or the hierarchy is rejected.
            if (table != null && table.m_drops.Any(d => !d.m_item || !d.m_item.GetComponent<ItemDrop>()))
                return false;
            TreeBase tree = section.GetComponent<TreeBase>();
            TreeLog log = section.GetComponent<TreeLog>();
            Destructible destructible = section.GetComponent<Destructible>();
            bool supported;
            // A tree needs a log prefab, a spawn point and a supported log, and a stub if it has
            // one must be supported too. A log without sub-logs is an end point. Anything else
            // must be a Destructible whose spawned prefab, if any, is supported.
            if (tree)
                supported = tree.m_logPrefab && tree.m_logSpawnPoint &&
                            Supported(tree.m_logPrefab, path) &&
                            (!tree.m_stubPrefab || Supported(tree.m_stubPrefab, path));
            else if (log)
                supported = log.m_subLogPrefab
                    ? log.m_subLogPoints != null && log.m_subLogPoints.All(p => p) &&
                      Supported(log.m_subLogPrefab, path)
                    : true;
            else supported = destructible && (!destructible.m_spawnWhenDestroyed ||
                                              Supported(destructible.m_spawnWhenDestroyed, path));
            path.Remove(section.GetInstanceID());
            return supported;
        }

        /// <summary>
        /// A tree yields its log at the log spawn point and its stub in place of the tree; a log
        /// yields one section per sub-log point; a small destructible yields its spawned prefab and
        /// keeps the caller's stump flag.
        /// </summary>
        private static List<Section> Children(GameObject target, bool stump)
        {
            List<Section> result = new List<Section>();
            TreeBase tree = target.GetComponent<TreeBase>();
            TreeLog log = target.GetComponent<TreeLog>();
            if (tree)
            {
                result.Add(Describe(tree.m_logPrefab, tree.m_logSpawnPoint, false));
                if (tree.m_stubPrefab) result.Add(Describe(tree.m_stubPrefab, tree.transform, true));
            }
            else if (log && log.m_subLogPrefab)
            {
                foreach (Transform point in log.m_subLogPoints)
                {
                    Section section = Describe(log.m_subLogPrefab, point, false);
                    // Without point rotation, each sub-log takes the parent log's rotation instead
                    // of its point's.
                    if (!log.m_useSubLogPointRotation) section.Rotation = log.transform.rotation;
                    result.Add(section);
                }
            }
            else
            {
                Destructible small = target.GetComponent<Destructible>();
                if (small != null && small.m_spawnWhenDestroyed)
                    result.Add(Describe(small.m_spawnWhenDestroyed, target.transform, stump));
            }
            // Every child inherits the parent object's local scale, not the prefab's or spawn
            // point's.
            foreach (Section section in result) section.Scale = target.transform.localScale;
            return result;
        }

        /// <summary>
        /// Inserting after Index puts the children next in line. Example: [root] becomes [root,
        /// log, stump]; splitting the log at Index 1 then inserts its sub-logs at 2, ahead of the
        /// stump.
        /// </summary>
        internal static void QueueChildren(Job job, Section parent, List<Section> children)
        {
            foreach (Section child in children) child.Parent = parent.Identity;
            job.Sections.InsertRange(job.Index + 1, children);
        }

        /// <summary>
        /// The upright column starts 0.55 above the origin, or 0.55 above the highest top of any
        /// stump that is still present.
        /// </summary>
        private static float ColumnBottom(Job job, IEnumerable<Section> sections, Func<int, GameObject> prefab)
        {
            float bottom = job.Origin.y + 0.55f;
            foreach (Section stump in sections.Where(s => s.Stump && s.Phase != Stage.Removed && s.Phase != Stage.Released))
                if (PlantTreeSuspension.BoundsAt(prefab(stump.Prefab), stump.Scale, stump.Position, stump.Rotation,
                        out Bounds b)) bottom = Mathf.Max(bottom, b.max.y + 0.55f);
            return bottom;
        }

        /// <summary>
        /// Stacks only the non-stump log children, each upright on the origin column, one after
        /// another upward. When the object being split is itself a log, the column does not start
        /// below that log's own bounds. Example: bottom 10.55, a log whose top lands at 14.0 makes
        /// the next bottom 14.25. Returns false if any pose cannot be computed.
        /// </summary>
        internal static bool ArrangeChildren(Job job, GameObject target, IList<Section> children, Func<int, GameObject> prefab)
        {
            float bottom = ColumnBottom(job, job.Sections.Concat(children), prefab);
            if (target.GetComponent<TreeLog>() &&
                PlantTreeSuspension.BoundsAt(target, target.transform.localScale, target.transform.position,
                    target.transform.rotation, out Bounds splitBounds))
                bottom = Mathf.Max(bottom, splitBounds.min.y);
            foreach (Section child in children)
            {
                GameObject source = prefab(child.Prefab);
                if (child.Stump || !source || !source.GetComponent<TreeLog>()) continue;
                if (!PlantTreeSuspension.UprightPose(source, child.Scale, 0f, job.Origin, bottom,
                        out child.Position, out child.Rotation, out float top)) return false;
                bottom = top + ColumnGap;
            }
            return true;
        }

        /// <summary>
        /// Re-plans every waiting log from the current Index onward on one column. movedCurrent
        /// reports a shift of the current section above 0.1 units or a turn of 0.1 degrees or more.
        /// The journal is persisted before any live object moves. Objects that are not loaded,
        /// owned and authorized keep their old pose until a later pass.
        /// </summary>
        private static bool ArrangeRemaining(Job job, Action<Job> persist, Func<ZDO, bool> authorize, out bool movedCurrent)
        {
            movedCurrent = false;
            float bottom = ColumnBottom(job, job.Sections, PrefabByHash);
            List<Section> changed = new List<Section>();
            foreach (Section section in job.Sections.Skip(job.Index).Where(s => s.Phase == Stage.Waiting && !s.Stump))
            {
                GameObject source = PrefabByHash(section.Prefab);
                if (!source || !source.GetComponent<TreeLog>()) continue;
                Vector3 oldPosition = section.Position;
                Quaternion oldRotation = section.Rotation;
                if (!PlanUprightSection(job, section, source, bottom, out float top)) return false;
                if (ReferenceEquals(section, job.Sections[job.Index]))
                    movedCurrent = (oldPosition - section.Position).sqrMagnitude > 0.01f ||
                                   Quaternion.Angle(oldRotation, section.Rotation) >= 0.1f;
                bottom = top + ColumnGap;
                changed.Add(section);
            }
            if (changed.Count == 0) return true;
            persist(job);
            foreach (Section section in changed)
            {
                ZDO zdo = Resolve(section);
                GameObject go = Instance(zdo);
                ZNetView z = go ? go.GetComponent<ZNetView>() : null;
                // Sections that cannot be touched now are skipped without failing the arrangement.
                if (!z || !z.IsOwner() || !authorize(zdo)) continue;
                Claim(zdo, job, section);
                PlantTreeSuspension.Attach(go);
                PlantTreeSuspension.ApplyPose(go, section.Position, section.Rotation);
            }
            return true;
        }

        /// <summary>
        /// Computes the upright pose on the column above bottom. An existing pose within 0.1
        /// degrees, centred within 0.01 of the origin column and not below bottom is kept, so
        /// repeated passes do not nudge logs that are already in place.
        /// </summary>
        internal static bool PlanUprightSection(Job job, Section section,
            GameObject prefab, float bottom, out float top)
        {
            if (!PlantTreeSuspension.UprightPose(prefab, section.Scale, 0f, job.Origin, bottom,
                    out Vector3 position, out Quaternion rotation, out top))
                return false;
            // Preserve an already upright pose that sits on the column.
            if (Quaternion.Angle(section.Rotation, rotation) < 0.1f &&
                PlantTreeSuspension.BoundsAt(prefab, section.Scale, section.Position, section.Rotation,
                    out Bounds current) &&
                Mathf.Abs(current.center.x - job.Origin.x) < 0.01f &&
                Mathf.Abs(current.center.z - job.Origin.z) < 0.01f && current.min.y >= bottom - 0.01f)
            {
                position = section.Position;
                rotation = section.Rotation;
                top = current.max.y;
            }
            section.Position = position;
            section.Rotation = rotation;
            return true;
        }

        /// <summary>
        /// Lays every unremoved log flat in a row along +x. The row starts past the right edge of
        /// the rightmost stump, or at origin x, with 0.5 between logs. All such logs are walked in
        /// journal order to find the offsets, but only current gets a pose. Example: offset 100 and
        /// extents.x 2 give centre 102.5, and the next offset is 104.5.
        /// </summary>
        internal static bool PlanReleasePose(Job job, Section current, Func<int, GameObject> prefab, Func<Vector3, float> ground)
        {
            float offset = job.Origin.x;
            foreach (Section stump in job.Sections.Where(s => s.Stump))
                if (PlantTreeSuspension.BoundsAt(prefab(stump.Prefab), stump.Scale, stump.Position, stump.Rotation,
                        out Bounds b)) offset = Mathf.Max(offset, b.max.x);
            foreach (Section section in job.Sections.Where(s => !s.Stump && s.Phase != Stage.Removed))
            {
                GameObject log = prefab(section.Prefab);
                if (!log || !log.GetComponent<TreeLog>()) continue;
                if (!PlantTreeSuspension.HorizontalPose(log, section.Scale, out Quaternion rotation, out Bounds bounds))
                    return false;
                const float gap = 0.5f;
                float center = offset + gap + bounds.extents.x;
                Vector3 position = new Vector3(center - bounds.center.x, 0f, job.Origin.z - bounds.center.z);
                offset = center + bounds.extents.x;
                if (!ReferenceEquals(section, current)) continue;
                // The resting height is the highest ground under the centre and the four footprint
                // corners, plus 0.05 clearance. That stops the log from being sunk into a slope.
                float rest = ground(new Vector3(center, job.Origin.y, job.Origin.z));
                for (int i = 0; i < 4; i++)
                {
                    float x = center + ((i & 1) == 0 ? -bounds.extents.x : bounds.extents.x);
                    float z = job.Origin.z + ((i & 2) == 0 ? -bounds.extents.z : bounds.extents.z);
                    rest = Mathf.Max(rest, ground(new Vector3(x, job.Origin.y, z)));
                }
                position.y = rest + 0.05f - bounds.min.y;
                if (!Finite(position)) return false;
                current.Position = position;
                current.Rotation = rotation;
                return true;
            }
            // Reached when current is a stump, has no TreeLog or is already removed.
            return false;
        }

        /// <summary>
        /// Rolls the section's drop table once, each drop as amount 1. Log drops go through the
        /// game's drop conversion, which may change the prefab and the amount. The cheated flag is
        /// passed on to the packed cargo. No table gives an empty pack.
        /// </summary>
        internal static byte[] RollStage(GameObject target, bool cheated)
        {
            DropTable table = Table(target);
            if (table == null) return FarmCargo.Pack(new List<ItemDrop.ItemData>());
            List<GameObject> drops = table.GetDropList();
            List<KeyValuePair<GameObject, int>> native = new List<KeyValuePair<GameObject, int>>();
            HitData hit = new HitData();
            foreach (GameObject go in drops)
            {
                int amount = 1;
                GameObject stack = target.GetComponent<TreeLog>() && Game.instance
                    ? Game.instance.CheckDropConversion(hit, go.GetComponent<ItemDrop>(), go, ref amount)
                    : go;
                native.Add(new KeyValuePair<GameObject, int>(stack, amount));
            }
            return FarmCargo.Pack(FarmCargo.FromDrops(native, cheated));
        }

        /// <summary>
        /// Always returns false. It persists only when the reason text changes, so a repeated pause
        /// does not rewrite the journal on every call.
        /// </summary>
        private static bool Pause(Job job, Action<Job> persist, string reason)
        {
            if (job.Reason != reason) { job.Reason = reason; persist(job); }
            return false;
        }

        /// <summary>Advances a tree tail; volatile native dependencies pause.</summary>
        internal static bool Advance(Job job, Action<Job> persist, Func<ZDO, bool> authorize)
        {
            // Returns true when the current section reaches Removed, and false when it pauses or
            // nothing could be done. A Waiting section that is not interrupted goes through every
            // stage in this one call.
            if (job == null || job.Complete || !PlantTreePatches.Ready) return false;
            // Drops from the previous section must be acknowledged before the next section is
            // touched.
            if (job.CargoReceipt != Guid.Empty) return Pause(job, persist, "Delivering tree harvest");
            Section current = job.Sections[job.Index];
            ZDO zdo = Resolve(current);
            GameObject target = Instance(zdo);
            if (current.Phase == Stage.Rolling)
                return Pause(job, persist, "Tree roll outcome unresolved; saved journal retained");
            // The object is already gone after removal began. Only a server whose census of the
            // 80-unit area is Ready, and which finds neither the ZDOID nor the section mark there,
            // may count the section as removed.
            if (current.Phase == Stage.Removing && zdo == null)
            {
                // Complete only on the server with a complete area view that no longer holds the section.
                if (!ZNet.instance || !ZNet.instance.IsServer() ||
                    FarmCensus.Collect(current.Position, 80f, out List<ZDO> objects) != FarmCensus.State.Ready ||
                    objects.Any(r => r != null && r.IsValid() &&
                        (r.m_uid == current.Target || r.GetString(SectionKey, "") == current.Identity.ToString("N"))))
                    return Pause(job, persist, "Tree removal needs a complete area view; journal retained");
                FinishStage(job, current);
                persist(job);
                return true;
            }
            if (!target || !target.GetComponent<ZNetView>().IsOwner() || !authorize(zdo))
                return Pause(job, persist, "Tree section unavailable or synchronizing");
            // Reclaimed on every pass so the reservation and section marks are present before any
            // change.
            Claim(zdo, job, current);
            PlantTreeSuspension.Attach(target);
            if (current.Phase == Stage.Waiting)
            {
                if (!Supported(target)) return Pause(job, persist, "Unsupported tree hierarchy; section retained");
                if (!ArrangeRemaining(job, persist, authorize, out bool movedCurrent))
                    return Pause(job, persist, "Native log geometry is unavailable; sections retained");
                // The current log was just moved into the column, so splitting waits for a later
                // pass that sees it already in place.
                if (movedCurrent) return Pause(job, persist, "Approaching upright tree section");
                List<Section> children = Children(target, current.Stump);
                if (!ArrangeChildren(job, target, children, hash => ZNetScene.instance.GetPrefab(hash)))
                    return Pause(job, persist, "Native log geometry is unavailable; sections retained");
                // Rolling is persisted before the roll. A job that stops inside this block resumes
                // as Rolling and pauses instead of rolling a second time.
                current.Phase = Stage.Rolling;
                persist(job);
                byte[] roll = RollStage(target, zdo.GetBool(ZDOVars.s_cheated, false));
                QueueChildren(job, current, children);
                job.PendingCargo = roll;
                current.Phase = Stage.Captured;
                persist(job);
            }
            if (current.Phase == Stage.Captured || current.Phase == Stage.Spawning)
            {
                // Only children of this section are spawned or resolved. Children that already
                // have a Target are skipped, so a resumed pass continues where it stopped.
                foreach (Section child in job.Sections.Where(s => s.Parent == current.Identity))
                {
                    if (child.Target != ZDOID.None) continue;
                    if (child.SpawnAttempted)
                    {
                        ZDO creating = Resolve(child);
                        if (creating == null) return Pause(job, persist, "Tree section spawn unresolved; saved journal retained");
                        child.Target = creating.m_uid;
                        persist(job);
                        continue;
                    }
                    GameObject prefab = ZNetScene.instance.GetPrefab(child.Prefab);
                    if (!prefab) return Pause(job, persist, "Native tree section prefab unavailable");
                    child.SpawnAttempted = true;
                    current.Phase = Stage.Spawning;
                    persist(job);
                    GameObject spawned = UnityEngine.Object.Instantiate(prefab, child.Position, child.Rotation);
                    ZNetView zn = spawned.GetComponent<ZNetView>();
                    if (!zn || !zn.IsValid() || !zn.IsOwner())
                        throw new InvalidOperationException("Tree section spawn ownership unavailable");
                    zn.SetLocalScale(child.Scale);
                    if (target.GetComponent<TreeBase>())
                    {
                        Rigidbody rb = spawned.GetComponent<Rigidbody>();
                        // Children of a full tree get rigidbody mass scaled by the x scale, with
                        // inertia recomputed.
                        if (rb != null) { rb.mass *= child.Scale.x; rb.ResetInertiaTensor(); }
                    }
                    Claim(zn.GetZDO(), job, child);
                    child.Target = zn.GetZDO().m_uid;
                    PlantTreeSuspension.Attach(spawned);
                    persist(job);
                }
                // Reached only after every child has a Target.
                current.Phase = Stage.Removing;
                persist(job);
            }
            if (current.Phase == Stage.Removing)
            {
                // The consumed mark and zero health are written before Destroy and before the
                // journal moves on.
                zdo.Set(ConsumedKey, job.Operation.ToString("N"));
                zdo.Set(ZDOVars.s_health, 0f);
                ZNetScene.instance.Destroy(target);
                FinishStage(job, current);
                persist(job);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves Index past the section. When the section left non-empty cargo, its Identity
        /// becomes the receipt that blocks Advance until AcknowledgeCargo.
        /// </summary>
        private static void FinishStage(Job job, Section current)
        {
            current.Phase = Stage.Removed;
            job.Index++;
            if (!FarmCargo.Empty(job.PendingCargo)) job.CargoReceipt = current.Identity;
            job.Reason = "";
        }

        /// <summary>
        /// Returns false unless receipt matches the outstanding one. Replacement input items found
        /// in the cargo raise the count, capped at the goal: goal 2, count 0 and 3 found gives 2.
        /// The checked sum throws on overflow.
        /// </summary>
        internal static bool AcknowledgeCargo(Job job, Guid receipt)
        {
            if (receipt == Guid.Empty || job.CargoReceipt != receipt) return false;
            if (!string.IsNullOrEmpty(job.ReplacementInput))
            {
                int found = PlantReserves.Count(FarmCargo.Unpack(job.PendingCargo), job.ReplacementInput);
                job.ReplacementCount = Math.Min(job.ReplacementGoal, checked(job.ReplacementCount + found));
                job.ReplacementSeen = job.ReplacementCount > 0;
            }
            job.CargoReceipt = Guid.Empty;
            job.PendingCargo = Array.Empty<byte>();
            job.Reason = "";
            return true;
        }

        /// <summary>
        /// First tree entry in the catalog whose grown prefabs include the target's prefab name;
        /// null for a null target or no match.
        /// </summary>
        internal static PlantCatalog.Entry ReplacementEntry(GameObject target)
        {
            return target
                ? PlantCatalog.Entries.FirstOrDefault(e => e.IsTree && e.GrownPrefabs.Any(p =>
                    p && p.name == Utils.GetPrefabName(target)))
                : null;
        }

        /// <summary>
        /// Yields the seeds still owed, goal minus count, at the current world level. Nothing is
        /// yielded unless the job is complete, not releasing and every section is Removed, so a job
        /// with released sections yields none. Throws if the input name does not resolve to an item
        /// prefab.
        /// </summary>
        internal static byte[] ReplacementSeed(Job job, Func<string, GameObject> resolve)
        {
            if (!job.Complete || job.Releasing || job.ReplacementCount >= job.ReplacementGoal ||
                string.IsNullOrEmpty(job.ReplacementInput) ||
                job.Sections.Any(s => s.Phase != Stage.Removed)) return Array.Empty<byte>();
            GameObject prefab = resolve(job.ReplacementInput);
            if (!prefab || !prefab.GetComponent<ItemDrop>())
                throw new InvalidDataException("Tree replacement seed definition unavailable");
            return FarmCargo.Pack(new List<ItemDrop.ItemData>
            {
                PlantHarvest.NativeItem(prefab, job.ReplacementGoal - job.ReplacementCount, Game.m_worldLevel)
            });
        }

        internal static int SeedGoal(Guid operation)
        {
            // Uses the first four bytes of the id as an unsigned number: a remainder of 0 modulo 3
            // owes two seeds, anything else one. Example: 9 gives 2 and 10 gives 1.
            return BitConverter.ToUInt32(operation.ToByteArray(), 0) % 3U == 0U ? 2 : 1;
        }

        /// <summary>
        /// Releases unfinished sections of a tree; a complete job needs no release.
        /// </summary>
        internal static bool Release(Job job, Action<Job> persist, Func<ZDO, bool> authorize)
        {
            // A complete job returns true at once. Otherwise Releasing is set, so ReplacementSeed
            // yields nothing for this job.
            if (job == null || job.Complete) return true;
            job.Releasing = true;
            if (job.CargoReceipt != Guid.Empty)
                return Pause(job, persist, "Retain captured tree cargo before releasing sections");
            Section current = job.Sections[job.Index];
            // A section already past Waiting has started rolling or spawning, so it is finished
            // through Advance rather than abandoned.
            if (current.Phase != Stage.Waiting) return Advance(job, persist, authorize);
            ZDO zdo = Resolve(current);
            GameObject target = Instance(zdo);
            if (!target || !target.GetComponent<ZNetView>().IsOwner() || !authorize(zdo))
                return Pause(job, persist, "Unfinished tree section must be loaded to release safely");
            string operation = job.Operation.ToString("N");
            // An unreserved section was never claimed by this job, so it is marked Released
            // without touching any marks.
            if (zdo.GetString(ReservationKey, "").Length == 0)
            {
                PlantTreeSuspension.Release(target);
                ReleaseResource(zdo, job.Operation);
                current.Phase = Stage.Released;
                job.Index++;
                job.Reason = "";
                persist(job);
                return true;
            }
            // A log still reserved by this job is first laid flat beside the stump. The pose is
            // persisted before the space check and the move, so a retry reuses the same target
            // pose.
            if (zdo.GetString(ReservationKey, "") == operation && target.GetComponent<TreeLog>())
            {
                if (!ZoneSystem.instance || !PlanReleasePose(job, current,
                        hash => ZNetScene.instance.GetPrefab(hash), point => ZoneSystem.instance.GetGroundHeight(point)))
                    return Pause(job, persist, "Native log resting ground is unavailable; section retained");
                persist(job);
                if (!PlantTreeSuspension.ClearRestingPose(target, current.Position, current.Rotation))
                    return Pause(job, persist, "Clear space beside the stump to release unfinished logs safely");
                if (!authorize(zdo) || !PlantTreeSuspension.ApplyPose(target, current.Position, current.Rotation))
                    return Pause(job, persist, "Unfinished tree section ownership changed; resting pose retained");
            }
            // The released mark from an earlier attempt means only the reservation, suspension and
            // worker lease remain to clear.
            if (zdo.GetString(ReleasedKey, "") == operation)
            {
                if (zdo.GetString(ReservationKey, "") == operation)
                {
                    zdo.Set(ReservationKey, "");
                    PlantTreeSuspension.Release(target);
                }
                ReleaseResource(zdo, job.Operation);
                current.Phase = Stage.Released; job.Index++; job.Reason = ""; persist(job); return true;
            }
            // Any other reservation belongs to a different operation, and the section is left
            // alone.
            if (zdo.GetString(ReservationKey, "") != operation)
                return Pause(job, persist, "Unfinished tree reservation changed; journal retained");
            // The released mark is written before the reservation is cleared, so an attempt cut
            // off between the two still ends in the branch above.
            zdo.Set(ReleasedKey, operation);
            zdo.Set(ReservationKey, "");
            PlantTreeSuspension.Release(target);
            ReleaseResource(zdo, job.Operation);
            current.Phase = Stage.Released; job.Index++; job.Reason = ""; persist(job);
            return true;
        }

        /// <summary>
        /// Reads a worker lease stored on the section's ZDO and releases it only when the lease
        /// belongs to this operation.
        /// </summary>
        internal static void ReleaseResource(ZDO section, Guid operation)
        {
            if (section != null && WorkerResources.TryRead(
                    section.GetByteArray("fenvelor.worker.resource.v1", null), out WorkerResources.Lease lease) &&
                lease != null && lease.Operation == operation)
                WorkerResources.Release(section, lease.Worker, operation);
        }
    }
}
