// A stand-in for the Unity engine, not the engine itself: rigid bodies, forces, axis-aligned box
// colliders and the sphere cast that the game's scripts call. A body is a point that lands on box
// tops; its inertia is taken as its mass.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1, drag, angularDrag = 0.05f;
        public bool useGravity = true, isKinematic;
        // Velocity changes waiting for the next physics step.
        Vector3 pushed, turned;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => pushed += Change(force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => turned += Change(torque, mode);
        public void AddRelativeTorque(float x, float y, float z) => AddTorque(transform.rotation * new Vector3(x, y, z));

        Vector3 Change(Vector3 amount, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    return amount * (Time.deltaTime / mass);
                case ForceMode.Acceleration:
                    return amount * Time.deltaTime;
                case ForceMode.Impulse:
                    return amount / mass;
                default:
                    return amount;
            }
        }

        internal void Step(float step, List<BoxCollider> boxes)
        {
            if (!isKinematic)
            {
                velocity = (velocity + pushed + (useGravity ? Physics.gravity * step : Vector3.zero)) * Math.Max(0, 1 - drag * step);
                angularVelocity = (angularVelocity + turned) * Math.Max(0, 1 - angularDrag * step);
                Vector3 from = transform.position, to = from + velocity * step;
                foreach (BoxCollider box in boxes)
                {
                    if (box.Over(to, 0) && from.y >= box.max.y && to.y < box.max.y)
                    {
                        to.y = box.max.y;
                        velocity.y = 0;
                    }
                }
                transform.position = to;
                float angle = angularVelocity.magnitude * step * Mathf.Rad2Deg;
                if (angle > 0)
                {
                    transform.rotation = Quaternion.AngleAxis(angle, angularVelocity) * transform.rotation;
                }
            }
            pushed = turned = Vector3.zero;
        }
    }

    public class BoxCollider : Component
    {
        public Vector3 center, size = Vector3.one;

        /// <summary>
        /// Ignores the object's rotation in this stub, so a box keeps its axis-aligned extent while
        /// its transform turns; a Unity BoxCollider turns with its transform.
        /// </summary>
        internal Vector3 max => transform.position + center + size / 2;
        internal Vector3 min => transform.position + center - size / 2;

        internal bool Over(Vector3 point, float margin) =>
            point.x >= min.x - margin && point.x <= max.x + margin && point.z >= min.z - margin && point.z <= max.z + margin;
    }

    public struct RaycastHit
    {
        public BoxCollider collider;
        public float distance;
        public Vector3 normal;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);

        public static void Simulate(float step)
        {
            List<BoxCollider> boxes = SceneManager.Active<BoxCollider>().ToList();
            foreach (Rigidbody body in SceneManager.Active<Rigidbody>())
            {
                body.Step(step, boxes);
            }
        }

        // The direction is taken as straight down: the sphere meets each box top below its centre.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            foreach (BoxCollider box in SceneManager.Active<BoxCollider>())
            {
                float distance = Math.Max(0, origin.y - radius - box.max.y);
                if (box.Over(origin, radius) && origin.y >= box.max.y && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit { collider = box, distance = distance, normal = Vector3.up });
                }
            }
            return hits.ToArray();
        }
    }
}
