// Stands in for the game's EnemyType asset: the enemy's name is what callers compare.
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
}
