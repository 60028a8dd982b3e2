// Stands in for the game's RoundManager: level-wide fields the host sets, the main entrance lookup, and
// the nav mesh helpers, which really sample UnityEngine.AI.NavMesh and draw from the generator they
// are handed so peers sharing a seed pick the same points.

using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class RoundManager : NetworkBehaviour
{
    // Sampled points may sit a rounding error past a limit they were clamped to; that still counts as in.
    private const float LimitTolerance = 0.001f;

    public static RoundManager Instance;

    public int currentDungeonType;

    // Parent for objects spawned during the round, so they are cleared with the level.
    public GameObject mapPropsContainer;

    public GameObject[] outsideAINodes;

    public RuntimeDungeon dungeonGenerator;

    // Whether the last GetNavMeshPosition call found the nav mesh.
    public bool GotNavMeshPositionResult;

    // The main entrance (entranceId 0), its outside half when getOutsideEntrance, else its inside half.
    // With getTeleportPosition, the point a player arrives at; otherwise the door itself.
    // Vector3.zero when the scene has no such entrance.
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        // Sorted so the answer does not depend on the order objects happen to be kept in.
        EntranceTeleport[] entrances = FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.InstanceID);
        for (int i = 0; i < entrances.Length; i++)
        {
            EntranceTeleport entrance = entrances[i];
            if (entrance.entranceId != 0 || entrance.isEntranceToBuilding != getOutsideEntrance)
            {
                continue;
            }
            if (getTeleportPosition && entrance.entrancePoint != null)
            {
                return entrance.entrancePoint.position;
            }
            return entrance.transform.position;
        }
        return Vector3.zero;
    }

    // The nearest nav mesh point within sampleRadius, or pos itself when there is none; the outcome is
    // left in GotNavMeshPositionResult because pos alone cannot tell the caller.
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        if (NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask))
        {
            GotNavMeshPositionResult = true;
            return navMeshHit.position;
        }
        GotNavMeshPositionResult = false;
        return pos;
    }

    // A random point in a box of half-size radius around pos (height scaled by verticalScale), snapped
    // to the nav mesh within the box's reach. Vector3.zero when no nav mesh is that close. layerMask is a
    // physics mask the callers pass along; the sampling itself takes every area.
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius, NavMeshHit navHit, System.Random randomSeed, int layerMask = -1, float verticalScale = 1f)
    {
        Vector3 point = RandomPointInBox(pos, radius, randomSeed, verticalScale);
        if (NavMesh.SamplePosition(point, out navHit, Reach(radius, verticalScale), NavMesh.AllAreas))
        {
            return navHit.position;
        }
        return Vector3.zero;
    }

    // As GetRandomNavMeshPositionInBoxPredictable, but the drawn point is clamped into the limits
    // first, and a nav mesh point that lands outside them is refused (Vector3.zero), so the result
    // stays inside e.g. one tile.
    public Vector3 GetRandomNavMeshPositionInBoxWithLimits(Vector3 pos, float minX, float maxX, float minZ, float maxZ, float minY, float maxY, float radius, NavMeshHit navHit, System.Random randomSeed, int layerMask = -1, float verticalScale = 1f)
    {
        Vector3 point = RandomPointInBox(pos, radius, randomSeed, verticalScale);
        point.x = Mathf.Clamp(point.x, minX, maxX);
        point.y = Mathf.Clamp(point.y, minY, maxY);
        point.z = Mathf.Clamp(point.z, minZ, maxZ);
        if (!NavMesh.SamplePosition(point, out navHit, Reach(radius, verticalScale), NavMesh.AllAreas))
        {
            return Vector3.zero;
        }
        Vector3 found = navHit.position;
        if (!Within(found.x, minX, maxX) || !Within(found.y, minY, maxY) || !Within(found.z, minZ, maxZ))
        {
            return Vector3.zero;
        }
        return found;
    }

    // Always draws x, y, z in that order, even when the point is later refused, so every peer's
    // generator advances alike.
    private static Vector3 RandomPointInBox(Vector3 center, float radius, System.Random random, float verticalScale)
    {
        float x = NextSigned(random) * radius;
        float y = NextSigned(random) * radius * verticalScale;
        float z = NextSigned(random) * radius;
        return center + new Vector3(x, y, z);
    }

    // A box stretched upward by verticalScale reaches that much further for the nav mesh too, so a
    // point drawn high in it still finds the floor below.
    private static float Reach(float radius, float verticalScale)
    {
        return radius * Mathf.Max(1f, verticalScale);
    }

    // Uniform in [-1, 1).
    private static float NextSigned(System.Random random)
    {
        return (float)(random.NextDouble() * 2.0 - 1.0);
    }

    private static bool Within(float value, float min, float max)
    {
        return value >= min - LimitTolerance && value <= max + LimitTolerance;
    }
}
