/*
 * Keeps a lasting reference to a networked object (station, chest or drop point) by a GUID stored
 * in its ZDO, plus a ZDOID hint, position and prefab, so the object can be found again after the
 * hint goes stale. Create writes that GUID on the owner's ZDO. ResolveZdo and Resolve locate the
 * object later. Write and Read carry a link through a ZPackage and check it on the way in.
 */
using System;
using System.IO;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.General;

internal sealed class GeneralLink
{
    internal Guid Id;
    internal ZDOID Hint;
    internal Vector3 Position;
    internal int Prefab;
    internal long Player;
    internal GeneralPort Port;
    /// <summary>
    /// The ZDO key the GUID lives under depends on the port; any port other than Chest or Drop uses
    /// the station key.
    /// </summary>
    internal string Key => Port switch { GeneralPort.Chest => "fenvelor.storage.identity.v1", GeneralPort.Drop => "fenvelor.general.output.id.v1", _ => "fenvelor.general.station.v1" };
    internal ZDO ResolveZdo()
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(Hint);
        // The cached ZDOID is tried first; if that ZDO is missing or no longer has the same prefab
        // and GUID, a search within 2 units of the recorded position is used instead.
        return Matches(zdo) ? zdo : FarmStorage.Find(Position, 2f, Key, Id, Prefab);
    }
    internal bool Matches(ZDO z) => z != null && z.IsValid() && z.GetPrefab() == Prefab && z.GetString(Key) == Id.ToString("N");
    internal GameObject Resolve() => FarmRecoveryRecord.Instance<ZNetView>(ResolveZdo())?.gameObject;
    internal FarmStorageState.Link ChestLink() => new()
    {
        Chest = Id,
        Hint = Hint,
        Position = Position,
        Player = Player,
        Prefab = Prefab
    };
    internal static GeneralLink Create(ZNetView view, GeneralPort port, long player)
    {
        // Identity keys are only stamped by the owner of a valid, non-ghost view, and a zero
        // player id is refused; each of these cases returns null.
        if (!view || !view.IsValid() || !view.IsOwner() || view.m_ghost || player == 0) return null;
        ZDO z = view.GetZDO();
        z.Set("fenvelor.general.used.v1", true);
        GeneralStationWatch.Wake(view);
        GeneralLink link = new() { Hint = z.m_uid, Prefab = z.GetPrefab(), Position = z.GetPosition(), Player = player, Port = port };
        // An identity already stored under the port's key is reused, so repeated links to the same
        // object share one GUID; a new GUID is written only when none is found.
        if (!FarmStorage.Identity(z, link.Key, out link.Id))
        {
            link.Id = Guid.NewGuid();
            z.Set(link.Key, link.Id.ToString("N"));
        }
        return link;
    }
    internal static void Write(ZPackage p, GeneralLink value)
    {
        p.Write(value != null);
        if (value == null) return;
        GeneralState.GuidTo(p, value.Id);
        p.Write(value.Hint);
        p.Write(value.Position);
        p.Write(value.Prefab);
        p.Write(value.Player);
        p.Write((int)value.Port);
    }
    internal static GeneralLink Read(ZPackage p)
    {
        if (!p.ReadBool()) return null;
        GeneralLink value = new()
        {
            Id = GeneralState.GuidFrom(p),
            Hint = p.ReadZDOID(),
            Position = p.ReadVector3(),
            Prefab = p.ReadInt(),
            Player = p.ReadLong(),
            Port = (GeneralPort)p.ReadInt()
        };
        // An empty GUID, zero prefab or player, invalid position or a port outside Station..Drop
        // throws, so corrupt data never yields a half-built link.
        if (value.Id == Guid.Empty || value.Prefab == 0 || value.Player == 0 || !FarmCensus.Point(value.Position).IsValid
            || value.Port < GeneralPort.Station || value.Port > GeneralPort.Drop) throw new InvalidDataException("Invalid general link");
        return value;
    }
}
