// Stand-in for UnityEngine.Transform (UnityEngine.CoreModule): the scene hierarchy with local and world poses.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// Nothing here sets this to true when the transform moves; Unity raises it on any change.
        /// </summary>
        public bool hasChanged { get; set; }
        internal void CopyFrom(Transform other)
        {
            localPosition = other.localPosition; localRotation = other.localRotation; localScale = other.localScale;
            parentTransform = other.parentTransform;
            if (parentTransform) parentTransform.children[parentTransform.children.IndexOf(other)] = this;
            children.AddRange(other.children);
            foreach (var child in children) child.parentTransform = this;
        }

        public Transform parent { get => parentTransform ? parentTransform : null; set => SetParent(value, true); }
        public Transform root => parent ? parent.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public void SetParent(Transform value) => SetParent(value, true);
        public void SetParent(Transform value, bool worldPositionStays)
        {
            if (value == parentTransform) return;
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            if (parentTransform) parentTransform.children.Remove(this);
            parentTransform = value;
            if (value) value.children.Add(this);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                var ps = value ? value.lossyScale : Vector3.one;
                localScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            if (value && value.gameObject.activeInHierarchy) gameObject.Awaken();
        }
        static float Div(float a, float b) => Mathf.Abs(b) < 1e-6f ? a : a / b;
        public bool IsChildOf(Transform other) { for (var t = this; t; t = t.parent) if (t == other) return true; return false; }
        /// <summary>
        /// A root always gives 0 here; Unity gives its place among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parent ? parent.children.IndexOf(this) : 0;
        /// <summary>
        /// A root is left where it is; Unity reorders it among the scene's roots.
        /// </summary>
        public void SetSiblingIndex(int index) { if (!parent) return; var list = parent.children; list.Remove(this); list.Insert(Mathf.Clamp(index, 0, list.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.children) if (child && child.name == part) { next = child; break; }
                if (!next) return null;
                current = next;
            }
            return current;
        }

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Matrix4x4 localToWorldMatrix => (parent ? parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => Matrix4x4.Scale(new Vector3(Div(1, localScale.x), Div(1, localScale.y), Div(1, localScale.z)))
            * Matrix4x4.Rotate(Quaternion.Inverse(localRotation)) * Matrix4x4.Translate(-localPosition) * (parent ? parent.worldToLocalMatrix : Matrix4x4.identity);
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return parent ? parent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = (parent ? parent.InverseTransformPoint(point) : point) - localPosition;
            local = Quaternion.Inverse(localRotation) * local;
            return new Vector3(Div(local.x, localScale.x), Div(local.y, localScale.y), Div(local.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(vector) - InverseTransformPoint(Vector3.zero);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void LookAt(Transform target) { if (target) LookAt(target.position, Vector3.up); }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp); }
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo) { var q = Quaternion.Euler(eulers); if (relativeTo == Space.Self) localRotation = localRotation * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo) { var q = Quaternion.AngleAxis(angle, axis); if (relativeTo == Space.Self) localRotation = localRotation * q; else rotation = q * rotation; }
        public void RotateAround(Vector3 point, Vector3 axis, float angle) { var q = Quaternion.AngleAxis(angle, axis); position = point + q * (position - point); rotation = q * rotation; }
        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) => position += relativeTo == Space.Self ? TransformDirection(translation) : translation;
        public void DetachChildren() { foreach (var child in children.ToArray()) child.SetParent(null, true); }
    }
}
