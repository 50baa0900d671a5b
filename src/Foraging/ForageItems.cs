using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Foraging;

internal static class ForageItems {
  // A comma list of item prefabs the pickers ignore, stored on the post. The
  // limits bound work per pick cycle and keep the key well inside a ZDO.
  internal const string Key = "fenvelor.forage.skipped.v1";
  internal const int MaxSkipped = 128, MaxBytes = 8 * 1024;
  internal const string AllSkipped = "Nothing to pick: everything in range is unticked on the Items tab";
  private static ZDOMan observed;
  /// <summary>
  /// Decoded chest contents, keyed by ZDO id, along with the data revision they came from.
  /// </summary>
  private static readonly Dictionary<ZDOID, Seen> chests=new();
  private sealed class Seen { internal uint Revision; internal List<string> Items; }

  /// <summary>
  /// A post without the key skips nothing.
  /// </summary>
  internal static HashSet<string> Skipped(ZDO post) => Parse(post?.GetString(Key, "") ?? "");

  /// <summary>
  /// Names are trimmed, invalid ones dropped and the first 128 kept, so " a,,b " yields a and b
  /// when both are valid.
  /// </summary>
  internal static HashSet<string> Parse(string text) => new(
    (text ?? "").Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries)
      .Select(s => s.Trim()).Where(Valid).Take(MaxSkipped), StringComparer.Ordinal);

  /// <summary>
  /// Deduplicated and sorted ordinally, so one set always writes one string.
  /// </summary>
  internal static string Write(IEnumerable<string> skipped) => string.Join(",",
    skipped.Where(Valid).Distinct().OrderBy(s => s, StringComparer.Ordinal).Take(MaxSkipped));

  /// <summary>
  /// The comma is the list separator, so names holding one are refused. Prefab existence is checked
  /// only once ObjectDB is up; before that, any short name passes.
  /// </summary>
  internal static bool Valid(string item) => !string.IsNullOrEmpty(item) && item.Length <= 64 &&
    item.IndexOf(',') < 0 && (!ObjectDB.instance || ObjectDB.instance.GetItemPrefab(item));

  /// <summary>
  /// An empty skip list or an unnamed item is always allowed.
  /// </summary>
  internal static bool Allows(HashSet<string> skipped, string item) =>
    skipped == null || skipped.Count == 0 || string.IsNullOrEmpty(item) || !skipped.Contains(item);

  // The prefab a forage action picks: the entry's own item, or for a loose item
  // drop the item prefab its record names. Empty when that cannot be resolved.
  internal static string ItemOf(ZDO z,ForageScan.Entry entry) {
    if (entry==null) return "";
    if (entry.Item.Length>0 || entry.Kind!=ForageState.Task.Item || z==null) return entry.Item;
    int prefab=z.GetInt(ZDOVars.s_itemPrefab,0);
    var item=prefab==0 || !ObjectDB.instance ? null : ObjectDB.instance.GetItemPrefab(prefab);
    return item ? item.name : "";
  }

  // The prefab names a world chest stores, decoded from its ZDO bytes and cached
  // against the ZDO revision so only a changed chest is decoded again. Null means the
  // record or container prefab cannot be decoded and must be treated as open. Items
  // are named by their drop prefab, the ids a skip list stores.
  internal static List<string> ChestItems(ZDO chest) {
    if (chest==null || !ZNetScene.instance) return null;
    // A new world drops every record this indexes.
    if (observed!=ZDOMan.instance) { chests.Clear(); observed=ZDOMan.instance; }
    Seen seen;
    // Null results are cached too, so an undecodable chest is tried again only after its data
    // changes.
    if (chests.TryGetValue(chest.m_uid,out seen) && seen.Revision==chest.DataRevision) return seen.Items;
    List<string> items=null;
    byte[] bytes=chest.GetByteArray(ZDOVars.s_items,null);
    var prefab=ZNetScene.instance.GetPrefab(chest.GetPrefab());
    var con=prefab ? prefab.GetComponent<Container>() : null;
    // A chest without item bytes, or without a Container on its prefab, stays null and is treated
    // as open.
    if (bytes!=null && bytes.Length>0 && con) {
      // Only these decode failures are absorbed; any other exception propagates.
      try {
        items=FarmCargo.RestoreInventory(bytes,con.m_width,con.m_height).GetAllItems()
          .Where(ForagePick.Takes).Select(i => i.m_dropPrefab.name).Distinct().ToList();
      } catch (Exception e) when (e is InvalidDataException || e is IOException ||
                                  e is ArgumentException || e is OverflowException) { items=null; }
    }
    // The cache is emptied all at once at 512 chests to bound its size.
    if (chests.Count>=512) chests.Clear();
    chests[chest.m_uid]=new Seen { Revision=chest.DataRevision, Items=items };
    return items;
  }

  // False only when every pickable item the chest holds is skipped. An unreadable
  // chest counts as wanted.
  internal static bool ChestWants(ZDO chest,HashSet<string> skipped) {
    // With nothing skipped, no chest is decoded.
    if (skipped==null || skipped.Count==0) return true;
    var items=ChestItems(chest);
    return items==null || items.Any(i => !skipped.Contains(i));
  }

  // Each entry kind is wanted on its own terms: a chest by its goods, anything else
  // by the prefab the action picks.
  internal static bool Wants(ZDO z,ForageScan.Entry entry,HashSet<string> skipped) {
    if (skipped==null || skipped.Count==0) return true;
    return entry.Kind==ForageState.Task.Chest ? ChestWants(z,skipped) : Allows(skipped,ItemOf(z,entry));
  }

  // The item prefab's in-game name, as the panel labels it.
  internal static string Label(string item) {
    var prefab=ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
    return ForageScan.ItemName(prefab ? prefab.GetComponent<ItemDrop>() : null, item);
  }
}
