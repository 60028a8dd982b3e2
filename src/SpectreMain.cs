/*
 * The plug-in's entry class. SpectreLog is the one place the mod's messages go through, so every
 * part of the mod reports its levels the same way, through Unity's log.
 */
using UnityEngine;

namespace Spectre;

public class SpectreMain
{
    public static void SpectreLog(string message, LogType type = LogType.Info)
    {
        switch (type)
        {
            case LogType.Warn:
                Debug.LogWarning(message);
                break;
            case LogType.Error:
                Debug.LogError(message);
                break;
            default:
                Debug.Log(message);
                break;
        }
    }
}
