// Stands in for the game's GameNetworkManager: only the way to the local player is needed.
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    // The player this peer controls; the host sets it per peer.
    public PlayerControllerB localPlayerController;
}
