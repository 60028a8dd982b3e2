/*
 * Runs the core logic of a fungal growth enemy. At Start it refuses to run next to a second copy
 * of itself or any CadaverGrowthAI. It then seeds random generators from the map seed, allocates
 * per-player infection records and a fixed table of nearby plant indices, and precomputes entrance
 * and ship paths for its growing area. OnEnable and OnDisable hook and unhook the local player's
 * talk and death events: talking while heavily infected coughs spores, which other clients turn
 * into a chance to infect their own player, and an infected player's death can grow a plant and
 * burst a bloom. OnDestroy removes every spawned scan node, decal, spore object and container.
 */
using System;
using System.Collections.Generic;
using DunGen.Tags;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;
using DunGen;

namespace Spectre.Enemy;

public partial class GravelingMasterAI : SpectreEnemyAI
{
    /// <summary>
    /// Seeded in Start from the map seed plus 11, so every client that shares the seed draws the
    /// same growth sequence.
    /// </summary>
    public System.Random growthRandom;
    public AnimationCurve growthIntervalCurveOverDay;
    public GameObject[] plantPrefabs;
    private RaycastHit hit;

    public Tag RoomTileTag;

    public Tag TunnelTileTag;

    public Tag CaveTileTag;

    private float spreadInterval = 0f;
    public GameObject gravelingSporesParticle;



    /// <summary>
    /// Filled in Start from the BatchAllMeshChildren components on this object; a batcher's
    /// position in this array is also its column in moldPositions.
    /// </summary>
    public BatchAllMeshChildren[] plantBatchers;
    
    
    private int previousTileIndex;
    /// <summary>
    /// Table of 40 rows by one column per batcher; each cell holds an index into that batcher's
    /// batchedPositions, or -1 for an empty slot.
    /// </summary>
    public int[,] moldPositions;

	public GameObject destroyPlantParticle;
	public AudioSource destroyAudio;
	public AudioSource plantAudio;

	private float cullInterval = 0f;
    private float infectInterval = 0f;
    

    /// <summary>
    /// Indexed by playerClientId, with one entry per allPlayerScripts slot, created in Start.
    /// </summary>
    public PlayerInfection[] playerInfections;
    /// <summary>
    /// Decremented when an infected local player bursts on death.
    /// </summary>
    [NonSerialized]
    public int numberOfInfected = 0;
    public GameObject backFlowersPrefab;
    private float showSignsMeter;
    public bool growingRecentPlant = false;
    public Vector3 recentPlantPosition;
    private (int, int, int) growingPlant;

    public GameObject bloomEnemyPrefab;

    public EnemyType bloomEnemyType;
    /// <summary>
    /// Sized in Start to the player count.
    /// </summary>
    public GravelingBloomAI[] bloomEnemies;

    
    [NonSerialized] public float timeLastMusicPlayed = 0f;
    
    public AudioSource bloomMusic;
    public GameObject faceSporesPrefab;


        public AudioSource sporeAmbienceSource;
    private float updateSporeAudioInterval;
    private bool growingInTiles = false;
    public GameObject scanNodePrefab;
    /// <summary>
    /// Shown as a status effect when a coughing player who can see this client is within 6 units.
    /// </summary>
    public const string sporesWarningText = "HEALTH RISK!\n\nAir filter overwhelmed by particulates";
    private List<Transform> particlesTempArray;
    /// <summary>
    /// Seeded with the map seed plus 12, a separate generator from growthRandom, so death rolls do
    /// not shift the growth sequence.
    /// </summary>
    private System.Random playerDeathChanceRandom;
    public GameObject crackDecal;
    public AudioClip[] healPlayerSFX;
    public float totalTimeSpentInPlants = 0f;
    private float growthBurstTimer;
    private bool inGrowthBurst = false;
    private float timeAtLastHealing = -20f;
    public AudioSource vinesInHeadAudio;
    public AudioClip[] vinesInHeadSFX;
    /// <summary>
    /// True only while this enemy has incremented the local player's isMovementHindered, so
    /// OnDisable gives that increment back once.
    /// </summary>
    private bool hinderingLocalPlayer;
    /// <summary>
    /// Reset to zero in OnDisable together with the poison override.
    /// </summary>
    private float setPoison = 0f;
    private float localPlayerImmunityTimer = 0f;
    private bool stoodInWeedsLastCheck = false;
    public ScanNodeProperties playerScanNode;
    public ScanNodeProperties bloomPrefab;
    public bool disableRedDeathFilter;
    public bool disableDeathRinging;
    public bool displayFeverDegreesInCelsius;

    public float healFactor = 8.6f;

    private float checkForCadaverTimer;
    private bool cadaverEliminated;
    private CadaverGrowthAI[] cachedCadaverCheck;
    public AnimationCurve infectionRateOnHealthCurve;
    public bool displayInfectionMessage;
    private bool infectionWarningDisplayed = false;
    public bool playInfectionSound;

    public AudioSource infectionSource;

    public AudioClip normalClip;

    public AudioClip severeClip;

    public bool severeInfectionDebuff;
    public bool doesSightDebuff;
    public bool doesHinderMovement;
    private float time = 0f;

    [Tooltip("If your 'usesVanillaSporesVFX' is set to true, this won't apply")]
    public GameObject replacementSporesVFX;

    [Tooltip("If your 'usesVanillaSporesVFX' is set to true, this won't apply")]
    public GameObject replacementPlayerSporesVFX;
    [Header("Doom.")]
    public GravelingGrowingArea areaOfEffect;

    public bool growPlantOnPlayerDeathSpot;
    /// <summary>
    /// Looked up once in Start.
    /// </summary>
    private RuntimeDungeon runtimeDungeon;
    private RoundManager roundManager;
    private float outsideInfectionChanceCache = 1f;
    private VehicleController vehicle;
    /// <summary>
    /// Time before which IsOnVehicle will not search for a vehicle again while none is cached.
    /// </summary>
    private float nextVehicleLookup;

    public bool useDifferentPlantsForInAndOut;

    private Vector3 mainEntrancePosition;
    private Vector3 mainEntrancePositionOut;

    /// <summary>
    /// Path from the outside main entrance to the ship floor; its corners are cached in
    /// mainOutToShipCorners only when the path is found.
    /// </summary>
    private NavMeshPath mainOutToShip;
    private Vector3[] mainOutToShipCorners;
    private NavMeshPath pointToMain;
    private Vector3[] pointToMainCorners;
    private NavMeshPath pointToMainInside;
    private Vector3[] pointToMainInsideCorners;
    private NavMeshHit navHit;
    public AnimationCurve pathDistanceMultiplierCurve;
    public AnimationCurve shipDistanceMultiplierCurve;
    public AnimationCurve treeDistanceMultiplierCurve;
    public AnimationCurve vainShroudDistanceMultiplierCurve;
    public AnimationCurve entranceDistanceMultiplierCurve;

    private float nextPathTry;

    private MoldSpreadManager moldManager;
    public int plantsKilled;
    public int plantsKilledOut;
    public int plantsKilledIn;

    private GiantBirdAI bigBird;
    private GiantKiwiAI bigKiwi;
    
    private Vector3 bigBirdNest;
    private bool birdNestSet = false;

    private Vector3 bigKiwiNest;
    private bool kiwiNestSet = false;

    public AnimationCurve birdNestDistanceMultiplierCurve;
    private float timeAtLastBirdLookup;
    public bool lookForBirdOnce;

    public bool useCustomVolumeForInfection;

    /// <summary>
    /// Made global with priority 37 in Start when assigned.
    /// </summary>
    public Volume volume;

    public float volumeTarget;

    private PlayerControllerB localPlayer;
    
    public Tag gigaTileTag;
    public Tag bigTileTag;
    public Tag normalTileTag;
    public Tag smallTileTag;

    public override void Start()
    {
        // Cached before the duplicate check, so it is set even on an instance that is about to be
        // removed.
        runtimeDungeon = FindObjectOfType<RuntimeDungeon>();
        // The volume is optional, so this setup runs only when one is assigned.
        if (volume != null)
        {
            volume.priority = 37f;
            volume.isGlobal = true;
        }

        plantsKilled = 0;
        plantsKilledIn = 0;
        plantsKilledOut = 0;

        sporeAmbienceSource.Stop();
        infectionWarningDisplayed = false;
        // The found count includes this instance, so more than one means another master exists;
        // any CadaverGrowthAI also blocks it. The blocked copy marks itself dead and busy in a
        // special animation, only the server destroys the networked object, and every client
        // returns before base.Start, so none of the setup below runs.
        if (FindObjectsByType<GravelingMasterAI>(FindObjectsSortMode.None).Length > 1 ||
            FindObjectsByType<CadaverGrowthAI>(FindObjectsSortMode.None).Length >= 1)
        {
            isEnemyDead = true;
            inSpecialAnimation = true;
            if (IsServer)
            {
                Destroy(gameObject);
            }

            return;
        }

        // The agent is warped onto the nav mesh before base.Start.
        if (!agent.isOnNavMesh)
        {
            agent.Warp(transform.position);
        }

        base.Start();

        localPlayer = GameNetworkManager.Instance.localPlayerController;
        
        // Keeps the agent's starting mask, because the All case below may replace agent.areaMask
        // with navmeshAreaMask.
        outdoorNavAreaMask = agent.areaMask;
        time = 0f;
        // Capacity set from TileCapacity so the list does not need to grow during play.
        particlesTempArray = new List<Transform>(TileCapacity);
        // One slot per player script, so a player's client id indexes the array directly.
        bloomEnemies = new GravelingBloomAI[StartOfRound.Instance.allPlayerScripts.Length];
        if (DebugEnemy)
        {
            Debug.Log(
                $"Graveling bloom growth ai spawning bloomEnemy array; Players length: {StartOfRound.Instance.allPlayerScripts.Length}; {bloomEnemies.Length}");
        }

        plantBatchers = gameObject.GetComponents<BatchAllMeshChildren>();
        // Example: with three batchers the table has 40 × 3 = 120 cells.
        moldPositions = new int[40, plantBatchers.Length];
        playerInfections = new PlayerInfection[StartOfRound.Instance.allPlayerScripts.Length];
        for (int index = 0; index < playerInfections.Length; index++)
        {
            playerInfections[index] = new PlayerInfection();
        }

        // Every cell starts at -1 so no slot reads as a valid plant index before a query fills it.
        for (int batcher = 0; batcher < plantBatchers.Length; batcher++)
        {
            for (int row = 0; row < moldPositions.GetLength(0); row++)
            {
                moldPositions[row, batcher] = -1;
            }
        }

        // The two seeds differ by one, so the generators give separate sequences that are still
        // identical across clients.
        growthRandom = new System.Random(StartOfRound.Instance.randomMapSeed + 11);
        playerDeathChanceRandom = new System.Random(StartOfRound.Instance.randomMapSeed + 12);

        // pathing
        mainOutToShip = new NavMeshPath();
        pointToMain = new NavMeshPath();
        // Interior needs only the inside main entrance and Exterior only the outside one; All
        // takes both and also a path from the outside entrance to the ship.
        switch (areaOfEffect)
        {
            case GravelingGrowingArea.Interior:
                mainEntrancePosition = RoundManager.FindMainEntrancePosition(true);
                break;
            case GravelingGrowingArea.Exterior:
                mainEntrancePositionOut = RoundManager.FindMainEntrancePosition(true, true);
                break;
            case GravelingGrowingArea.All:
                mainEntrancePosition = RoundManager.FindMainEntrancePosition(true);
                mainEntrancePositionOut = RoundManager.FindMainEntrancePosition(true, true);
                mainOutToShip = new NavMeshPath();
                
                RaycastHit shipPoint;
                // Casts from 5 units above the ship bounds' center down 10 units to find the
                // floor. That point is then snapped to the nav mesh within 3 units and used as the
                // end of the path.
                Physics.Raycast(StartOfRound.Instance.shipBounds.bounds.center + Vector3.up * 5,
                        Vector3.down, out shipPoint, 10f, 33025, QueryTriggerInteraction.Ignore);
                
                // If no path is found, the corners stay unset and the agent keeps its mask. On
                // success the corners are cached and the agent switches to navmeshAreaMask.
                if (!NavMesh.CalculatePath(mainEntrancePositionOut,
                        RoundManager.Instance.GetNavMeshPosition(shipPoint.point, default, 3f), 8665, mainOutToShip))
                {
                    SpectreMain.SpectreLog("Path from main out to ship could not be calculated.", LogType.Warn);
                }
                else
                {
                    mainOutToShipCorners = mainOutToShip.corners;
                    agent.areaMask = navmeshAreaMask;
                }
                
                break;
        }


        // The list is rebuilt from objects tagged Tree on each Start, so positions from an earlier
        // level do not remain.
        treeNodesPositions.Clear();
        GameObject[] trees = GameObject.FindGameObjectsWithTag("Tree");
        for (int i = 0; i < trees.Length; i++)
        {
            treeNodesPositions.Add(trees[i].transform.position);
        }
        
        // Only the owner picks a starting tile, and only when the growing area includes the
        // interior.
        if (base.IsOwner && areaOfEffect != GravelingGrowingArea.Exterior)
        {
            GetRandomTileToStart();
        }
    }

    /// <summary>
    /// Called by the game every frame. The owner grows a plant every GrowthInterval seconds, every
    /// peer checks its local player every InfectIntervalTime seconds, and the newest plant grows
    /// toward its size. A copy that Start refused does nothing.
    /// </summary>
    public override void Update()
    {
        base.Update();
        if (isEnemyDead)
        {
            return;
        }

        // Only the owner grows; the peers mirror each plant through SyncSpawnPlantRpc.
        if (IsOwner)
        {
            spreadInterval += Time.deltaTime;
            if (spreadInterval >= GrowthInterval)
            {
                spreadInterval = 0f;
                switch (areaOfEffect)
                {
                    case GravelingGrowingArea.Interior:
                        GrowPlantAnywhere(true, Vector3.zero);
                        break;
                    case GravelingGrowingArea.Exterior:
                        TryGrowOutdoors();
                        break;
                    case GravelingGrowingArea.All:
                        // With chanceOfSpawningInsideIfAll at 50, rolls 0 to 49 grow indoors.
                        if (growthRandom.Next(0, 100) < chanceOfSpawningInsideIfAll)
                        {
                            GrowPlantAnywhere(true, Vector3.zero);
                        }
                        else
                        {
                            TryGrowOutdoors();
                        }
                        break;
                }
            }
        }

        infectInterval += Time.deltaTime;
        if (infectInterval >= InfectIntervalTime)
        {
            infectInterval = 0f;
            InfectPlayers();
            // Only this peer knows how its local player's infection progresses, so it raises the
            // meter and tells the peers each time it passes another tenth. Example: speed 0.25, a
            // curve giving 1 at this health and an interval of 1 second add 0.25 a check, so the
            // meter goes 0.25, 0.5, 0.75, 1 and each of those four checks sends it once.
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            PlayerInfection localPlayerInfection = playerInfections[player.playerClientId];
            if (localPlayerInfection.infected)
            {
                float previousMeter = localPlayerInfection.infectionMeter;
                localPlayerInfection.infectionMeter = Mathf.Min(1f, previousMeter + InfectionSpeedMultiplier * infectionRateOnHealthCurve.Evaluate(player.health) * InfectIntervalTime);
                if (localPlayerInfection.infectionMeter > 0.55f)
                {
                    localPlayerInfection.bloomOnDeath = true;
                }
                if (Mathf.FloorToInt(localPlayerInfection.infectionMeter * 10f) > Mathf.FloorToInt(previousMeter * 10f))
                {
                    IncreaseBackFlowersRpc((int)player.playerClientId, localPlayerInfection.infectionMeter);
                }
            }
        }

        // The newest plant grows at its target size per GrowthInterval, so it reaches that size
        // within one interval, before the next plant would finish it at once. Example: a target
        // of 9.3 and an interval of 3 grow 3.1 a second.
        if (growingRecentPlant)
        {
            BatchAllMeshChildren batcher = plantBatchers[growingPlant.Item3];
            float size = Mathf.MoveTowards(batcher.GetSize(growingPlant.Item1, growingPlant.Item2), recentPlantSizeTarget, recentPlantSizeTarget / GrowthInterval * Time.deltaTime);
            batcher.SetSize(growingPlant.Item1, growingPlant.Item2, size);
            if (size == recentPlantSizeTarget)
            {
                growingRecentPlant = false;
            }
        }
    }

    /// <summary>
    /// Returns true when pos lies within margin of the closest point on the vehicle's bounds
    /// collider. Squared distances are compared, so the default margin of 1.5 gives a limit of
    /// 2.25. A point inside the collider is its own closest point and counts as on the vehicle. The
    /// result is false when there is no vehicle or its collider is missing or disabled.
    /// </summary>
    private bool IsOnVehicle(Vector3 pos, float margin = 1.5f)
    {
        // The scene search runs at most once every 5 seconds while no vehicle is cached; once one
        // is found, it is reused.
        if (vehicle == null && Time.time >= nextVehicleLookup)
        {
            nextVehicleLookup = Time.time + 5f;
            vehicle = FindObjectOfType<VehicleController>();
        }

        if (vehicle == null || vehicle.boundsCollider == null || !vehicle.boundsCollider.enabled)
            return false;

        Vector3 closest = vehicle.boundsCollider.ClosestPoint(pos);
        return (closest - pos).sqrMagnitude <= margin * margin;
    }

    /// <summary>
    /// Must stay paired with OnDisable, which removes the same two listeners.
    /// </summary>
    public void OnEnable()
    {
        StartOfRound.Instance.LocalPlayerTalkEvent.AddListener(OnLocalPlayerTalk);
        StartOfRound.Instance.LocalPlayerDieEvent.AddListener(OnLocalPlayerDie);

      
        // RoundManager is cached here, so it is available before Start runs.
        roundManager = RoundManager.Instance;
    }

    /// <summary>
    /// Undoes the local player effects this enemy applied, so a disabled enemy does not leave the
    /// player slowed or poisoned.
    /// </summary>
    public void OnDisable()
    {
        StartOfRound.Instance.LocalPlayerTalkEvent.RemoveListener(OnLocalPlayerTalk);
        StartOfRound.Instance.LocalPlayerDieEvent.RemoveListener(OnLocalPlayerDie);
        // The shared counter is decremented only if this enemy had raised it, so other sources of
        // hindrance keep their counts.
        if (hinderingLocalPlayer)
        {
            hinderingLocalPlayer = false;
            GameNetworkManager.Instance.localPlayerController.isMovementHindered--;
            playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId]
                .hinderingPlayerMovement = false;
        }

        setPoison = 0f;
        if (GameNetworkManager.Instance.localPlayerController.overridePoisonValue)
        {
            GameNetworkManager.Instance.localPlayerController.overridePoisonValue = false;
        }

    }

    /// <summary>
    /// Each list entry is null-checked because a spawned object may already have been destroyed by
    /// the time this runs. The lists themselves are not cleared, and base.OnDestroy runs last,
    /// after all the spawned objects are removed.
    /// </summary>
    public override void OnDestroy()
    {
        if (outdoorScanNodes.Count > 0)
        {
            for (int i = 0; i < outdoorScanNodes.Count; i++)
            {
                if (outdoorScanNodes[i] != null)
                {
                    Destroy(outdoorScanNodes[i].gameObject);
                }
            }
            if (DebugEnemy)
            {
                SpectreMain.SpectreLog("outdoorScanNodes cleaned up");
            }
        }

        if (outdoorDecals.Count > 0)
        {
            for (int i = 0; i < outdoorDecals.Count; i++)
            {
                if (outdoorDecals[i] != null)
                {
                    Destroy(outdoorDecals[i].gameObject);
                }
            }
            if (DebugEnemy)
            {
                SpectreMain.SpectreLog("outdoorDecals cleaned up");
            }
        }

        if (outdoorSpore.Count > 0)
        {
            for (int i = 0; i < outdoorSpore.Count; i++)
            {
                if (outdoorSpore[i] != null)
                {
                    Destroy(outdoorSpore[i].gameObject);
                }
            }
            if (DebugEnemy)
            {
                SpectreMain.SpectreLog("outdoorSpore cleaned up");
            }
        }

        if (indoorSpores.Count > 0)
        {
            for (int i = 0; i < indoorSpores.Count; i++)
            {
                if (indoorSpores[i] != null)
                {
                    Destroy(indoorSpores[i].gameObject);
                }
            }
            if (DebugEnemy)
            {
                SpectreMain.SpectreLog("indoorSpores cleaned up");
            }
        }

        if (indoorDecals.Count > 0)
        {
            for (int i = 0; i < indoorDecals.Count; i++)
            {
                if (indoorDecals[i] != null)
                {
                    Destroy(indoorDecals[i].gameObject);
                }
            }
            if (DebugEnemy)
            {
                SpectreMain.SpectreLog("indoorDecals cleaned up");
            }
        }

        if (indoorScanNodes.Count > 0)
        {
            for (int i = 0; i < indoorScanNodes.Count; i++)
            {
                if (indoorScanNodes[i] != null)
                {
                    Destroy(indoorScanNodes[i].gameObject);
                }
            }
            if (DebugEnemy)
            {
                SpectreMain.SpectreLog("indoorScanNodes cleaned up");
            }
        }

        if (indoorContainers.Count > 0)
        {
            for (int i = 0; i < indoorContainers.Count; i++)
            {
                if (indoorContainers[i] != null)
                {
                    Destroy(indoorContainers[i].gameObject);
                }
            }
            if (DebugEnemy)
            {
                SpectreMain.SpectreLog("indoorContainers cleaned up");
            }
        }

        base.OnDestroy();
    }

    /// <summary>
    /// Runs when the local player dies and decides whether a bloom bursts from them. It rejects, in
    /// order: the listed death animations, deaths with a waiting enemy whose type name is one of
    /// the three checked here, and infections that fail the roll. It also rejects deaths with no
    /// nav mesh nearby.
    /// </summary>
    public void OnLocalPlayerDie(PlayerControllerB player, int deathAnimation)
    {
        switch (deathAnimation)
        {
            case 9:
            case 7:
            case -1:
                if (DebugEnemy)
                {
                    Debug.Log(
                        $"Cadaver growth: Unable to burst from dying player '{player.playerUsername}'. Reason A (incompatible cause of death). Time:{TimeOfDay.Instance.normalizedTimeOfDay} ");
                }

                return;
        }

        // Death animation 200 skips this check, as does a death with no waiting enemy or no enemy
        // type.
        if (deathAnimation != 200 && player != null && player.enemyWaitingForBodyRagdoll != null && player.enemyWaitingForBodyRagdoll.enemyType != null)
        {
            if (player.enemyWaitingForBodyRagdoll.enemyType.enemyName == "MouthDog" ||
                player.enemyWaitingForBodyRagdoll.enemyType.enemyName == "Rattle Rat" || player.enemyWaitingForBodyRagdoll.enemyType.enemyName == "Arctic Ravager")
            {
                if (DebugEnemy)
                {
                    Debug.Log(
                        $"Cadaver growth: Unable to burst from dying player '{player.playerUsername}'. Reason B (eyeless dog/rattle rat). Time:{TimeOfDay.Instance.normalizedTimeOfDay} ");
                }

                return;
            }
        }

        // An uninfected player never bursts. An infected player with bloomOnDeath always bursts.
        // Otherwise the burst needs a roll no higher than infectionMeter + 0.15: a meter of 0.5
        // gives 0.65, so a roll of 0.7 rejects and 0.6 bursts, and a meter of 0.85 or more always
        // passes. The roll is drawn only in that last case.
        if ((!playerInfections[player.playerClientId].infected || (!playerInfections[player.playerClientId].bloomOnDeath && playerInfections[player.playerClientId].infectionMeter + 0.15f < playerDeathChanceRandom.NextDouble())))
        {
            if (DebugEnemy)
            {
                Debug.Log(
                    $"Cadaver growth: Unable to burst from dying player '{player.playerUsername}'. Reason C (infection not progressed enough). Time:{TimeOfDay.Instance.normalizedTimeOfDay} ");
            }

            return;
        }

        // Falls back to the player's own position when nothing is hit within 10 units below.
        Vector3 position = player.transform.position;
        RaycastHit hit;
        if (Physics.Raycast(player.transform.position, Vector3.down, out hit, 10f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            if (DebugEnemy)
            {
                Debug.Log(
                    $"Cadaver growth: Burst on player death found raycast to ground. player position: {player.transform.position}; rayhit position: {hit.point}; Time:{TimeOfDay.Instance.normalizedTimeOfDay} ");
            }

            position = hit.point;
        }

        // The result must come from the nav mesh within 10 units using agentMask, otherwise the
        // death is rejected here.
        position = RoundManager.Instance.GetNavMeshPosition(position, default, 10f, agentMask);
        if (!RoundManager.Instance.GotNavMeshPositionResult)
        {
            if (DebugEnemy)
            {
                Debug.Log(
                    $"Cadaver growth: Unable to burst from dying player '{player.playerUsername}' Reason D (no navmesh position result). player position: {player.transform.position}; Time:{TimeOfDay.Instance.normalizedTimeOfDay} ");
            }

            return;
        }
        // Optional plant at the death spot. Exterior casts from 1 unit above the player down 11
        // units and grows outdoors at the hit point. All grows inside through the interior path
        // when the player was in the factory, otherwise it uses the same outdoor cast. Interior
        // grows nothing here.
        if(growPlantOnPlayerDeathSpot)
        {
        if (areaOfEffect == GravelingGrowingArea.Exterior)
        {
                Ray ray = new Ray(player.transform.position + Vector3.up * 1,
                Vector3.down * 11);
            RaycastHit rayHit;
                Physics.Raycast(ray, out rayHit, 11);
            GrowPlantAnywhere(false, rayHit.point);
        }else if(areaOfEffect == GravelingGrowingArea.All)
        {
            if (player.isInsideFactory)
            {
                        GrowPlantAnywhere(true, Vector3.zero);
            }
            else
            {
                    Ray ray = new Ray(player.transform.position + Vector3.up * 1,
                    Vector3.down * 11);
                    RaycastHit rayHit;
                    Physics.Raycast(ray, out rayHit, 11);
                    GrowPlantAnywhere(false, rayHit.point);
            }
        }
        }
        

        // The record is cleared and the count lowered before the burst, so the dead player no
        // longer counts as infected.
        playerInfections[player.playerClientId].infected = false;
        numberOfInfected--;
        // The burst plays locally, then the RPC sends the local player's id, position and rotation
        // so other clients play it as well.
        BurstFromPlayer(player, player.transform.position, player.transform.eulerAngles);
        SyncBurstFromPlayerRpc((int)GameNetworkManager.Instance.localPlayerController.playerClientId, player.transform.position, player.transform.eulerAngles);
    }


    /// <summary>
    /// Bursts the bloom from a dead player on this peer: only the server spawns the bloom enemy,
    /// at the death position and rotation, and every peer plays the bloom music there.
    /// </summary>
    private void BurstFromPlayer(PlayerControllerB player, Vector3 position, Vector3 eulerAngles)
    {
        if (IsServer)
        {
            GameObject bloom = Instantiate(bloomEnemyPrefab, position, Quaternion.Euler(eulerAngles), null);
            bloomEnemies[player.playerClientId] = bloom.GetComponent<GravelingBloomAI>();
        }
        bloomMusic.transform.position = position;
        bloomMusic.Play();
        timeLastMusicPlayed = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Runs on every peer except the dying player's, which has already cleared the record and
    /// burst itself in OnLocalPlayerDie.
    /// </summary>
    [Rpc(SendTo.NotMe, RequireOwnership = false)]
    public void SyncBurstFromPlayerRpc(int playerId, Vector3 position, Vector3 eulerAngles)
    {
        playerInfections[playerId].infected = false;
        numberOfInfected--;
        BurstFromPlayer(StartOfRound.Instance.allPlayerScripts[playerId], position, eulerAngles);
    }

    /// <summary>
    /// Coughs spores from the local player when they speak while infected. It needs both prefabs
    /// and a meter above 0.6, then either a player already emitting spores or a 1% roll: Range(0,
    /// 1000) gives 0 to 999, and only 0 to 9 pass.
    /// </summary>
    public void OnLocalPlayerTalk(float loudness)
    {
        // A player who is not controlled, such as a dead one, cannot cough.
        if(!GameNetworkManager.Instance.localPlayerController.isPlayerControlled) { return; }
        PlayerInfection localPlayerInfection =
            playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId];
        
        if (DebugEnemy)
        {
            Debug.Log($"On local player talk!");
        }
        if (localPlayerInfection.infected)
        {
            if (DebugEnemy)
            {
                Debug.Log(
                    $"On local player talk! B ; {localPlayerInfection.infectionMeter} ; {localPlayerInfection.emittingSpores}");
            }

            if (faceSporesPrefab != null && gravelingSporesParticle != null &&
                localPlayerInfection.infectionMeter > 0.6f)
            {
                if (localPlayerInfection.emittingSpores || Random.Range(0, 1000) < 10)
                {
                    if (DebugEnemy)
                    {
                        Debug.Log(
                            $"On local player talk! C {localPlayerInfection.backFlowers == null}; {localPlayerInfection.faceSpores == null}");
                    }

                    // Both the back flowers and the face spore effect must already exist for this
                    // player; otherwise the cough is skipped and nothing is sent.
                    if (localPlayerInfection.backFlowers != null && localPlayerInfection.faceSpores != null)
                    {
                        // Lerp clamps loudness to 0–1, so a loudness of 0.5 gives 535 particles.
                        localPlayerInfection.faceSpores.SetFloat("BurstAmount",
                            Mathf.Lerp(370, 700, loudness));
                        // The local view uses a smaller output than the 0.45 that other clients
                        // use.
                        localPlayerInfection.faceSporesOutput = 0.16f;
                        // Placed 0.25 units in front of the camera so the burst appears just ahead
                        // of the player's view.
                        localPlayerInfection.faceSpores.transform.position =
                            GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform.position +
                            GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform.forward * 0.25f;
                        if (DebugEnemy)
                        {
                            Debug.Log(
                                $"Face spore object position: {GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform.position}; {GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform.position + GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform.forward * 0.25f}");
                        }

                        localPlayerInfection.faceSpores.transform.rotation =
                            GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform.rotation;
                        localPlayerInfection.faceSpores.Play();

                        CoughSporesRpc(loudness, (int)GameNetworkManager.Instance.localPlayerController.playerClientId);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Runs on every client except the coughing one. It replays a larger burst at the coughing
    /// player's head, then gives this client's own local player a chance to be infected when the
    /// cougher is facing them.
    /// </summary>
    [Rpc(SendTo.NotMe, RequireOwnership = false)]
    public void CoughSporesRpc(float loudness, int playerId)
    {
        PlayerInfection localPlayerInfection = playerInfections[playerId];
        
        // Loudness 0.5 gives 1085 particles, about twice the local burst.
        localPlayerInfection.faceSpores.SetFloat("BurstAmount",
            Mathf.Lerp(870, 1300, loudness));
        localPlayerInfection.faceSporesOutput = 0.45f;
        localPlayerInfection.faceSpores.transform.position =
            StartOfRound.Instance.allPlayerScripts[playerId].bodyParts[0].position + StartOfRound.Instance.allPlayerScripts[playerId].bodyParts[0].transform.forward * 0.15f;
        localPlayerInfection.faceSpores.transform.rotation =
            StartOfRound.Instance.allPlayerScripts[playerId].bodyParts[0].transform.rotation;
        localPlayerInfection.faceSpores.Play();

        // The coughing player must see this client's camera within 12 units and at an angle under
        // 30 degrees; otherwise there is no warning and no infection roll.
        if (StartOfRound.Instance.allPlayerScripts[playerId].LineOfSightToPositionAngle(GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform.position, 12, 0f, -1) < 30)
        {
            float distance = Vector3.Distance(GameNetworkManager.Instance.localPlayerController.transform.position,
                StartOfRound.Instance.allPlayerScripts[playerId].transform.position);

            if (distance < 6)
            {
                HUDManager.Instance.DisplayStatusEffect(sporesWarningText);
            }

            // The chance is per mille, falling with squared distance. At distance 0 the threshold
            // is 50, so 5%. At distance 3 it is 50 − 49 × 0.15 = 42.65, so rolls 0 to 42 pass,
            // about 4.3%. Beyond about 7.75 units only a roll of 0 passes, 0.1%.
            if (Random.Range(0, 1000) < Mathf.Lerp(50, 1, Mathf.Clamp((distance * distance) / 60, 0, 1)))
            {
                bool severe = false;
                if (Random.Range(0, 100) < 70)
                {
                    severe = true;
                }

                // Severe infection is 70%, and severe always blooms, so a mild one blooms 40% of
                // the time: overall 0.7 + 0.3 × 0.4 = 82%.
                bool bloom = severe || Random.Range(0, 100) < 40;
                // The infection is applied here first, then the RPC sends the same severe and
                // bloom flags to the other clients.
                InfectPlayer(GameNetworkManager.Instance.localPlayerController, severe, bloom);
                InfectPlayerRpc((int)GameNetworkManager.Instance.localPlayerController.playerClientId, severe, bloom);
            }
        }
    }


    /// <summary>
    /// Returns true when any batcher has a plant within radius of position; the distance test is
    /// squared and inclusive. When fillArray is set, each match's index in batchedPositions is
    /// written down that batcher's column of moldPositions, one row per match.
    /// </summary>
    public bool GetAllPlantPositionsInRadius(Vector3 position, float radius, bool fillArray = false)
    {
        bool boolToReturn = false;

        // Holds one row counter per batcher; each counter is both the next row to write and the
        // number of matches found.
        int[] addToArrayIndex = new int[plantBatchers.Length];
        
        if (DebugEnemy)
        {
            Debug.Log($"Checking nearby graveling plant positions to position {position}");
        }

        int arrayLength = moldPositions.GetLength(0);

        for (int batcher = 0; batcher < plantBatchers.Length; batcher++)
        {
            List<Vector3> batchedPositions = plantBatchers[batcher].batchedPositions;
            if (DebugEnemy)
            {
                Debug.Log($"Checking plant type {batcher}");
            }

            for (int position2 = 0; position2 < batchedPositions.Count; position2++)
            {
                if ((batchedPositions[position2] - position).sqrMagnitude <= radius * radius)
                {
                    if (DebugEnemy)
                    {
                        Debug.Log(
                            $"Got nearby cadaver plant at index {position2}, position {batchedPositions[position2]}; addToArrayIndex: {addToArrayIndex[batcher]}");
                    }

                    boolToReturn = true;
                    if (fillArray)
                    {
                        // The counter is the next free row in this batcher's column.
                        moldPositions[addToArrayIndex[batcher], batcher] = position2;

                        addToArrayIndex[batcher]++;

                        if (addToArrayIndex[batcher] >= arrayLength)
                        {
                            // A column holds 40 rows, so its further matches are skipped; later
                            // batchers are still scanned and every column is reset below.
                            break;
                        }
                    }
                    else
                    {
                        // Without fillArray the counter only counts matches, with no row limit.
                        addToArrayIndex[batcher]++;
                    }
                }
            }
        }
        
        
        
        // Clears each column from its match count to row 40. Example: three matches for batcher 0
        // leave rows 0–2 holding indices and rows 3–39 set to -1.
        if(fillArray)
        {
            for(int batcher = 0; batcher < plantBatchers.Length; batcher++)
            {
                if (DebugEnemy)
                {
                    Debug.Log($"batcher #{batcher}; addToArrayIndex: {addToArrayIndex[batcher]}");
                }
                   
                for (int i = addToArrayIndex[batcher]; i < arrayLength; i++)
                {
                   
                    if (DebugEnemy)
                    {
                        Debug.Log($"setting to -1: ({i}, {batcher})");
                    }

                    moldPositions[i, batcher] = -1;
                }
            }
        }
        return boolToReturn;
    }
}
