using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Foraging;

/// <summary>
///   <para>The chests one Wildbringer cairn's workers may empty into, read and written as one
///   stored field.</para>
/// </summary>
internal sealed class ForageOutputs
{
  internal const string Key = "fenvelor.forage.outputs.v1";
  internal const int MaxChests = 6;
  internal readonly List<FarmStorageState.Link> Chests = new();

  internal byte[] Serialize()
  {
    ZPackage pkg = new();
    pkg.Write(1);
    pkg.Write(Chests.Count);
    foreach (FarmStorageState.Link link in Chests) HaulerState.WriteLink(pkg, link);
    return pkg.GetArray();
  }

  /// <summary>
  ///   <para>Null on anything unfamiliar · one bad value must not become a default and quietly let
  ///   a cairn pick into the wrong chests or outside its own boundary.</para>
  /// </summary>
  internal static ForageOutputs Read(byte[] bytes)
  {
    // No field means nothing is linked yet, which is an empty list and not an error.
    if (bytes == null || bytes.Length == 0) return new ForageOutputs();
    // A valid field holds at least the version int and the count int, which is 8 bytes · anything
    // over 4096 is refused before parsing.
    if (bytes.Length < 8 || bytes.Length > 4096) return null;
    try
    {
      ZPackage pkg = new(bytes);
      if (pkg.ReadInt() != 1) return null;
      int count = pkg.ReadInt();
      if (count is < 0 or > MaxChests) return null;
      ForageOutputs outputs = new();
      for (int i = 0; i < count; ++i)
      {
        FarmStorageState.Link link = HaulerState.ReadLink(pkg);
        // A chest stored twice makes the field unreadable, so Link has to refuse duplicates before
        // writing.
        if (outputs.Chests.Any(l => l.Chest == link.Chest)) return null;
        outputs.Chests.Add(link);
      }
      // Any bytes left after the last link mean the layout isn't the one this reader knows, so the
      // whole field is rejected.
      return (int)pkg.GetPos() == pkg.Size() ? outputs : null;
    }
    catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or OverflowException)
    {
      return null;
    }
  }

  /// <summary>
  /// A null shrine reads as an empty list, not as null.
  /// </summary>
  internal static ForageOutputs Of(ZDO post) => Read(post?.GetByteArray(Key));

  /// <summary>
  ///   <para>Every linked chest, starting after the last one a worker tried and wrapping round ·
  ///   so a chest that is full or busy doesn't keep catching the same load every round.</para>
  /// </summary>
  internal IEnumerable<FarmStorageState.Link> Candidates(Guid previous, bool retryNext)
  {
    // If the last-tried chest has since been unlinked, the rotation restarts at the first chest.
    int start = Chests.FindIndex(c => c.Chest == previous);
    if (start < 0) start = 0;
    else if (retryNext) ++start;
    // Example: A, B, C with previous B and retryNext yields C, A, B. With no chests, nothing is
    // yielded and there is no modulo by zero.
    for (int i = 0; i < Chests.Count; ++i) yield return Chests[(start + i) % Chests.Count];
  }

  /// <summary>
  ///   <para>Returns a reason, or null with the chest · the pass checks this for every linked
  ///   chest each time it runs, so one that has been moved, walled off or shut away only loses
  ///   that chest · the others keep receiving.</para>
  /// </summary>
  internal static string Validate(ZDO post, FarmStorageState.Link link, out Container chest)
  {
    chest = null;
    if (post == null) return "Shrine unavailable";
    if (link == null) return "Not assigned";
    Vector3 center = post.GetPosition();
    float radius = ForagePost.Radius(post);
    // The stored position is checked before the chest is resolved, then the live position is
    // checked too, so both must lie inside the radius.
    if (!ForagePost.Inside(center, link.Position, radius)) return "Outside the work radius";
    chest = FarmStorage.Resolve(link);
    if (!chest) return "Not loaded / missing";
    if (!ForagePost.Inside(center, chest.transform.position, radius)) return "Outside the work radius";
    if (!chest.CheckAccess(link.Player) ||
        !FarmSettingsNetwork.HasAccess(chest.transform.position, link.Player) ||
        !FarmSettingsNetwork.HasAccess(center, link.Player)) return "Access denied";
    if (chest.IsInUse()) return "Chest in use";
    ZDO box = chest.GetComponent<ZNetView>().GetZDO();
    if (WorkerResources.Prepared(box)) return "Transfer pending";
    return null;
  }

  /// <summary>
  ///   <para>Wire commands reach this directly, so each mutation re-reads the nearby world and
  ///   one current stored field · a captured preview or stale page must not rewrite it.</para>
  /// </summary>
  internal static void Edit(ZDO post, ForageNetwork.Command c)
  {
    // The character must belong to the sending peer and carry the claimed player ID, and only the
    // shrine's owner applies the edit.
    Player p = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
    if (post == null || post.GetOwner() != ZNet.GetUID() || !p || p.IsDead() ||
        p.GetOwner() != c.Peer || p.GetPlayerID() != c.Player || !FarmSettingsNetwork.HasAccess(post.GetPosition(), c.Player)) return;
    ForageOutputs cur = Of(post);
    // An unreadable field is left as it is rather than replaced by a list built from nothing.
    if (cur == null)
    {
      c.Feedback = "This shrine's chest list can't be read right now. Nothing was changed.";
      return;
    }
    if (c.Action == ForageNetwork.Action.Radius)
    {
      // 64 is 8 m squared.
      if ((p.transform.position - post.GetPosition()).sqrMagnitude > 64f)
      {
        c.Feedback = "Stay within 8 m of the shrine.";
        return;
      }
      float radius = ForagePost.ClampRadius(c.Amount);
      if (c.Y == 1)
      {
        // The size is capped before the item list is decoded.
        if (c.Data.Length > 8192)
        {
          c.Feedback = "Too many unticked items. Nothing was changed.";
          return;
        }
        post.Set("fenvelor.forage.skipped.v1",
          ForageItems.Write(ForageItems.Parse(Encoding.UTF8.GetString(c.Data))));
      }
      post.Set("rb_forage_radius", radius);
      ForagePost.Bump(post);
      ForageScan.Forget();
      // The notice compares the requested amount, not the clamped one, so it explains why the
      // saved radius came out smaller.
      c.Feedback = "Changes saved." + (c.Amount > ForageAttachment.RadiusLimit(post) ?
        " This shrine's limit is " + ForageAttachment.RadiusLimit(post).ToString("0") + " m" +
        (ForageAttachment.Active(post, 1) ? "." : " (build a Wildbringer cairn for " +
          500f.ToString("0") + " m).") : "");
      return;
    }
    if (c.Action == ForageNetwork.Action.Link)
    {
      ZNetView view = FarmRecoveryRecord.Instance<ZNetView>(ZDOMan.instance.GetZDO(c.Target));
      Container chest = view ? view.GetComponent<Container>() : null;
      if (!view || !view.IsOwner() || !FarmStorage.Eligible(chest) || !chest.CheckAccess(c.Player) ||
          !FarmSettingsNetwork.HasAccess(view.transform.position, c.Player) ||
          (view.transform.position - p.transform.position).sqrMagnitude > 64f)
      {
        c.Feedback = "The chest wasn't linked. Stand within 8 m of a chest you built and can open, then click it again.";
        return;
      }
      if (!ForagePost.Inside(post.GetPosition(), view.transform.position, ForagePost.Radius(post)))
      {
        c.Feedback = "This chest is outside the work area. Move it inside or make the area bigger.";
        return;
      }
      ZDO box = view.GetZDO();
      if (!FarmStorage.Identity(box, "fenvelor.storage.identity.v1", out Guid identity))
      {
        if (!string.IsNullOrEmpty(box.GetString("fenvelor.storage.identity.v1")))
        {
          // The record an earlier assignment wrote is no longer readable as a valid identity.
          // Leave it untouched — generating a fresh one here would turn the chest into
          // something no earlier shrine could ever recognise.
          return;
        }
        identity = Guid.NewGuid();
        box.Set("fenvelor.storage.identity.v1", identity.ToString("N"));
      }
      // The slot being replaced is left out, so re-linking the same chest into its own slot is
      // allowed.
      if (cur.Chests.Where((_, i) => i != c.Index).Any(l => l.Chest == identity))
      {
        c.Feedback = "This chest is already linked to this shrine.";
        return;
      }
      FarmStorageState.Link link = new()
      {
        Chest = identity,
        Hint = box.m_uid,
        Position = view.transform.position,
        Player = c.Player,
        Prefab = box.GetPrefab()
      };
      // An index outside the list means append, and only an append is bound by MaxChests.
      if (c.Index >= 0 && c.Index < cur.Chests.Count) cur.Chests[c.Index] = link;
      else
      {
        if (cur.Chests.Count >= MaxChests)
        {
          c.Feedback = "All " + MaxChests + " chests are used. Unlink one first.";
          return;
        }
        cur.Chests.Add(link);
      }
      post.Set(Key, cur.Serialize());
      ForagePost.Bump(post);
      c.Feedback = "Chest " + (c.Index >= 0 && c.Index < cur.Chests.Count
        ? "replaced." : cur.Chests.Count + " linked. ") +
        (cur.Chests.Count < MaxChests ? "Click another chest, or press Escape when you're done." : "");
      c.Data = new[] { (byte)1 };
      return;
    }
    // Any other action, or an index that no longer exists, is ignored without feedback.
    if (c.Action != ForageNetwork.Action.Remove || c.Index < 0 || c.Index >= cur.Chests.Count) return;
    // Either end of the link can end it · a cairn you've since walked away from is still managed
    // by standing at the chest, and nothing else could ever undo its assignment.
    if ((p.transform.position - post.GetPosition()).sqrMagnitude > 64f &&
        (p.transform.position - cur.Chests[c.Index].Position).sqrMagnitude > 64f)
    {
      c.Feedback = "Stay within 8 m of the shrine or the chest.";
      return;
    }
    // Later chests shift down by one, so index-based commands from an older page point at
    // different chests.
    cur.Chests.RemoveAt(c.Index);
    post.Set(Key, cur.Serialize());
    ForagePost.Bump(post);
    c.Feedback = "Chest unlinked." + (cur.Chests.Count == 0
      ? " The Wildbringers stop until a chest is linked." : " What they pick goes to the other linked chests.");
  }
}
