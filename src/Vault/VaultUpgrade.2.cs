/*
 * Binds each placed vault upgrade piece to one nearby Deephold and serves queries about which
 * upgrades and vaults belong together. Start polls Bind every 2 s after 0.3 s. On the ZDO owner,
 * Bind writes the identity of the nearest Deephold within 5 m into the piece's ZDO under
 * BindingKey, and does nothing further once that value is set. With no Deephold in range, or with
 * another upgrade of the same level already bound to that Deephold, the piece destroys itself
 * through WearNTear. The static Loaded list, kept by Awake and OnDestroy, feeds the static lookups
 * and the hover text.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Fenvelor.Vault;

internal sealed class VaultUpgrade : MonoBehaviour, Hoverable
{
    /// <summary>
    /// An empty string under this key means the piece is unbound.
    /// </summary>
    internal const string BindingKey = "fenvelor.vault.upgrade.vault.v1";
    internal static readonly List<VaultUpgrade> Loaded = new();
    internal static readonly Color Color = new(1f, 0.72f, 0.25f);
    /// <summary>
    /// This 1-based level indexes UpgradeNames and UpgradeTitles.
    /// </summary>
    [SerializeField] internal int Level;
    private ZNetView view;

    private void Awake() { view = GetComponent<ZNetView>(); Loaded.Add(this); }
    private void Start() { InvokeRepeating(nameof(Bind), 0.3f, 2f); }
    private void OnDestroy() { CancelInvoke(); Loaded.Remove(this); }

    private void Bind()
    {
        // Ghost placement previews and levels outside 1..UpgradeNames.Length never bind.
        if (!view || !view.IsValid() || !view.IsOwner() || view.m_ghost || Level < 1 || Level > VaultRegistration.UpgradeNames.Length) return;
        ZDO zdo = view.GetZDO(); if (zdo.GetString(BindingKey).Length > 0) return;
        // Only pieces with a recorded creator bind.
        Piece piece = GetComponent<Piece>(); if (!piece || piece.GetCreator() == 0L) return;
        VaultChest vault = Nearest(transform.position);
        if (!vault) { Reject(); return; }
        // An empty identity isn't rejected, so the next poll tries again.
        string identity = vault.Identity; if (identity.Length == 0) return;
        // The piece's own ZDOID is passed so that it doesn't count itself as a duplicate.
        if (Duplicate(identity, Level, ((Component)vault).transform.position, zdo.m_uid)) { Reject(); return; }
        zdo.Set(BindingKey, identity);
    }

    private void Reject() { if (GetComponent<WearNTear>() is { } w) w.Destroy(); }   // refund

    bool Placed => view && view.IsValid() && !view.m_ghost;

    /// <summary>Every loaded Deephold within reach of the position.</summary>
    internal static List<VaultChest> InReach(Vector3 position)
        => VaultChest.Loaded.Where(v => v && v.Zdo != null && (v.transform.position - position).sqrMagnitude <= VaultRules.Reach * VaultRules.Reach).ToList();

    /// <summary>Placed upgrades within reach of the Deephold, at most 12.</summary>
    internal static Transform[] VisualTargets(VaultChest vault)
        => Loaded.Where(u => u && u.isActiveAndEnabled && u.Placed
            && (u.transform.position - vault.transform.position).sqrMagnitude <= VaultRules.Reach * VaultRules.Reach)
           .Select(u => u.transform).Take(12).ToArray();

    /// <summary>Loaded Deepholds within reach of the position, at most 12.</summary>
    internal static Transform[] Served(Vector3 position)
        => InReach(position).Select(v => v.transform).Take(12).ToArray();

    /// <summary>The Deephold this one is bound to.</summary>
    internal VaultChest BoundVault()
    {
        if (!view || !view.IsValid() || view.m_ghost) return null;
        string bound = view.GetZDO().GetString(BindingKey);
        // This returns null when the bound Deephold isn't loaded, and the first match wins if
        // identities repeat.
        return bound.Length == 0 ? null : VaultChest.Loaded.FirstOrDefault(v => v && v.Identity == bound);
    }

    /// <summary>The upgrades to draw on one vault: the ones bound to it plus a ghost being placed next to it.</summary>
    internal static Transform[] VisualTargets(VaultChest vault, VaultUpgrade ghost)
    {
        List<Transform> targets = Loaded.Where(u => u && u.isActiveAndEnabled && u.BoundVault() == vault).Select(u => u.transform).ToList();
        // The ghost is counted on the vault it would bind to once placed.
        if (ghost && ghost.gameObject.activeInHierarchy && Nearest(ghost.transform.position) == vault) targets.Add(ghost.transform);
        // Distinct drops the ghost if it is already in the list, and at most four targets are
        // returned.
        return targets.Distinct().Take(4).ToArray();
    }

    // The closest Deephold within 5 m; on a tie the lower identity wins.
    internal static VaultChest Nearest(Vector3 position)
    {
        // The starting value of 25 is 5 m squared, so a vault exactly 5 m away is still accepted.
        VaultChest best = null; float bestDistance = 25f;
        foreach (VaultChest vault in VaultChest.Loaded)
        {
            if (!vault || vault.Zdo == null) continue;
            float distance = (((Component)vault).transform.position - position).sqrMagnitude;
            // Ties are decided by identity rather than by the order of Loaded: at equal distance,
            // a vault named "a" replaces a best vault named "b" because the ordinal comparison is
            // below 0.
            if (distance > bestDistance || (distance == bestDistance && best && string.CompareOrdinal(vault.Identity, best.Identity) >= 0)) continue;
            bestDistance = distance; best = vault;
        }
        return best;
    }

    // One of each counts — the second copy is refunded, so the materials were never really spent for a duplicate.
    internal static bool Duplicate(string identity, int level, Vector3 near, ZDOID except)
    {
        List<ZDO> found = new();
        // The census covers 5 m around the vault and only this level's prefab hash, so upgrades of
        // different levels can share a vault. A census that isn't Ready counts as a duplicate,
        // which rejects the piece.
        if (Farming.FarmCensus.CollectPrefab(near, 5f, VaultRegistration.UpgradeNames[level - 1].GetStableHashCode(), found) != Farming.FarmCensus.State.Ready) return true;
        return found.Any(z => z != null && z.IsValid() && z.m_uid != except && z.GetString(BindingKey) == identity);
    }

    /// <summary>
    /// A level out of range falls back to a generic title.
    /// </summary>
    public string GetHoverName() => Level >= 1 && Level <= VaultRegistration.UpgradeTitles.Length ? VaultRegistration.UpgradeTitles[Level - 1] : "Deephold upgrade";
    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        string info = $"{GetHoverName()}\nA Deephold within 5 m holds {VaultRegistration.UpgradeEffect(Level)}.";
        string bound = view && view.IsValid() ? view.GetZDO().GetString(BindingKey) : "";
        if (bound.Length == 0) return info + "\nNot connected — build it within 5 m of a Deephold";
        // The bound Deephold must be loaded and within 5 m (25 squared) of this piece to count as
        // present.
        bool present = VaultChest.Loaded.Any(v => v && v.Identity == bound && (((Component)v).transform.position - ((Component)this).transform.position).sqrMagnitude <= 25f);
        return info + (present ? "" : "\nIts Deephold is gone; remove this to get the materials back");
    }
}
