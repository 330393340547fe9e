// Stand-in for Unity: Transform (local values, world values composed through the parents, children).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// Enumerates a copy of the child list, so reparenting or destroying children inside a
        /// foreach skips none, unlike Unity, whose enumerator reads the live children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale
        {
            get
            {
                if (m_parent == null) return m_localScale;
                return Vector3.Scale(m_parent.lossyScale, m_localScale);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>
        /// Scales the point by lossyScale, then rotates and offsets it. This matches Unity only
        /// while no rotated ancestor has non-uniform scale, since Unity composes full matrices, so
        /// skewed hierarchies give other points here.
        /// </summary>
        internal Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }

        public void Rotate(float x, float y, float z) => m_localRotation = m_localRotation * Quaternion.Euler(x, y, z);

        public void Rotate(float x, float y, float z, Space relativeTo)
        {
            if (relativeTo == Space.Self) Rotate(x, y, z);
            else rotation = Quaternion.Euler(x, y, z) * rotation;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = m_parent == null ? Vector3.one : m_parent.lossyScale;
                m_localScale = new Vector3(ps.x == 0 ? scale.x : scale.x / ps.x, ps.y == 0 ? scale.y : scale.y / ps.y, ps.z == 0 ? scale.z : scale.z / ps.z);
            }
            gameObject?.RefreshActivation();
        }

        internal void SetParentRaw(Transform p)
        {
            m_parent?.m_children.Remove(this);
            m_parent = ReferenceEquals(p, null) || p.m_destroyed ? null : p;
            m_parent?.m_children.Add(this);
        }

        internal virtual void CopyLocalFrom(Transform src)
        {
            m_localPosition = src.m_localPosition;
            m_localRotation = src.m_localRotation;
            m_localScale = src.m_localScale;
        }

        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.m_children)
                    if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            var list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }
}
