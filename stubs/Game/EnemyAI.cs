// Stands in for the game's EnemyAI base class: the shared enemy state and the lifecycle methods an
// enemy overrides. The bodies are empty; the mod's own classes do the work.
using Unity.Netcode;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public bool inSpecialAnimation;
    public NavMeshAgent agent;
    public bool debugEnemyAI;
    public EnemyType enemyType;

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }

    // Declared here, not on NetworkBehaviour, so enemies can override it and call the base.
    public virtual void OnDestroy()
    {
    }
}
