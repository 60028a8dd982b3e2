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
using GameNetcodeStuff;
using DunGen.Tags;
using DunGen;
namespace Spectre.Enemy;

public partial class GravelingMasterAI : SpectreEnemyAI {

/// <summary>
/// Runs on every peer except the sender. tileAtIndex indexes the full AllTiles list of this
/// client's dungeon, so it only picks the same tile when this client's AllTiles has the same order.
/// </summary>
[global::Unity.Netcode.Rpc(SendTo.NotMe)]
public void SyncAddGrowthTileRpc(int tileAtIndex, Vector3 doorPos)
{
    RuntimeDungeon runtimeDungeon = global::UnityEngine.Object.FindObjectOfType<RuntimeDungeon>();
    // When there is no dungeon, or it has no tiles, the growth tile is dropped after logging and
    // GrowthTiles is left unchanged.
    if (runtimeDungeon == null || runtimeDungeon.Generator.CurrentDungeon == null || runtimeDungeon.Generator.CurrentDungeon.AllTiles.Count <= 0)
    {
        global::UnityEngine.Debug.LogError("Graveling plant growth AI: Error! Found no dungeon when syncing from host");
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
[global::Unity.Netcode.Rpc(SendTo.NotMe)]
public void SyncAddInitialGrowthTileRpc(int tileAtIndex, Vector3 doorPos, bool gotRoomTile)
{
    RuntimeDungeon runtimeDungeon = global::UnityEngine.Object.FindObjectOfType<RuntimeDungeon>();
    if (runtimeDungeon == null || runtimeDungeon.Generator.CurrentDungeon == null || runtimeDungeon.Generator.CurrentDungeon.AllTiles.Count <= 0)
    {
        global::UnityEngine.Debug.LogError("Graveling growth AI: Error! Found no dungeon when syncing from host");
        return;
    }
    // list collects room tiles, plus cave tiles when currentDungeonType is 4; list2 collects every
    // other tile.
    List<Tile> list = new List<Tile>();
    List<Tile> list2 = new List<Tile>();
    // The loop bound is MainPathTiles.Count while the tiles are read from AllTiles, so only that
    // many leading AllTiles entries are sorted.
    for (int i = 0; i < runtimeDungeon.Generator.CurrentDungeon.MainPathTiles.Count; i++)
    {
        if ((RoundManager.Instance.currentDungeonType == 4 && runtimeDungeon.Generator.CurrentDungeon.AllTiles[i].Tags.Tags.Contains(CaveTileTag)) || runtimeDungeon.Generator.CurrentDungeon.AllTiles[i].Tags.Tags.Contains(RoomTileTag))
        {
            list.Add(runtimeDungeon.Generator.CurrentDungeon.AllTiles[i]);
        }
        else
        {
            list2.Add(runtimeDungeon.Generator.CurrentDungeon.AllTiles[i]);
        }
    }
    // For dungeon type 0 the first non-room entry is always dropped; for type 3 it is dropped only
    // when it is the first main-path tile. Dropping it shifts every list2 index down by one.
    if (RoundManager.Instance.currentDungeonType == 0 || (RoundManager.Instance.currentDungeonType == 3 && list2[0] == RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.MainPathTiles[0]))
    {
        list2.RemoveAt(0);
    }
    // When the last room entry is the final main-path tile, it is excluded from room picks; if
    // that leaves the list empty, nothing is synced.
    if (gotRoomTile && list[list.Count - 1] == runtimeDungeon.Generator.CurrentDungeon.MainPathTiles[runtimeDungeon.Generator.CurrentDungeon.MainPathTiles.Count - 1])
    {
        list.RemoveAt(list.Count - 1);
        if (list.Count == 0)
        {
            global::UnityEngine.Debug.LogError("Graveling growth AI: Client found no room tiles after removing last room tile! Unable to sync");
            return;
        }
    }
    if (gotRoomTile)
    {
        // Out-of-range indices are logged and ignored rather than clamped, so no tile is added.
        if (tileAtIndex >= list.Count)
        {
            global::UnityEngine.Debug.LogError($"Graveling growth AI: Tile index synced from host ({tileAtIndex}) is greater than the amount of rooms on the main path! {list.Count} Cannot sync!");
        }
        else
        {
            GrowthTiles.Add(new TileWithGrowth(list[tileAtIndex], TileCapacity, CaveTileTag, RoomTileTag, TunnelTileTag, doorPos));
        }
    }
    else if (tileAtIndex >= list2.Count)
    {
        global::UnityEngine.Debug.LogError($"Graveling growth AI: Non-room tile index synced from host ({tileAtIndex}) is greater than the amount of tiles on the main path! {list2.Count} Cannot sync!");
    }
    else
    {
        GrowthTiles.Add(new TileWithGrowth(list2[tileAtIndex], TileCapacity, CaveTileTag, RoomTileTag, TunnelTileTag, doorPos));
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
            global::UnityEngine.Debug.LogError("Graveling growth AI: Error! Found no dungeon when picking the starting tile");
            return;
        }
        Dungeon dungeon = runtimeDungeon.Generator.CurrentDungeon;
        List<Tile> list = new List<Tile>();
        List<Tile> list2 = new List<Tile>();
        for (int i = 0; i < dungeon.MainPathTiles.Count; i++)
        {
            if ((RoundManager.Instance.currentDungeonType == 4 && dungeon.AllTiles[i].Tags.Tags.Contains(CaveTileTag)) || dungeon.AllTiles[i].Tags.Tags.Contains(RoomTileTag))
            {
                list.Add(dungeon.AllTiles[i]);
            }
            else
            {
                list2.Add(dungeon.AllTiles[i]);
            }
        }
        if (RoundManager.Instance.currentDungeonType == 0 || (RoundManager.Instance.currentDungeonType == 3 && list2[0] == RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.MainPathTiles[0]))
        {
            list2.RemoveAt(0);
        }
        // The receiver drops the final main-path room only for a room pick, and refuses the sync when
        // that empties its list, so here an emptied room list falls back to the other tiles.
        if (list.Count > 0 && list[list.Count - 1] == dungeon.MainPathTiles[dungeon.MainPathTiles.Count - 1])
        {
            list.RemoveAt(list.Count - 1);
        }
        bool gotRoomTile = list.Count > 0;
        List<Tile> candidates = gotRoomTile ? list : list2;
        if (candidates.Count == 0)
        {
            global::UnityEngine.Debug.LogError("Graveling growth AI: Error! Found no main-path tile to start growing in");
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
	    PlayerControllerB playerControllerB = StartOfRound.Instance.allPlayerScripts[playerId];
	    if (DebugEnemy)
	    {
		    Debug.Log($"Increase back flowers called for player #{playerId}");
	    }
	    PlayerInfection playerInfection = playerInfections[playerId];
	    if (playerControllerB == GameNetworkManager.Instance.localPlayerController)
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
	    int num = 0;
	    // num2 is 0 to 3, and the count check runs only after a renderer is enabled. So 0 and 1
	    // both reveal one flower, 2 reveals two and 3 reveals three. Once every renderer is
	    // enabled, the loop changes nothing.
	    int num2 = UnityEngine.Random.Range(0, 4);
	    for (int i = 0; i < playerInfection.backFlowerRenderers.Length; i++)
	    {
		    if (!playerInfection.backFlowerRenderers[i].enabled)
		    {
			    playerInfection.backFlowerRenderers[i].enabled = true;
			    num++;
			    if (num >= num2)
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
		GravelingGrowingArea gravelingGrowingArea = areaOfEffect;
		if (gravelingGrowingArea == GravelingGrowingArea.Interior)
		{
            // Indoor scoring needs a living player inside with a known occlusion tile. Otherwise
            // nothing changes, not even the stood-in-weeds state.
            if (GameNetworkManager.Instance.localPlayerController.isPlayerDead || !GameNetworkManager.Instance.localPlayerController.isInsideFactory || StartOfRound.Instance.occlusionCuller.currentTile == null)
            {
                return;
            }

            Tile tile = StartOfRound.Instance.occlusionCuller.currentTile;
			// flag holds the local player's current infection. flag2 and flag3 are set together,
			// only when the current tile matches a live growth tile with plants, and num is that
			// tile's index.
			bool flag = this.playerInfections[(int)GameNetworkManager.Instance.localPlayerController.playerClientId].infected;
			bool flag2 = false;
			bool flag3 = false;
			int num = -1;
			for (int i = 0; i < GrowthTiles.Count; i++)
			{
				if (GrowthTiles[i].tile == tile && !GrowthTiles[i].eradicated && GrowthTiles[i].plantsInTile > 0)
				{
					flag2 = true;
					flag3 = true;
					num = i;
					break;
				}
			}
			float num2 = 0f;

            if (flag2)
            {
				// num3 starts at 1000 squared units, so a nearest plant is only recorded within
				// about 31.6 units; num4 counts plants within 10 units (squared 100).
				float num3 = 1000f;
				int index = -1;
				float num4 = 0f;
				for (int j = 0; j < GrowthTiles[num].plantPositions.Count; j++)
				{
					float sqrMagnitude = (GameNetworkManager.Instance.localPlayerController.transform.position - GrowthTiles[num].plantPositions[j]).sqrMagnitude;
					if (sqrMagnitude < num3)
					{
						num3 = sqrMagnitude;
						index = j;
					}
					if (sqrMagnitude < 100f)
					{
						num4 += 1f;
					}
				}
				// Density is num4 divided by min(40, TileCapacity), and Mathf.Lerp clamps t to
				// 0..1. For example, capacity 20 with 10 nearby plants gives t = 0.5, halfway from
				// 2 to maxInfectLerpIns.
				float num5 = 40f;
				if (TileCapacity < 40)
				{
					num5 = (float)TileCapacity;
				}
				num2 = Mathf.Clamp(Mathf.Lerp(2f, maxInfectLerpIns, num4 / num5), 0f, 100f);
				num2 *= ChanceToInfectMultiplier;
				if (!flag)
				{
					// For uninfected players the score shrinks by up to a quarter as the infected
					// share of living players grows: 1 of 4 infected gives Lerp(1, 0.75, 0.25) =
					// 0.9375.
					num2 *= Mathf.Lerp(1f, 0.75f, (float)numberOfInfected / (float)StartOfRound.Instance.livingPlayers);
				}
				if (index != -1)
				{
					float num6 = Vector3.Distance(GrowthTiles[num].plantPositions[index], GameNetworkManager.Instance.localPlayerController.transform.position);
					// Distance to the nearest plant scales the score from 3x at 0 units down to
					// 0.015x at 10 or more; at 5 units the factor is about 1.51x.
					num2 *= Mathf.Lerp(3f, 0.015f, Mathf.Clamp(num6 / 10f, 0f, 1f));
					if (num6 < 8f && sporeAmbienceSource.isPlaying)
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
			bool flag4 = false;
            for (int k = 0; k < playerInfections.Length; k++)
            {
                if (k != (int)GameNetworkManager.Instance.localPlayerController.playerClientId && 
                  playerInfections[k].infected)
                {
                    float num7 = Vector3.Distance(StartOfRound.Instance.allPlayerScripts[k].transform.position
                        , GameNetworkManager.Instance.localPlayerController.transform.position);
                    if (num7 < 7f)
                    {
                        if (!flag2 && !flag4)
                        {
                            flag4 = true;
                            num2 = 1.25f;
                        }
                        float num8 = 0.35f;
                        if (flag3)
                        {
                            num8 = 1f;
                        }
                        num2 *= Mathf.Clamp(Mathf.Lerp(2f, 0.35f, Mathf.Clamp(num7 / 7f, 0f, 1f)), num8, 100f);
                    }
                }
            }

            if (num2 != 0f && DebugEnemy)
            {
                SpectreMain.SpectreLog($"Indoor exposure: num={num2:F2}, inPlants={flag2}, immunityTimer={localPlayerImmunityTimer:F1}, stood={stoodInWeedsLastCheck}", LogType.Info);
            }

            // Warnings need a score of 1.5 or more and live plants in the tile. This check uses
            // the score before the health adjustments below.
            if (num2 >= 1.5f && flag2)
			{
				bool displayedWarning = false;
				if (num2 >= 1.9f)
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
				if (playerInfections[(int)GameNetworkManager.Instance.localPlayerController.playerClientId].infected)
				{
					totalTimeSpentInPlants = Mathf.Max(0f, totalTimeSpentInPlants - InfectIntervalTime * 0.25f);
				}
			}

			// Only uninfected players standing in live plants roll, so nearby infected players
			// alone never cause an indoor infection.
			if (!flag && flag2)
			{
                // Full health cuts the chance to 0.75x, health 60 or less raises it to 1.2x, and
                // values in between leave it unchanged.
                if (GameNetworkManager.Instance.localPlayerController.health == 100)
                {
                    num2 *= 0.75f;
                }
                else if (GameNetworkManager.Instance.localPlayerController.health <= 60)
                {
                    num2 *= 1.2f;
                }
                if (GameNetworkManager.Instance.localPlayerController.criticallyInjured && 
					stoodInWeedsLastCheck && num2 >= 1.9f)
                {
					num2 *= 1.5f;
                }
				// When connectedPlayersAmount is 0 the timer must reach 7; otherwise it must
				// exceed 4. After that gate the score is a percent chance, so a score of 1.9 means
				// a 1.9% chance per call.
				if ((StartOfRound.Instance.connectedPlayersAmount != 0 || localPlayerImmunityTimer >= 7f)
                    && (StartOfRound.Instance.connectedPlayersAmount <= 0 || localPlayerImmunityTimer > 4f) 
					&& (UnityEngine.Random.Range(0f, 100f) < num2))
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
		if (gravelingGrowingArea == GravelingGrowingArea.Exterior)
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
		if (gravelingGrowingArea != GravelingGrowingArea.All)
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
            bool flag = playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId].infected;
            bool flag2 = false;
            bool flag3 = false;
            int num = -1;
            for (int i = 0; i < GrowthTiles.Count; i++)
            {
                if (GrowthTiles[i].tile == tile && !GrowthTiles[i].eradicated && GrowthTiles[i].plantsInTile > 0)
                {
                    flag2 = true;
                    flag3 = true;
                    num = i;
                    break;
                }
            }

            float num2 = 0f;
            if (flag2)
            {
                float num3 = 1000f;
                int index = -1;
                float num4 = 0f;
                for (int j = 0; j < GrowthTiles[num].plantPositions.Count; j++)
                {
                    float sqrMagnitude = (GameNetworkManager.Instance.localPlayerController.transform.position - GrowthTiles[num].plantPositions[j]).sqrMagnitude;
                    if (sqrMagnitude < num3)
                    {
                        num3 = sqrMagnitude;
                        index = j;
                    }
                    if (sqrMagnitude < 100f)
                    {
                        num4 += 1f;
                    }
                }
                float num5 = 40f;
                if (TileCapacity < 40)
                {
                    num5 = TileCapacity;
                }

                num2 = Mathf.Clamp(Mathf.Lerp(2f, maxInfectLerpIns, num4 / num5), 0f, 100f);

                if (DebugEnemy)
                {
                    SpectreMain.SpectreLog($"infection num {num2} start", LogType.Info);
                }
                num2 *= ChanceToInfectMultiplier;

                if (localPlayer.inVehicleAnimation)
                {
                    num2 *= vehicleChanceOfInfectMultiplier;
                }

                if (localPlayer.physicsParent != null)
                {
                    num2 *= inPhysicsRegionInfectMultiplier;
                }

                // Curves turn raw health and fearLevel into multipliers, so the shape of each
                // curve decides how much these values move the chance.
                num2 *= chanceToInfectBasedOnHealth.Evaluate(localPlayer.health);
                num2 *= fearInfectMultiplier.Evaluate(StartOfRound.Instance.fearLevel);

                if (localPlayer.isSprinting)
                {
                    num2 *= sprintingInfectMultiplier;
                }

                if (localPlayer.isCrouching)
                {
                    num2 *= crouchInfectMultiplier;
                }

                if (localPlayer.isPlayerAlone)
                {
                    num2 *= aloneInfectMultiplier;
                }

                if (localPlayer.isExhausted)
                {
                    num2 *= exhaustedInfectMultiplier;
                }

                num2 *= playerWeightInfectMultiplierCurve.Evaluate(localPlayer.carryWeight);
                if (!flag)
                {
                    num2 *= Mathf.Lerp(1f, 0.75f, (float)numberOfInfected / (float)StartOfRound.Instance.livingPlayers);
                }
                if (index != -1)
                {
                    float num6 = Vector3.Distance(GrowthTiles[num].plantPositions[index], GameNetworkManager.Instance.localPlayerController.transform.position);
                    num2 *= Mathf.Lerp(3f, 0.015f, Mathf.Clamp(num6 / 10f, 0f, 1f));
                    if (num6 < 8f && sporeAmbienceSource.isPlaying)
                    {
                        sporeAmbienceSource.volume = Mathf.MoveTowards(sporeAmbienceSource.volume, 0f, Time.deltaTime);
                    }
                }
            }

            bool flag4 = false;
            for (int k = 0; k < playerInfections.Length; k++)
            {
                if (k != (int)GameNetworkManager.Instance.localPlayerController.playerClientId &&
                  playerInfections[k].infected)
                {
                    float num7 = Vector3.Distance(StartOfRound.Instance.allPlayerScripts[k].transform.position
                        , GameNetworkManager.Instance.localPlayerController.transform.position);
                    if (num7 < 7f)
                    {
                        if (!flag2 && !flag4)
                        {
                            flag4 = true;
                            num2 = 1.25f;
                        }
                        float num8 = 0.35f;
                        if (flag3)
                        {
                            num8 = 1f;
                        }
                        num2 *= Mathf.Clamp(Mathf.Lerp(2f, 0.35f, Mathf.Clamp(num7 / 7f, 0f, 1f)), num8, 100f);
                    }
                }
            }

            if (num2 != 0f && DebugEnemy)
            {
                SpectreMain.SpectreLog($"Indoor exposure: num={num2:F2}, inPlants={flag2}, immunityTimer={localPlayerImmunityTimer:F1}, stood={stoodInWeedsLastCheck}", LogType.Info);
            }

            if (num2 >= 1.5f && flag2)
            {
                bool displayedWarning = false;
                if (num2 >= 1.9f)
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
                if (playerInfections[(int)GameNetworkManager.Instance.localPlayerController.playerClientId].infected)
                {
                    totalTimeSpentInPlants = Mathf.Max(0f, totalTimeSpentInPlants - InfectIntervalTime * 0.25f);
                }
            }

            if (!flag && flag2)
            {
                // These fixed health steps apply on top of chanceToInfectBasedOnHealth above, so
                // health affects this path through both.
                if (GameNetworkManager.Instance.localPlayerController.health == 100)
                {
                    num2 *= 0.75f;
                }
                else if (GameNetworkManager.Instance.localPlayerController.health <= 60)
                {
                    num2 *= 1.2f;
                }
                if (GameNetworkManager.Instance.localPlayerController.criticallyInjured &&
                    stoodInWeedsLastCheck && num2 >= 1.9f)
                {
                    num2 *= 1.5f;
                }
                if ((StartOfRound.Instance.connectedPlayersAmount != 0 || localPlayerImmunityTimer >= 7f)
                    && (StartOfRound.Instance.connectedPlayersAmount <= 0 || localPlayerImmunityTimer > 4f)
                    && (UnityEngine.Random.Range(0f, 100f) < num2))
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
        float num2 = exposure;
        if (num2 >= 1.5f && inPlants)
        {
            bool displayedWarning = false;
            if (num2 >= 1.9f)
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
                num2 *= 0.75f;
            }
            else if (pl.health <= 60)
            {
                num2 *= 1.2f;
            }
            if (pl.criticallyInjured && stoodInWeedsLastCheck && num2 >= 1.9f)
            {
                num2 *= 1.5f;
            }
            if ((StartOfRound.Instance.connectedPlayersAmount != 0 || localPlayerImmunityTimer >= 7f)
                && (StartOfRound.Instance.connectedPlayersAmount <= 0 || localPlayerImmunityTimer > 4f)
                && (UnityEngine.Random.Range(0f, 100f) < num2))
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
            playerInfection.faceSpores = faceSpores.GetComponent<global::UnityEngine.VFX.VisualEffect>();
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

        float num = 0f;

        if (inPlants)
        {
            float num2 = 40f;
            if (TileCapacity < 40)
            {
                num2 = (float)TileCapacity;
            }
            // Uses maxInfectLerpOut instead of the indoor maximum, with the same min(40,
            // TileCapacity) density divisor.
            num = Mathf.Clamp(Mathf.Lerp(2f, maxInfectLerpOut, inRadCounter / num2), 0f, 100f);
            num *= ChanceToInfectMultiplier;
            if (!infected)
            {
                num *= Mathf.Lerp(1f, 0.75f, numberOfInfected / (float)StartOfRound.Instance.livingPlayers);
            }
            // closestDist is squared, so it is square-rooted before the 3x-to-0.015x distance
            // scaling.
            float dist = Mathf.Sqrt(closestDist);
            num *= Mathf.Lerp(3f, 0.015f, Mathf.Clamp(dist / 10f, 0f, 1f));
            if (dist < 8f && sporeAmbienceSource.isPlaying)
            {
                sporeAmbienceSource.volume = Mathf.MoveTowards(sporeAmbienceSource.volume, 0f, Time.deltaTime);
            }
        }

        // These multipliers run even outside plants, where num is 0, so they have no effect there.
        if (pl.inVehicleAnimation) num *= vehicleChanceOfInfectMultiplier;
        if (pl.physicsParent != null) num *= inPhysicsRegionInfectMultiplier;
        num *= chanceToInfectBasedOnHealth.Evaluate(pl.health);
        num *= fearInfectMultiplier.Evaluate(StartOfRound.Instance.fearLevel);
        if (pl.isSprinting) num *= sprintingInfectMultiplier;
        if (pl.isCrouching) num *= crouchInfectMultiplier;
        if (pl.isPlayerAlone) num *= aloneInfectMultiplier;
        if (pl.isExhausted) num *= exhaustedInfectMultiplier;
        num *= playerWeightInfectMultiplierCurve.Evaluate(pl.carryWeight);
        // Only the outdoor path scales by time of day, using currentDayTime through
        // outsideDaytimeInfectionCurve.
        num *= outsideDaytimeInfectionCurve.Evaluate(TimeOfDay.Instance.currentDayTime);

        bool flag = false;
        for (int k = 0; k < playerInfections.Length; k++)
        {
            if (k != (int)pl.playerClientId && playerInfections[k].infected)
            {
                float dist2 = Vector3.Distance(StartOfRound.Instance.allPlayerScripts[k].transform.position, plPos);
                if (dist2 < 7f)
                {
                    if (!inPlants && !flag)
                    {
                        flag = true;
                        // Resetting to 1.25 discards every multiplier applied above, so outside
                        // plants only the proximity factors count.
                        num = 1.25f;
                    }
                    float num4 = inPlants ? 1f : 0.35f;
                    num *= Mathf.Clamp(Mathf.Lerp(2f, 0.35f, Mathf.Clamp(dist2 / 7f, 0f, 1f)), num4, 100f);
                }
            }
        }

        return num;
    }
}
