// Plain stand-in for the Unity engine, written from the mod's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    // Local position, rotation and scale relative to the parent; world values compose up the chain.
    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 pos;
        private Quaternion rot = Quaternion.identity;
        private Vector3 scale = Vector3.one;

        public Vector3 localPosition { get => pos; set => pos = value; }
        public Quaternion localRotation { get => rot; set => rot = value; }
        public Vector3 localScale { get => scale; set => scale = value; }

        public Vector3 position
        {
            get => parentT is null ? pos : parentT.TransformPoint(pos);
            set => pos = parentT is null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? rot : parentT.rotation * rot;
            set => rot = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => rot.eulerAngles; set => rot = Quaternion.Euler(value); }
        /// <summary>
        /// This stub multiplies the scales component by component and ignores any rotation between
        /// parent and child. Unity derives lossyScale from the world matrix, so a rotated child
        /// under a non-uniformly scaled parent gets other values there.
        /// </summary>
        public Vector3 lossyScale => parentT is null ? scale : Vector3.Scale(parentT.lossyScale, scale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Transform parent => parentT;
        public Transform root => parentT is null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        // "a/b" walks down one child name per part; inactive children are found too.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 wPos = position;
            Quaternion wRot = rotation;
            Vector3 wScale = lossyScale;
            bool wasActive = go.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wPos;
                rotation = wRot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                scale = new Vector3(wScale.x / ps.x, wScale.y / ps.y, wScale.z / ps.z);
            }
            if (go.activeInHierarchy != wasActive) GameObject.Propagate(go, !wasActive);
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; !(t is null); t = t.parentT)
                if (t == p) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = pos + rot * Vector3.Scale(scale, p);
            return parentT is null ? v : parentT.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(rot) * ((parentT is null ? p : parentT.InverseTransformPoint(p)) - pos);
            return new Vector3(v.x / scale.x, v.y / scale.y, v.z / scale.z);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 r = rot * Vector3.Scale(scale, v);
            return parentT is null ? r : parentT.TransformVector(r);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) rot = rot * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
    }
}
