// Plays the game's part for one GravelingMasterAI: builds the level and spawns the enemy (OnEnable,
// then Start), runs frames while the local player walks into the growth, raises the local player's
// talk and death through StartOfRound's events, and delivers what the other peer sends. It prints
// what the enemy does, read from its outbox, the HUD and its own state.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Spectre.Enemy;
using Spectre.Host;
using Unity.Netcode;
using UnityEngine;

const string usage = "usage: Host --area Interior|Exterior|All --seed <map seed>";
if (args.Length != 4 || args[0] != "--area" || args[2] != "--seed"
    || !Enum.TryParse(args[1], false, out GravelingGrowingArea area) || !Enum.IsDefined(typeof(GravelingGrowingArea), area)
    || !int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed))
{
    Console.WriteLine(usage);
    return 2;
}

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
Level level = Level.Build(area, seed);
GravelingMasterAI enemy = level.enemy;
PlayerControllerB local = level.localPlayer;
PlayerControllerB remote = level.remotePlayer;
PlayerInfection localInfection = enemy.playerInfections[local.playerClientId];
int outboxSeen = 0;
int hudSeen = 0;

if (enemy.GrowthTiles.Count > 0)
{
    Console.WriteLine($"starting tile: {enemy.GrowthTiles[0].tile.name}");
}

// The other peer's player stands beside the local one, facing them, and is infected there.
void RemoteFacesLocal()
{
    remote.transform.position = local.transform.position + new Vector3(0f, 0f, -3f);
    remote.transform.rotation = Quaternion.identity;
    remote.isInsideFactory = local.isInsideFactory;
}

void Report()
{
    for (; outboxSeen < level.Outbox.Count; outboxSeen++)
    {
        RpcMessage message = level.Outbox[outboxSeen];
        Console.WriteLine($"rpc: {message.Method}({string.Join(", ", message.Args)})");
        switch (message.Method)
        {
            case "SyncSpawnPlantRpc":
                int tile = (int)message.Args[1];
                Console.WriteLine(tile < 0 ? $"plant grown outdoors at {message.Args[2]}" : $"plant grown indoors in tile {enemy.GrowthTiles[tile].tile.name} at {message.Args[2]}");
                break;
            case "SyncAddGrowthTileRpc":
                Console.WriteLine($"spread to tile {level.dungeon.AllTiles[(int)message.Args[0]].name}");
                break;
            case "SyncRemoveEradicationFromTileRpc":
                Console.WriteLine($"revived tile {enemy.GrowthTiles[(int)message.Args[0]].tile.name}");
                break;
            case "InfectPlayerRpc":
                Console.WriteLine($"infection: {enemy.playerInfections[(int)message.Args[0]].infected} for Player{message.Args[0]}, severe {message.Args[1]}, spores {message.Args[2]}");
                break;
            case "CoughSporesRpc":
                Console.WriteLine($"cough: Player{message.Args[1]} bursts {localInfection.faceSpores.GetFloat("BurstAmount")} spores");
                break;
            case "SyncBurstFromPlayerRpc":
                GravelingBloomAI bloom = enemy.bloomEnemies[(int)message.Args[0]];
                Console.WriteLine($"burst: Player{message.Args[0]}; bloom spawned: {bloom != null} at {(bloom != null ? bloom.transform.position : Vector3.zero)}");
                break;
        }
    }
    // The HUD repeats a warning on every check while it holds; a text is printed when it changes.
    var texts = HUDManager.Instance.statusEffectTexts;
    for (; hudSeen < texts.Count; hudSeen++)
    {
        if (hudSeen == 0 || texts[hudSeen] != texts[hudSeen - 1])
        {
            Console.WriteLine($"hud: {texts[hudSeen].Replace("\n", " ")}");
        }
    }
}

void Run(float seconds)
{
    for (float time = 0f; time < seconds; time += 1f)
    {
        level.RunFrames(1f);
        Report();
    }
}

// The local player walks to the newest plant, indoors or out, as soon as there is one.
void WalkIntoGrowth()
{
    if (!enemy.growingRecentPlant && enemy.recentPlantPosition == Vector3.zero)
    {
        return;
    }
    Vector3 spot = enemy.recentPlantPosition + new Vector3(0.5f, 0f, 0f);
    TileWithGrowth growthTile = enemy.GrowthTiles.FirstOrDefault(t => t.plantPositions.Contains(enemy.recentPlantPosition));
    if (growthTile != null)
    {
        level.PutPlayerInTile(local, growthTile.tile, spot);
    }
    else
    {
        level.PutPlayerOutside(local, spot);
    }
}

Run(180f);
level.Deliver("InfectPlayerRpc", (int)remote.playerClientId, true, true);
Console.WriteLine($"infection: {enemy.playerInfections[remote.playerClientId].infected} for Player{remote.playerClientId}, sent by the peer; infected here: {enemy.numberOfInfected}");
level.Deliver("IncreaseBackFlowersRpc", (int)remote.playerClientId, 0.6f);
Console.WriteLine($"back flowers: Player{remote.playerClientId} meter {enemy.playerInfections[remote.playerClientId].infectionMeter:F2}, shown {enemy.playerInfections[remote.playerClientId].backFlowerRenderers.Count(r => r.enabled)}");
Report();

// Standing in the growth until infected, with the peer's cough now and then.
for (int second = 0; second < 600 && !localInfection.infected; second++)
{
    WalkIntoGrowth();
    if (second % 20 == 10)
    {
        RemoteFacesLocal();
        level.Deliver("CoughSporesRpc", 0.8f, (int)remote.playerClientId);
    }
    Run(1f);
}

// The infection grows while the player keeps talking; past 0.6 the talk may turn into a cough.
for (int second = 0; second < 120 && localInfection.infected && localInfection.infectionMeter < 0.9f; second++)
{
    StartOfRound.Instance.LocalPlayerTalkEvent.Invoke(0.5f);
    Run(1f);
}
if (localInfection.infected)
{
    local.isPlayerDead = true;
    StartOfRound.Instance.LocalPlayerDieEvent.Invoke(local, 0);
    Report();
}

// What OnDestroy removes is counted from the enemy's own lists of what it spawned.
string[] lists = { "outdoorScanNodes", "outdoorDecals", "outdoorSpore", "indoorSpores", "indoorDecals", "indoorScanNodes", "indoorContainers" };
int[] alive = lists.Select(name => Alive(name)).ToArray();
UnityEngine.Object.Destroy(enemy.gameObject);
for (int i = 0; i < lists.Length; i++)
{
    Console.WriteLine($"OnDestroy removed {alive[i] - Alive(lists[i])} of {alive[i]} {lists[i]}");
}
return 0;

int Alive(string field)
{
    var list = (IList)typeof(GravelingMasterAI).GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(enemy);
    return list.Cast<GameObject>().Count(o => o != null);
}
