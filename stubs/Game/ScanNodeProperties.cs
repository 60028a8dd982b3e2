// Stands in for the game's ScanNodeProperties: a marker the player's scanner reports. No data is read.
using UnityEngine;

public class ScanNodeProperties : MonoBehaviour
{
}
