// Stands in for the render pipeline's post-processing Volume: only the values callers set.

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        public float priority;
        public bool isGlobal;
    }
}
