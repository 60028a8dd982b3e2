/*
 * The bloom that bursts from a dead infected player. GravelingMasterAI spawns it on the server from
 * bloomEnemyPrefab and keeps it in bloomEnemies at the player's id.
 */
namespace Spectre.Enemy;

public class GravelingBloomAI : SpectreEnemyAI
{
}
