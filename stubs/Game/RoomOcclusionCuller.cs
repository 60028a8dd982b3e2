// Stands in for the game's occlusion culler as StartOfRound holds it: only the dungeon tile the local
// player is in is kept, which the host sets as the player moves.
using DunGen;

public class RoomOcclusionCuller
{
    // Null while the local player is in no tile (outside, or between tiles).
    public Tile currentTile;
}
