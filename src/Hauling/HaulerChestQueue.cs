/*
 * Keeps one FIFO line per chest of worker records. `Enter` says whether a record is currently
 * first for its chest. A record waits in only one chest's line at a time; moving to another chest
 * sends it to the back of that line. Stale or inactive entries are dropped by `Prune` unless they
 * have a move pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenvelor.Hauling;

internal sealed class HaulerChestQueue
{
    private readonly List<Ticket> tickets = new();

    /// <summary>
    /// Returns false without queueing when 512 tickets exist. Each call refreshes `Seen`, so
    /// callers must keep entering to stay queued.
    /// </summary>
    internal bool Enter(Guid chest, ZDOID record, float now)
    {
        Ticket ticket = tickets.FirstOrDefault(t => t.Record == record);
        if (ticket != null && ticket.Chest != chest) { tickets.Remove(ticket); ticket = null; }
        if (ticket == null)
        {
            if (tickets.Count >= 512) return false;
            ticket = new() { Chest = chest, Record = record };
            tickets.Add(ticket);
        }
        ticket.Seen = now;
        return tickets.First(t => t.Chest == chest).Record == record;
    }

    internal void Leave(ZDOID record) => tickets.RemoveAll(t => t.Record == record);

    /// <summary>
    /// Removes tickets unseen for more than 12 seconds, or whose record no longer works that chest.
    /// Tickets whose record has a pending move are never removed here.
    /// </summary>
    internal void Prune(float now, Func<ZDOID, Guid, bool> active, Func<ZDOID, bool> pending) =>
        tickets.RemoveAll(t => !pending(t.Record) && (now - t.Seen > 12 || !active(t.Record, t.Chest)));

    internal void Clear() => tickets.Clear();

    private sealed class Ticket
    {
        internal ZDOID Record;
        internal Guid Chest;
        internal float Seen;
    }
}
