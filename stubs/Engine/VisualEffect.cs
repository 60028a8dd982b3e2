// Stands in for Unity's VFX Graph component: exposed properties are stored, Play is counted.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector3> vectors = new Dictionary<string, Vector3>();

        // Host-readable: how many times Play was called.
        public int playCount { get; private set; }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public float GetFloat(string name)
        {
            return floats.TryGetValue(name, out float value) ? value : 0f;
        }

        public void SetVector3(string name, Vector3 value)
        {
            vectors[name] = value;
        }

        public Vector3 GetVector3(string name)
        {
            return vectors.TryGetValue(name, out Vector3 value) ? value : Vector3.zero;
        }

        public void Play()
        {
            playCount++;
        }
    }
}
