// Stand-in for the Unity engine (UnityEngine): Transform and RectTransform (the hierarchy and its poses). Not the real engine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        // Serialized so that Instantiate copies them.
        [SerializeField] Vector3 m_LocalPosition;
        [SerializeField] Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] Vector3 m_LocalScale = Vector3.one;
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = value; }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? m_LocalPosition : parentTransform.TransformPoint(m_LocalPosition); }
            set { m_LocalPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? m_LocalRotation : parentTransform.rotation * m_LocalRotation; }
            set { m_LocalRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        // Ignores the skew that rotated parents would add.
        public Vector3 lossyScale => parentTransform == null ? m_LocalScale : Vector3.Scale(parentTransform.lossyScale, m_LocalScale);

        /// <summary>
        /// The parent is read-only in this stub, unlike Unity, where assigning transform.parent
        /// reparents the object while keeping its world pose; SetParent is the only way to reparent
        /// here.
        /// </summary>
        public Transform parent => parentTransform;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, point);
            return parentTransform == null ? p : parentTransform.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parentTransform != null) point = parentTransform.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(m_LocalRotation) * (point - m_LocalPosition), m_LocalScale);
        }

        static Vector3 Divide(Vector3 a, Vector3 b)
            => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null;   // a wasDestroyed parent counts as none
            if (p == parentTransform) return;
            for (var a = p; a != null; a = a.parentTransform)
            {
                if (a == this)
                {
                    Engine.Log("SetParent: '" + name + "' cannot become a child of its own child.");
                    return;
                }
            }
            bool wasActive = attachedObject.activeInHierarchy;
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = null;
            if (p != null)
            {
                Attach(p);
                attachedObject.SetSceneKind(p.attachedObject.sceneKind);
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                m_LocalScale = p == null ? scale : Divide(scale, p.lossyScale);
            }
            bool active = attachedObject.activeInHierarchy;
            if (!wasActive && active) GameObject.Activate(attachedObject);
            else if (wasActive && !active) GameObject.Deactivate(attachedObject);
        }

        // Links without messages and without changing local values.
        internal void Attach(Transform p)
        {
            parentTransform = p;
            p.children.Add(this);
        }

        // Unlinks from the parent, keeping the world pose, without messages.
        internal void Detach()
        {
            if (parentTransform == null) return;
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            parentTransform.children.Remove(this);
            parentTransform = null;
            m_LocalPosition = pos;
            m_LocalRotation = rot;
            m_LocalScale = scale;
        }

        internal Transform Root
        {
            get
            {
                var t = this;
                while (t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }
    }

    // Keeps its layout values only.
    public class RectTransform : Transform
    {
        [field: SerializeField] public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        [field: SerializeField] public Vector2 anchoredPosition { get; set; }
    }
}
