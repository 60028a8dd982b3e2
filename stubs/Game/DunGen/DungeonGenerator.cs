// Stands in for DunGen's DungeonGenerator: here it only holds the dungeon it produced, which the host
// assigns.
namespace DunGen
{
    public class DungeonGenerator
    {
        // Null until the host has built a dungeon.
        public Dungeon CurrentDungeon;
    }
}
