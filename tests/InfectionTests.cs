/*
 * Tests exposure, infection, the cough, the death burst and the back flowers by driving a
 * `GravelingMasterAI` inside a `Level` built with seed 7. Each test calls `InfectPlayers`,
 * `InfectPlayer`, `RunFrames`, the `StartOfRound` talk and death events, or `Deliver` for incoming
 * RPCs. It then checks three things: the HUD status texts, the `PlayerInfection` records indexed
 * by player, and the RPC messages the level collected in its `Outbox`. Host tests treat player 0
 * as local and 1 as remote; the test built with host false swaps them.
 */
using System.Linq;
using GameNetcodeStuff;
using Spectre.Enemy;
using Spectre.Host;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Spectre.Tests
{
    // J8 to J11 and J13: exposure and infection, the cough, the death burst and the back flowers.
    public class InfectionTests
    {
        /// <summary>
        /// Tunes the level's enemy so exposure infects as soon as the immunity timer allows, and
        /// returns it so callers can keep configuring it.
        /// </summary>
        private static GravelingMasterAI Infectious(Level level)
        {
            // With capacity 4 a few plants fill the density divisor, so the score is far past 100 and
            // every roll behind the immunity gate infects.
            GravelingMasterAI enemy = level.enemy;
            enemy.TileCapacity = 4;
            enemy.ChanceToInfectMultiplier = 2f;
            enemy.maxInfectLerpIns = 100f;
            enemy.maxInfectLerpOut = 100f;
            // A growth chance of 100 lets the fixed loops of `GrowPlantAnywhere` and
            // `TryGrowOutdoors` below add plants instead of depending on the roll.
            enemy.GrowthChancePerInterval = 100f;
            return enemy;
        }

        /// <summary>
        /// True when at least one outgoing message has this method name; it checks neither the
        /// arguments nor how many were sent.
        /// </summary>
        private static bool Sent(Level level, string method)
        {
            return level.Outbox.Any(message => message.Method == method);
        }

        [Fact]
        public void ALocalPlayerInIndoorGrowthIsWarnedThenInfectedOnceTheImmunityTimerPasses()
        {
            Level level = Level.Build(GravelingGrowingArea.Interior, 7);
            GravelingMasterAI enemy = Infectious(level);
            for (int i = 0; i < 10; i++)
            {
                enemy.GrowPlantAnywhere(true, Vector3.zero);
            }
            // The first check runs at a point 100 units below the origin, with no plant near it,
            // so no warning appears.
            level.PutPlayerInTile(level.localPlayer, level.tiles[0], new Vector3(0f, -100f, 0f));
            enemy.InfectPlayers();
            Assert.Empty(HUDManager.Instance.statusEffectTexts);

            TileWithGrowth grown = enemy.GrowthTiles[0];
            level.PutPlayerInTile(level.localPlayer, grown.tile, grown.plantPositions[0]);
            // With another player connected the timer must pass 4, which takes a sixth check in a row.
            for (int check = 0; check < 5; check++)
            {
                enemy.InfectPlayers();
            }
            // Checks one to five each add a warning and none infects.
            Assert.Equal(5, HUDManager.Instance.statusEffectTexts.Count(text => text == GravelingMasterAI.sporesWarningText));
            Assert.False(enemy.playerInfections[0].infected);
            // The sixth consecutive check passes the timer and infects.
            enemy.InfectPlayers();
            Assert.True(enemy.playerInfections[0].infected);
            Assert.Equal(1, enemy.numberOfInfected);
            Assert.True(Sent(level, "InfectPlayerRpc"));
            Assert.NotNull(enemy.playerInfections[0].faceSpores);
            // A second infection does not count the player twice.
            enemy.InfectPlayer(level.localPlayer, false, false);
            Assert.Equal(1, enemy.numberOfInfected);
        }

        [Fact]
        public void OutdoorExposureGoesThroughApplyExposureAndAllPicksThePathByWhereThePlayerIs()
        {
            Level level = Level.Build(GravelingGrowingArea.Exterior, 7);
            GravelingMasterAI enemy = Infectious(level);
            // A distinct text shows that the outdoor path warns with `healthWarningOverwhelmed`,
            // not `sporesWarningText`.
            enemy.healthWarningOverwhelmed = "outdoor warning";
            // `TryGrowOutdoors` is private and may reject a spot, so the loop calls it by name
            // until four plants exist.
            while (enemy.outdoorPlantPositions.Count < 4)
            {
                enemy.Call("TryGrowOutdoors");
            }
            level.PutPlayerOutside(level.localPlayer, enemy.outdoorPlantPositions[0]);
            // Six checks, matching the indoor count needed with another player connected.
            for (int check = 0; check < 6; check++)
            {
                enemy.InfectPlayers();
            }
            Assert.Equal("outdoor warning", HUDManager.Instance.statusEffectTexts[0]);
            Assert.True(enemy.playerInfections[0].infected);
            Assert.True(Sent(level, "InfectPlayerRpc"));
            // Leaving the plants ends the streak and costs an infected player a quarter interval.
            float spent = enemy.totalTimeSpentInPlants;
            level.PutPlayerOutside(level.localPlayer, new Vector3(100f, 0f, 100f));
            enemy.InfectPlayers();
            // The loss is measured against the total taken just before the move, so only this
            // single check is counted.
            Assert.Equal(spent - enemy.InfectIntervalTime * 0.25f, enemy.totalTimeSpentInPlants);

            // All scores indoor plants only while the player is inside the factory.
            level = Level.Build(GravelingGrowingArea.All, 7);
            enemy = Infectious(level);
            for (int i = 0; i < 4; i++)
            {
                enemy.GrowPlantAnywhere(true, Vector3.zero);
            }
            TileWithGrowth grown = enemy.GrowthTiles[0];
            // Same position as an indoor plant, but standing outside, so under All the indoor
            // plants are not scored.
            level.PutPlayerOutside(level.localPlayer, grown.plantPositions[0]);
            enemy.InfectPlayers();
            Assert.Empty(HUDManager.Instance.statusEffectTexts);
            level.PutPlayerInTile(level.localPlayer, grown.tile, grown.plantPositions[0]);
            enemy.InfectPlayers();
            // Inside the factory, one check already gives exactly one warning, and it is the
            // overwhelmed text.
            Assert.Equal(enemy.healthWarningOverwhelmed, Assert.Single(HUDManager.Instance.statusEffectTexts));
        }

        [Fact]
        public void AnInfectedLocalPlayerCoughsOnTalkOnlyOnceTheDriverTakesTheMeterPast0_6()
        {
            Level level = Level.Build(GravelingGrowingArea.Interior, 7);
            GravelingMasterAI enemy = level.enemy;
            enemy.InfectPlayer(level.localPlayer, true, true);
            PlayerInfection infection = enemy.playerInfections[0];
            // 0.1-second frames until the meter reaches 0.5, still below the 0.6 cough threshold.
            while (infection.infectionMeter < 0.5f)
            {
                level.RunFrames(0.1f);
            }
            // Talking at 0.5 meter does not cough.
            StartOfRound.Instance.LocalPlayerTalkEvent.Invoke(0.5f);
            Assert.False(Sent(level, "CoughSporesRpc"));

            // The loop stops only once the meter is strictly above 0.6.
            while (infection.infectionMeter <= 0.6f)
            {
                level.RunFrames(0.1f);
            }
            StartOfRound.Instance.LocalPlayerTalkEvent.Invoke(0.5f);
            // The speaker's own cough bursts 535, played once.
            Assert.Equal(535f, infection.faceSpores.GetFloat("BurstAmount"));
            Assert.Equal(1, infection.faceSpores.playCount);
            RpcMessage cough = Assert.Single(level.Outbox, message => message.Method == "CoughSporesRpc");
            // The cough RPC carries the talk loudness 0.5 and the cougher's index 0.
            Assert.Equal(new object[] { 0.5f, 0 }, cough.Args);
        }

        [Fact]
        public void ACoughFromAPlayerFacingThisClientIsReplayedWarnsWithin6AndMayInfect()
        {
            // This peer is the client: its local player is 1, the cougher is 0.
            Level level = Level.Build(GravelingGrowingArea.Interior, 7, host: false);
            GravelingMasterAI enemy = level.enemy;
            // This client first learns from the host that player 0 is infected, so its coughs can
            // be replayed.
            level.Deliver("InfectPlayerRpc", 0, true, true);
            PlayerControllerB cougher = level.remotePlayer;
            level.PutPlayerOutside(level.localPlayer, cougher.transform.position + new Vector3(0f, 0f, 3f));
            // A yaw of 180 turns the cougher toward minus z, away from the listener 3 units along
            // plus z, so 100 coughs neither warn nor infect.
            cougher.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            for (int i = 0; i < 100; i++)
            {
                level.Deliver("CoughSporesRpc", 0.5f, 0);
            }
            Assert.Empty(HUDManager.Instance.statusEffectTexts);
            Assert.False(enemy.playerInfections[1].infected);

            // Identity rotation faces plus z, toward the listener.
            cougher.transform.rotation = Quaternion.identity;
            level.Deliver("CoughSporesRpc", 0.5f, 0);
            VisualEffectCheck(enemy.playerInfections[0], cougher);
            Assert.Equal(GravelingMasterAI.sporesWarningText, HUDManager.Instance.statusEffectTexts[0]);
            // Infection from a cough is a roll, so up to 1000 coughs are allowed until it lands.
            for (int i = 0; i < 1000 && !enemy.playerInfections[1].infected; i++)
            {
                level.Deliver("CoughSporesRpc", 0.5f, 0);
            }
            Assert.True(enemy.playerInfections[1].infected);
            // The client reports its own player, index 1, as newly infected.
            Assert.Equal(1, Assert.Single(level.Outbox, message => message.Method == "InfectPlayerRpc").Args[0]);

            // Seen from 8 units away there is no warning.
            HUDManager.Instance.statusEffectTexts.Clear();
            // 8 units is beyond the 6-unit warning range.
            level.PutPlayerOutside(level.localPlayer, cougher.transform.position + new Vector3(0f, 0f, 8f));
            level.Deliver("CoughSporesRpc", 0.5f, 0);
            Assert.Empty(HUDManager.Instance.statusEffectTexts);
        }

        /// <summary>
        /// A replayed cough bursts 1085 against 535 for the cougher's own, placed 0.15 units in
        /// front of `bodyParts[0]`.
        /// </summary>
        private static void VisualEffectCheck(PlayerInfection coughing, PlayerControllerB cougher)
        {
            // Replayed louder than the cougher's own burst, at their head.
            Assert.Equal(1085f, coughing.faceSpores.GetFloat("BurstAmount"));
            Transform head = cougher.bodyParts[0];
            Assert.Equal(head.position + head.forward * 0.15f, coughing.faceSpores.transform.position);
        }

        [Fact]
        public void AnInfectedPlayerWhoDiesBurstsABloomHereAndOnThePeers()
        {
            Level level = Level.Build(GravelingGrowingArea.Exterior, 7);
            GravelingMasterAI enemy = level.enemy;
            // The death-spot plant and a growth chance of 100 let the burst also grow one outdoor
            // plant.
            enemy.growPlantOnPlayerDeathSpot = true;
            enemy.GrowthChancePerInterval = 100f;
            enemy.InfectPlayer(level.localPlayer, true, true);
            Vector3 deathSpot = new Vector3(60f, 0f, 60f);
            level.PutPlayerOutside(level.localPlayer, deathSpot);
            // Death animation 0 is one that bursts.
            StartOfRound.Instance.LocalPlayerDieEvent.Invoke(level.localPlayer, 0);
            Assert.False(enemy.playerInfections[0].infected);
            Assert.Equal(0, enemy.numberOfInfected);
            Assert.Equal(deathSpot, enemy.bloomEnemies[0].transform.position);
            Assert.True(enemy.bloomMusic.isPlaying);
            RpcMessage burst = Assert.Single(level.Outbox, message => message.Method == "SyncBurstFromPlayerRpc");
            // The burst RPC carries the player index, the death spot and a zero vector.
            Assert.Equal(new object[] { 0, deathSpot, Vector3.zero }, burst.Args);
            // The plant grows around the death spot, far from every outside AI node.
            Assert.InRange(Vector3.Distance(Assert.Single(enemy.outdoorPlantPositions), deathSpot), 0f, 22f);

            // A client clears the record as the sender did and plays the music; only the server spawns.
            Level peer = Level.Build(GravelingGrowingArea.Exterior, 7, host: false);
            // The peer first marks player 0 infected, so clearing the record on receipt can be
            // observed.
            peer.Deliver("InfectPlayerRpc", 0, true, true);
            peer.Deliver(burst);
            Assert.False(peer.enemy.playerInfections[0].infected);
            Assert.Equal(0, peer.enemy.numberOfInfected);
            Assert.True(peer.enemy.bloomMusic.isPlaying);
            // Unity's overloaded `==` is used rather than `Assert.Null`, since it also reports
            // destroyed objects as null.
            Assert.True(peer.enemy.bloomEnemies[0] == null);
        }

        [Fact]
        public void DeathsThatCannotBurstAreRejectedAToD()
        {
            Level level = Level.Build(GravelingGrowingArea.Exterior, 7);
            GravelingMasterAI enemy = level.enemy;
            PlayerControllerB player = level.localPlayer;
            enemy.InfectPlayer(player, true, true);
            // Raises the local death event for the test's player with the given death animation.
            void Die(int deathAnimation) => StartOfRound.Instance.LocalPlayerDieEvent.Invoke(player, deathAnimation);

            // Animations 9, 7 and -1 are each refused.
            Die(9);
            Die(7);
            Die(-1);
            EnemyAI dog = new GameObject("Dog").AddComponent<EnemyAI>();
            dog.enemyType = new EnemyType { enemyName = "MouthDog" };
            player.enemyWaitingForBodyRagdoll = dog;
            // Animation 0 is still refused while an enemy named MouthDog waits for the body
            // ragdoll.
            Die(0);
            player.enemyWaitingForBodyRagdoll = null;
            // Off the map's edge there is no navmesh within 10 units.
            level.PutPlayerOutside(player, new Vector3(200f, 0f, 200f));
            Die(0);
            // None of the refused deaths cleared the infection.
            Assert.True(enemy.playerInfections[0].infected);
            // Clearing the flag by hand shows that an uninfected player at a valid spot gets no
            // burst either.
            enemy.playerInfections[0].infected = false;
            level.PutPlayerOutside(player, new Vector3(10f, 0f, 40f));
            Die(0);
            Assert.False(Sent(level, "SyncBurstFromPlayerRpc"));
            Assert.True(enemy.bloomEnemies[0] == null);
        }

        [Fact]
        public void ARemotePlayersMeterGrowsFlowersOnAPropBuiltOnceButNeverOnTheLocalPlayers()
        {
            Level level = Level.Build(GravelingGrowingArea.Interior, 7);
            GravelingMasterAI enemy = level.enemy;
            // On the host, index 1 is the remote player.
            PlayerInfection remote = enemy.playerInfections[1];
            level.Deliver("IncreaseBackFlowersRpc", 1, 0.3f);
            Assert.Equal(0.3f, remote.infectionMeter);
            // A meter of 0.3 does not yet set `bloomOnDeath`.
            Assert.False(remote.bloomOnDeath);
            GameObject prop = remote.backFlowers;
            // The flower prop hangs under the map props container, not under the player.
            Assert.Same(level.mapPropsContainer.transform, prop.transform.parent);
            Assert.True(remote.backFlowersScanNode.activeSelf);
            int shown = remote.backFlowerRenderers.Count(flower => flower.enabled);
            // At 0.3 between one and three flower renderers show.
            Assert.InRange(shown, 1, 3);

            level.Deliver("IncreaseBackFlowersRpc", 1, 0.6f);
            // At 0.6 the player blooms on death, the same prop is reused and more flowers show.
            Assert.True(remote.bloomOnDeath);
            Assert.Same(prop, remote.backFlowers);
            Assert.True(remote.backFlowerRenderers.Count(flower => flower.enabled) > shown);

            // Player 0 is local on the host, so the RPC builds no flowers for it.
            level.Deliver("IncreaseBackFlowersRpc", 0, 0.6f);
            Assert.Null(enemy.playerInfections[0].backFlowers);
        }
    }
}
