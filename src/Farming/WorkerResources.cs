/*
 * Keeps a time-limited lease on a ZDO so that one worker and operation at a time may claim it.
 * Leases are stored as bytes under Key. TryRead parses them and MayAcquire decides who may claim.
 * TryAcquire and Release change a lease only while the local peer owns the ZDO.
 */
using System; using System.Collections.Generic; using System.IO; using UnityEngine;
namespace Fenvelor.Farming
{
    internal static class WorkerResources
    {
        internal const string Key = "fenvelor.worker.resource.v1";
        /// <summary>
        /// Serialized as 45 bytes: an Int32 version 1, the worker and operation Guids of 16 bytes
        /// each, Until as Int64 ticks, then Prepared as one byte.
        /// </summary>
        internal sealed class Lease { internal Guid Worker; internal Guid Operation; internal long Until; internal bool Prepared;
            internal byte[] Serialize() { using (MemoryStream ms = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(ms)) { w.Write(1); w.Write(Worker.ToByteArray()); w.Write(Operation.ToByteArray()); w.Write(Until); w.Write(Prepared); return ms.ToArray(); } } }
        internal static bool TryRead(byte[] bytes, out Lease lease)
        {
            // Null or empty bytes mean no lease, so the call succeeds with lease null. Any other
            // length, any version but 1, or a Prepared byte above 1 fails.
            lease = null; if (bytes == null || bytes.Length == 0) return true; if (bytes.Length != 45 || BitConverter.ToInt32(bytes, 0) != 1 || bytes[44] > 1) return false;
            using (MemoryStream ms = new MemoryStream(bytes, false)) using (BinaryReader r = new BinaryReader(ms)) { r.ReadInt32(); Lease parsed = new Lease { Worker = new Guid(r.ReadBytes(16)), Operation = new Guid(r.ReadBytes(16)), Until = r.ReadInt64(), Prepared = r.ReadBoolean() }; if (parsed.Worker == Guid.Empty || parsed.Operation == Guid.Empty || parsed.Until <= 0 || parsed.Until > DateTime.MaxValue.Ticks) return false; lease = parsed; return true; }
        }
        internal static bool MayAcquire(Lease current, Guid worker, Guid operation, long until, long now)
        {
            if (worker == Guid.Empty || operation == Guid.Empty || now < 0 || until <= now || until > DateTime.MaxValue.Ticks) return false;
            // The same worker and operation may renew. Another claimant wins only over an
            // unprepared lease whose Until has passed, so a prepared lease is never taken over by
            // time alone.
            return current == null || (current.Worker == worker && current.Operation == operation) || (!current.Prepared && current.Until <= now);
        }
        internal static bool TryAcquire(ZDO target, Guid worker, Guid operation, long until, bool prepared = false)
        {
            Lease current; if (!ZNet.instance || target == null || target.GetOwner() != ZNet.GetUID() || !TryRead(target.GetByteArray(Key), out current) || !MayAcquire(current, worker, operation, until, ZNet.instance.GetTime().Ticks)) return false;
            // Once prepared, a lease stays prepared when its holder renews it without the flag.
            target.Set(Key, new Lease { Worker = worker, Operation = operation, Until = until, Prepared = prepared || (current != null && current.Worker == worker && current.Operation == operation && current.Prepared) }.Serialize()); return true;
        }
        internal static void Release(ZDO target, Guid worker, Guid operation)
        {
            Lease current; if (target != null && target.GetOwner() == ZNet.GetUID() && TryRead(target.GetByteArray(Key), out current) && current != null && current.Worker == worker && current.Operation == operation) target.Set(Key, Array.Empty<byte>());
        }
        /// <summary>
        /// Unreadable lease bytes count as prepared, so a damaged record blocks the target rather
        /// than freeing it.
        /// </summary>
        internal static bool Prepared(ZDO target) { Lease lease; return target != null && (!TryRead(target.GetByteArray(Key), out lease) || (lease != null && lease.Prepared)); }
        internal static bool CanRelocate(ZDO target, long now) { Lease lease; return target != null && TryRead(target.GetByteArray(Key), out lease) && (lease == null || (!lease.Prepared && lease.Until <= now)); }
    }
}
