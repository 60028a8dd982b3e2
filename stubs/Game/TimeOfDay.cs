// Stands in for the game's TimeOfDay: the day clock, set by the host.
using Unity.Netcode;

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    // 0 at the start of the day, 1 at its end.
    public float normalizedTimeOfDay;

    public float currentDayTime;
}
