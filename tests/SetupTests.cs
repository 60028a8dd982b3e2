/*
 * These tests check how the master enemy sets itself up and takes itself down. Each test builds a
 * Level for a growing area and map seed 7, either as host or as client, and with or without the
 * enemy already started. The tests read the enemy's private fields, and call its private methods,
 * through the reflection helpers Private, SetPrivate and Call. RPCs the host sends gather in
 * Level.Outbox, and a test can hand them to a client-side peer Level with Deliver, to show that
 * both peers end with the same state.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen;
using Spectre.Enemy;
using Spectre.Host;
using UnityEngine;
using Xunit;

namespace Spectre.Tests
{
    // J1 to J4: what Start, OnEnable, OnDisable and OnDestroy set up and take down.
    public class SetupTests
    {
        [Fact]
        public void ASecondMasterOrACadaverGrowthMakesTheCopyRefuseToStart()
        {
            // The level's own master is already started, so the enemy spawned next is a second
            // one, and starting it must refuse.
            Level level = Level.Build(GravelingGrowingArea.Interior, 7);
            GravelingMasterAI copy = level.SpawnEnemy(GravelingGrowingArea.Interior);
            level.StartEnemy(copy);
            Assert.True(copy.isEnemyDead);
            Assert.True(copy.inSpecialAnimation);
            // The server destroys the copy, and none of the setup ran on it.
            Assert.True(copy == null);
            // Unity's overloaded equality reports the copy as destroyed, but the C# reference
            // still reads its fields; null playerInfections shows that Start returned before
            // setup.
            Assert.Null(copy.playerInfections);
            // The refused copy queued no message, so only one is waiting.
            Assert.Single(level.Outbox);

            // On a client the copy is left for the server to destroy.
            level = Level.Build(GravelingGrowingArea.Interior, 7, host: false, startEnemy: false);
            // With startEnemy false, level.enemy is the only master, so the CadaverGrowthAI alone
            // must trigger the refusal.
            new GameObject("Cadaver").AddComponent<CadaverGrowthAI>();
            level.StartEnemy(level.enemy);
            Assert.True(level.enemy.isEnemyDead);
            Assert.True(level.enemy.inSpecialAnimation);
            // As a client, the enemy marks itself dead but leaves the object alive.
            Assert.False(level.enemy == null);
            Assert.Null(level.enemy.playerInfections);
        }

        [Fact]
        public void StartSetsUpTheEnemyAndSendsTheStartingTileThatAPeerLandsOnToo()
        {
            Level level = Level.Build(GravelingGrowingArea.All, 7);
            GravelingMasterAI enemy = level.enemy;
            Assert.Equal(2, enemy.playerInfections.Length);
            Assert.Equal(2, enemy.bloomEnemies.Length);
            // The grid has 40 rows of 3 cells, and every cell starts at -1.
            Assert.Equal(40, enemy.moldPositions.GetLength(0));
            Assert.Equal(3, enemy.moldPositions.GetLength(1));
            Assert.All(enemy.moldPositions.Cast<int>(), cell => Assert.Equal(-1, cell));
            Assert.Equal(new Vector3(-6f, -100f, 0f), enemy.Private<Vector3>("mainEntrancePosition"));
            Vector3 outside = enemy.Private<Vector3>("mainEntrancePositionOut");
            // The outside position is the entrance moved 2 units along negative z.
            Assert.Equal(level.outsideEntrance + new Vector3(0f, 0f, -2f), outside);
            // All finds the path from the outside entrance to the ship floor and walks all areas.
            Vector3[] corners = enemy.Private<Vector3[]>("mainOutToShipCorners");
            Assert.Equal(outside, corners[0]);
            // The path ends half a unit above the ship centre.
            Assert.Equal(level.shipCenter + new Vector3(0f, 0.5f, 0f), corners[corners.Length - 1]);
            Assert.Equal(enemy.navmeshAreaMask, enemy.agent.areaMask);
            Assert.Equal(4, enemy.Private<List<Vector3>>("treeNodesPositions").Count);
            // The generators are the map seed + 11 and + 12; the starting tile took one draw.
            System.Random growth = new System.Random(7 + 11);
            // Next(0, 1) always returns 0 but still advances the generator, matching the one draw
            // Start spent on the starting tile. After it, a fresh seed-18 generator yields the
            // same next value as growthRandom.
            growth.Next(0, 1);
            Assert.Equal(growth.Next(), enemy.growthRandom.Next());
            // No draw is taken from the seed-19 generator during Start, so its first value matches
            // a fresh one.
            Assert.Equal(new System.Random(7 + 12).Next(), enemy.Private<System.Random>("playerDeathChanceRandom").Next());

            Assert.Same(level.tiles[2], Assert.Single(enemy.GrowthTiles).tile);
            Unity.Netcode.RpcMessage sync = Assert.Single(level.Outbox);
            Assert.Equal("SyncAddInitialGrowthTileRpc", sync.Method);
            // The peer is built from the same seed, so its tile list lines up with the host's by
            // index.
            Level peer = Level.Build(GravelingGrowingArea.All, 7, host: false);
            // A client picks no tile of its own and waits for the host's message.
            Assert.Empty(peer.enemy.GrowthTiles);
            peer.Deliver(sync);
            // The delivered message resolves to the peer's own tile at the same index.
            Assert.Same(peer.tiles[2], Assert.Single(peer.enemy.GrowthTiles).tile);

            // Exterior grows no tile.
            level = Level.Build(GravelingGrowingArea.Exterior, 7);
            Assert.Empty(level.enemy.GrowthTiles);
            Assert.Empty(level.Outbox);
        }

        [Fact]
        public void TheStartingTileFollowsTheDungeonRulesOnBothPeersAndBadInputIsRefused()
        {
            // Dungeon type 0 drops the first non-room tile; with the final room dropped too, no room is
            // left, so the pick falls back to the other main-path tiles.
            Level level = Level.Build(GravelingGrowingArea.Interior, 7, startEnemy: false);
            RoundManager.Instance.currentDungeonType = 0;
            // Clearing these tags, together with dungeon type 0, leaves no room to pick from.
            level.tiles[2].Tags.Tags.Clear();
            level.StartEnemy(level.enemy);
            Tile picked = Assert.Single(level.enemy.GrowthTiles).tile;
            Assert.Contains(picked, new[] { level.tiles[1], level.tiles[2] });
            List<Unity.Netcode.RpcMessage> sent = level.Outbox.ToList();
            Assert.False((bool)sent[0].Args[2]);

            // The peer repeats the same dungeon type and tag change before the message arrives,
            // because it resolves the message against its own tiles under the same rules.
            Level peer = Level.Build(GravelingGrowingArea.Interior, 7, host: false);
            RoundManager.Instance.currentDungeonType = 0;
            peer.tiles[2].Tags.Tags.Clear();
            peer.Deliver(sent[0]);
            // The tiles belong to different levels, so they are compared by name.
            Assert.Equal(picked.name, Assert.Single(peer.enemy.GrowthTiles).tile.name);
            // An index past the list is logged and adds nothing.
            peer.Deliver("SyncAddInitialGrowthTileRpc", 9, Vector3.zero, false);
            // The out-of-range message leaves the one tile already added.
            Assert.Single(peer.enemy.GrowthTiles);
            Assert.Contains(Debug.logs, line => line.StartsWith("Error:"));

            // Without a dungeon nothing is picked or sent.
            level = Level.Build(GravelingGrowingArea.Interior, 7, startEnemy: false);
            // Destroying the generator's object leaves Start with no dungeon to pick a tile from.
            Object.Destroy(RoundManager.Instance.dungeonGenerator.gameObject);
            level.StartEnemy(level.enemy);
            Assert.Empty(level.enemy.GrowthTiles);
            Assert.Empty(level.Outbox);
            Assert.Contains(Debug.logs, line => line.StartsWith("Error:"));
        }

        [Fact]
        public void EnableHooksTheLocalPlayerEventsAndDisableUnhooksThemAndGivesBackItsEffects()
        {
            Level level = Level.Build(GravelingGrowingArea.Interior, 7);
            GravelingMasterAI enemy = level.enemy;
            // With debugEnemyAI set, the hooked handlers write to the log, so the log shows
            // whether they are attached.
            enemy.debugEnemyAI = true;
            StartOfRound.Instance.LocalPlayerTalkEvent.Invoke(0.5f);
            StartOfRound.Instance.LocalPlayerDieEvent.Invoke(level.localPlayer, 9);
            Assert.Contains("Log: On local player talk!", Debug.logs);
            Assert.Contains(Debug.logs, line => line.Contains("Reason A"));

            // This sets up the state as if the enemy were hindering the local player and
            // overriding its poison value.
            level.localPlayer.isMovementHindered = 1;
            enemy.SetPrivate("hinderingLocalPlayer", true);
            enemy.playerInfections[0].hinderingPlayerMovement = true;
            level.localPlayer.overridePoisonValue = true;
            // OnDisable must detach both event handlers and undo each effect set above.
            enemy.OnDisable();
            Debug.logs.Clear();
            StartOfRound.Instance.LocalPlayerTalkEvent.Invoke(0.5f);
            StartOfRound.Instance.LocalPlayerDieEvent.Invoke(level.localPlayer, 9);
            Assert.Empty(Debug.logs);
            // The hindrance count drops from 1 to 0 because the enemy held the hindering flag.
            Assert.Equal(0, level.localPlayer.isMovementHindered);
            Assert.False(enemy.playerInfections[0].hinderingPlayerMovement);
            Assert.False(level.localPlayer.overridePoisonValue);

            // A hindrance some other source added is not taken away.
            level.localPlayer.isMovementHindered = 1;
            enemy.OnEnable();
            enemy.OnDisable();
            // The first disable already gave back the enemy's own hindrance, so the second leaves
            // the count at 1.
            Assert.Equal(1, level.localPlayer.isMovementHindered);
        }

        [Fact]
        public void DestroyingTheEnemyRemovesEverySpawnedObjectAndContainer()
        {
            Level level = Level.Build(GravelingGrowingArea.All, 7);
            GravelingMasterAI enemy = level.enemy;
            // A chance of 100 makes every growth attempt succeed.
            enemy.GrowthChancePerInterval = 100f;
            // Ten rounds of indoor and outdoor growth fill every list that Destroy must empty.
            for (int i = 0; i < 10; i++)
            {
                enemy.GrowPlantAnywhere(true, Vector3.zero);
                enemy.Call("TryGrowOutdoors");
            }
            List<GameObject>[] lists =
            {
                enemy.outdoorScanNodes, enemy.outdoorDecals, enemy.outdoorSpore,
                enemy.Private<List<GameObject>>("indoorSpores"), enemy.Private<List<GameObject>>("indoorDecals"),
                enemy.Private<List<GameObject>>("indoorScanNodes"), enemy.Private<List<GameObject>>("indoorContainers")
            };
            Assert.All(lists, Assert.NotEmpty);
            // The objects are copied into one list before the destroy, since the lists belong to
            // the enemy.
            List<GameObject> spawned = lists.SelectMany(list => list).ToList();

            Object.Destroy(enemy.gameObject);
            // Unity's equality reports each destroyed object as null.
            Assert.All(spawned, spawnedObject => Assert.True(spawnedObject == null));
            // All four containers of each tile went too.
            Assert.Equal(0, level.mapPropsContainer.transform.childCount);
        }
    }
}
