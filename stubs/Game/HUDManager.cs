// Stands in for the game's HUDManager: status-effect texts are kept in a list instead of shown, so
// the host can read what the player would have seen.
using System.Collections.Generic;
using Unity.Netcode;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    // Every text shown, in order.
    public List<string> statusEffectTexts = new List<string>();

    public void DisplayStatusEffect(string statusEffect)
    {
        statusEffectTexts.Add(statusEffect);
    }
}
