/*
 * Grows the enemy's plants, either indoors across dungeon tiles or outdoors across the map.
 * GrowPlantAnywhere hands indoor growth to GrowInTiles. Both paths use the seeded growthRandom to
 * pick a point, then check the point against slope, navmesh reachability from the main entrance
 * and a per-prefab batch limit. A passing point gets a small plant with spores, and a scan node
 * and crack decal where allowed. Each new plant is announced through SyncSpawnPlantRpc, added to a
 * plant batcher and recorded in growingPlant, recentPlantSizeTarget and the plant audio. Indoor
 * growth also spreads GrowthTiles into adjacent tiles or revives eradicated ones, mirroring that
 * with RPCs, while previousTileIndex lets successive calls resume the tile sweep where the last
 * one stopped.
 */
using System.Collections.Generic;
using DunGen;
using DunGen.Tags;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.VFX;

namespace Spectre.Enemy
{
    public partial class GravelingMasterAI : SpectreEnemyAI
    {
        /// <summary>
        /// Walks GrowthTiles from previousTileIndex and, at most once per call, grows one plant or
        /// makes one spread attempt. Each success sets plantGrown or spreadTried, and the check at the
        /// top of the next iteration stores that next index in previousTileIndex and returns. Because
        /// those checks run at the top, the tile that grew a plant still gets its own spread check
        /// in the same iteration. Any continue in the placement steps also skips that tile's spread
        /// check.
        /// </summary>
        public void GrowInTiles()
        {
            if (DebugEnemy)
            {
                SpectreMain.SpectreLog("GrowInTiles initiated.", LogType.Info);
            }
            // plantGrown means a plant was placed and spreadTried that a spread roll passed; both are
            // only acted on one iteration later.
            bool plantGrown = false;
            bool spreadTried = false;
            // Reused as the candidate list of adjacent tiles during a spread attempt.
            List<Tile> list = new List<Tile>();
            // Keeps the last index visited so the reset after the loop can tell whether the sweep
            // reached the final tile.
            int i = 0;
            // Counts tiles already at maxPlantThreshold in this call; the fourth such tile ends
            // the call early.
            int minus = 0;
            if (DebugEnemy)
            {
                SpectreMain.SpectreLog("Starting for-loop.", LogType.Info);
            }
            for (int l = 0 + previousTileIndex; l < GrowthTiles.Count; l++)
            {
                if (DebugEnemy)
                {
                    SpectreMain.SpectreLog("For-loop start", LogType.Info);
                }
                i = l;
                if (plantGrown == true)
                {
                    growingInTiles = false;
                    // Storing l rather than the acting tile's index makes the next call start at
                    // the tile after the one that grew.
                    previousTileIndex = l;
                    if (DebugEnemy)
                    {
                        SpectreMain.SpectreLog($"flag : {plantGrown}; returning.", LogType.Info);
                    }
                    return;//stop the routine, we grew a plant
                }
                if (spreadTried == true)
                {
                    // A spread attempt ends the call the same way; if it added a tile at the end
                    // of GrowthTiles, l may already be that new tile's index, so the next call
                    // visits it first.
                    previousTileIndex = l;
                    if (DebugEnemy)
                    {
                        SpectreMain.SpectreLog($"flag2 : {spreadTried}; returning.", LogType.Info);
                    }
                    return;
                }
                // Default capacity is the tile's own tileCapacity, kept whenever none of the tag
                // rules below apply.
                int capacity = GrowthTiles[l].tileCapacity;
                // A full tile is not skipped here: it still goes through the capacity and spread
                // checks below and only adds to minus.
                if (GrowthTiles[l].plantsInTile >= maxPlantThreshold)
                {
                    if (DebugEnemy)
                    {
                        SpectreMain.SpectreLog($"Graveling Master AI : Max plant threshold reached in {GrowthTiles[l]}", LogType.Info);
                    }
                    if (minus < 3)
                    {
                        minus++;
                        if (DebugEnemy)
                        {
                            SpectreMain.SpectreLog($"Graveling Master AI : {minus}", LogType.Info);
                        }
                    }
                    else
                    {
                        // Reached on the fourth full tile in one call; the next call resumes at
                        // this tile.
                        previousTileIndex = l;
                        minus = 0;
                        if (DebugEnemy)
                        {
                            SpectreMain.SpectreLog($"Graveling Master AI : {minus}; returning.", LogType.Info);
                        }
                        return;
                    }
                }
                //setting up the amount of plants that can grow inside each type of tile
                if(roundManager.currentDungeonType > 4)
                {
                    // For dungeon types above 4, capacity comes from size tags using integer math:
                    // with TileCapacity 20 and smallTilePlantDisiver 3, a small tile holds 20 / 3
                    // = 6 plants, a normal tile 20, and big and giga tiles TileCapacity times
                    // their multipliers.
                    if (GrowthTiles[l].tile.Tags.Tags.Contains(smallTileTag))
                    {
                        capacity = TileCapacity / smallTilePlantDisiver;
                    }
                    else if (GrowthTiles[l].tile.Tags.Tags.Contains(normalTileTag))
                    {
                        capacity = TileCapacity;
                    }
                    else if (GrowthTiles[l].tile.Tags.Tags.Contains(bigTileTag))
                    {
                        capacity = TileCapacity * bigTilePlantMultiplier;
                    }
                    else if (GrowthTiles[l].tile.Tags.Tags.Contains(gigaTileTag))
                    {
                        capacity = TileCapacity * gigaTilePlantMultiplier;
                    }
                }
                else if (RoundManager.Instance.currentDungeonType == 4)
                {
                    // Dungeon type 4 only divides capacity for cave-tagged tiles; its other tiles
                    // keep tileCapacity.
                    if (GrowthTiles[l].tile.Tags.Tags.Contains(CaveTileTag))
                    {
                        capacity = TileCapacity / caveTilePlantDiviser;
                    }
                }
                else if (GrowthTiles[l].tile.Tags.Tags.Contains(RoomTileTag) == false)
                {
                    // Below type 4, tiles without the room tag get the tunnel divisor, except in
                    // dungeon type 1, where tunnel-tagged tiles keep full capacity.
                    if (RoundManager.Instance.currentDungeonType != 1 || GrowthTiles[l].tile.Tags.Tags.Contains(TunnelTileTag) == false)
                    {
                        capacity = TileCapacity / tunnelTilePlantDiviser;
                    }
                }
                // Rolls 0 to 99, so GrowthChancePerInterval works as a percent: with 40, rolls 0
                // to 39 pass.
                float num2 = growthRandom.Next(0, 100);

                // A plant grows only if the tile is under capacity, the roll passes and the tile
                // isn't marked eradicated.
                if (GrowthTiles[l].plantsInTile < capacity && num2 < GrowthChancePerInterval && !GrowthTiles[l].eradicated)
                {
                    Vector3 vector;
                    // (0, -30, 0) marks a tile with no seed point yet. Spread tiles are created
                    // with their connecting doorway's position instead when one links back to the
                    // source tile, so their first plant starts at that doorway.
                    if (GrowthTiles[l].lastPlantGrownPosition == Vector3.zero + Vector3.down * 30f)
                    {
                        // With no plant grown yet, the seed is a child tagged AINode if the tile
                        // has one. Otherwise it is a predictable random navmesh point in a box as
                        // wide as the tile's x size, around the tile's center.
                        Transform aiNode = FindChildWithTag("AINode", GrowthTiles[l].tile.gameObject.transform);
                        if (aiNode == null)
                        {
                            vector = RoundManager.Instance.GetRandomNavMeshPositionInBoxPredictable(GrowthTiles[l].tile.Bounds.center, GrowthTiles[l].tile.Bounds.extents.x * 2f, default(NavMeshHit), growthRandom, (int)growthMask, 1f);
                        }
                        else
                        {
                            vector = aiNode.position;
                        }
                    }
                    else
                    {
                        // Later plants chain from the previous one, so growth creeps outward from
                        // the last plant placed.
                        vector = GrowthTiles[l].lastPlantGrownPosition;
                    }
                    // One roll in four gives a search range of 5; the rest give 3.
                    float navMeshMaxRange = growthRandom.Next(0, 100) >= 25 ? 3 : 5;
                    // The search around the seed is limited to the tile's bounds on x, z and y, so
                    // the plant stays inside this tile.
                    Vector3 value = RoundManager.Instance.GetRandomNavMeshPositionInBoxWithLimits(vector, GrowthTiles[l].tile.Bounds.center.x - GrowthTiles[l].tile.Bounds.extents.x, GrowthTiles[l].tile.Bounds.center.x + GrowthTiles[l].tile.Bounds.extents.x, GrowthTiles[l].tile.Bounds.center.z - GrowthTiles[l].tile.Bounds.extents.z, GrowthTiles[l].tile.Bounds.center.z + GrowthTiles[l].tile.Bounds.extents.z, GrowthTiles[l].tile.Bounds.center.y - GrowthTiles[l].tile.Bounds.extents.y, GrowthTiles[l].tile.Bounds.center.y + GrowthTiles[l].tile.Bounds.extents.y, navMeshMaxRange, default(NavMeshHit), growthRandom, StartOfRound.Instance.collidersAndRoomMaskAndDefault, 3f);
                    // Vector3.zero is taken as no point found, and the code moves on to the next
                    // tile.
                    if (value == Vector3.zero)
                    {
                        if (DebugEnemy)
                        {
                            SpectreMain.SpectreLog("randomNavMeshPositionInBoxWithLimits == Vector3.zero; continuing.", LogType.Info);
                        }
                        continue;
                    }
                    Vector3 normalized = Vector3.zero;
                    // Only the first plant while a single growth tile exists is exempt from the
                    // minimum distance to the main entrance.
                    bool flag3 = GrowthTiles[l].plantsInTile == 0 && GrowthTiles.Count == 1;
                    if (!flag3 && Vector3.Distance(value, mainEntrancePosition) < minDistanceToMainEntranceToGrow)
                    {
                        if (DebugEnemy)
                        {
                            SpectreMain.SpectreLog("Vector3.Distance(randomNavMeshPositionInBoxWithLimits, mainEntrancePosition) < minDistanceToMainEntranceToGrow; continuing.", LogType.Info);
                        }
                        continue;
                    }
                    // The ray starts 0.2 above the point and checks 3 units down. Surfaces steeper
                    // than 75 degrees reject the point, and between 30 and 75 degrees the hit
                    // normal is kept to tilt the plant.
                    if (Physics.Raycast(value + Vector3.up * 0.2f, Vector3.down, out hit, 3f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    {
                        float num4 = Vector3.Angle(Vector3.up, hit.normal);
                        if (num4 > 75f)
                        {
                            if (DebugEnemy)
                            {
                                SpectreMain.SpectreLog("angle above 75f; continuing.", LogType.Info);
                            }
                            continue;
                        }
                        if (num4 > 30f)
                        {
                            normalized = hit.normal;
                        }
                    }
                    // The point must be reachable on the navmesh from the main entrance; it is
                    // dropped only when CalculatePath fails and the reused pointToMain path isn't
                    // PathComplete.
                    if (!NavMesh.CalculatePath(mainEntrancePosition, value, navmeshAreaMask, pointToMain))
                    {
                        if (DebugEnemy)
                        {
                            SpectreMain.SpectreLog("Plant's spawn position cannot access main entrance", LogType.Info);
                        }
                        if (pointToMain.status != NavMeshPathStatus.PathComplete)
                        {
                            continue;
                        }
                    }
                    // With separate indoor and outdoor variants, indoor picks come from the front
                    // of plantPrefabs: 6 prefabs with 2 outdoor variants give indices 0 to 3, and
                    // index 0 is always allowed because max is at least 1.
                    int max = useDifferentPlantsForInAndOut ? Mathf.Max(1, plantPrefabs.Length - amountOfOutdoorPlantVariants) : plantPrefabs.Length;
                    int prefabIndex = growthRandom.Next(0, max);
                    // Each prefab's batcher is capped at 1000 positions; a full batcher moves on
                    // to the next tile.
                    if (plantBatchers[prefabIndex].batchedPositions.Count >= 1000)
                    {
                        if (DebugEnemy)
                        {
                            SpectreMain.SpectreLog($"plantBatchers[{prefabIndex}].batchedPositions.Count > 1000; continuing.", LogType.Info);
                        }
                        continue;
                    }
                    // Per-tile containers are created on first need at the tile's center under
                    // mapPropsContainer and recorded in indoorContainers.
                    if(GrowthTiles[l].plantsContainer == null)
                    {
                        GameObject gameObject = new GameObject("PlantsContainer");
                        gameObject.transform.position = GrowthTiles[l].tile.Bounds.center;
                        gameObject.transform.SetParent(RoundManager.Instance.mapPropsContainer.transform, true);
                        GrowthTiles[l].plantsContainer = gameObject;
                        indoorContainers.Add(gameObject);
                    }

                    // The kept normal's x and z are passed as Euler tilt angles; flat ground
                    // leaves them 0. Yaw is random from -180 to 179.
                    GameObject plant = Instantiate(plantPrefabs[prefabIndex], value, Quaternion.Euler(normalized.x, growthRandom.Next(-180, 180), normalized.z), null);
                    // NextDouble * 0.6 lies in [0, 0.6); clamping gives [0.35, 0.6), and adding
                    // 0.75 gives a size factor from 1.1 up to 1.35. recentPlantSizeTarget later
                    // becomes this times 7.75, about 8.5 to 10.5.
                    float sizeFactor = Mathf.Clamp((float)(growthRandom.NextDouble() * 0.6f), 0.35f, 1f) + 0.75f;
                    GrowthTiles[l].plantPositions.Add(value);//add the plants to a list
                    // The plant starts at a tenth of full scale. plantsInTile and
                    // lastPlantGrownPosition are updated right away, so the next roll sees the new
                    // count and chains from this point.
                    plant.transform.localScale = new Vector3(0.1f, 0.1f, 0.1f);
                    GrowthTiles[l].plantsInTile++;
                    GrowthTiles[l].lastPlantGrownPosition = value;

                    //spores
                    GameObject gameObject3;
                    // Spores go under the tile's SporesContainer, which is created on first need
                    // and tracked like the plant container.
                    if (GrowthTiles[l].particlesContainer == null)
                    {
                        gameObject3 = new GameObject("SporesContainer");
                        gameObject3.transform.position = GrowthTiles[l].tile.Bounds.center;
                        gameObject3.transform.SetParent(RoundManager.Instance.mapPropsContainer.transform, true);
                        GrowthTiles[l].particlesContainer = gameObject3;
                        indoorContainers.Add(gameObject3);
                    }
                    // The spore effect sits 0.75 above the plant and receives the tile's bounds
                    // center and size as VisualEffect properties.
                    GameObject spores = Instantiate(gravelingSporesParticle, plant.transform.position + Vector3.up * 0.75f, Quaternion.identity, null);
                    indoorSpores.Add(spores);
                    spores.transform.localScale = Vector3.one;
                    spores.transform.SetParent(GrowthTiles[l].particlesContainer.transform, true);
                    spores.GetComponent<VisualEffect>().SetVector3("RoomBoundsCenter", GrowthTiles[l].tile.Bounds.center);
                    spores.GetComponent<VisualEffect>().SetVector3("RoomBoundsSize", GrowthTiles[l].tile.Bounds.size);
                    
                    if (GrowthTiles[l].scanNodesContainer == null)//SCAN NODES
                    {
                        GameObject scanContainer = new GameObject("ScanNodesContainer");
                        scanContainer.transform.position = GrowthTiles[l].tile.Bounds.center;
                        scanContainer.transform.SetParent(RoundManager.Instance.mapPropsContainer.transform, true);
                        GrowthTiles[l].scanNodesContainer = scanContainer;
                        indoorContainers.Add(scanContainer);
                    }
                    if (GrowthTiles[l].decalsContainer == null)//DECALS
                    {
                        GameObject scanDecalContainer = new GameObject("DecalsContainer");
                        scanDecalContainer.transform.position = GrowthTiles[l].tile.Bounds.center;
                        scanDecalContainer.transform.SetParent(RoundManager.Instance.mapPropsContainer.transform, true);
                        GrowthTiles[l].decalsContainer = scanDecalContainer;
                        indoorContainers.Add(scanDecalContainer);
                    }

                    // GetComponentsInChildren refills the shared particlesTempArray, including the
                    // container's own transform. Any entry within 3 units (squared 9) of the spore
                    // suppresses a new scan node.
                    GrowthTiles[l].scanNodesContainer.GetComponentsInChildren(true, particlesTempArray);
                    bool flag4 = false;
                    bool flag5 = false;
                    for (int num7 = particlesTempArray.Count - 1; num7 >= 0; num7--)
                    {
                        if ((spores.transform.position - particlesTempArray[num7].position).sqrMagnitude <= 9f)
                        {
                            flag4 = true;
                            break;
                        }
                    }
                    // The same list is refilled from decalsContainer, and any entry within 6 units
                    // (squared 36) suppresses a crack decal.
                    GrowthTiles[l].decalsContainer.GetComponentsInChildren(true, particlesTempArray);
                    for (int num8 = particlesTempArray.Count - 1; num8 >= 0; num8--)
                    {
                        if ((spores.transform.position - particlesTempArray[num8].position).sqrMagnitude <= 36f)
                        {
                            flag5 = true;
                            break;
                        }
                    }
                    // A ray from 1 unit above the seed point checks 1.5 units down on growthMask.
                    // When it hits a collider, the surface tag replaces the distance-based decal
                    // decision.
                    Vector3 vector2 = vector + Vector3.up;
                    RaycastHit raycastHit;
                    if (Physics.Raycast(vector2, Vector3.down, out raycastHit, 1.5f, (int)growthMask, QueryTriggerInteraction.Ignore))
                    {
                        if (raycastHit.collider != null)
                        {
                            // Only Concrete, Gravel, Rock and Tiles allow a crack; every other
                            // tag, including unlisted ones, suppresses it.
                            switch (raycastHit.collider.gameObject.tag)
                            {
                                case "Slime":
                                    flag5 = true;
                                    break;
                                case "Grass":
                                    flag5 = true;
                                    break;
                                case "Puddle":
                                    flag5 = true;
                                    break;
                                case "Concrete":
                                    flag5 = false;
                                    break;
                                case "Wood":
                                    flag5 = true;
                                    break;
                                case "Gravel":
                                    flag5 = false;
                                    break;
                                case "Rock":
                                    flag5 = false;
                                    break;
                                case "Tiles":
                                    flag5 = false;
                                    break;
                                case "Metal":
                                    flag5 = true;
                                    break;
                                case "Aluminium":
                                    flag5 = true;
                                    break;
                                case "Catwalk":
                                    flag5 = true;
                                    break;
                                case "Snow":
                                    flag5 = true;
                                    break;
                                case "Untagged":
                                    flag5 = true;
                                    break;
                                case "Carpet":
                                    flag5 = true;
                                    break;
                                case "Tree":
                                    flag5 = true;
                                    break;
                                default:
                                    flag5 = true;
                                    break;
                            }
                        }
                    }

                    if (!flag4)
                    {
                        // Scan nodes sit 0.35 above the spore and are tracked in indoorScanNodes.
                        GameObject scanNode = Instantiate(scanNodePrefab, spores.transform.position + Vector3.up * 0.35f, Quaternion.identity, null);
                        scanNode.transform.SetParent(GrowthTiles[l].scanNodesContainer.transform, true);
                        indoorScanNodes.Add(scanNode);
                    }
                    if (!flag5)
                    {
                        // Cracks lie flat with a random yaw and are scaled to a random 70 to 100
                        // percent of the prefab's size.
                        GameObject decal = Instantiate(crackDecal, spores.transform.position + Vector3.up * 0.35f, Quaternion.Euler(90f, UnityEngine.Random.Range(-360f, 360f), 0f), null);
                        decal.transform.localScale *= UnityEngine.Random.Range(0.7f, 1f);
                        decal.transform.SetParent(GrowthTiles[l].decalsContainer.transform, true);
                        indoorDecals.Add(decal);
                    }
                    
                    // Other peers receive the prefab index, tile index, position, rotation, size
                    // factor and whether a scan node and crack were made, so they can mirror this
                    // plant.
                    SyncSpawnPlantRpc(prefabIndex, l, value, plant.transform.rotation, sizeFactor, !flag4, !flag5);
                    // Runs before growingPlant is overwritten, so it still sees the previous
                    // plant's entry.
                    QuickFinishGrowingPlant();
                    // The batcher returns the mesh and child slot of the new plant; with the
                    // prefab index, this triple is what growingPlant holds.
                    var (mesh_index, child_index) = plantBatchers[prefabIndex].AddToBatchedChildren(plant.GetComponent<MeshFilter>(), true, l);
                    growingPlant = (mesh_index, child_index, prefabIndex);
                    recentPlantSizeTarget = sizeFactor * 7.75f;
                    growingRecentPlant = true;
                    recentPlantPosition = value;
                    plantAudio.transform.position = value;
                    plantAudio.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
                    plantAudio.Play();
                    plantGrown = true;
                }

                //determine if we can grow on additional tiles
                if (GrowthTiles[l].cannotSpread || GrowthTiles[l].plantsInTile < 7)
                {
                    if (DebugEnemy)
                    {
                        SpectreMain.SpectreLog($"GrowthTiles[{l}].cannotSpread || GrowthTiles[{l}].plantsInTile < 7; continuing.", LogType.Info);
                    }
                }
                else
                {
                    // Spread chance rises with how full the tile is: Lerp from -12 to 14 on
                    // plantsInTile / capacity, floored at baseSpreadChance. With capacity 20, 10
                    // plants give 1 and 20 plants give 14; Lerp clamps its ratio, so overfull tiles also give
                    // 14. Spreading is only tried with at least 7 plants and cannotSpread unset.
                    float spreadChance = Mathf.Clamp(Mathf.Lerp(-12f, 14f, (float)GrowthTiles[l].plantsInTile / (float)capacity), baseSpreadChance, 100f);
                    if (GrowthTiles.Count >= 6)
                    {
                        // With six or more growth tiles the chance drops to two thirds, so 14
                        // becomes 9.24.
                        spreadChance *= 0.66f;
                    }
                    // Passes when a roll in [0, 100) is at or below the chance.
                    if ((float)growthRandom.NextDouble() * 100f > spreadChance)
                    {
                        if (DebugEnemy)
                        {
                            SpectreMain.SpectreLog("(float)growthRandom.NextDouble() * 100f > num9; continuing.", LogType.Info);
                        }
                    }
                    else
                    {
                        // spreadTried is set before any candidate is found, so even an attempt
                        // that finds no tile ends this call.
                        spreadTried = true;
                        IEnumerable<Tile> adjacentTiles = GrowthTiles[l].tile.GetAdjacentTiles();
                        list?.Clear();
                        foreach (Tile item in adjacentTiles)
                        {
                            list.Add(item);
                        }
                        bool flag6 = false;
                        bool flag7 = false;
                        // Walks the adjacent tiles backwards so RemoveAt doesn't shift entries
                        // still to be checked. Tiles not yet in GrowthTiles stay as candidates and
                        // live growth tiles are dropped. Tiles eradicated under 45 seconds ago are
                        // dropped and set flag7; older eradicated tiles stay and set flag6.
                        for (int num10 = list.Count - 1; num10 >= 0; num10--)
                        {
                            for (int num11 = 0; num11 < GrowthTiles.Count; num11++)
                            {
                                if (!(GrowthTiles[num11].tile == list[num10]))
                                {
                                    if (DebugEnemy)
                                    {
                                        SpectreMain.SpectreLog($"!(GrowthTiles[{num11}].tile == list[{num10}]); continuing.", LogType.Info);
                                    }
                                }
                                else
                                {
                                    if (GrowthTiles[num11].eradicated)
                                    {
                                        if (Time.realtimeSinceStartup - GrowthTiles[num11].eradicatedAtTime < 45f)
                                        {
                                            list.RemoveAt(num10);
                                            flag7 = true;
                                            break;
                                        }
                                        flag6 = true;
                                        break;
                                    }
                                    list.RemoveAt(num10);
                                    break;
                                }
                            }
                        }
                        // cannotSpread is set for good only when no candidate remains and none was
                        // held back by a recent eradication, so a tile next to a fresh eradication
                        // tries again later.
                        if (list.Count == 0)
                        {
                            if (!flag7)
                            {
                                GrowthTiles[l].cannotSpread = true;
                            }
                            if (DebugEnemy)
                            {
                                SpectreMain.SpectreLog("list.Count == 0; continuing.", LogType.Info);
                            }
                        }
                        else
                        {
                            int num12 = growthRandom.Next(0, list.Count);
                            bool flag8 = false;
                            // If the pick is an eradicated growth tile, its eradication is cleared
                            // instead of adding it again, and flag8 records that.
                            if (flag6)
                            {
                                for (int num13 = 0; num13 < GrowthTiles.Count; num13++)
                                {
                                    if (GrowthTiles[num13].tile == list[num12])
                                    {
                                        GrowthTiles[num13].eradicated = false;
                                        flag8 = true;
                                        break;
                                    }
                                }
                            }
                            // The default seed is the no-plant marker. It is replaced by the
                            // position of the picked tile's doorway that connects to the source
                            // tile.
                            Vector3 value2 = Vector3.zero + Vector3.down * 30f;
                            for (int num14 = 0; num14 < list[num12].UsedDoorways.Count; num14++)
                            {
                                if (list[num12].UsedDoorways[num14].ConnectedDoorway.Tile == GrowthTiles[l].tile)
                                {
                                    value2 = list[num12].UsedDoorways[num14].transform.position;
                                    break;
                                }
                            }
                            if (!flag8)
                            {
                                // The tile is added locally first; the checks below only decide
                                // whether the addition can be synced.
                                GrowthTiles.Add(new TileWithGrowth(list[num12], TileCapacity, CaveTileTag, RoomTileTag, TunnelTileTag, value2));
                                if (runtimeDungeon == null || runtimeDungeon.Generator.CurrentDungeon == null || runtimeDungeon.Generator.CurrentDungeon.AllTiles.Count <= 0)
                                {
                                    Debug.LogError("Graveling plant growth AI: Error! Found no dungeon when adding new tile");
                                    return;
                                }
                                // Peers receive the new tile as its index in
                                // CurrentDungeon.AllTiles, so that index is looked up here.
                                int num15 = -1;
                                for (int num16 = 0; num16 < runtimeDungeon.Generator.CurrentDungeon.AllTiles.Count; num16++)
                                {
                                    if (runtimeDungeon.Generator.CurrentDungeon.AllTiles[num16] == list[num12])
                                    {
                                        num15 = num16;
                                        if (DebugEnemy)
                                        {
                                            SpectreMain.SpectreLog("runtimeDungeon.Generator.CurrentDungeon.AllTiles[m] == list[index]; continuing.", LogType.Info);
                                        }
                                        break;
                                    }
                                }
                                if (num15 == -1)
                                {
                                    Debug.LogError("Graveling plant growth AI: Could not find adjacent tile in AllTiles list! Unable to sync to clients.");
                                    return;
                                }
                                SyncAddGrowthTileRpc(num15, value2);
                            }
                            else
                            {
                                // The revived tile is sent as its index in GrowthTiles, which the
                                // receiver uses against its own GrowthTiles list.
                                int num17 = -1;
                                for (int num18 = 0; num18 < GrowthTiles.Count; num18++)
                                {
                                    if (GrowthTiles[num18].tile == list[num12])
                                    {
                                        num17 = num18;
                                        break;
                                    }
                                }
                                if (num17 == -1)
                                {
                                    Debug.LogError("Graveling plant growth AI: Could not find growth tile in alltiles list! Unable to sync un-eradicated tile to clients");
                                    return;
                                }
                                SyncRemoveEradicationFromTileRpc(num17);
                            }
                        }
                    }
                }
            }
            //reset the index once the loop has run through all of GrowthTiles, so the next call starts from the beginning
            if (i == GrowthTiles.Count - 1)
            {
                // Runs only when the last tile visited was the final one, so the next call sweeps
                // from index 0; an empty GrowthTiles never matches.
                growingInTiles = false;
                previousTileIndex = 0;
            }
        }
        /// <summary>
        /// With growInTile set, runs the indoor sweep and returns. Otherwise it tries one outdoor
        /// plant, gated by the same GrowthChancePerInterval percent roll.
        /// </summary>
        public void GrowPlantAnywhere(bool growInTile, Vector3 posP)
        {
            if (growInTile)
            {
                GrowInTiles();
                if (DebugEnemy)
                {
                    SpectreMain.SpectreLog("GrowPlantAnywhere has its growInTile value set to true; returning.", LogType.Info);
                }
                return;
            }
            float num4 = growthRandom.Next(0, 100);
            if (num4 < GrowthChancePerInterval)
            {
                // The first search center is a random outside AI node, picked with
                // UnityEngine.Random rather than the seeded growthRandom.
                int num5 = UnityEngine.Random.Range(0, roundManager.outsideAINodes.Length);
                Vector3 vector = roundManager.outsideAINodes[num5].transform.position;
                float navMeshMaxRange = growthRandom.Next(0, 100) >= 25 ? 3 : 5;
                Vector3 vector2 = maxGrowthRangeOutside;
                bool useOutdoorPlantPositions = false;
                // Once outdoor plants reach thresholdToSpreadOutdoors, every attempt centers
                // instead on a random existing outdoor plant, drawn from index 1 upward.
                if (outdoorPlantPositions.Count >= thresholdToSpreadOutdoors)
                {
                    useOutdoorPlantPositions = true;
                }
                // A caller's spot, such as a player's death spot, is searched around instead, so
                // the plant grows there; TryGrowOutdoors passes zero for no spot.
                if (posP != Vector3.zero)
                {
                    vector = posP;
                    useOutdoorPlantPositions = false;
                }
                Vector3 vector3 = Vector3.zero;
                Vector3 vector4 = Vector3.zero;
                //limit the amount of attempts per interval so the ai doesn't lag
                for (int n = 0; n < outdoorSpawnAttempts; n++)
                {
                    if (useOutdoorPlantPositions)
                    {
                        int plantIndex = UnityEngine.Random.Range(1, outdoorPlantPositions.Count);
                        vector = outdoorPlantPositions[plantIndex];
                    }
                    // Each attempt searches a box of maxGrowthRangeOutside around the center using
                    // the current range. A point counts only if it isn't zero and isn't on a
                    // vehicle.
                    vector4 = RoundManager.Instance.GetRandomNavMeshPositionInBoxWithLimits(vector, vector.x - vector2.x, vector.x + vector2.x, vector.z - vector2.z, vector.z + vector2.z, vector.y - vector2.y, vector.y + vector2.y, range, navHit, growthRandom, StartOfRound.Instance.collidersAndRoomMaskAndDefault, 3f);
                    if ((!(vector4 == Vector3.zero)) && (!IsOnVehicle(vector4, 1.5f)))
                    {
                        // GetOutdoorSpawnWeight works as an acceptance probability: the point is
                        // kept only when a roll in [0, 1) doesn't exceed it; otherwise the next
                        // attempt runs.
                        if (growthRandom.NextDouble() > GetOutdoorSpawnWeight(vector4))
                        {
                            if (DebugEnemy)
                            {
                                LogWeights(vector4);
                            }
                            continue;
                        }

                        vector3 = vector4;
                        break;
                    }
                }
                // All outdoorSpawnAttempts failed, so nothing grows this interval.
                if (vector3 == Vector3.zero)
                {
                    return;
                }
                if (debugEnemyAI)
                {
                    SpectreMain.SpectreLog($"Plant navmeshhit ; mask:{navHit.mask}; position:{navHit.position}", LogType.Info);
                }
                // Reachability is checked from mainEntrancePositionOut, with the same failure rule
                // as indoors.
                if (!NavMesh.CalculatePath(mainEntrancePositionOut, vector3, navmeshAreaMask, pointToMain))
                {
                    if (DebugEnemy)
                    {
                        SpectreMain.SpectreLog("Plant's spawn position cannot access main entrance", LogType.Info);
                    }
                    if (pointToMain.status != NavMeshPathStatus.PathComplete)
                    {
                        return;
                    }
                }
                Vector3 normalized = Vector3.zero;
                // The ground ray also rejects any surface under a VehicleController; slope
                // handling matches the indoor path.
                if (Physics.Raycast(vector3 + Vector3.up * 0.2f, Vector3.down, out hit, 3f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider.GetComponentInParent<VehicleController>() != null)
                    {
                        return;
                    }

                    float num6 = Vector3.Angle(Vector3.up, hit.normal);
                    if (num6 > 75f)
                    {
                        return;
                    }

                    if (num6 > 30f)
                    {
                        normalized = hit.normal;
                    }
                }
                // With separate variants, outdoor picks come from the last
                // amountOfOutdoorPlantVariants prefabs: 6 prefabs with 2 outdoor variants give 4
                // or 5.
                int prefabIndex = ((!useDifferentPlantsForInAndOut) ? growthRandom.Next(0, plantPrefabs.Length) : growthRandom.Next(plantPrefabs.Length - amountOfOutdoorPlantVariants, plantPrefabs.Length));
                // Unlike indoors, a full batcher ends the outdoor try outright.
                if (plantBatchers[prefabIndex].batchedPositions.Count >= 1000)
                {
                    return;
                }
                GameObject plant = Instantiate(plantPrefabs[prefabIndex], vector3, Quaternion.Euler(normalized.x, growthRandom.Next(-180, 180), normalized.z), null);
                outdoorPlants.Add(plant);
                outdoorPlantPositions.Add(vector3);
                // The search range widens with the plant count using integer division: range 3
                // with 9 plants becomes 3 + 2 = 5, clamped to between 1 and maxRange.
                range = Mathf.Clamp(range + outdoorPlantPositions.Count / 4, 1f, maxRange);
                float sizeFactor = Mathf.Clamp((float)(growthRandom.NextDouble() * 0.6f), 0.35f, 1f) + 0.75f;
                plant.transform.localScale = new Vector3(0.1f, 0.1f, 0.1f);
                GameObject spores = Instantiate(gravelingSporesParticle, plant.transform.position + Vector3.up * 0.75f, Quaternion.identity, null);
                outdoorSpore.Add(spores);
                spores.transform.localScale = Vector3.one;

                // Outdoor spores get bounds centered on themselves with size 100 on each axis,
                // since no tile bounds apply.
                Vector3 sporeBoundsSize = new Vector3(100f, 100f, 100f);
                spores.GetComponent<VisualEffect>().SetVector3("RoomBoundsCenter", spores.transform.position);
                spores.GetComponent<VisualEffect>().SetVector3("RoomBoundsSize", sporeBoundsSize);

                
                bool skipScanNode = false;
                bool skipDecal = false;
                // Scan nodes and decals are each thinned to about one per 7 plants. With 1 node,
                // plant counts 2 to 7 add none and the 8th adds one; the very first plant always
                // gets both.
                if (outdoorScanNodes.Count * 7 < outdoorPlantPositions.Count)
                {
                    skipScanNode = false;
                }
                else
                {
                    skipScanNode = true;
                }
                if (outdoorDecals.Count * 7 < outdoorPlantPositions.Count)
                {
                    skipDecal = false;
                }
                else
                {
                    skipDecal = true;
                }
                //SCAN NODES
                if (!skipScanNode)
                {
                    GameObject scanNode = Instantiate(scanNodePrefab, spores.transform.position + Vector3.up * 0.35f, Quaternion.identity, null);
                    outdoorScanNodes.Add(scanNode);
                }
                //DECALS
                if (!skipDecal)
                {
                    GameObject decal = Instantiate(crackDecal, spores.transform.position + Vector3.up * 0.35f, Quaternion.Euler(90f, UnityEngine.Random.Range(-360f, 360f), 0f), null);
                    decal.transform.localScale *= UnityEngine.Random.Range(0.7f, 1f);
                    outdoorDecals.Add(decal);
                }
                // A tile index of -1 marks this as an outdoor plant for the peers.
                SyncSpawnPlantRpc(prefabIndex, -1, vector3, plant.transform.rotation, sizeFactor, !skipScanNode, !skipDecal);
                QuickFinishGrowingPlant();
                var (mesh_index, child_index) = plantBatchers[prefabIndex].AddToBatchedChildren(plant.GetComponent<MeshFilter>(), true, -1);
                KeepTilesAligned(plantBatchers[prefabIndex]);
                growingPlant = (mesh_index, child_index, prefabIndex);
                recentPlantSizeTarget = sizeFactor * 7.75f;
                growingRecentPlant = true;
                recentPlantPosition = vector3;
                plantAudio.transform.position = vector3;
                plantAudio.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
                plantAudio.Play();
            }
        }
        /// <summary>
        /// The first descendant of parent, not parent itself, whose GameObject has the tag, searched
        /// depth first: a child's own children are searched before its next sibling.
        /// </summary>
        private Transform FindChildWithTag(string tag, Transform parent)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.gameObject.tag == tag)
                {
                    return child;
                }
                Transform found = FindChildWithTag(tag, child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs on every peer except the owner and mirrors the plant the owner just grew, placed as
        /// GrowInTiles (tileIndex of a growth tile) or GrowPlantAnywhere (tileIndex -1) placed it.
        /// The owner sends its own tile index, so it only lands on the same tile while both peers
        /// hold GrowthTiles in the same order, as the tile RPCs keep them.
        /// </summary>
        [Rpc(SendTo.NotMe)]
        public void SyncSpawnPlantRpc(int plantIndex, int tileIndex, Vector3 position, Quaternion rotation, float sizeFactor, bool scanNode, bool decal)
        {
            if (tileIndex >= GrowthTiles.Count)
            {
                Debug.LogError($"Client sent tile index greater than GrowthTiles count! tile index: {tileIndex}");
                return;
            }
            GameObject plant = Instantiate(plantPrefabs[plantIndex], position, rotation, null);
            plant.transform.localScale = new Vector3(0.1f, 0.1f, 0.1f);
            GameObject spores = Instantiate(gravelingSporesParticle, plant.transform.position + Vector3.up * 0.75f, Quaternion.identity, null);
            spores.transform.localScale = Vector3.one;
            VisualEffect sporesEffect = spores.GetComponent<VisualEffect>();
            // The grower puts scan nodes and cracks 0.35 above the spores, the crack flat with a
            // random yaw at 70 to 100 percent of its size.
            GameObject scanNodeObject = null;
            GameObject decalObject = null;
            if (scanNode)
            {
                scanNodeObject = Instantiate(scanNodePrefab, spores.transform.position + Vector3.up * 0.35f, Quaternion.identity, null);
            }
            if (decal)
            {
                decalObject = Instantiate(crackDecal, spores.transform.position + Vector3.up * 0.35f, Quaternion.Euler(90f, UnityEngine.Random.Range(-360f, 360f), 0f), null);
                decalObject.transform.localScale *= UnityEngine.Random.Range(0.7f, 1f);
            }
            if (tileIndex >= 0)
            {
                TileWithGrowth growthTile = GrowthTiles[tileIndex];
                growthTile.plantPositions.Add(position);
                growthTile.plantsInTile++;
                growthTile.lastPlantGrownPosition = position;
                MakeTileContainer(ref growthTile.plantsContainer, "PlantsContainer", growthTile);
                MakeTileContainer(ref growthTile.particlesContainer, "SporesContainer", growthTile);
                MakeTileContainer(ref growthTile.scanNodesContainer, "ScanNodesContainer", growthTile);
                MakeTileContainer(ref growthTile.decalsContainer, "DecalsContainer", growthTile);
                indoorSpores.Add(spores);
                spores.transform.SetParent(growthTile.particlesContainer.transform, true);
                sporesEffect.SetVector3("RoomBoundsCenter", growthTile.tile.Bounds.center);
                sporesEffect.SetVector3("RoomBoundsSize", growthTile.tile.Bounds.size);
                if (scanNodeObject != null)
                {
                    scanNodeObject.transform.SetParent(growthTile.scanNodesContainer.transform, true);
                    indoorScanNodes.Add(scanNodeObject);
                }
                if (decalObject != null)
                {
                    decalObject.transform.SetParent(growthTile.decalsContainer.transform, true);
                    indoorDecals.Add(decalObject);
                }
            }
            else
            {
                outdoorPlants.Add(plant);
                outdoorPlantPositions.Add(position);
                outdoorSpore.Add(spores);
                sporesEffect.SetVector3("RoomBoundsCenter", spores.transform.position);
                sporesEffect.SetVector3("RoomBoundsSize", new Vector3(100f, 100f, 100f));
                if (scanNodeObject != null)
                {
                    outdoorScanNodes.Add(scanNodeObject);
                }
                if (decalObject != null)
                {
                    outdoorDecals.Add(decalObject);
                }
            }
            QuickFinishGrowingPlant();
            var (mesh_index, child_index) = plantBatchers[plantIndex].AddToBatchedChildren(plant.GetComponent<MeshFilter>(), true, tileIndex);
            if (tileIndex < 0)
            {
                KeepTilesAligned(plantBatchers[plantIndex]);
            }
            growingPlant = (mesh_index, child_index, plantIndex);
            recentPlantSizeTarget = sizeFactor * 7.75f;
            growingRecentPlant = true;
            recentPlantPosition = position;
            plantAudio.transform.position = position;
            plantAudio.pitch = UnityEngine.Random.Range(0.8f, 1.2f);
            plantAudio.Play();
        }

        /// <summary>
        /// Creates a tile's container at the tile's center under mapPropsContainer when it has none
        /// yet, tracked in indoorContainers so OnDestroy removes it, as GrowInTiles does.
        /// </summary>
        private void MakeTileContainer(ref GameObject container, string containerName, TileWithGrowth growthTile)
        {
            if (container == null)
            {
                container = new GameObject(containerName);
                container.transform.position = growthTile.tile.Bounds.center;
                container.transform.SetParent(RoundManager.Instance.mapPropsContainer.transform, true);
                indoorContainers.Add(container);
            }
        }

        /// <summary>
        /// Brings the plant still growing in its batcher straight to its full size, so a new plant
        /// never leaves the previous one half grown. Does nothing when no plant is growing.
        /// </summary>
        private void QuickFinishGrowingPlant()
        {
            if (!growingRecentPlant)
            {
                return;
            }
            // growingPlant is (mesh index, child index, batcher index).
            plantBatchers[growingPlant.Item3].SetSize(growingPlant.Item1, growingPlant.Item2, recentPlantSizeTarget);
            growingRecentPlant = false;
        }

        /// <summary>
        /// Keeps the batcher's per-plant tile record as long as its batchedPositions, so index i in
        /// both names the same plant; a plant with no tile is recorded as -1.
        /// </summary>
        private void KeepTilesAligned(BatchAllMeshChildren batcher)
        {
            while (batcher.batchedTiles.Count < batcher.batchedPositions.Count)
            {
                batcher.batchedTiles.Add(-1);
            }
            if (batcher.batchedTiles.Count > batcher.batchedPositions.Count)
            {
                batcher.batchedTiles.RemoveRange(batcher.batchedPositions.Count, batcher.batchedTiles.Count - batcher.batchedPositions.Count);
            }
        }

        /// <summary>
        /// Runs on every peer except the caller, which has already cleared the flag itself. Only an
        /// index at or above GrowthTiles.Count is rejected and logged.
        /// </summary>
        [Rpc(SendTo.NotMe)]
        public void SyncRemoveEradicationFromTileRpc(int tileIndex)
        {
            if (tileIndex < GrowthTiles.Count)
            {
                GrowthTiles[tileIndex].eradicated = false;
            }
            else
            {
                Debug.LogError($"Client sent tile index greater than GrowthTiles count! tile index: {tileIndex}");
            }
        }
    }
}
