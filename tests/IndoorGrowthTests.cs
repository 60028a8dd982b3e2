// J5 indoor growth, J12 growth mirrored on a peer, J14 plants near a point.
using System.Collections.Generic;
using System.Linq;
using DunGen;
using Spectre.Enemy;
using Spectre.Host;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

namespace Spectre.Tests
{
    public class IndoorGrowthTests
    {
        // An Interior host whose every growth roll passes; tune runs before Start.
        private static Level Host(int seed = 7, System.Action<GravelingMasterAI> tune = null)
        {
            // Built with startEnemy false so that the settings are in place before StartEnemy runs
            // below.
            Level level = Level.Build(GravelingGrowingArea.Interior, seed, startEnemy: false);
            level.enemy.GrowthChancePerInterval = 100f;
            tune?.Invoke(level.enemy);
            level.StartEnemy(level.enemy);
            return level;
        }

        private static void Grow(Level level, int calls)
        {
            for (int i = 0; i < calls; i++)
            {
                // Each call is one growth attempt; it is the same call the tests below count
                // plants by.
                level.enemy.GrowPlantAnywhere(true, Vector3.zero);
            }
        }

        private static List<RpcMessage> Sent(Level level, string method)
        {
            return level.Outbox.Where(m => m.Method == method).ToList();
        }

        private static List<GameObject> Made(GravelingMasterAI enemy, string list)
        {
            return enemy.Private<List<GameObject>>(list);
        }

        private static Vector3 DoorTo(Tile tile, Tile from)
        {
            // The position of the doorway of tile that joins it to from; First throws if the two
            // share no used doorway.
            return tile.UsedDoorways.First(d => d.ConnectedDoorway.Tile == from).transform.position;
        }

        [Fact]
        public void GrowsPlantsWithSporesScanNodesAndCracksInTheStartingTile()
        {
            Level level = Host();
            GravelingMasterAI enemy = level.enemy;
            TileWithGrowth storage = enemy.GrowthTiles[0];
            // Kept from spreading, so that every plant grown below stays in this tile.
            storage.cannotSpread = true;

            Grow(level, 1);
            // The first plant seeds at the tile's AINode (43, -100, 2), at most 5 away.
            Vector3 first = storage.plantPositions[0];
            // Only x and z are checked against the node; y is left free.
            Assert.True(Mathf.Abs(first.x - 43f) <= 5f && Mathf.Abs(first.z - 2f) <= 5f);

            Grow(level, 11);
            Assert.Equal(12, storage.plantsInTile);
            Assert.All(storage.plantPositions, p => Assert.True(storage.tile.Bounds.Contains(p)));
            List<RpcMessage> spawns = Sent(level, "SyncSpawnPlantRpc");
            // Args[2] of each spawn message is the plant's position, sent in the same order as
            // plantPositions.
            Assert.Equal(storage.plantPositions, spawns.Select(m => (Vector3)m.Args[2]));

            List<GameObject> spores = Made(enemy, "indoorSpores");
            Assert.Equal(12, spores.Count);
            foreach (GameObject spore in spores)
            {
                Assert.Same(storage.particlesContainer.transform, spore.transform.parent);
                VisualEffect effect = spore.GetComponent<VisualEffect>();
                Assert.Equal(storage.tile.Bounds.center, effect.GetVector3("RoomBoundsCenter"));
                Assert.Equal(storage.tile.Bounds.size, effect.GetVector3("RoomBoundsSize"));
            }

            // A scan node sits 0.35 above its spore; a new one is refused within 3 of an older one.
            List<GameObject> nodes = Made(enemy, "indoorScanNodes");
            // At least one node is made, and the three-unit rule refuses at least one of the
            // twelve.
            Assert.InRange(nodes.Count, 1, 11);
            for (int i = 0; i < nodes.Count; i++)
            {
                Assert.Same(storage.scanNodesContainer.transform, nodes[i].transform.parent);
                for (int j = 0; j < i; j++)
                {
                    Vector3 spore = nodes[i].transform.position + Vector3.down * 0.35f;
                    // The squared distance is compared with 9, which is the three-unit minimum
                    // squared.
                    Assert.True((spore - nodes[j].transform.position).sqrMagnitude > 9f);
                }
            }

            // Storage's floor is Concrete, which allows a crack under every plant.
            List<GameObject> decals = Made(enemy, "indoorDecals");
            Assert.Equal(12, decals.Count);
            Assert.All(decals, d => Assert.Same(storage.decalsContainer.transform, d.transform.parent));
        }

        [Fact]
        public void TileCapacityFollowsDungeonTypeAndTileTags()
        {
            // TileCapacity 12: a room keeps 12, small tiles divide by 3, untagged ones by 4.
            Assert.Equal(12, GrowUntilFull(1, tile => { }));
            // Dungeon type 5 with a Small tag gives 12 / 3 = 4; type 2 with no tags gives 12 / 4 =
            // 3.
            Assert.Equal(4, GrowUntilFull(5, tile => tile.Tags.Tags.Add(new DunGen.Tags.Tag(4, "Small"))));
            Assert.Equal(3, GrowUntilFull(2, tile => tile.Tags.Tags.Clear()));
        }

        private static int GrowUntilFull(int dungeonType, System.Action<Tile> retag)
        {
            // Spread chance 0 and cannotSpread keep all growth in Storage, and 30 attempts exceed
            // every capacity tested, so the result is the cap.
            Level level = Host(tune: e =>
            {
                e.TileCapacity = 12;
                e.baseSpreadChance = 0f;
            });
            // Set after StartEnemy, just before growing.
            RoundManager.Instance.currentDungeonType = dungeonType;
            TileWithGrowth storage = level.enemy.GrowthTiles[0];
            retag(storage.tile);
            storage.cannotSpread = true;
            Grow(level, 30);
            return storage.plantsInTile;
        }

        [Fact]
        public void SweepResumesAtTheTileAfterTheOneThatGrew()
        {
            Level level = Host();
            GravelingMasterAI enemy = level.enemy;
            // The owner delivers its own tile RPC: the Closet grows too.
            level.Deliver("SyncAddGrowthTileRpc", 4, DoorTo(level.tiles[4], level.tiles[2]));
            enemy.GrowthTiles.ForEach(t => t.cannotSpread = true);

            List<int> grownIn = new List<int>();
            List<int> resumeAt = new List<int>();
            for (int i = 0; i < 6; i++)
            {
                Grow(level, 1);
                // Args[1] of the spawn message is the GrowthTiles index that grew;
                // previousTileIndex is read right after that attempt.
                grownIn.Add((int)Sent(level, "SyncSpawnPlantRpc").Last().Args[1]);
                resumeAt.Add(enemy.Private<int>("previousTileIndex"));
            }
            Assert.Equal(new[] { 0, 1, 0, 1, 0, 1 }, grownIn);
            // Growing in tile i leaves i + 1 as the resume index, wrapping to 0 after the last
            // tile, so two tiles alternate.
            Assert.Equal(new[] { 1, 0, 1, 0, 1, 0 }, resumeAt);
        }

        [Fact]
        public void SpreadingAddsANeighbourOnceAndRevivesOnlyOldEradications()
        {
            Level level = Host(tune: e => e.baseSpreadChance = 100f);
            GravelingMasterAI enemy = level.enemy;
            Grow(level, 6);
            // With the spread chance at 100, six plants still do not spread the tile.
            Assert.Single(enemy.GrowthTiles);
            // The seventh plant lets the tile spread in the same call.
            Grow(level, 1);
            Assert.Equal(2, enemy.GrowthTiles.Count);
            Tile added = enemy.GrowthTiles[1].tile;
            Assert.Contains(added, level.tiles[2].GetAdjacentTiles());
            Vector3 door = DoorTo(added, level.tiles[2]);
            // A spread tile's lastPlantGrownPosition starts at the doorway it was entered through.
            Assert.Equal(door, enemy.GrowthTiles[1].lastPlantGrownPosition);
            RpcMessage sent = Assert.Single(Sent(level, "SyncAddGrowthTileRpc"));
            // The add message carries the dungeon's AllTiles index, not a GrowthTiles index,
            // together with the doorway.
            Assert.Equal(new object[] { level.dungeon.AllTiles.IndexOf(added), door }, sent.Args);

            // Storage's neighbours all grow already: Corridor live, Office eradicated 50 s ago,
            // Closet just now.
            level = Host(tune: e => e.baseSpreadChance = 100f);
            enemy = level.enemy;
            Grow(level, 6);
            foreach (int tile in new[] { 1, 3, 4 })
            {
                level.Deliver("SyncAddGrowthTileRpc", tile, DoorTo(level.tiles[tile], level.tiles[2]));
            }
            TileWithGrowth storage = enemy.GrowthTiles[0];
            TileWithGrowth office = enemy.GrowthTiles[2];
            TileWithGrowth closet = enemy.GrowthTiles[3];
            enemy.GrowthTiles[1].cannotSpread = true;
            office.eradicated = true;
            office.eradicatedAtTime = Time.realtimeSinceStartup;
            // Office's stamp is now 50 seconds old; the Closet is stamped after the advance, so it
            // is 0 seconds old.
            Time.Advance(50f);
            closet.eradicated = true;
            closet.eradicatedAtTime = Time.realtimeSinceStartup;

            Grow(level, 1);
            Assert.False(office.eradicated);
            Assert.True(closet.eradicated);
            // The revival is sent with 2, Office's position in GrowthTiles.
            Assert.Equal(new object[] { 2 }, Assert.Single(Sent(level, "SyncRemoveEradicationFromTileRpc")).Args);

            // The next spread finds only the fresh eradication: Storage may try again later.
            for (int i = 0; i < 10 && storage.plantsInTile < 8; i++)
            {
                Grow(level, 1);
            }
            Assert.Equal(8, storage.plantsInTile);
            // A spread that finds only a freshly eradicated neighbour adds nothing and leaves
            // Storage free to spread later.
            Assert.False(storage.cannotSpread);
            Assert.True(closet.eradicated);
            Assert.Empty(Sent(level, "SyncAddGrowthTileRpc"));
        }

        [Fact]
        public void ClientMirrorsTheOwnersTilesAndPlants()
        {
            Level host = Host(tune: e => e.baseSpreadChance = 100f);
            Grow(host, 15);
            // A spread tile eradicated long ago is revived by the next spread next to it.
            host.enemy.GrowthTiles[1].eradicated = true;
            // Stamped at -100, the eradication is old at any current time.
            host.enemy.GrowthTiles[1].eradicatedAtTime = -100f;
            Grow(host, 45);
            GravelingMasterAI enemy = host.enemy;
            string[] tiles = enemy.GrowthTiles.Select(t => t.tile.name).ToArray();
            var plants = enemy.GrowthTiles.Select(t => t.plantPositions.ToList()).ToArray();
            int[] counts = enemy.GrowthTiles.Select(t => t.plantsInTile).ToArray();
            bool[] eradicated = enemy.GrowthTiles.Select(t => t.eradicated).ToArray();
            var batched = enemy.plantBatchers.Select(b => b.batchedPositions.ToList()).ToArray();
            Vector3[] nodes = Made(enemy, "indoorScanNodes").Select(n => n.transform.position).ToArray();
            int decals = Made(enemy, "indoorDecals").Count;
            List<RpcMessage> sent = host.Outbox.ToList();
            // The client replay below depends on at least one revival having been sent.
            Assert.NotEmpty(Sent(host, "SyncRemoveEradicationFromTileRpc"));

            Level client = Level.Build(GravelingGrowingArea.Interior, 7, host: false);
            GravelingMasterAI peer = client.enemy;
            foreach (RpcMessage message in sent)
            {
                if (message.Method == "SyncRemoveEradicationFromTileRpc")
                {
                    // The eradication itself reached this peer earlier.
                    peer.GrowthTiles[(int)message.Args[0]].eradicated = true;
                }
                // Messages are replayed in the order the host sent them.
                client.Deliver(message);
            }
            Assert.Equal(tiles, peer.GrowthTiles.Select(t => t.tile.name));
            Assert.Equal(plants, peer.GrowthTiles.Select(t => t.plantPositions));
            Assert.Equal(counts, peer.GrowthTiles.Select(t => t.plantsInTile));
            Assert.Equal(eradicated, peer.GrowthTiles.Select(t => t.eradicated));
            // Each batcher's positions match on the peer, so the peer assigns plants to the same
            // batchers in the same order.
            Assert.Equal(batched, peer.plantBatchers.Select(b => b.batchedPositions));
            Assert.Equal(nodes, Made(peer, "indoorScanNodes").Select(n => n.transform.position));
            Assert.Equal(decals, Made(peer, "indoorDecals").Count);
            List<GameObject> spores = Made(peer, "indoorSpores");
            // The peer makes one spore per plant, and each tile's particle container holds exactly
            // that tile's spores.
            Assert.Equal(counts.Sum(), spores.Count);
            foreach (TileWithGrowth tile in peer.GrowthTiles.Where(t => t.plantsInTile > 0))
            {
                Assert.Equal(tile.plantsInTile, tile.particlesContainer.transform.childCount);
                Assert.All(spores.Where(s => s.transform.parent == tile.particlesContainer.transform),
                    s => Assert.Equal(tile.tile.Bounds.center, s.GetComponent<VisualEffect>().GetVector3("RoomBoundsCenter")));
            }

            // A plant for a tile this peer doesn't hold is refused before anything is made.
            int effects = Object.FindObjectsByType<VisualEffect>(FindObjectsSortMode.None).Length;
            int count = peer.GrowthTiles.Count;
            // count is one past the last valid index, the smallest index the peer must refuse.
            client.Deliver("SyncSpawnPlantRpc", 0, count, new Vector3(40f, -100f, 0f), Quaternion.identity, 1.1f, true, true);
            Assert.Contains("Error: Client sent tile index greater than GrowthTiles count! tile index: " + count, Debug.logs);
            Assert.Equal(batched, peer.plantBatchers.Select(b => b.batchedPositions));
            // The refused plant left the batchers and the number of VisualEffects unchanged.
            Assert.Equal(effects, Object.FindObjectsByType<VisualEffect>(FindObjectsSortMode.None).Length);
        }

        [Fact]
        public void PlantsNearAPointFillEachBatchersColumn()
        {
            Level level = Host(tune: e => e.baseSpreadChance = 100f);
            Grow(level, 150);
            GravelingMasterAI enemy = level.enemy;
            int columns = enemy.plantBatchers.Length;
            Vector3 point = enemy.plantBatchers[0].batchedPositions[0];

            // The point is a plant's own position, so the call finds at least that plant and
            // returns true.
            Assert.True(enemy.GetAllPlantPositionsInRadius(point, 4f, true));
            for (int b = 0; b < columns; b++)
            {
                List<Vector3> positions = enemy.plantBatchers[b].batchedPositions;
                // The expected set uses <= 4, so a plant exactly 4 away belongs in the column.
                int[] near = Enumerable.Range(0, positions.Count).Where(i => Vector3.Distance(positions[i], point) <= 4f).ToArray();
                Assert.True(near.Length < positions.Count);
                int[] column = Enumerable.Range(0, 40).Select(r => enemy.moldPositions[r, b]).ToArray();
                // A column lists the near indices in ascending order and pads to 40 rows with -1;
                // near {0, 5} reads 0, 5, then 38 times -1.
                Assert.Equal(near.Concat(Enumerable.Repeat(-1, 40 - near.Length)), column);
            }

            // Nothing is near the surface, and every column is cleared.
            Assert.False(enemy.GetAllPlantPositionsInRadius(Vector3.zero, 5f, true));
            Assert.All(enemy.moldPositions.Cast<int>(), cell => Assert.Equal(-1, cell));

            // A full column stops at 40 rows; later columns are still filled, and a stale row cleared.
            Assert.True(enemy.plantBatchers[0].batchedPositions.Count > 40);
            // A stale value is placed in row 39 of the last column; if that batcher has 40 plants
            // or fewer, the call must clear it back to -1.
            enemy.moldPositions[39, columns - 1] = 99;
            Assert.True(enemy.GetAllPlantPositionsInRadius(point, 1000f, true));
            for (int b = 0; b < columns; b++)
            {
                // Radius 1000 takes in every plant, so column b reads 0, 1, … up to min(count, 40)
                // - 1, then -1.
                int found = System.Math.Min(enemy.plantBatchers[b].batchedPositions.Count, 40);
                Assert.Equal(Enumerable.Range(0, found).Concat(Enumerable.Repeat(-1, 40 - found)), Enumerable.Range(0, 40).Select(r => enemy.moldPositions[r, b]));
            }
        }

        [Fact]
        public void HostsWithTheSameMapSeedGrowTheSamePlants()
        {
            // Growth rolls depend only on the map seed: seed 7 repeats its positions, and seed 8
            // gives different ones.
            Assert.Equal(PlantsGrown(7), PlantsGrown(7));
            Assert.NotEqual(PlantsGrown(7), PlantsGrown(8));
        }

        private static List<Vector3> PlantsGrown(int seed)
        {
            Level level = Host(seed);
            Grow(level, 20);
            return Sent(level, "SyncSpawnPlantRpc").Select(m => (Vector3)m.Args[2]).ToList();
        }
    }
}
