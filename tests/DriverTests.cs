// J7, the driver: the game's Update, run frame by frame through RunFrames. Quarter-second frames
// add up to the intervals exactly.
using System.Linq;
using Spectre.Enemy;
using Spectre.Host;
using Xunit;

namespace Spectre.Tests
{
    public class DriverTests
    {
        private const int Seed = 7;

        /// <summary>
        /// The first growth waits a whole GrowthInterval, and the newest plant then reaches its
        /// full size over one more interval.
        /// </summary>
        [Fact]
        public void OwnerGrowsEachIntervalAndTheNewestPlantGrowsToItsSize()
        {
            Level level = Level.Build(GravelingGrowingArea.Interior, Seed);
            GravelingMasterAI enemy = level.enemy;
            enemy.GrowthChancePerInterval = 100f;
            // Quarter-second frames stop one frame short of GrowthInterval, so no plant yet; the
            // next frame reaches the interval and grows one.
            level.RunFrames(enemy.GrowthInterval - 0.25f, 0.25f);
            Assert.Equal(0, enemy.GrowthTiles[0].plantsInTile);
            level.RunFrames(0.25f, 0.25f);
            Assert.Equal(1, enemy.GrowthTiles[0].plantsInTile);

            var sent = Assert.Single(level.Outbox, m => m.Method == "SyncSpawnPlantRpc");
            // The final size is the spawn message's fifth argument (index 4) times 7.75.
            float target = (float)sent.Args[4] * 7.75f;
            // Private reads the field growingPlant; its three ints are used below as mesh, child
            // and batcher index.
            var (mesh, child, batcher) = enemy.Private<(int, int, int)>("growingPlant");
            // No further plant would finish this one at once.
            enemy.GrowthChancePerInterval = 0f;
            level.RunFrames(enemy.GrowthInterval / 2f, 0.25f);
            Assert.True(enemy.growingRecentPlant);
            // Halfway through, the size has grown past 0.2 but is still at least 0.5 below the
            // target.
            Assert.InRange(enemy.plantBatchers[batcher].GetSize(mesh, child), 0.2f, target - 0.5f);
            level.RunFrames(enemy.GrowthInterval / 2f, 0.25f);
            // The second half completes a full interval after the spawn: the size equals the
            // target exactly, and growingRecentPlant has cleared.
            Assert.Equal(target, enemy.plantBatchers[batcher].GetSize(mesh, child));
            Assert.False(enemy.growingRecentPlant);
        }

        [Fact]
        public void AllGrowsIndoorsByItsChanceAndOutdoorsOtherwise()
        {
            Level level = Level.Build(GravelingGrowingArea.All, Seed);
            GravelingMasterAI enemy = level.enemy;
            enemy.GrowthChancePerInterval = 100f;
            enemy.chanceOfSpawningInsideIfAll = 100;
            // With the inside chance at 100, three intervals grow at least one plant and put none
            // outdoors.
            level.RunFrames(enemy.GrowthInterval * 3, 0.25f);
            int indoors = enemy.GrowthTiles.Sum(t => t.plantsInTile);
            Assert.NotEqual(0, indoors);
            Assert.Empty(enemy.outdoorPlantPositions);

            enemy.chanceOfSpawningInsideIfAll = 0;
            level.RunFrames(enemy.GrowthInterval * 3, 0.25f);
            Assert.NotEmpty(enemy.outdoorPlantPositions);
            // The indoor total is unchanged, so every plant after the switch to 0 went outdoors.
            Assert.Equal(indoors, enemy.GrowthTiles.Sum(t => t.plantsInTile));
        }

        [Fact]
        public void InfectionChecksRunEachIntervalAndRaiseAnInfectedMeter()
        {
            Level level = Level.Build(GravelingGrowingArea.Interior, Seed);
            GravelingMasterAI enemy = level.enemy;
            enemy.GrowthChancePerInterval = 100f;
            // One interval at chance 100 gives tile 0 its first plant, where the player is then
            // placed; chance 0 stops further growth.
            level.RunFrames(enemy.GrowthInterval, 0.25f);
            enemy.GrowthChancePerInterval = 0f;
            TileWithGrowth tile = enemy.GrowthTiles[0];
            level.PutPlayerInTile(level.localPlayer, tile.tile, tile.plantPositions[0]);
            // Health 0 reads 2 off the rate curve: 1/32 * 2 * 1 second = 1/16 a check, exact in floats.
            level.localPlayer.health = 0;
            enemy.InfectionSpeedMultiplier = 1f / 32f;
            enemy.InfectPlayer(level.localPlayer, false, false);
            PlayerInfection infection = enemy.playerInfections[level.localPlayer.playerClientId];
            // Cleared so that the counts below cover only the infection checks.
            level.Outbox.Clear();

            level.RunFrames(8f, 0.25f);
            // One warning per check while the player stands in the plants.
            Assert.Equal(8, HUDManager.Instance.statusEffectTexts.Count);
            Assert.Equal(0.5f, infection.infectionMeter);
            Assert.False(infection.bloomOnDeath);
            level.RunFrames(1f, 0.25f);
            // One more check adds 1/16 to 0.5, which makes 0.5625, and bloomOnDeath turns on
            // somewhere past 0.5.
            Assert.Equal(0.5625f, infection.infectionMeter);
            Assert.True(infection.bloomOnDeath);

            level.RunFrames(11f, 0.25f);
            // Eleven more checks would add up to 20/16 = 1.25, but the meter ends at 1, a value
            // already reached at the sixteenth check.
            Assert.Equal(1f, infection.infectionMeter);
            // Twenty checks, but the peers hear only of each tenth passed.
            var flowers = level.Outbox.Where(m => m.Method == "IncreaseBackFlowersRpc").ToList();
            Assert.Equal(10, flowers.Count);
            // The last message carries 0 and the full meter value 1f.
            Assert.Equal(new object[] { 0, 1f }, flowers.Last().Args);
        }

        [Fact]
        public void ClientGrowsNothingAndARefusedCopyIdles()
        {
            // A host built with the same seed supplies the initial-tile message, which is the only
            // state the client is given.
            var sent = Level.Build(GravelingGrowingArea.Interior, Seed).Outbox.ToList();
            Level level = Level.Build(GravelingGrowingArea.Interior, Seed, host: false);
            level.Deliver(sent.Single(m => m.Method == "SyncAddInitialGrowthTileRpc"));
            level.enemy.GrowthChancePerInterval = 100f;
            level.RunFrames(level.enemy.GrowthInterval * 3, 0.25f);
            // Even at chance 100, three intervals leave the client's single tile empty, and it
            // sends nothing.
            Assert.Equal(0, Assert.Single(level.enemy.GrowthTiles).plantsInTile);
            Assert.Empty(level.Outbox);

            // A second master: refused, and a client keeps the object, so the game updates it.
            GravelingMasterAI copy = level.SpawnEnemy(GravelingGrowingArea.Interior);
            level.StartEnemy(copy);
            Assert.True(copy != null && copy.isEnemyDead);
            level.enemy = copy;
            copy.InfectIntervalTime = 0.25f;
            level.RunFrames(2f, 0.25f);
            // With InfectIntervalTime as short as one frame, eight frames still leave the copy's
            // infectInterval at 0.
            Assert.Equal(0f, copy.Private<float>("infectInterval"));
            Assert.Empty(level.Outbox);
        }
    }
}
