// Stands in for DunGen's RuntimeDungeon: the scene component through which the current dungeon is found.
using UnityEngine;

namespace DunGen
{
    public class RuntimeDungeon : MonoBehaviour
    {
        // Created up front so callers can read Generator.CurrentDungeon before any dungeon exists.
        public DungeonGenerator Generator = new DungeonGenerator();
    }
}
