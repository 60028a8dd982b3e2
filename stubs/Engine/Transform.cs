// Stands in for Unity's Transform: local TRS values, with world values composed through the
// parent chain (position = parent.position + parent.rotation * (parent.lossyScale * local)).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// These are fields here, not properties as in Unity, so transform.localPosition.x = 1
        /// compiles and changes the value here, while Unity rejects it.
        /// </summary>
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal Transform()
        {
        }

        // By reference, not the null rule: a destroyed parent still places its children.
        private bool IsRoot => ReferenceEquals(parentTransform, null);

        public Vector3 position
        {
            get { return IsRoot ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = IsRoot ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return IsRoot ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = IsRoot ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        // Component-wise product; exact while rotations do not skew a non-uniform scale.
        public Vector3 lossyScale
        {
            get { return IsRoot ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            for (Transform t = newParent; !ReferenceEquals(t, null); t = t.parentTransform)
            {
                if (t == this)
                {
                    Debug.LogError("Cannot parent " + name + " under itself or its own child.");
                    return;
                }
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            DetachFromParent();
            if (!ReferenceEquals(newParent, null))
            {
                parentTransform = newParent;
                newParent.children.Add(this);
            }
            if (worldPositionStays)
            {
                Vector3 parentScale = ReferenceEquals(newParent, null) ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(SafeDivide(worldScale.x, parentScale.x), SafeDivide(worldScale.y, parentScale.y), SafeDivide(worldScale.z, parentScale.z));
                rotation = worldRotation;
                position = worldPosition;
            }
        }

        internal void DetachFromParent()
        {
            if (!IsRoot)
            {
                parentTransform.children.Remove(this);
                parentTransform = null;
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return position + rotation * Vector3.Scale(lossyScale, point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(SafeDivide(local.x, scale.x), SafeDivide(local.y, scale.y), SafeDivide(local.z, scale.z));
        }

        // A zero scale has no inverse; treating it as no scaling keeps the values finite.
        private static float SafeDivide(float value, float scale)
        {
            return scale == 0f ? value : value / scale;
        }

        /// <summary>
        /// Unity's own enumerator reads GetChild by index as it goes, so reparenting during a loop
        /// there skips children; this copy visits each child present when the loop starts.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            // A copy, so callers may reparent or destroy children while iterating.
            return new List<Transform>(children).GetEnumerator();
        }
    }
}
