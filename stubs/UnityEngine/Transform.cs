// Stand-in for the engine's transform (UnityEngine.Transform): the parent/children hierarchy of game
// objects with local position/rotation/scale and the world <-> local math composed through the parents.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentInternal;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 m_LocalPosition = Vector3.zero;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        protected internal Transform() { }


        // ---- Hierarchy ----
        public Transform parent { get => parentInternal; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentInternal != null) t = t.parentInternal; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentInternal)) return;
            if (p != null && (p == this || p.IsChildOf(this))) { Debug.LogError("SetParent: a transform cannot be parented to itself or its child"); return; }
            var go = gameObject;
            bool was = go.IsRunning;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            SetParentQuiet(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool now = go.IsRunning;
            if (!was && now) GameObject.Activate(go);
            else if (was && !now) GameObject.Deactivate(go);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        internal void SetParentQuiet(Transform p)
        {
            if (p != null && p.destroyed) p = null;
            if (parentInternal != null) parentInternal.children.Remove(this);
            parentInternal = p;
            if (p != null) p.children.Add(this);
        }

        // Hands the hierarchy place and local values to a replacing transform (e.g. a RectTransform).
        internal void MoveInto(Transform r)
        {
            r.m_LocalPosition = m_LocalPosition; r.m_LocalRotation = m_LocalRotation; r.m_LocalScale = m_LocalScale;
            r.parentInternal = parentInternal;
            if (parentInternal != null) { int i = parentInternal.children.IndexOf(this); if (i >= 0) parentInternal.children[i] = r; }
            foreach (var c in children) { c.parentInternal = r; r.children.Add(c); }
            children.Clear();
            parentInternal = null;
        }

        public bool IsChildOf(Transform p)
        {
            if (p == null) return false;
            for (var t = this; t != null; t = t.parentInternal) if (t == p) return true;
            return false;
        }
        /// <summary>
        /// A root transform gives 0 here, where the engine gives its index among the root objects
        /// of its scene.
        /// </summary>
        public int GetSiblingIndex() => parentInternal != null ? parentInternal.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // For a root transform this is a no-op here, whereas the engine reorders it among the
            // scene's root objects.
            if (parentInternal == null) return;
            var l = parentInternal.children;
            l.Remove(this);
            l.Insert(Math.Max(0, Math.Min(index, l.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // A path of child names separated by '/', each step among the direct children (active or not).
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..") { t = t.parentInternal; if (t == null) return null; continue; }
                Transform next = null;
                foreach (var c in t.children) if (c && c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        // ---- Local values ----
        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value.normalized; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        // ---- World values ----
        public Vector3 position
        {
            get => parentInternal != null ? parentInternal.TransformPoint(m_LocalPosition) : m_LocalPosition;
            set => localPosition = parentInternal != null ? parentInternal.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentInternal != null ? parentInternal.rotation * m_LocalRotation : m_LocalRotation;
            set => localRotation = parentInternal != null ? Quaternion.Inverse(parentInternal.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentInternal != null ? Vector3.Scale(parentInternal.lossyScale, m_LocalScale) : m_LocalScale;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return parentInternal != null ? parentInternal.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        // ---- Conversions ----
        public Vector3 TransformPoint(Vector3 p)
        {
            for (var t = this; t != null; t = t.parentInternal)
                p = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, p) + t.m_LocalPosition;
            return p;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentInternal != null) p = parentInternal.InverseTransformPoint(p);
            p = Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition);
            return new Vector3(Div(p.x, m_LocalScale.x), Div(p.y, m_LocalScale.y), Div(p.z, m_LocalScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        // ---- Movers ----
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }
    }

    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }
}
