// Stands in for the game's part as host: a small level as the game would generate it (a DunGen
// dungeon of five tiles joined by doorways, the main entrance inside and outside, the ship, tagged
// ground, navmesh boxes, trees, outside AI nodes, two players of which one is local, and the
// singletons), and the enemy built as the game loads it from its prefab, all art blank. The tests and
// the example share it; each Build forgets the previous scene, so one process can play one peer after
// another.
using System.Collections.Generic;
using DunGen;
using DunGen.Tags;
using GameNetcodeStuff;
using Spectre.Enemy;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.VFX;

namespace Spectre.Host
{
    public class Level
    {
        // Ground and floors sit on layer 3, the one bit of the enemy's growthMask (8), so the surface
        // tag checks see them; the ship floor is on layer 8, which Start's ship ray (33025) hits.
        public const int GroundLayer = 3;
        public const int ShipLayer = 8;
        public const int CollidersAndRoomMask = (1 << 0) | (1 << GroundLayer) | (1 << ShipLayer);
        public const float DungeonFloorY = -100f;

        public static readonly Tag RoomTag = new Tag(1, "Room");
        public static readonly Tag TunnelTag = new Tag(2, "Tunnel");
        public static readonly Tag CaveTag = new Tag(3, "Cave");

        public GravelingMasterAI enemy;
        public PlayerControllerB localPlayer;
        public PlayerControllerB remotePlayer;
        public PlayerControllerB[] players;
        // T0 entrance hall, T1 corridor, T2 room with an AINode, T3 last room of the main path, T4 a
        // side room off T2.
        public List<Tile> tiles = new List<Tile>();
        public Dungeon dungeon;
        public GameObject mapPropsContainer;
        public Vector3 outsideEntrance = new Vector3(0f, 0f, 60f);
        public Vector3 shipCenter = new Vector3(0f, 0f, -80f);

        public List<RpcMessage> Outbox => NetworkManager.Singleton.Outbox;

        /// <summary>
        /// Builds the level on a fresh scene for the peer that hosts (the server, owning the enemy,
        /// local player 0) or for the client (local player 1), and spawns the enemy; startEnemy lets
        /// the game call OnEnable, then Start.
        /// </summary>
        public static Level Build(GravelingGrowingArea area, int mapSeed, bool host = true, bool startEnemy = true)
        {
            Object.ClearScene();
            NavMesh.Clear();
            Time.Reset();
            Debug.logs.Clear();
            Random.InitState(mapSeed);

            Level level = new Level();
            NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            NetworkManager.Singleton = network;
            network.IsServer = host;
            network.IsHost = host;
            network.LocalClientId = host ? 0UL : 1UL;

            level.mapPropsContainer = new GameObject("MapPropsContainer");
            level.BuildPlayers(host);
            level.BuildDungeon();
            level.BuildOutside(mapSeed);
            level.enemy = level.SpawnEnemy(area);
            if (startEnemy)
            {
                level.StartEnemy(level.enemy);
            }
            return level;
        }

        private void BuildPlayers(bool host)
        {
            players = new PlayerControllerB[2];
            for (int i = 0; i < players.Length; i++)
            {
                GameObject body = new GameObject("Player" + i);
                body.transform.position = new Vector3(10f + 2f * i, 0f, 40f);
                PlayerControllerB player = body.AddComponent<PlayerControllerB>();
                player.playerClientId = (ulong)i;
                player.playerUsername = "Player" + i;
                GameObject camera = new GameObject("Camera");
                camera.transform.SetParent(body.transform, false);
                camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                player.gameplayCamera = camera.AddComponent<Camera>();
                GameObject head = new GameObject("Head");
                head.transform.SetParent(body.transform, false);
                head.transform.localPosition = new Vector3(0f, 1.5f, 0f);
                player.bodyParts = new[] { head.transform };
                players[i] = player;
            }
            localPlayer = players[host ? 0 : 1];
            remotePlayer = players[host ? 1 : 0];

            StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            StartOfRound.Instance = round;
            round.allPlayerScripts = players;
            round.collidersAndRoomMaskAndDefault = CollidersAndRoomMask;
            round.livingPlayers = 2;
            round.connectedPlayersAmount = 1;
            GameNetworkManager gameNetwork = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            GameNetworkManager.Instance = gameNetwork;
            gameNetwork.localPlayerController = localPlayer;
            HUDManager.Instance = new GameObject("HUDManager").AddComponent<HUDManager>();
            TimeOfDay.Instance = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        }

        private void BuildDungeon()
        {
            RoundManager roundManager = new GameObject("RoundManager").AddComponent<RoundManager>();
            RoundManager.Instance = roundManager;
            roundManager.mapPropsContainer = mapPropsContainer;
            roundManager.currentDungeonType = 1;

            RuntimeDungeon runtimeDungeon = new GameObject("Dungeon").AddComponent<RuntimeDungeon>();
            roundManager.dungeonGenerator = runtimeDungeon;
            dungeon = runtimeDungeon.gameObject.AddComponent<Dungeon>();
            runtimeDungeon.Generator = new DungeonGenerator();
            runtimeDungeon.Generator.CurrentDungeon = dungeon;

            tiles.Add(MakeTile("EntranceHall", new Vector3(0f, 0f, 0f), "Concrete"));
            tiles.Add(MakeTile("Corridor", new Vector3(20f, 0f, 0f), "Metal", TunnelTag));
            tiles.Add(MakeTile("Storage", new Vector3(40f, 0f, 0f), "Concrete", RoomTag));
            tiles.Add(MakeTile("Office", new Vector3(60f, 0f, 0f), "Tiles", RoomTag));
            tiles.Add(MakeTile("Closet", new Vector3(40f, 0f, 20f), "Carpet", RoomTag));
            Connect(tiles[0], tiles[1]);
            Connect(tiles[1], tiles[2]);
            Connect(tiles[2], tiles[3]);
            Connect(tiles[2], tiles[4]);
            GameObject aiNode = new GameObject("AINode");
            aiNode.tag = "AINode";
            aiNode.transform.SetParent(tiles[2].transform, false);
            aiNode.transform.position = new Vector3(43f, DungeonFloorY, 2f);
            dungeon.AllTiles = new List<Tile>(tiles);
            dungeon.MainPathTiles = tiles.GetRange(0, 4);

            MakeEntrance("MainEntranceInside", new Vector3(-8f, DungeonFloorY, 0f), new Vector3(-6f, DungeonFloorY, 0f), false);
        }

        private Tile MakeTile(string tileName, Vector3 offset, string floorTag, params Tag[] tags)
        {
            // Tiles are 20 wide and 8 high, their floors at DungeonFloorY, side by side along x.
            Vector3 center = new Vector3(offset.x, DungeonFloorY + 4f, offset.z);
            GameObject tileObject = new GameObject(tileName);
            tileObject.transform.position = new Vector3(offset.x, DungeonFloorY, offset.z);
            Tile tile = tileObject.AddComponent<Tile>();
            tile.Bounds = new Bounds(center, new Vector3(20f, 8f, 20f));
            tile.Tags = new TagContainer();
            tile.Tags.Tags.AddRange(tags);
            GameObject floor = MakeGround(tileName + "Floor", new Vector3(offset.x, DungeonFloorY, offset.z), new Vector3(20f, 1f, 20f), floorTag);
            floor.transform.SetParent(tileObject.transform, true);
            NavMesh.AddWalkableBox(new Bounds(new Vector3(offset.x, DungeonFloorY, offset.z), new Vector3(20f, 0f, 20f)));
            return tile;
        }

        private static void Connect(Tile a, Tile b)
        {
            Vector3 between = (a.Bounds.center + b.Bounds.center) / 2f;
            between.y = DungeonFloorY;
            Doorway doorA = MakeDoorway(a, between);
            Doorway doorB = MakeDoorway(b, between);
            doorA.ConnectedDoorway = doorB;
            doorB.ConnectedDoorway = doorA;
        }

        private static Doorway MakeDoorway(Tile tile, Vector3 position)
        {
            GameObject doorObject = new GameObject("Doorway");
            doorObject.transform.SetParent(tile.transform, false);
            doorObject.transform.position = position;
            Doorway doorway = doorObject.AddComponent<Doorway>();
            doorway.Tile = tile;
            tile.UsedDoorways.Add(doorway);
            return doorway;
        }

        /// <summary>
        /// A box collider whose top face lies at top.y, tagged with its surface, on the ground layer.
        /// </summary>
        public static GameObject MakeGround(string groundName, Vector3 top, Vector3 size, string surfaceTag)
        {
            GameObject ground = new GameObject(groundName);
            ground.tag = surfaceTag;
            ground.layer = GroundLayer;
            ground.transform.position = top - new Vector3(0f, size.y / 2f, 0f);
            ground.AddComponent<BoxCollider>().size = size;
            return ground;
        }

        private static void MakeEntrance(string entranceName, Vector3 position, Vector3 point, bool outside)
        {
            GameObject entranceObject = new GameObject(entranceName);
            entranceObject.transform.position = position;
            EntranceTeleport entrance = entranceObject.AddComponent<EntranceTeleport>();
            entrance.entranceId = 0;
            entrance.isEntranceToBuilding = outside;
            GameObject pointObject = new GameObject("EntrancePoint");
            pointObject.transform.SetParent(entranceObject.transform, false);
            pointObject.transform.position = point;
            entrance.entrancePoint = pointObject.transform;
        }

        private void BuildOutside(int mapSeed)
        {
            StartOfRound.Instance.randomMapSeed = mapSeed;
            MakeGround("Ground", Vector3.zero, new Vector3(300f, 1f, 300f), "Grass");
            NavMesh.AddWalkableBox(new Bounds(Vector3.zero, new Vector3(300f, 0f, 300f)));
            MakeEntrance("MainEntranceOutside", outsideEntrance, outsideEntrance + new Vector3(0f, 0f, -2f), true);

            // The ship's floor stands half a unit above the ground; shipBounds is the trigger around it.
            GameObject shipFloor = MakeGround("ShipFloor", shipCenter + new Vector3(0f, 0.5f, 0f), new Vector3(16f, 1f, 8f), "Metal");
            shipFloor.layer = ShipLayer;
            NavMesh.AddWalkableBox(new Bounds(shipCenter + new Vector3(0f, 0.5f, 0f), new Vector3(16f, 0f, 8f)));
            GameObject shipBounds = new GameObject("ShipBounds");
            shipBounds.transform.position = shipCenter + new Vector3(0f, 3f, 0f);
            BoxCollider shipCollider = shipBounds.AddComponent<BoxCollider>();
            shipCollider.size = new Vector3(16f, 6f, 8f);
            shipCollider.isTrigger = true;
            StartOfRound.Instance.shipBounds = shipCollider;

            Vector3[] treePositions = { new Vector3(40f, 0f, 30f), new Vector3(45f, 0f, 35f), new Vector3(-40f, 0f, -20f), new Vector3(-45f, 0f, -30f) };
            foreach (Vector3 position in treePositions)
            {
                GameObject tree = new GameObject("Tree");
                tree.tag = "Tree";
                tree.transform.position = position;
            }
            Vector3[] nodePositions = { new Vector3(40f, 0f, 20f), new Vector3(-40f, 0f, -20f), new Vector3(40f, 0f, -30f), new Vector3(-40f, 0f, 30f) };
            RoundManager.Instance.outsideAINodes = new GameObject[nodePositions.Length];
            for (int i = 0; i < nodePositions.Length; i++)
            {
                GameObject node = new GameObject("OutsideAINode");
                node.tag = "OutsideAINode";
                node.transform.position = nodePositions[i];
                RoundManager.Instance.outsideAINodes[i] = node;
            }
        }

        private static GameObject Prefab(string prefabName)
        {
            GameObject prefab = new GameObject(prefabName);
            prefab.isPrefab = true;
            return prefab;
        }

        private static AudioSource Audio(GameObject owner, string audioName)
        {
            GameObject audioObject = new GameObject(audioName);
            audioObject.transform.SetParent(owner.transform, false);
            return audioObject.AddComponent<AudioSource>();
        }

        private static AnimationCurve Curve(params float[] timesAndValues)
        {
            AnimationCurve curve = new AnimationCurve();
            for (int i = 0; i + 1 < timesAndValues.Length; i += 2)
            {
                curve.AddKey(timesAndValues[i], timesAndValues[i + 1]);
            }
            return curve;
        }

        /// <summary>
        /// The enemy as the game loads it from its prefab: a NavMeshAgent, one BatchAllMeshChildren
        /// per plant prefab and GravelingMasterAI with its prefabs, audio sources, tags and curves.
        /// It is owned by the host's client (0).
        /// </summary>
        public GravelingMasterAI SpawnEnemy(GravelingGrowingArea area)
        {
            GameObject enemyObject = new GameObject("GravelingMaster");
            enemyObject.transform.position = new Vector3(30f, 0f, 0f);
            NavMeshAgent agent = enemyObject.AddComponent<NavMeshAgent>();
            agent.areaMask = NavMesh.AllAreas;
            GameObject[] plants = new GameObject[3];
            for (int i = 0; i < plants.Length; i++)
            {
                plants[i] = Prefab("Plant" + i);
                plants[i].AddComponent<MeshFilter>();
                plants[i].AddComponent<MeshRenderer>();
                enemyObject.AddComponent<BatchAllMeshChildren>();
            }
            GravelingMasterAI master = enemyObject.AddComponent<GravelingMasterAI>();
            master.OwnerClientId = 0UL;
            master.agent = agent;
            master.enemyType = new EnemyType { enemyName = "GravelingMaster" };
            master.areaOfEffect = area;
            master.plantPrefabs = plants;
            master.gravelingSporesParticle = Prefab("Spores");
            master.gravelingSporesParticle.AddComponent<VisualEffect>();
            master.scanNodePrefab = Prefab("ScanNode");
            master.scanNodePrefab.AddComponent<ScanNodeProperties>();
            master.crackDecal = Prefab("CrackDecal");
            master.faceSporesPrefab = Prefab("FaceSpores");
            master.faceSporesPrefab.AddComponent<VisualEffect>();
            master.backFlowersPrefab = Prefab("BackFlowers");
            for (int i = 0; i < 6; i++)
            {
                GameObject flower = new GameObject("Flower" + i);
                flower.transform.SetParent(master.backFlowersPrefab.transform, false);
                flower.AddComponent<MeshFilter>();
                flower.AddComponent<MeshRenderer>().enabled = false;
            }
            master.bloomEnemyPrefab = Prefab("GravelingBloom");
            master.bloomEnemyPrefab.AddComponent<NavMeshAgent>();
            master.bloomEnemyPrefab.AddComponent<GravelingBloomAI>();
            master.destroyPlantParticle = Prefab("DestroyPlantParticle");
            master.plantAudio = Audio(enemyObject, "PlantAudio");
            master.destroyAudio = Audio(enemyObject, "DestroyAudio");
            master.sporeAmbienceSource = Audio(enemyObject, "SporeAmbience");
            master.bloomMusic = Audio(enemyObject, "BloomMusic");
            master.vinesInHeadAudio = Audio(enemyObject, "VinesInHead");
            master.infectionSource = Audio(enemyObject, "Infection");
            master.RoomTileTag = RoomTag;
            master.TunnelTileTag = TunnelTag;
            master.CaveTileTag = CaveTag;
            master.smallTileTag = new Tag(4, "Small");
            master.normalTileTag = new Tag(5, "Normal");
            master.bigTileTag = new Tag(6, "Big");
            master.gigaTileTag = new Tag(7, "Giga");
            // Squared distance over 100 on each curve's time axis: 0.36 is 6 units, 4 is 20.
            master.treeDistanceMultiplierCurve = Curve(0f, 1.5f, 1f, 1.2f, 9f, 1f);
            master.entranceDistanceMultiplierCurve = Curve(0f, 0f, 1f, 1f);
            master.shipDistanceMultiplierCurve = Curve(0f, 0f, 4f, 1f);
            master.pathDistanceMultiplierCurve = Curve(0f, 0f, 0.36f, 1f);
            master.vainShroudDistanceMultiplierCurve = Curve(0f, 0f, 0.09f, 1f);
            master.birdNestDistanceMultiplierCurve = Curve(0f, 0f, 16f, 1f);
            master.growthIntervalCurveOverDay = Curve(0f, 1f);
            master.infectionRateOnHealthCurve = Curve(0f, 2f, 100f, 1f);
            master.chanceToInfectBasedOnHealth = Curve(0f, 1.5f, 100f, 1f);
            master.fearInfectMultiplier = Curve(0f, 1f, 1f, 1.2f);
            master.playerWeightInfectMultiplierCurve = Curve(1f, 1f, 2f, 1.3f);
            master.outsideDaytimeInfectionCurve = Curve(0f, 1f);
            return master;
        }

        /// <summary>
        /// What the game does with a spawned enemy: OnEnable, then Start.
        /// </summary>
        public void StartEnemy(GravelingMasterAI master)
        {
            master.OnEnable();
            master.Start();
        }

        /// <summary>
        /// Runs the game's frames for the given time: Time moves on, then the enemy's Update.
        /// </summary>
        public void RunFrames(float seconds, float deltaTime = 0.1f)
        {
            for (float elapsed = 0f; elapsed < seconds - deltaTime / 2f; elapsed += deltaTime)
            {
                Time.Advance(deltaTime);
                if (enemy != null)
                {
                    enemy.Update();
                }
            }
        }

        /// <summary>
        /// Moves a player onto a dungeon tile's floor, inside the factory; for the local player the
        /// occlusion culler then reports that tile, as the game's does.
        /// </summary>
        public void PutPlayerInTile(PlayerControllerB player, Tile tile, Vector3 position)
        {
            player.transform.position = position;
            player.isInsideFactory = true;
            if (player == localPlayer)
            {
                StartOfRound.Instance.occlusionCuller.currentTile = tile;
            }
        }

        public void PutPlayerOutside(PlayerControllerB player, Vector3 position)
        {
            player.transform.position = position;
            player.isInsideFactory = false;
            if (player == localPlayer)
            {
                StartOfRound.Instance.occlusionCuller.currentTile = null;
            }
        }

        /// <summary>
        /// Hands this peer's enemy an RPC another peer sent, as the network would.
        /// </summary>
        public void Deliver(RpcMessage message)
        {
            NetworkManager.Singleton.Deliver(enemy, message.Method, message.Args);
        }

        public void Deliver(string method, params object[] args)
        {
            NetworkManager.Singleton.Deliver(enemy, method, args);
        }
    }
}
