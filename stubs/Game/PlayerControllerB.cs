// Stands in for the game's player controller (GameNetcodeStuff.PlayerControllerB): the per-player
// state the enemy reads and writes, and a line-of-sight angle check from the player's camera.
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        // Returned for a point out of range; above any angle a caller could treat as "in view".
        private const float OutOfSightAngle = 181f;

        public ulong playerClientId;
        public string playerUsername;
        public bool isInsideFactory;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public int health = 100;
        public bool criticallyInjured;
        public bool inVehicleAnimation;

        // Set while the player stands on something that moves them, such as a vehicle bed.
        public Transform physicsParent;

        public bool isSprinting;
        public bool isCrouching;
        public bool isPlayerAlone;
        public bool isExhausted;
        public float carryWeight = 1f;
        public Camera gameplayCamera;

        // bodyParts[0] is the head; the spore cough is placed from it.
        public Transform[] bodyParts;

        // The enemy that is about to take this player's body, if any.
        public EnemyAI enemyWaitingForBodyRagdoll;

        // A counter, not a flag, so several sources can slow the player and each undo its own share.
        public int isMovementHindered;

        public bool overridePoisonValue;

        // Angle in degrees between where the camera looks and the direction to position, when position
        // is within range of the camera; OutOfSightAngle otherwise. Walls are not tested, so
        // proximityAwareness and layerMask are accepted for the callers' sake and not used.
        public float LineOfSightToPositionAngle(Vector3 position, int range = 60, float proximityAwareness = 0f, int layerMask = -1)
        {
            // Without a camera the body's own transform is the best view we have.
            Transform eye = gameplayCamera != null ? gameplayCamera.transform : transform;
            Vector3 toPoint = position - eye.position;
            if (toPoint.sqrMagnitude > (float)range * range)
            {
                return OutOfSightAngle;
            }
            // A point at the eye itself is in view; Angle would have no direction to measure.
            if (toPoint.sqrMagnitude < 1e-10f)
            {
                return 0f;
            }
            return Vector3.Angle(eye.forward, toPoint);
        }
    }
}
