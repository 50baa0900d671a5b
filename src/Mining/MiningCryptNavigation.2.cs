/*
 * Registers an extra navmesh agent type for miners, 1.5 units tall, radius 0.3, climbing 1.5,
 * slopes to 85 degrees, no swimming, and reuses it while the same Pathfinding instance is passed.
 */
namespace Fenvelor.Mining;

internal static class MiningCryptNavigation
{
    private static Pathfinding owner;
    private static Pathfinding.AgentType agent;

    internal static Pathfinding.AgentType Agent(
        Pathfinding pathfinding
    )
    {
        if (owner == pathfinding)
        {
            return agent;
        }

        owner = pathfinding;
        // Numbered by the current agent count, so it follows existing types.
        agent = (Pathfinding.AgentType)pathfinding.m_agentSettings.Count;

        Pathfinding.AgentSettings settings =
            pathfinding.AddAgent(agent, null);

        settings.m_build.agentHeight = 1.5f;
        settings.m_build.agentRadius = 0.3f;
        settings.m_build.agentClimb = 1.5f;
        settings.m_build.agentSlope = 85f;
        settings.m_canSwim = false;
        return agent;
    }
}
