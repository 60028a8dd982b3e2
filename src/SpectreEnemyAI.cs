/*
 * Base of the mod's enemies. It names the two values of the game's EnemyAI that every enemy of the
 * mod reads: whether the enemy is being debugged, and the nav areas its agent may walk.
 */
namespace Spectre.Enemy;

public class SpectreEnemyAI : EnemyAI
{
    /// <summary>
    /// Set through the enemy's debugEnemyAI, so debug logging follows the game's own switch.
    /// </summary>
    public bool DebugEnemy => debugEnemyAI;

    /// <summary>
    /// The agent's area mask as it stands now; GravelingMasterAI may replace it in Start.
    /// </summary>
    public int agentMask => agent.areaMask;
}
