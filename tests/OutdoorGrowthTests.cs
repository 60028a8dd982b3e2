// J6 outdoor growth and J15 ground score, reached as the game reaches them: the driver (Update),
// GrowPlantAnywhere(false, spot) as the death spot calls it, and the public GroundSurfaceWeight.
using System.Linq;
using Spectre.Enemy;
using Spectre.Host;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

namespace Spectre.Tests
{
    public class OutdoorGrowthTests
    {
        private const int Seed = 7;

        // Far from trees, entrances, the ship and its path: every factor there is 1.
        private static readonly Vector3 Open = new Vector3(60f, 0f, -20f);

        // A host whose outdoor search runs around one AI node at the spot, in a box so small that
        // every candidate lands on it.
        private static Level AtSpot(Vector3 spot, GravelingGrowingArea area = GravelingGrowingArea.Exterior)
        {
            Level level = Level.Build(area, Seed);
            GameObject node = new GameObject("OutsideAINode");
            node.transform.position = spot;
            RoundManager.Instance.outsideAINodes = new[] { node };
            level.enemy.maxGrowthRangeOutside = new Vector3(0.05f, 0.05f, 0.05f);
            level.enemy.GrowthChancePerInterval = 100f;
            return level;
        }

        // One outdoor try as TryGrowOutdoors makes it; true when it added a plant.
        private static bool Grows(Level level)
        {
            return (bool)level.enemy.Call("TryGrowOutdoors");
        }

        private static MoldSpreadManager ShroudAt(Vector3 spot)
        {
            MoldSpreadManager mold = new GameObject("MoldSpreadManager").AddComponent<MoldSpreadManager>();
            GameObject shroud = new GameObject("VainShroud");
            shroud.transform.position = spot;
            mold.vainShrouds.Add(shroud);
            return mold;
        }

        [Fact]
        public void DriverGrowsOutdoorPlantsWithThinnedScanNodesAndDecals()
        {
            Level level = Level.Build(GravelingGrowingArea.Exterior, Seed);
            GravelingMasterAI enemy = level.enemy;
            enemy.GrowthChancePerInterval = 100f;
            for (int i = 0; i < 60 && enemy.outdoorPlantPositions.Count < 15; i++)
            {
                level.RunFrames(enemy.GrowthInterval);
            }

            Assert.Equal(15, enemy.outdoorPlantPositions.Count);
            Assert.Equal(15, enemy.outdoorPlants.Count);
            Assert.Equal(15, enemy.outdoorSpore.Count);
            // No tile bounds outdoors: each spore object gets a 100-unit box around itself.
            Assert.All(enemy.outdoorSpore, spore => Assert.Equal(new Vector3(100f, 100f, 100f), spore.GetComponent<VisualEffect>().GetVector3("RoomBoundsSize")));
            // The first plant gets a scan node and a decal, then one per seven: plants 1, 8 and 15.
            Assert.Equal(3, enemy.outdoorScanNodes.Count);
            Assert.Equal(3, enemy.outdoorDecals.Count);
            var sent = level.Outbox.Where(m => m.Method == "SyncSpawnPlantRpc").ToList();
            Assert.Equal(15, sent.Count);
            // Tile -1 tells the peers the plant is outdoors; they get the same thinning.
            Assert.All(sent, m => Assert.Equal(-1, (int)m.Args[1]));
            Assert.Equal(new[] { 0, 7, 14 }, Enumerable.Range(0, 15).Where(i => (bool)sent[i].Args[5] && (bool)sent[i].Args[6]));
            Assert.Equal(3, sent.Count(m => (bool)m.Args[5] || (bool)m.Args[6]));
        }

        [Fact]
        public void VehicleSteepGroundAndLowWeightsRejectTheSpot()
        {
            // The same single-node search grows at an open spot.
            Assert.True(Grows(AtSpot(Open)));

            // A vehicle whose bounds cover the spot.
            Level level = AtSpot(Open);
            VehicleController vehicle = new GameObject("Vehicle").AddComponent<VehicleController>();
            vehicle.transform.position = Open;
            BoxCollider bounds = vehicle.gameObject.AddComponent<BoxCollider>();
            bounds.size = new Vector3(6f, 4f, 6f);
            vehicle.boundsCollider = bounds;
            Assert.False(Grows(level));

            // Slope: the ground is a slab 1.4 below the spot; flat it grows, tilted 80 degrees not.
            level = AtSpot(Open);
            Object.Destroy(GameObject.FindGameObjectsWithTag("Grass")[0]);
            GameObject slab = Level.MakeGround("Slab", Open + Vector3.down * 1.4f, new Vector3(4f, 0.2f, 40f), "Grass");
            Assert.True(Grows(level));
            slab.transform.rotation = Quaternion.Euler(80f, 0f, 0f);
            Assert.False(Grows(level));
            Assert.Single(level.enemy.outdoorPlantPositions);

            // Next to the ship: its bounds end one unit away.
            Assert.False(Grows(AtSpot(new Vector3(9f, 0f, -80f))));

            // On the entrance-to-ship path, which All caches in Start, with no floor on its weight.
            level = AtSpot(new Vector3(0f, 0f, 10f), GravelingGrowingArea.All);
            level.enemy.pathMinWeight = 0f;
            Assert.False(Grows(level));

            // On a vain shroud.
            level = AtSpot(Open);
            ShroudAt(Open);
            Assert.False(Grows(level));
            // Rejections are logged only when debugging.
            Assert.DoesNotContain(Debug.logs, line => line.Contains("[GrowOutdoor]"));
            Assert.DoesNotContain(level.Outbox, m => m.Method == "SyncSpawnPlantRpc");
        }

        [Fact]
        public void RejectedSpotIsLoggedWithThePathWeightAtItsFloor()
        {
            // On the path, where the path curve gives 0; a shroud there makes the rejection certain.
            Level level = AtSpot(new Vector3(0f, 0f, 10f), GravelingGrowingArea.All);
            level.enemy.debugEnemyAI = true;
            ShroudAt(new Vector3(0f, 0f, 10f));
            Assert.False(Grows(level));

            // The path factor is shown at pathMinWeight (0.15), never below it.
            Assert.Contains(Debug.logs, l => l.Contains("[GrowOutdoor] rejected") && l.Contains("path=0.15") && l.Contains("vain=0.00"));
            Assert.DoesNotContain(Debug.logs, l => l.Contains("path=0.00"));
        }

        [Fact]
        public void PlantAtAGivenSpotGrowsThereNotAtTheNodes()
        {
            Level level = Level.Build(GravelingGrowingArea.Exterior, Seed);
            level.enemy.GrowthChancePerInterval = 100f;
            // Sixty units and more from every outside AI node.
            Vector3 spot = new Vector3(100f, 0f, 100f);
            level.enemy.GrowPlantAnywhere(false, spot);

            Vector3 plant = Assert.Single(level.enemy.outdoorPlantPositions);
            // Within maxGrowthRangeOutside (15) of the spot.
            Assert.InRange(plant.x, spot.x - 15f, spot.x + 15f);
            Assert.InRange(plant.z, spot.z - 15f, spot.z + 15f);
        }

        [Fact]
        public void GroundSurfaceWeightReadsTheTagUnderThePoint()
        {
            Level level = Level.Build(GravelingGrowingArea.Exterior, Seed);
            GravelingMasterAI enemy = level.enemy;
            Vector3 point = new Vector3(100f, 5f, 100f);
            GameObject ground = Level.MakeGround("Probe", point, new Vector3(2f, 1f, 2f), "Grass");
            string[] tags = { "Slime", "Grass", "Puddle", "Concrete", "Wood", "Gravel", "Rock", "Tiles", "Metal", "Aluminum", "Catwalk", "Snow", "Untagged", "Carpet", "Tree" };
            // Distinct values, so a tag read from another tag's field shows.
            for (int i = 0; i < tags.Length; i++)
            {
                enemy.SetPrivate(char.ToLower(tags[i][0]) + tags[i].Substring(1) + "GrowthChance", 10f + i);
            }
            for (int i = 0; i < tags.Length; i++)
            {
                ground.tag = tags[i];
                Assert.Equal(10f + i, enemy.GroundSurfaceWeight(point));
            }

            ground.tag = "Sand";
            Assert.Equal(enemy.unknownGrowthChance, enemy.GroundSurfaceWeight(point));
            // No ground within reach counts as neutral, as does ground off the growth layers.
            Assert.Equal(1f, enemy.GroundSurfaceWeight(point + Vector3.up * 40f));
            ground.layer = 0;
            Assert.Equal(1f, enemy.GroundSurfaceWeight(point));
        }
    }
}
