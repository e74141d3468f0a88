// Stand-in for the Unity engine: physics. Rigidbody (a body moved by its velocity at each fixed
// step, the forces given to it applied at the next one), ForceMode and Physics.gravity. The
// engine applies neither gravity nor drag to a body here: as in the game, that is the game's work.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        // What particles fall by (times their gravity modifier); the start sets the local one.
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
    }

    public enum ForceMode
    {
        // A force in newtons: the change of speed is force / mass * dt.
        Force,
        // An acceleration: the change of speed is acceleration * dt, whatever the mass.
        Acceleration,
    }

    public class Rigidbody : Component
    {
        // Every body made, so the frame loop can move them.
        private static readonly List<Rigidbody> all = new List<Rigidbody>();

        // The accelerations given since the last fixed step.
        private Vector3 pushed;

        public Vector3 velocity { get; set; }

        // Kept as a value only.
        public float drag { get; set; }

        public float mass { get; set; } = 1f;

        internal override void Added()
        {
            all.Add(this);
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            pushed += mode == ForceMode.Force ? force / mass : force;
        }

        // The same push as AddForce. The body has no spin here, so the turn a force off the
        // centre would give is not kept.
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
        }

        // One fixed step for every body: the pushes change its velocity, then it moves by it.
        internal static void StepAll(float dt)
        {
            all.RemoveAll(b => b.destroyed);
            foreach (Rigidbody body in all)
            {
                body.velocity += body.pushed * dt;
                body.pushed = Vector3.zero;
                body.transform.position += body.velocity * dt;
            }
        }
    }
}
