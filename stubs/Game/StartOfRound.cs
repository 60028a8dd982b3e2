// Stands in for the game's StartOfRound: the round-wide state (players, map seed, ship bounds, local
// player events and the local player's current tile). The host sets Instance and the fields.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    // Indexed by playerClientId.
    public PlayerControllerB[] allPlayerScripts;

    public int randomMapSeed;

    public Collider shipBounds;

    // Raised with the loudness when the local player speaks.
    public UnityEvent<float> LocalPlayerTalkEvent = new UnityEvent<float>();

    // Raised with the player and the death animation when the local player dies.
    public UnityEvent<PlayerControllerB, int> LocalPlayerDieEvent = new UnityEvent<PlayerControllerB, int>();

    // Physics layer mask for ground and room geometry.
    public int collidersAndRoomMaskAndDefault;

    // Created up front so currentTile can be read before the host places the player in a tile.
    public RoomOcclusionCuller occlusionCuller = new RoomOcclusionCuller();

    public int livingPlayers;
    public int connectedPlayersAmount;
    public float fearLevel;
}
