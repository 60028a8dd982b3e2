// Stands in for the game's TileWithGrowth: the growth state of one dungeon tile (its plants, whether it
// was cleared and the containers its spawned objects go under).
using System.Collections.Generic;
using DunGen;
using DunGen.Tags;
using UnityEngine;

public class TileWithGrowth
{
    public Tile tile;
    public int tileCapacity;

    // Where the next plant chains from; (0, -30, 0) means no seed point yet.
    public Vector3 lastPlantGrownPosition;

    public List<Vector3> plantPositions = new List<Vector3>();
    public int plantsInTile;
    public bool eradicated;

    // Time.realtimeSinceStartup when the tile was cleared.
    public float eradicatedAtTime;

    // Set once no neighbouring tile is left to spread into.
    public bool cannotSpread;

    public GameObject plantsContainer;
    public GameObject particlesContainer;
    public GameObject scanNodesContainer;
    public GameObject decalsContainer;

    // The tags are accepted for the callers' sake; capacity comes from tileCapacity, and the caller
    // applies the tag rules itself. doorPosition becomes the first seed point.
    public TileWithGrowth(Tile tile, int tileCapacity, Tag caveTag, Tag roomTag, Tag tunnelTag, Vector3 doorPosition)
    {
        this.tile = tile;
        this.tileCapacity = tileCapacity;
        lastPlantGrownPosition = doorPosition;
    }
}
