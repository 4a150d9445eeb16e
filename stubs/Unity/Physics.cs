// Stand-in for Unity's physics components: colliders with their shapes, and rigidbodies whose velocities forces
// change. Nothing is simulated: no gravity, no contacts, no motion.

namespace UnityEngine
{
    /// <summary>
    /// Holds collider shapes and rigidbody settings as plain fields so scene code can set them and
    /// read them back.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;
        [SerializeField] private PhysicsMaterial m_Material;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public PhysicsMaterial sharedMaterial { get => m_Material; set => m_Material = value; }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        // The axis it lies along: 0 x, 1 y, 2 z.
        public int direction { get => m_Direction; set => m_Direction = value; }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class Rigidbody : Component
    {
        [SerializeField] private float m_Mass = 1f;
        [SerializeField] private Vector3 m_Velocity;
        [SerializeField] private Vector3 m_AngularVelocity;

        public Vector3 velocity => m_Velocity;
        // The centre of mass is the body's origin.
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => m_Velocity += Change(force, mode);

        // The mass stands in for the inertia tensor.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => m_AngularVelocity += Change(torque, mode);

        private Vector3 Change(Vector3 f, ForceMode mode)
        {
            // This stub changes the velocity at once and scales by the frame's Time.deltaTime, or
            // by 0.02 when that is zero. Unity instead applies forces at the next physics step and
            // scales them by the fixed time step. With a force of (10, 0, 0), a mass of 1 and a
            // step of 0.02, the velocity gains 0.2 along x.
            float dt = Time.deltaTime > 0f ? Time.deltaTime : 0.02f;
            switch (mode)
            {
                case ForceMode.Force: return f * dt / m_Mass;
                case ForceMode.Impulse: return f / m_Mass;
                case ForceMode.VelocityChange: return f;
                case ForceMode.Acceleration: return f * dt;
                default: return Vector3.zero;
            }
        }
    }
}
