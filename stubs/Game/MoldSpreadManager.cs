// Stands in for the game's MoldSpreadManager: the list of spawned mold objects, which growth avoids.
using System.Collections.Generic;
using UnityEngine;

public class MoldSpreadManager : MonoBehaviour
{
    public List<GameObject> vainShrouds = new List<GameObject>();
}
