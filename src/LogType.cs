/*
 * The levels SpectreMain.SpectreLog writes at. It lives in namespace Spectre so the mod's files,
 * which also import UnityEngine, read LogType.Info and LogType.Warn as the mod's own levels.
 */
namespace Spectre;

public enum LogType
{
    Info,
    Warn,
    Error
}
