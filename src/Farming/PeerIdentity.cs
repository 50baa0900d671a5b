using System.Collections.Generic;

namespace Fenvelor.Farming
{
    internal static class PeerIdentity
    {
        // The peer's character object names its player, as long as the peer owns it. Peers that
        // are not ready or have no character count as none.
        internal static long Player(ZNetPeer peer)
        {
            // 0 stands for no player. Find rejects 0 up front, so it never matches these peers.
            if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone())
            {
                return 0;
            }
            ZDO character = ZDOMan.instance?.GetZDO(peer.m_characterID);
            // A character owned by a different peer yields 0, not that owner's player.
            return character != null && character.GetOwner() == peer.m_uid
                ? character.GetLong(ZDOVars.s_playerID, 0)
                : 0;
        }

        internal static ZNetPeer Find(List<ZNetPeer> peers, long player)
        {
            if (peers == null || player == 0)
            {
                return null;
            }
            // Linear scan; the first peer reporting the player wins.
            foreach (ZNetPeer peer in peers)
            {
                if (Player(peer) == player)
                {
                    return peer;
                }
            }
            return null;
        }
    }
}
