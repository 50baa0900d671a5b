/*
 * Maps each trophy prefab name to one creature prefab that drops it, and rolls a creature's drop
 * table, optionally scaled for a level. Build fills the map lazily from the scene's prefabs.
 * Creature and IsTrophy call Build before each lookup. The map is rebuilt whenever
 * ZNetScene.instance is no longer the scene it was built from. The Roll overloads look up the
 * creature's CharacterDrop by hash and pass the result to FarmCargo.FromDrops. The level overload
 * goes through Leveled, which takes the random roll, the amount rule and the player count as
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Guarding;

internal static class GuardTrophies
{
    // Built from the world's prefabs, not assumed: every trophy and the creature that drops it.
    private static readonly Dictionary<string, string> creatures = new(StringComparer.Ordinal);
    /// <summary>
    /// The scene instance the map was built from; a different instance forces a rebuild.
    /// </summary>
    private static ZNetScene scene;

    private static void Build()
    {
        // The map is reused only when it was built for the current scene and holds entries, so an
        // empty map is rebuilt on every call.
        if (scene == ZNetScene.instance && creatures.Count > 0)
        {
            return;
        }

        scene = ZNetScene.instance;
        creatures.Clear();
        if (!scene)
        {
            return;
        }

        // Collects, for each trophy name, every qualifying creature prefab that lists it, without
        // duplicates.
        var resources = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var prefab in scene.m_prefabs)
        {
            var creature = prefab ? prefab.GetComponent<Character>() : null;
            var drop = prefab ? prefab.GetComponent<CharacterDrop>() : null;
            // Bosses (by flag or faction), players, this mod's own "Fenvelor" prefabs and
            // creatures without a drop list are never a trophy's source.
            if (creature && drop && !creature.m_boss && !creature.GetComponent<Player>() &&
                creature.m_faction != Character.Faction.Boss && !prefab.name.StartsWith("Fenvelor", StringComparison.Ordinal) &&
                drop.m_drops != null)
            {
                foreach (var entry in drop.m_drops)
                {
                    // Null entries and entries without a prefab are skipped, and only prefab names
                    // starting with "Trophy" (case-sensitive) count.
                    var name = entry?.m_prefab ? entry.m_prefab.name : null;
                    if (name != null && name.StartsWith("Trophy", StringComparison.Ordinal))
                    {
                        if (!resources.TryGetValue(name, out var who))
                        {
                            resources[name] = who = [];
                        }

                        if (!who.Contains(prefab.name))
                        {
                            who.Add(prefab.name);
                        }
                    }
                }
            }
        }

        foreach (var pair in resources)
        {
            // One creature is chosen per trophy. A dropper named exactly like the trophy minus
            // "Trophy", ignoring case, wins: for "TrophyWolf" dropped by "Wolf_cub" and "Wolf",
            // that is "Wolf". Otherwise the shortest name wins, with ties broken ordinally: of
            // "Bb" and "Aa", it picks "Aa".
            var named = pair.Key.Substring("Trophy".Length);
            creatures[pair.Key] = pair.Value.FirstOrDefault(name => string.Equals(name, named, StringComparison.OrdinalIgnoreCase)) ??
                                  pair.Value.OrderBy(name => name.Length).ThenBy(name => name, StringComparer.Ordinal).First();
        }
    }

    // The creature a trophy belongs to, or null.
    internal static string Creature(string trophy)
    {
        // A null or empty name returns null without building the map.
        if (string.IsNullOrEmpty(trophy))
        {
            return null;
        }

        Build();
        return creatures.TryGetValue(trophy, out var creature) ? creature : null;
    }

    internal static bool IsTrophy(ItemDrop.ItemData item)
    {
        // The item must be of the Trophy type and its drop prefab must map to a creature, so a
        // trophy that only an excluded creature drops is not counted.
        return item != null && item.m_dropPrefab && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy &&
               Creature(item.m_dropPrefab.name) != null;
    }

    internal static string CreatureName(string creature)
    {
        var prefab = creature != null && ZNetScene.instance ? ZNetScene.instance.GetPrefab(creature) : null;
        var character = prefab ? prefab.GetComponent<Character>() : null;
        // Gives the localized display name when the prefab has a Character; otherwise the raw
        // name, or "nothing" for null.
        return character ? Localization.instance.Localize(character.m_name) : creature ?? "nothing";
    }

    // The creature's own drop table, rolled the way the creature would roll it. Empty when the
    // world does not know the creature.
    internal static List<ItemDrop.ItemData> Roll(int creature)
    {
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(creature) : null;
        var drop = prefab ? prefab.GetComponent<CharacterDrop>() : null;
        return drop ? FarmCargo.FromDrops(drop.GenerateDropList(), false) : [];
    }

    // The same table for a higher level: level-scaled drops have their chance and amount
    // doubled per level above one, and a per-player drop gives one for each player.
    internal static List<ItemDrop.ItemData> Roll(int creature, int level)
    {
        // Level 1 or below uses the game's own unscaled roll.
        if (level <= 1)
        {
            return Roll(creature);
        }

        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(creature) : null;
        var drop = prefab ? prefab.GetComponent<CharacterDrop>() : null;
        // Amounts come from Game.ScaleDrops when a game exists, otherwise from Random.Range. The
        // player count comes from ZNet, or is 1 without it.
        return drop
            ? FarmCargo.FromDrops(Leveled(drop.m_drops, level, () => UnityEngine.Random.value,
                d => Game.instance ? Game.instance.ScaleDrops(d.m_prefab, d.m_amountMin, d.m_amountMax) : UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax),
                ZNet.instance ? ZNet.instance.GetNrOfPlayers() : 1), false)
            : [];
    }

    internal static int LevelFactor(int level)
    {
        // Computes 2^(level-1), at least 1. Level 3 gives 4; level 0 gives 0.5, which truncates to
        // 0 and is raised to 1.
        return Mathf.Max(1, (int)Mathf.Pow(2f, level - 1));
    }

    internal static List<KeyValuePair<GameObject, int>> Leveled(List<CharacterDrop.Drop> table, int level, Func<float> roll, Func<CharacterDrop.Drop, int> amount, int players)
    {
        var bag = new List<KeyValuePair<GameObject, int>>();
        var factor = LevelFactor(level);
        foreach (var entry in table)
        {
            if (entry == null || !entry.m_prefab)
            {
                continue;
            }

            // A level-multiplied entry with a 0.25 chance at level 3 gets 1.0. The roll is skipped
            // only when it exceeds the chance, so that entry always drops.
            var chance = entry.m_chance * (entry.m_levelMultiplier ? factor : 1);
            if (roll() > chance)
            {
                continue;
            }

            // A dontScale entry bypasses the amount callback and draws directly from its min/max
            // range.
            var count = entry.m_dontScale ? UnityEngine.Random.Range(entry.m_amountMin, entry.m_amountMax) : amount(entry);
            // The count is scaled unless levelMultiplierNotAmount is set: 2 at level 3 becomes 8.
            if (entry.m_levelMultiplier && !entry.m_levelMultiplierNotAmount)
            {
                count *= factor;
            }

            if (entry.m_onePerPlayer)
            {
                // A per-player drop replaces whatever count was computed with the player count.
                count = players;
            }

            // Counts are capped at 100, and zero or negative counts add nothing.
            count = Mathf.Min(count, 100);
            if (count > 0)
            {
                bag.Add(new KeyValuePair<GameObject, int>(entry.m_prefab, count));
            }
        }

        return bag;
    }
}
