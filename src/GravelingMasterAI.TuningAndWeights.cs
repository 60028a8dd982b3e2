/*
 * Holds the tuning values for the graveling mould's growth, infection, burst and outdoor spread,
 * and scores candidate outdoor positions for new plants. GetOutdoorSpawnWeight multiplies separate
 * factors for tree distance, ground tag, vain shroud distance, bird and kiwi nest distance, paths,
 * entrances and the ship into one weight capped at 1. Several factors fill caches lazily: entrance
 * positions, nest positions and the mould spread manager. Their first call does a scene search and
 * later calls reuse the result. TryGrowOutdoors hands placement to GrowPlantAnywhere and reads
 * success from the outdoor position list, and LogWeights prints every factor for a rejected point.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DunGen;
using Spectre;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Experimental.AI;
using UnityEngine.InputSystem;
using UnityEngine.VFX;
using static Spectre.SpectreMain;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Spectre.Enemy
{
    public partial class GravelingMasterAI : SpectreEnemyAI
    {
        private int previousBehaviourState = -1;

        public List<TileWithGrowth> GrowthTiles = new List<TileWithGrowth>();

        //Growth Properties
        [Header("Growth Properties")]
        public float GrowthInterval = 3f;

        /// <summary>
        /// Percent scale; the Range attribute only limits the inspector slider, not values set from
        /// code.
        /// </summary>
        [Range(0f, 100f)]
        public float baseSpreadChance = 3f;

        public int TileCapacity = 40;

        [Range(0f, 100f)]
        public float GrowthChancePerInterval = 20f;

        //Infect Properties
        [Space(5f)]
        [Header("Infect Properties")]
        public float InfectIntervalTime = 1f;

        private float cullIntervalTime = 0.75f;
        [Range(0f, 2f)]
        public float ChanceToInfectMultiplier = 0.25f;

        [Range(0f, 2f)]
        public float InfectionSpeedMultiplier = 0.25f;

        [Range(0f, 2f)]
        public float BurstSpeedMultiplier = 0.25f;

        private float recentPlantSizeTarget = 1f;

        private float distToPlants = 100f;
        public int gravelingID = -1;

        public float growthBurstRate = 0.15f;
        public int maxTileThreshold = 100;
        public int maxPlantThreshold = 500;

        public float playerSoloLastMomentBurstRate = 0.0055f;

        public float playerLastMomentBurstRate = 0.058f;

        public float infectionCureEffectiveness = 0.08f;

        public float minFeverDegreeAmountFarhenheit = 101f;//Celcius  38.3f

        public float maxFeverDegreeAmountFarhenheit = 112f;//Celcius 44.4f

        public float checkForCadaverTime = 1.5f;

        /// <summary>
        /// Layers the downward ray in GroundSurfaceWeight may hit; the int converts implicitly to a
        /// LayerMask bit mask.
        /// </summary>
        public LayerMask growthMask = 8;

        public float infectionAmountBurstThreshold = 0.85f;

        public float otherBurstMaxDistanceThreshold = 14f;

        public float midDayThreshold = 0.2f;

        public float earlyDayGrowthBurstTimerRateMultiplier = 0.66f;

        public float sporeEmissionChance = 40f;

        public float severeInfectionChance = 60f;

        public int sightDebuff = 50;

        private int playerSight = 66;

        

        [Header("VFX Replacement Stuff")]
        [Tooltip("If your 'usesVanillaSporesVFX' is set to true, vanilla spore VFX will replace the ones you set up above")]
        public bool usesVanillaSporesVFX = true;

        //Outdoor Properties and such ,.
        public List<GameObject> outdoorPlants = new List<GameObject>();

        public List<Vector3> outdoorPlantPositions = new List<Vector3>();

        public List<GameObject> outdoorScanNodes = new List<GameObject>();

        public List<GameObject> outdoorDecals = new List<GameObject>();

        public List<GameObject> outdoorSpore = new List<GameObject>();

        public Vector3 minGrowthRangeOutside = new Vector3(-15, -15, -15);

        public Vector3 maxGrowthRangeOutside = new Vector3(15, 15, 15);

        public float range = 10f;

        public float maxRange = 50f;

        public int thresholdToSpreadOutdoors = 12;

        public float  maxInfectLerpIns = 16f;

        public float maxInfectLerpOut = 20f;

        public int chanceOfSpawningInsideIfAll = 50; // percent chance in tile. remaining default to outside. value 50 is a 50% chance for each

        public AnimationCurve outsideDaytimeInfectionCurve = new AnimationCurve();

        public int amountOfOutdoorPlantVariants = 3;

        private List<float> playerSightCache = new List<float>();

        private List<string> playerDebuffRef = new List<string>();

        public int navmeshAreaMask = 8665;

        /// <summary>
        /// Private position caches read by the proximity weights below.
        /// </summary>
        private List<Vector3> disallowedPlantPositions = new List<Vector3>();

        private List<Vector3> vainShroudPositions = new List<Vector3>();

        /// <summary>
        /// Tree positions TreeProximityWeight measures against; while this is empty every point
        /// gets a tree weight of 1.
        /// </summary>
        private List<Vector3> treeNodesPositions = new List<Vector3>();

        /// <summary>
        /// Filled lazily by EntranceProximityWeight from each EntranceTeleport's entrance point,
        /// then reused for every later call.
        /// </summary>
        private List<Vector3> entrancePositions = new List<Vector3>();

        public float pathAvoidRadius = 6f;

        public float shipAvoidRadius = 20f;

        public float treeRadius = 4f;

        public float vainShroudRadius = 3f;

        public float EntranceRadius = 15f;

        public AnimationCurve chanceToInfectBasedOnHealth = new AnimationCurve();

        public float vehicleChanceOfInfectMultiplier = 0.8f;

        public float inPhysicsRegionInfectMultiplier = 0.95f;

        public AnimationCurve fearInfectMultiplier = new AnimationCurve();

        public float sprintingInfectMultiplier = 1.15f;

        public float aloneInfectMultiplier = 1.1f;

        public float crouchInfectMultiplier = 0.8f;
        
        public float exhaustedInfectMultiplier = 1.3f;

        public AnimationCurve playerWeightInfectMultiplierCurve = new AnimationCurve();

        public float minDistanceToMainEntranceToGrow = 20f;

        public float uncrouchBurstMultiplier = 1.5f;

        public float hinderedBurstMultiplier = 2f;

        public string healthWarning = "HEALTH RISK!\nAir filter overwhelmed by particulates;\n\nFilter inoperative!";

        public string healthWarningFilter = "HEALTH RISK!\nAir filter overwhelmed by particulates;\n\nFilter quality: ";

        public string healthWarningFilterSecondPart = " %";

        public string healthWarningOverwhelmed = "HEALTH RISK!\n\nAir filter overwhelmed by particulates";

        /// <summary>
        /// Kept between 0 and 1 in the inspector.
        /// </summary>
        [Range(0, 1)]
        public float pathMinWeight = 0.15f;

        public int outdoorSpawnAttempts = 4;

        public int outdoorNavAreaMask = 8665;

        public float birdNestAvoidRadius = 40f;

        public float lookForBirdDelay = 10f;

        private List<GameObject> indoorSpores = new List<GameObject>();

        private List<GameObject> indoorDecals = new List<GameObject>();
            
        private List<GameObject> indoorScanNodes = new List<GameObject>();
            
        private List<GameObject> indoorContainers = new List<GameObject>();

        public bool customVolumeStartsAtBurst = true;

        public float burstVolumeXValue = 0.9f;

        public float burstVolumeYValue = 0.1f;

        //SPREAD WEIGHTS

        public float grassGrowthChance = 1.15f;

        public float slimeGrowthChance = 1.35f;

        public float puddleGrowthChance = 1.15f;

        public float concreteGrowthChance = 1f;

        public float woodGrowthChance = 0.9f;

        public float gravelGrowthChance = 0.85f;

        public float rockGrowthChance = 0.85f;

        public float tilesGrowthChance = 0.6f;

        public float metalGrowthChance = 0.25f;

        public float aluminumGrowthChance = 0.25f;

        public float catwalkGrowthChance = 0.25f;

        public float snowGrowthChance = 0.25f;

        public float carpetGrowthChance = 5f;

        public float treeGrowthChance = 5f;

        public float untaggedGrowthChance = 5f;

        /// <summary>
        /// Returned for a tag the switch does not list. A ray that hits nothing yields 1 instead,
        /// so a missing surface counts as neutral rather than unknown.
        /// </summary>
        public float unknownGrowthChance = 0.1f;

        public int gigaTilePlantMultiplier = 6;

        public int bigTilePlantMultiplier = 3;

        public int smallTilePlantDisiver = 3;

        public int tunnelTilePlantDiviser = 4;

        public int caveTilePlantDiviser = 4;
        
        /// <summary>
        /// Scores a point by its distance to the nearest tree node, using the tree distance curve.
        /// </summary>
        private float TreeProximityWeight(Vector3 pos)
        {
            if (treeNodesPositions.Count == 0 || treeNodesPositions == null)
            {
                return 1f;
            }
            // Squared distances avoid a square root per node; only the smallest one is kept.
            float nearestSqr = float.MaxValue;
            for (int i = 0; i < treeNodesPositions.Count; i++)
            {
                float distSqr = (pos - treeNodesPositions[i]).sqrMagnitude;
                if (distSqr < nearestSqr) nearestSqr = distSqr;
            }
            
            // The curve's input is squared distance over 100, so a tree 5 units away gives 25 /
            // 100 = 0.25, and one 20 units away gives 4.
            return treeDistanceMultiplierCurve.Evaluate(nearestSqr / 100);
        }

        /// <summary>
        /// Scores a point by its distance to the nearest entrance point, loading the entrance cache
        /// on first use.
        /// </summary>
        private float EntranceProximityWeight(Vector3 pos)
        {
            if (entrancePositions == null || entrancePositions.Count == 0)
            {
                // When no EntranceTeleport exists the list stays empty and 1 is returned, so the
                // scene search repeats on every call until an entrance appears.
                entrancePositions = new List<Vector3>();
                var entranceObjects = FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None);
                if (entranceObjects.Length == 0)
                {
                    return 1;
                }
                else
                {
                    for (int i = 0; i < entranceObjects.Length; i++)
                    {
                        entrancePositions.Add(entranceObjects[i].entrancePoint.position);
                    }
                    if (entrancePositions == null || entrancePositions.Count == 0)
                    {
                        return 1;
                    }
                }
            }
            if (DebugEnemy)
            {
                SpectreLog($"EntranceProximityWeight; entrances : {entrancePositions.Count}", LogType.Info);
            }
            float nearestSqr = float.MaxValue;
            float nearbyCount = 0f;
            for (int i = 0; i < entrancePositions.Count; i++)
            {
                float distSqr = (pos - entrancePositions[i]).sqrMagnitude;
                if (distSqr < nearestSqr)
                    nearestSqr = distSqr;
                if (distSqr < EntranceRadius * 10)
                {
                    nearbyCount++;
                }
            }
            bool nearbyEntrances = nearestSqr < 10f * 10f; // within 10 units
            if (DebugEnemy)
            {
                SpectreLog($"nearbyEntrances : {nearbyEntrances}; nearestSqr : {nearestSqr}; nearbyCount : {nearbyCount};", LogType.Info);
            }
            if (DebugEnemy)
            {
                SpectreLog($"d : 0, 1 {nearestSqr} / 100; {nearestSqr / 100}, {Mathf.Lerp(0f, 1f, nearestSqr / 100)}", LogType.Info);
            }
            if (DebugEnemy)
            {
                SpectreLog($"EntranceProx result : {entranceDistanceMultiplierCurve.Evaluate(nearestSqr / 100)}", LogType.Info);
            }
            
            // Same scale as the tree weight: squared distance over 100, so an entrance 10 units
            // away evaluates the curve at 1.
            return entranceDistanceMultiplierCurve.Evaluate(nearestSqr/100);
        }

        /// <summary>
        /// Scores a point by its distance to the giant bird's and giant kiwi's nests. A creature
        /// that is missing, or that has no nest, contributes a default distance of 99.
        /// </summary>
        private float GiantBirdNestProximityWeight(Vector3 pos)
        {
            float birdDist = 99f;
            float kiwiDist = 99f;
            if (bigBird == null)
            {
                // A lookup is only attempted while lookForBirdOnce is off, or while the day is
                // still before 0.2 of its length.
                if (!lookForBirdOnce || lookForBirdOnce && TimeOfDay.Instance.currentDayTime < 0.2)
                {
                    if (timeAtLastBirdLookup < Time.realtimeSinceStartup + lookForBirdDelay)
                    {
                        timeAtLastBirdLookup = Time.realtimeSinceStartup;
                        bigBird = FindAnyObjectByType<GiantBirdAI>();
                    }
                }
            }

            // The nest position is read once and cached. Later calls measure against the cached
            // point even if the nest object moves.
            if (bigBird != null && bigBird.birdNest != null && !birdNestSet)
            {
                birdNestSet = true;
                bigBirdNest = bigBird.birdNest.transform.position;
                birdDist = Vector3.Distance(pos, bigBirdNest);
            }
            else if (bigBird != null && bigBird.birdNest != null)
            {
                birdDist = Vector3.Distance(pos, bigBirdNest);
            }

            if (bigKiwi == null)
            {
                if (!lookForBirdOnce || lookForBirdOnce && TimeOfDay.Instance.currentDayTime < 0.2)
                {
                    if (timeAtLastBirdLookup < Time.realtimeSinceStartup + lookForBirdDelay)
                    {
                        timeAtLastBirdLookup = Time.realtimeSinceStartup;
                        bigKiwi = FindAnyObjectByType<GiantKiwiAI>();
                    }
                }
            }
            if (bigKiwi != null && bigKiwi.birdNest != null && !kiwiNestSet)
            {
                kiwiNestSet = true; 
                bigKiwiNest = bigKiwi.birdNest.transform.position;
                kiwiDist = Vector3.Distance(pos, bigKiwiNest);
            }
            else if (bigKiwi != null && bigKiwi.birdNest != null)
            {
                kiwiDist = Vector3.Distance(pos, bigKiwiNest);
            }

            // Both distances are multiplied, then halved. With a bird nest 30 units away and no
            // kiwi, the curve input is 30 * 99 / 2 = 1485. Being close to either nest pulls the
            // product down.
            var dist = birdDist * kiwiDist/2; 

            // With neither creature present the nest has no effect, and the weight is a neutral 1.
            if (bigBird == null && bigKiwi == null)
            {
                if (DebugEnemy)
                {
                    SpectreLog("Neither GiantKiwiAI nor GiantBirdAI were found. Returning 1 in GiantBirdNestProximityWeight." , LogType.Warn);
                }
                
                return 1;
            }
            else
            {
                return birdNestDistanceMultiplierCurve.Evaluate(dist);
            }
        }
        

        /// <summary>
        /// Scores a point by its distance to the nearest vain shroud of the MoldSpreadManager that
        /// GetOutdoorSpawnWeight found, loading the shroud cache on first use.
        /// </summary>
        private float VainShroudProximityWeight(Vector3 pos)
        {
            if (vainShroudPositions.Count == 0)
            {
                // Like the entrance cache, an empty cache searches again on the next call, so
                // shrouds that grow later in the day are picked up.
                for (int i = 0; i < moldManager.vainShrouds.Count; i++)
                {
                    if (moldManager.vainShrouds[i] != null)
                    {
                        vainShroudPositions.Add(moldManager.vainShrouds[i].transform.position);
                    }
                }
                if (vainShroudPositions.Count == 0)
                {
                    return 1f;
                }
            }
            float nearestSqr = float.MaxValue;
            for (int i = 0; i < vainShroudPositions.Count; i++)
            {
                float distSqr = (pos - vainShroudPositions[i]).sqrMagnitude;
                if (distSqr < nearestSqr) nearestSqr = distSqr;
            }
            // Same scale as the tree weight: a shroud 3 units away evaluates the curve at 0.09.
            return vainShroudDistanceMultiplierCurve.Evaluate(nearestSqr / 100);
        }

        /// <summary>
        /// Scores a point by its distance to the path from the outside main entrance to the ship,
        /// so plants keep off the crew's main route. Without a cached path every point gets 1.
        /// </summary>
        private float PathWeight(Vector3 pos)
        {
            if (mainOutToShipCorners == null || mainOutToShipCorners.Length == 0)
            {
                return 1f;
            }
            // The nearest point of each segment is the projection of pos clamped to its ends. Example:
            // a segment from (0, 0, 0) to (10, 0, 0) and pos (4, 0, 3) give (4, 0, 0), squared
            // distance 9, so the curve is read at 0.09.
            float nearestSqr = (pos - mainOutToShipCorners[0]).sqrMagnitude;
            for (int i = 0; i < mainOutToShipCorners.Length - 1; i++)
            {
                Vector3 segment = mainOutToShipCorners[i + 1] - mainOutToShipCorners[i];
                float t = 0f;
                if (segment.sqrMagnitude > 0f)
                {
                    t = Mathf.Clamp01(Vector3.Dot(pos - mainOutToShipCorners[i], segment) / segment.sqrMagnitude);
                }
                float distSqr = (pos - (mainOutToShipCorners[i] + segment * t)).sqrMagnitude;
                if (distSqr < nearestSqr) nearestSqr = distSqr;
            }
            // pathMinWeight keeps a spot on the path possible, just unlikely.
            return Mathf.Max(pathMinWeight, pathDistanceMultiplierCurve.Evaluate(nearestSqr / 100));
        }

        /// <summary>
        /// Scores a point by its distance to the ship's bounds; a point inside them is at distance 0.
        /// </summary>
        private float ShipProximityWeight(Vector3 pos)
        {
            Vector3 closest = StartOfRound.Instance.shipBounds.ClosestPoint(pos);
            return shipDistanceMultiplierCurve.Evaluate((pos - closest).sqrMagnitude / 100);
        }

        /// <summary>
        /// Returns the growth multiplier for the ground under a point, judged by the tag of the
        /// collider the ray hits.
        /// </summary>
        public float GroundSurfaceWeight(Vector3 pos)
        {
            // The ray starts 1 unit above the point and reaches 1.5 units, so it only finds
            // surfaces between 1 above and 0.5 below the point. Triggers are ignored.
            var ray = new Ray(pos + Vector3.up * 1f, Vector3.down * 1.5f);
            if (Physics.Raycast(ray, out RaycastHit hit, 1.5f, growthMask, QueryTriggerInteraction.Ignore))
            {
                switch (hit.collider.gameObject.tag)
                {
                    case "Slime": return slimeGrowthChance;
                    case "Grass": return grassGrowthChance;
                    case "Puddle": return puddleGrowthChance;
                    case "Concrete": return concreteGrowthChance;
                    case "Wood": return woodGrowthChance;
                    case "Gravel": return gravelGrowthChance;
                    case "Rock": return rockGrowthChance;
                    case "Tiles": return tilesGrowthChance;
                    case "Metal": return metalGrowthChance;
                    case "Aluminum": return aluminumGrowthChance;
                    case "Catwalk": return catwalkGrowthChance;
                    case "Snow": return snowGrowthChance;
                    case "Untagged": return untaggedGrowthChance;
                    case "Carpet": return carpetGrowthChance;
                    case "Tree": return treeGrowthChance;
                    default: return unknownGrowthChance;
                }
            }
            return 1;
        }


        /// <summary>
        /// Combines all outdoor factors by multiplication, so any factor near 0 vetoes a spot
        /// regardless of the others.
        /// </summary>
        private float GetOutdoorSpawnWeight(Vector3 pos)
        {
            float weight = 1f;

            weight *= TreeProximityWeight(pos);

            weight *= GroundSurfaceWeight(pos);

            // Looked up once and cached; the vain shroud factor is applied only while a
            // MoldSpreadManager exists.
            if (moldManager == null)
            {
                moldManager = FindObjectOfType<MoldSpreadManager>();
            }
            
            if (moldManager != null)
            {
                weight *= VainShroudProximityWeight(pos);
            }

            weight *= GiantBirdNestProximityWeight(pos);

            weight *= PathWeight(pos);

            weight *= EntranceProximityWeight(pos);

            weight *= ShipProximityWeight(pos);

            // Only the top is clamped. A tree weight of 2 times Grass at 1.15 gives 2.3, which
            // becomes 1, while a product of 0.1 stays 0.1.
            if (weight > 1f) weight = 1f;

            return weight;
        }




        /// <summary>
        /// Asks GrowPlantAnywhere for an outdoor plant with a zero candidate position and reports
        /// whether one was placed.
        /// </summary>
        private bool TryGrowOutdoors()
        {
            Vector3 candidate = Vector3.zero;

            int beforeCount = outdoorPlantPositions.Count;


            GrowPlantAnywhere(false, candidate);
            // Success is judged only by whether outdoorPlantPositions grew during the call. Growth
            // that does not add to that list reads as a failure.
            bool spawned = outdoorPlantPositions.Count > beforeCount;

            return spawned;
        }




        /// <summary>
        /// Re-runs each factor for a rejected point and logs it with two decimals. Each call
        /// repeats the raycast and the distance searches, and may trigger a bird lookup. The vain
        /// factor mirrors GetOutdoorSpawnWeight, showing 1 when there is no mould manager.
        /// </summary>
        private void LogWeights(Vector3 p)
        {
            SpectreMain.SpectreLog($"[GrowOutdoor] rejected {p}: tree={TreeProximityWeight(p):F2} ground={GroundSurfaceWeight(p):F2} " +
                $"vain={(moldManager != null ? VainShroudProximityWeight(p) : 1f):F2} bird={GiantBirdNestProximityWeight(p):F2} " +
                $"path={PathWeight(p):F2} entrance={EntranceProximityWeight(p):F2} ship={ShipProximityWeight(p):F2}", LogType.Info); 
        }
    }
}
