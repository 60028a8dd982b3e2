// Stands in for Unity's Renderer, MeshRenderer, MeshFilter and Camera: components with no drawing.
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
    }

    public class Camera : Behaviour
    {
    }
}
