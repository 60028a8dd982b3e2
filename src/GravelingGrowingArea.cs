/*
 * Where a GravelingMasterAI grows and infects: inside the dungeon, outside on the map, or both.
 */
namespace Spectre.Enemy;

public enum GravelingGrowingArea
{
    Interior,
    Exterior,
    All
}
