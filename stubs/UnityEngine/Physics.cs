/*
 * Stand-in for the Unity engine's physics queries over box colliders: Physics.Raycast returns the
 * nearest box the ray enters, and Physics.OverlapBoxNonAlloc lists the boxes an oriented box
 * overlaps. Both consider only enabled colliders on active objects whose layer is in the mask.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 WorldCenter { get { return transform.TransformPoint(center); } }

        internal Vector3 WorldHalfExtents
        {
            get
            {
                Vector3 scale = Vector3.one;
                for (Transform t = transform; t != null; t = t.parent) scale = Vector3.Scale(scale, t.localScale);
                Vector3 half = Vector3.Scale(size, scale) * 0.5f;
                return new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
            }
        }
    }

    /// <summary>
    /// Carries only collider, point and distance. Unity's RaycastHit also reports normal, transform
    /// and more.
    /// </summary>
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Only BoxCollider components are ever tested, so other collider kinds are invisible to
        /// both queries here. Unity tests every collider type.
        /// </summary>
        private static IEnumerable<BoxCollider> Candidates(int layerMask)
        {
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
                if (box.enabled && (layerMask & (1 << box.gameObject.layer)) != 0) yield return box;
        }

        /// <summary>
        /// Every argument is required here. Unity's Physics.Raycast gives maxDistance and layerMask
        /// default values and has more overloads.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (BoxCollider box in Candidates(layerMask))
            {
                Vector3 origin = box.transform.InverseTransformPoint(ray.origin) - box.center;
                Vector3 direction = box.transform.InverseTransformPoint(ray.origin + ray.direction) - box.center - origin;
                Vector3 half = box.size * 0.5f;
                float enter = 0f, exit = float.MaxValue;
                if (!Slab(origin.x, direction.x, Math.Abs(half.x), ref enter, ref exit) ||
                    !Slab(origin.y, direction.y, Math.Abs(half.y), ref enter, ref exit) ||
                    !Slab(origin.z, direction.z, Math.Abs(half.z), ref enter, ref exit)) continue;
                if (enter <= 0f || enter > maxDistance || (found && enter >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { collider = box, distance = enter, point = ray.GetPoint(enter) };
                found = true;
            }
            return found;
        }

        private static bool Slab(float origin, float direction, float half, ref float enter, ref float exit)
        {
            if (Math.Abs(direction) < 1e-9f) return origin >= -half && origin <= half;
            float a = (-half - origin) / direction, b = (half - origin) / direction;
            enter = Math.Max(enter, Math.Min(a, b));
            exit = Math.Min(exit, Math.Max(a, b));
            return enter <= exit;
        }

        /// <summary>
        /// Orientation and mask must be passed here. Unity defaults them to identity and all
        /// layers.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            int count = 0;
            Vector3[] axes = Axes(orientation);
            foreach (BoxCollider box in Candidates(mask))
            {
                if (count >= results.Length) break;
                Vector3[] boxAxes = Axes(box.transform.rotation);
                if (Overlaps(center, halfExtents, axes, box.WorldCenter, box.WorldHalfExtents, boxAxes)) results[count++] = box;
            }
            return count;
        }

        private static Vector3[] Axes(Quaternion rotation)
        {
            return new Vector3[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
        }

        private static float Reach(Vector3 half, Vector3[] axes, Vector3 onto)
        {
            return half.x * Math.Abs(Vector3.Dot(axes[0], onto)) + half.y * Math.Abs(Vector3.Dot(axes[1], onto)) + half.z * Math.Abs(Vector3.Dot(axes[2], onto));
        }

        private static bool Overlaps(Vector3 centerA, Vector3 halfA, Vector3[] axesA, Vector3 centerB, Vector3 halfB, Vector3[] axesB)
        {
            List<Vector3> tests = new List<Vector3>(axesA);
            tests.AddRange(axesB);
            foreach (Vector3 a in axesA)
                foreach (Vector3 b in axesB)
                {
                    Vector3 cross = Vector3.Cross(a, b);
                    if (cross.sqrMagnitude > 1e-8f) tests.Add(cross.normalized);
                }
            Vector3 between = centerB - centerA;
            foreach (Vector3 axis in tests)
                if (Math.Abs(Vector3.Dot(between, axis)) > Reach(halfA, axesA, axis) + Reach(halfB, axesB, axis)) return false;
            return true;
        }
    }
}
