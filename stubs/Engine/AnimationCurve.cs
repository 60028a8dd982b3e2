// Stands in for Unity's AnimationCurve: straight lines between keys (Unity uses tangents),
// end values held outside the keys.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> sorted = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get { return sorted.ToArray(); }
            set
            {
                sorted.Clear();
                sorted.AddRange(value ?? new Keyframe[0]);
                sorted.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        /// <summary>
        /// A key at a time already held is inserted after it here, whereas Unity adds nothing and
        /// returns -1.
        /// </summary>
        public int AddKey(float time, float value)
        {
            int index = sorted.FindIndex(k => k.time > time);
            index = index < 0 ? sorted.Count : index;
            sorted.Insert(index, new Keyframe(time, value));
            return index;
        }

        public float Evaluate(float time)
        {
            if (sorted.Count == 0)
            {
                return 0f;
            }
            if (time <= sorted[0].time)
            {
                return sorted[0].value;
            }
            for (int i = 1; i < sorted.Count; i++)
            {
                if (time <= sorted[i].time)
                {
                    Keyframe a = sorted[i - 1];
                    Keyframe b = sorted[i];
                    float span = b.time - a.time;
                    return span > 0f ? a.value + (b.value - a.value) * (time - a.time) / span : b.value;
                }
            }
            return sorted[sorted.Count - 1].value;
        }
    }
}
