using System;
using Fenvelor.Farming;

namespace Fenvelor.Hauling;

// One client-only Add attempt and stable Route index for the server's ZDOID decision.
internal sealed class HaulerSelectionBatch {
    internal readonly Guid Worker;
    /// <summary>False replaces a chest of the route at Index.</summary>
    internal readonly bool Adding;
    internal int Index;
    internal bool From;
    internal Chest Pending;

    internal HaulerSelectionBatch(Guid worker, int index, bool from) {
        Worker = worker;
        Index = index;
        From = from;
        Adding = index < 0;
    }

    internal int Count(HaulerState state) => state.Routes.Count;

    /// <summary>
    /// Matches by ZDO hint, or by chest identity when it is set.
    /// </summary>
    private static bool Matches(FarmStorageState.Link link, Chest chest) => link != null && (link.Hint == chest.Id ||
        chest.Identity != Guid.Empty && link.Chest == chest.Identity);

    // Checks that the saved routes hold the chest; a new From is looked up from the end.
    internal bool Assigned(HaulerState state, Chest chest) {
        if (chest.Index < 0) {
            // A freshly added source has no To yet; the last such route with this chest is taken
            // as its index.
            int newFrom = state.Routes.FindLastIndex(r => r.To == null && Matches(r.From, chest));
            if (newFrom < 0) return false;
            Index = newFrom;
        } else {
            if (chest.Index >= state.Routes.Count) return false;
            FarmStorageState.Link link = (chest.From ? state.Routes[chest.Index].From : state.Routes[chest.Index].To);
            if (!Matches(link, chest)) return false;
        }
        return true;
    }

    // After a From, the next pick is its To; after a To, a new route starts.
    internal void Confirm() {
        Pending = null;
        if (!Adding) return;
        if (From) {
            From = false;
            return;
        }
        From = true;
        // Index -1 makes the next pick start a new route.
        Index = -1;
    }

    // Validates a pick and holds it as Pending until Confirm.
    internal string Add(HaulerState state, ZDOID id, Guid identity) {
        if (state == null || !state.Living || state.Worker != Worker) return "This Haulwright isn't available. Open it again.";
        if (Pending != null) return Pending.Id == id ? "That chest is already selected." : "The last chest is still being saved.";
        // At most 6 routes.
        if (Index < 0 && state.Routes.Count >= 6) return "There are already " + 6 + " routes.";
        if (Index >= state.Routes.Count && Index >= 0) return "That route is gone. Open the Haulwright again.";
        HaulerState.Route replacement = Index >= 0 ? state.Routes[Index] : null;
        if (identity != Guid.Empty) {
            // One structural guard, regardless of whether the new one is the source or destination.
            Guid from = From ? identity : replacement?.From?.Chest ?? Guid.Empty;
            Guid to = From ? replacement?.To?.Chest ?? Guid.Empty : identity;
            string error = state.RouteError(from, to, Index);
            if (error != null) return error;
        }
        Pending = new Chest { Id = id, Identity = identity, From = From, Index = Index };
        return null;
    }
    internal bool Contains(ZDOID id) => Pending != null && Pending.Id == id;

    internal sealed class Chest {
        internal ZDOID Id;
        internal Guid Identity;
        internal bool From;
        internal int Index;
    }
}
