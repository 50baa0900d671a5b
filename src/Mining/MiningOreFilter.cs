using System;
using System.Collections.Generic;
using System.Linq;

// Which ores a shrine's Orebringers leave in the ground: each ore has a toggle
// on the post panel's Ores tab.
//
// Stored on the shrine ZDO as a comma-separated list of skipped ore items under
// "fenvelor.mining.ores.v1"; nothing present means everything is mined.
namespace Fenvelor.Mining {
    static class MiningOreFilter {
        internal const string Key = "fenvelor.mining.ores.v1";

        /// <summary>
        /// Scrap iron is the ore kind a crypt chest yields, so it shares the filter's item name
        /// "IronScrap".
        /// </summary>
        internal const string CryptChestOre = "IronScrap";

        internal static HashSet<string> Skipped(ZDO post) {
            // A missing ZDO and a missing key both read as the empty set, so everything is mined.
            return Parse(post?.GetString(Key, "") ?? "");
        }

        // Members outside the claimable list are dropped.
        internal static HashSet<string> Parse(string text) {
            // Duplicates in the stored text collapse here, and an empty or all-comma string gives
            // an empty set.
            return new HashSet<string>(
                (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(MiningTargets.OreItems.Contains),
                StringComparer.Ordinal);
        }

        // Serialising order is ordinal, not hash order — so the next save doesn't
        // reshuffle between games.
        internal static string Write(IEnumerable<string> skipped) {
            return string.Join(",", skipped
                .Where(MiningTargets.OreItems.Contains).Distinct().OrderBy(s => s, StringComparer.Ordinal));
        }

        internal const string AllSkipped = "Nothing to mine: every ore in range is unticked on the shrine's Ores tab";

        // A target is allowed when nothing is skipped, it has no claimable ores,
        // or at least one of its ores is not skipped.
        internal static bool Allows(HashSet<string> skipped, IList<string> ores) {
            // A prefab with no claimable ores is never blocked by the filter, so unticking every
            // ore cannot stop it being picked.
            return skipped == null || skipped.Count == 0 || ores == null || ores.Count == 0
                || ores.Any(o => !skipped.Contains(o));
        }

        // The same answer for a prefab, using its cached ore list (OresOf).
        internal static bool Allows(HashSet<string> skipped, int prefab) {
            return Allows(skipped, OresOf(prefab));
        }

        // The claimable ores a prefab drops. Cached per prefab and invalidated by
        // any scene swap.
        static ZNetScene oresScene;
        static readonly Dictionary<int, List<string>> ores = new Dictionary<int, List<string>>();

        internal static List<string> OresOf(int prefab) {
            var scene = ZNetScene.instance;
            if (!scene) return null;
            // A new ZNetScene can map hashes to different prefabs, so the whole cache goes when
            // the scene instance changes.
            if (oresScene != scene) { ores.Clear(); oresScene = scene; }
            if (ores.TryGetValue(prefab, out var cached)) return cached;
            var eligible = MiningTargets.Eligible();
            var go = scene.GetPrefab(prefab);
            List<string> list = null;
            // Prefabs that are missing, not eligible, or of kind None cache null, and Allows then
            // treats them as allowed.
            if (go && eligible != null && eligible.TryGetValue(prefab, out var kind) && kind != MiningState.Kind.None) {
                var all = new List<string>();
                MiningTargets.DropNames(go, kind, all);
                // Claimable subset only (MiningTargets.OreItems); null stays for
                // prefabs that aren't mining targets at all.
                list = all.Where(MiningTargets.OreItems.Contains).ToList();
            }
            // Keeps the cache from growing without bound.
            if (ores.Count >= 512) ores.Clear();
            // Null results are cached as well, so a non-target prefab is looked up only once per
            // scene.
            return ores[prefab] = list;
        }

        // The tick boxes on the post's Ores tab, in display order. Bit n of a
        // radius edit's ore mask is Ores[n], so this order is part of that contract.
        internal sealed class Ore {
            internal string Item;
            internal string Label;
        }

        /// <summary>
        /// Reordering or inserting entries shifts the bit meaning of masks sent in radius edits;
        /// only appending keeps old masks valid.
        /// </summary>
        internal static readonly Ore[] Ores = {
            new Ore { Item = "CopperOre", Label = "Copper ore" },
            new Ore { Item = "TinOre", Label = "Tin ore" },
            new Ore { Item = "IronScrap", Label = "Scrap iron" },
            new Ore { Item = "SilverOre", Label = "Silver ore" },
            new Ore { Item = "Obsidian", Label = "Obsidian" },
            new Ore { Item = "FlametalOreNew", Label = "Flametal ore" },
        };

        // The game's own localized item name where there is one, the fixed
        // English above otherwise.
        internal static string Label(Ore ore) {
            var data = ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab(ore.Item)?.GetComponent<ItemDrop>()?.m_itemData : null;
            var text = data != null && Localization.instance != null ? Localization.instance.Localize(data.m_shared.m_name) : null;
            // A text still starting with "$" is an untranslated token, so the fixed English label
            // is used instead.
            return !string.IsNullOrEmpty(text) && !text.StartsWith("$") ? text : ore.Label;
        }
    }
}
