// Stand-in for Unity (UnityEngine): Transform hierarchy and poses. Not the real engine; plain code so the mod can run here.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; } = Vector3.zero;

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        // Like Unity this is approximate under shear: the diagonal of the world scale in the world rotation's frame.
        public Vector3 lossyScale
        {
            get
            {
                if (parentValue == null)
                {
                    return localScale;
                }
                Matrix4x4 m = localToWorldMatrix;
                Quaternion inv = Quaternion.Inverse(rotation);
                return new Vector3(
                    (inv * (Vector3)m.GetColumn(0)).x,
                    (inv * (Vector3)m.GetColumn(1)).y,
                    (inv * (Vector3)m.GetColumn(2)).z);
            }
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentValue == null ? local : parentValue.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentValue))
            {
                return;
            }
            for (Transform t = p; !ReferenceEquals(t, null); t = t.parentValue)
            {
                if (ReferenceEquals(t, this))
                {
                    Console.Error.WriteLine("SetParent: a transform cannot become a child of itself or of its own children.");
                    return;
                }
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            if (!ReferenceEquals(parentValue, null))
            {
                parentValue.children.Remove(this);
            }
            parentValue = p;
            if (!ReferenceEquals(p, null))
            {
                p.children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                if (!ReferenceEquals(p, null))
                {
                    Vector3 ps = p.lossyScale;
                    worldScale = new Vector3(
                        ps.x != 0f ? worldScale.x / ps.x : worldScale.x,
                        ps.y != 0f ? worldScale.y / ps.y : worldScale.y,
                        ps.z != 0f ? worldScale.z / ps.z : worldScale.z);
                }
                localScale = worldScale;
            }
        }

        /// <summary>
        /// In this stub an out-of-range index throws ArgumentOutOfRangeException from the list,
        /// whereas Unity throws a UnityException reporting that the transform child is out of
        /// bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public Transform Find(string name)
        {
            Transform current = this;
            foreach (string part in name.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);


        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // Enumerates a snapshot of the direct children, so destroying children while looping is safe.
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
