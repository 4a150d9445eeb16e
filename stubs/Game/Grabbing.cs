// Stand-in for the game's grab objects, grabbers, impact detection and hurt colliders, written from
// what the plug-in and the host example do with them. No physics runs: a hit pushes the body's velocity.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool dead;
    public bool grabbedLocal;
    public Vector3 centerPoint;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    /// <summary>The objects whose colliders make up the grab shape.</summary>
    public List<Transform> colliders = new List<Transform>();
    /// <summary>The material the grab colliders take while timerAlterMaterial runs.</summary>
    public PhysicsMaterial alterMaterial;
    /// <summary>Counts down while alterMaterial is in force; -123 marks the change back as due.</summary>
    private float timerAlterMaterial;

    private void Awake() => rb = GetComponent<Rigidbody>();

    private void Start()
    {
        foreach (PhysGrabObjectCollider c in GetComponentsInChildren<PhysGrabObjectCollider>(true))
            if (!colliders.Contains(c.transform)) colliders.Add(c.transform);
    }

    private void Update()
    {
        centerPoint = rb != null ? rb.worldCenterOfMass : transform.position;
        grabbedLocal = playerGrabbing.Exists(g => g != null && g.playerAvatar == PlayerAvatar.instance);
        OverrideTimersTick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OverrideTimersTick()
    {
        if (timerAlterMaterial > 0f)
        {
            timerAlterMaterial -= Time.deltaTime;
            if (timerAlterMaterial <= 0f) timerAlterMaterial = -123f;
            PhysicsMaterial material = alterMaterial;
            foreach (Transform t in colliders) t.GetComponent<Collider>().sharedMaterial = material;
            return;
        }
        // The grab colliders keep (or get back) their own material.
        bool restore = timerAlterMaterial == -123f;
        if (restore) timerAlterMaterial = 0f;
        foreach (Transform t in colliders)
        {
            Collider c = t.GetComponent<Collider>();
            if (restore || c.sharedMaterial == alterMaterial) c.sharedMaterial = null;
        }
    }

    public void DestroyPhysGrabObject()
    {
        dead = true;
        Destroy(gameObject);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public void DestroyObject(bool effects = true, bool noSound = false)
    {
        Debug.Log($"{name} is destroyed.");
        Destroy(gameObject);
    }
}

public class PhysGrabObjectCollider : MonoBehaviour { }
public class PhysGrabObjectBoxCollider : MonoBehaviour { }
public class PhysGrabObjectSphereCollider : MonoBehaviour { }
public class PhysGrabObjectCapsuleCollider : MonoBehaviour { }
public class PhysGrabObjectMeshCollider : MonoBehaviour { }

public class HurtCollider : MonoBehaviour
{
    public enum BreakImpact { None, Grab, Slash, Burst, Broken }

    public bool playerLogic;
    public int playerDamage;
    public Enemy enemyHost;
    public BreakImpact physImpact = BreakImpact.Grab;
    public float physHitForce = 5f;
    public float physHitTorque = 2f;

    /// <summary>What touching a grab object does: the hurt collider hits it.</summary>
    public void OnTouch(PhysGrabObject target)
    {
        if (target != null) PhysObjectHurt(target, physImpact, physHitForce, physHitTorque, true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PhysObjectHurt(PhysGrabObject physGrabObject, BreakImpact impact, float hitForce, float hitTorque, bool apply, bool destroyLaunch)
    {
        if (!apply || physGrabObject.rb == null) return false;
        Vector3 away = (physGrabObject.transform.position - transform.position).normalized;
        physGrabObject.rb.AddForce(away * hitForce, ForceMode.Impulse);
        physGrabObject.rb.AddTorque(Vector3.up * hitTorque, ForceMode.Impulse);
        return true;
    }
}
