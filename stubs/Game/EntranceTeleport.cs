// Stands in for the game's EntranceTeleport: a door between the outside and the dungeon. Each entrance
// has an outside and an inside half sharing an entranceId; the main entrance is id 0.
using Unity.Netcode;
using UnityEngine;

public class EntranceTeleport : NetworkBehaviour
{
    // Where a player stands after coming through this door.
    public Transform entrancePoint;

    public int entranceId;

    // True for the outside half, the one that leads into the building.
    public bool isEntranceToBuilding;
}
