// Stands in for namespaces of Unity and BepInEx that the mod imports and never uses. They are
// declared empty, with no type made up for them, and compiled into the mod so its usings resolve.
namespace UnityEngine.Experimental.AI
{
}

namespace UnityEngine.InputSystem
{
}

namespace Unity.Collections
{
}

namespace BepInEx.Configuration
{
}
