/*
 * Maps a mined object's prefab hash to an optional progression gate and reports whether that gate
 * is open. Of caches one result per prefab, including null results, and empties the cache whenever
 * ZNetScene.instance changes, so each scene starts fresh. Open asks WorkGates for the gate's state
 * and builds a reason string only when asked to explain.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Mining {
    internal static class MiningGate {
        internal static readonly global::Fenvelor.Progression.Gate Crypt = new global::Fenvelor.Progression.Gate(global::Fenvelor.Progression.Tier.Swamp, "IronScrap");

        /// <summary>
        /// Null entries are stored on purpose, so a prefab with no gate is worked out once per
        /// scene and not on every call.
        /// </summary>
        private static readonly Dictionary<int, global::Fenvelor.Progression.Gate?> byPrefab = new Dictionary<int, global::Fenvelor.Progression.Gate?>();
        private static ZNetScene scene;

        internal static global::Fenvelor.Progression.Gate? Of(int prefabHash) {
            if (scene != ZNetScene.instance) {
                byPrefab.Clear();
                scene = ZNetScene.instance;
            }
            global::Fenvelor.Progression.Gate? cached;
            // On a miss TryGetValue leaves cached null, and that null is what gets stored if the
            // prefab is missing or is not an eligible mining target.
            if (byPrefab.TryGetValue(prefabHash, out cached)) { return cached; }
            Dictionary<int, MiningState.Kind> eligible = MiningTargets.Eligible();
            GameObject prefab = scene ? scene.GetPrefab(prefabHash) : null;
            MiningState.Kind kind;
            if (eligible != null && prefab && eligible.TryGetValue(prefabHash, out kind)) {
                List<string> names = new List<string>();
                MiningTargets.DropNames(prefab, kind, names);
                cached = global::Fenvelor.Progression.WorkGates.Ore(names);
            }
            byPrefab[prefabHash] = cached;
            return cached;
        }

        internal static bool Open(int prefabHash, bool explain, out string reason, out bool waiting) {
            return Open(Of(prefabHash), explain, out reason, out waiting);
        }

        internal static bool Open(global::Fenvelor.Progression.Gate? gate, bool explain, out string reason, out bool waiting) {
            reason = null;
            waiting = false;
            // A missing gate means the target is unrestricted.
            if (!gate.HasValue) { return true; }
            global::Fenvelor.Progression.GateState state = global::Fenvelor.Progression.WorkGates.Check(gate.Value);
            if (state == global::Fenvelor.Progression.GateState.Open) { return true; }
            // Waiting is true only for the Waiting state; any other closed state returns false
            // with waiting still false.
            waiting = state == global::Fenvelor.Progression.GateState.Waiting;
            if (explain) {
                reason = global::Fenvelor.Progression.WorkGates.Reason(gate.Value, state);
            }
            return false;
        }
    }
}
