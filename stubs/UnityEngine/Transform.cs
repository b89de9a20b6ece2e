// Stand-in for the Unity engine's Transform (UnityEngine): the hierarchy and its local and world
// space, so the project's components run without the engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        private Transform m_parent;
        private readonly List<Transform> m_children = new List<Transform>();

        public Transform parent { get { return m_parent; } }
        public int childCount { get { return m_children.Count; } }
        public Transform root { get { return m_parent != null ? m_parent.root : this; } }

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            bool wasActive = gameObject.activeInHierarchy;
            if (m_parent != null)
                m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null)
                parent.m_children.Add(this);
            // Only position and rotation are restored after reparenting and localScale is left as
            // it was. Unity also adjusts localScale when worldPositionStays is true, so that the
            // world scale stays about the same.
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
            }
            if (gameObject.activeInHierarchy != wasActive)
                Engine.HierarchyActiveChanged(gameObject, !wasActive);
        }

        public Vector3 position
        {
            get { return m_parent != null ? m_parent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return m_parent != null ? m_parent.rotation * localRotation : localRotation; }
            set { localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value; }
        }

        /// <summary>The world scale, taken as the product of the local scales.</summary>
        public Vector3 lossyScale
        {
            get { return m_parent != null ? Vector3.Scale(m_parent.lossyScale, localScale) : localScale; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return m_parent != null ? m_parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent != null ? m_parent.InverseTransformPoint(position) : position;
            return Unscale(Quaternion.Inverse(localRotation) * (p - localPosition));
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRotation * Vector3.Scale(localScale, vector);
            return m_parent != null ? m_parent.TransformVector(v) : v;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_parent != null ? m_parent.InverseTransformVector(vector) : vector;
            return Unscale(Quaternion.Inverse(localRotation) * v);
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        private Vector3 Unscale(Vector3 v)
        {
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
    }
}
