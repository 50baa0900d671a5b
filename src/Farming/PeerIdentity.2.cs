/*
 * Maps a network peer to the player id stored on the character it owns, and finds the peer for an
 * id by a linear scan.
 */
using System.Collections.Generic;

namespace Fenvelor.Farming;

/// Resolves a connected peer to the player id of the character it owns.
internal static class PeerIdentity
{
    internal static long Player(ZNetPeer peer)
    {
        // A peer that isn't ready, has no character, or whose character is owned by another peer
        // gives 0.
        if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) return 0;
        var character = ZDOMan.instance?.GetZDO(peer.m_characterID);
        return character != null && character.GetOwner() == peer.m_uid
            ? character.GetLong(ZDOVars.s_playerID, 0L) : 0;
    }

    internal static ZNetPeer Find(List<ZNetPeer> peers, long player)
    {
        if (peers == null || player == 0) return null;
        foreach (var peer in peers)
            if (Player(peer) == player) return peer;
        return null;
    }
}
