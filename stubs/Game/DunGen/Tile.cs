// Stands in for DunGen's Tile: one room or corridor of a generated dungeon, with its tags, its world
// bounds and the doorways that join it to its neighbours. The host sets all of them when it builds a
// level.
using System.Collections.Generic;
using DunGen.Tags;
using UnityEngine;

namespace DunGen
{
    public class Tile : MonoBehaviour
    {
        public TagContainer Tags = new TagContainer();

        // World-space AABB of the tile; growth keeps its plants inside it.
        public Bounds Bounds;

        // Only the doorways that actually connect to another tile.
        public List<Doorway> UsedDoorways = new List<Doorway>();

        // Neighbours reached through the used doorways, each once. Unconnected or destroyed doorways
        // and a doorway looping back to this tile give no neighbour.
        public IEnumerable<Tile> GetAdjacentTiles()
        {
            List<Tile> adjacent = new List<Tile>();
            for (int i = 0; i < UsedDoorways.Count; i++)
            {
                Doorway doorway = UsedDoorways[i];
                if (doorway == null || doorway.ConnectedDoorway == null)
                {
                    continue;
                }
                Tile other = doorway.ConnectedDoorway.Tile;
                if (other == null || ReferenceEquals(other, this) || adjacent.Contains(other))
                {
                    continue;
                }
                adjacent.Add(other);
            }
            return adjacent;
        }
    }
}
