/*
 * Runs the Graveling's spore-plant logic: syncing growth tiles, showing back flowers and rolling
 * infections. Clients rebuild growth tiles from tile indices sent by another peer and append them
 * to GrowthTiles. An index points either straight into AllTiles or into filtered room and non-room
 * lists built from the main path. InfectPlayers scores the local player's exposure from the plants
 * in the current indoor tile or from the outdoor plant positions, and adds weight for nearby
 * infected players. It then updates HUD warnings and the immunity timers, rolls a percent chance
 * and, on success, infects locally and broadcasts the result. The back-flower RPCs keep other
 * clients' infection meters and flower meshes in step.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.VFX;
using GameNetcodeStuff;
using DunGen.Tags;
using DunGen;
namespace Spectre.Enemy;

public partial class GravelingMasterAI : SpectreEnemyAI {

/// <summary>
/// Runs on every peer except the sender. tileAtIndex indexes the full AllTiles list of this
/// client's dungeon, so it only picks the same tile when this client's AllTiles has the same order.
/// </summary>
[Rpc(SendTo.NotMe)]
public void SyncAddGrowthTileRpc(int tileAtIndex, Vector3 doorPos)
{
    RuntimeDungeon runtimeDungeon = FindObjectOfType<RuntimeDungeon>();
    // When there is no dungeon, or it has no tiles, the growth tile is dropped after logging and
    // GrowthTiles is left unchanged.
    if (runtimeDungeon == null || runtimeDungeon.Generator.CurrentDungeon == null || runtimeDungeon.Generator.CurrentDungeon.AllTiles.Count <= 0)
    {
        Debug.LogError("Graveling plant growth AI: Error! Found no dungeon when syncing from host");
    }
    else
    {
        // Every TileWithGrowth gets the same capacity and tag set, and doorPos is passed through
        // unchanged from the sender.
        GrowthTiles.Add(new TileWithGrowth(runtimeDungeon.Generator.CurrentDungeon.AllTiles[tileAtIndex], TileCapacity, CaveTileTag, RoomTileTag, TunnelTileTag, doorPos));
    }
}

/// <summary>
/// Unlike SyncAddGrowthTileRpc, tileAtIndex here points into one of two filtered lists built below,
/// chosen by gotRoomTile. The lists must be built exactly as on the sender for the index to land on
/// the same tile.
/// </summary>
[Rpc(SendTo.NotMe)]
public void SyncAddInitialGrowthTileRpc(int tileAtIndex, Vector3 doorPos, bool gotRoomTile)
{
    RuntimeDungeon runtimeDungeon = FindObjectOfType<RuntimeDungeon>();
    if (runtimeDungeon == null || runtimeDungeon.Generator.CurrentDungeon == null || runtimeDungeon.Generator.CurrentDungeon.AllTiles.Count <= 0)
    {
        Debug.LogError("Graveling growth AI: Error! Found no dungeon when syncing from host");
        return;
    }
    // roomTiles collects room tiles, plus cave tiles when currentDungeonType is 4; otherTiles
    // collects every other tile.
    List<Tile> roomTiles = new List<Tile>();
    List<Tile> otherTiles = new List<Tile>();
    // The loop bound is MainPathTiles.Count while the tiles are read from AllTiles, so only that
    // many leading AllTiles entries are sorted.
    for (int i = 0; i < runtimeDungeon.Generator.CurrentDungeon.MainPathTiles.Count; i++)
    {
        if ((RoundManager.Instance.currentDungeonType == 4 && runtimeDungeon.Generator.CurrentDungeon.AllTiles[i].Tags.Tags.Contains(CaveTileTag)) || runtimeDungeon.Generator.CurrentDungeon.AllTiles[i].Tags.Tags.Contains(RoomTileTag))
        {
            roomTiles.Add(runtimeDungeon.Generator.CurrentDungeon.AllTiles[i]);
        }
        else
        {
            otherTiles.Add(runtimeDungeon.Generator.CurrentDungeon.AllTiles[i]);
        }
    }
    // For dungeon type 0 the first non-room entry is always dropped; for type 3 it is dropped only
    // when it is the first main-path tile. Dropping it shifts every otherTiles index down by one.
    if (RoundManager.Instance.currentDungeonType == 0 || (RoundManager.Instance.currentDungeonType == 3 && otherTiles[0] == RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.MainPathTiles[0]))
    {
        otherTiles.RemoveAt(0);
    }
    // When the last room entry is the final main-path tile, it is excluded from room picks; if
    // that leaves the list empty, nothing is synced.
    if (gotRoomTile && roomTiles[roomTiles.Count - 1] == runtimeDungeon.Generator.CurrentDungeon.MainPathTiles[runtimeDungeon.Generator.CurrentDungeon.MainPathTiles.Count - 1])
    {
        roomTiles.RemoveAt(roomTiles.Count - 1);
        if (roomTiles.Count == 0)
        {
            Debug.LogError("Graveling growth AI: Client found no room tiles after removing last room tile! Unable to sync");
            return;
        }
    }
    if (gotRoomTile)
    {
        // Out-of-range indices are logged and ignored rather than clamped, so no tile is added.
        if (tileAtIndex >= roomTiles.Count)
        {
            Debug.LogError($"Graveling growth AI: Tile index synced from host ({tileAtIndex}) is greater than the amount of rooms on the main path! {roomTiles.Count} Cannot sync!");
        }
        else
        {
            GrowthTiles.Add(new TileWithGrowth(roomTiles[tileAtIndex], TileCapacity, CaveTileTag, RoomTileTag, TunnelTileTag, doorPos));
        }
    }
    else if (tileAtIndex >= otherTiles.Count)
    {
        Debug.LogError($"Graveling growth AI: Non-room tile index synced from host ({tileAtIndex}) is greater than the amount of tiles on the main path! {otherTiles.Count} Cannot sync!");
    }
    else
    {
        GrowthTiles.Add(new TileWithGrowth(otherTiles[tileAtIndex], TileCapacity, CaveTileTag, RoomTileTag, TunnelTileTag, doorPos));
    }
}

    /// <summary>
    /// The sending half of SyncAddInitialGrowthTileRpc, run by the owner from Start: it builds and
    /// trims the two lists exactly as that RPC does, so the index it sends lands on the same tile
    /// there. A room tile is picked when the room list has any; the tile starts with the no-plant
    /// marker (0, -30, 0), so its first plant seeds from the tile's AINode or a random point.
    /// </summary>
    private void GetRandomTileToStart()
    {
        if (runtimeDungeon == null || runtimeDungeon.Generator.CurrentDungeon == null || runtimeDungeon.Generator.CurrentDungeon.AllTiles.Count <= 0)
        {
            Debug.LogError("Graveling growth AI: Error! Found no dungeon when picking the starting tile");
            return;
        }
        Dungeon dungeon = runtimeDungeon.Generator.CurrentDungeon;
        List<Tile> roomTiles = new List<Tile>();
        List<Tile> otherTiles = new List<Tile>();
        for (int i = 0; i < dungeon.MainPathTiles.Count; i++)
        {
            if ((RoundManager.Instance.currentDungeonType == 4 && dungeon.AllTiles[i].Tags.Tags.Contains(CaveTileTag)) || dungeon.AllTiles[i].Tags.Tags.Contains(RoomTileTag))
            {
                roomTiles.Add(dungeon.AllTiles[i]);
            }
            else
            {
                otherTiles.Add(dungeon.AllTiles[i]);
            }
        }
        if (RoundManager.Instance.currentDungeonType == 0 || (RoundManager.Instance.currentDungeonType == 3 && otherTiles[0] == RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.MainPathTiles[0]))
        {
            otherTiles.RemoveAt(0);
        }
        // The receiver drops the final main-path room only for a room pick, and refuses the sync when
        // that empties its list, so here an emptied room list falls back to the other tiles.
        if (roomTiles.Count > 0 && roomTiles[roomTiles.Count - 1] == dungeon.MainPathTiles[dungeon.MainPathTiles.Count - 1])
        {
            roomTiles.RemoveAt(roomTiles.Count - 1);
        }
        bool gotRoomTile = roomTiles.Count > 0;
        List<Tile> candidates = gotRoomTile ? roomTiles : otherTiles;
        if (candidates.Count == 0)
        {
            Debug.LogError("Graveling growth AI: Error! Found no main-path tile to start growing in");
            return;
        }
        int tileAtIndex = growthRandom.Next(0, candidates.Count);
        Vector3 doorPos = Vector3.zero + Vector3.down * 30f;
        GrowthTiles.Add(new TileWithGrowth(candidates[tileAtIndex], TileCapacity, CaveTileTag, RoomTileTag, TunnelTileTag, doorPos));
        SyncAddInitialGrowthTileRpc(tileAtIndex, doorPos, gotRoomTile);
    }

    /// <summary>
    /// Fisher-Yates shuffle in place: as n walks down from Length-1 to 1, each slot swaps with a
    /// random slot at or below it. The integer Random.Range excludes its max, hence n + 1. For a
    /// 3-element array, slot 2 swaps with one of 0..2, then slot 1 with one of 0..1. Arrays of
    /// length 0 or 1 are unchanged.
    /// </summary>
    public static void Shuffle(MeshRenderer[] array) {
	    int n = array.Length;
	    while (n-- > 1) {
		    int k = UnityEngine.Random.Range(0, n + 1);
		    MeshRenderer temp = array[n];
		    array[n] = array[k];
		    array[k] = temp;
	    }
    }

    /// <summary>
    /// Shows more flower meshes on a remote player's flower prop; the local player's own prop is
    /// never built or changed here.
    /// </summary>
    private void IncreaseBackFlowers(int playerId)
    {
	    PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
	    if (DebugEnemy)
	    {
		    Debug.Log($"Increase back flowers called for player #{playerId}");
	    }
	    PlayerInfection playerInfection = playerInfections[playerId];
	    if (player == GameNetworkManager.Instance.localPlayerController)
	    {
		    return;
	    }
	    // The first call creates the prop under mapPropsContainer and shuffles its renderers, so
	    // later calls reveal flowers in a random but fixed order.
	    if (playerInfection.backFlowers == null)
	    {
		    playerInfection.backFlowers = UnityEngine.Object.Instantiate(backFlowersPrefab, null, true);
		    playerInfection.backFlowers.transform.SetParent(RoundManager.Instance.mapPropsContainer.transform);
		    playerInfection.backFlowerRenderers = playerInfection.backFlowers.GetComponentsInChildren<MeshRenderer>();
		    Shuffle(playerInfection.backFlowerRenderers);
		    // The scan node is created once, as a child of the flower prop, at a fixed local
		    // offset.
		    if (playerInfection.backFlowersScanNode == null)
		    {
			    playerInfection.backFlowersScanNode = UnityEngine.Object.Instantiate(scanNodePrefab, playerInfections[playerId].backFlowers.transform, true);
			    playerInfection.backFlowersScanNode.transform.localPosition = new Vector3(0f, 0.18f, -0.3f);
		    }
		    playerInfection.backFlowersScanNode.SetActive(true);
	    }
	    // Re-enables a scan node that was hidden after creation, so each call leaves it active.
	    if (playerInfection.backFlowersScanNode != null && !playerInfection.backFlowersScanNode.activeSelf)
	    {
		    playerInfection.backFlowersScanNode.SetActive(true);
	    }
	    int revealed = 0;
	    // toReveal is 0 to 3, and the count check runs only after a renderer is enabled. So 0 and 1
	    // both reveal one flower, 2 reveals two and 3 reveals three. Once every renderer is
	    // enabled, the loop changes nothing.
	    int toReveal = UnityEngine.Random.Range(0, 4);
	    for (int i = 0; i < playerInfection.backFlowerRenderers.Length; i++)
	    {
		    if (!playerInfection.backFlowerRenderers[i].enabled)
		    {
			    playerInfection.backFlowerRenderers[i].enabled = true;
			    revealed++;
			    if (revealed >= toReveal)
			    {
				    break;
			    }
		    }
	    }
    }

	/// <summary>
	/// Applies a peer's reported meter and grows that player's flowers on every other client. Once
	/// the meter passes 0.55, bloomOnDeath is set; it is never cleared here.
	/// </summary>
	[Rpc(SendTo.NotMe)]
	public void IncreaseBackFlowersRpc(int playerId, float infectionMeter)
	{
		playerInfections[playerId].infectionMeter = infectionMeter;
		if (playerInfections[playerId].infectionMeter > 0.55f)
		{
			playerInfections[playerId].bloomOnDeath = true;
		}
		IncreaseBackFlowers(playerId);
	}

	/// <summary>
	/// Works only for the local player: every branch reads localPlayerController or localPlayer,
	/// and any infection found is pushed to other peers through InfectPlayerRpc. areaOfEffect
	/// selects indoor scoring or outdoor scoring; All picks one of them on each call according to
	/// isInsideFactory.
	/// </summary>
	public void InfectPlayers()
	{
		if (areaOfEffect == GravelingGrowingArea.Interior)
		{
            // Indoor scoring needs a living player inside with a known occlusion tile. Otherwise
            // nothing changes, not even the stood-in-weeds state.
            if (GameNetworkManager.Instance.localPlayerController.isPlayerDead || !GameNetworkManager.Instance.localPlayerController.isInsideFactory || StartOfRound.Instance.occlusionCuller.currentTile == null)
            {
                return;
            }

            Tile tile = StartOfRound.Instance.occlusionCuller.currentTile;
			// inPlants is set only when the current tile matches a live growth tile with plants, and
			// tileIndex is that tile's index.
			bool infected = playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId].infected;
			bool inPlants = false;
			int tileIndex = -1;
			for (int i = 0; i < GrowthTiles.Count; i++)
			{
				if (GrowthTiles[i].tile == tile && !GrowthTiles[i].eradicated && GrowthTiles[i].plantsInTile > 0)
				{
					inPlants = true;
					tileIndex = i;
					break;
				}
			}
			float exposure = 0f;

            if (inPlants)
            {
				// nearestSqr starts at 1000 squared units, so a nearest plant is only recorded
				// within about 31.6 units; nearbyPlants counts plants within 10 units (squared 100).
				float nearestSqr = 1000f;
				int index = -1;
				float nearbyPlants = 0f;
				for (int j = 0; j < GrowthTiles[tileIndex].plantPositions.Count; j++)
				{
					float sqrMagnitude = (GameNetworkManager.Instance.localPlayerController.transform.position - GrowthTiles[tileIndex].plantPositions[j]).sqrMagnitude;
					if (sqrMagnitude < nearestSqr)
					{
						nearestSqr = sqrMagnitude;
						index = j;
					}
					if (sqrMagnitude < 100f)
					{
						nearbyPlants += 1f;
					}
				}
				// Density is nearbyPlants divided by min(40, TileCapacity), and Mathf.Lerp clamps t
				// to 0..1. For example, capacity 20 with 10 nearby plants gives t = 0.5, halfway
				// from 2 to maxInfectLerpIns.
				float densityDivisor = 40f;
				if (TileCapacity < 40)
				{
					densityDivisor = TileCapacity;
				}
				exposure = Mathf.Clamp(Mathf.Lerp(2f, maxInfectLerpIns, nearbyPlants / densityDivisor), 0f, 100f);
				exposure *= ChanceToInfectMultiplier;
				if (!infected)
				{
					// For uninfected players the score shrinks by up to a quarter as the infected
					// share of living players grows: 1 of 4 infected gives Lerp(1, 0.75, 0.25) =
					// 0.9375.
					exposure *= Mathf.Lerp(1f, 0.75f, numberOfInfected / (float)StartOfRound.Instance.livingPlayers);
				}
				if (index != -1)
				{
					float nearestDistance = Vector3.Distance(GrowthTiles[tileIndex].plantPositions[index], GameNetworkManager.Instance.localPlayerController.transform.position);
					// Distance to the nearest plant scales the score from 3x at 0 units down to
					// 0.015x at 10 or more; at 5 units the factor is about 1.51x.
					exposure *= Mathf.Lerp(3f, 0.015f, Mathf.Clamp(nearestDistance / 10f, 0f, 1f));
					if (nearestDistance < 8f && sporeAmbienceSource.isPlaying)
					{
						// Near plants the ambience volume falls by at most Time.deltaTime per
						// call.
						sporeAmbienceSource.volume = Mathf.MoveTowards(sporeAmbienceSource.volume, 0f, Time.deltaTime);
					}
				}
			}

			// Each infected other player within 7 units multiplies the score by Lerp(2, 0.35,
			// d/7). Outside plants, the first such player also sets a base of 1.25 and the factor
			// is floored at 0.35. Inside plants the floor is 1, so proximity can only raise the
			// score. Example: outside plants, one infected player 3.5 units away gives 1.25 ×
			// 1.175 ≈ 1.47.
			bool proximityBaseSet = false;
            for (int k = 0; k < playerInfections.Length; k++)
            {
                if (k != (int)GameNetworkManager.Instance.localPlayerController.playerClientId && 
                  playerInfections[k].infected)
                {
                    float distance = Vector3.Distance(StartOfRound.Instance.allPlayerScripts[k].transform.position
                        , GameNetworkManager.Instance.localPlayerController.transform.position);
                    if (distance < 7f)
                    {
                        if (!inPlants && !proximityBaseSet)
                        {
                            proximityBaseSet = true;
                            exposure = 1.25f;
                        }
                        float proximityFloor = 0.35f;
                        if (inPlants)
                        {
                            proximityFloor = 1f;
                        }
                        exposure *= Mathf.Clamp(Mathf.Lerp(2f, 0.35f, Mathf.Clamp(distance / 7f, 0f, 1f)), proximityFloor, 100f);
                    }
                }
            }

            if (exposure != 0f && DebugEnemy)
            {
                SpectreMain.SpectreLog($"Indoor exposure: num={exposure:F2}, inPlants={inPlants}, immunityTimer={localPlayerImmunityTimer:F1}, stood={stoodInWeedsLastCheck}", LogType.Info);
            }

            // Warnings need a score of 1.5 or more and live plants in the tile. This check uses
            // the score before the health adjustments below.
            if (exposure >= 1.5f && inPlants)
			{
				bool displayedWarning = false;
				if (exposure >= 1.9f)
				{
					// The timers grow only on the second and later consecutive qualifying checks,
					// because stoodInWeedsLastCheck is set after this test. When
					// connectedPlayersAmount is 0, the filter message shows |timer − 7| / 7 as a
					// percent: a timer of 3.5 gives 50%. From 7 on, it reports the filter
					// inoperative instead.
					if (stoodInWeedsLastCheck)
					{
						localPlayerImmunityTimer += InfectIntervalTime;
						totalTimeSpentInPlants += InfectIntervalTime;
						if (StartOfRound.Instance.connectedPlayersAmount == 0)
						{
							displayedWarning = true; 
							if (localPlayerImmunityTimer >= 7f && !infectionWarningDisplayed)
							{
								HUDManager.Instance.DisplayStatusEffect("HEALTH RISK!\nAir filter overwhelmed by particulates;\n\nFilter inoperative!");
							}
							else if (!infectionWarningDisplayed)
							{
								HUDManager.Instance.DisplayStatusEffect("HEALTH RISK!\nAir filter overwhelmed by particulates;\n\nFilter quality: " + Mathf.RoundToInt(Mathf.Lerp(0f, 100f, Mathf.Abs(localPlayerImmunityTimer - 7f) / 7f)) + "%");
							}
						}
					}
					stoodInWeedsLastCheck = true;
				}
				// The general spore warning shows whenever the filter message did not, unless
				// infectionWarningDisplayed is set.
				if (!displayedWarning && !infectionWarningDisplayed)
				{
					HUDManager.Instance.DisplayStatusEffect(sporesWarningText);
				}
			}
			else if (stoodInWeedsLastCheck)
			{
				// Leaving the plants ends the streak. An infected player also loses a quarter
				// interval of totalTimeSpentInPlants, never going below 0;
				// localPlayerImmunityTimer is not lowered here.
				stoodInWeedsLastCheck = false;
				if (playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId].infected)
				{
					totalTimeSpentInPlants = Mathf.Max(0f, totalTimeSpentInPlants - InfectIntervalTime * 0.25f);
				}
			}

			// Only uninfected players standing in live plants roll, so nearby infected players
			// alone never cause an indoor infection.
			if (!infected && inPlants)
			{
                // Full health cuts the chance to 0.75x, health 60 or less raises it to 1.2x, and
                // values in between leave it unchanged.
                if (GameNetworkManager.Instance.localPlayerController.health == 100)
                {
                    exposure *= 0.75f;
                }
                else if (GameNetworkManager.Instance.localPlayerController.health <= 60)
                {
                    exposure *= 1.2f;
                }
                if (GameNetworkManager.Instance.localPlayerController.criticallyInjured && 
					stoodInWeedsLastCheck && exposure >= 1.9f)
                {
					exposure *= 1.5f;
                }
				// When connectedPlayersAmount is 0 the timer must reach 7; otherwise it must
				// exceed 4. After that gate the score is a percent chance, so a score of 1.9 means
				// a 1.9% chance per call.
				if ((StartOfRound.Instance.connectedPlayersAmount != 0 || localPlayerImmunityTimer >= 7f)
                    && (StartOfRound.Instance.connectedPlayersAmount <= 0 || localPlayerImmunityTimer > 4f) 
					&& (UnityEngine.Random.Range(0f, 100f) < exposure))
                {
					// A severe infection always emits spores; otherwise spore emission is rolled
					// separately.
					bool infectedSeverly = UnityEngine.Random.Range(0, 100) < severeInfectionChance;
                    bool sporeEmission = infectedSeverly || UnityEngine.Random.Range(0,100) < sporeEmissionChance;

                    // Infects locally first, then sends the same flags to every other peer.
                    InfectPlayer(GameNetworkManager.Instance.localPlayerController, infectedSeverly, sporeEmission);
					InfectPlayerRpc((int)GameNetworkManager.Instance.localPlayerController.playerClientId, infectedSeverly, sporeEmission);
                }
            }
			return;
		}
		// Outdoor scoring comes from GetOutdoorExposure; its effects on timers and warnings are
		// left to ApplyExposure.
		if (areaOfEffect == GravelingGrowingArea.Exterior)
		{
            PlayerControllerB pl = GameNetworkManager.Instance.localPlayerController;
            if (pl.isPlayerDead || pl.isInsideFactory)
            {
                return;
            }

			bool infected = playerInfections[pl.playerClientId].infected;
			float outdoorExposure = GetOutdoorExposure(infected, out bool inPlants);
			if (outdoorExposure > 0f || inPlants || stoodInWeedsLastCheck)
			{
				if (DebugEnemy)
				{
					SpectreMain.SpectreLog($"Outdoor exposure: num={outdoorExposure:F2}, inPlants={inPlants}, immunityTimer={localPlayerImmunityTimer:F1}, stood={stoodInWeedsLastCheck}", LogType.Info);
				}
			}
			ApplyExposure(outdoorExposure, inPlants, infected);
		}
		// Interior returns earlier and Exterior stops here, so only All continues and chooses a
		// path on each call by where the player is.
		if (areaOfEffect != GravelingGrowingArea.All)
		{
			return;
		}
        if (localPlayer.isPlayerDead)
        {
            return;
        }
        if (localPlayer.isInsideFactory)
        {
            if (localPlayer.isPlayerDead || !localPlayer.isInsideFactory || StartOfRound.Instance.occlusionCuller.currentTile == null)
            {
                return;
            }

            // Works like the Interior path, with two differences. The score also takes the
            // vehicle, physics-parent, health-curve, fear, sprint, crouch, alone, exhausted and
            // carry-weight multipliers before the infected-share and distance factors. The HUD
            // texts come from fields.
            Tile tile = StartOfRound.Instance.occlusionCuller.currentTile;
            bool infected = playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId].infected;
            bool inPlants = false;
            int tileIndex = -1;
            for (int i = 0; i < GrowthTiles.Count; i++)
            {
                if (GrowthTiles[i].tile == tile && !GrowthTiles[i].eradicated && GrowthTiles[i].plantsInTile > 0)
                {
                    inPlants = true;
                    tileIndex = i;
                    break;
                }
            }

            float exposure = 0f;
            if (inPlants)
            {
                float nearestSqr = 1000f;
                int index = -1;
                float nearbyPlants = 0f;
                for (int j = 0; j < GrowthTiles[tileIndex].plantPositions.Count; j++)
                {
                    float sqrMagnitude = (GameNetworkManager.Instance.localPlayerController.transform.position - GrowthTiles[tileIndex].plantPositions[j]).sqrMagnitude;
                    if (sqrMagnitude < nearestSqr)
                    {
                        nearestSqr = sqrMagnitude;
                        index = j;
                    }
                    if (sqrMagnitude < 100f)
                    {
                        nearbyPlants += 1f;
                    }
                }
                float densityDivisor = 40f;
                if (TileCapacity < 40)
                {
                    densityDivisor = TileCapacity;
                }

                exposure = Mathf.Clamp(Mathf.Lerp(2f, maxInfectLerpIns, nearbyPlants / densityDivisor), 0f, 100f);

                if (DebugEnemy)
                {
                    SpectreMain.SpectreLog($"infection num {exposure} start", LogType.Info);
                }
                exposure *= ChanceToInfectMultiplier;

                if (localPlayer.inVehicleAnimation)
                {
                    exposure *= vehicleChanceOfInfectMultiplier;
                }

                if (localPlayer.physicsParent != null)
                {
                    exposure *= inPhysicsRegionInfectMultiplier;
                }

                // Curves turn raw health and fearLevel into multipliers, so the shape of each
                // curve decides how much these values move the chance.
                exposure *= chanceToInfectBasedOnHealth.Evaluate(localPlayer.health);
                exposure *= fearInfectMultiplier.Evaluate(StartOfRound.Instance.fearLevel);

                if (localPlayer.isSprinting)
                {
                    exposure *= sprintingInfectMultiplier;
                }

                if (localPlayer.isCrouching)
                {
                    exposure *= crouchInfectMultiplier;
                }

                if (localPlayer.isPlayerAlone)
                {
                    exposure *= aloneInfectMultiplier;
                }

                if (localPlayer.isExhausted)
                {
                    exposure *= exhaustedInfectMultiplier;
                }

                exposure *= playerWeightInfectMultiplierCurve.Evaluate(localPlayer.carryWeight);
                if (!infected)
                {
                    exposure *= Mathf.Lerp(1f, 0.75f, numberOfInfected / (float)StartOfRound.Instance.livingPlayers);
                }
                if (index != -1)
                {
                    float nearestDistance = Vector3.Distance(GrowthTiles[tileIndex].plantPositions[index], GameNetworkManager.Instance.localPlayerController.transform.position);
                    exposure *= Mathf.Lerp(3f, 0.015f, Mathf.Clamp(nearestDistance / 10f, 0f, 1f));
                    if (nearestDistance < 8f && sporeAmbienceSource.isPlaying)
                    {
                        sporeAmbienceSource.volume = Mathf.MoveTowards(sporeAmbienceSource.volume, 0f, Time.deltaTime);
                    }
                }
            }

            bool proximityBaseSet = false;
            for (int k = 0; k < playerInfections.Length; k++)
            {
                if (k != (int)GameNetworkManager.Instance.localPlayerController.playerClientId &&
                  playerInfections[k].infected)
                {
                    float distance = Vector3.Distance(StartOfRound.Instance.allPlayerScripts[k].transform.position
                        , GameNetworkManager.Instance.localPlayerController.transform.position);
                    if (distance < 7f)
                    {
                        if (!inPlants && !proximityBaseSet)
                        {
                            proximityBaseSet = true;
                            exposure = 1.25f;
                        }
                        float proximityFloor = 0.35f;
                        if (inPlants)
                        {
                            proximityFloor = 1f;
                        }
                        exposure *= Mathf.Clamp(Mathf.Lerp(2f, 0.35f, Mathf.Clamp(distance / 7f, 0f, 1f)), proximityFloor, 100f);
                    }
                }
            }

            if (exposure != 0f && DebugEnemy)
            {
                SpectreMain.SpectreLog($"Indoor exposure: num={exposure:F2}, inPlants={inPlants}, immunityTimer={localPlayerImmunityTimer:F1}, stood={stoodInWeedsLastCheck}", LogType.Info);
            }

            if (exposure >= 1.5f && inPlants)
            {
                bool displayedWarning = false;
                if (exposure >= 1.9f)
                {
                    if (stoodInWeedsLastCheck)
                    {
                        localPlayerImmunityTimer += InfectIntervalTime;
                        totalTimeSpentInPlants += InfectIntervalTime;
                        if (StartOfRound.Instance.connectedPlayersAmount == 0)
                        {
                            displayedWarning = true;
                            if (localPlayerImmunityTimer >= 7f && !infectionWarningDisplayed)
                            {
                                HUDManager.Instance.DisplayStatusEffect(healthWarning);
                            }
                            else if (!infectionWarningDisplayed)
                            {
                                HUDManager.Instance.DisplayStatusEffect
                                    (healthWarningFilter + Mathf.RoundToInt(Mathf.Lerp(0, 100, Mathf.Abs(localPlayerImmunityTimer - 7f) / 7f)) + 
                                     healthWarningFilterSecondPart);
                            }
                        }
                    }
                    stoodInWeedsLastCheck = true;
                }
                if (!displayedWarning && !infectionWarningDisplayed)
                {
                    HUDManager.Instance.DisplayStatusEffect(healthWarningOverwhelmed);
                }
            }
            else if (stoodInWeedsLastCheck)
            {
                stoodInWeedsLastCheck = false;
                if (playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId].infected)
                {
                    totalTimeSpentInPlants = Mathf.Max(0f, totalTimeSpentInPlants - InfectIntervalTime * 0.25f);
                }
            }

            if (!infected && inPlants)
            {
                // These fixed health steps apply on top of chanceToInfectBasedOnHealth above, so
                // health affects this path through both.
                if (GameNetworkManager.Instance.localPlayerController.health == 100)
                {
                    exposure *= 0.75f;
                }
                else if (GameNetworkManager.Instance.localPlayerController.health <= 60)
                {
                    exposure *= 1.2f;
                }
                if (GameNetworkManager.Instance.localPlayerController.criticallyInjured &&
                    stoodInWeedsLastCheck && exposure >= 1.9f)
                {
                    exposure *= 1.5f;
                }
                if ((StartOfRound.Instance.connectedPlayersAmount != 0 || localPlayerImmunityTimer >= 7f)
                    && (StartOfRound.Instance.connectedPlayersAmount <= 0 || localPlayerImmunityTimer > 4f)
                    && (UnityEngine.Random.Range(0f, 100f) < exposure))
                {
                    bool infectedSeverly = UnityEngine.Random.Range(0, 100) < severeInfectionChance;
                    bool sporeEmission = infectedSeverly || UnityEngine.Random.Range(0, 100) < sporeEmissionChance;

                    InfectPlayer(GameNetworkManager.Instance.localPlayerController, infectedSeverly, sporeEmission);
                    InfectPlayerRpc((int)GameNetworkManager.Instance.localPlayerController.playerClientId, infectedSeverly, sporeEmission);
                }
            }
        }

        else
        {
            // Outside, in All mode, the dead check above already covers this path, and the scoring
            // matches the Exterior branch.
            PlayerControllerB pl = GameNetworkManager.Instance.localPlayerController;

            bool infected = playerInfections[pl.playerClientId].infected;
            float outdoorExposure = GetOutdoorExposure(infected, out bool inPlants);
            if (outdoorExposure > 0f || inPlants || stoodInWeedsLastCheck)
            {
                if (DebugEnemy)
                {
                    SpectreMain.SpectreLog($"Outdoor exposure: num={outdoorExposure:F2}, inPlants={inPlants}, immunityTimer={localPlayerImmunityTimer:F1}, stood={stoodInWeedsLastCheck}", LogType.Info);
                }
            }
            ApplyExposure(outdoorExposure, inPlants, infected);
        }
    }

    /// <summary>
    /// Does for an outdoor score what the All branch of InfectPlayers does indoors after its score:
    /// the HUD warnings, the immunity and time-in-plants timers, and the roll that may infect an
    /// uninfected local player standing in plants.
    /// </summary>
    private void ApplyExposure(float exposure, bool inPlants, bool infected)
    {
        if (exposure >= 1.5f && inPlants)
        {
            bool displayedWarning = false;
            if (exposure >= 1.9f)
            {
                // As indoors, the timers grow only from the second qualifying check in a row.
                if (stoodInWeedsLastCheck)
                {
                    localPlayerImmunityTimer += InfectIntervalTime;
                    totalTimeSpentInPlants += InfectIntervalTime;
                    if (StartOfRound.Instance.connectedPlayersAmount == 0)
                    {
                        displayedWarning = true;
                        if (localPlayerImmunityTimer >= 7f && !infectionWarningDisplayed)
                        {
                            HUDManager.Instance.DisplayStatusEffect(healthWarning);
                        }
                        else if (!infectionWarningDisplayed)
                        {
                            HUDManager.Instance.DisplayStatusEffect(healthWarningFilter + Mathf.RoundToInt(Mathf.Lerp(0, 100, Mathf.Abs(localPlayerImmunityTimer - 7f) / 7f)) + healthWarningFilterSecondPart);
                        }
                    }
                }
                stoodInWeedsLastCheck = true;
            }
            if (!displayedWarning && !infectionWarningDisplayed)
            {
                HUDManager.Instance.DisplayStatusEffect(healthWarningOverwhelmed);
            }
        }
        else if (stoodInWeedsLastCheck)
        {
            stoodInWeedsLastCheck = false;
            if (infected)
            {
                totalTimeSpentInPlants = Mathf.Max(0f, totalTimeSpentInPlants - InfectIntervalTime * 0.25f);
            }
        }

        if (!infected && inPlants)
        {
            PlayerControllerB pl = GameNetworkManager.Instance.localPlayerController;
            if (pl.health == 100)
            {
                exposure *= 0.75f;
            }
            else if (pl.health <= 60)
            {
                exposure *= 1.2f;
            }
            if (pl.criticallyInjured && stoodInWeedsLastCheck && exposure >= 1.9f)
            {
                exposure *= 1.5f;
            }
            if ((StartOfRound.Instance.connectedPlayersAmount != 0 || localPlayerImmunityTimer >= 7f)
                && (StartOfRound.Instance.connectedPlayersAmount <= 0 || localPlayerImmunityTimer > 4f)
                && (UnityEngine.Random.Range(0f, 100f) < exposure))
            {
                bool infectedSeverly = UnityEngine.Random.Range(0, 100) < severeInfectionChance;
                bool sporeEmission = infectedSeverly || UnityEngine.Random.Range(0, 100) < sporeEmissionChance;

                InfectPlayer(pl, infectedSeverly, sporeEmission);
                InfectPlayerRpc((int)pl.playerClientId, infectedSeverly, sporeEmission);
            }
        }
    }

    /// <summary>
    /// Marks a player infected on this peer, with the flags the roll drew where the infection
    /// began. It also makes what the cough needs: the player's face spores, and for the local
    /// player a hidden back-flowers prop, since IncreaseBackFlowers builds that prop only for
    /// the other players.
    /// </summary>
    public void InfectPlayer(PlayerControllerB player, bool severe, bool emitSpores)
    {
        PlayerInfection playerInfection = playerInfections[player.playerClientId];
        // A player infected twice still counts once.
        if (!playerInfection.infected)
        {
            playerInfection.infected = true;
            numberOfInfected++;
        }
        playerInfection.emittingSpores = emitSpores;
        // A severe infection always blooms on death; a mild one may still bloom once the meter
        // passes 0.55.
        if (severe)
        {
            playerInfection.bloomOnDeath = true;
        }
        if (playerInfection.faceSpores == null && faceSporesPrefab != null)
        {
            GameObject faceSpores = Instantiate(faceSporesPrefab, player.transform.position, Quaternion.identity, RoundManager.Instance.mapPropsContainer.transform);
            playerInfection.faceSpores = faceSpores.GetComponent<VisualEffect>();
        }
        if (player == GameNetworkManager.Instance.localPlayerController && playerInfection.backFlowers == null)
        {
            // The local player never sees their own flowers, so every renderer stays hidden.
            playerInfection.backFlowers = Instantiate(backFlowersPrefab, null, true);
            playerInfection.backFlowers.transform.SetParent(RoundManager.Instance.mapPropsContainer.transform);
            playerInfection.backFlowerRenderers = playerInfection.backFlowers.GetComponentsInChildren<MeshRenderer>();
            for (int i = 0; i < playerInfection.backFlowerRenderers.Length; i++)
            {
                playerInfection.backFlowerRenderers[i].enabled = false;
            }
        }
    }

    /// <summary>
    /// Runs on every peer except the one whose player was infected, which has already called
    /// InfectPlayer with the same flags.
    /// </summary>
    [Rpc(SendTo.NotMe, RequireOwnership = false)]
    public void InfectPlayerRpc(int playerId, bool severe, bool emitSpores)
    {
        InfectPlayer(StartOfRound.Instance.allPlayerScripts[playerId], severe, emitSpores);
    }

    /// <summary>
    /// Scores the local player's outdoor exposure from outdoorPlantPositions and reports through
    /// inPlants whether any plant lies within 10 units. There is no tile lookup as indoors, so
    /// every outdoor position is checked on each call.
    /// </summary>
    private float GetOutdoorExposure(bool infected, out bool inPlants)
    {
        PlayerControllerB pl = GameNetworkManager.Instance.localPlayerController;
        Vector3 plPos = pl.transform.position;

        // closestDist holds a squared distance starting at float.MaxValue. With no plants,
        // inPlants stays false and the score stays 0 unless an infected player is near.
        float closestDist = float.MaxValue;
        float inRadCounter = 0;
        for (int i = 0; i < outdoorPlantPositions.Count; i++)
        {
            float sqrDist = (plPos - outdoorPlantPositions[i]).sqrMagnitude;
            if (sqrDist < closestDist) closestDist = sqrDist;
            if (sqrDist < (10f*10f)) inRadCounter++;
        }

        inPlants = closestDist < (10f*10f);

        float exposure = 0f;

        if (inPlants)
        {
            float densityDivisor = 40f;
            if (TileCapacity < 40)
            {
                densityDivisor = TileCapacity;
            }
            // Uses maxInfectLerpOut instead of the indoor maximum, with the same min(40,
            // TileCapacity) density divisor.
            exposure = Mathf.Clamp(Mathf.Lerp(2f, maxInfectLerpOut, inRadCounter / densityDivisor), 0f, 100f);
            exposure *= ChanceToInfectMultiplier;
            if (!infected)
            {
                exposure *= Mathf.Lerp(1f, 0.75f, numberOfInfected / (float)StartOfRound.Instance.livingPlayers);
            }
            // closestDist is squared, so it is square-rooted before the 3x-to-0.015x distance
            // scaling.
            float dist = Mathf.Sqrt(closestDist);
            exposure *= Mathf.Lerp(3f, 0.015f, Mathf.Clamp(dist / 10f, 0f, 1f));
            if (dist < 8f && sporeAmbienceSource.isPlaying)
            {
                sporeAmbienceSource.volume = Mathf.MoveTowards(sporeAmbienceSource.volume, 0f, Time.deltaTime);
            }
        }

        // These multipliers run even outside plants, where exposure is 0, so they have no effect
        // there.
        if (pl.inVehicleAnimation) exposure *= vehicleChanceOfInfectMultiplier;
        if (pl.physicsParent != null) exposure *= inPhysicsRegionInfectMultiplier;
        exposure *= chanceToInfectBasedOnHealth.Evaluate(pl.health);
        exposure *= fearInfectMultiplier.Evaluate(StartOfRound.Instance.fearLevel);
        if (pl.isSprinting) exposure *= sprintingInfectMultiplier;
        if (pl.isCrouching) exposure *= crouchInfectMultiplier;
        if (pl.isPlayerAlone) exposure *= aloneInfectMultiplier;
        if (pl.isExhausted) exposure *= exhaustedInfectMultiplier;
        exposure *= playerWeightInfectMultiplierCurve.Evaluate(pl.carryWeight);
        // Only the outdoor path scales by time of day, using currentDayTime through
        // outsideDaytimeInfectionCurve.
        exposure *= outsideDaytimeInfectionCurve.Evaluate(TimeOfDay.Instance.currentDayTime);

        bool proximityBaseSet = false;
        for (int k = 0; k < playerInfections.Length; k++)
        {
            if (k != (int)pl.playerClientId && playerInfections[k].infected)
            {
                float dist2 = Vector3.Distance(StartOfRound.Instance.allPlayerScripts[k].transform.position, plPos);
                if (dist2 < 7f)
                {
                    if (!inPlants && !proximityBaseSet)
                    {
                        proximityBaseSet = true;
                        // Resetting to 1.25 discards every multiplier applied above, so outside
                        // plants only the proximity factors count.
                        exposure = 1.25f;
                    }
                    float proximityFloor = inPlants ? 1f : 0.35f;
                    exposure *= Mathf.Clamp(Mathf.Lerp(2f, 0.35f, Mathf.Clamp(dist2 / 7f, 0f, 1f)), proximityFloor, 100f);
                }
            }
        }

        return exposure;
    }
}
