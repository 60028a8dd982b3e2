// Stands in for the game's PlayerInfection: one player's infection record, kept per player by the
// growth enemy.
using UnityEngine;
using UnityEngine.VFX;

public class PlayerInfection
{
    public bool infected;

    // Whether the player's body bursts into a bloom on death regardless of the meter.
    public bool bloomOnDeath;

    // 0 to 1.
    public float infectionMeter;

    public bool emittingSpores;

    // Flower prop on a remote player's back, and its renderers in the order they are revealed.
    public GameObject backFlowers;
    public MeshRenderer[] backFlowerRenderers;
    public GameObject backFlowersScanNode;

    public VisualEffect faceSpores;
    public float faceSporesOutput;

    // True while this infection is counted in the player's isMovementHindered.
    public bool hinderingPlayerMovement;
}
