// Stands in for the game's two nesting giant birds (GiantBirdAI and GiantKiwiAI): only their nests are
// read, to keep plants away from them.
using UnityEngine;

public class GiantBirdAI : EnemyAI
{
    // Null until the bird has a nest.
    public GameObject birdNest;
}

public class GiantKiwiAI : EnemyAI
{
    public GameObject birdNest;
}
