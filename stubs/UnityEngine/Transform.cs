// Stand-in for Unity's Transform: a parent, children and a local position, rotation and scale.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// Unity's parent can also be set; here it is read-only.
        /// </summary>
        public Transform parent => m_parent;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        /// <summary>Every caller keeps the local transform, so worldPositionStays is always false here.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // With worldPositionStays true, Unity keeps the world position, rotation and scale.
            // This stub keeps the local values either way.
            SetParentRaw(parent);
            gameObject.UpdateActivation();
        }

        internal void SetParentRaw(Transform parent)
        {
            m_parent?.Children.Remove(this);
            m_parent = parent;
            parent?.Children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(child => child.name == part);
                if (current is null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform node = this; node != null; node = node.m_parent)
                if (node == parent) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_parent is null ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = m_parent is null ? point : m_parent.InverseTransformPoint(point);
            Vector3 unscaled = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(unscaled.x / localScale.x, unscaled.y / localScale.y, unscaled.z / localScale.z);
        }

        internal T[] CollectInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.Components.OfType<T>());
            foreach (Transform child in node.Children) Collect(child, includeInactive, found);
        }

        internal T FindInParent<T>()
        {
            for (Transform node = this; node != null; node = node.m_parent)
            {
                T component = node.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }
    }
}
