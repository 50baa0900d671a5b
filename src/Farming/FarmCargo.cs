/*
 * Packs items into a versioned cargo blob and reads it back, rebuilds inventories from saved bytes
 * under strict checks, and moves cargo into a destination inventory. The cargo format is a header
 * of 1, the item version and an item count, then one length-prefixed save blob per item. Each
 * reader throws InvalidDataException on unknown versions, impossible counts or unread trailing
 * bytes instead of returning a partial result. Loaded items take their prefab and shared data from
 * ObjectDB, so Unpack and RestoreInventory fail unless ObjectDB.instance can resolve every item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace Fenvelor.Farming;

internal static class FarmCargo
{
    internal const int MaxBytes = 16777216, OldItemVersion = 109;
    private static int itemVersion;
    /// <summary>
    /// Saves an empty 1x1 inventory once and reads its leading int, so the value is whatever
    /// version the game's Inventory.Save writes. Zero marks the cache as not yet filled.
    /// </summary>
    internal static int ItemVersion => itemVersion==0 ? itemVersion=BitConverter.ToInt32(InventoryBytes(new Inventory("Fenvelor item version",null,1,1)),0):itemVersion;
    internal static bool KnownVersion(int version)=>version==OldItemVersion||version==ItemVersion;
    /// <summary>
    /// True for zero bytes or for exactly the 12-byte header Pack writes for an empty list. A null
    /// array is not empty.
    /// </summary>
    internal static bool Empty(byte[] bytes)=>bytes is not null&&(bytes.Length==0||(bytes.Length==12&&BitConverter.ToInt32(bytes,0)==1&&KnownVersion(BitConverter.ToInt32(bytes,4))&&BitConverter.ToInt32(bytes,8)==0));
    internal static byte[] Pack(IList<ItemDrop.ItemData> items)
    { var p=new ZPackage(); p.Write(1); p.Write(ItemVersion); p.Write(items.Count);
      // Each item is saved into its own package and written as one byte array, so Unpack can check
      // that each item used exactly its own bytes.
      foreach(var i in items){ if(i is null||!i.m_dropPrefab||i.m_stack<=0) throw new InvalidDataException("Invalid cargo item"); var q=new ZPackage(); i.Save(q); p.Write(q.GetArray()); }
      // Throws instead of cutting items off, so the caller keeps the harvest unresolved rather
      // than storing partial cargo.
      var bytes=p.GetArray(); if(bytes.Length>MaxBytes) throw new InvalidDataException("Cargo serialization limit exceeded; harvest must remain unresolved, never truncate"); return bytes; }
    internal static List<ItemDrop.ItemData> Unpack(byte[] bytes)
    { if(bytes is null||bytes.Length==0) return new();
      if(bytes.Length>MaxBytes) throw new InvalidDataException("Oversized cargo");
      var p=new ZPackage(bytes); int version; if(p.ReadInt()!=1||!KnownVersion(version=p.ReadInt())) throw new InvalidDataException("Unknown cargo schema");
      // Caps count at one item per eight bytes, so a corrupt count fails here instead of driving a
      // long loop.
      int count=p.ReadInt(); if(count<0||count>bytes.Length/8) throw new InvalidDataException("Invalid cargo count");
      List<ItemDrop.ItemData> list=new();
      for(int n=0;n<count;n++)
      { var blob=ReadBytes(p); var q=new ZPackage(blob); var loaded=ItemDrop.ItemData.Load(q,(Version.Item)version); var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(loaded.Item1):null; var drop=prefab?prefab.GetComponent<ItemDrop>():null;
        // The item must resolve to a live ItemDrop prefab, have a positive stack and use its whole
        // blob; otherwise the call throws.
        if(loaded.Item1==0||loaded.Item2 is null||!drop||loaded.Item2.m_stack<=0||q.GetPos()!=q.Size()) throw new InvalidDataException("Cargo prefab/data unavailable; original bytes retained");
        // The first four bytes of the blob are passed as the saved value for the durability nudge.
        loaded.Item2.m_dropPrefab=prefab; loaded.Item2.m_shared=drop.m_itemData.m_shared; KeepDurability(loaded.Item2,BitConverter.ToInt32(blob,0)); list.Add(loaded.Item2); }
      if(p.GetPos()!=p.Size()) throw new InvalidDataException("Trailing cargo data");
      return list; }
    /// <summary>
    /// Nudges a float durability up by one representable step at a time, at most four steps, until
    /// durability*100 truncated reaches the saved int. For example, if 49.999996*100 truncates to
    /// 4999 but saved is 5000, a step or two can reach it. A saved value of zero or less does
    /// nothing.
    /// </summary>
    internal static void KeepDurability(ItemDrop.ItemData item,int saved)
    { for(int n=0;n<4 && saved>0 && (int)(item.m_durability*100f)<saved;n++)
      { var raw=BitConverter.ToInt32(BitConverter.GetBytes(item.m_durability),0)+1;
        item.m_durability=BitConverter.ToSingle(BitConverter.GetBytes(raw),0); } }
    internal static byte[] ReadBytes(ZPackage p)
    { int len=p.ReadInt(); if(len<0||len>MaxBytes||len>p.Size()-p.GetPos()) throw new InvalidDataException("Invalid blob length"); return p.ReadByteArray(len); }
    /// <summary>
    /// Two null arrays count as unequal, so a missing receipt never matches a missing expected
    /// value.
    /// </summary>
    internal static bool Equal(byte[] a,byte[] b)=>a!=null&&b!=null&&a.Length==b.Length&&(ReferenceEquals(a,b)||a.SequenceEqual(b));
    internal enum DepositEvidence { Receipt, Before, After, Ambiguous }
    internal static DepositEvidence Evidence(byte[] current,byte[] before,byte[] after,byte[] receipt,byte[] expected)
    { if(!Equal(receipt,expected)) return SameInventory(current,before)?DepositEvidence.Before:SameInventory(current,after)?DepositEvidence.After:DepositEvidence.Ambiguous;
      return DepositEvidence.Receipt; }
    internal static bool SameInventory(byte[] a,byte[] b)
    { if(Equal(a,b)) return true; if(a is null||b is null||a.Length!=b.Length||a.Length<4||!KnownVersion(BitConverter.ToInt32(a,0))||!KnownVersion(BitConverter.ToInt32(b,0))) return false;
      return a.Skip(4).SequenceEqual(b.Skip(4)); }
    internal static byte[] Identity(ItemDrop.ItemData item)
    { var clone=item.Clone(); clone.m_stack=1; clone.m_gridPos=new Vector2i(0,0); clone.m_equipped=clone.m_pickedUp=false; var p=new ZPackage(); clone.Save(p); return p.GetArray(); }
    internal static byte[] StackIdentity(ItemDrop.ItemData item)
    { var clone=item.Clone(); clone.m_cheated=false; return Identity(clone); }
    internal static byte[] InventoryBytes(Inventory inventory)
    { var p=new ZPackage(); inventory.Save(p); return p.GetArray(); }
    internal static Inventory RestoreInventory(byte[] bytes,int width,int height)
    { if(bytes is null||bytes.Length<6||bytes.Length>MaxBytes||width<=0||height<=0) throw new InvalidDataException("Invalid prepared inventory");
      var p=new ZPackage(bytes); int version=p.ReadInt(); if(!KnownVersion(version)) throw new InvalidDataException("Unknown prepared inventory version");
      // The long cast keeps width*height from overflowing before the count is compared with it.
      int count=p.ReadUShort(); if(count>(long)width*height||count>bytes.Length/8) throw new InvalidDataException("Invalid prepared inventory count");
      var inventory=new Inventory("Fenvelor container transaction",null,width,height); var seen=new HashSet<Vector2i>();
      for(int n=0;n<count;n++)
      { int pos=p.GetPos(); var loaded=ItemDrop.ItemData.Load(p,(Version.Item)version); var prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(loaded.Item1):null; var drop=prefab?prefab.GetComponent<ItemDrop>():null; var item=loaded.Item2;
        // Rejects unknown prefabs, stacks outside 1..max stack size, slots outside the grid and
        // two items in one slot.
        if(loaded.Item1==0||item is null||!drop||drop.m_itemData.m_shared is null||item.m_stack<=0||item.m_stack>drop.m_itemData.m_shared.m_maxStackSize||item.m_gridPos.x<0||item.m_gridPos.x>=width||item.m_gridPos.y<0||item.m_gridPos.y>=height||!seen.Add(item.m_gridPos)) throw new InvalidDataException("Prepared inventory item unavailable or invalid");
        // Items go straight into the item list at their saved slots. pos marks where this item's
        // bytes began.
        item.m_dropPrefab=prefab; item.m_shared=drop.m_itemData.m_shared; KeepDurability(item,BitConverter.ToInt32(bytes,pos)); inventory.GetAllItems().Add(item); }
      // Re-saves the rebuilt inventory and requires the same bytes, version int aside, so any loss
      // in the round trip throws.
      if(p.GetPos()!=p.Size()||!SameInventory(InventoryBytes(inventory),bytes)) throw new InvalidDataException("Prepared inventory cannot be restored losslessly");
      return inventory; }
    /// <summary>
    /// Sums stack sizes per prefab hash without looking up prefabs, so it works even when ObjectDB
    /// cannot resolve the items.
    /// </summary>
    internal static Dictionary<int,int> Totals(byte[] bytes)
    { if(bytes is null||bytes.Length<6||bytes.Length>MaxBytes) throw new InvalidDataException("Invalid prepared inventory");
      var p=new ZPackage(bytes); int version=p.ReadInt(); if(!KnownVersion(version)) throw new InvalidDataException("Unknown prepared inventory version");
      int count=p.ReadUShort(); if(count>bytes.Length/8) throw new InvalidDataException("Invalid prepared inventory count");
      var totals=new Dictionary<int,int>();
      for(int n=0;n<count;n++){ var (hash,item)=ItemDrop.ItemData.Load(p,(Version.Item)version); if(hash==0||item is null||item.m_stack<=0) throw new InvalidDataException("Prepared inventory item invalid"); totals.TryGetValue(hash,out int old); totals[hash]=old+item.m_stack; }
      if(p.GetPos()!=p.Size()) throw new InvalidDataException("Trailing prepared inventory data");
      return totals; }
    internal static Inventory CopyInventory(Inventory inventory)
    { var copy=new Inventory("Fenvelor transfer plan",null,inventory.GetWidth(),inventory.GetHeight()); copy.GetAllItems().AddRange(inventory.GetAllItems().Select(i=>i.Clone())); return copy; }
    internal static List<ItemDrop.ItemData> FromDrops(List<KeyValuePair<GameObject,int>> drops,bool cheated)
    { var list=new List<ItemDrop.ItemData>();
      foreach(var drop in drops)
      { if(drop.Value<0||!drop.Key||!drop.Key.GetComponent<ItemDrop>()) throw new InvalidDataException("Unsupported native loot entry");
        // checked makes an overflowing count times prefab stack throw instead of wrapping.
        var prefabItem=drop.Key.GetComponent<ItemDrop>().m_itemData; int remaining=checked(drop.Value*prefabItem.m_stack); if(prefabItem.m_shared.m_maxStackSize<1) throw new InvalidDataException("Invalid native stack limit");
        // Splits the total into full stacks plus a remainder. For count 3, prefab stack 20 and max
        // stack 50, the 60 items become stacks of 50 and 10. A count of zero adds nothing.
        while(remaining>0){ var item=prefabItem.Clone(); item.m_dropPrefab=drop.Key; item.m_stack=Math.Min(remaining,item.m_shared.m_maxStackSize); item.m_worldLevel=(byte)Game.m_worldLevel; item.m_cheated=cheated; list.Add(item); remaining-=item.m_stack; }
      } return list; }
    /// <summary>
    /// Returns what did not fit and puts what was placed into moved. Cargo entries are cloned, so
    /// the cargo list is left unchanged.
    /// </summary>
    internal static List<ItemDrop.ItemData> Transfer(Inventory destination,List<ItemDrop.ItemData> cargo,out List<ItemDrop.ItemData> moved)
    { moved=new(); var remaining=new List<ItemDrop.ItemData>();
      foreach(var source in cargo){ var item=source.Clone(); int stored=item.m_stack; var identity=StackIdentity(item);
        // First tops up existing stacks with the same stack identity. For example, 70 incoming
        // onto an existing 40 with max 50 adds 10.
        foreach(var existing in destination.GetAllItems()) if(item.m_stack>0 && Equal(StackIdentity(existing),identity))
        { int add=Math.Min(item.m_stack,Math.Max(0,existing.m_shared.m_maxStackSize-existing.m_stack)); if(add>0&&item.m_cheated) existing.m_cheated=true; existing.m_stack+=add; item.m_stack-=add; }
        while(item.m_stack>0)
        { var slot=destination.FindEmptySlot(false); if(slot.x<0)break; var part=item.Clone(); part.m_stack=Math.Min(item.m_stack,item.m_shared.m_maxStackSize); if(part.m_stack<=0) throw new InvalidDataException("Invalid cargo stack size"); part.m_gridPos=slot; part.m_equipped=false; destination.GetAllItems().Add(part); item.m_stack-=part.m_stack; }
        // moved holds source clones sized to the placed amount. In the example, with no empty slot
        // left, 60 were placed, so moved gets 10 and remaining gets 60.
        if(item.m_stack>0) remaining.Add(item); if(stored>item.m_stack){ var m=source.Clone(); m.m_stack=stored-item.m_stack; moved.Add(m); } }
      return remaining; }
}
