// Stands in for DunGen's Doorway: an opening of a tile, paired with the doorway of the tile on the
// other side. Its transform's position is where the two tiles meet.
using UnityEngine;

namespace DunGen
{
    public class Doorway : MonoBehaviour
    {
        // The matching doorway on the neighbouring tile; null while unconnected.
        public Doorway ConnectedDoorway;

        // The tile this doorway belongs to.
        public Tile Tile;
    }
}
