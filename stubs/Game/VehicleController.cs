// Stands in for the game's VehicleController: only the collider around the vehicle is needed, to keep
// plants off it.
using Unity.Netcode;
using UnityEngine;

public class VehicleController : NetworkBehaviour
{
    public Collider boundsCollider;
}
