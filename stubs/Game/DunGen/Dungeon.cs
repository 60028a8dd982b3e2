// Stands in for DunGen's Dungeon: the generated layout, listing every tile and the main path from the
// entrance. The host fills both lists; peers rely on the same order to name tiles by index.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class Dungeon : MonoBehaviour
    {
        public List<Tile> AllTiles = new List<Tile>();

        // The tiles on the path from the entrance to the goal, in order; also present in AllTiles.
        public List<Tile> MainPathTiles = new List<Tile>();
    }
}
